// Stand-in for the WooCommerceNET client library (namespace WooCommerceNET.WooCommerce.v3), which no
// registry here serves: the endpoints of the WooCommerce REST API v3 that the connector calls. Each
// call returns a Task of the answer; see RestAPI for the error contract.
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace WooCommerceNET.WooCommerce.v3
{
    public class WCObject
    {
        public WCObject(RestAPI api)
        {
            Product = new ProductItem(api);
            Category = new WCItem<ProductCategory>(api, "products/categories");
            Attribute = new AttributeItem(api);
            Tag = new WCItem<ProductTag>(api, "products/tags");
            Order = new OrderItem(api);
        }

        public ProductItem Product { get; }

        public WCItem<ProductCategory> Category { get; }

        public AttributeItem Attribute { get; }

        public WCItem<ProductTag> Tag { get; }

        public OrderItem Order { get; }
    }

    /// <summary>
    /// One collection of the API: {endpoint} and {endpoint}/{id}.
    /// </summary>
    public class WCItem<T>
    {
        protected readonly RestAPI API;
        protected readonly string APIEndpoint;

        public WCItem(RestAPI api, string endpoint)
        {
            API = api;
            APIEndpoint = endpoint;
        }

        public Task<T> Get(int id, Dictionary<string, string> parms = null)
        {
            return API.SendAsync<T>(HttpMethod.Get, APIEndpoint + "/" + id, null, parms);
        }

        /// <summary>
        /// One page of the collection; the query parameters (page, per_page, filters) are sent as
        /// given.
        /// </summary>
        public Task<List<T>> GetAll(Dictionary<string, string> parms = null)
        {
            return API.SendAsync<List<T>>(HttpMethod.Get, APIEndpoint, null, parms);
        }

        public Task<T> Add(T item, Dictionary<string, string> parms = null)
        {
            return API.SendAsync<T>(HttpMethod.Post, APIEndpoint, item, parms);
        }

        public Task<T> Update(int id, T item, Dictionary<string, string> parms = null)
        {
            return API.SendAsync<T>(HttpMethod.Put, APIEndpoint + "/" + id, item, parms);
        }

        /// <summary>
        /// force true deletes for good instead of moving to the trash.
        /// </summary>
        public Task<T> Delete(int id, bool force = false, Dictionary<string, string> parms = null)
        {
            var query = new Dictionary<string, string>(parms ?? new Dictionary<string, string>());
            query["force"] = force ? "true" : "false";
            return API.SendAsync<T>(HttpMethod.Delete, APIEndpoint + "/" + id, null, query);
        }
    }

    /// <summary>
    /// A collection that belongs to one parent: {parent endpoint}/{parentId}/{endpoint}.
    /// </summary>
    public class WCSubItem<T>
    {
        private readonly RestAPI API;
        private readonly string ParentEndpoint;
        private readonly string APIEndpoint;

        public WCSubItem(RestAPI api, string parentEndpoint, string endpoint)
        {
            API = api;
            ParentEndpoint = parentEndpoint;
            APIEndpoint = endpoint;
        }

        private string Path(int parentId) => ParentEndpoint + "/" + parentId + "/" + APIEndpoint;

        public Task<T> Get(int id, int parentId, Dictionary<string, string> parms = null)
        {
            return API.SendAsync<T>(HttpMethod.Get, Path(parentId) + "/" + id, null, parms);
        }

        public Task<T> Add(T item, int parentId, Dictionary<string, string> parms = null)
        {
            return API.SendAsync<T>(HttpMethod.Post, Path(parentId), item, parms);
        }

        public Task<T> Update(int id, T item, int parentId, Dictionary<string, string> parms = null)
        {
            return API.SendAsync<T>(HttpMethod.Put, Path(parentId) + "/" + id, item, parms);
        }
    }

    public class ProductItem : WCItem<Product>
    {
        public ProductItem(RestAPI api) : base(api, "products")
        {
            Variations = new WCSubItem<Variation>(api, "products", "variations");
        }

        public WCSubItem<Variation> Variations { get; }
    }

    public class AttributeItem : WCItem<ProductAttribute>
    {
        public AttributeItem(RestAPI api) : base(api, "products/attributes")
        {
            Terms = new WCSubItem<ProductAttributeTerm>(api, "products/attributes", "terms");
        }

        public WCSubItem<ProductAttributeTerm> Terms { get; }
    }

    public class OrderItem : WCItem<Order>
    {
        public OrderItem(RestAPI api) : base(api, "orders")
        {
            Refunds = new WCSubItem<OrderRefund>(api, "orders", "refunds");
        }

        public WCSubItem<OrderRefund> Refunds { get; }
    }
}
