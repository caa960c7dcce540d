/*
 * Sends local stock, price and reservation data to a Shopify store, and cancels store orders older
 * than a configured number of days. Every step is logged to the sync log under the current
 * SyncGUID. UpdateDocumentsLocalQuantity clears local reserves, totals the fulfillable quantities
 * of non-paid store orders per variant and posts them as stock allocations. It then calls
 * CloseDocumetExpireCativeDate, which uses GetDocumetExpireCativeDate to fetch old orders and
 * cancels each one through the REST endpoint. UpdateStocks and UpdatePrices pick items whose data
 * changed after a per-variant mark in UX_SD_ExtraData, post each item, and advance the mark only
 * on success. Each public method returns true once its logging try block finishes.
 */
using ShopifySharp;
using ShopifySharp.Filters;
using SmartShop.Core.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SmartShop.Core.Models;
using VelvaTo.Core.Interfaces.EF;
using VelvaTo.Core.Extensions;
using VelvaTo.Sage50c.EF;
using VelvaTo.Sage50c.Utilities;
using ShopifySharp.Lists;
using S50cSys22;
using SmartShop.Core.Models.Shopify.Models;
using ShopifySharp.Factories;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Net;
using VelvaTo.Sage50c.Controllers.Sage;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Data;
using MoreLinq.Extensions;

namespace SmartShop.Core.Controllers.Stores.Shopify
{
    public partial class ShopifyController
    {

        #region update documents


        /// <summary>
        /// Does nothing and returns true unless the stock-reservation filter lists at least one
        /// document state; in that case not even the start and end log lines are written.
        /// </summary>
        public bool UpdateDocumentsLocalQuantity()
        {
            UX_SD_SyncLogs uX_SD_SyncLogs = new UX_SD_SyncLogs()
            {
                Key1 = "SHOP",
                Key2 = SyncController.SyncGUID.ToString(),
                Entity = string.Empty,
                EntityID = string.Empty
            };

            // Shared by every allocation in the loop below; only its EntityID and Value are
            // overwritten per variant, so each log row carries the variant id posted.
            UX_SD_SyncLogs uX_SD_SyncLogs_Variation = new UX_SD_SyncLogs()
            {
                Key1 = "SHOP",
                Key2 = SyncController.SyncGUID.ToString(),
                Entity = "Variation",
                
            };

            if (eCommerce.Settings.Import.Store.DocumentCativeStock.DocumentState.Count > 0)
            {
            
            try
            {
                uX_SD_SyncLogs.Value = $"UpdateDocumentsLocalQuantity start";
                new ShopHelper().AddSyncLog(uX_SD_SyncLogs);

                // Zeroes every nonzero reserve before the orders are read again, so only the open
                // orders found below add to what gets allocated; the touched rows are also stamped
                // and flagged with UpdateStockExtraData = 1.
                eCommerce.SmartApp.DTO.Execute("UPDATE UX_SD_ExtraData SET Reserves = 0, DtAlTStock = GETDATE(), UpdateStockExtraData = 1 WHERE Reserves <> 0");

                // GetDocuments returns an object; any other result type makes this cast throw, and
                // the outer catch then logs it and skips the rest, including the cancellation
                // step.
                var results = (ListResult<Order>)eCommerce.Store.GetDocuments(LoadSaleFilter(eCommerce.Settings.Import.Store.DocumentCativeStock));
                if (results != null)
                {
                    // One entry per variant. Orders whose financial status is "paid" in any letter
                    // case are skipped, and so are lines with nothing left to fulfil.
                    List<ItemsToCative> itemToCative = new List<ItemsToCative>();

                    //Read all Liness ok Orders
                    foreach (Order order in results.Items.Where(x => x.FinancialStatus.ToLower() != "paid"))
                    {

                        int quantity = 0;
                        var currentQuantities = GetLineItemsCurrentQuantity(order);
                                foreach (var lineItem in order.LineItems.Where(x => x.FulfillableQuantity > 0))
                                {
                                    // The quantity comes from the per-line dictionary, not from
                                    // the line item itself; a line id missing from it throws and
                                    // ends the whole pass through the outer catch.
                                    quantity = currentQuantities[Convert.ToInt64(lineItem.Id)];

                                    // Lines without a variant id have no store stock to allocate,
                                    // so they are left out.
                                    if (lineItem.VariantId != null)
                                    {
                                        // Soma a quantidade caso de existir artigo repetido
                                        if (itemToCative.Where(x => x.ItemID == Convert.ToInt64(lineItem.VariantId)).Count() > 0)
                                        {
                                            // For example, variant 123 with 2 units on one unpaid
                                            // order and 3 on another ends up as a single entry of
                                            // 5, giving one PostStockAllocation(123, 5) call.
                                            itemToCative.Where(
                                                x => x.ItemID == Convert.ToInt64(lineItem.VariantId)).FirstOrDefault().Quantity += quantity;
                                        }
                                        else
                                        {
                                            itemToCative.Add(new ItemsToCative
                                            {
                                                ItemID = Convert.ToInt64(lineItem.VariantId),
                                                Quantity = quantity
                                            });
                                        }
                                    }
                                }
                    }

                    // Each allocation has its own try, so one failing variant is logged and the
                    // remaining variants are still posted.
                    itemToCative.ForEach(e =>
                    {

                        try
                        {
                            //  cativar a quantidade na loja
                            uX_SD_SyncLogs_Variation.EntityID = e.ItemID.ToString();
                            bool success = eCommerce.Store.PostStockAllocation(e.ItemID, e.Quantity);
                            uX_SD_SyncLogs_Variation.Value = $"PostStockAllocation result: {success}.";
                            new ShopHelper().AddSyncLog(uX_SD_SyncLogs_Variation);
                        }
                        catch (Exception ex)
                        {
                            // Errors go to the general log object, which has an empty Entity, with
                            // the variant id in the message instead.
                            uX_SD_SyncLogs.Value = $"PostStockAllocation ItemID {e.ItemID} error: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}. StackTrace: {ex.StackTrace}.";
                            new ShopHelper().AddSyncLog(uX_SD_SyncLogs);
                        }
                    });

                    
                }

                // Reached even when results is null, but not when anything above threw.
                CloseDocumetExpireCativeDate();

            }
            catch (Exception ex)
            {

                // Only the message and the first inner exception are kept here; the per-variant
                // errors above also include the stack trace.
                string innerException = ex.InnerException != null ? ex.InnerException.Message : string.Empty;
                uX_SD_SyncLogs.Value = $"UpdateDocumentsLocalQuantity error. Message: {ex.Message}. InnerException: {innerException}";
                new ShopHelper().AddSyncLog(uX_SD_SyncLogs);
            }
            finally
            {
                // The end marker is written on success and on failure, so every start line in the
                // log has a matching end.
                uX_SD_SyncLogs.Value = $"UpdateDocumentsLocalQuantity end";
                new ShopHelper().AddSyncLog(uX_SD_SyncLogs);
            }

            }
            return true;
        }



