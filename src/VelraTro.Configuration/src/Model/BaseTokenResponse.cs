/*
 * Token reply model holding the scheme name, the access token and its expiry time.
 */
using System;

namespace VelraTro.Model
{
    public class BaseTokenResponse
    {
        public string TokenType { get; set; }
        public string AccessToken { get; set; }
        public DateTime Expires { get; set; }
    }
}
