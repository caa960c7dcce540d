/*
 * Newtonsoft.Json models for a GraphQL mutation that attaches media to a product.
 * ProductCreateMediaVars sends a product id and a list of Medium entries as the variables. The
 * response nests ProductCreateMedia under data, and that holds the media, any MediaUserError
 * entries and the product.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SmartShop.Core.Models.Shopify.Models
{
    public class Medium
    {
        [JsonProperty("alt")] public string Alt { get; set; }

        [JsonProperty("originalSource")] public string OriginalSource { get; set; }

        /// <summary>
        /// Defaults to IMAGE, so a Medium serialized without setting this property is sent as an
        /// image.
        /// </summary>
        [JsonProperty("mediaContentType")]
        public MediaContentType MediaContentType { get; set; } = MediaContentType.IMAGE;
    }

    // Variables used to create image media
    public class ProductCreateMediaVars
    {
        [JsonProperty("productId")] public string ProductId { get; set; }

        /// <summary>
        /// Starts as an empty list, so callers can add media without a null check.
        /// </summary>
        [JsonProperty("media")] public List<Medium> Media { get; set; } = new List<Medium>();
    }


    // Response data class for ProductCreateMedia
    public class ProductCreateMediaResponseData
    {
        [JsonProperty("productCreateMedia")] public ProductCreateMedia ProductCreateMedia { get; set; }
    }

    public class MediaUserError
    {
        /// <summary>
        /// A list of strings rather than one name, so the input that failed can be given as a path.
        /// </summary>
        [JsonProperty("field")] public List<string> Field { get; set; }

        [JsonProperty("message")] public string Message { get; set; }
    }

    public class ProductCreateMedia
    {
        [JsonProperty("media")] public List<Medium> Media { get; set; }

        [JsonProperty("mediaUserErrors")] public List<MediaUserError> MediaUserErrors { get; set; }

        [JsonProperty("product")] public Product Product { get; set; }
    }

    public class ProductCreateMediaResponse
    {
        [JsonProperty("data")] public ProductCreateMediaResponseData Data { get; set; }
    }
}
