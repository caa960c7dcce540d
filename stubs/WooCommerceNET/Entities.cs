// Stand-in for the WooCommerceNET client library (namespaces WooCommerceNET.WooCommerce.v3 and .v2),
// which no registry here serves: the resources of the WooCommerce REST API v3 with the fields the
// connector reads or writes. The lower-case names are the JSON names. Prices, totals and weights
// travel as text ("10.50"), as the API has them; unset (null) fields are not sent.
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WooCommerceNET.WooCommerce.v2
{
    public class ProductMeta
    {
        public ulong? id { get; set; }
        public string key { get; set; }
        public object value { get; set; }
    }
}

namespace WooCommerceNET.WooCommerce.v3
{
    /// <summary>
    /// Reads an amount sent as text or as a number ("" reads as null) and writes it as text.
    /// </summary>
    public class DecimalTextConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(decimal?);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var text = reader.Value?.ToString();
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            return decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(((decimal)value).ToString(CultureInfo.InvariantCulture));
        }
    }

    public class Product
    {
        public ulong? id { get; set; }
        public string name { get; set; }
        public string slug { get; set; }
        public string type { get; set; }
        public string status { get; set; }
        public bool? featured { get; set; }
        public string catalog_visibility { get; set; }
        public string description { get; set; }
        public string short_description { get; set; }
        public string sku { get; set; }
        [JsonConverter(typeof(DecimalTextConverter))]
        public decimal? regular_price { get; set; }
        [JsonConverter(typeof(DecimalTextConverter))]
        public decimal? sale_price { get; set; }
        public bool? manage_stock { get; set; }
        public int? stock_quantity { get; set; }
        public string stock_status { get; set; }
        public string backorders { get; set; }
        public bool? sold_individually { get; set; }
        [JsonConverter(typeof(DecimalTextConverter))]
        public decimal? weight { get; set; }
        public ProductDimension dimensions { get; set; }
        public string shipping_class { get; set; }
        public bool? reviews_allowed { get; set; }
        public List<ProductCategoryLine> categories { get; set; }
        public List<ProductImage> images { get; set; }
        public List<ProductAttributeLine> attributes { get; set; }
        public List<ProductTagLine> tags { get; set; }
        public List<v2.ProductMeta> meta_data { get; set; }
        public List<int> upsell_ids { get; set; }
        public List<int> cross_sell_ids { get; set; }
    }

    public class ProductDimension
    {
        public string length { get; set; }
        public string width { get; set; }
        public string height { get; set; }
    }

    public class ProductCategoryLine
    {
        public ulong? id { get; set; }
    }

    public class ProductImage
    {
        public long? id { get; set; }
        public string name { get; set; }
        public string src { get; set; }
        public int? position { get; set; }
    }

    public class ProductAttributeLine
    {
        public ulong? id { get; set; }
        public string name { get; set; }
        public bool? visible { get; set; }
        public bool? variation { get; set; }
        public List<string> options { get; set; }
    }

    public class ProductTagLine
    {
        public ulong? id { get; set; }
    }

    public class Variation
    {
        public ulong? id { get; set; }
        public string description { get; set; }
        public string sku { get; set; }
        [JsonConverter(typeof(DecimalTextConverter))]
        public decimal? regular_price { get; set; }
        [JsonConverter(typeof(DecimalTextConverter))]
        public decimal? sale_price { get; set; }
        public bool? manage_stock { get; set; }
        public int? stock_quantity { get; set; }
        public string stock_status { get; set; }
        public string backorders { get; set; }
        [JsonConverter(typeof(DecimalTextConverter))]
        public decimal? weight { get; set; }
        public VariationDimension dimensions { get; set; }
        public string shipping_class { get; set; }
        public VariationImage image { get; set; }
        public List<VariationAttribute> attributes { get; set; }
    }

    public class VariationDimension
    {
        public string length { get; set; }
        public string width { get; set; }
        public string height { get; set; }
    }

    public class VariationImage
    {
        public string name { get; set; }
        public string src { get; set; }
    }

    public class VariationAttribute
    {
        public ulong? id { get; set; }
        public string name { get; set; }
        public string option { get; set; }
    }

    public class ProductCategory
    {
        public ulong? id { get; set; }
        public string name { get; set; }
        public string slug { get; set; }
        public ulong? parent { get; set; }
        public string description { get; set; }
        public ProductCategoryImage image { get; set; }
    }

    public class ProductCategoryImage
    {
        public string name { get; set; }
        public string src { get; set; }
    }

    public class ProductAttribute
    {
        public ulong? id { get; set; }
        public string name { get; set; }
        public string type { get; set; }
        public string order_by { get; set; }
        public bool? has_archives { get; set; }
    }

    public class ProductAttributeTerm
    {
        public ulong? id { get; set; }
        public string name { get; set; }
        public string slug { get; set; }
    }

    public class ProductTag
    {
        public ulong? id { get; set; }
        public string name { get; set; }
        public string slug { get; set; }
    }

    /// <summary>
    /// Fields the class does not name are kept (ExtensionData), so a JSON path into the order
    /// still finds them after the order is serialised again.
    /// </summary>
    public class Order
    {
        public ulong? id { get; set; }
        public string number { get; set; }
        public string status { get; set; }
        public DateTime? date_created { get; set; }
        [JsonConverter(typeof(DecimalTextConverter))]
        public decimal? total { get; set; }
        public string payment_method { get; set; }
        public string customer_note { get; set; }
        public OrderBilling billing { get; set; }
        public OrderShipping shipping { get; set; }
        public List<OrderMeta> meta_data { get; set; }
        public List<OrderLineItem> line_items { get; set; }
        public List<OrderShippingLine> shipping_lines { get; set; }
        public List<OrderRefundLine> refunds { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> ExtensionData { get; set; }
    }

    public class OrderBilling
    {
        public string first_name { get; set; }
        public string last_name { get; set; }
        public string address_1 { get; set; }
        public string address_2 { get; set; }
        public string city { get; set; }
        public string postcode { get; set; }
        public string country { get; set; }
        public string email { get; set; }
        public string phone { get; set; }

        [JsonExtensionData]
        public IDictionary<string, JToken> ExtensionData { get; set; }
    }

    public class OrderShipping
    {
        public string first_name { get; set; }
        public string last_name { get; set; }
        public string address_1 { get; set; }
        public string address_2 { get; set; }
        public string city { get; set; }
        public string postcode { get; set; }
        public string country { get; set; }
    }

    public class OrderMeta
    {
        public string key { get; set; }
        public object value { get; set; }
    }

    public class OrderLineItem
    {
        public ulong? id { get; set; }
        public string name { get; set; }
        public ulong? variation_id { get; set; }
        public decimal? quantity { get; set; }
        public string tax_class { get; set; }
        public string sku { get; set; }
        public decimal? price { get; set; }
    }

    public class OrderShippingLine
    {
        public string method_title { get; set; }
        public string method_id { get; set; }
        [JsonConverter(typeof(DecimalTextConverter))]
        public decimal? total { get; set; }
        public string total_tax { get; set; }
    }

    public class OrderRefundLine
    {
        public ulong? id { get; set; }
        [JsonConverter(typeof(DecimalTextConverter))]
        public decimal? total { get; set; }
    }

    /// <summary>
    /// One refund of an order (orders/{id}/refunds/{refund id}), with the lines it gave back.
    /// </summary>
    public class OrderRefund
    {
        public List<OrderRefundLineItem> line_items { get; set; }
    }

    public class OrderRefundLineItem
    {
        public ulong? variation_id { get; set; }
    }
}
