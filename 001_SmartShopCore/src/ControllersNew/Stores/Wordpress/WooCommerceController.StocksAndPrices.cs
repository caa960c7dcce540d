using MySql.Data.MySqlClient;
using VelvaTo.Core.Models;
using SmartShop.Core.HelpersNew;
using SmartShop.Core.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using WooCommerceNET.WooCommerce.v3;
using XDPeople.Data;

namespace SmartShop.Core.ControllersNew.Stores.Wordpress
{
    public partial class WooCommerceController : IStore<IDocumentFilter>
    {
        #region Base
        /// <summary>
        /// Nothing to load: the connector reads what it needs from the shop on each call.
        /// </summary>
        public void LoadData()
        {
        }
        #endregion

        #region Item
        /// <summary>
        /// Item1 tells whether the check ran without an error. Item2 tells whether the linked
        /// product exists in the shop. No link gives (true, false), so the item is created. A
        /// product the shop no longer has (404) has its link removed, with its variation and image
        /// links, and also gives (true, false). Any other error gives (false, false).
        /// </summary>
        public Tuple<bool, bool> ExistItem(Item obj, string idShop)
        {
            var item = obj;
            string idStore = idShop;
            try
            {
                if (string.IsNullOrEmpty(idStore))
                {
                    idStore = SyncController.UXSDExtraData.FirstOrDefault(x => x.Key1 == "SHOP" && x.Key2 == eCommerce.Settings.StoreID.ToString() && x.Entity == "Item" && x.EntityID == item.ItemID.ToString())?.Value;

                    if (idStore == null)
                    {
                        return new Tuple<bool, bool>(true, false);
                    }
                }

                var result = wc.Product.Get(Convert.ToInt32(idStore));
                result.Wait();

                return new Tuple<bool, bool>(true, result.Result?.id > 0);
            }
            catch (Exception ex) when (ex.InnerException != null && IsNotFoundError(ex.InnerException.Message))
            {
                ShopHelper.UpdateUXSDExtraDataRecord(new UX_SD_ExtraDataModel() { Entity = "Item", EntityID = item.ItemID.ToString(), Value = idStore }, true, true, true, false, true);
                return new Tuple<bool, bool>(true, false);
            }
            catch (Exception ex)
            {
                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = "Item",
                    EntityID = item.ItemID.ToString(),
                    Value = $"ExistItem . Message: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}"
                });

