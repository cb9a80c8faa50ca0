/*
 * Fetches the list of cloud firmware releases from a web API and turns the JSON reply into
 * CloudFirmware objects. A Config, built directly or read from settings by Config.Get, supplies
 * the base address, user agent and API key. The constructor puts these on one HttpClient that
 * every later FetchCloudFirmware call reuses, so the headers go with each request.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using DeviceLibrary.Models.DTO;
using Jalvorix.Configuration;

namespace StudioRuntimes.Managers
{
    public class FirmwareManager : IFirmwareManager
    {

        private readonly HttpClient _httpClient;
        private const string USER_AGENT = "JalvorixStudio";
        private const string BASE_ADDRESS = "https://firmware-api.example/api/";

        public FirmwareManager(Config config)
        {
            // The base address must be an absolute URI, otherwise the Uri constructor throws; the
            // relative query strings built in FetchCloudFirmware are resolved against it.
            _httpClient = new HttpClient
            {
                BaseAddress = new System.Uri(config.BaseAddress)
            };
            _httpClient.DefaultRequestHeaders.Add("User-Agent", config.UserAgent);
            _httpClient.DefaultRequestHeaders.Add("x-api-key", config.ApiKey);
        }

        public async Task<List<CloudFirmware>> FetchCloudFirmware(string minDeviceServiceVersion = null,  ReleaseType? releaseType = null)
        {
            string query = "";
            if(minDeviceServiceVersion != null)
            {
                query = "?minDeviceServiceVersion=" + minDeviceServiceVersion;
            }
            if(releaseType.HasValue)
            {
                // The separator depends on whether the version filter was added. With version
                // "2.1" and a release type whose numeric value is 1 the query is
                // "?minDeviceServiceVersion=2.1&releaseType=1"; with neither filter it stays empty
                // and the base address itself is requested.
                query += query.Length > 0 ? "&" : "?";
                query += string.Format("releaseType={0}", (int)releaseType.Value);
            }
            using (var response = await _httpClient.GetAsync(query))
            {
                // A non-success status throws HttpRequestException here, before the body is read.
                response.EnsureSuccessStatusCode();
                var responseStr = await response.Content.ReadAsStringAsync();
                return DeserializeHttpResponse(responseStr);
            }
        }


        private List<CloudFirmware> DeserializeHttpResponse(string responseStr)
        {
            // Web defaults match JSON property names case-insensitively, so camelCase fields map
            // onto the CloudFirmware properties.
            return JsonSerializer.Deserialize<List<CloudFirmware>>(
                responseStr,
                new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }

        public class Config
        {
            public string UserAgent { get; }
            public string BaseAddress { get; }
            public string ApiKey { get; }
           
            public static Config Get(ISettings settings, string prefix = "Firmware")
            {
                // Each key is the prefix, a colon and the setting name, for example
                // "Firmware:BaseAddress", and the user agent and base address fall back to the
                // class constants when the setting is missing.
                return new Config(
                    settings.GetValue(prefix + ":UserAgent", USER_AGENT),
                    settings.GetValue(prefix + ":BaseAddress", BASE_ADDRESS),
                    settings.GetValue<string>(prefix + ":ApiKey", ""));
            }

            public Config(string userAgent = USER_AGENT, string baseAddress = BASE_ADDRESS, string apiKey = "")
            {
                UserAgent = userAgent;
                BaseAddress = baseAddress;
                ApiKey = apiKey;
            }
        }
    }
}
