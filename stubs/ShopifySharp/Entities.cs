// Stand-in for the REST entities of the ShopifySharp client library, which no registry here serves.
// Only the members the project reads or sets, each with the snake_case key of the shop's JSON.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace ShopifySharp
{
    /// <summary>
    /// Rate in TaxLine below is a plain double here, where ShopifySharp declares it decimal?. A
    /// JSON null rate therefore fails to deserialize in this stub, and a missing rate reads as 0.
    /// </summary>
    public class Order
    {
        [JsonProperty("id")] public long? Id { get; set; }

        [JsonProperty("admin_graphql_api_id")] public string AdminGraphQLAPIId { get; set; }

        [JsonProperty("name")] public string Name { get; set; }

        [JsonProperty("order_number")] public int? OrderNumber { get; set; }

        [JsonProperty("created_at")] public DateTimeOffset? CreatedAt { get; set; }

        [JsonProperty("email")] public string Email { get; set; }

        [JsonProperty("note")] public string Note { get; set; }

        [JsonProperty("currency")] public string Currency { get; set; }

        [JsonProperty("financial_status")] public string FinancialStatus { get; set; }

        [JsonProperty("fulfillment_status")] public string FulfillmentStatus { get; set; }

        [JsonProperty("source_name")] public string SourceName { get; set; }

        [JsonProperty("taxes_included")] public bool? TaxesIncluded { get; set; }

        [JsonProperty("total_price")] public decimal? TotalPrice { get; set; }

        [JsonProperty("total_line_items_price")] public decimal? TotalLineItemsPrice { get; set; }

        [JsonProperty("payment_gateway_names")] public IEnumerable<string> PaymentGatewayNames { get; set; }

        [JsonProperty("customer")] public Customer Customer { get; set; }

        [JsonProperty("billing_address")] public Address BillingAddress { get; set; }

        [JsonProperty("shipping_address")] public Address ShippingAddress { get; set; }

        [JsonProperty("line_items")] public IEnumerable<LineItem> LineItems { get; set; }

        [JsonProperty("shipping_lines")] public IEnumerable<ShippingLine> ShippingLines { get; set; }

        [JsonProperty("discount_applications")] public IEnumerable<DiscountApplication> DiscountApplications { get; set; }

        [JsonProperty("refunds")] public IEnumerable<Refund> Refunds { get; set; }
    }

    public class Customer
    {
        [JsonProperty("id")] public long? Id { get; set; }

        [JsonProperty("email")] public string Email { get; set; }

        [JsonProperty("default_address")] public Address DefaultAddress { get; set; }
    }

    public class Address
    {
        [JsonProperty("first_name")] public string FirstName { get; set; }

        [JsonProperty("last_name")] public string LastName { get; set; }

        [JsonProperty("name")] public string Name { get; set; }

        [JsonProperty("address1")] public string Address1 { get; set; }

        [JsonProperty("address2")] public string Address2 { get; set; }

        [JsonProperty("zip")] public string Zip { get; set; }

        [JsonProperty("province")] public string Province { get; set; }

        [JsonProperty("country_code")] public string CountryCode { get; set; }

        [JsonProperty("phone")] public string Phone { get; set; }
    }

    public class LineItem
    {
        [JsonProperty("id")] public long? Id { get; set; }

        [JsonProperty("product_id")] public long? ProductId { get; set; }

        [JsonProperty("variant_id")] public long? VariantId { get; set; }

        [JsonProperty("sku")] public string SKU { get; set; }

        [JsonProperty("name")] public string Name { get; set; }

        [JsonProperty("quantity")] public int? Quantity { get; set; }

        [JsonProperty("price")] public decimal? Price { get; set; }

        /// <summary>
        /// Whether the line still has units to fulfil.
        /// </summary>
        [JsonProperty("fulfillable")] public bool? Fulfillable { get; set; }

        [JsonProperty("discount_allocations")] public IEnumerable<DiscountAllocation> DiscountAllocations { get; set; }
    }

    public class DiscountAllocation
    {
        /// <summary>
        /// The amount as the shop writes it, a decimal in a string.
        /// </summary>
        [JsonProperty("amount")] public string Amount { get; set; }

        [JsonProperty("type")] public string Type { get; set; }
    }

    public class DiscountApplication
    {
        /// <summary>
        /// line_item or shipping_line.
        /// </summary>
        [JsonProperty("target_type")] public string TargetType { get; set; }

        [JsonProperty("value")] public decimal? Value { get; set; }
    }

    public class ShippingLine
    {
        [JsonProperty("title")] public string Title { get; set; }

        [JsonProperty("tax_lines")] public IEnumerable<TaxLine> TaxLines { get; set; }
    }

    public class TaxLine
    {
        /// <summary>
        /// A fraction: 0.23 is 23 %.
        /// </summary>
        [JsonProperty("rate")] public double Rate { get; set; }
    }

    public class Refund
    {
        [JsonProperty("id")] public long? Id { get; set; }

        [JsonProperty("refund_line_items")] public IEnumerable<RefundLineItem> RefundLineItems { get; set; }

        [JsonProperty("order_adjustments")] public IEnumerable<OrderAdjustment> OrderAdjustments { get; set; }
    }

    public class RefundLineItem
    {
        [JsonProperty("line_item_id")] public long? LineItemId { get; set; }
    }

    public class OrderAdjustment
    {
        [JsonProperty("amount")] public decimal? Amount { get; set; }
    }

    public class Transaction
    {
        /// <summary>
        /// sale, capture, authorization, refund or void.
        /// </summary>
        [JsonProperty("kind")] public string Kind { get; set; }

        [JsonProperty("status")] public string Status { get; set; }

        [JsonProperty("gateway")] public string Gateway { get; set; }
    }

    public class Product
    {
        [JsonProperty("id")] public long? Id { get; set; }

        [JsonProperty("variants")] public IEnumerable<ProductVariant> Variants { get; set; }
    }

    public class ProductVariant
    {
        [JsonProperty("id")] public long? Id { get; set; }

        [JsonProperty("barcode")] public string Barcode { get; set; }
    }
}
