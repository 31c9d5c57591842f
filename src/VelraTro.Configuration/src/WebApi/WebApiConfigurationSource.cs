/*
 * Holds the settings for one remote web API configuration source and builds its provider. The
 * provider may fill in AppKey and AppSecret on this object from appsettings.json.
 */
using System;
using System.Net.Http;

namespace Microsoft.Extensions.Configuration.WebApi
{
    public class WebApiConfigurationSource : IConfigurationSource
    {
        public Uri ConfigurationHost { get; set; }
        public string AuthorizationUrl { get; set; }
        public string ConfigurationUrl { get; set; }
        public HttpMessageHandler BackchannelHttpHandler { get; set; }
        public TimeSpan BackchannelTimeout { get; set; } = TimeSpan.FromSeconds(60);

        public string AppKey { get; set; }
        public string AppSecret { get; set; }

        public bool Optional { get; set; }

        /// <summary>
        /// Each call creates a new provider with its own HttpClient and token cache.
        /// </summary>
        public IConfigurationProvider Build(IConfigurationBuilder builder)
        {
            return new WebApiConfigurationProvider(this);
        }
    }
}
