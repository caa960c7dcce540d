/*
 * Pushes stock levels and prices for product variations from the local SQL database to a Shopify
 * store, one variation at a time. UpdateStocks selects mapped variations whose stock differs from
 * their open reserves. For each one it reads the variant's inventory levels with a GraphQL query,
 * finds the level at the configured warehouse's location, and sets that quantity to stock minus
 * reserves with a second GraphQL mutation. UpdatePricesV2 selects mapped variations of recently
 * updated items and looks up a regular and a sale tax-included price for each, falling back from
 * colour-and-size rows to size-only rows to item-wide rows, then hands both prices to
 * eCommerce.Store.UpdateItemPrice. Both methods catch failures per row so the loop carries on,
 * report progress and errors through ShopHelper.AddSyncLog, and take every option from
 * eCommerce.Settings.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ShopifySharp;
using VelvaTo.Core.Enums;
using VelvaTo.Core.Extensions;
using VelvaTo.Core.Objects;
using VelvaTo.Sage50c.EF;
using VelvaTo.Sage50c.Extensions;
using eCommerce;
using SmartShop.Core.Helpers;
using SmartShop.Core.WooCommerce.Extensions;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using SmartShop.Core.Controllers.Stores.WooCommerce;
using SmartShop.Core.Models.WooCommerce.Enums;
using Product = WooCommerceNET.WooCommerce.v3.Product;
using WooCommerceNET;
using WooCommerceNET.WooCommerce.v3;
using ProductVariation = WooCommerceNET.WooCommerce.v3.ProductVariation;
using VelvaTo.Sage50c.Controllers.Sage;
using SmartShop.Core.Models.WooCommerce.Objects;
using SmartShop.Core.PrestaShop.Extensions;
using SmartShop.Core.Controllers.Homologations;
using SmartShop.Core.Models;
using MoreLinq.Extensions;
using ShopifyTax = ShopifySharp.Tax;
using ShopifyTaxLine = ShopifySharp.TaxLine;
using ShopifyAddress = ShopifySharp.Address;
using ShopifyLineItem = ShopifySharp.LineItem;
using ShopifyCustomer = ShopifySharp.Customer;
using ShopifyOrder = ShopifySharp.Order;
using ShopifyFulfillmentOrder = ShopifySharp.FulfillmentOrder;
using SmartShop.Core.Models.Shopify.Models;
using static SmartShop.Core.Helpers.GlobalsHelper;

namespace SmartShop.Core.Controllers.Stores.Shopify
{
    public partial class ShopifyController : IStore<IDocumentFilter>
    {
        /// <summary>
        /// When toDelete is true, the method selects every variation mapped to this store and only
        /// counts and logs them. Otherwise it sets each qualifying variation's Shopify inventory at
        /// the configured warehouse location. Failures are written to the sync log rather than
        /// thrown.
        /// </summary>
        public bool UpdateStocks(bool toDelete = false)
        {
            eCommerce.Log("Start ShopifyController.UpdateStocks");
            var result = true;
            // uX_SD_SyncLogs carries error messages from the per-row catch and the outer catch.
            // uX_SD_SyncLogs_Variation is one object reused for every progress message, and its
            // EntityID is reset for each row.
            var uX_SD_SyncLogs = new UX_SD_SyncLogs();
            var uX_SD_SyncLogs_Variation = new UX_SD_SyncLogs();
            try
            {
                // manager is used here only to run the raw SQL text through DynamicSqlQuery.
                var manager = new WooCommerceManager();
                // Filled with one entry per ItemID whose clamped stock is zero while
                // MandatoryPositiveStock is on; the Any check keeps ItemIDs unique.
                var itemsToVerifyAfterStockChange = new List<ItemsToVerifyAfterStockChange>();
                // Receives one UX_SD_ExtraData entry per variation EntityID, stamped with the
                // local time in DtAltStock.
                var listOfUX_SD_ExtraDataToUpdate = new List<UX_SD_ExtraData>();
                string fieldToCheck = string.Empty;
                // The chosen column name is interpolated into the query's final WHERE clause, so
                // it must match a column of the Stocks subquery exactly. PhysicalQty comes from
                // QtyTotalInStock and AvailableQty from QtyInStock.
                if (eCommerce.Settings.Export.Item.UsePhysicalStock)
                {
                    fieldToCheck = "PhysicalQty";
                }
                else
                {
                    fieldToCheck = "AvailableQty";
                }

                // Unions sized variations from it_sizes, keyed ItemID.ColorID.SizeID, with
                // colour-only items whose it_pdet.UsesSizes is 0, keyed ItemID.ColorID.0. For
                // example, item ABC colour 3 size 7 gives ABC.3.7, and a colour-only ABC colour 3
                // gives ABC.3.0. The UX_SD_ExtraData inner join keeps only variations already
                // mapped to a shop id for this store and held in WarehouseToUse. The final WHERE
                // drops rows whose quantity equals the summed open reserves, so 5 available with 5
                // reserved is skipped while 5 with 2 reserved is kept.
                string sqlStatement = $@"
                    select 
                        Stocks.entityID as entityIDVariation,
                        UX_SD_ExtraData.Value as idShop,
                        Stocks.ItemID,
                        Stocks.ColorID,
                        Stocks.SizeID,
                        Stocks.WarehouseID,
                        Stocks.AvailableQty,
                        Stocks.PhysicalQty, 
                        CurrentReserves.Reserves
                    from
                    (
                        --Stocks Stocks
                        select entityID = Items.ItemID + '.' + cast(it_sizes.ColorID as varchar) + '.' + cast(it_sizes.SizeID as varchar),
                               it_sizes.ColorID, it_sizes.SizeID, Items.ItemID, it_colors.ColorName, it_sizes.SizeName, Warehouses.WarehouseID, it_sizes.QtyInStock as AvailableQty, it_sizes.QtyTotalInStock as PhysicalQty
                        from Items
                        inner join it_sizes on it_sizes.ItemID = Items.ItemID
                        inner join it_colors on it_colors.ItemID = Items.ItemID and it_colors.ColorID = it_sizes.ColorID
                        inner join Warehouses on it_sizes.WarehouseID = Warehouses.WarehouseID
                        where
                        (
                            (Items.ItemID = '{ItemId}' and it_sizes.ColorID = {ColorId} and it_sizes.SizeID = {SizeId} and it_sizes.WarehouseID = '{WarehouseId}')
                            and Items.Inactive = 0 and it_colors.Inactive = 0 and it_sizes.Inactive = 0
                            and Items.DtLastUpdated >= dateadd(dd,-1,getdate())
                        )
                        union
                        select entityID = Items.ItemID + '.' + cast(it_colors.ColorID as varchar) + '.0',
                               it_colors.ColorID, 0 as SizeID, Items.ItemID, it_colors.ColorName, 'N/A' as SizeName, Warehouses.WarehouseID, it_colors.QtyInStock as AvailableQty, it_colors.QtyTotalInStock as PhysicalQty
                        from Items 
                        inner join it_colors on it_colors.ItemID = Items.ItemID
                        inner join it_pdet on it_colors.ItemID = it_pdet.ItemID and isNull(it_pdet.UsesSizes, 1) = 0 and it_pdet.ColorID = it_colors.ColorID
                        inner join Warehouses on it_pdet.WarehouseID = Warehouses.WarehouseID
                        where
                        (
                            (Items.ItemID = '{ItemId}' and it_colors.ColorID = {ColorId} and it_pdet.WarehouseID = '{WarehouseId}')
                            and Items.Inactive = 0 and it_colors.Inactive = 0
                            and Items.DtLastUpdated >= dateadd(dd,-1,getdate())
                        )
                    ) Stocks 
                    inner join UX_SD_ExtraData on UX_SD_ExtraData.EntityID = Stocks.entityID and 
                                                    UX_SD_ExtraData.Entity = 'Variation' and 
                                                    UX_SD_ExtraData.Key1 = 'SHOP' and 
                                                    UX_SD_ExtraData.Key2 = {eCommerce.Settings.StoreID} and 
                                                    Stocks.WarehouseID = '{eCommerce.Settings.Export.Item.WarehouseToUse}'
                    left join (
                        -- Reserves Variations
                        select detSaleOrds.ColorID, detSaleOrds.SizeID, Items.ItemID, sum(detSaleOrds.Qty) as 'Reserves'
                        from detSaleOrds
                        inner join saleorders on detSaleOrds.OrderID = saleorders.OrderID
                        inner join Items on detSaleOrds.ItemID = Items.ItemID
                        inner join SaleOrdersEx on detSaleOrds.OrderID = SaleOrdersEx.OrderID
                        where 
                        (
                            SaleOrders.Done=0 and SaleOrders.Completed=0 and saleorders.Dispatched = 0
                            and ((SaleOrdersEx.XFactEDI = 0 and SaleOrdersEx.ServiceType <> 1) or (SaleOrdersEx.ServiceType = 1 and SaleOrdersEx.Done = 0))
                            and Items.ItemID = '{ItemId}' and detSaleOrds.ColorID = {ColorId} and detSaleOrds.SizeID = {SizeId}
                        )
                        group by detSaleOrds.ColorID, detSaleOrds.SizeID, Items.ItemID
                        union 
                        select detPDAChildOrds.ColorID, detPDAChildOrds.SizeID, Items.ItemID, sum(detPDAChildOrds.Qty) as Reserves
                        from detPDAChildOrds
                        inner join PDAChildOrds on detPDAChildOrds.OrderID = PDAChildOrds.OrderID
                        inner join Items on detPDAChildOrds.ItemID = Items.ItemID
                        inner join it_pdet on detPDAChildOrds.ItemID = it_pdet.ItemID and isNull(it_pdet.UsesSizes, 0) = 0 and detPDAChildOrds.ColorID = it_pdet.ColorID
                        where
                        (
                            (PDAChildOrds.Done=0 and PDAChildOrds.Dispatched=0)
                            and Items.ItemID = '{ItemId}' and detPDAChildOrds.ColorID = {ColorId} and it_pdet.WarehouseID = '{WarehouseId}'
                        )
                        group by detPDAChildOrds.ColorID, detPDAChildOrds.SizeID, Items.ItemID
                    ) as CurrentReserves on CurrentReserves.ItemID = Stocks.ItemID and CurrentReserves.ColorID = Stocks.ColorID and CurrentReserves.SizeID = Stocks.SizeID
                    where {fieldToCheck} <> isNull(CurrentReserves.Reserves, 0)";

                if (toDelete)
                {
                    // In this mode the query lists every Variation mapping for the store, with no
                    // stock, warehouse or date filter.
                    sqlStatement = "SELECT * FROM UX_SD_ExtraData WHERE Entity = 'VARIATION' AND Key1 = 'SHOP' AND Key2 = " + eCommerce.Settings.StoreID;
                }

                int totalRows = 0;
                
                if (toDelete)
                {
                    // Only the row count is used here; no Shopify request is made in this mode.
                    totalRows = manager.DynamicSqlQuery(sqlStatement).Rows.Count; 
                    if (totalRows > 0)
                    {
                        eCommerce.Log("Number of variations to update stock (deleted): " + totalRows);
                    }
                }
                else
                {
                    // The count decides whether anything is logged and processed; the same query
                    // is then run again below to iterate its rows.
                    totalRows = manager.DynamicSqlQuery(sqlStatement).Rows.Count;

                    if (totalRows > 0)
                    {
                        eCommerce.Log("Number of variations to update stock: " + totalRows);
                        // Resolved once before the loop. Its location value is the Shopify
                        // location id that every variant's inventory levels are matched against.
                        var feWarehouse = new WarehouseRelation().find(eCommerce.Settings.Export.Item.WarehouseToUse);
                        // MoreLinq's ForEach runs the rows one after another. Each row has its own
                        // try block, so a failing variation is logged and the next one still runs.
                        manager.DynamicSqlQuery(sqlStatement).Rows.Cast<DataRow>().ForEach(dr =>
                        {
                            try
                            {
                                // DataRow lookup by column name falls back to a case-insensitive
                                // match, which is why names such as physicalQty and itemID resolve
                                // against the query's PhysicalQty and ItemID.
                                string IDShop = dr["idShop"].ToString();
                                int PhysicalQty = Convert.ToInt32(dr["physicalQty"]);
                                int AvailableQty = Convert.ToInt32(dr["availableQty"]);
                                // Uses the same setting as fieldToCheck, so the quantity sent
                                // agrees with the quantity the query filtered on.
                                int qtyLessZero = (eCommerce.Settings.Export.Item.UsePhysicalStock) ? PhysicalQty : AvailableQty;
                                string entityIDVariation = dr["entityIDVariation"].ToString();
                                var warehouseIDLocation = feWarehouse.location;

                                // Reserves is null when the left join finds no open orders for the
                                // variation, and counts as 0.
                                int reserves = dr["Reserves"] != DBNull.Value ? Convert.ToInt32(dr["Reserves"]) : 0;
                                string ItemID = dr["itemID"].ToString();

                                // Negative stock is clamped before both the MandatoryPositiveStock
                                // check and the subtraction of reserves, so -4 becomes 0.
                                qtyLessZero = qtyLessZero < 0 ? 0 : qtyLessZero;

                                GraphQLRequest graphQLRequestGetVaritanByID = new GraphQLRequest();
                                // Requests the variant's inventory item id and its first six
                                // inventory levels, each with its available quantity and location
                                // id. A location outside those six is not returned and ends in the
                                // "locationToUpdate empty" branch.
                                graphQLRequestGetVaritanByID.Query = @"
            query getVariantByID($id: ID!) {
                productVariant(id: $id) {
                    id
                    title
                    inventoryItem {
                        id
                        inventoryLevels(first: 6) {
                            edges {
                                node {
                                    id
                                    quantities(names: [""available""]) {
                                        quantity
                                    }
                                    location {
                                        id
                                    }
                                }
                            }
                        }
                    }
                }
            }
        ";


                                // The value stored in UX_SD_ExtraData.Value is passed unchanged as
                                // the productVariant id, so it must already be in the id form that
                                // this query accepts.
                                graphQLRequestGetVaritanByID.Variables.ID = IDShop;
                                uX_SD_SyncLogs_Variation.EntityID = entityIDVariation;
                                // When this setting is on, the full SQL text is logged again for
                                // every row.
                                if (eCommerce.Settings.Sync.SyncStocksV2LogQuery)
                                {
                                    uX_SD_SyncLogs_Variation.Value = "UpdateStockVariation query: " + sqlStatement + " ";
                                    new ShopHelper().AddSyncLog(uX_SD_SyncLogs_Variation);
                                }

                                uX_SD_SyncLogs_Variation.Value = "UpdateStockVariation query shop " + IDShop;
                                new ShopHelper().AddSyncLog(uX_SD_SyncLogs_Variation);
                                // The response is cast to JObject and mapped onto
                                // ResponseProductVariant. A null or non-object response throws
                                // here and lands in the per-row catch.
                                var responseProductVariant = ((JObject)client.Execute(Endpoint, JsonConvert.SerializeObject(graphQLRequestGetVaritanByID), eCommerce.Settings.Store.SecurityProtocol, eCommerce.Settings.Store.LogRequests)).ToObject<ResponseProductVariant>();
                                // A usable response needs every level down to inventoryLevels.
                                // GraphQL errors go to the next branch, and any other gap, such as
                                // an unknown variant id, goes to the final branch.
                                if (responseProductVariant.errors == null && responseProductVariant.data != null && responseProductVariant.data.productVariant != null &&
                                responseProductVariant.data.productVariant.inventoryItem != null && responseProductVariant.data.productVariant.inventoryItem.inventoryLevels != null)
                                {
                                    uX_SD_SyncLogs_Variation.Value = $"UpdateStockVariation updating stock start. " +
                                                                     $"PhysicalQty: { PhysicalQty }. " +
                                                                     $"AvailableQty: { AvailableQty }. " +
                                                                     $"UsePhysicalStock: { eCommerce.Settings.Export.Item.UsePhysicalStock }. " +
                                                                     $"QtyToUse: { qtyLessZero }. " +
                                                                     $"WarehouseIDLocation: { warehouseIDLocation }";
                                    new ShopHelper().AddSyncLog(uX_SD_SyncLogs_Variation);

                                    // Matches on exact string equality between a level's location
                                    // id and the warehouse relation's location, and takes the
                                    // first match.
                                    var locationToUpdate = responseProductVariant.data.productVariant.inventoryItem.inventoryLevels.edges.Where(w => w.node.location.id == warehouseIDLocation).FirstOrDefault();

                                    if (locationToUpdate != null)
                                    {
                                        var locationToUpdateId = locationToUpdate.node.id;
                                        if (!string.IsNullOrEmpty(locationToUpdateId))
                                        {
                                            // A zero here is the clamped stock before reserves are
                                            // subtracted, so an item with 0 stock and 2 reserved
                                            // is recorded.
                                            if (eCommerce.Settings.Export.Item.MandatoryPositiveStock && qtyLessZero == 0) 
                                            {
                                                if (!itemsToVerifyAfterStockChange.Any(a => a.ItemID == ItemID))
                                                {
                                                    itemsToVerifyAfterStockChange.Add(new ItemsToVerifyAfterStockChange() { ItemID = ItemID });
                                                }
                                            }

                                            // The request variable is replaced with a new request
                                            // that carries the inventorySetQuantities mutation.
                                            graphQLRequestGetVaritanByID = new GraphQLRequest();
                                            graphQLRequestGetVaritanByID.Query = @"
            mutation InventorySet($input: InventorySetQuantitiesInput!) {
              inventorySetQuantities(input: $input) {
                inventoryAdjustmentGroup {
                  createdAt
                  reason
                  referenceDocumentUri
                  changes {
                    name
                    delta
                  }
                }
                userErrors {
                  field
                  message
                }
              }
            }
        ";

                                            var newQuantity = qtyLessZero;
                                            // The quantity is set as an absolute value, not a
                                            // delta: 10 in stock with 3 reserved sends 7, and 0 in
                                            // stock with 2 reserved sends -2.
                                            newQuantity = newQuantity - reserves;

                                            graphQLRequestGetVaritanByID.Variables.Input = new InventorySetVar()
                                            {
                                                Quantities = new List<InventorySetVarQuantity>(){new InventorySetVarQuantity()
                                                 {
                                                     // A missing inventory item id is sent as an empty
                                                     // string rather than null.
                                                     InventoryItemId=responseProductVariant.data.productVariant.inventoryItem.id ?? "",
                                                     LocationId=warehouseIDLocation,
                                                     Quantity=newQuantity
                                                 }}
                                            };

                                            var resultSetStock = ((JObject)client.Execute(Endpoint, JsonConvert.SerializeObject(graphQLRequestGetVaritanByID), eCommerce.Settings.Store.SecurityProtocol, eCommerce.Settings.Store.LogRequests)).ToObject<InventorySetVarResponse>();
                                            // Success requires a UserErrors list that is present
                                            // and empty; a missing list falls through to the
                                            // generic error branch.
                                            if (resultSetStock != null && resultSetStock.Data?.InventorySetQuantities?.UserErrors?.Count == 0)
                                            {
                                                // Takes the delta of the "available" change. If
                                                // Shopify held 4 and 7 is set, the log shows 3. With
                                                // no such change the string is null, TryParse fails,
                                                // and "No changes." is logged.
                                                var inventorySetStockDelta = resultSetStock?.Data?.InventorySetQuantities?.InventoryAdjustmentGroup?.Changes?.FirstOrDefault(fod => fod.Name == "available")?.Delta.ToString();
                                                bool success = int.TryParse(inventorySetStockDelta, out int finalDelta);
                                                // The Any check keeps one entry per EntityID even if
                                                // the same variation appears in several rows.
                                                if (!listOfUX_SD_ExtraDataToUpdate.Any(a => a.EntityID == entityIDVariation))
                                                {
                                                    listOfUX_SD_ExtraDataToUpdate.Add(new UX_SD_ExtraData()
                                                    {
                                                        Entity = "Variation",
                                                        EntityID = entityIDVariation, //INSERT ITEMID AND COLORID  AND SIZEID 
                                                        Key1 = "SHOP",
                                                        Key2 = eCommerce.Settings.StoreID.ToString(), // INSERT IDSTORE
                                                        Value = IDShop, // INSERT HERE ItemId in shop
                                                        DtAltStock = DateTime.Now // Insert datetime now
                                                    });
                                                }
                                                uX_SD_SyncLogs_Variation.Value = $"UpdateStockVariation inventoryAdjustQuantities finished. Changed: {(success ? finalDelta.ToString() : "No changes.")}";
                                                new ShopHelper().AddSyncLog(uX_SD_SyncLogs_Variation);
                                            }
                                            else if (resultSetStock?.Data?.InventorySetQuantities?.UserErrors != null)
                                            {
                                                // Blocks the thread for two seconds; because rows
                                                // run in sequence, this also delays the next
                                                // variation.
                                                System.Threading.Thread.Sleep(2000);
                                                // Joins the message of every user error with commas
                                                // into one log line.
                                                uX_SD_SyncLogs_Variation.Value = $"UpdateStockVariation inventoryAdjustQuantities result error. Errors: {string.Join(",", resultSetStock?.Data?.InventorySetQuantities?.UserErrors.Select(s => s.message).ToArray())}";
                                                new ShopHelper().AddSyncLog(uX_SD_SyncLogs_Variation);
                                            }
                                            else
                                            {
                                                // Reached when the mutation response, its Data or
                                                // its InventorySetQuantities is missing.
                                                uX_SD_SyncLogs_Variation.Value = "UpdateStockVariation inventoryAdjustQuantities error";
                                                new ShopHelper().AddSyncLog(uX_SD_SyncLogs_Variation);
                                            }
                                        }
                                        else
                                        {
                                            // The matching inventory level has no id, so no
                                            // mutation is sent.
                                            uX_SD_SyncLogs_Variation.Value = "UpdateStockVariation locationToUpdateId empty";
                                            new ShopHelper().AddSyncLog(uX_SD_SyncLogs_Variation);
                                        }
                                    }
                                    else
                                    {
                                        // None of the returned inventory levels is at the
                                        // configured location, so no mutation is sent.
                                        uX_SD_SyncLogs_Variation.Value = "UpdateStockVariation locationToUpdate empty";
                                        new ShopHelper().AddSyncLog(uX_SD_SyncLogs_Variation);
                                    }

                                    // Written whether or not the mutation succeeded; it closes the
                                    // log block opened by the "updating stock start" line.
                                    uX_SD_SyncLogs_Variation.Value = "UpdateStockVariation updating stock end.";
                                    new ShopHelper().AddSyncLog(uX_SD_SyncLogs_Variation);

                                }
                                else if (responseProductVariant.errors != null)
                                {
                                    // Same two-second pause as for mutation user errors, applied
                                    // before the query errors are logged.
                                    System.Threading.Thread.Sleep(2000);
                                    uX_SD_SyncLogs_Variation.Value = $"UpdateStockVariation getVariantByID result error. Errors: {string.Join(",", responseProductVariant.errors.Select(s => s.message).ToArray())}";
                                    new ShopHelper().AddSyncLog(uX_SD_SyncLogs_Variation);
                                }
                                else
                                {
                                    // No errors were returned, but the variant or its inventory
                                    // data is missing.
                                    uX_SD_SyncLogs_Variation.Value = "UpdateStockVariation getVariantByID result empty";
                                    new ShopHelper().AddSyncLog(uX_SD_SyncLogs_Variation);

                                    // In this branch the variation is still added to the
                                    // extra-data list, with the same fields as after a successful
                                    // set.
                                    if (!listOfUX_SD_ExtraDataToUpdate.Any(a => a.EntityID == entityIDVariation))
                                    {
                                        listOfUX_SD_ExtraDataToUpdate.Add(new UX_SD_ExtraData()
                                        {
                                            Entity = "Variation",
                                            EntityID = entityIDVariation, //INSERT ITEMID AND COLORID  AND SIZEID 
                                            Key1 = "SHOP",
                                            Key2 = eCommerce.Settings.StoreID.ToString(), // INSERT IDSTORE
                                            Value = IDShop, // INSERT HERE ItemId in shop
                                            DtAltStock = DateTime.Now // Insert datetime now
                                        });
                                    }
                                }

                                if (!string.IsNullOrEmpty(uX_SD_SyncLogs.Value))
                                {
                                    new ShopHelper().AddSyncLog(uX_SD_SyncLogs);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Only one level of inner exception is included in the message.
                                var innerExceptionMessage = ex.InnerException != null ? ex.InnerException.Message : String.Empty;
                                uX_SD_SyncLogs.Value = $"UpdateStocks error. Message: {ex.Message}. InnerException: {innerExceptionMessage}";
                                new ShopHelper().AddSyncLog(uX_SD_SyncLogs);
                            }
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the row loop, such as the SQL queries or the warehouse
                // lookup. It records the message on uX_SD_SyncLogs through UpdateLogAsError before
                // writing it.
                UpdateLogAsError(uX_SD_SyncLogs, $"An unexpected error while updating stocks. {ex.Message}");
                new ShopHelper().AddSyncLog(uX_SD_SyncLogs);
            }

            return result;
        }

       
        /// <summary>
        /// Sends a regular and a sale price for every mapped variation of items updated in the last
        /// day, one variation at a time. Each variation's prices come from a separate SQL query,
        /// and failures are written to the sync log rather than thrown.
        /// </summary>
        public bool UpdatePricesV2()
        {
            eCommerce.Log($"Start ShopifyController.{nameof(UpdatePricesV2)}");
            var result = true;
            var uX_SD_SyncLogs = new UX_SD_SyncLogs();

            // The first query repeats the two-source union from UpdateStocks without the per-item,
            // warehouse and reserves filters. It returns only the ids and keys of variations
            // mapped to this store whose items are active and were updated in the last day.
            try
            {
                // Paso 1: Obtener los datos de SQL
                string sqlStatement = $@"
                    select Stocks.entityID as entityIDVariation,
                           UX_SD_ExtraData.Value as 'idShop',
                            Stocks.ItemID as 'ItemID',
                            Stocks.ColorID as 'ColorID',
                            Stocks.SizeID as 'SizeID'
                    from
                    (
                        select entityID = Items.ItemID + '.' + cast(it_colors.ColorID as varchar) + '.' + cast(it_sizes.SizeID as varchar),
                               it_colors.ColorID, it_sizes.SizeID, Items.ItemID, it_colors.ColorName, it_sizes.SizeName, Warehouses.WarehouseID, it_sizes.QtyInStock as AvailableQty, it_sizes.QtyTotalInStock as PhysicalQty
                        from Items
                        inner join it_sizes on it_sizes.ItemID = Items.ItemID
                        inner join it_colors on it_colors.ItemID = Items.ItemID and it_colors.ColorID = it_sizes.ColorID
                        inner join Warehouses on it_sizes.WarehouseID = Warehouses.WarehouseID
                        where
                        (
                            Items.Inactive = 0 and it_colors.Inactive = 0 and it_sizes.Inactive = 0
                            and Items.DtLastUpdated >= dateadd(dd,-1,getdate())
                        )
                        union
                        select entityID = Items.ItemID + '.' + cast(it_colors.ColorID as varchar) + '.0',
                               it_colors.ColorID, 0 as SizeID, Items.ItemID, it_colors.ColorName, 'N/A' as SizeName, Warehouses.WarehouseID, it_colors.QtyInStock as AvailableQty, it_colors.QtyTotalInStock as PhysicalQty
                        from Items 
                        inner join it_colors on it_colors.ItemID = Items.ItemID
                        inner join it_pdet on it_colors.ItemID = it_pdet.ItemID and isNull(it_pdet.UsesSizes, 1) = 0 and it_pdet.ColorID = it_colors.ColorID
                        inner join Warehouses on it_pdet.WarehouseID = Warehouses.WarehouseID
                        where
                        (
                            Items.Inactive = 0 and it_colors.Inactive = 0
                            and Items.DtLastUpdated >= dateadd(dd,-1,getdate())
                        )
                    ) Stocks 
                    inner join UX_SD_ExtraData on UX_SD_ExtraData.EntityID = Stocks.entityID and 
                                                    UX_SD_ExtraData.Entity = 'Variation' and 
                                                    UX_SD_ExtraData.Key1 = 'SHOP' and 
                                                    UX_SD_ExtraData.Key2 = {eCommerce.Settings.StoreID}";

                // The timestamps logged before and after the query show how long it took.
                eCommerce.Log("starting sql query " + DateTime.Now);
                // commandTimeout 60 bounds this query, which covers every recently updated item at
                // once.
                DataTable dt = new VelvaTo.Sage50c.Controllers.Sage.QueryController(eCommerce.SmartApp).DynamicSqlQueryV2(sqlStatement, commandTimeout: 60);
                eCommerce.Log("finish sql query " + DateTime.Now);

                // A null or empty table skips the loop, and only the start and finish lines are
                // logged.
                if (dt != null && dt.Rows?.Count > 0)
                {
                    int totalToUpdate = dt.Rows.Count;
                    eCommerce.Log("Number of variations to update price: " + totalToUpdate);

                    // Paso 2: Procesar los resultados en C#
                    int updatedCount = 0;
                    // Recomputed in the finally block after each row.
                    int remaining = 0;

                    // Rows run one after another, each in its own try block, so one failed
                    // variation does not stop the others.
                    dt.Rows.Cast<DataRow>().ForEach(dr =>
                    {
                        try
                        {
                            string entityIDVariation = dr["entityIDVariation"].ToString();
                            string idShop = dr["idShop"].ToString();
                            string itemID = dr["ItemID"].ToString();
                            // A null ColorID or SizeID becomes 0, which matches only the item-wide
                            // price fallback rows.
                            var colorId = dr["ColorID"] != DBNull.Value ? Convert.ToInt32(dr["ColorID"]) : 0;
                            var sizeId = dr["SizeID"] != DBNull.Value ? Convert.ToInt32(dr["SizeID"]) : 0;


                            // Both prices stay 0 when no matching price row exists, and they are
                            // still passed on in that case.
                            double pvp = 0;
                            double promo = 0;
                            // Each subquery ranks exact colour-and-size rows first, then colour 0
                            // with the same size, then the item-wide row with colour 0 and size 0.
                            // For colour 3 size 7, a (3,7) price wins over (0,7), and (0,7) wins
                            // over (0,0). Zero prices are excluded, so an exact row priced 0 falls
                            // back to the next rank. Single quotes in ItemID are doubled to keep
                            // the SQL literal intact.
                            string sqlStatementPrices = $@"select
                            (select top 1 TaxIncludedPrice from ItemSellingPrices pr where pr.ItemID='{itemID.Replace("'", "''")}' and pr.PriceLineID={eCommerce.Settings.Export.Item.PriceLineID} and pr.TaxIncludedPrice <> 0
                                and ((pr.ColorID={colorId} and pr.SizeID={sizeId}) or (pr.ColorID=0 and pr.SizeID={sizeId}) or (pr.ColorID=0 and pr.SizeID=0))
                                order by case when pr.ColorID={colorId} and pr.SizeID={sizeId} then 0 when pr.ColorID=0 and pr.SizeID={sizeId} then 1 else 2 end) as 'PVP',
                            (select top 1 TaxIncludedPrice from ItemSellingPrices pr where pr.ItemID='{itemID.Replace("'", "''")}' and pr.PriceLineID={eCommerce.Settings.Export.Item.SalePriceLineID} and pr.TaxIncludedPrice <> 0
                                and ((pr.ColorID={colorId} and pr.SizeID={sizeId}) or (pr.ColorID=0 and pr.SizeID={sizeId}) or (pr.ColorID=0 and pr.SizeID=0))
                                order by case when pr.ColorID={colorId} and pr.SizeID={sizeId} then 0 when pr.ColorID=0 and pr.SizeID={sizeId} then 1 else 2 end) as 'PROMO'";

                            // The using block disposes the price table after it has been read.
                            // Each row creates a new QueryController and runs one query for its
                            // own prices.
                            using (var dtPrices = new QueryController(eCommerce.SmartApp).DynamicSqlQueryV2(sqlStatementPrices, commandTimeout: 60))
                            {
                                if (dtPrices != null && dtPrices.Rows?.Count > 0)
                                {
                                    // The query always returns a single row, so only Rows[0] is
                                    // read.
                                    DataRow drPrices = dtPrices.Rows[0];
                                    if (drPrices["PVP"] != DBNull.Value)
                                    {
                                        // The direct cast needs the value to be boxed as a double;
                                        // any other numeric type throws InvalidCastException,
                                        // which the catch below logs.
                                        pvp = (double)drPrices["PVP"];
                                    }
                                    if (drPrices["PROMO"] != DBNull.Value)
                                    {
                                        promo = (double)drPrices["PROMO"];
                                    }
                                }
                            }


                            // If promo is positive, promo is the third argument and pvp the
                            // fourth; otherwise pvp is third and promo, which is 0, is fourth. For
                            // example, pvp 29.99 with promo 19.99 sends 19.99 then 29.99, and pvp
                            // 29.99 with no promo sends 29.99 then 0.
                            eCommerce.Store.UpdateItemPrice(entityIDVariation, idShop, (promo > 0) ? promo : pvp, (promo > 0) ? pvp : promo, String.Empty, itemID);

                            // Counts only rows whose price update returned without an exception.
                            updatedCount++;
                        }
                        catch (Exception ex)
                        {
                            var innerExceptionMessage = ex.InnerException != null ? ex.InnerException.Message : String.Empty;
                            // Only one level of inner exception is included in the message.
                            uX_SD_SyncLogs.Value = $"UpdatePricesV2 error. Message: {ex.Message}. InnerException: {innerExceptionMessage}";
                            new ShopHelper().AddSyncLog(uX_SD_SyncLogs);
                        }
                        finally
                        {
                            // Runs for successful and failed rows alike, writing one progress line
                            // per row. Failed rows are never counted, so the final Remaining
                            // equals the number of failures: 10 rows with 1 failure ends at
                            // "Updated: 9/10. Remaining: 1".
                            remaining = (totalToUpdate - updatedCount);
                            uX_SD_SyncLogs.Value = $"UpdatePricesV2 progress. Updated: {updatedCount}/{totalToUpdate}. Remaining: {remaining}";
                            new ShopHelper().AddSyncLog(uX_SD_SyncLogs);
                        }
                    });

                 

                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the row loop, mainly the first SQL query. It records
                // the message through UpdateLogAsError before writing the log.
                UpdateLogAsError(uX_SD_SyncLogs, $"An unexpected error while updating prices. {ex.Message}");
                new ShopHelper().AddSyncLog(uX_SD_SyncLogs);
            }

            // Logged on every path, including after an error caught in the outer catch.
            eCommerce.Log("finish update prices " + DateTime.Now);

            return result;
        }
    }
}
