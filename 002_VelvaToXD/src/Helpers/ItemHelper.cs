/*
 * Gets an item by reference and, when allowed, creates it through the Sage item controller and
 * reads it back. New posts the item and returns its ItemID as a string, with "0" for any failure,
 * and records each created ID in CreatedEntities. GetOrCreateItem relies on that "0" to decide
 * whether to re-read.
 */
using System;
using System.Collections.Generic;
using VelvaTo.Core.API;
using VelvaTo.Core.Enums;
using VelvaTo.Core.Models;
using VelvaTo.Core.Utilities;
using VelvaTo.XD.Interfaces;
using VelvaTo.XD.Utilities;

namespace VelvaTo.XD.Helpers
{
    public class ItemHelper
    {
        private readonly ISmartApp SmartApp;
        /// <summary>
        /// IDs of items posted by New; items that already existed are not added.
        /// </summary>
        public List<string> CreatedEntities { get; set; } = new List<string>();

        public ItemHelper(ISmartApp smartApp)
        {
            SmartApp = smartApp;
        }

        private string New(Item item)
        {
            // Creating a new item
            var response = SmartApp.SageControllers.Item.Post(item);
            try
            {
                // A non-OK post returns "0" without logging, unlike the exception path.
                if (response.Status != System.Net.HttpStatusCode.OK) return "0";

                // ItemID is read from the response Data through a JObject; a missing token makes
                // ToString throw, which the catch turns into "0".
                string itemId = Newtonsoft.Json.Linq.JObject.FromObject(response.Data).SelectToken("ItemID").ToString();
                if (response.Status == System.Net.HttpStatusCode.OK)
                    CreatedEntities.Add(itemId);

                return response.Status == System.Net.HttpStatusCode.OK ? itemId : "0";
            }
            catch (Exception ex)
            {
                SmartApp.Logger.Error(ex, ex.Message);
                return "0";
            }
        }

        public Item GetOrCreateItem(string itemID, string description, int supplierID, Item family, short taxableGroupID, short priceLineID, double itemPrice, int itemType = 0, bool createNonExistingItems = true)
        {
            // Try to get the item using the item reference
            SmartResponse itemResult = SmartApp.SageControllers.Item.Get(itemID);
            Item itemResponse = itemResult?.Status == System.Net.HttpStatusCode.OK ? (Item)itemResult.Data : null;
            if (itemResponse == null && createNonExistingItems)
            {
                // Item does not exist, create a new one
                var newItem = new Item();
                newItem.ItemID = itemID;
                newItem.ItemType = itemType;
                // An empty description falls back to the item reference.
                newItem.Description = string.IsNullOrEmpty(description) ? itemID : description;
                newItem.SupplierID = supplierID;
                newItem.TaxableGroupID = taxableGroupID;

                // itemID now holds the created ID or "0", and "0" skips the re-read below.
                itemID = this.New(newItem);
            }

            // When creation is disabled, itemID is unchanged, so this repeats the first Get.
            if (itemID != "0" && itemResponse == null)
            {
                // Try to get the item if it has been created
                itemResult = SmartApp.SageControllers.Item.Get(itemID);
                itemResponse = itemResult?.Status == System.Net.HttpStatusCode.OK ? (Item)itemResult.Data : null;
            }

            return itemResponse;
        }
    }
}
