// Stand-in for the WooCommerceNET client library (namespace WooCommerceNET), which no registry here
// serves: the REST client the WooCommerce connector builds. Only the members the project calls. Every
// call is real HTTP to the shop's REST API (the url given, e.g. "<Store.URL>/wp-json/wc/v3/"), JSON
// through Newtonsoft. A call the shop refuses faults its Task with an exception whose Message is the
// raw JSON body of the answer (e.g. {"code":"term_exists",...}), as the connector reads it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace WooCommerceNET
{
    public class RestAPI
    {
        private static readonly HttpClient Client = new HttpClient();

        private static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        private readonly string _url;
        private readonly string _key;
        private readonly string _secret;
        private readonly bool _authorizedHeader;

        /// <summary>
        /// With authorizedHeader the key and secret go as Basic authentication; without it they go
        /// as the consumer_key and consumer_secret query parameters.
        /// </summary>
        public RestAPI(string url, string key, string secret, bool authorizedHeader = true)
        {
            _url = url.EndsWith("/") ? url : url + "/";
            _key = key;
            _secret = secret;
            _authorizedHeader = authorizedHeader;
        }

        /// <summary>
        /// Kept as set; it does not change what is sent or the text of an error.
        /// </summary>
        public bool Debug { get; set; }

        /// <summary>
        /// Sends one request to endpoint (relative to the url) and reads the answer as T. A status
        /// other than 2xx faults the task with the answer body as the exception message.
        /// </summary>
        internal async Task<T> SendAsync<T>(HttpMethod method, string endpoint, object body = null, Dictionary<string, string> parms = null)
        {
            var query = new Dictionary<string, string>(parms ?? new Dictionary<string, string>());
            if (!_authorizedHeader)
            {
                query["consumer_key"] = _key;
                query["consumer_secret"] = _secret;
            }

            var uri = _url + endpoint;
            if (query.Count > 0)
            {
                uri += "?" + string.Join("&", query.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value ?? string.Empty)));
            }

            using (var request = new HttpRequestMessage(method, uri))
            {
                if (_authorizedHeader)
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(_key + ":" + _secret)));
                }
                if (body != null)
                {
                    request.Content = new StringContent(JsonConvert.SerializeObject(body, SerializerSettings), Encoding.UTF8, "application/json");
                }

                using (var response = await Client.SendAsync(request).ConfigureAwait(false))
                {
                    var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new Exception(text);
                    }
                    return JsonConvert.DeserializeObject<T>(text, SerializerSettings);
                }
            }
        }
    }

    /// <summary>
    /// The client for the WooCommerce REST API: a RestAPI on the given url.
    /// </summary>
    public class WooCommerceRestAPI : RestAPI
    {
        public WooCommerceRestAPI(string url, string key, string secret, bool authorizedHeader = true)
            : base(url, key, secret, authorizedHeader)
        {
        }
    }
}
