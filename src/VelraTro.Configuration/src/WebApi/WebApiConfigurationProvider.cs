/*
 * Loads configuration key/value pairs from a remote web API and authenticates with an app key and
 * secret when it needs to. Load runs GetRemoteConfigAsync synchronously. That method either reuses
 * a cached token or posts the credentials to the authorization URL for a new one, then GETs the
 * configuration URL, whose payload is a JSON string holding a list of key/value pairs. A
 * successful payload is saved to remotesettings.json in the current directory, and that file is
 * the fallback whenever the remote load does not succeed. The token type, token and expiry are
 * fields shared across Load calls on the same instance.
 */
using VelraTro.Json;
using VelraTro.Model;
using Microsoft.Extensions.Configuration.Json;
using Microsoft.Extensions.FileProviders;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Microsoft.Extensions.Configuration.WebApi
{
    public class WebApiConfigurationProvider : ConfigurationProvider
    {
        private readonly WebApiConfigurationSource _source;
        /// <summary>
        /// One HttpClient per provider serves both the token and the configuration requests, and
        /// its default Authorization header carries the current token.
        /// </summary>
        private readonly System.Net.Http.HttpClient _backchannel;

        /// <summary>
        /// These fields are set only after a successful token response, so the first Load goes to
        /// the authorization endpoint whenever one is configured.
        /// </summary>
        private string _tokenType;
        private string _accessToken;
        private DateTime _expires = DateTime.MinValue;
        private const string configFilename = "/remotesettings.json";

        public WebApiConfigurationProvider(WebApiConfigurationSource source)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));

            _source = source;

            // Blank credentials are read from appsettings.json in the current directory under
            // server:appKey and server:appSecret. Values found are written back onto the source
            // object, and values given in code take precedence.
            if (string.IsNullOrWhiteSpace(source.AppKey) || string.IsNullOrWhiteSpace(source.AppSecret))
            {
                var provider = new JsonConfigurationProvider(new JsonConfigurationSource
                {
                    FileProvider = new PhysicalFileProvider(Directory.GetCurrentDirectory()),
                    Path = "appsettings.json"
                });

                // The JSON source is not marked optional, so a missing appsettings.json makes
                // construction throw.
                provider.Load();

                if (string.IsNullOrWhiteSpace(source.AppKey))
                {
                    provider.TryGet("server:appKey", out var appKey);
                    if (!string.IsNullOrWhiteSpace(appKey))
                        source.AppKey = appKey;
                }
                if (string.IsNullOrWhiteSpace(source.AppSecret))
                {
                    provider.TryGet("server:appSecret", out var appSecret);
                    if (!string.IsNullOrWhiteSpace(appSecret))
                        source.AppSecret = appSecret;
                }
            }

            _backchannel = new System.Net.Http.HttpClient(source.BackchannelHttpHandler ?? new System.Net.Http.HttpClientHandler());
            _backchannel.DefaultRequestHeaders.UserAgent.ParseAdd("Remote Confiugration Provider");
            _backchannel.Timeout = source.BackchannelTimeout;
            // A larger response body makes the content read throw, and the catch in
            // GetRemoteConfigAsync handles that like any other failed load.
            _backchannel.MaxResponseContentBufferSize = 1024 * 1024 * 10; // 10 MB
            // The authorization and configuration URLs may be relative; they resolve against this
            // host.
            _backchannel.BaseAddress = source.ConfigurationHost;
        }

        public override void Load()
        {
            var keyValuePairs = this.GetRemoteConfigAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            // Data is replaced rather than merged, and keys compare case-insensitively.
            Data = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A null list leaves Data empty. A duplicate key, including one that differs only in
            // case, makes Add throw.
            keyValuePairs?.ForEach(c => this.Data.Add(c));
        }

        #region Private methods
        private void WriteToLocal(string resp)
        {
            // Overwrites the cache with the latest successful remote payload.
            File.WriteAllText(Directory.GetCurrentDirectory() + configFilename, resp);
        }

        private string ReadFromLocal()
        {
            return File.ReadAllText(Directory.GetCurrentDirectory() + configFilename);
        }

        private async Task<List<KeyValuePair<string, string>>> GetRemoteConfigAsync()
        {
            List<KeyValuePair<string, string>> keyValuePairs = null;

            string configJson = string.Empty;
            bool remoteLoadSuccessful = false;

            try
            {
                string json = string.Empty;

                // The cached token is reused only while it has more than two minutes left. For
                // example, a token expiring at 10:05 checked at 10:04 fails the test because 10:06
                // > 10:05 is false, so a new token is requested.
                if (_tokenType.HasVal() && _accessToken.HasVal() && _expires > DateTime.Now.AddMinutes(2))
                {
                    _backchannel.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(_tokenType, _accessToken);
                }
                else if (_source.AuthorizationUrl.HasVal() && _source.AppKey.HasVal() && _source.AppSecret.HasVal())
                { 
                    // The body is a JSON object carrying appKey and appSecret.
                    using var response = await _backchannel.PostAsync(_source.AuthorizationUrl, new System.Net.Http.StringContent(JsonConvert.SerializeObject(new { appKey = _source.AppKey, appSecret = _source.AppSecret })));
                    if (response.IsSuccessStatusCode)
                    {
                        json = await response.Content.ReadAsStringAsync();
                    }
                    else
                    {
                        // In non-optional mode this throw reaches the catch below and is rethrown
                        // from there.
                        if (!_source.Optional)
                            throw new Exception($"调用远程配置终结点时出错：{response.StatusCode} - {response.ReasonPhrase}");
                    }

                    if (string.IsNullOrWhiteSpace(json) == false)
                    {
                        var tokenResult = JsonConvert.DeserializeObject<ApiResult<TokenResponse>>(json, Constant.WebApiSerializerSettings);
                        if (tokenResult.HasVal() == false || tokenResult.IsSuccessful == false || string.IsNullOrWhiteSpace(tokenResult.Data?.AccessToken))
                        {
                        }
                        else
                        {
                            _tokenType = tokenResult.Data.TokenType;
                            _accessToken = tokenResult.Data.AccessToken;
                            // The expiry is compared with DateTime.Now, so it is treated as local
                            // time.
                            _expires = tokenResult.Data.Expires;

                            _backchannel.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(_tokenType, _accessToken);
                        }
                    }
                }

                if (_source.ConfigurationUrl.HasVal())
                {
                    using var response = await _backchannel.GetAsync(_source.ConfigurationUrl);
                    if (response.IsSuccessStatusCode)
                    {
                        json = await response.Content.ReadAsStringAsync();
                    }
                    else
                    {
                        if (!_source.Optional)
                            throw new Exception($"调用远程配置终结点时出错：{response.StatusCode} - {response.ReasonPhrase}");
                    }

                    if (string.IsNullOrWhiteSpace(json) == false)
                    {
                        // The API result's Data is itself JSON text, and it is parsed later at the
                        // end of this method.
                        var result = JsonConvert.DeserializeObject<ApiResult<string>>(json);
                        if (result.HasVal() == false || result.IsSuccessful == false || string.IsNullOrWhiteSpace(result.Data))
                        {
                        }
                        else
                        {
                            configJson = result.Data;
                            WriteToLocal(configJson);
                            remoteLoadSuccessful = true;
                        }
                    }
                }

                // If the cache file does not exist, ReadFromLocal throws and the catch decides
                // what happens next.
                if (remoteLoadSuccessful == false)
                {
                    configJson = ReadFromLocal();
                }
            }
            catch (Exception)
            {
                // When Optional is false, any failure, including a missing cache file, propagates
                // out of Load.
                if (!_source.Optional)
                    throw;

                // In optional mode a missing cache yields an empty configJson, so the method
                // returns null and Data ends up empty.
                if (File.Exists(Directory.GetCurrentDirectory() + configFilename))
                    configJson = ReadFromLocal();
            }

            if (string.IsNullOrWhiteSpace(configJson) == false)
                keyValuePairs = JsonConvert.DeserializeObject<List<KeyValuePair<string, string>>>(configJson);

            return keyValuePairs;
        }
        #endregion
    }
}
