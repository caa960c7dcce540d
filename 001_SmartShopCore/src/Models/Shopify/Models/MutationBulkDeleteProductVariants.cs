using System.Collections.Generic;
using Newtonsoft.Json;

namespace SmartShop.Core.Models.Shopify.Models
{
    // Variables of productVariantsBulkDelete
    public class MutationBulkDeleteProductVariantsVars
    {
        [JsonProperty("productId")] public string ProductId { get; set; }

        /// <summary>
        /// The JSON key is "variantsIds", as the mutation names it; starts empty.
        /// </summary>
        [JsonProperty("variantsIds")] public List<string> VariantsIds { get; set; } = new List<string>();
    }

    // Response of productVariantsBulkDelete; an empty userErrors list means every variant went.
    public class MutationBulkDeleteProductVariantsVarsResult
    {
        [JsonProperty("data")] public MutationBulkDeleteProductVariantsVarsResultData Data { get; set; }
    }

    public class MutationBulkDeleteProductVariantsVarsResultData
    {
        [JsonProperty("productVariantsBulkDelete")] public MutationBulkDeleteProductVariantsVarsResultPayload ProductVariantsBulkDelete { get; set; }
    }

    public class MutationBulkDeleteProductVariantsVarsResultPayload
    {
        [JsonProperty("userErrors")] public List<UserError> UserErrors { get; set; }
    }
}