        /// <summary>
        /// Get the list of documents that will be closed, because their time to expire have expired
        /// </summary>
        /// <returns></returns>
        private object GetDocumetExpireCativeDate(IDocumentFilter filters)
        {
            // Stays null if the request throws; callers treat null as "nothing to close".
            ListResult<Order> orderResults = null;
            // This cast runs outside the task's try block, so a filter of another type throws to
            // the caller, where CloseDocumetExpireCativeDate catches and logs it.
            var documentFilters = (ShopifyDocumentStatusFilter)filters;

            // The async client call runs on a pool thread and is waited on, so the method stays
            // synchronous for its caller.
            Task.Run(() =>
            {
                try
                {
                    // Get the earliest date to retrieve the orders.
                    DateTime? minDate = new DateTime?(Convert.ToDateTime("2023-01-01T00:00:00.8865786+01:00")).ChangeTimeByFilterType(DateTimeUtility.DateFilterType.StartTime);
                    // Upper bound on creation time is FilterDaysBack + 1 days ago; with
                    // FilterDaysBack = 3 it is now minus 4 days, adjusted by
                    // ChangeTimeByFilterType for an end time. Only orders at least that old are
                    // returned.
                    DateTime? maxDate = new DateTime?(DateTime.Now.AddDays((documentFilters.FilterDaysBack + 1) * -1)).ChangeTimeByFilterType(DateTimeUtility.DateFilterType.EndTime);

                    // Create service
                    var client = new OrderService(eCommerce.Settings.Store.URL, eCommerce.Settings.Store.AccessField1);

                    // Define filter criteria
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    // Order status, financial status and fulfillment status are copied straight
                    // from the configured filter, so the orders cancelled match the same states
                    // the reservation filter uses.
                    var filter = new OrderListFilter();

                    filter.Status = documentFilters.Status;
                    filter.FinancialStatus = documentFilters.FinancialStatus;
                    filter.FulfillmentStatus = documentFilters.FulfillmentStatus;
                    // Only one page of up to 250 orders is requested and no further pages are read
                    // here.
                    filter.Limit = 250;


                    if (minDate.HasValue)
                        filter.CreatedAtMin = minDate;

                    if (maxDate.HasValue)
                        filter.CreatedAtMax = maxDate;

                    // Execute the request.
                    var task = client.ListAsync(filter);
                    // Blocks inside the pool task until the page arrives; a failed request raises
                    // here and is caught below.
                    task.Wait();

                    // Set result variable
                    orderResults = task.Result;
                }
                catch (Exception ex)
                {
                    // Failures are written to the application logger, not the sync log, and the
                    // method returns null.
                    eCommerce.SmartApp.Logger.Error(ex);
                }
            }).Wait();

