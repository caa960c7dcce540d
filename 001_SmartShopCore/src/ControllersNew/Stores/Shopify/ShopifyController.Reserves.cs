using Newtonsoft.Json;
using VelvaTo.Core.Enums;
using VelvaTo.Core.Models;
using VelvaTo.Core.Utilities;
using VelvaTo.XD.Utilities;
using ShopifySharp;
using SmartShop.Core.HelpersNew;
using SmartShop.Core.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using MoreLinq;
using ShopifySharp.Filters;
using System.Net;
using M = SmartShop.Core.Models;
using VelvaTo.Core.HelpersNew;
using VelvaTo.Core.Interfaces;

namespace SmartShop.Core.ControllersNew.Stores.Shopify
{
    public partial class ShopifyController : IStore<IDocumentFilter>
    {
        /// <summary>
        /// Writes each entry's Quantity into the Reserves column of the store's variant extra-data
        /// row. Each entry logs a start line and always an end line. A failure is logged and the
        /// loop moves on to the next entry.
        /// </summary>
        private void StocksCheckReservesColumnVariation(List<ItemsToCative> itemsToCative, UX_SD_SyncLogsModel uX_SD_SyncLogs_Variation)
        {
            itemsToCative.ForEach(itemToCative =>
            {
                try
                {
                    uX_SD_SyncLogs_Variation.EntityID = itemToCative.ItemID.ToString();
                    uX_SD_SyncLogs_Variation.Value = $"StocksCheckReservesColumnVariation start. Increment Reserves to {itemToCative.Quantity} of variant: 'gid://shopify/ProductVariant/{itemToCative.ItemID}'";
                    ShopHelper.AddSyncLog(uX_SD_SyncLogs_Variation);

                    // A new SQLUtility is created per entry, so one failing command does not stop
                    // the rest. The command has a 15-second timeout.
                    SQLUtility sqlUtility = new SQLUtility(eCommerce.SmartApp);
                    sqlUtility.ExecuteCommand($@"
                                    UPDATE UX_SD_ExtraData 
                                    SET Reserves = {itemToCative.Quantity} 
                                    WHERE Key1 = 'SHOP' 
                                    AND Key2 = '{eCommerce.Settings.StoreID}' 
                                    AND `value` = 'gid://shopify/ProductVariant/{itemToCative.ItemID}'", 15);
                }
                catch (Exception ex)
                {
                    string exInnerEx = ex.InnerException != null ? ex.InnerException.Message : string.Empty;
                    uX_SD_SyncLogs_Variation.Value = $"StocksCheckReservesColumnVariation error. Message: {ex.Message}. InnerException: {exInnerEx}";
                    ShopHelper.AddSyncLog(uX_SD_SyncLogs_Variation);
                }
                finally
                {
                    uX_SD_SyncLogs_Variation.Value = "StocksCheckReservesColumnVariation end.";
                    ShopHelper.AddSyncLog(uX_SD_SyncLogs_Variation);
                }
            });
        }

#if SHOPIFY_UNCALLED
        /// <summary>
        /// Builds a sales document from a store order. It adds freight to the given transaction
        /// group, builds the tender lines, sets tax rates and unit prices on lines still at zero,
        /// and sets the profit center.
        /// </summary>
        private SalesDocument onlineOrderTowinrsOrder(Order doc, ItemTransactionGroup itemTransactionGroup, OrderPaymentCollection orderPaymentCollection)
        {
            var list = doc.ShippingLines.ToList();
            list.ForEach(fe =>
            {
                // Freight adds up over all shipping lines, each line being its price minus its
                // discount allocations. Example: lines of 5.00 and 3.00, with 1.00 of discount on
                // the first, add 7.00 to whatever total was already there. Allocation amounts are
                // parsed after "." is swapped for ",".
                itemTransactionGroup.ItemTransaction.TotalFreightAmountWithTax += Convert.ToDouble(fe.Price) - fe.DiscountAllocations.Sum(s => Convert.ToDouble(s.Amount.Replace(".", ",")));
            });

            List<TenderLineItem> tenderLineItems = new List<TenderLineItem>();
            short tenderID;
            // Only the first matching branch runs, in this order: pending status, then order
            // payments, then transactions with no refund, then gateway names.
            if (doc.FinancialStatus == "pending")
            {
                // A pending order gets one tender for the whole order total, looked up by the
                // status text.
                ShopHelper.ProcessTender(doc.FinancialStatus.ToLower(), doc.TotalPrice, doc.OrderNumber, tenderLineItems);
            }
            else if (orderPaymentCollection != null && orderPaymentCollection.OrderPayments != null && orderPaymentCollection.OrderPayments.Any())
            {
                // Removed payments are skipped. Every remaining payment method adds a tender for
                // the full order total, so two methods give two tenders, each carrying the whole
                // total.
                orderPaymentCollection.OrderPayments
                    .Where(s => s.IsRemoved != true)
                    .Select(s => s.PaymentMethodName)
                    .ToList()
                    .ForEach(fe => ShopHelper.ProcessTender(fe.ToLower(), doc.TotalPrice, doc.OrderNumber, tenderLineItems));

            }
            else if (doc.Transactions != null && doc.Transactions.Where(s => s.Kind == "refund").Count() == 0)
            {
                // Only reached when no transaction is a refund. Manual-payment gateway
                // transactions are skipped, and each tender carries its own transaction amount,
                // not the order total.
                doc.Transactions
                    .Where(s => s.Kind != "refund" && s.Gateway != "Pagamento manual")
                    .ToList()
                    .ForEach(fe => ShopHelper.ProcessTender(fe.Gateway.ToLower(), fe.Amount, doc.OrderNumber, tenderLineItems));
            }
            else if (doc.PaymentTerms != null || doc.Refunds != null && doc.Refunds.Any() || doc.Transactions != null && doc.Transactions.Any())
            {
                // Gateway names are mapped through the TenderMapping extra data. When no mapping
                // is found or the value doesn't parse, tenderID is left at 0. Every gateway gets
                // the full order total.
                doc.PaymentGatewayNames.ToList().ForEach(fe =>
                {
                    short.TryParse(
                        SageController.GetExtraDataPlaceHolderValues(
                            eCommerce.Settings.ExtraData.FirstOrDefault(x => x.StoreType.Equals("TenderMapping", StringComparison.InvariantCultureIgnoreCase)),
                            "{tenderName}",
                            fe.ToLower()
                            ).FirstOrDefault(),
                            out tenderID);

                    tenderLineItems.Add(new TenderLineItem()
                    {
                        Amount = doc.TotalPrice.HasValue ? (double)doc.TotalPrice.Value : 0,
                        Tender = new Tender()
                        {
                            TenderID = tenderID
                        }
                    });
                });

                // Refunded lines with a non-zero subtotal are left out of the tax-rate pass. The
                // subtotal is compared as text, so both "0" and "0.00" count as not refunded.
                var refundedLineItemIds = new List<long>();
                doc.Refunds?.ForEach(fe =>
                {
                    fe.RefundLineItems.Where(s => s.Subtotal != "0" && s.Subtotal != "0.00").ForEach(fe2 =>
                    {
                        refundedLineItemIds.Add(Convert.ToInt64(fe2.LineItemId));
                    });
                });

                doc.LineItems.ToList().Where(w => w.Id != null && !refundedLineItemIds.Contains(Convert.ToInt64(w.Id))).ForEach(fe =>
                {
                    var taxRate = Math.Round(ShopHelper.GetTaxRatesByLineItem(fe), 2);
                    // A zero rate leaves the lines unchanged. So does a rate equal to the default
                    // tax rate when the current document type is None.
                    if (taxRate == 0 || eCommerce.SmartApp.StoreController.Document.DocumentType.HasValue && eCommerce.SmartApp.StoreController.Document.DocumentType == DocumentType.None && taxRate == eCommerce.Settings.Export.Document.DefaultTaxRate)
                    {
                        return;
                    }
                    else
                    {
                        // Only lines still at rate 0 take the computed rate, so a rate that is
                        // already set is kept.
                        itemTransactionGroup.ItemTransaction.ItemTransactionLines.Where(x => x.ItemID == Convert.ToInt64(fe.VariantId) && x.TaxRate == 0).ForEach(y =>
                        {
                            y.TaxRate = taxRate;
                        });
                    }
                });
            }
            else
            {
                eCommerce.Log("onlineOrderTowinrsOrder", "The document " + doc.OrderNumber + " does not have defined means of payment, please check the parameters");
            }

            // Prices are filled in only on lines whose prices with and without tax are both still
            // 0.
            doc.LineItems.ToList().Where(w => w.Id != null).ForEach(lineItem =>
            {
                var productVariant = ShopHelper.GetProductVariantById(lineItem.VariantId);
                // The plain variant price is used when discounts are not applied and the variant
                // has a compare-at price that differs from its price. It is also used when the
                // order subtotal is 0. When the variant is not found, the order line price is used.
                if ((!eCommerce.Settings.Import.Sage.ApplyDiscounts && productVariant != null && !productVariant.Compare_At_Price.Equals("0.00") && !productVariant.Compare_At_Price.Equals(productVariant.Price))
                    || productVariant == null || doc.SubtotalPrice == 0)
                {
                    itemTransactionGroup.ItemTransaction.ItemTransactionLines
                    .Where(x => x.ItemID == Convert.ToInt64(lineItem.VariantId) && x.UnitPriceWithTax == 0 && x.UnitPriceWithoutTax == 0)
                    .ForEach(y => 
                    {
                        y.UnitPriceWithTax = Math.Round(Convert.ToDouble(productVariant != null ? (object)productVariant.Price : lineItem.Price), 2);
                        y.UnitPriceWithoutTax = Math.Round(Convert.ToDouble(productVariant != null ? (object)productVariant.Price : lineItem.Price), 2);
                    });
                }
                else
                {
                    itemTransactionGroup.ItemTransaction.ItemTransactionLines
                        .Where(x => x.ItemID == Convert.ToInt64(lineItem.VariantId) && x.UnitPriceWithTax == 0 && x.UnitPriceWithoutTax == 0)
                        .ForEach(y => 
                        {
                            // Shipping-targeted discounts count toward the line discount only when
                            // discounts are applied and the subtotal is positive. Otherwise only
                            // line-targeted discounts count.
                            var listTargetSelections = eCommerce.Settings.Import.Sage.ApplyDiscounts && doc.SubtotalPrice > 0 ?
                                new List<string>()
                                {
                                    "LINE",
                                    "SHIPPING"
                                } :
                                new List<string>()
                                {
                                    "LINE"
                                };

                            // DiscountApplicationIndex indexes into the order's
                            // DiscountApplications. ElementAt throws if the index is past the end.
                            y.DiscountAmountWithTax =
                                lineItem.DiscountAllocations
                                .Where(w => listTargetSelections.Contains(doc.DiscountApplications.ElementAt(Convert.ToInt32(w.DiscountApplicationIndex)).TargetSelection))
                                .Sum(w => Convert.ToDouble(w.Amount.Replace(".", ",")));
                            // This comes down to the compare-at price. Example: price 8.00 and
                            // compare-at 10.00 give 8 + (10 - 8) = 10.00 with tax, while the price
                            // without tax stays 8.00.
                            y.UnitPriceWithTax = Math.Round(Convert.ToDouble(productVariant.Compare_At_Price) > 0 ? Convert.ToDouble(productVariant.Price) + (Convert.ToDouble(productVariant.Compare_At_Price) - Convert.ToDouble(productVariant.Price)) : Convert.ToDouble(productVariant.Price), 2);
                            y.UnitPriceWithoutTax = Math.Round(Convert.ToDouble(productVariant.Price), 2);
                        });
                }
            });

            var profitCenterRelation = eCommerce.Settings.ExtraData.FirstOrDefault(e => e.StoreType.Equals("ProfitCenterRelation", StringComparison.InvariantCultureIgnoreCase));
            if (profitCenterRelation != null)
            {
                itemTransactionGroup.ItemTransaction.ProfitCenterID1 = ShopPrintHelper.GetProfitCenterID(UtilityHelper.JSONStringToObject<ProfitCenterRelation>(profitCenterRelation.TypeAttributes));
            }

            // TenderLineItems is null, not an empty list, when no tender was built.
            return new SalesDocument() { ItemTransactionGroups = new List<ItemTransactionGroup>() { itemTransactionGroup }, TenderLineItems = tenderLineItems.Any() ? tenderLineItems : null };
        }

        /// <summary>
        /// Removes store items or variants for rows listed as deletable, depending on stock.
        /// Whatever Value was set last is logged once at the end.
        /// </summary>
        private void RemoveItemsInStoreWhenNotExistInSage(UX_SD_SyncLogsModel uX_SD_SyncLogs) 
        {
            var itemsToDelete = ShopHelper.ListItemIDsToDelete();
            if (itemsToDelete != null && itemsToDelete.Any()) 
            {
                if ((bool)eCommerce.Settings.Import.Sage.UseSmartVariants)
                {
                    // Rows are grouped by ItemID, and each group is handled through its first row
                    // only.
                    var groupedItems = itemsToDelete.AsEnumerable().GroupBy(row => row.Field<string>("ItemID"));
                    foreach (var group in groupedItems)
                    {
                        var firstItem = group.FirstOrDefault();
                        if (firstItem == null)
                            continue;

                        var idShop = firstItem.Field<string>("idShop");
                        var productID = firstItem.Field<long>("productID");
                        var itemID = group.Key;

                        // A group is handled only when the stock check on its ItemID returns true.
                        if (new SageController().VerifyItemStock(itemID))
                        {
                            // A single row removes the whole item when the stock check on the
                            // loaded item fails. Several rows remove only the first row's variant,
                            // and only if that variant is found in the store.
                            if (group.Count() == 1)
                            {
                                var item = SageController.GetItemById(itemID);
                                if(item != null) 
                                {
                                    if (!new SageController().VerifyItemStock(item))
                                    {
                                        uX_SD_SyncLogs.Value = "A eliminar o artigo " + item.ItemID + " da loja online";
                                        ShopHelper.AddSyncLog(uX_SD_SyncLogs);
                                        eCommerce.Store.DeleteItem(item, String.Empty);
                                        // continue skips the failure message. The final AddSyncLog
                                        // still writes whatever Value holds at that point.
                                        continue;
                                    }
                                    uX_SD_SyncLogs.Value = $"Não foi possivel remover o artigo da loja online. UseSmartVariants: {eCommerce.Settings.Import.Sage.UseSmartVariants}. ItemID: {item.ItemID}.";
                                }
                            }
                            else
                            {
                                var variant = ShopHelper.GetProductVariantById(Convert.ToInt64(idShop));
                                if (variant == null)
                                    continue;
                                else
                                {
                                    uX_SD_SyncLogs.Value = "A eliminar a variação " + idShop + " do artigo " + itemID + " da loja online";
                                    ShopHelper.AddSyncLog(uX_SD_SyncLogs);
                                    WinRSToShopifyController.DeleteProductVariation("gid://shopify/ProductVariant/" + idShop, "gid://shopify/Product/" + productID);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Without smart variants, only the first returned row is considered.
                    var item = SageController.GetItemById(itemsToDelete.FirstOrDefault().Field<string>("ItemID"));
                    if (item != null)
                    {
                        if (!new SageController().VerifyItemStock(item))
                        {
                            uX_SD_SyncLogs.Value = "A eliminar o artigo " + item.ItemID + " da loja online";
                            ShopHelper.AddSyncLog(uX_SD_SyncLogs);
                            eCommerce.Store.DeleteItem(item, String.Empty);
                        }
                        else
                        {
                            uX_SD_SyncLogs.Value = $"Não foi possivel remover o artigo da loja online. UseSmartVariants: {eCommerce.Settings.Import.Sage.UseSmartVariants}. ItemID: {item.ItemID}.";
                        }
                    }
                }
            }
            // Logs the last Value set, which may come from an earlier item or an earlier call.
            ShopHelper.AddSyncLog(uX_SD_SyncLogs);
        }

        /// <summary>
        /// Pushes stock changes into the variant and item extra-data rows, once for each export
        /// stock setting that does not update scheduled items. It then runs the deletion check on
        /// every variation it touched.
        /// </summary>
        private void UpdateStocksV2(List<string> ids = null, bool forceUpdateStock = false, List<string> itemIDs = null, UX_SD_SyncLogsModel uX_SD_SyncLogs = null, UX_SD_SyncLogsModel uX_SD_SyncLogs_Variation = null)
        {
            var itemsToVerifyAfterStockChange = new List<ItemsToVerifyAfterStockChange>();
            var excludeItemsToBeCanceled = eCommerce.Settings.StockSettings.ExportStockSettings.Where(s => s.UpdateScheduledItems == false).ToList();
            excludeItemsToBeCanceled
                .ForEach(feWarehouse =>
                {
                    var warehouseIDs = new List<int>();
                    // The warehouse list is built from every warehouse relation and rebuilt for
                    // each setting. An empty list produces "in ()" in the query.
                    eCommerce.Settings.Export.Item.WarehouseRelation.ForEach(fe => warehouseIDs.AddRange(fe.WarehouseIDs));

                    // Single quotes are doubled so that ids can sit inside SQL string literals.
                    var idsFilter = ids?.Count > 0 ? " and extraData.Value in (" + string.Join(",", ids.Select(s => "'" + s.Replace("'", "''") + "'")) + ")" : string.Empty;
                    // This term sits inside the date condition, so it only lifts the date check.
                    var forceUpdateStockFilter = forceUpdateStock ? " or 1 = 1" : string.Empty;
                    var itemIDsFilter = itemIDs?.Count > 0 ? " and itemStock.ItemKeyId in (" + string.Join(",", itemIDs.Select(s => "'" + s.Replace("'", "''") + "'")) + ")" : string.Empty;

                    var sqlStatement = $@"
            select
                distinct itemStock.ItemKeyId ItemID, extraData.Value idShop
            from ux_Sd_extradata extraData
            inner join ItemStock itemStock on itemStock.ItemKeyId = extraData.EntityID
            where
                extraData.Entity='Item' and extraData.Key1 = 'SHOP' and extraData.Key2 = '{eCommerce.Settings.StoreID}'
                and itemStock.WarehouseId in  ({string.Join(",", warehouseIDs)})
                and (itemStock.LastEntrance > extraData.DtAltStock or itemStock.LastExit > extraData.DtAltStock{forceUpdateStockFilter})
                {idsFilter}
                {itemIDsFilter}
        ";
                    if (!string.IsNullOrEmpty(sqlStatement))
                    {
                        if (eCommerce.Settings.Debug)
                        {
                            uX_SD_SyncLogs.Value = $"UpdateStocksV2 executing query: {sqlStatement} ";
                            ShopHelper.AddSyncLog(uX_SD_SyncLogs);
                        }

                        using (var dtItems = SQLUtility.GetDataTable(sqlStatement))
                        {
                            dtItems.Rows.Cast<DataRow>()
                            .ToList()
                            .ForEach(fe =>
                            {
                                try
                                {
                                    var itemId = fe["itemID"].ToString();
                                    var idShop = fe["idShop"].ToString();

                                    var dbItem = eCommerce.SmartApp.SageControllers.Item.Get(itemId);
                                    Item item = dbItem?.Status == HttpStatusCode.OK ? dbItem.Data : null;

                                    if (item == null)
                                    {
                                        uX_SD_SyncLogs.Value = $"UpdateStocks error Item not found {itemId}.";
                                        ShopHelper.AddSyncLog(uX_SD_SyncLogs);
                                        return;
                                    }

                                    // Keys follow the ItemID-ColorID-SizeID form so that they can
                                    // match variation EntityIDs.
                                    var stockList = item.Stock.Select(s => new g<string, double, double>($"{s.ItemID}-{s.ColorID}-{s.SizeID}", s.WarehouseID, s.PhysicalQty)).ToList();

                                    var escapedItemId = itemId.Replace("'", "''");
                                    // Variations are matched by EntityID prefix, the item ID
                                    // followed by '-'.
                                    using (var dtVariants = SQLUtility.GetDataTable($@"
            select
            EntityID, Value idShop, Reserves
            from ux_Sd_extradata extraData
            where
                extraData.Entity='Variation' and extraData.Key1 = 'SHOP' and extraData.Key2 = '{eCommerce.Settings.StoreID}' and extraData.EntityID like '{escapedItemId}-%'
        "))
                                    {
                                        dtVariants.Rows.Cast<DataRow>().ToList().ForEach(dr =>
                                        {
                                            var entityID = dr["EntityID"].ToString();
                                            var variantIdShop = dr["idShop"].ToString();

                                            var vReserves = 0;
                                            // A null or unparsable Reserves value is read as 0.
                                            if (!DBNull.Value.Equals(dr["Reserves"]))
                                            {
                                                Int32.TryParse(dr["Reserves"].ToString(), out vReserves);
                                            }

                                            //Obtem todos os estoques relativos a este artigo/variação
                                            var itemStocksByEntityID = stockList.Where(s => entityID.Equals(s.FirstElement, StringComparison.InvariantCultureIgnoreCase)).ToList();
                                            double value = 0;

                                            //Se houver manter somente a soma dos estoques das tenants (configuradas no settings ExportStockSettings)
                                            if (itemStocksByEntityID.Any())
                                            {
                                                itemStocksByEntityID.RemoveAll(s => !feWarehouse.WarehouseIDs.Contains(Convert.ToInt32(s.SecondElement)));
                                                value = itemStocksByEntityID.Sum(s => s.ThirdElement);
                                            }

                                            // Negative stock is stored and sent as 0.
                                            var CurrentValue = value < 0 ? 0 : value;

                                            // Each item and variation pair is recorded only once
                                            // for the deletion check at the end.
                                            if (itemsToVerifyAfterStockChange.Any(x => x.ItemID == itemId))
                                            {
                                                if (!itemsToVerifyAfterStockChange.Any(x => x.ItemID == itemId && x.ShopifyID == entityID))
                                                {
                                                    itemsToVerifyAfterStockChange.Add(new ItemsToVerifyAfterStockChange() { ItemID = itemId, ShopifyID = entityID });
                                                }
                                            }
                                            else
                                            {
                                                itemsToVerifyAfterStockChange.Add(new ItemsToVerifyAfterStockChange() { ItemID = itemId, ShopifyID = entityID });
                                            }

                                            var vezeroDict = new Dictionary<DateTime, int>();
                                            // Only at zero stock are the warehouse stock rows
                                            // counted per date for the configured warehouses. A
                                            // date that fails to parse is counted under
                                            // DateTime.MinValue.
                                            if (CurrentValue == 0)
                                            {
                                                var mapping = eCommerce.SmartApp.WareHouseControllers.WarehouseStock.GetWarehouseStockEntityMapping();
                                                WareHouseDbContainer.WarehouseStock.ColumnMapping = eCommerce.SmartApp.WareHouseControllers.WarehouseStock.GetWarehouseStockColumnMapping();
                                                using (var dt = eCommerce.SmartApp.WareHouseContext.GetDataTableQuery($@"
                                                    select
                                                    `Date`
                                                    from {mapping.Name}
                                                    where
                                                        {WareHouseDbContainer.WarehouseStock.ColumnMapping.ItemID} ='{escapedItemId}' and {eCommerce.SmartApp.WareHouseControllers.WarehouseStock.WarehouseStockMapping.WarehouseID} in ({string.Join(",", feWarehouse.WarehouseIDs)})
                                                "))
                                                {
                                                    foreach (DataRow drRow in dt.Rows)
                                                    {
                                                        DateTime.TryParse(drRow["Date"].ToString(), out var dateTime);
                                                        if (vezeroDict.TryGetValue(dateTime, out var count))
                                                            vezeroDict[dateTime] = Interlocked.Increment(ref count);
                                                        else
                                                            vezeroDict[dateTime] = 1;
                                                    }
                                                }
                                            }
                                            // DtAltStock is set to now, so the variant is not
                                            // picked up again until a newer entrance or exit comes
                                            // in.
                                            ShopHelper.UpdateUXSDExtraDataRecord(new UX_SD_ExtraDataModel()
                                            {
                                                Entity = "Variation",
                                                EntityID = entityID,
                                                Key1 = "SHOP",
                                                Key2 = eCommerce.Settings.StoreID.ToString(),
                                                Value = variantIdShop,
                                                CurrentValue = value < 0 ? 0 : value,
                                                Reserves = vReserves,
                                                DtAltStock = DateTime.Now,
                                                DictVarRowsVeZeroPerDay = JsonConvert.SerializeObject(vezeroDict)
                                            });

                                            if (eCommerce.Settings.Debug)
                                            {
                                                // Reserves are pushed to the store row only in debug
                                                // mode with smart variants on.
                                                if ((bool)eCommerce.Settings.Import.Sage.UseSmartVariants)
                                                {
                                                    StocksCheckReservesColumnVariation(new List<ItemsToCative>()
                                                        {
                                                            new ItemsToCative()
                                                            {
                                                                ItemID = Convert.ToInt64(variantIdShop),
                                                                Quantity = vReserves
                                                            }
                                                        }, uX_SD_SyncLogs_Variation);
                                                }
                                            }
                                        });
                                    };

                                    // The item's DtAltStock is stamped after its variations, so
                                    // the next run's LastEntrance and LastExit comparison skips
                                    // this item until its stock moves again.
                                    ShopHelper.UpdateUXSDExtraDataRecord(new UX_SD_ExtraDataModel()
                                    {
                                        Entity = "Item",
                                        EntityID = itemId,
                                        Key1 = "SHOP",
                                        Key2 = eCommerce.Settings.StoreID.ToString(),
                                        Value = idShop,
                                        DtAltStock = DateTime.Now
                                    }, false, false, true, true, false);

                                }
                                catch (Exception ex)
                                {
                                    uX_SD_SyncLogs.Value = $"UpdateStocks error. Message: {ex.Message}. InnerException: {ex.InnerException?.Message}";
                                    ShopHelper.AddSyncLog(uX_SD_SyncLogs);
                                }
                            });
                        }
                    }
                    else
                    {
                        uX_SD_SyncLogs.Value = $"UpdateStocks error WarehouseRelation empty. Check settings. Cannot update stock.";
                        ShopHelper.AddSyncLog(uX_SD_SyncLogs);
                    }
                });

            // Runs after every setting has been processed. An item appears once per variation, so
            // the same item can be checked and logged several times.
            itemsToVerifyAfterStockChange.ForEach(itemToDelete =>
            {
                var item = SageController.GetItemById(itemToDelete.ItemID);
                if (item != null && !new SageController().VerifyItemStock(item))
                {
                    uX_SD_SyncLogs.Value = "A eliminar o artigo " + item.ItemID + " da loja online";
                    ShopHelper.AddSyncLog(uX_SD_SyncLogs);
                    eCommerce.Store.DeleteItem(item, String.Empty);
                }
                else
                {
                    // item may be null here, so the log falls back to the recorded ItemID.
                    uX_SD_SyncLogs.Value = $"Não foi possivel remover o artigo da loja online. UseSmartVariants: {eCommerce.Settings.Import.Sage.UseSmartVariants}. ItemID: {item?.ItemID ?? itemToDelete.ItemID}.";
                }
                ShopHelper.AddSyncLog(uX_SD_SyncLogs);
            });
        }
#endif
    }
}
