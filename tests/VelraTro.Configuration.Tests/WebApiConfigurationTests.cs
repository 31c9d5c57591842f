/*
 * Tests the web API configuration source against an in-memory HttpMessageHandler that answers both
 * the token and configuration endpoints, so no network is used. Each test runs in its own
 * temporary working directory, because the cache file and appsettings.json are read from it. The
 * handler records token request bodies and configuration Authorization headers for the assertions.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.WebApi;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace VelraTro.Configuration.Tests
{
    public class WebApiConfigurationTests : IDisposable
    {
        /// <summary>
        /// Served configuration: a JSON array of Key/Value objects, also expected verbatim in the
        /// cache file.
        /// </summary>
        private const string Config = "[{\"Key\":\"Name\",\"Value\":\"remote\"}]";
        private readonly string _oldDirectory = Directory.GetCurrentDirectory();
        private readonly ServerHandler _server = new ServerHandler();

        public WebApiConfigurationTests()
        {
            // xUnit makes a fresh instance per test, so no files leak between tests.
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(_oldDirectory);
        }

        private IConfigurationRoot Build(bool optional = false, string appKey = "key", string appSecret = "secret")
        {
            var builder = new ConfigurationBuilder().AddWebApiConfig(new Uri("http://config.test"), "api/configuration", optional, "api/token", appKey, appSecret);
            // This must be set before Build, because building runs each provider's Load.
            builder.Sources.OfType<WebApiConfigurationSource>().Single().BackchannelHttpHandler = _server;
            return builder.Build();
        }

        [Fact]
        public void LoadsRemoteConfigurationWithToken()
        {
            var config = Build();

            Assert.Equal("remote", config["Name"]);
            // The lowercase lookup must also match, so keys are case-insensitive.
            Assert.Equal("remote", config["name"]);
            Assert.Contains("\"appKey\":\"key\"", _server.TokenBodies.Single());
            Assert.Contains("\"appSecret\":\"secret\"", _server.TokenBodies.Single());
            // token1 is the first token issued, so the fetched token is sent as a Bearer header.
            Assert.Equal("Bearer token1", _server.ConfigAuthorizations.Single());
            // A successful load writes the raw configuration string to remotesettings.json as a
            // fallback cache.
            Assert.Equal(Config, File.ReadAllText("remotesettings.json"));
        }

        [Fact]
        public void ReloadReusesValidToken()
        {
            var config = Build();
            config.Reload();

            // The default expiry is an hour away, so the reload keeps the token.
            Assert.Single(_server.TokenBodies);
            Assert.Equal(new[] { "Bearer token1", "Bearer token1" }, _server.ConfigAuthorizations);
        }

        [Fact]
        public void ReloadAsksNewTokenWhenItExpiresWithinTwoMinutes()
        {
            // With one minute left, the reload requests token2 and uses it.
            _server.Expires = DateTime.Now.AddMinutes(1);
            var config = Build();
            config.Reload();

            Assert.Equal(2, _server.TokenBodies.Count);
            Assert.Equal("Bearer token2", _server.ConfigAuthorizations.Last());
        }

        [Fact]
        public void ServerErrorFallsBackToCacheOnlyWhenOptional()
        {
            _server.Status = HttpStatusCode.InternalServerError;
            // With no cache, an optional source swallows the 500 and yields no value.
            Assert.Null(Build(optional: true)["Name"]);

            File.WriteAllText("remotesettings.json", "[{\"Key\":\"Name\",\"Value\":\"cached\"}]");
            Assert.Equal("cached", Build(optional: true)["Name"]);
            var error = Assert.Throws<Exception>(() => Build(optional: false));
            Assert.Contains("InternalServerError", error.Message);

            // Transport failures also fall back to the cache when optional, and are rethrown when
            // required.
            _server.Unreachable = true;
            Assert.Equal("cached", Build(optional: true)["Name"]);
            Assert.Throws<HttpRequestException>(() => Build(optional: false));
        }

        [Fact]
        public void EmptyAppKeyAndSecretComeFromAppSettings()
        {
            File.WriteAllText("appsettings.json", "{\"server\":{\"appKey\":\"fileKey\",\"appSecret\":\"fileSecret\"}}");

            // Both empty and null count as missing, so server:appKey and server:appSecret from the
            // file are used.
            Build(appKey: "", appSecret: null);

            Assert.Contains("\"appKey\":\"fileKey\"", _server.TokenBodies.Single());
            Assert.Contains("\"appSecret\":\"fileSecret\"", _server.TokenBodies.Single());
        }

        private class ServerHandler : HttpMessageHandler
        {
            public HttpStatusCode Status = HttpStatusCode.OK;
            public bool Unreachable;
            public DateTime Expires = DateTime.Now.AddHours(1);
            public List<string> TokenBodies = new List<string>();
            public List<string> ConfigAuthorizations = new List<string>();

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                if (Unreachable)
                    throw new HttpRequestException("Connection refused");
                string data;
                if (request.RequestUri.AbsolutePath == "/api/token")
                {
                    TokenBodies.Add(await request.Content.ReadAsStringAsync());
                    // Tokens are numbered by call count so tests can tell token1 from token2, and
                    // Expires uses the round-trip O format.
                    data = $"{{\"tokenType\":\"Bearer\",\"accessToken\":\"token{TokenBodies.Count}\",\"expires\":\"{Expires:O}\"}}";
                }
                else
                {
                    ConfigAuthorizations.Add(request.Headers.Authorization?.ToString());
                    // data becomes a quoted JSON string that holds the array, not the array
                    // itself.
                    data = Newtonsoft.Json.JsonConvert.ToString(Config);
                }
                return new HttpResponseMessage(Status) { Content = new StringContent($"{{\"isSuccessful\":true,\"data\":{data}}}") };
            }
        }
    }
}