                return new Tuple<bool, bool>(false, false);
            }
        }

        /// <summary>
        /// True when a failed call's message (the shop's JSON answer) has status 404 in its data.
        /// </summary>
        private static bool IsNotFoundError(string message)
        {
            try
            {
                return Newtonsoft.Json.Linq.JObject.Parse(message).SelectToken("data.status")?.ToString() == "404";
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion

        #region Stock & Prices
        /// <summary>
        /// Sets the stock fields of the product (shopItem, a Product) the way the variations get
        /// theirs: with stock sync on, manage_stock follows the item and the quantity is the item's
        /// stock in the export warehouses, so 2 and 3 give 5 and "instock". Nothing is sent here;
        /// the caller posts the product. post is not used.
        /// </summary>
        public bool PostItemStock(Item item, dynamic shopItem, bool post)
        {
            try
            {
                Product product = shopItem;

                if (eCommerce.Settings.Sync.SyncStocks || eCommerce.Settings.Sync.SyncStocksV2)
                {
                    product.manage_stock = item.StockManagement;
                    product.stock_quantity = ExportStock(item);
                    product.stock_status = product.stock_quantity > 0 ? "instock" : "outofstock";
                }

                return true;
            }
            catch (Exception ex)
            {
                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel() { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = "Item", EntityID = item.ItemID.ToString(), Value = $"PostItemStock error. Message: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}" });
                return false;
            }
        }

        /// <summary>
        /// Sets the prices of the product (shopItem, a Product) the way the variations get theirs:
        /// with price sync on, the regular price is the price with or without tax as set in the
        /// export settings, the sale price equals it, and a zero sale price is left out. Nothing is
        /// sent here; the caller posts the product.
        /// </summary>
        public bool PostItemPrice(Item item, dynamic shopItem)
        {
            try
            {
                Product product = shopItem;

                if (eCommerce.Settings.Sync.SyncPrices || eCommerce.Settings.Sync.SyncPricesV2)
                {
                    product.regular_price = (decimal)(eCommerce.Settings.Export.Item.TaxIncludedPrice ? item.TaxIncludedPrice : item.UnitPrice);
                    product.sale_price = product.regular_price;

                    if (product.sale_price == 0)
                        product.sale_price = null;
                }

                return true;
            }
            catch (Exception ex)
            {
                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel() { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = "Item", EntityID = item.ItemID.ToString(), Value = $"PostItemPrice error. Message: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}" });
                return false;
            }
        }

        /// <summary>
        /// The older entry point: the same update as UpdateStocksV2.
        /// </summary>
        public bool UpdateStocks()
        {
            return UpdateStocksV2();
        }

        /// <summary>
        /// Sends the stock of every linked item whose stock moved in an export warehouse after its
        /// stock was last sent (every linked item when forced or with SyncStocksFull): the product
        /// and each linked variation get manage_stock, the quantity less the reserves recorded for
        /// them by UpdateDocumentsLocalQuantity, and the stock status. ids (shop ids) and itemIDs
        /// narrow the items when given. Failures are logged per item; the result is always true.
        /// </summary>
        public bool UpdateStocksV2(bool forceUpdateStock = false, List<string> ids = null, List<string> itemIDs = null)
        {
            var log = new UX_SD_SyncLogsModel { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = string.Empty, EntityID = string.Empty };
            var logItem = new UX_SD_SyncLogsModel { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = "Item" };

            try
            {
                log.Value = "UpdateStocksV2 start";
                ShopHelper.AddSyncLog(log);

                var updateAll = forceUpdateStock || eCommerce.Settings.Sync.SyncStocksFull;

                using (DataTable dt = Db.CurrentDatabase.GetDataTable(@"
                    select distinct
                        extraData.EntityID ItemID, extraData.Value idShop
                    from UX_SD_ExtraData extraData
                    left join ItemStock itemStock on itemStock.ItemKeyId = extraData.EntityID
                    where
                        extraData.Entity = 'Item' and extraData.Key1 = @key1 and extraData.Key2 = @key2
                        and (@updateAll = 1 or (FIND_IN_SET(itemStock.WarehouseId, @warehouseIDs) > 0
                            and (itemStock.LastEntrance > extraData.DtAltStock or itemStock.LastExit > extraData.DtAltStock)))",
                    new IDbDataParameter[]
                    {
                        new MySqlParameter("@key1", "SHOP"),
                        new MySqlParameter("@key2", eCommerce.Settings.StoreID.ToString()),
                        new MySqlParameter("@updateAll", updateAll ? 1 : 0),
                        new MySqlParameter("@warehouseIDs", string.Join(",", eCommerce.Settings.Export.Item.WarehouseIDs))
                    }))
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        var itemID = row["ItemID"].ToString();
                        var idShop = row["idShop"].ToString();

                        if ((ids != null && !ids.Contains(idShop)) || (itemIDs != null && !itemIDs.Contains(itemID)))
                            continue;

                        logItem.EntityID = itemID;
                        try
                        {
                            var item = SageController.GetItemById(itemID);
                            if (item == null)
                            {
                                logItem.Value = $"UpdateItemStock item {itemID} not found.";
                                ShopHelper.AddSyncLog(logItem);
                                continue;
                            }

                            var product = new Product() { manage_stock = item.StockManagement, stock_quantity = ExportStock(item) - Reserves("Item", itemID) };
                            product.stock_status = product.stock_quantity > 0 ? "instock" : "outofstock";
                            wc.Product.Update(Convert.ToInt32(idShop), product).Wait();

                            foreach (var variation in LinkedVariations(itemID))
                            {
                                var stock = new Variation() { manage_stock = item.StockManagement, stock_quantity = ExportStock(item, variation.Item2, variation.Item3) - variation.Item1.Reserves };
                                stock.stock_status = stock.stock_quantity > 0 ? "instock" : "outofstock";
                                wc.Product.Variations.Update(Convert.ToInt32(variation.Item1.Value), stock, Convert.ToInt32(idShop)).Wait();
                            }

                            ShopHelper.UpdateUXSDExtraDataRecord(new UX_SD_ExtraDataModel() { Entity = "Item", EntityID = itemID, Value = idShop, DtAltStock = DateTime.Now });

                            logItem.Value = "UpdateItemStock result: True.";
                        }
                        catch (Exception ex)
                        {
                            logItem.Value = $"UpdateItemStock error. Message: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}";
                        }
                        ShopHelper.AddSyncLog(logItem);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Value = $"UpdateStocksV2 error. Message: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}";
                ShopHelper.AddSyncLog(log);
            }
            finally
            {
                log.Value = "UpdateStocksV2 end";
                ShopHelper.AddSyncLog(log);
            }

            return true;
        }

        /// <summary>
        /// The older entry point: the same update as UpdatePricesV2.
        /// </summary>
        public bool UpdatePrices()
        {
            return UpdatePricesV2();
        }

        /// <summary>
        /// Sends the price of every linked item changed after its prices were last sent, to the
        /// product and to each linked variation, through UpdateItemPrice. The price is the one with
        /// or without tax as set in the export settings. Failures are logged per item; the result
        /// is always true.
        /// </summary>
        public bool UpdatePricesV2()
        {
            var log = new UX_SD_SyncLogsModel { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = string.Empty, EntityID = string.Empty };
            var logItem = new UX_SD_SyncLogsModel { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = "Item" };

            try
            {
                log.Value = "UpdatePricesV2 start";
                ShopHelper.AddSyncLog(log);

                using (DataTable dt = Db.CurrentDatabase.GetDataTable(@"
                    select
                        extraData.EntityID ItemID, extraData.Value idShop
                    from UX_SD_ExtraData extraData
                    inner join items on items.KeyId = extraData.EntityID
                    where
                        extraData.Entity = 'Item' and extraData.Key1 = @key1 and extraData.Key2 = @key2
                        and items.SyncStamp > extraData.DtAltItemSellingPrices",
                    new IDbDataParameter[]
                    {
                        new MySqlParameter("@key1", "SHOP"),
                        new MySqlParameter("@key2", eCommerce.Settings.StoreID.ToString())
                    }))
                {
                    foreach (DataRow row in dt.Rows)
                    {
                        var itemID = row["ItemID"].ToString();
                        var idShop = row["idShop"].ToString();

                        logItem.EntityID = itemID;
                        var item = SageController.GetItemById(itemID);
                        if (item == null)
                        {
                            logItem.Value = $"UpdateItemPrice item {itemID} not found.";
                            ShopHelper.AddSyncLog(logItem);
                            continue;
                        }

                        var price = eCommerce.Settings.Export.Item.TaxIncludedPrice ? item.TaxIncludedPrice : item.UnitPrice;
                        var result = UpdateItemPrice(itemID, idShop, price, 0);

                        foreach (var variation in LinkedVariations(itemID))
                        {
                            result &= UpdateItemPrice(variation.Item1.EntityID, variation.Item1.Value, price, 0, idShop);
                        }

                        // A failed update keeps the old date, so the item is sent again next time.
                        if (result)
                            ShopHelper.UpdateUXSDExtraDataRecord(new UX_SD_ExtraDataModel() { Entity = "Item", EntityID = itemID, Value = idShop, DtAltItemSellingPrices = DateTime.Now });

                        logItem.Value = $"UpdateItemPrice result: {result}.";
                        ShopHelper.AddSyncLog(logItem);
                    }
                }
            }
            catch (Exception ex)
            {
                log.Value = $"UpdatePricesV2 error. Message: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}";
                ShopHelper.AddSyncLog(log);
            }
            finally
            {
                log.Value = "UpdatePricesV2 end";
                ShopHelper.AddSyncLog(log);
            }

            return true;
        }

        /// <summary>
        /// Sends one price to a product (idShop), or to a variation (idShop) of the product
        /// idShopParent. A compareAtPrice above the price becomes the regular price and the price
        /// the sale price; otherwise both are the price, and a zero sale price is left out.
        /// entityId names the item or variation in the log. False when the shop refuses it.
        /// </summary>
        public bool UpdateItemPrice(string entityId, string idShop, double price, double compareAtPrice, string idShopParent = "")
        {
            try
            {
                decimal? regularPrice = (decimal)(compareAtPrice > price ? compareAtPrice : price);
                decimal? salePrice = (decimal)price;

                if (salePrice == 0)
                    salePrice = null;

                if (string.IsNullOrEmpty(idShopParent))
                    wc.Product.Update(Convert.ToInt32(idShop), new Product() { regular_price = regularPrice, sale_price = salePrice }).Wait();
                else
                    wc.Product.Variations.Update(Convert.ToInt32(idShop), new Variation() { regular_price = regularPrice, sale_price = salePrice }, Convert.ToInt32(idShopParent)).Wait();

                return true;
            }
            catch (Exception ex)
            {
                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = string.IsNullOrEmpty(idShopParent) ? "Item" : "Variation",
                    EntityID = entityId,
                    Value = $"UpdateItemPrice error. Message: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}"
                });
                return false;
            }
        }

        /// <summary>
        /// The item's stock in the export warehouses, physical or available as set; with a colour
        /// and size, only the stock rows of that colour and size.
        /// </summary>
        private static int ExportStock(Item item, int? colorID = null, int? sizeID = null)
        {
            var stock = item.Stock.Where(x => x.ItemID == item.ItemID && (colorID == null || x.ColorID == colorID) && (sizeID == null || x.SizeID == sizeID))
                                  .Where(xx => eCommerce.Settings.Export.Item.WarehouseIDs.Contains(xx.WarehouseID));

            return (int)(eCommerce.Settings.Export.Item.UsePhysicalStock ? stock.Sum(x => x.PhysicalQty) : stock.Sum(x => x.AvailableQty));
        }

        private static int Reserves(string entity, string entityID)
        {
            return SyncController.UXSDExtraData.FirstOrDefault(x => x.Key1 == "SHOP" && x.Key2 == eCommerce.Settings.StoreID.ToString() && x.Entity == entity && x.EntityID == entityID)?.Reserves ?? 0;
        }

        /// <summary>
        /// The variation links of an item with their colour and size, read from their keys
        /// "item-colour-size": for item "A1", "A1-2-5" gives colour 2 and size 5, while "A1-2-5-1"
        /// (a variation of item "A1-2") is not one of them.
        /// </summary>
        private static List<Tuple<UX_SD_ExtraDataModel, int, int>> LinkedVariations(string itemID)
        {
            var variations = new List<Tuple<UX_SD_ExtraDataModel, int, int>>();

            foreach (var link in SyncController.UXSDExtraData.Where(x => x.Key1 == "SHOP" && x.Key2 == eCommerce.Settings.StoreID.ToString() && x.Entity == "Variation" && x.EntityID.StartsWith(itemID + "-")))
            {
                var colorAndSize = link.EntityID.Substring(itemID.Length + 1).Split('-');

                if (colorAndSize.Length == 2 && int.TryParse(colorAndSize[0], out int colorID) && int.TryParse(colorAndSize[1], out int sizeID))
                    variations.Add(new Tuple<UX_SD_ExtraDataModel, int, int>(link, colorID, sizeID));
            }

            return variations;
        }
        #endregion

        #region Documents
        /// <summary>
        /// Reads the orders as GetDocuments does (the import statuses, created after the last
        /// documents sync) and maps each one, oldest first, with DocumentsParsingWooCommerceOldApi,
        /// which leaves out the orders it cannot map. orderIds, when given, narrows the orders to
        /// those ids. A failed read gives an empty list.
        /// </summary>
        public List<ItemTransactionGroup> GetDocumentsV2(List<string> orderIds)
        {
            var listItemTransactionGroup = new List<ItemTransactionGroup>();

            var docs = GetDocuments(LoadSaleFilter(eCommerce.Settings.Import.Store.DocumentToImport)) as List<Order>;
            if (docs != null)
            {
                foreach (var doc in docs.Where(w => orderIds == null || orderIds.Contains(w.id.ToString())).OrderBy(o => o.date_created))
                {
                    DocumentsParsingWooCommerceOldApi(doc, listItemTransactionGroup);
                }
            }

            return listItemTransactionGroup;
        }

        /// <summary>
        /// The older document import (SyncDocuments): orders are imported through GetDocumentsV2
        /// (SyncDocumentsV2), so nothing is done here.
        /// </summary>
        public bool PostDocuments()
        {
            return true;
        }

        /// <summary>
        /// Tags an order by moving it to the status set for the outcome: "OnSage" gives
        /// ImportedSuccess, any other tag ImportedError. The order then leaves the import statuses
        /// and is not read again. Nothing is written when tagging is disabled or no status is set
        /// for the outcome. A failure is logged.
        /// </summary>
        public void TagDocument(string id, string tag, dynamic externalObject = null, bool disableTagging = false)
        {
            if (disableTagging)
                return;

            var status = string.Equals(tag, "OnSage", StringComparison.InvariantCultureIgnoreCase) ? eCommerce.Settings.Import.Store.ImportedSuccess : eCommerce.Settings.Import.Store.ImportedError;
            if (string.IsNullOrEmpty(status))
                return;

            try
            {
                wc.Order.Update(Convert.ToInt32(id), new Order() { status = status }).Wait();
            }
            catch (Exception ex)
            {
                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = "Document",
                    EntityID = id,
                    Value = $"TagDocument {tag} error. Message: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}"
                });
            }
        }
        #endregion
    }
}
