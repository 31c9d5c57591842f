/*
 * Shared Json.NET settings for web API payloads, using camel-case property names and converting
 * dates to local time.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace VelraTro.Json
{
    public static class Constant
    {
        public static readonly JsonSerializerSettings WebApiSerializerSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            DateTimeZoneHandling = DateTimeZoneHandling.Local,
        };
    }
}
