/*
 * Registers a remote web API configuration source on a configuration builder by copying the given
 * host, URLs, credentials and optional flag into a new WebApiConfigurationSource.
 */
using System;

namespace Microsoft.Extensions.Configuration.WebApi
{
    public static class WebApiConfigurationExtensions
    {
        public static IConfigurationBuilder AddWebApiConfig(this IConfigurationBuilder builder, Uri configurationHost, string configurationUrl, bool optional, string authorizationUrl, string appKey, string appSecret)
        {
            var source = new WebApiConfigurationSource
            {
                ConfigurationHost = configurationHost,
                ConfigurationUrl = configurationUrl,
                AuthorizationUrl = authorizationUrl,
                AppKey = appKey,
                AppSecret = appSecret,
                Optional = optional,
            };

            // The same builder is returned so calls can be chained; the provider itself is created
            // only when the builder builds the configuration.
            builder.Add(source);
            return builder;
        }
    }
}
