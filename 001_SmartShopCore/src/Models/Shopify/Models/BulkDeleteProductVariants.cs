/*
 * Carries a product ID and the IDs of the variants to delete from it, written under the JSON keys
 * productId and variantsIds.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace SmartShop.Core.Models.Shopify.Models
{
    public class BulkDeleteProductVariants
    {
        [JsonProperty("productId")]
        public string ProductId { get; set; }


        [JsonProperty("variantsIds")]
        public List<string> VariantsIds { get; set; }
    }
}
