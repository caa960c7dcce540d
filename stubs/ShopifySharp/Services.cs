// Stand-in for the services of the ShopifySharp client library, which no registry here serves. Only
// the members the project calls: each one sends a REST request to the shop URL it is given, with
// the access token in X-Shopify-Access-Token, and reads the JSON answer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using ShopifySharp.Filters;
using ShopifySharp.Lists;

namespace ShopifySharp
{
    /// <summary>
    /// Base of the services: the shop address and token, and one GET helper. A shop URL without a
    /// scheme is taken as https; any path in it is dropped, as the API lives at the root.
    /// </summary>
    public abstract class ShopifyService
    {
        /// <summary>
        /// The REST API version every request names.
        /// </summary>
        public const string ApiVersion = "2025-04";

        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };

        private readonly Uri _shopUri;
        private readonly string _accessToken;

        protected ShopifyService(string myShopifyUrl, string shopAccessToken)
        {
            var url = myShopifyUrl.Contains("://") ? myShopifyUrl : "https://" + myShopifyUrl;
            _shopUri = new Uri(new Uri(url).GetLeftPart(UriPartial.Authority));
            _accessToken = shopAccessToken;
        }

        /// <summary>
        /// GETs admin/api/{version}/{path} with the query values that are not null, and returns
        /// the value under rootElement in the answer. A non-2xx answer throws with the body.
        /// </summary>
        protected async Task<JToken> GetAsync(string path, string rootElement, IEnumerable<KeyValuePair<string, string>> query = null)
        {
            var queryString = string.Join("&", (query ?? Enumerable.Empty<KeyValuePair<string, string>>())
                .Where(w => w.Value != null)
                .Select(s => Uri.EscapeDataString(s.Key) + "=" + Uri.EscapeDataString(s.Value)));
            var uri = new Uri(_shopUri, $"admin/api/{ApiVersion}/{path}" + (queryString.Length > 0 ? "?" + queryString : string.Empty));

            using (var request = new HttpRequestMessage(HttpMethod.Get, uri))
            {
                request.Headers.Add("X-Shopify-Access-Token", _accessToken);
                using (var response = await _httpClient.SendAsync(request).ConfigureAwait(false))
                {
                    var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new HttpRequestException($"Shop answered {(int)response.StatusCode} {response.ReasonPhrase} to GET {uri.AbsolutePath}: {body}");
                    }
                    return JObject.Parse(body)[rootElement];
                }
            }
        }
    }

    public class OrderService : ShopifyService
    {
        public OrderService(string myShopifyUrl, string shopAccessToken) : base(myShopifyUrl, shopAccessToken)
        {
        }

        /// <summary>
        /// Reads one page of orders (no further pages are followed).
        /// </summary>
        public async Task<ListResult<Order>> ListAsync(OrderListFilter filter = null)
        {
            var orders = await GetAsync("orders.json", "orders", filter?.ToQueryParameters()).ConfigureAwait(false);
            return new ListResult<Order>(orders?.ToObject<List<Order>>() ?? new List<Order>());
        }
    }

    public class TransactionService : ShopifyService
    {
        public TransactionService(string myShopifyUrl, string shopAccessToken) : base(myShopifyUrl, shopAccessToken)
        {
        }

        public async Task<IEnumerable<Transaction>> ListAsync(long orderId)
        {
            var transactions = await GetAsync($"orders/{orderId}/transactions.json", "transactions").ConfigureAwait(false);
            return transactions?.ToObject<List<Transaction>>() ?? new List<Transaction>();
        }
    }

    public class ProductService : ShopifyService
    {
        public ProductService(string myShopifyUrl, string shopAccessToken) : base(myShopifyUrl, shopAccessToken)
        {
        }

        public async Task<Product> GetAsync(long productId)
        {
            var product = await GetAsync($"products/{productId}.json", "product").ConfigureAwait(false);
            return product?.ToObject<Product>();
        }
    }
}
