using System.Collections.Generic;
using Newtonsoft.Json;

namespace SmartShop.Core.Models.Shopify.Models
{
    // Variables of productVariantsBulkCreate and productVariantsBulkUpdate
    public class ProductVariantsCreateUpdate
    {
        [JsonProperty("productId")] public string ProductId { get; set; }

        [JsonProperty("variants")] public List<ProductVariantsCreateUpdateVariant> Variants { get; set; }
    }

    /// <summary>
    /// One variant of a bulk create or update. With no Id the variant is created.
    /// </summary>
    public class ProductVariantsCreateUpdateVariant
    {
        [JsonProperty("id")] public string Id { get; set; }

        [JsonProperty("barcode")] public string Barcode { get; set; }

        [JsonProperty("inventoryItem")] public ProductVariantsCreateUpdateInventoryItem InventoryItem { get; set; }

        [JsonProperty("taxCode")] public string TaxCode { get; set; }

        [JsonProperty("taxable")] public bool Taxable { get; set; }

        [JsonProperty("price")] public decimal? Price { get; set; }

        /// <summary>
        /// Of the item's price type, as the built variant carries it.
        /// </summary>
        [JsonProperty("compareAtPrice")] public double? CompareAtPrice { get; set; }

        [JsonProperty("inventoryPolicy")] public string InventoryPolicy { get; set; }

        [JsonProperty("optionValues")] public List<OptionValue> OptionValues { get; set; }

        /// <summary>
        /// Quantities per shop location; the shop takes them only when the variant is created.
        /// </summary>
        [JsonProperty("inventoryQuantities")] public List<object> InventoryQuantities { get; set; }
    }

    public class ProductVariantsCreateUpdateInventoryItem
    {
        [JsonProperty("tracked")] public bool Tracked { get; set; }

        [JsonProperty("sku")] public string Sku { get; set; }

        [JsonProperty("measurement")] public Measurement Measurement { get; set; }
    }

    public class Measurement
    {
        public Weight weight { get; set; }
    }

    public class Weight
    {
        public string unit { get; set; }
        public decimal value { get; set; }
    }

    public class OptionValue
    {
        [JsonProperty("optionName")] public string OptionName { get; set; }

        [JsonProperty("name")] public string Name { get; set; }
    }

    // Response of productVariantsBulkCreate and productVariantsBulkUpdate; only the field of the
    // mutation sent is filled.
    public class ProductVariantsCreateUpdateResult
    {
        [JsonProperty("data")] public ProductVariantsCreateUpdateResultData Data { get; set; }
    }

    public class ProductVariantsCreateUpdateResultData
    {
        [JsonProperty("productVariantsBulkUpdate")] public ProductVariantsCreateUpdateResultPayload ProductVariantsBulkUpdate { get; set; }

        [JsonProperty("productVariantsBulkCreate")] public ProductVariantsCreateUpdateResultPayload ProductVariantsBulkCreate { get; set; }
    }

    public class ProductVariantsCreateUpdateResultPayload
    {
        [JsonProperty("productVariants")] public List<ProductVariantsCreateUpdateResultVariant> ProductVariants { get; set; }

        [JsonProperty("userErrors")] public List<UserError> UserErrors { get; set; }
    }

    /// <summary>
    /// The SKU in InventoryItem is what ties a returned variant to the one sent.
    /// </summary>
    public class ProductVariantsCreateUpdateResultVariant
    {
        [JsonProperty("id")] public string Id { get; set; }

        [JsonProperty("inventoryItem")] public InventoryItem InventoryItem { get; set; }
    }
}