            return orderResults;
        }

        /// <summary>
        /// Close all documents that have exceed the time in config.
        /// </summary>
        private void CloseDocumetExpireCativeDate()
        {
            // This single log object is reused for every message in this method, with its Value
            // overwritten each time.
            UX_SD_SyncLogs uX_SD_SyncLogs = new UX_SD_SyncLogs()
            {
                Key1 = "SHOP",
                Key2 = SyncController.SyncGUID.ToString(),
                Entity = string.Empty,
                EntityID = string.Empty
            };

            try
            {
                uX_SD_SyncLogs.Value = $"CloseDocumetExpireCativeDate start";
                new ShopHelper().AddSyncLog(uX_SD_SyncLogs);

                // Uses the same reservation filter settings as UpdateDocumentsLocalQuantity; a
                // null result (fetch failed) skips the loop and only the start and end lines are
                // logged.
                var results = (ShopifySharp.Lists.ListResult<Order>)GetDocumetExpireCativeDate(LoadSaleFilter(eCommerce.Settings.Import.Store.DocumentCativeStock));
                if (results != null)
                {
                    var headers = new Dictionary<string, string>();
                    // The same AccessField1 value that authorises the order service is sent as the
                    // Shopify access token header for the raw REST call.
                    headers.Add("X-Shopify-Access-Token", eCommerce.Settings.Store.AccessField1);

                    results.Items.ForEach(x =>
                    {
                        // The order is logged before the request, so a call that hangs or throws
                        // still leaves its name in the sync log.
                        uX_SD_SyncLogs.Value = $"CloseDocumetExpireCativeDate, Closing Document: {x.Name}";

                        new ShopHelper().AddSyncLog(uX_SD_SyncLogs);

                        string response, error;
                        // Cancels the order by id, asking Shopify to restock its items and not to
                        // email the customer; the response body is not inspected.
                        HTTPUtility.EXECUTE(
                            string.Format("{0}/admin/api/2020-10/orders/{1}/cancel.json",
                            eCommerce.Settings.Store.URL.TrimEnd('/'),
                            x.Id), "restock=true&email=false", "POST", string.Empty, headers, out response, out error);

                        // Success is judged only by an empty error string from the HTTP helper.
                        if (string.IsNullOrEmpty(error))
                        {
                            uX_SD_SyncLogs.Value = $"CloseDocumetExpireCativeDate, Closing Document: {x.Name} with success";
                            new ShopHelper().AddSyncLog(uX_SD_SyncLogs);
                        }
                        else
                        {
                            uX_SD_SyncLogs.Value = $"CloseDocumetExpireCativeDate, Closing Document: {x.Name} give the error: {error}";
                            new ShopHelper().AddSyncLog(uX_SD_SyncLogs);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // An exception here stops the loop, so orders after the failing one are not
                // cancelled during this run.
                string innerException = ex.InnerException != null ? ex.InnerException.Message : string.Empty;
                uX_SD_SyncLogs.Value = $"CloseDocumetExpireCativeDate error. Message: {ex.Message}. InnerException: {innerException}";
                new ShopHelper().AddSyncLog(uX_SD_SyncLogs);
            }
            finally
            {
                uX_SD_SyncLogs.Value = $"CloseDocumetExpireCativeDate end";
                new ShopHelper().AddSyncLog(uX_SD_SyncLogs);
            }
        }
        #endregion


        /// <summary>
        /// Returns true even when every item fails; per-item results appear only in the sync log.
        /// </summary>
        public bool UpdateStocks()
        {
            UX_SD_SyncLogs uX_SD_SyncLogs = new UX_SD_SyncLogs()
            {
                Key1 = "SHOP",
                Key2 = SyncController.SyncGUID.ToString(),
                Entity = string.Empty,
                EntityID = string.Empty
            };

            // Sincronizar stocks no shopify

            UX_SD_SyncLogs uX_SD_SyncLogs_Variation = new UX_SD_SyncLogs()
            {
                Key1 = "SHOP",
                Key2 = SyncController.SyncGUID.ToString(),
                Entity = "Item",
            };


            try
            {
                uX_SD_SyncLogs.Value = $"UpdateStocks start";
                new ShopHelper().AddSyncLog(uX_SD_SyncLogs);

                // Runs once per warehouse relation, so an item stocked under several relations is
                // posted once for each. The query finds Variation extra-data rows (EntityID
                // ItemID-ColorID-SizeID) with stock in these warehouses. It keeps all of them when
                // SyncStocksFull is set, otherwise only those whose stock row or item changed
                // after the row's DtAlt. It then returns one ItemID per item.
                eCommerce.Settings.Export.Item.WarehouseRelation.ForEach(feWarehouse =>
                {
                    // buscar todas as variantes que foram alteradas (as que tem o campo DTAlt a false).
                    var sqlAllVariantsFromChanged = string.Format($@"
                        select
	                        s.ItemID
                        from
                        (
	                        select
		                        ex.EntityID entityID, ex.[Value] idShop, s.ItemID
	                        from UX_SD_ExtraData ex inner join stock s on ex.EntityID=concat(s.itemid,'-',s.ColorID,'-',s.SizeID) 
	                        where
	                        Entity='Variation' and
	                        WarehouseID in ({string.Join(",", feWarehouse.WarehouseIDs.ToArray())}) and
	                        (
                                (
                                    {Convert.ToByte(eCommerce.Settings.Sync.SyncStocksFull)} = 1
                                )
                                or
                                (
                                    {Convert.ToByte(eCommerce.Settings.Sync.SyncStocksFull)} = 0 and
                                    (
		                                CONCAT(CONVERT(VARCHAR(10), s.DtAlt, 120),' ', CAST(CONVERT(VARCHAR,DATEADD(SECOND, s.HrAlt*86400, 0),108) AS TIME)) > CONCAT(CONVERT(VARCHAR(10), ex.DtAlt, 120),' ', cast(ex.DtAlt as time))
		                                or
		                                (
			                                select top 1 CONCAT(CONVERT(VARCHAR(10), DtAlt, 120),' ', CAST(CONVERT(VARCHAR,DATEADD(SECOND, HrAlt*86400, 0),108) AS TIME)) from Item where ItemID = s.ItemID 
		                                ) > CONCAT(CONVERT(VARCHAR(10), ex.DtAlt, 120),' ', cast(ex.DtAlt as time))
                                    )
                                )
	                        )
	                        group by ex.EntityID, ex.[Value], s.ItemID
                        ) mew
                        inner join stock s on s.ItemID = mew.ItemID and s.WarehouseID in ({string.Join(",", feWarehouse.WarehouseIDs.ToArray())})
                        group by s.ItemID
                    ");


                    if (!string.IsNullOrEmpty(sqlAllVariantsFromChanged))
                    {

                        GraphQLRequest graphQLRequest = new GraphQLRequest();

                        QueryController queryController = new QueryController(eCommerce.SmartApp);
                        // Timestamps are compared as strings: the date as yyyy-mm-dd plus a time,
                        // where HrAlt is a fraction of a day (0.5 × 86400 = 43200 s = 12:00:00).
                        // Both sides share one layout, so string order follows time order. A NULL
                        // mark turns into a bare space through CONCAT, so never-synced variants
                        // always qualify.
                        using (var queriedTable = queryController.DynamicSqlQueryV2(sqlAllVariantsFromChanged, 60))
                        {
                            queriedTable.Rows.Cast<DataRow>().ToList().ForEach(fe =>
                            {

                                string itemID = string.Empty;
                                try
                                {
                                    // Kept outside the lookup so the catch below can name the item
                                    // that failed.
                                    itemID = fe["ItemID"].ToString();

                                    // An ItemID with no Item row is skipped without any log entry.
                                    var item = eCommerce.SmartApp.DTO.QueryFirstOrDefault<Item>("SELECT TOP 1 * FROM Item WHERE ItemID = @ItemID", new { ItemID = itemID });

                                    if (item != null)
                                    {
                                        uX_SD_SyncLogs_Variation.EntityID = itemID;
                                        // Posts the whole item; only the boolean result decides
                                        // whether the sync mark moves.
                                        bool success = eCommerce.Store.PostItem(item, false, true, false, true);

                                        if (success)
                                        {
                                            // DtAlt is stamped only on success, so items that
                                            // failed stay newer than their sync mark and are
                                            // selected again next run. Variation EntityIDs have
                                            // the form ItemID-ColorID-SizeID, so the prefix with
                                            // its dash matches all of the item's variants.
                                            eCommerce.SmartApp.DTO.Execute(@"
                                                    update UX_SD_ExtraData set DtAlt = getdate() where Entity = 'Variation' and Key1 = 'SHOP' and Key2 = @Key2
                                                    and EntityID like @EntityIDPrefix
                                                ", new { Key2 = eCommerce.Settings.StoreID.ToString(), EntityIDPrefix = $"{itemID}-%" });
                                        }

                                        // Written for both outcomes, so a false result shows in
                                        // the log even though nothing threw.
                                        uX_SD_SyncLogs_Variation.Value = $"UpdateItemStock result: {success}.";
                                        new ShopHelper().AddSyncLog(uX_SD_SyncLogs_Variation);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // One item's failure is logged and the loop moves on to the
                                    // next row.
                                    uX_SD_SyncLogs.Value = $"UpdateItemStock ItemID {itemID} error: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}. StackTrace: {ex.StackTrace}.";
                                    new ShopHelper().AddSyncLog(uX_SD_SyncLogs);
                                }
                            });
                        }
                    }
                    else
                    {
                        uX_SD_SyncLogs.Value = $"UpdateStocks error WarehouseRelation empty. Check settings. Cannot update stock.";
                        new ShopHelper().AddSyncLog(uX_SD_SyncLogs);
                    }


                });



            }
            catch (Exception ex)
            {
                string innerException = ex.InnerException != null ? ex.InnerException.Message : string.Empty;
                uX_SD_SyncLogs.Value = $"UpdateStocks error. Message: {ex.Message}. InnerException: {innerException}";
                new ShopHelper().AddSyncLog(uX_SD_SyncLogs);
            }
            finally
            {
                uX_SD_SyncLogs.Value = $"UpdateStocks end";
                new ShopHelper().AddSyncLog(uX_SD_SyncLogs);
            }





           
            return true;
        }

        /// <summary>
        /// Follows the same select, post and stamp pattern as UpdateStocks, but with a separate
        /// mark, DtAltItemSellingPrices, and no warehouse filter or full-sync switch.
        /// </summary>
        public bool UpdatePrices()
        {
            UX_SD_SyncLogs uX_SD_SyncLogs = new UX_SD_SyncLogs()
            {
                Key1 = "SHOP",
                Key2 = SyncController.SyncGUID.ToString(),
                Entity = string.Empty,
                EntityID = string.Empty
            };

            UX_SD_SyncLogs uX_SD_SyncLogs_Variation = new UX_SD_SyncLogs()
            {
                Key1 = "SHOP",
                Key2 = SyncController.SyncGUID.ToString(),
                Entity = "Item",
            };


            try
            {

                // Only these two price lines are checked for changes; with values 1 and 2 the
                // query filters on PriceLineID in (1, 2).
                int priceLIneID = eCommerce.Settings.Export.Item.PriceLineID;
                int salePriceLineID = eCommerce.Settings.Export.Item.SalePriceLineID;

                uX_SD_SyncLogs.Value = $"UpdatePrices start";
                new ShopHelper().AddSyncLog(uX_SD_SyncLogs);

                // The query rebuilds each variant key as ItemID-ColorID-SizeID from the distinct
                // Stock combinations and joins it to Variation extra-data rows. It keeps items
                // whose selling price row on either line, or whose Item row, changed after the
                // variant's DtAltItemSellingPrices. A NULL mark becomes a bare space through
                // CONCAT, so such items always qualify.
                string sqlItemsIDsFromPriceChanged = string.Empty;

                // buscar todas variantes com update de preço
                sqlItemsIDsFromPriceChanged = string.Format($@"
                    -- Get all variants with price update 
                    select
	                    distinct mew4.ItemID
                    from
                    (
	                    select mew3.ItemId, mew3.ColorID, mew3.SizeID, 
		                    extraData.DtAltItemSellingPrices, extraData.Reserves, extraData.Value idShop,mew3.entityIDVariation
		                    from UX_SD_ExtraData extraData
		                    inner join
		                    (
			                    select ItemId, ColorId, SizeID, (ItemId + '-' + cast(ColorID as varchar(max)) + '-' + cast(SizeID as varchar(max))) entityIDVariation
			                    from
			                    (
				                    select distinct ItemId, ColorID, SizeID
				                    from
				                    (
					                    select * from Stock
				                    ) mew
			                    ) mew2
		                    ) mew3 on mew3.entityIDVariation = extraData.EntityID
		                    where Entity = 'Variation' 
                    ) mew4
                    inner join ItemSellingPrices s ON mew4.ItemID = s.ItemID and s.PriceLineID in ({priceLIneID}, {salePriceLineID})
                    where
                    (
	                    CONCAT(CONVERT(VARCHAR(10), s.DtAlt, 120),' ', CAST(CONVERT(VARCHAR,DATEADD(SECOND, s.HrAlt*86400, 0),108) AS TIME)) > CONCAT(CONVERT(VARCHAR(10), mew4.DtAltItemSellingPrices, 120),' ', cast(mew4.DtAltItemSellingPrices as time)) or
                        (
		                    select top 1 CONCAT(CONVERT(VARCHAR(10), DtAlt, 120),' ', CAST(CONVERT(VARCHAR,DATEADD(SECOND, HrAlt*86400, 0),108) AS TIME)) from Item where ItemID = mew4.ItemID 
	                    ) > CONCAT(CONVERT(VARCHAR(10), mew4.DtAltItemSellingPrices, 120),' ', cast(mew4.DtAltItemSellingPrices as time))
                    )
                ");

                QueryController queryController = new QueryController(eCommerce.SmartApp);
                // DISTINCT in the query means each item is posted once, however many of its
                // variants or price lines changed.
                using (var queriedTable = queryController.DynamicSqlQueryV2(sqlItemsIDsFromPriceChanged, 60))
                {
                    queriedTable.Rows.Cast<DataRow>().ToList().ForEach(fe =>
                    {
                        string itemID = string.Empty;

                        try
                        {
                            itemID = fe["ItemID"].ToString();

                            // Items missing from the Item table are skipped without a log entry.
                            var item = eCommerce.SmartApp.DTO.QueryFirstOrDefault<Item>("SELECT TOP 1 * FROM Item WHERE ItemID = @ItemID", new { ItemID = itemID });
                            if (item != null)
                            {

                                uX_SD_SyncLogs_Variation.EntityID = itemID;
                                // Differs from the stock call only in its flag arguments; the
                                // result alone decides whether the price mark moves.
                                bool success = eCommerce.Store.PostItem(item, false, true, true, false);

                                if (success)
                                {
                                    // Stamps every variant of the item for this store (prefix
                                    // ItemID followed by a dash), so a failed item keeps its old
                                    // mark and is selected again next run.
                                    eCommerce.SmartApp.DTO.Execute(@"
                                        update UX_SD_ExtraData set DtAltItemSellingPrices = getdate() where Entity = 'Variation' and Key1 = 'SHOP' and Key2 = @Key2
                                        and EntityID like @EntityIDPrefix
                                    ", new { Key2 = eCommerce.Settings.StoreID.ToString(), EntityIDPrefix = $"{itemID}-%" });
                                }

                                // Logged under the item entity whatever the result, so failures
                                // without exceptions are still recorded.
                                uX_SD_SyncLogs_Variation.Value = $"UpdateItemPrice result: {success}.";
                                new ShopHelper().AddSyncLog(uX_SD_SyncLogs_Variation);
                            }
                        }
                        catch (Exception ex)
                        {
                            uX_SD_SyncLogs.Value = $"UpdateItemPrice ItemID {itemID} error: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}. StackTrace: {ex.StackTrace}.";
                            new ShopHelper().AddSyncLog(uX_SD_SyncLogs);
                        }
                    });
                }

                
            }
            catch (Exception ex)
            {
                // Unlike the per-item errors, a failure here ends the run: the query itself or the
                // row loop threw.
                uX_SD_SyncLogs.Value = $"UpdatePrices error: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}. StackTrace: {ex.StackTrace}.";
                new ShopHelper().AddSyncLog(uX_SD_SyncLogs);
            }
            finally
            {
                uX_SD_SyncLogs.Value = $"UpdatePrices end";
                new ShopHelper().AddSyncLog(uX_SD_SyncLogs);
            }
            
            return true;
        }

    }
}
