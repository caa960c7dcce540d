/*
 * Newtonsoft types mirroring the nested JSON of an inventorySetQuantities answer: data, then the
 * mutation's payload with its adjustment group and user errors.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SmartShop.Core.Models.Shopify.Models
{
    // Response of inventorySetQuantities; the "available" change carries the delta applied.
    public class InventorySetVarResponse
    {
        [JsonProperty("data")] public InventorySetVarResponseData Data { get; set; }
    }

    public class InventorySetVarResponseData
    {
        [JsonProperty("inventorySetQuantities")] public InventorySetQuantities InventorySetQuantities { get; set; }
    }

    public class InventorySetQuantities
    {
        [JsonProperty("inventoryAdjustmentGroup")] public InventoryAdjustmentGroup InventoryAdjustmentGroup { get; set; }

        /// <summary>
        /// Left null when the answer has no userErrors key, since nothing here creates the list up
        /// front.
        /// </summary>
        [JsonProperty("userErrors")] public List<UserError> UserErrors { get; set; }
    }
}
