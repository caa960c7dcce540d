/*
 * Two sync steps against the shop, plus two small data types. UpdatePrices reads the items whose
 * prices changed from ShopHelper._UpdatePriceQuery and re-posts each one through
 * eCommerce.Store.PostItem. When a post succeeds, it stamps DtAltItemSellingPrices on the item
 * link and its variation links. BindIDs walks one page of a products response and writes Item and
 * Variation links into UX_SD_ExtraData, matching each variant's SKU or barcode to a back-office
 * item. Both log each step through ShopHelper.AddSyncLog under the current
 * SyncController.SyncGUID. UpdatePrices catches errors per item, so one failing item does not stop
 * the rest, while in BindIDs a single exception ends the whole page.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using XDPeople.Data;
using VelvaTo.Core.Models;
using VelvaTo.XD.Utilities;
using SmartShop.Core.HelpersNew;
using SmartShop.Core.Models;
using SmartShop.Core.Models.Shopify.Models;

namespace SmartShop.Core.ControllersNew.Stores.Shopify
{
    public partial class ShopifyController : IStore<IDocumentFilter>
    {
        /// <summary>
        /// Pushes selling prices for items changed after the price time mark of their item link
        /// (DtAltItemSellingPrices). This time mark is kept separate from the stock sync's DtAlt.
        /// The method always returns true.
        /// </summary>
        public bool UpdatePrices()
        {
            // Log record reused for the run-level start, end and error messages, and for per-item
            // errors; only its Value changes between AddSyncLog calls.
            UX_SD_SyncLogsModel uX_SD_SyncLogs = new UX_SD_SyncLogsModel()
            {
                Key1 = "SHOP",
                Key2 = SyncController.SyncGUID.ToString(),
                Entity = string.Empty,
                EntityID = string.Empty
            };

            // Per-item log record; its EntityID is set to the current item just before that item's
            // result is logged.
            UX_SD_SyncLogsModel uX_SD_SyncLogs_Variation = new UX_SD_SyncLogsModel()
            {
                Key1 = "SHOP",
                Key2 = SyncController.SyncGUID.ToString(),
                Entity = "Item",
            };


            try
            {
                uX_SD_SyncLogs.Value = $"UpdatePrices start";
                ShopHelper.AddSyncLog(uX_SD_SyncLogs);

                // Only items that already have an Item link in UX_SD_ExtraData are considered.
                // Items never exported to the shop are not selected.
                using (var queriedTable = SQLUtility.GetDataTable(string.Format(ShopHelper._UpdatePriceQuery, "SHOP", eCommerce.Settings.StoreID)))
                {
                    // The rows are copied to a list and handled one at a time, each inside its own
                    // try, so an exception on one item is logged and the next item still runs.
                    queriedTable.Rows.Cast<DataRow>().ToList().ForEach(fe =>
                    {
                        string itemID = string.Empty;

                        try
                        {
                            itemID = fe["ItemID"].ToString();

                            // An item that is not found in the back office is skipped silently: it
                            // gets no post, no stamp and no log line.
                            var item = SageController.GetItemById(itemID);
                            if (item != null)
                            {

                                uX_SD_SyncLogs_Variation.EntityID = itemID;
                                // PostItem is called with the flags false, true, true, false, and
                                // its boolean result alone decides whether the price time mark
                                // moves.
                                bool success = eCommerce.Store.PostItem(item, false, true, true, false);

                                if (success)
                                {
                                    // Stamps the item link and every variation link of this store.
                                    // For item "A100" the filter matches the EntityID "A100" and
                                    // keys such as "A100-3-2". Later changes are then compared
                                    // against this moment.
                                    Db.CurrentDatabase.ExecuteCommand(@"
                                        update UX_SD_ExtraData set DtAltItemSellingPrices = NOW() where Entity in ('Item', 'Variation') and Key1 = 'SHOP' and Key2 = @Key2
                                        and (EntityID = @ItemID or EntityID like @EntityIDPrefix)
                                    ", new IDbDataParameter[] { new MySqlParameter("@Key2", eCommerce.Settings.StoreID.ToString()), new MySqlParameter("@ItemID", itemID), new MySqlParameter("@EntityIDPrefix", $"{itemID}-%") });
                                }

                                uX_SD_SyncLogs_Variation.Value = $"UpdateItemPrice result: {success}.";
                                ShopHelper.AddSyncLog(uX_SD_SyncLogs_Variation);
                            }
                        }
                        catch (Exception ex)
                        {
                            // The run-level record keeps an empty EntityID, so the item id is
                            // written into the message text instead.
                            uX_SD_SyncLogs.Value = $"UpdateItemPrice ItemID {itemID} error: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}. StackTrace: {ex.StackTrace}.";
                            ShopHelper.AddSyncLog(uX_SD_SyncLogs);
                        }
                    });
                }

                
            }
            catch (Exception ex)
            {
                uX_SD_SyncLogs.Value = $"UpdatePrices error: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}. StackTrace: {ex.StackTrace}.";
                ShopHelper.AddSyncLog(uX_SD_SyncLogs);
            }
            finally
            {
                uX_SD_SyncLogs.Value = $"UpdatePrices end";
                ShopHelper.AddSyncLog(uX_SD_SyncLogs);
            }
            
            return true;
        }

        /// <summary>
        /// Binds the variants of one products response page to back-office items. When
        /// filterSkuOrBarcodes is non-empty, only those SKUs or barcodes are bound, compared
        /// without regard to case; null or an empty set binds every variant. Returns the cursor of
        /// the last product edge reached, or an empty string when the page has no edges.
        /// </summary>
        private string BindIDs(Response result, HashSet<string> filterSkuOrBarcodes = null)
        {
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
                        // The cursor is read before the product's variants are handled, so after
                        // an exception it still points at the product that was being processed.
                        result2 = edge.cursor;

                        foreach (var node in edge.node.variants.edges)
                        {
                            var data = node.node;
                            // When UseBarcodeToBindItems is on, the variant's barcode is the
                            // matching key; otherwise its SKU is.
                            string ID = (eCommerce.Settings.Import.Sage.UseBarcodeToBindItems ? data.barcode : data.sku);

                            if (bindFilter == null || bindFilter.Contains(ID))
                            {
                                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                                {
                                    Key1 = "SHOP",
                                    Key2 = SyncController.SyncGUID.ToString(),
                                    Entity = "BindIDs",
                                    EntityID = ID,
                                    Value = "Processing variant. SKU/Barcode: " + ID + ", VariantID: " + data.id + ", ProductID: " + edge.node.id
                                });

                                if (!string.IsNullOrEmpty(ID))
                                {
                                    // The barcode match binds only the Item to the store product
                                    // ID. The identity lookup below can bind the same item again
                                    // and also binds its variation, so both branches may run for
                                    // one variant.
                                    var barcodeMatchedItem = new SageController().GetItemByBarcode(ID);
                                    if (barcodeMatchedItem != null)
                                    {
                                        var barcodeMatchedItemID = barcodeMatchedItem.ItemID.ToString();

                                        var extraData = new UX_SD_ExtraDataModel()
                                        {
                                            Entity = "Item",
                                            EntityID = barcodeMatchedItemID,
                                            Value = edge.node.id.ToString()
                                        };
                                        // CanContinueWithSync keeps only the result of the latest
                                        // link update, because each write replaces the one before
                                        // it.
                                        CanContinueWithSync = ShopHelper.UpdateUXSDExtraDataRecord(extraData);

                                        ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                                        {
                                            Key1 = "SHOP",
                                            Key2 = SyncController.SyncGUID.ToString(),
                                            Entity = "BindIDs",
                                            EntityID = ID,
                                            Value = "Bound Item by Barcode. ItemID: " + barcodeMatchedItemID + ", VariantID: " + data.id
                                        });
                                    }

                                    // The item is found by barcode, or else by ItemID (colour and
                                    // size 0), so a SKU equal to an ItemID also finds the item.
                                    var itemView = (barcodeMatchedItem ?? SageController.GetItemById(ID)) is Item viewItem ? new POSIdentity { ItemID = viewItem.ItemID } : null;
                                    if (itemView != null)
                                    {
                                        var extraData = new UX_SD_ExtraDataModel()
                                        {
                                            Entity = "Item",
                                            EntityID = itemView.ItemID ?? "",
                                            Value = edge.node.id
                                        };
                                        CanContinueWithSync = ShopHelper.UpdateUXSDExtraDataRecord(extraData); // For item data

                                        // The variation key joins ItemID, ColorID and SizeID with
                                        // dashes, for example "A100-3-2".
                                        extraData = new UX_SD_ExtraDataModel()
                                        {
                                            Entity = "Variation",
                                            EntityID = string.Format("{0}-{1}-{2}", itemView.ItemID, itemView.ColorID, itemView.SizeID),
                                            Value = data.id.ToString()
                                        };
                                        CanContinueWithSync = ShopHelper.UpdateUXSDExtraDataRecord(extraData); // For variation data

                                        ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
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
                                        ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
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
                                    ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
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
                // An exception anywhere ends the page: the variants and products after it are not
                // bound, and the cursor read so far is still returned.
                var innerException = X.InnerException != null ? X.InnerException.Message : string.Empty;

                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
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
    }

    /// <summary>
    /// Carries the status values and the number of days back used to filter shop documents; the
    /// class holds the values and nothing else.
    /// </summary>
    public class ShopifyDocumentStatusFilter : IDocumentFilter
    {
        public string Status { get; set; }

        public string FinancialStatus { get; set; }

        public string FulfillmentStatus { get; set; }

        public int FilterDaysBack { get; set; }
    }

    /// <summary>
    /// Queue entry that UpdateStocksV2 uses for items whose stock was sent as zero; these items are
    /// checked again after all stock has been sent.
    /// </summary>
    public class ItemsToVerifyAfterStockChange
    {
        public string ItemID { get; set; }
    }
}
