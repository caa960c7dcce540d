/*
 * Maps the JSON of Shopify GraphQL requests and responses for products, variants, media,
 * metafields, collections, channels and inventory. A Response wraps a Data object that has one
 * optional member per root field, so only the members a request asked for are filled; Extensions
 * carries the query cost and throttle state, and errors holds top-level GraphQL errors. Lists
 * follow the connection shape of edges, each holding a node and often a cursor. Mutation payloads
 * report field-level problems in userErrors, apart from those top-level errors, and a few classes
 * are request variables that get written out for mutations.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SmartShop.Core.Models.Shopify.Models
{
    /// <summary>
    /// Only the fields a query selects get filled; the others stay null after deserialization.
    /// </summary>
    public class Product
    {
        public string id { get; set; }
        public Variants variants { get; set; }
        public Media media { get; set; }

        public Metafields metafields { get; set; }

        /// <summary>
        /// Each option carries its values with their own IDs, for example a Color option with Red
        /// and Blue values.
        /// </summary>
        public List<Options> options { get; set; }
    }

    public class Options
    {
        public string id { get; set; }
        public string name { get; set; }
        public List<OptionValues> optionValues { get; set; }
    }

    public class OptionValues
    {
        public string id { get; set; }
        public string name { get; set; }
    }

    /// <summary>
    /// Create and update payloads share this shape, while delete returns the removed product's ID
    /// and the shop instead of the product.
    /// </summary>
    public class ProductCreate
    {
        public Product product { get; set; }
        public List<UserError> userErrors { get; set; }
    }

    public class ProductUpdate
    {
        public Product product { get; set; }
        public List<UserError> userErrors { get; set; }
    }

    public class ProductDelete
    {
        public string deletedProductId { get; set; }
        public Shop shop { get; set; }
        public List<UserError> userErrors { get; set; }
    }

    public class SelectedOption
    {
        public string name { get; set; }
        public string value { get; set; }
    }

    /// <summary>
    /// One node type serves several connections, so it merges their fields: alt, image and
    /// embeddedUrl for media, namespace and key for metafields, selectedOptions and inventoryItem
    /// for variants, and id and name shared by several. Fields that are absent from a returned node
    /// remain null.
    /// </summary>
    public class Node
    {
        public string alt { get; set; }
        public string id { get; set; }
        public string name { get; set; }
        /// <summary>
        /// namespace is a C# keyword, so the property is capitalised and the attribute keeps the
        /// lowercase JSON key.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("namespace")]
        public string Namespace { get; set; }
        [Newtonsoft.Json.JsonProperty("key")]
        public string Key { get; set; }
        public image image { get; set; }
        public string embeddedUrl { get; set; }
        public List<SelectedOption> selectedOptions { get; set; }
        public InventoryItem inventoryItem { get; set; }
    }

    /// <summary>
    /// Holds only the originalSrc URL of a media node's image.
    /// </summary>
    public class image
    {
        public string originalSrc { get; set; }
    }

    /// <summary>
    /// Used by the variants, locations, media and metafields lists; cursor marks this node's paging
    /// position in its list.
    /// </summary>
    public class Edge
    {
        public string cursor { get; set; }
        public Node node { get; set; }

    }

    public class Variants
    {
        public List<Edge> edges { get; set; }
    }

    /// <summary>
    /// Same shape as Variants but over Edge2, so its nodes carry sku, barcode and displayName
    /// instead of Node's fields.
    /// </summary>
    public class Variants2
    {
        public List<Edge2> edges { get; set; }
    }

    public class Locations
    {
        public List<Edge> edges { get; set; }
    }

    /// <summary>
    /// Returned with delete payloads, and also lists the shop's locations through Edge nodes.
    /// </summary>
    public class Shop
    {
        public string id { get; set; }
        public Locations locations { get; set; }
    }

    /// <summary>
    /// field is the path of the rejected input, given as a list of names.
    /// </summary>
    public class UserError
    {
        public string code { get; set; }
        public List<string> field { get; set; }
        public string message { get; set; }
    }

    /// <summary>
    /// Payload of appending media to variants: the product, the affected variants and any user
    /// errors.
    /// </summary>
    public class ProductVariantAppendMedia
    {
        public Product product { get; set; }
        public List<ProductVariant> productVariants { get; set; }
        public List<UserError> userErrors { get; set; }
    }

    /// <summary>
    /// Each member is named after a GraphQL root field, so a response fills the members matching
    /// the fields its request named and leaves the rest null.
    /// </summary>
    public class Data
    {
        public Collection collection { get; set; }
        public CollectionCreate collectionCreate { get; set; }
        public CollectionUpdate collectionUpdate { get; set; }
        public CollectionDelete collectionDelete { get; set; }
        public Products products { get; set; }
        public Product product { get; set; }
        public ProductVariant productVariant { get; set; }
        public ProductCreate productCreate { get; set; }
        public ProductUpdate productUpdate { get; set; }
        public ProductDelete productDelete { get; set; }
        public Shop shop { get; set; }
        public ProductAppendImages productAppendImages { get; set; }
        public Channels channels { get; set; }
        [JsonProperty("metafieldsDelete")] public MetafieldDelete MetafieldDelete { get; set; }
        public ProductDeleteMedia ProductDeleteMedia { get; set; }
        /// <summary>
        /// Unlike the others, MetafieldDelete and ProductDeleteMedia are capitalised; MetafieldDelete
        /// reads the metafieldsDelete key.
        /// </summary>
        public ProductVariantAppendMedia productVariantAppendMedia { get; set; }
    }

    /// <summary>
    /// Its Edge3 entries hold a node but no cursor.
    /// </summary>
    public class Channels
    {
        public List<Edge3> edges { get; set; }
    }

    public class Edge3
    {
        public Node node { get; set; }
    }

    /// <summary>
    /// Read from extensions.cost.throttleStatus of a response.
    /// </summary>
    public class ThrottleStatus
    {
        public double maximumAvailable { get; set; }
        public int currentlyAvailable { get; set; }
        public double restoreRate { get; set; }
    }

    /// <summary>
    /// Both costs are nullable, so a response without cost figures leaves them null rather than 0.
    /// </summary>
    public class Cost
    {
        public int? requestedQueryCost { get; set; }
        public int? actualQueryCost { get; set; }
        public ThrottleStatus throttleStatus { get; set; }
    }

    public class Extensions
    {
        public Cost cost { get; set; }
    }

    public class Error
    {
        public string message { get; set; }
    }

    /// <summary>
    /// General response whose results land in Data; narrower response classes below cover inventory
    /// items, single variants, quantity adjustments, deactivation and variant updates.
    /// </summary>
    public class Response
    {
        public Data data { get; set; }
        public Extensions extensions { get; set; }
        public List<Error> errors { get; set; }
    }

    /// <summary>
    /// Serves both levels of the Products list: a product node can hold variants, whose edges are
    /// again Edge2 with Node2 nodes, so the class nests inside itself.
    /// </summary>
    public class Node2
    {
        public string sku { get; set; }
        public string id { get; set; }
        public string barcode { get; set; }
        public string displayName { get; set; }
        public Variants2 variants { get; set; }
    }

    public class Edge2
    {
        public Node2 node { get; set; }
        public string cursor { get; set; }
    }

    public class Products
    {
        public List<Edge2> edges { get; set; }
    }

    public class NewImage
    {
        public string id { get; set; }
    }

    /// <summary>
    /// userErrors is List&lt;object&gt;, so each entry keeps whatever JSON shape it arrives in
    /// instead of UserError's fields.
    /// </summary>
    public class ProductAppendImages
    {
        public List<NewImage> newImages { get; set; }
        public Product product { get; set; }
        public List<object> userErrors { get; set; }
    }

    public class Media
    {
        public List<Edge> edges { get; set; }
    }

    /// <summary>
    /// Response for a single-object query, where data holds just the one inventory item.
    /// </summary>
    public class ResponseInventoryItem
    {
        public DataInventoryItem data { get; set; }

        public Extensions extensions { get; set; }

        public List<Error> errors { get; set; }
    }

    public class ResponseProductVariant
    {
        public DataProductVariant data { get; set; }

        public Extensions extensions { get; set; }

        public List<Error> errors { get; set; }
    }

    public class DataInventoryItem
    {
        public  InventoryItem inventoryItem { get; set; }
    }

    public class DataProductVariant
    {
        public ProductVariant productVariant { get; set; }
    }

    /// <summary>
    /// errors reads the userErrors key into Error, which keeps only message, so a user error's code
    /// and field are not kept.
    /// </summary>
    public class ProductVariantUpdate
    {
        public Product product { get; set; }
        public ProductVariant productVariant { get; set; }
        [JsonProperty("userErrors")]
        public List<Error> errors { get; set; }
    }

    public class DataProductVariantUpdate
    {
        public ProductVariantUpdate productVariantUpdate { get; set; }
    }

    /// <summary>
    /// price is decimal and compareAtPrice nullable, so a variant without a compare price reads as
    /// null rather than 0.
    /// </summary>
    public class ProductVariant
    {
        public string title { get; set; }
        public string id { get; set; }
        public decimal price { get; set; }
        public decimal? compareAtPrice { get; set; }
        public InventoryItem inventoryItem { get; set; }
        public Product product { get; set; }
    }

    public class Metafields
    {
        public List<Edge> edges { get; set; }
    }

    /// <summary>
    /// Links a variant to its stock: the item id used in inventory changes, its sku, and its levels
    /// per location.
    /// </summary>
    public class InventoryItem
    {
        public string id { get; set; }
        public string sku { get; set; }
        public InventoryLevels inventoryLevels { get; set; }
    }

    /// <summary>
    /// edges holds Node3 entries, which act as edges: each wraps a Node4 with the level's id,
    /// quantities and location.
    /// </summary>
    public class InventoryLevels
    {
        public List<Node3> edges { get; set; }
    }

    public class Node3
    {
        public Node4 node { get; set; }
    }

    public class Node4
    {
        public string id { get; set; }
        /// <summary>
        /// A list, since a level can report several quantities; Quantity keeps only the number, not
        /// which quantity it is.
        /// </summary>
        public List<Quantity> quantities { get; set; }
         
        public Location location { get; set; }
    }

    public class Quantity
    {
        public int quantity { get; set; }
    }

    public class Location
    {
        public string id { get; set; }
    }

    /// <summary>
    /// Holds a single available count, separate from the quantities list on Node4.
    /// </summary>
    public class InventoryLevel
    {
        public int available { get; set; }
    }

    /// <summary>
    /// Returned by inventoryAdjustQuantities, listing each change that was applied.
    /// </summary>
    public class InventoryAdjustmentGroup
    {
        [Newtonsoft.Json.JsonProperty("changes")]
        public List<ChangeResult> Changes { get; set; }
    }

    public class InventoryAdjustQuantities
    {
        public List<Error> userErrors { get; set; }
        public InventoryAdjustmentGroup inventoryAdjustmentGroup { get; set; }
    }

    /// <summary>
    /// Reads only data and extensions; with Newtonsoft's default handling, any top-level errors key
    /// in the JSON is skipped.
    /// </summary>
    public class ResponseInventoryAdjustQuantity
    {
        public ResponseInventoryAdjustQuantityData data { get; set; }

        public Extensions extensions { get; set; }
    }

    public class ResponseInventoryAdjustQuantityData
    {
        public InventoryAdjustQuantities inventoryAdjustQuantities { get; set; }
    }

    public class InventoryDeactivate
    {
        public List<Error> userErrors { get; set; }
    }

    public class DataInventoryDeactivate
    {
        public InventoryDeactivate inventoryDeactivate { get; set; }
    }

    public class ResponseInventoryDeactivate
    {
        public DataInventoryDeactivate data { get; set; }

        public Extensions extensions { get; set; }
    }

    public class ResponseProductVariantUpdate
    {
        public DataProductVariantUpdate data { get; set; }

        public Extensions extensions { get; set; }
    }

    /// <summary>
    /// Metafield shape in which Value is always a string and ValueType names its type, so an
    /// integer metafield still carries its value as text such as "5".
    /// </summary>
    public class ProductMetaField
    {
        [JsonProperty("namespace")]
        public string Namespace { get; set; }

        [JsonProperty("key")]
        public string Key { get; set; }
        [JsonProperty("value")]

        public string Value { get; set; }

        [JsonProperty("type")]
        public string ValueType { get; set; }
    }

    /// <summary>
    /// Read through Data's metafieldsDelete key; deletedId and userErrors give the outcome.
    /// </summary>
    public class MetafieldDelete
    {
        public string deletedId { get; set; }
        public List<UserError> userErrors { get; set; }
    }

    /// <summary>
    /// The two deleted-ID members are typed object, so Newtonsoft fills them with raw JSON tokens
    /// rather than string lists.
    /// </summary>
    public class ProductDeleteMedia
    {
        public string deletedId { get; set; }
        public List<UserError> userErrors { get; set; }

        [JsonProperty("deletedMediaIds")]
        public object DeletedMediaIds { get; set; }

        [JsonProperty("deletedProductImageIds")]
        public object DeletedProductImageIds { get; set; }

        [JsonProperty("mediaUserErrors")]
        public List<MediaUserError> MediaUserErrors { get; set; }
    }

    /// <summary>
    /// One relative adjustment for an inventory item at a location: raising a level from 5 to 8
    /// units sends delta 3, and lowering it from 8 to 5 sends -3.
    /// </summary>
    public class Change
    {
        [Newtonsoft.Json.JsonProperty("delta")]
        public int Delta { get; set; }

        [Newtonsoft.Json.JsonProperty("inventoryItemId")]
        public string InventoryItemId { get; set; }

        [Newtonsoft.Json.JsonProperty("locationId")]
        public string LocationId { get; set; }
    }

    /// <summary>
    /// Adds the quantity name to a returned change, and redeclares Delta with new under the same
    /// delta key.
    /// </summary>
    public class ChangeResult : Change
    {
        [Newtonsoft.Json.JsonProperty("name")]
        public string Name { get; set; }

        [Newtonsoft.Json.JsonProperty("delta")]
        public new int Delta { get; set; }
    }

    /// <summary>
    /// Variables for inventoryAdjustQuantities; unless they are changed, each request uses the
    /// reason correction and adjusts the available quantity.
    /// </summary>
    public class InventoryAdjustQuantitiesVar
    {
        [Newtonsoft.Json.JsonProperty("changes")]
        public List<Change> Changes { get; set; }

        [Newtonsoft.Json.JsonProperty("reason")]
        public string Reason { get; set; } = "correction";

        [Newtonsoft.Json.JsonProperty("name")]
        public string Name { get; set; } = "available";
    }

    /// <summary>
    /// Variables for the bulk variant update: one product ID and the variants to change on it.
    /// </summary>
    public class ProductVariantsBulkUpdateVars
    {
        [JsonProperty("productId")]
        public string ProductId { get; set; }

        [JsonProperty("variants")]
        public List<Variant> Variants { get; set; }
    }

    public class Variant
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// A double here, while ProductVariant reads price as decimal.
        /// </summary>
        [JsonProperty("price")]
        public double Price { get; set; }

        /// <summary>
        /// NullValueHandling.Include writes a null as an explicit compareAtPrice: null, so the key
        /// is still sent when serializer settings drop nulls.
        /// </summary>
        [JsonProperty("compareAtPrice", NullValueHandling = NullValueHandling.Include)]
        public double? CompareAtPrice { get; set; }
    }

    /// <summary>
    /// productVariants holds the updated variants and userErrors the rejected inputs.
    /// </summary>
    public class ProductVariantsBulkUpdateResultData
    {
        [JsonProperty("productVariantsBulkUpdate")]
        public ProductVariantsBulkUpdate ProductVariantsBulkUpdate { get; set; }
    }

    public class ProductVariantsBulkUpdate
    {
        [JsonProperty("productVariants")]
        public List<ProductVariant> ProductVariants { get; set; }

        [JsonProperty("userErrors")]
        public List<UserError> UserErrors { get; set; }
    }

    /// <summary>
    /// Top-level wrapper of the bulk update response, with the payload under data and the query
    /// cost under extensions.
    /// </summary>
    public class ProductVariantsBulkUpdateResult
    {
        [JsonProperty("data")]
        public ProductVariantsBulkUpdateResultData Data { get; set; }

        [JsonProperty("extensions")]
        public Extensions Extensions { get; set; }
    }
}
