/*
 * Reads catalogue data from the ERP database for synchronisation with the shop, and decides which
 * items may be exported. The data covers items, families, stock, colours, sizes, item groups and
 * extra fields. Every query goes through the shared eCommerce.SmartApp.DTO object, and the filters
 * come from eCommerce.Settings: sync times, export rules and the ExtraData definitions.
 * Incremental reads compare each row's DtAlt/HrAlt change stamp with a stored sync time, either in
 * SQL (GetItems) or in memory after loading the rows. VerifyItemRules runs fixed checks and then
 * the configured "Filter" extra-data entries, which go through GetExtraDataItemValues to the
 * private per-type readers; GetExtraDataValues is the catalogue-wide form of the same dispatch.
 * Rejections and errors become sync log rows keyed by "SHOP" and the current
 * SyncController.SyncGUID.
 */
using ADODB;
using MoreLinq;
using Newtonsoft.Json;
using VelvaTo.Core.Extensions;
using VelvaTo.Core.Helpers;
using VelvaTo.Sage50c.Areas;
using VelvaTo.Sage50c.EF;
using VelvaTo.Sage50c.Gadgets;
using VelvaTo.Sage50c.Interfaces;
using VelvaTo.Sage50c.Utilities;
using SmartShop.Core.Helpers;
using SmartShop.Core.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SmartShop.Core.Controllers
{
    /// <summary>
    /// Holds no fields, so instances are created freely, and its own methods call new
    /// SageController() inline; all shared state lives in eCommerce.Settings and
    /// eCommerce.SmartApp.
    /// </summary>
    public class SageController
    {
        #region GET UXSDExtraData
        /// <summary>
        /// Returns every UX_SD_ExtraData row whose Key1 is 'SHOP', the same key the sync log rows
        /// here use; no change-time filter is applied.
        /// </summary>
        public List<UX_SD_ExtraData> GetUXSDExtraData()
        {
            var SQL = "SELECT * FROM UX_SD_ExtraData WHERE Key1 = 'SHOP'";
            var extraData = eCommerce.SmartApp.DTO.Query<UX_SD_ExtraData>(SQL).ToList();

            return extraData;
        }
        #endregion

        #region GET Family
        public List<Family> GetFamilies()
        {
            var SQL = "SELECT * FROM Family ORDER BY FamilyID";
            // Loads the whole Family table and filters in memory: a family is kept only when the
            // time DateTimeUtility builds from its DtAlt and HrAlt is strictly later than
            // FamiliesSyncTime, so a row changed exactly at the sync time is skipped. The FamilyID
            // order from SQL is preserved.
            var families = eCommerce.SmartApp.DTO.Query<Family>(SQL).Where(x => new DateTimeUtility(eCommerce.SmartApp).GetDateTime(x.DtAlt, x.HrAlt) > eCommerce.Settings.Sync.FamiliesSyncTime).ToList();

            return families;
        }
        #endregion


        #region GET Item By ID
        /// <summary>
        /// Returns null when no item has that ID; GetItemOrThrow throws in that case instead.
        /// </summary>
        public Item GetItemById(string ItemId)
        {
            var query = "SELECT TOP 1 * FROM Item WHERE ItemID = @ItemID";
            var item = eCommerce.SmartApp.DTO.QueryFirstOrDefault<Item>(query, new { ItemID = ItemId });

            return item;
        }

        public string GetItemDescriptionById(string ItemId, string languageID)
        {
            string itemDescription = string.Empty;
            var query = "SELECT TOP 1 * FROM ItemNames WHERE ItemID = @ItemID AND LanguageID = @LanguageID";
            var itemName = eCommerce.SmartApp.DTO.QueryFirstOrDefault<ItemName>(query, new { ItemID = ItemId, LanguageID = languageID });

            // Gives an empty string, never null, when no ItemNames row matches both the item and
            // the language, or when the matching row's Description is null.
            return itemName?.Description ?? itemDescription;
        }

        /// <summary>
        /// Returns every Stock row of the item, not limited to the export warehouses that
        /// GetWarehousesStockSum uses.
        /// </summary>
        public List<Stock> GetStocksByItemId(string ItemId)
        {
            var query = "SELECT * FROM Stock WHERE ItemID = @ItemID";
            var item = eCommerce.SmartApp.DTO.Query<Stock>(query, new { ItemID = ItemId });

            return item;
        }
        #endregion

        #region GET Items
        /// <summary>
        /// Incremental item read in two passes: first the IDs of items changed since ItemsSyncTime,
        /// then the full rows in batches, returned sorted by ItemID.
        /// </summary>
        public List<Item> GetItems()
        {
            var itemsErp = new List<Item>();

            // One log object serves both entries written below; only Value changes between the two
            // AddSyncLog calls.
            var syncLogs = new UX_SD_SyncLogs()
            {
                Key1 = "SHOP",
                Key2 = SyncController.SyncGUID.ToString(),
                Entity = "GetItems",
                EntityID = string.Empty
            };
            syncLogs.Value = $"GetItems ItemsSyncTime: {eCommerce.Settings.Sync.ItemsSyncTime}.";
            new ShopHelper().AddSyncLog(syncLogs);

            // Minimum date accepted by a SQL Server datetime parameter.
            var minSqlDate = new DateTime(1753, 1, 1);
            var syncTime = eCommerce.Settings.Sync.ItemsSyncTime;
            // A sync time below the SQL Server minimum, such as DateTime.MinValue, is raised to
            // that minimum so the parameter stays in range; later times pass unchanged. The log
            // line further down still shows the unclamped syncTime.
            var syncFrom = syncTime < minSqlDate ? minSqlDate : syncTime;

            // The change time is DtAlt plus HrAlt read as a fraction of a day. For example, HrAlt
            // 0.5 gives 0.5 × 86,400,000 = 43,200,000 ms, i.e. noon on DtAlt, and a null HrAlt
            // counts as midnight. Only items with at least one ItemNames row qualify, and the
            // comparison is strict.
            const string itemKeysSQL = @"SELECT i.ItemID
FROM Item i
WHERE EXISTS (SELECT 1 FROM ItemNames n WHERE n.ItemID = i.ItemID)
  AND DATEADD(MILLISECOND, CAST(ROUND(ISNULL(i.HrAlt, 0) * 86400000, 0) AS int), i.DtAlt) > @SyncTime";

            // Only keys are fetched here, so the wide Item rows can be read below in bounded
            // chunks.
            var itemIDs = eCommerce.SmartApp.DTO.Query<string>(itemKeysSQL, new { SyncTime = syncFrom });

            syncLogs.Value = $"GetItems: {itemIDs.Count} artigos alterados desde {syncTime}.";
            new ShopHelper().AddSyncLog(syncLogs);

            // MoreLinq's Batch splits the IDs, so 1,234 IDs become queries of 500, 500 and 234,
            // and no IN list exceeds 500 values. With zero IDs no batch query runs and an empty
            // list is returned.
            foreach (var batch in itemIDs.Batch(500))
            {
                const string batchSQL = "SELECT * FROM Item WHERE ItemID IN @ItemIDs";
                itemsErp.AddRange(eCommerce.SmartApp.DTO.Query<Item>(batchSQL, new { ItemIDs = batch.ToList() }));
            }

            // The combined batches are sorted by ItemID with the default string comparer before
            // returning, so callers get one consistent order.
            itemsErp = itemsErp.OrderBy(ob => ob.ItemID).ToList();

            return itemsErp;
        }

        /// <summary>
        /// Returns the Item by its ID.
        /// </summary>
        /// <param name="itemID">The ID of the item to be returned</param>
        /// <returns></returns>
        public static Item GetItem(string itemID)
        {
            // Same lookup as GetItemById, but static so static callers can use it; returns null
            // when the ID is missing.
            var SQL = "SELECT TOP 1 * FROM Item WHERE ItemID = @ItemID";
            return eCommerce.SmartApp.DTO.QueryFirstOrDefault<Item>(SQL, new { ItemID = itemID });
        }


        /// <summary>
        /// Resolves a scanned code in two steps. The code is first looked up as a POSItemID in
        /// POSIdentity, and that row's ItemID loads the item. Item.BarCode is tried only when no
        /// POSIdentity matches, so a POSIdentity pointing at a missing item yields null without a
        /// BarCode attempt. Returns null when nothing matches.
        /// </summary>
        public Item GetItemByBarcode(string barcode)
        {
            POSIdentity identity = null;
            Item item = null;

            var SQL = "SELECT TOP 1 * FROM POSIdentity WHERE POSItemID = @POSItemID";
            identity = eCommerce.SmartApp.DTO.QueryFirstOrDefault<POSIdentity>(SQL, new { POSItemID = barcode });

            if (identity is null)
            {
                // Validar o campo barcode do Item.
                SQL = "SELECT TOP 1 * FROM Item WHERE BarCode = @BarCode";
                item = eCommerce.SmartApp.DTO.QueryFirstOrDefault<Item>(SQL, new { BarCode = barcode });
            }
            else
            {
                // Obter os dados do Item de acordo com o código obtido na tabela POSIdentity.
                SQL = "SELECT TOP 1 * FROM Item WHERE ItemID = @ItemID";
                item = eCommerce.SmartApp.DTO.QueryFirstOrDefault<Item>(SQL, new { ItemID = identity.ItemID });
            }

            return item;
        }

        /// <summary>
        /// Returns the raw POSIdentity mapping for a code, or null when there is none.
        /// </summary>
        public POSIdentity GetItemPOSIdentityByBarcode(string barcode)
        {
            var SQL = "SELECT TOP 1 * FROM POSIdentity WHERE POSItemID = @POSItemID";
            return eCommerce.SmartApp.DTO.QueryFirstOrDefault<POSIdentity>(SQL, new { POSItemID = barcode });
        }

        public bool VerifyFamilyRules(Family family)
        {
            // Each rule applies only when its setting is on; with both settings off every family
            // passes.
            if (eCommerce.Settings.Export.Family.MandatoryExportToTouch && family.ExportToTouch == false) { return false; }
            if (eCommerce.Settings.Export.Family.MandatoryImage && !new FamiliesController().HasImage(family)) { return false; }
            return true;
        }

        /// <summary>
        /// Verifica as propriedades de stock de um artigo.
        /// </summary>
        /// <param name="item">O artigo que deverá ser verificado.</param>
        /// <returns>Retorna true ou false se o artigo é ou não exportado para a loja.</returns>
        public bool VerifyItemStock(Item item)
        {
            // Identifies the item in the log; an entry is written only when the item is rejected.
            var syncLogs = new UX_SD_SyncLogs()
            {
                Key1 = "SHOP",
                Key2 = SyncController.SyncGUID.ToString(),
                Entity = "Item",
                EntityID = item.ItemID
            };

            // Reloads the item by ID so the check runs on the stored row; throws
            // InvalidOperationException when the item no longer exists.
            var itemErp = GetItemOrThrow(item.ItemID);

            // Filtrar itens por quantidade positiva em stock.            
            if (eCommerce.Settings.Export.Item.MandatoryPositiveStock)
            {
                // The sum over the configured warehouses must be strictly positive: stocks of 3
                // and -3 sum to 0 and reject the item, just as having no stock rows does.
                if (eCommerce.Settings.Export.Item.UsePhysicalStock)
                {
                    // Usar Quantidade Física em detrimento de Disponível.
                    if (GetWarehousesStockSum(itemErp.ItemID, "PhysicalQty") <= 0)
                    {
                        syncLogs.Value = $"VerifyItemRules MandatoryPositiveStock: {eCommerce.Settings.Export.Item.MandatoryPositiveStock}. UsePhysicalStock: {eCommerce.Settings.Export.Item.UsePhysicalStock}. PhysicalQty equal or less than 0";
                        new ShopHelper().AddSyncLog(syncLogs);
                        return false;
                    }
                }
                else
                {
                    // Usar Quantidade Disponível.
                    if (GetWarehousesStockSum(itemErp.ItemID, "AvailableQty") <= 0)
                    {
                        syncLogs.Value = $"VerifyItemRules MandatoryPositiveStock: {eCommerce.Settings.Export.Item.MandatoryPositiveStock}. UsePhysicalStock: {eCommerce.Settings.Export.Item.UsePhysicalStock}. AvailableQty equal or less than 0";
                        new ShopHelper().AddSyncLog(syncLogs);
                        return false;
                    }
                }
            }

            // Reached when MandatoryPositiveStock is off or the chosen quantity sum is above zero.
            return true;
        }

        private static Item GetItemOrThrow(string itemID)
        {
            var sql = "SELECT TOP 1 * FROM Item WHERE ItemID = @ItemID";
            var item = eCommerce.SmartApp.DTO.QueryFirstOrDefault<Item>(sql, new { ItemID = itemID });
            if (item is null)
            {
                // The message matches the one LINQ's First() throws on an empty sequence, so
                // callers see the same exception type and text.
                throw new InvalidOperationException("Sequence contains no elements");
            }
            return item;
        }

        /// <summary>
        /// Returns the Item by its ID.
        /// </summary>
        /// <param name="itemID">The ID of the item to be returned</param>
        /// <returns></returns>
        public static Item GetItemWithDetails(string itemID)
        {
            // Throws for a missing item before any of the child queries run.
            var item = GetItemOrThrow(itemID);
            // One anonymous parameter object is shared by every child query below.
            var property = new
            {
                ItemID = itemID
            };

            // Get all the Names of the item.
            item.ItemNames = eCommerce.SmartApp.DTO.Query<ItemName>("SELECT * FROM ItemNames WHERE ItemID = @ItemID", property);

            // Get the Stocks of the Item.
            item.Stocks = eCommerce.SmartApp.DTO.Query<Stock>("SELECT * FROM Stock WHERE ItemID = @ItemID", property);

            // Get the Item Prices list.
            item.ItemSellingPrices = eCommerce.SmartApp.DTO.Query<ItemSellingPrice>("SELECT * FROM ItemSellingPrices WHERE ItemID = @ItemID", property);

            // The item's colours are loaded once and joined in memory by ColorID; an ItemColor
            // whose ColorID has no Color row gets a null Color. ToDictionary throws if two
            // returned Color rows share a ColorID.
            var relationColor = eCommerce.SmartApp.DTO.Query<Color>("SELECT * FROM Color WHERE ColorID IN (SELECT ColorID FROM ItemColor WHERE ItemID = @ItemID)", property).ToDictionary(f => f.ColorID);
            var itemColors = eCommerce.SmartApp.DTO.Query<ItemColor>("SELECT * FROM ItemColor WHERE ItemID = @ItemID", property);
            foreach (var itemColor in itemColors)
            {
                itemColor.Color = relationColor.TryGetValue(itemColor.ColorID, out var color) ? color : null;
            }
            item.ItemColors = itemColors;

            // Get the Item Sizes list.
            var relationSize = eCommerce.SmartApp.DTO.Query<Size>("SELECT * FROM Size WHERE SizeID IN (SELECT SizeID FROM ItemSize WHERE ItemID = @ItemID)", property).ToDictionary(s => s.SizeID);
            // Same in-memory join for sizes: an ItemSize without a matching Size row gets a null
            // Size.
            var itemSizes = eCommerce.SmartApp.DTO.Query<ItemSize>("SELECT * FROM ItemSize WHERE ItemID = @ItemID", property);
            foreach (var itemSize in itemSizes)
            {
                itemSize.Size = relationSize.TryGetValue(itemSize.SizeID, out var size) ? size : null;
            }
            item.ItemSizes = itemSizes;

            return item;
        }

        /// <summary>
        /// A column name cannot be a bound parameter, so qtyColumn goes into the SQL text; the
        /// shown callers pass only "PhysicalQty" or "AvailableQty". ISNULL turns "no matching rows"
        /// into 0. WarehouseIDs from settings fills the IN list.
        /// </summary>
        private static double GetWarehousesStockSum(string itemID, string qtyColumn)
        {
            var SQL = $"SELECT ISNULL(SUM({qtyColumn}), 0) FROM Stock WHERE ItemID = @ItemID AND WarehouseID IN @WarehouseIDs";
            var sum = eCommerce.SmartApp.DTO.ExecuteScalar<double>(SQL, new { ItemID = itemID, WarehouseIDs = eCommerce.Settings.Export.Item.WarehouseIDs });
            return sum;
        }


        /// <summary>
        /// Este método irá verificar se um item se enquadra nas necessidades e regras para ser exportado.
        /// </summary>
        /// <param name="item">O item que deverá ser verificado.</param>
        /// <returns>Retorna true ou false se o item é ou não exportado para a loja.</returns>
        public bool VerifyItemRules(Item item)
        {
            // Checks run in a fixed order and stop at the first failure, logging the reason:
            // ExportToTouch flag, primary image, positive stock, then each ExtraData filter. Any
            // exception, including GetItemOrThrow for a missing item, is logged and rethrown
            // rather than turned into false.
            try
            {
                // The log entry is prepared up front but written only by the branch that rejects
                // the item.
                var syncLogs = new UX_SD_SyncLogs()
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = "Item",
                    EntityID = item.ItemID
                };

                //  Get the item in Sage 50 database.
                var itemErp = GetItemOrThrow(item.ItemID);

                // Filtrar itens por flag de "exportar para Touch".
                if (eCommerce.Settings.Export.Item.MandatoryExportToTouch == true && itemErp.ExportToTouch == false)
                {
                    syncLogs.Value = $"VerifyItemRules MandatoryExportToTouch: {eCommerce.Settings.Export.Item.MandatoryExportToTouch}. ExportToTouch: {itemErp.ExportToTouch}";
                    new ShopHelper().AddSyncLog(syncLogs);
                    return false;
                }

                // Filtrar item por existência de imagens do tipo Primário.
                if (eCommerce.Settings.Export.Item.MandatoryPrimaryImage && !new ImagesController().HasPrimaryImages(itemErp))
                {
                    // The folder path and the upper-cased file-name mask go into the log, so a
                    // missing image can be traced to its configuration; ?. keeps a null mask from
                    // throwing.
                    syncLogs.Value = $"VerifyItemRules MandatoryPrimaryImage: {eCommerce.Settings.Export.Item.MandatoryPrimaryImage}. " +
                        $"HasPrimaryImages: false. ItemID: {itemErp.ItemID}. ImagesFolderPath: {eCommerce.Settings.Export.Item.ImagesFolderPath}. PrimaryImageFileNameMask: {eCommerce.Settings.Export.Item.PrimaryImageFileNameMask?.ToUpper()}.";
                    new ShopHelper().AddSyncLog(syncLogs);
                    return false;
                }

                // Filtrar itens por quantidade positiva em stock.
                if (eCommerce.Settings.Export.Item.MandatoryPositiveStock)
                {
                    // Same physical-versus-available stock logic as VerifyItemStock, with the same
                    // strict positive-sum rule.
                    if (eCommerce.Settings.Export.Item.UsePhysicalStock)
                    {
                        // Usar Quantidade Física em detrimento de Disponível.
                        if (GetWarehousesStockSum(itemErp.ItemID, "PhysicalQty") <= 0)
                        {
                            syncLogs.Value = $"VerifyItemRules MandatoryPositiveStock: {eCommerce.Settings.Export.Item.MandatoryPositiveStock}. UsePhysicalStock: {eCommerce.Settings.Export.Item.UsePhysicalStock}. PhysicalQty equal or less than 0";
                            new ShopHelper().AddSyncLog(syncLogs);
                            return false;
                        }
                    }
                    else
                    {
                        // Usar Quantidade Disponível.
                        if (GetWarehousesStockSum(itemErp.ItemID, "AvailableQty") <= 0)
                        {
                            syncLogs.Value = $"VerifyItemRules MandatoryPositiveStock: {eCommerce.Settings.Export.Item.MandatoryPositiveStock}. UsePhysicalStock: {eCommerce.Settings.Export.Item.UsePhysicalStock}. AvailableQty equal or less than 0";
                            new ShopHelper().AddSyncLog(syncLogs);
                            return false;
                        }
                    }
                }

                // Only ExtraData entries whose StoreType is "Filter" (any case) act as filters;
                // with none configured, every item that reaches this point passes.
                var extraDataFilters = eCommerce.Settings.ExtraData.Where(x => x.StoreType.Equals("Filter", StringComparison.InvariantCultureIgnoreCase));
                foreach (var extraData in extraDataFilters)
                {
                    // throwOnError is true, so a failing lookup reaches the catch below instead of
                    // quietly returning null.
                    var values = new SageController().GetExtraDataItemValues(extraData, itemErp, true);

                    bool result = false;
                    // Only the first value counts, and it must parse as a boolean. "True" or
                    // "false" in any case parse, while "1", "Yes", an empty list or a null list
                    // leave result false and reject the item. A filter query returning "true"
                    // keeps it.
                    bool.TryParse(values?.FirstOrDefault(), out result);

                    if (result == false)
                    {
                        syncLogs.Value = $"VerifyItemRules ExtraData: {JsonConvert.SerializeObject(extraData)}. ItemID: {itemErp.ItemID}. Result: {result}";
                        new ShopHelper().AddSyncLog(syncLogs);
                        return false;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // item?.ItemID keeps the logging call from throwing a second time when item is
                // null; throw; then rethrows the original exception with its stack trace.
                eCommerce.SmartApp.Logger.Error(ex, $"VerifyItemRules could not check the rules for item {item?.ItemID}: {ex.Message}");
                throw;
            }
        }
        #endregion

        #region EXTRA DATA
        /// <summary>
        /// Catalogue-wide values for one ExtraData definition. It dispatches on SageType, and for
        /// ITEMGROUP also on SageID, both compared upper-cased. A null SageType or SageID throws
        /// from ToUpper; unknown types or group names give an empty list. Group values are limited
        /// by ExtraDataSyncTime, while colours and sizes are not.
        /// </summary>
        public List<string> GetExtraDataValues(ExtraData extraData)
        {
            // GROUP, EXTRAFIELD, COLOR, SIZE, QUERY
            switch (extraData.SageType.ToUpper())
            {
                case "ITEMGROUP":
                    switch (extraData.SageID.ToUpper())
                    {
                        case "ITEMFIRSTGROUP":
                            return new SageController().GetItemGroupValues("ItemFirstGroup");
                        case "ITEMSECONDGROUP":
                            return new SageController().GetItemGroupValues("ItemSecondGroup");
                        case "ITEMTHIRDGROUP":
                            return new SageController().GetItemGroupValues("ItemThirdGroup");
                        default:
                            return new List<string>();
                    }
                case "EXTRAFIELD":
                    // Se é necessário obter os valores extras existentes, então obter o tipo e apresentar de acordo com este.
                    return new SageController().GetExtraFieldValues(extraData.SageID);
                case "COLOR":
                    // Se necessitar listar as cores.
                    return new SageController().GetColorValues().ToList();
                case "SIZE":
                    // Se necessitar listar os tamanhos.
                    return new SageController().GetSizeValues().ToList();
                case "QUERY":
                    // Se necessitar correr uma query específica e obter os resultados.
                    return new SageController().GetQueryValues(extraData.SageID);
                // This is the only branch that runs SageID through RunQuery for its effect instead
                // of reading values; the caller always receives an empty list.
                case "QUERYEXECUTESTANDALONE":
                    // Se necessitar correr uma query específica sem obter resultados.
                    RunQuery(extraData.SageID);
                    return new List<string>();
                default:
                    return new List<string>();
            }
        }

        /// <summary>
        /// Passes the text unchanged as a command and discards the affected-row count it returns.
        /// </summary>
        public static void  RunQuery(string query)
        {
            eCommerce.SmartApp.DTO.ExecuteCommandCommandWithAffectedRows(query, 15);
        }

        /// <summary>
        /// Per-item counterpart of GetExtraDataValues. An unknown SageType gives an empty list, but
        /// an unknown ITEMGROUP SageID gives null. Any caught exception also gives null when
        /// throwOnError is false, so callers must handle null. QUERYEXECUTESTANDALONE has no case
        /// here and falls to the empty-list default.
        /// </summary>
        public List<string> GetExtraDataItemValues(ExtraData extraData, Item item, bool throwOnError = false)
        {
            List<string> nullableValues = null;
            try
            {
                // GROUP, EXTRAFIELD, COLOR, SIZE, QUERY
                switch (extraData.SageType.ToUpper())
                {
                    case "ITEMGROUP":
                        switch (extraData.SageID.ToUpper())
                        {
                            case "ITEMFIRSTGROUP":
                                nullableValues = GetItemGroupValue("ItemFirstGroup", item.ItemFirstGroupID);
                                break;
                            case "ITEMSECONDGROUP":
                                nullableValues = GetItemGroupValue("ItemSecondGroup", item.ItemSecondGroupID);
                                break;
                            case "ITEMTHIRDGROUP":
                                nullableValues = GetItemGroupValue("ItemThirdGroup", item.ItemThirdGroupID);
                                break;
                            default:
                                nullableValues = null;
                                break;
                        }
                        break;
                    case "EXTRAFIELD":
                        nullableValues = GetExtraFieldValue(extraData.SageID, item.ItemID);
                        break;
                    case "COLOR":
                        nullableValues = GetItemColorValues(item.ItemID);
                        break;
                    case "SIZE":
                        nullableValues = GetItemSizeValues(item.ItemID);
                        break;
                    case "QUERY":
                        nullableValues = GetItemQueryValues(extraData.SageID, item.ItemID);
                        break;
                    default:
                        nullableValues = new List<string>();
                        break;
                }
            }
            catch (Exception ex)
            {
                // Only the first-level inner exception's message is added to the log text.
                var innerMessage = ex.InnerException != null ? ex.InnerException.Message : string.Empty;
                new ShopHelper().AddSyncLog(new UX_SD_SyncLogs()
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = "Item",
                    EntityID = item.ItemID,
                    Value = $"Erro GetExtraDataItemValues. Message: {ex.Message}. InnerException: {innerMessage}"
                });

                // When throwOnError is set, throw; rethrows the original exception after logging,
                // with its stack trace kept.
                if (throwOnError)
                {
                    throw;
                }
            }

            // After a caught exception the failing assignment never completed, so this returns
            // null.
            return nullableValues;
        }

        /// <summary>
        /// Obter os dados da ExtraData em string de acordo com o placeHolder passado como parametro com o texto real.
        /// </summary>
        public List<string> GetExtraDataPlaceHolderValues(ExtraData extraData, string placeHolder, string realText)
        {
            // Only QUERY definitions take a placeholder. It is replaced literally in SageID, with
            // single quotes in realText doubled, so it's becomes it''s. A null realText removes
            // the placeholder, because string.Replace treats a null new value as empty.
            // GetQueryValues then runs only the text before the first ';'.
            if (extraData.SageType.ToUpper() == "QUERY")
            {
                return new SageController().GetQueryValues(extraData.SageID.Replace(placeHolder, realText?.Replace("'", "''")));
            }

            return new List<string>();
        }

        public List<string> GetExtraDataPlaceHolderValues(ExtraData extraData, Dictionary<string, string> placeHoldersValues)
        {
            if (extraData.SageType.ToUpper() == "QUERY")
            {
                string queryText = extraData.SageID;
                foreach (var placeHolderValue in placeHoldersValues)
                {
                    // Keys are applied one at a time in dictionary enumeration order, so a value
                    // that contains another key's text can be replaced again by a later key.
                    queryText = queryText.Replace(placeHolderValue.Key, placeHolderValue.Value?.Replace("'", "''"));
                }

                return new SageController().GetQueryValues(queryText);
            }

            return new List<string>();
        }

        /// <summary>
        /// Obter os dados da ExtraData em string de acordo com o placeHolder passado como parametro com o texto real.
        /// </summary>
        public T GetExtraDataPlaceHolderValueToObject<T>(ExtraData extraData, string placeHolder, string realText) where T : class
        {
            // A null extraData returns null through ?.; only QUERYTOOBJECT definitions are
            // handled, and quotes are doubled as in the overloads above.
            if (extraData?.SageType.ToUpper() == "QUERYTOOBJECT")
            {
                return new SageController().GetQueryValue<T>(extraData.SageID.Replace(placeHolder, realText?.Replace("'", "''")));
            }
            return null;
        }

        #region Private Methods
        private List<string> GetQueryValues(string query)
        {
            // Only the part before the first ';' runs. A SageID shaped "list query;item query"
            // therefore serves this method and GetItemQueryValues alike.
            var SQL = $"{query.Split(';')[0]}";
            // Null and whitespace-only results are dropped; the values are neither trimmed nor
            // de-duplicated.
            return eCommerce.SmartApp.DTO.Query<string>(SQL).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
        }
        public T GetQueryValue<T>(string query) where T : class
        {
            var SQL = $"{query.Split(';')[0]}";
            var resultText = eCommerce.SmartApp.DTO.QueryFirstOrDefault<string>(SQL);
            // Reads the first column of the first row as text and deserializes it with Json.NET.
            // No row, or a null value, returns null; text that is not valid JSON makes
            // DeserializeObject throw.
            return resultText == null ? null : JsonConvert.DeserializeObject<T>(resultText);
        }

        private List<string> GetItemQueryValues(string query, string itemID)
        {
            List<string> values = new List<string>();
            // Uses the part after the first ';', with "{itemID}" replaced literally by the
            // quote-doubled ID. For "SELECT A FROM T;SELECT A FROM T WHERE ItemID = '{itemID}'"
            // and item AB1, the second statement runs with 'AB1'. A SageID without ';' makes [1]
            // throw IndexOutOfRangeException, and any text after a second ';' is ignored.
            var SQL = $"{query.Split(';')[1].Replace("{itemID}", itemID?.Replace("'", "''"))}";
            values = eCommerce.SmartApp.DTO.Query<string>(SQL);
            return values;
        }

        /// <summary>
        /// Obter uma lista com as várias cores possíveis que estão atribuídas a artigos.
        /// </summary>
        /// <returns>Retorna uma lista com as várias cores possíveis que estão atribuídas a artigos.</returns>
        private List<string> GetColorValues()
        {
            // Excludes ColorID 0 and below and de-duplicates in SQL on the trimmed description;
            // unlike the group values, no sync-time filter applies.
            var SQL = $"SELECT DISTINCT LTRIM(RTRIM(Description)) FROM Color WHERE ColorID > 0";
            var itemGroupData = eCommerce.SmartApp.DTO.Query<string>(SQL);
            return itemGroupData;
        }

        public List<string> GetItemColorValues(string itemID)
        {
            // Only colours linked to this item, trimmed and distinct, with the same ColorID > 0
            // rule as GetColorValues.
            var SQL = "SELECT DISTINCT LTRIM(RTRIM(c.Description)) FROM ItemColor ic INNER JOIN Color c ON c.ColorID = ic.ColorID WHERE ic.ItemID = @ItemID AND ic.ColorID > 0";
            var itemGroupData = eCommerce.SmartApp.DTO.Query<string>(SQL, new { ItemID = itemID });
            return itemGroupData;
        }

        /// <summary>
        /// Obter uma lista com os vários tamanhos possiveis que estão atribuídos a artigos.
        /// </summary>
        /// <returns>Retorna uma lista com os vários tamanhos possiveis que estão atribuídos a artigos.</returns>
        private List<string> GetSizeValues()
        {
            // Mirrors GetColorValues for sizes: SizeID 0 and below excluded, trimmed, distinct, no
            // sync-time filter.
            var SQL = $"SELECT DISTINCT LTRIM(RTRIM(Description)) FROM Size WHERE SizeID > 0";
            var sizeData = eCommerce.SmartApp.DTO.Query<string>(SQL);
            return sizeData;
        }

        public List<string> GetItemSizeValues(string itemID)
        {
            // The item's own sizes, with the same SizeID > 0 rule as GetSizeValues.
            var SQL = "SELECT DISTINCT LTRIM(RTRIM(s.Description)) FROM ItemSize its INNER JOIN Size s ON s.SizeID = its.SizeID WHERE its.ItemID = @ItemID AND its.SizeID > 0";
            var sizeData = eCommerce.SmartApp.DTO.Query<string>(SQL, new { ItemID = itemID });
            return sizeData;
        }

        private List<string> GetItemGroupValues(string groupName)
        {
            // Loads every group row with a non-empty Description and keeps those changed strictly
            // after ExtraDataSyncTime. Rows are ordered by DtAlt only, so same-day changes are not
            // ordered by HrAlt. Descriptions are trimmed, and Distinct then keeps the first
            // occurrence with the default case-sensitive comparer, so "Red" and "red" both stay.
            switch (groupName.ToUpper())
            {
                case "ITEMFIRSTGROUP":
                    return eCommerce.SmartApp.DTO.Query<ItemFirstGroup>("SELECT * FROM ItemFirstGroup WHERE LEN(Description) > 0")
                        .Where(x => Convert.ToDateTime(new DateTimeUtility(eCommerce.SmartApp).GetDateTime(Convert.ToDateTime(x.DtAlt), x.HrAlt)) > eCommerce.Settings.Sync.ExtraDataSyncTime)
                        .OrderBy(x => x.DtAlt)
                        .Select(x => x.Description.TrimStart().TrimEnd())
                        .Distinct()
                        .ToList();
                case "ITEMSECONDGROUP":
                    return eCommerce.SmartApp.DTO.Query<ItemSecondGroup>("SELECT * FROM ItemSecondGroup WHERE LEN(Description) > 0")
                        .Where(x => Convert.ToDateTime(new DateTimeUtility(eCommerce.SmartApp).GetDateTime(Convert.ToDateTime(x.DtAlt), x.HrAlt)) > eCommerce.Settings.Sync.ExtraDataSyncTime)
                        .OrderBy(x => x.DtAlt)
                        .Select(x => x.Description.TrimStart().TrimEnd())
                        .Distinct()
                        .ToList();
                case "ITEMTHIRDGROUP":
                    return eCommerce.SmartApp.DTO.Query<ItemThirdGroup>("SELECT * FROM ItemThirdGroup WHERE LEN(Description) > 0")
                        .Where(x => Convert.ToDateTime(new DateTimeUtility(eCommerce.SmartApp).GetDateTime(Convert.ToDateTime(x.DtAlt), x.HrAlt)) > eCommerce.Settings.Sync.ExtraDataSyncTime)
                        .OrderBy(x => x.DtAlt)
                        .Select(x => x.Description.TrimStart().TrimEnd())
                        .Distinct()
                        .ToList();
                default:
                    return new List<string>();
            }
        }

        private List<string> GetItemGroupValue(string groupName, int itemGroupID)
        {
            // Looks up the description of the single group ID the item refers to; the list is
            // empty when no group row with that ID has a non-empty description.
            switch (groupName.ToUpper())
            {
                case "ITEMFIRSTGROUP":
                    return eCommerce.SmartApp.DTO.Query<string>("SELECT LTRIM(RTRIM(Description)) FROM ItemFirstGroup WHERE LEN(Description) > 0 AND ItemFirstGroupID = @ItemGroupID", new { ItemGroupID = itemGroupID });
                case "ITEMSECONDGROUP":
                    return eCommerce.SmartApp.DTO.Query<string>("SELECT LTRIM(RTRIM(Description)) FROM ItemSecondGroup WHERE LEN(Description) > 0 AND ItemSecondGroupID = @ItemGroupID", new { ItemGroupID = itemGroupID });
                case "ITEMTHIRDGROUP":
                    return eCommerce.SmartApp.DTO.Query<string>("SELECT LTRIM(RTRIM(Description)) FROM ItemThirdGroup WHERE LEN(Description) > 0 AND ItemThirdGroupID = @ItemGroupID", new { ItemGroupID = itemGroupID });
                default:
                    return new List<string>();
            }
        }

        private List<string> GetExtraFieldValues(string sageID)
        {
            // A SageID that is not a number leaves extraFieldID at 0, and 0 is then used as the
            // lookup ID.
            long.TryParse(sageID, out long extraFieldID);
            // Returns an empty list at once when ConfExtraFields has no rows at all.
            var extraFieldExists = eCommerce.SmartApp.DTO.ExecuteScalar<int>("SELECT CASE WHEN EXISTS (SELECT 1 FROM ConfExtraFields) THEN 1 ELSE 0 END");
            if (extraFieldExists == 1)
            {
                var confExtraField = eCommerce.SmartApp.DTO.QueryFirstOrDefault<ConfExtraField>("SELECT TOP 1 * FROM ConfExtraFields WHERE ExtraFieldID = @ExtraFieldID", new { ExtraFieldID = extraFieldID });
                if (confExtraField != null)
                {
                    // The type flags are tested in the order Text, Number, Data, Boolean, Memo,
                    // and the first one set decides the branch; with none set the method falls
                    // through to an empty list.
                    if (confExtraField.TextField == true)
                    {
                        // Unlike the group values, de-duplication here ignores case under the
                        // current culture, so "Red" and "red" collapse to whichever comes first
                        // after ordering by DtAlt.
                        return eCommerce.SmartApp.DTO.Query<ItemExtraField>("SELECT * FROM ItemExtraFields WHERE ExtraFieldID = @ExtraFieldID AND LEN(TextAnswer) > 0", new { ExtraFieldID = extraFieldID })
                            .Where(x => new DateTimeUtility(eCommerce.SmartApp).GetDateTime(Convert.ToDateTime(x.DtAlt), x.HrAlt) > eCommerce.Settings.Sync.ExtraDataSyncTime)
                            .OrderBy(x => x.DtAlt)
                            .Select(x => x.TextAnswer.TrimStart().TrimEnd())
                            .Distinct(StringComparer.CurrentCultureIgnoreCase)
                            .ToList();
                    }

                    if (confExtraField.NumberField == true)
                    {
                        // Numbers are turned into text with ToString after loading, so the text
                        // the shop receives follows .NET formatting, not the SQL cast used in the
                        // filter.
                        return eCommerce.SmartApp.DTO.Query<ItemExtraField>("SELECT * FROM ItemExtraFields WHERE ExtraFieldID = @ExtraFieldID AND LEN(CAST(NumberAnswer AS nvarchar(max))) > 0", new { ExtraFieldID = extraFieldID })
                            .Where(x => new DateTimeUtility(eCommerce.SmartApp).GetDateTime(Convert.ToDateTime(x.DtAlt), x.HrAlt) > eCommerce.Settings.Sync.ExtraDataSyncTime)
                            .OrderBy(x => x.DtAlt)
                            .Select(x => x.NumberAnswer.ToString().TrimStart().TrimEnd())
                            .Distinct(StringComparer.CurrentCultureIgnoreCase)
                            .ToList();
                    }

                    if (confExtraField.DataField == true)
                    {
                        return eCommerce.SmartApp.DTO.Query<ItemExtraField>("SELECT * FROM ItemExtraFields WHERE ExtraFieldID = @ExtraFieldID AND LEN(CAST(DateAnswer AS nvarchar(max))) > 0", new { ExtraFieldID = extraFieldID })
                            .Where(x => new DateTimeUtility(eCommerce.SmartApp).GetDateTime(Convert.ToDateTime(x.DtAlt), x.HrAlt) > eCommerce.Settings.Sync.ExtraDataSyncTime)
                            .OrderBy(x => x.DtAlt)
                            .Select(x => x.DateAnswer.ToString().TrimStart().TrimEnd())
                            .Distinct(StringComparer.CurrentCultureIgnoreCase)
                            .ToList();
                    }

                    // Boolean answers become their ToString text, which is the form
                    // VerifyItemRules' bool.TryParse reads for filters.
                    if (confExtraField.BooleanField == true)
                    {
                        return eCommerce.SmartApp.DTO.Query<ItemExtraField>("SELECT * FROM ItemExtraFields WHERE ExtraFieldID = @ExtraFieldID AND LEN(CAST(BooleanAnswer AS nvarchar(max))) > 0", new { ExtraFieldID = extraFieldID })
                            .Where(x => new DateTimeUtility(eCommerce.SmartApp).GetDateTime(Convert.ToDateTime(x.DtAlt), x.HrAlt) > eCommerce.Settings.Sync.ExtraDataSyncTime)
                            .OrderBy(x => x.DtAlt)
                            .Select(x => x.BooleanAnswer.ToString().TrimStart().TrimEnd())
                            .Distinct(StringComparer.CurrentCultureIgnoreCase)
                            .ToList();

                    }

                    if (confExtraField.MemoField == true)
                    {
                        // DATALENGTH rather than LEN is used for the memo column, in the same
                        // shape as the other branches.
                        return eCommerce.SmartApp.DTO.Query<ItemExtraField>("SELECT * FROM ItemExtraFields WHERE ExtraFieldID = @ExtraFieldID AND DATALENGTH(MemoAnswer) > 0", new { ExtraFieldID = extraFieldID })
                            .Where(x => new DateTimeUtility(eCommerce.SmartApp).GetDateTime(Convert.ToDateTime(x.DtAlt), x.HrAlt) > eCommerce.Settings.Sync.ExtraDataSyncTime)
                            .OrderBy(x => x.DtAlt)
                            .Select(x => x.MemoAnswer.ToString().TrimStart().TrimEnd())
                            .Distinct(StringComparer.CurrentCultureIgnoreCase)
                            .ToList();
                    }
                }
            }

            return new List<string>();
        }

        private List<string> GetExtraFieldValue(string extraFieldID, string itemID)
        {
            // Per-item read. Unlike GetExtraFieldValues, it has no table-wide existence check and
            // no sync-time filter, and a SageID that is not a number again becomes ID 0.
            long.TryParse(extraFieldID, out long extraFieldIDLong);
            var confExtraField = eCommerce.SmartApp.DTO.QueryFirstOrDefault<ConfExtraField>("SELECT TOP 1 * FROM ConfExtraFields WHERE ExtraFieldID = @ExtraFieldID", new { ExtraFieldID = extraFieldIDLong });
            var data = new { ExtraFieldID = extraFieldIDLong, ItemID = itemID };
            if (confExtraField != null)
            {
                if (confExtraField.TextField == true)
                {
                    // Trimming happens in SQL here, so the strings need no further processing.
                    return eCommerce.SmartApp.DTO.Query<string>("SELECT LTRIM(RTRIM(TextAnswer)) FROM ItemExtraFields WHERE ExtraFieldID = @ExtraFieldID AND LEN(TextAnswer) > 0 AND ItemID = @ItemID", data);
                }

                if (confExtraField.NumberField == true)
                {
                    return eCommerce.SmartApp.DTO.Query<string>("SELECT LTRIM(RTRIM(CAST(NumberAnswer AS nvarchar(max)))) FROM ItemExtraFields WHERE ExtraFieldID = @ExtraFieldID AND LEN(CAST(NumberAnswer AS nvarchar(max))) > 0 AND ItemID = @ItemID", data);
                }

                if (confExtraField.DataField == true)
                {
                    return eCommerce.SmartApp.DTO.Query<string>("SELECT LTRIM(RTRIM(CAST(DateAnswer AS nvarchar(max)))) FROM ItemExtraFields WHERE ExtraFieldID = @ExtraFieldID AND LEN(CAST(DateAnswer AS nvarchar(max))) > 0 AND ItemID = @ItemID", data);
                }

                if (confExtraField.BooleanField == true)
                {
                    // This branch reads every row for the item with no non-empty filter and
                    // returns each BooleanAnswer's ToString text; a filter passes only if the
                    // first of those texts parses with bool.TryParse as true.
                    return eCommerce.SmartApp.DTO.Query<ItemExtraField>("SELECT * FROM ItemExtraFields WHERE ExtraFieldID = @ExtraFieldID AND ItemID = @ItemID", data).Select(x => x.BooleanAnswer.ToString()).ToList();
                }

                if (confExtraField.MemoField == true)
                {
                    var values = eCommerce.SmartApp.DTO.Query<string>("SELECT MemoAnswer FROM ItemExtraFields WHERE ExtraFieldID = @ExtraFieldID AND DATALENGTH(MemoAnswer) > 0 AND ItemID = @ItemID", data);
                    // Memo text is not trimmed in the query, so it is trimmed in memory; ?. leaves
                    // a null entry as null.
                    values = values.Select(fe => fe?.TrimStart().TrimEnd()).ToList();
                    return values;
                }
            }

            // Reached when no configuration row exists for the ID or when none of its type flags
            // is set.
            return new List<string>();
        }
        #endregion

        #endregion
    }
}
