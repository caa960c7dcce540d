/*
 * Finds store variants whose local stock changed since their last stock stamp and reconciles their
 * mapping records, and also rewrites the reserve quantity on mapping rows stamped today.
 * UpdateStocksV2 resolves the warehouse set from its argument or from the RelationWarehouse
 * setting. It then runs one SQL query over Variation mapping rows joined to stock and queues each
 * returned Shopify variant. GUID-keyed mapping rows are restamped in a single batched update, and
 * for explicitly requested variants, items whose stock check fails are removed from the store.
 * StocksCheckReservesColumnVariation copies each synced row's Reserves to every SHOP row of the
 * store with the same Value, and both methods report progress through ShopHelper sync logs.
 */
using Newtonsoft.Json;
using VelvaTo.Core.Extensions;
using VelvaTo.Sage50c.Controllers.Sage;
using VelvaTo.Sage50c.EF;
using SmartShop.Core.Helpers;
using SmartShop.Core.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SmartShop.Core.Controllers.Stores.Shopify
{
    public partial class ShopifyController : IStore<IDocumentFilter>
    {
        /// <summary>
        /// Returns true whenever it completes. Empty or null ids and itemIDs add no filter, and
        /// forceUpdateStock makes every mapped variant qualify regardless of change dates.
        /// </summary>
        public bool UpdateStocksV2(List<string> ids, List<string> itemIDs = null, Models.WarehouseRelation feWarehouse = null, bool forceUpdateStock = false)
        {

            // One log record is reused throughout, and its Value is appended to or overwritten
            // before each AddSyncLog call, so each entry carries whatever text has accumulated so
            // far.
            UX_SD_SyncLogs uX_SD_SyncLogs = new UX_SD_SyncLogs
            {
                CreatedBy = "eCommerce",
                CreatedTime = DateTime.Now,
                StoreID = eCommerce.Settings.StoreID,
                LogDate = DateTime.Now,
                Entity = "StocksCheckReservesColumnVariation"
            };
            UX_SD_SyncLogs uX_SD_SyncLogs_Variation = new UX_SD_SyncLogs
            {
                CreatedBy = "eCommerce",
                CreatedTime = DateTime.Now,
                StoreID = eCommerce.Settings.StoreID,
                LogDate = DateTime.Now,
                Entity = "UpdateStocks"
            };

            if (feWarehouse != null && eCommerce.Settings.Debug)
            {
                uX_SD_SyncLogs.Value += "Starting updateStock. Received feWarehouse. ";
                new ShopHelper().AddSyncLog(uX_SD_SyncLogs);
            }

            // Without a caller-supplied relation, the warehouse list comes from the
            // RelationWarehouse ExtraData setting as a JSON int array. For example, "[1,3]" gives
            // WarehouseIDs 1 and 3. A missing or blank setting gives an empty list, which later
            // sends execution to the error branch.
            if (feWarehouse == null)
            {
                var extraData = eCommerce.Settings.ExtraData.Where(x => x.StoreType == "RelationWarehouse").FirstOrDefault();
                var value = extraData != null ? extraData.Value : null;

                feWarehouse = new Models.WarehouseRelation()
                {
                    WarehouseIDs = !string.IsNullOrWhiteSpace(value) ? JsonConvert.DeserializeObject<List<int>>(value) : new List<int>()
                };

                if (eCommerce.Settings.Debug)
                {
                    uX_SD_SyncLogs.Value += "Starting updateStock. No feWarehouse. Getting it from eCommerce.Settings. ";
                    new ShopHelper().AddSyncLog(uX_SD_SyncLogs);
                }
            }


            List<ItemsToVerifyAfterStockChange> itemsToVerifyAfterStockChange = new List<ItemsToVerifyAfterStockChange>();
            List<UX_SD_ExtraData> listOfUX_SD_ExtraDataToUpdate = new List<UX_SD_ExtraData>();
            {
                
                // The subquery splits EntityID from the right on its last two dashes. Tracing
                // "ITEM01-RED-M": the last dash is 2 from the end, so SizeID = "M". The prefix
                // "ITEM01-RED" has its dash 4 from the end, so ColorID = "RED" and ItemID =
                // LEFT(12-2-4=6) = "ITEM01". Dashes inside the item code survive because splitting
                // works from the right. A variant qualifies if any of its stock rows or its Item
                // row was altered after DtAltStock, if UpdateStockExtraData is 1, or if the update
                // is forced.
                var sqlStatement = $@"
                        select
                            mew.EntityID entityID, mew.idShop, sum(s.physicalQty) physicalQty, sum(s.availableQty) availableQty, Reserves, mew.ItemID
                        from
                        (
                            select
		                        ex.EntityID,
		                        LEFT(ex.EntityID, LEN(ex.EntityID) 
			                        - CHARINDEX('-', REVERSE(ex.EntityID)) 
			                        - CHARINDEX('-', REVERSE(LEFT(ex.EntityID, LEN(ex.EntityID) - CHARINDEX('-', REVERSE(ex.EntityID)))))) ItemID,
		                        RIGHT(
			                        LEFT(ex.EntityID, LEN(ex.EntityID) - CHARINDEX('-', REVERSE(ex.EntityID))),
			                        CHARINDEX('-', REVERSE(LEFT(ex.EntityID, LEN(ex.EntityID) - CHARINDEX('-', REVERSE(ex.EntityID))))) - 1
		                        ) ColorID,
		                        RIGHT(ex.EntityID, CHARINDEX('-', REVERSE(ex.EntityID)) - 1) SizeID,
		                        ex.[Value] idShop,
		                        ex.Reserves,
		                        ex.DtAltStock,
                                ex.UpdateStockExtraData
	                        from UX_SD_ExtraData ex
	                        where
                            Entity='Variation' and Key1 = '{"SHOP"}' and Key2 = '{eCommerce.Settings.StoreID.ToString()}'
                        ) mew
                        inner join stock s on s.ItemID = mew.ItemID and s.SizeID=mew.SizeID and s.ColorID=mew.ColorID and s.WarehouseID in ({string.Join(",", feWarehouse.WarehouseIDs.ToArray())})
                        where
                        (
                            -- Checked per variant (not per stock row) so the sum below always covers every warehouse of the location
                            exists
                            (
                                select 1 from stock sc
                                where sc.ItemID = mew.ItemID and sc.SizeID = mew.SizeID and sc.ColorID = mew.ColorID and sc.WarehouseID in ({string.Join(",", feWarehouse.WarehouseIDs.ToArray())})
                                and CONCAT(CONVERT(VARCHAR(10), sc.DtAlt, 120),' ', CAST(CONVERT(VARCHAR,DATEADD(SECOND, sc.HrAlt*86400, 0),108) AS TIME)) > CONCAT(CONVERT(VARCHAR(10), mew.DtAltStock, 120),' ', cast(mew.DtAltStock as time))
                            )
                            or
                            (
                                select top 1 CONCAT(CONVERT(VARCHAR(10), DtAlt, 120),' ', CAST(CONVERT(VARCHAR,DATEADD(SECOND, HrAlt*86400, 0),108) AS TIME)) from Item where ItemID = mew.ItemID
                            ) > CONCAT(CONVERT(VARCHAR(10), mew.DtAltStock, 120),' ', cast(mew.DtAltStock as time))
                            or mew.UpdateStockExtraData = 1
                            {(forceUpdateStock ? " or 1 = 1" : string.Empty)}
                        )
                        {(itemIDs?.Count > 0 ? " and mew.ItemID in (" + string.Join(",", itemIDs.Select(s => "'" + s.Replace("'", "''") + "'")) + ")" : string.Empty)}
                        {(ids?.Count > 0 ? " and mew.idShop in (" + string.Join(",", ids.Select(s => "'" + s.Replace("'", "''") + "'")) + ")" : string.Empty)}
                        group by mew.EntityID, mew.idShop, Reserves, mew.ItemID
                        ";
                // The warehouse list is joined into an IN clause, and an empty list would produce
                // "in ()". The query therefore runs only when at least one warehouse is known.
                if (!string.IsNullOrEmpty(sqlStatement) && feWarehouse.WarehouseIDs.Count > 0)
                {
                    if (eCommerce.Settings.Debug)
                    {
                        uX_SD_SyncLogs.Value = "UpdateStocksV2 executing query: " + sqlStatement + " ";
                        new ShopHelper().AddSyncLog(uX_SD_SyncLogs);
                    }

                    using (DataTable dataTable = new QueryController(eCommerce.SmartApp).DynamicSqlQueryV2(sqlStatement, 60))
                    {
                        // Rows are copied to a list first. Each row is one variant with quantities
                        // summed across all the selected warehouses.
                        foreach (var dataRow in dataTable.Rows.Cast<DataRow>().ToList())
                        {
                            if (eCommerce.Settings.Debug)
                            {
                                uX_SD_SyncLogs.Value += "********* " + Environment.NewLine;
                            }

                            // Rows without a store id are neither queued nor checked for the GUID
                            // format. They only reach the per-row debug log.
                            if (!string.IsNullOrWhiteSpace(dataRow.Field<string>("idShop")))
                            {
                                itemsToVerifyAfterStockChange.Add(new ItemsToVerifyAfterStockChange()
                                {
                                    ID = dataRow.Field<string>("idShop").Replace("gid://shopify/ProductVariant/", ""),
                                    IsVariant = true,
                                    ItemID = dataRow.Field<string>("ItemID"),
                                    STORE_DateLastUpdate = DateTime.Now,
                                    Atualizado = false
                                });

                                Guid extraDataGuid;

                                // An EntityID that does not start with the store ID but begins
                                // with a 36-character GUID is treated as an older-format record:
                                // its Value gets the store ID prefix, it is marked unsynced and
                                // stamped, and it is queued for one batched update. A GUID with
                                // no matching record is skipped.
                                if (!(dataRow.Field<string>("EntityID")).StartsWith(eCommerce.Settings.StoreID.ToString()) && (dataRow.Field<string>("EntityID")).Length >= 36 && Guid.TryParse((dataRow.Field<string>("EntityID")).Substring(0, 36), out extraDataGuid))
                                {
                                    // A GUID with no matching record is still skipped by the
                                    // continue below. The variant stays queued because it was
                                    // added above.
                                    var existingExtraData = eCommerce.SmartApp.DTO.UX_SD_ExtraData.FirstOrDefault(ed => ed.ExtraDataID == extraDataGuid);
                                    if (existingExtraData != null)
                                    {
                                        // The prefix is added only once. With StoreID 7, Value
                                        // "123" becomes "7-123", while "7-123" is left unchanged.
                                        // A null Value becomes "7-", because concatenating null
                                        // yields an empty string.
                                        if (existingExtraData.Value == null || !existingExtraData.Value.StartsWith(eCommerce.Settings.StoreID.ToString() + "-"))
                                            existingExtraData.Value = eCommerce.Settings.StoreID.ToString() + "-" + existingExtraData.Value;
                                        existingExtraData.SyncState = false;
                                        existingExtraData.DtAltStock = DateTime.Now;
                                        listOfUX_SD_ExtraDataToUpdate.Add(existingExtraData);
                                    }
                                    // Skips the per-row debug log for GUID-keyed rows. All changes
                                    // to these rows are held until the batched update at the end.
                                    continue;
                                }
                            }
                            if (eCommerce.Settings.Debug)
                            {
                                new ShopHelper().AddSyncLog(uX_SD_SyncLogs);
                            }
                        }
                    }
                }
                else
                {
                    uX_SD_SyncLogs.Value = "UpdateStocks error WarehouseRelation empty. Check settings. Cannot update stock.";
                    new ShopHelper().AddSyncLog(uX_SD_SyncLogs);
                }
            }
            if (ids != null && forceUpdateStock == false)
                itemsToVerifyAfterStockChange.Where(i => ids.Any(id => id.Replace("gid://shopify/ProductVariant/", "") == i.ID)).ToList().ForEach(itemToDelete => {
                    var itemOfIDs = new SageController().GetItemById(itemToDelete.ItemID);

                    // An item that cannot be found is ignored. A found item whose VerifyItemStock
                    // check returns false is logged and removed from the online store through
                    // DeleteItem with an empty second argument.
                    if (itemOfIDs != null && !new SageController().VerifyItemStock(itemOfIDs))
                    {
                        uX_SD_SyncLogs.Value = "A eliminar o artigo " + itemOfIDs.ItemID + " da loja online";
                        new ShopHelper().AddSyncLog(uX_SD_SyncLogs);
                        eCommerce.Store.DeleteItem(itemOfIDs, string.Empty);
                    }
                });

            // Every queued mapping record is written in one call after the row loop and any
            // deletions, and the call is skipped when nothing was queued.
            if (listOfUX_SD_ExtraDataToUpdate.Count > 0)
            {
                eCommerce.SmartApp.DTO.UpdateList(listOfUX_SD_ExtraDataToUpdate);
            }

            return true;
        }

        public bool StocksCheckReservesColumnVariation()
        {
            // Reads synced Variation rows of this store that carry a Reserves value and a real
            // stock stamp, excluding the 1753-01-01 placeholder. ItemID drops only the text after
            // the last dash, so "ITEM01-RED-M" yields "ITEM01-RED".
            var reserveStocks = eCommerce.SmartApp.DTO.Query<ItemsToCative>($@"
            select
                LEFT(EntityID, LEN(EntityID) - CHARINDEX('-', REVERSE(EntityID))) ItemID,
                Value ID,
                Reserves as Quantity,
                DtAltStock
            from uX_sd_extradata
            where
                Entity='Variation' and Key1 = '{"SHOP"}' and Key2 = '{eCommerce.Settings.StoreID.ToString()}'
                and DtAltStock != '1753-01-01'
                and Reserves is not null
                and SyncState = 1
            ");

            // Keeps only rows stamped on the current local date, comparing date parts only, so
            // stamps from earlier days are ignored.
            reserveStocks = reserveStocks.Where(rs => rs.DtAltStock.Date == DateTime.Now.Date).ToList();

            UX_SD_SyncLogs uX_SD_SyncLogs_Variation = new UX_SD_SyncLogs
            {
                CreatedBy = "eCommerce",
                CreatedTime = DateTime.Now,
                StoreID = eCommerce.Settings.StoreID,
                LogDate = DateTime.Now,
                Entity = "StocksCheckReservesColumnVariation"
            };

            foreach (var itemToCative in reserveStocks)
            {
                // Each row is handled in its own try block, so a failed update is logged and the
                // loop moves on to the next row.
                try
                {
                    uX_SD_SyncLogs_Variation.EntityID = itemToCative.ItemID.ToString();
                    uX_SD_SyncLogs_Variation.Value = $"StocksCheckReservesColumnVariation start. Increment Reserves to {itemToCative.Quantity} of variant: 'gid://shopify/ProductVariant/{itemToCative.ItemID}'";
                    new ShopHelper().AddSyncLog(uX_SD_SyncLogs_Variation);
                    // The update matches on the SHOP key, the store and Value, with no Entity
                    // filter. Every row of the store sharing that Value receives the same Reserves
                    // quantity.
                    eCommerce.SmartApp.DTO.Execute(@"
                    update t1
                    set t1.Reserves=@Quantity
                    from UX_SD_ExtraData as t1
                    where Key1 = @Key1 and Key2 = @Key2
                    and [value] = @Value",
                    new
                    {
                        Quantity = itemToCative.Quantity,
                        Key1 = "SHOP",
                        Key2 = eCommerce.Settings.StoreID.ToString(),
                        Value = itemToCative.ID
                    }, 30);
                }
                catch (Exception exe)
                {
                    var innerEx = exe.InnerException != null ? exe.InnerException.Message : string.Empty;

                    uX_SD_SyncLogs_Variation.Value = $"StocksCheckReservesColumnVariation error. Message: {exe.Message}. InnerException: " + innerEx;
                    new ShopHelper().AddSyncLog(uX_SD_SyncLogs_Variation);
                }
                finally
                {
                    // Runs after success and after failure alike, so each row writes an end entry
                    // following its start or error entry.
                    uX_SD_SyncLogs_Variation.Value = $"StocksCheckReservesColumnVariation end.";
                    new ShopHelper().AddSyncLog(uX_SD_SyncLogs_Variation);
                }
            }

            return true;
        }
    }
}
