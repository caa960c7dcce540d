/*
 * Binds Shopify product variants from one page of GraphQL product results to local Sage items, and
 * checks that a stored Shopify product ID still resolves. BindIDs walks each product edge and its
 * variant edges and picks the barcode or SKU according to the import setting. It matches that
 * value against local items and writes "Item" and "Variation" extra-data records through
 * ShopHelper, logging each step under the current SyncController.SyncGUID. It returns the last
 * edge cursor for paging. GetItem reads the product ID that such an "Item" record holds for the
 * current store and asks Shopify for that product.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AlvoNix.Core.Clients;
using AlvoNix.Core.Models;
using AlvoNix.Core.Models.Shopify.Models;
using VelvaTo.Sage50c.EF;
using AlvoNix.Core.Helpers;
using VelvaTo.Core.Extensions;
using VelvaTo.Core.Models;
using System.Dynamic;

using VelvaTo.Core;
using static VelvaTo.Core.Extensions.DtoExtensions;


namespace AlvoNix.Core.Controllers.Stores.Shopify
{
    public partial class ShopifyController : IStore<IDocumentFilter>
    {
        /// <summary>
        /// Returns the cursor of the last product edge reached, or an empty string when there are
        /// no edges. If an exception is thrown, the error is logged and the cursor of the edge
        /// being processed at that moment is returned.
        /// </summary>
        private string BindIDs(Response result, HashSet<string> filterSkuOrBarcodes = null)
        {
            // The filter is copied into a case-insensitive set, so a filter entry "ABC-1" matches
            // a variant ID "abc-1". A null or empty filter gives a null set, which lets every
            // variant through.
            var bindFilter = (filterSkuOrBarcodes != null && filterSkuOrBarcodes.Count > 0)
              ? new HashSet<string>(filterSkuOrBarcodes, StringComparer.OrdinalIgnoreCase)
              : null;

            var result2 = string.Empty;

            try
            {
                if (result.data.products.edges.Count > 0)
                {
                    foreach (var edge in result.data.products.edges)
                    {
                        // The cursor is taken before the variants are processed, so it reflects
                        // the edge being worked on even if a variant later throws.
                        result2 = edge.cursor;

                        foreach (var node in edge.node.variants.edges)
                        {
                            var data = node.node;
                            // The import setting decides whether binding matches on the Shopify
                            // barcode or on the SKU. The chosen value is the key for every lookup
                            // and log entry below.
                            string ID = (eCommerce.Settings.Import.Sage.UseBarcodeToBindItems ? data.barcode : data.sku);

                            // When a filter is set, variants whose ID is not in it are skipped
                            // without any log entry.
                            if (bindFilter == null || bindFilter.Contains(ID))
                            {
                                new ShopHelper().AddSyncLog(new UX_SD_SyncLogs()
                                {
                                    Key1 = "SHOP",
                                    Key2 = SyncController.SyncGUID.ToString(),
                                    Entity = "BindIDs",
                                    EntityID = ID,
                                    Value = "Processing variant. SKU/Barcode: " + ID + ", VariantID: " + data.id + ", ProductID: " + edge.node.id
                                });

                                if (!string.IsNullOrEmpty(ID))
                                {
                                    // The first path binds only on an exact BarCode match in the
                                    // Item table. The search-view lookup below still runs
                                    // afterwards, so a barcode match is written once here and
                                    // again through the view.
                                    if (eCommerce.SmartApp.DTO.ExecuteScalar<int>("SELECT COUNT(*) FROM " + "Item" + " WHERE BarCode = @BarCode", new { BarCode = ID }) > 0)
                                    {
                                        var barcodeMatchedItemID = eCommerce.SmartApp.DTO.QueryFirstOrDefault<Item>("SELECT TOP 1 * FROM " + "Item" + " WHERE BarCode = @BarCode", new { BarCode = ID }).ItemID.ToString();

                                        // The check runs against the in-memory UXSDExtraData list,
                                        // not the database. The stock and price update flags are
                                        // true only for items that had no binding for this store
                                        // in that list.
                                        var extraDataRecordExists = SyncController.UXSDExtraData.Any(x =>
                                            x.Key1 == "SHOP" &&
                                            x.Key2 == eCommerce.Settings.StoreID.ToString() &&
                                            x.Entity == "Item" &&
                                            x.EntityID == barcodeMatchedItemID);

                                        var extraData = new UX_SD_ExtraData()
                                        {
                                            Entity = "Item",
                                            EntityID = barcodeMatchedItemID,
                                            Value = edge.node.id.ToString(),
                                            UpdateStockExtraData = !extraDataRecordExists,
                                            UpdatePriceExtraData = !extraDataRecordExists
                                        };
                                        // CanContinueWithSync is overwritten by each update call,
                                        // so after the loop it holds only the result of the last
                                        // one.
                                        CanContinueWithSync = new ShopHelper().UpdateUXSDExtraDataRecord(extraData);

                                        new ShopHelper().AddSyncLog(new UX_SD_SyncLogs()
                                        {
                                            Key1 = "SHOP",
                                            Key2 = SyncController.SyncGUID.ToString(),
                                            Entity = "BindIDs",
                                            EntityID = ID,
                                            Value = "Bound Item by Barcode. ItemID: " + barcodeMatchedItemID + ", VariantID: " + data.id
                                        });
                                    }

                                    // The view is matched on BarCode or ItemID, so a variant whose
                                    // SKU equals a local ItemID also binds. Only the first
                                    // matching row is used.
                                    var itemView = eCommerce.SmartApp.DTO.QueryFirstOrDefault<SDItemSearchView>("SELECT * FROM " + "[SD_Item_Search] WHERE BarCode = @ID or ItemID = @ID", new { ID = ID });
                                    if (itemView != null)
                                    {
                                        // This is the same cached-existence check as the barcode
                                        // path, keyed on the view's ItemID. A null ItemID is
                                        // compared as an empty string.
                                        var extraDataRecordExists = SyncController.UXSDExtraData.Any(x =>
                                            x.Key1 == "SHOP" &&
                                            x.Key2 == eCommerce.Settings.StoreID.ToString() &&
                                            x.Entity == "Item" &&
                                            x.EntityID == (itemView.ItemID ?? ""));

                                        var extraData = new UX_SD_ExtraData()
                                        {
                                            Entity = "Item",
                                            EntityID = itemView.ItemID ?? "",
                                            Value = edge.node.id,
                                            UpdateStockExtraData = !extraDataRecordExists,
                                            UpdatePriceExtraData = !extraDataRecordExists
                                        };
                                        CanContinueWithSync = new ShopHelper().UpdateUXSDExtraDataRecord(extraData, replaceExistingData: false, ignoreMatchingBarcode: false); // For item data

                                        // The variation key joins ItemID, ColorID and SizeID with
                                        // hyphens, and the value is the Shopify variant ID. For
                                        // example, ItemID "A1", ColorID 2 and SizeID 3 give
                                        // "A1-2-3", and a null ColorID gives "A1--3".
                                        extraData = new UX_SD_ExtraData()
                                        {
                                            Entity = "Variation",
                                            EntityID = string.Format("{0}-{1}-{2}", itemView.ItemID, itemView.ColorID, itemView.SizeID),
                                            Value = data.id.ToString(),
                                            UpdateStockExtraData = !extraDataRecordExists,
                                            UpdatePriceExtraData = !extraDataRecordExists
                                        };
                                        // The stock and price flags here reuse
                                        // extraDataRecordExists from the item-level check, not a
                                        // separate check for the variation record.
                                        CanContinueWithSync = new ShopHelper().UpdateUXSDExtraDataRecord(extraData, replaceExistingData: false, ignoreMatchingBarcode: false); // For variation data

                                        new ShopHelper().AddSyncLog(new UX_SD_SyncLogs()
                                        {
                                            Key1 = "SHOP",
                                            Key2 = SyncController.SyncGUID.ToString(),
                                            Entity = "BindIDs",
                                            EntityID = string.Format("{0}-{1}-{2}", itemView.ItemID, itemView.ColorID, itemView.SizeID),
                                            Value = string.Format("Bound Variant. ItemID: {0}, ColorID: {1}, SizeID: {2}, VariantID: {3}", itemView.ItemID, itemView.ColorID, itemView.SizeID, data.id)
                                        });
                                    }
                                    else
                                    {
                                        // The local lookup found nothing, so only a log entry is
                                        // written for this variant and no extra-data record is
                                        // created.
                                        new ShopHelper().AddSyncLog(new UX_SD_SyncLogs()
                                        {
                                            Key1 = "SHOP",
                                            Key2 = SyncController.SyncGUID.ToString(),
                                            Entity = "BindIDs",
                                            EntityID = ID,
                                            Value = "No matching Item/Variant found for SKU/Barcode: " + ID
                                        });
                                    }
                                }
                                else
                                {
                                    new ShopHelper().AddSyncLog(new UX_SD_SyncLogs()
                                    {
                                        Key1 = "SHOP",
                                        Key2 = SyncController.SyncGUID.ToString(),
                                        Entity = "BindIDs",
                                        EntityID = string.Empty,
                                        Value = "Skipped variant with empty SKU/Barcode. VariantID: " + data.id + ", ProductID: " + edge.node.id
                                    });
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception X)
            {
                // Only the first inner exception's message is captured. The exception is not
                // rethrown, so the caller still gets a cursor.
                var innerException = X.InnerException != null ? X.InnerException.Message : string.Empty;

                new ShopHelper().AddSyncLog(new VelvaTo.Sage50c.EF.UX_SD_SyncLogs()
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = "BindIDs",
                    EntityID = string.Empty,
                    Value = "ERROR BindIDs. Message: " + X.Message + ". InnerException: " + innerException + ". StackTrace: " + X.StackTrace
                });
            }
            return result2;
        }

        /// <summary>
        /// Returns the Shopify product object, or null when the item has no stored binding for this
        /// store, Shopify returns no product, the returned ID differs, or any exception occurs.
        /// </summary>
        public object GetItem(VelvaTo.Sage50c.EF.Item obj)
        {   
            var data = obj;

            try
            {
                // The stored Value is the Shopify product ID that BindIDs saved for the "Item"
                // entity of this store.
                var productID = SyncController.UXSDExtraData.ToList().FirstOrDefault(x =>
                      x.Key1 == "SHOP" &&
                      x.Key2 == eCommerce.Settings.StoreID.ToString() &&
                      x.Entity == "Item" &&
                      x.EntityID == data.ItemID.ToString())?.Value;

                if (productID == null) return null; // Product must be null if ID is null

                GraphQLRequest request = new GraphQLRequest();
                // Only the id field is requested, so the returned product object carries just its
                // ID and serves as an existence check.
                request.Query = "{product(id: \"" + productID + "\") { id }}"; // Query to retrieve the exact item sent as paramater

                var content = JsonConvert.SerializeObject(request);
                // The request uses the store's configured security protocol and request-logging
                // setting. The raw JObject is then mapped onto the Response model.
                JObject product = client.Execute(Endpoint, content, eCommerce.Settings.Store.SecurityProtocol, eCommerce.Settings.Store.LogRequests);
                var result = ((JToken)product).ToObject<Response>();

                if (result.data.product == null) return null;
                
                if (result.data.product.id != productID) return null; // If the returned item is not the same as the item we sent as a parameter then return null

                return result.data.product;
            }
            catch (Exception)
            {
                // Every exception is turned into null, so a caller cannot tell a failed request
                // from a product that does not exist.
                return null;
            }
        }
    }
}
