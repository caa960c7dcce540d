/*
 * JSON body for setting inventory quantities, with field names fixed by JsonProperty. By default
 * it sets the available quantity with reason correction and skips the quantity comparison, and it
 * carries one entry per inventory item and location.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace SmartShop.Core.Models
{
    internal class InventorySetVar
    {
        [JsonProperty("name")]
        public string Name { get; set; } = "available";

        [JsonProperty("ignoreCompareQuantity")]
        public bool IgnoreCompareQuantity { get; set; } = true;

        [JsonProperty("reason")]
        public string Reason { get; set; } = "correction";

        [JsonProperty("referenceDocumentUri")]
        public string ReferenceDocumentUri { get; set; }

        /// <summary>
        /// Stays null until assigned.
        /// </summary>
        [JsonProperty("quantities")]
        public List<InventorySetVarQuantity> Quantities { get; set; }
    }

    public class InventorySetVarQuantity
    {
        [JsonProperty("inventoryItemId")]
        public string InventoryItemId { get; set; }

        [JsonProperty("locationId")]
        public string LocationId { get; set; }

        [JsonProperty("quantity")]
        public int Quantity { get; set; }
    }
}
