/*
 * Concrete token payload that the provider deserializes from the authorization endpoint's result.
 */
using VelraTro.Model;

namespace Microsoft.Extensions.Configuration.WebApi
{
    internal class TokenResponse : BaseTokenResponse
    {
        public TokenResponse() : base()
        { 
        }
    } 
}
