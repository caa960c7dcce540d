using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SmartShop.Core.ControllersNew.Stores.Magento.Models.MagentoModels
{
    #region Token
    /// <summary>
    /// Body of the admin token request. The shop answers with the token as a JSON string.
    /// </summary>
    public class GetTokenObj
    {
        public string username { get; set; }
        public string password { get; set; }
    }
    #endregion

    #region Categories
    /// <summary>
    /// A shop category. The id is nullable so a new category is sent without one.
    /// </summary>
    public class CategoryModel
    {
        public int? id { get; set; }
        public int parent_id { get; set; }
        public string name { get; set; }
        public bool is_active { get; set; }
    }

    public class CategoryMain
    {
        public CategoryModel category { get; set; }
        public bool saveOptions { get; set; }
    }
    #endregion

    #region Products
    /// <summary>
    /// A shop product, sent and read by SKU. Weight is a number with decimals, as the shop keeps
    /// it. The id is nullable so a new product is sent without one.
    /// </summary>
    public class ProductModel
    {
        public int? id { get; set; }
        public string sku { get; set; }
        public string name { get; set; }
        public int attribute_set_id { get; set; }
        public int status { get; set; }
        public int visibility { get; set; }
        public string type_id { get; set; }
        public double price { get; set; }
        public double weight { get; set; }
        public ExtensionAttributes extension_attributes { get; set; }
        public List<EntryModel> media_gallery_entries { get; set; }
        public List<ItemCustomAttribute> custom_attributes { get; set; }
    }

    public class ProductMain
    {
        public ProductModel product { get; set; }
        public bool saveOptions { get; set; }
    }

    /// <summary>
    /// A custom attribute by code. The value is a single value or a list of values.
    /// </summary>
    public class ItemCustomAttribute
    {
        public string attribute_code { get; set; }
        public object value { get; set; }
    }

    public class ExtensionAttributes
    {
        public List<CategoryLink> category_links { get; set; }
        public List<ConfigurableProductOption> configurable_product_options { get; set; }
        /// <summary>
        /// The product ids of the simple products behind a configurable product.
        /// </summary>
        public List<int> configurable_product_links { get; set; }
        public StockItem stock_item { get; set; }
    }

    /// <summary>
    /// The product's stock in the default source.
    /// </summary>
    public class StockItem
    {
        public double qty { get; set; }
        public bool is_in_stock { get; set; }
    }

    public class CategoryLink
    {
        public int position { get; set; }
        public string category_id { get; set; }
    }

    /// <summary>
    /// An attribute a configurable product varies on, with the option ids it offers.
    /// </summary>
    public class ConfigurableProductOption
    {
        public string attribute_id { get; set; }
        public string label { get; set; }
        public int position { get; set; }
        public List<ItemValue> values { get; set; }
    }

    public class ItemValue
    {
        public int value_index { get; set; }
    }

    /// <summary>
    /// The shop's product visibility codes.
    /// </summary>
    public enum VisibilityType
    {
        Not_Visible = 1,
        Catalog_Search = 4
    }

    /// <summary>
    /// One page of the product list, read with only the SKU and name fields.
    /// </summary>
    public class GetAllItem
    {
        public List<ProductSkuModel> items { get; set; }
    }

    public class ProductSkuModel
    {
        public string sku { get; set; }
        public string name { get; set; }
    }
    #endregion

    #region Images
    /// <summary>
    /// A product gallery entry. The id is nullable so a new entry is sent without one; the shop
    /// gives it in the saved product.
    /// </summary>
    public class EntryModel
    {
        public int? id { get; set; }
        public string media_type { get; set; }
        public string label { get; set; }
        public int position { get; set; }
        public bool disabled { get; set; }
        public List<string> types { get; set; }
        public string file { get; set; }
        public ContentModel content { get; set; }
    }

    public class ImageModel
    {
        public EntryModel entry { get; set; }
    }

    public class ContentModel
    {
        public string base64_encoded_data { get; set; }
        public string type { get; set; }
        public string name { get; set; }
    }
    #endregion

    #region Attributes
    public class AtributesTermsMain
    {
        public AtributesTermsModel attribute { get; set; }
        public int skeletonId { get; set; }
    }

    /// <summary>
    /// A product attribute. entity_type_id "4" is the product entity.
    /// </summary>
    public class AtributesTermsModel
    {
        public int attribute_id { get; set; }
        public string attribute_code { get; set; }
        public string entity_type_id { get; set; }
        public string default_frontend_label { get; set; }
        public string frontend_input { get; set; }
        public bool is_visible { get; set; }
    }

    public class AttributeOptionObj
    {
        public AtributesTermsOptionsObj option { get; set; }
    }

    public class AtributesTermsOptionsObj
    {
        public string label { get; set; }
    }

    /// <summary>
    /// One page of the attribute list, read with only the id and code fields.
    /// </summary>
    public class GetAllAttributes
    {
        public List<AllAtributesTermsModel> items { get; set; }
    }

    public class AllAtributesTermsModel
    {
        public int attribute_id { get; set; }
        public string attribute_code { get; set; }
    }
    #endregion

    #region Orders
    /// <summary>
    /// One page of the order search.
    /// </summary>
    public class OrderMain
    {
        public List<OrderModel> items { get; set; }
    }

    /// <summary>
    /// A shop order. Fields the code does not name are kept in AdditionalData, so a JSON path over
    /// the serialised order (the tax number setting) also reaches them.
    /// </summary>
    public class OrderModel
    {
        public int entity_id { get; set; }
        public string increment_id { get; set; }
        public double base_grand_total { get; set; }
        public double grand_total { get; set; }
        public double base_subtotal { get; set; }
        public double base_shipping_incl_tax { get; set; }
        public double base_discount_amount { get; set; }
        public double base_shipping_discount_amount { get; set; }
        public string shipping_description { get; set; }
        public OrderPayment payment { get; set; }
        public OrderAddress billing_address { get; set; }
        public OrderExtensionAttributes extension_attributes { get; set; }
        public List<OrderItem> items { get; set; }
        public List<OrderStatusHistory> status_histories { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> AdditionalData { get; set; }
    }

    public class OrderPayment
    {
        public string method { get; set; }
    }

    /// <summary>
    /// A billing or shipping address. Fields the code does not name are kept in AdditionalData.
    /// </summary>
    public class OrderAddress
    {
        public List<string> street { get; set; }
        public string telephone { get; set; }
        public string postcode { get; set; }
        public string region { get; set; }
        public string country_id { get; set; }
        public string email { get; set; }
        public string firstname { get; set; }
        public string lastname { get; set; }
        public string city { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> AdditionalData { get; set; }
    }

    public class OrderExtensionAttributes
    {
        public List<ShippingAssignment> shipping_assignments { get; set; }
        /// <summary>
        /// Filled only where the shop charges a cash on delivery fee; 0 otherwise.
        /// </summary>
        public double cash_on_delivery_fee { get; set; }
    }

    public class ShippingAssignment
    {
        public OrderShipping shipping { get; set; }
    }

    public class OrderShipping
    {
        public OrderAddress address { get; set; }
    }

    public class OrderItem
    {
        public int item_id { get; set; }
        public string sku { get; set; }
        public string name { get; set; }
        public double qty_ordered { get; set; }
        public double qty_refunded { get; set; }
        public double price_incl_tax { get; set; }
        public double tax_percent { get; set; }
    }

    public class OrderStatusHistory
    {
        public string comment { get; set; }
    }

    /// <summary>
    /// Body of an order comment, which also sets the order status.
    /// </summary>
    public class ChangeTag
    {
        public StatusHistory statusHistory { get; set; }
    }

    public class StatusHistory
    {
        public string comment { get; set; }
        public int is_customer_notified { get; set; }
        public int is_visible_on_front { get; set; }
        public int parent_id { get; set; }
        public string status { get; set; }
    }

    /// <summary>
    /// Body of an order save that sets its status and state.
    /// </summary>
    public class ChangeEntity
    {
        public Entity entity { get; set; }
    }

    public class Entity
    {
        [JsonProperty("entity_id")]
        public int Entity_id { get; set; }
        [JsonProperty("increment_id")]
        public string Increment_id { get; set; }
        [JsonProperty("status")]
        public string Status { get; set; }
        [JsonProperty("state")]
        public string State { get; set; }
    }
    #endregion
}
