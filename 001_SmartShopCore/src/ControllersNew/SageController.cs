/*
 * Reads catalogue data for the shop sync from the Sage controllers on eCommerce.SmartApp and from
 * direct SQL, and decides which families and items may be exported. Item rule checks reload the
 * item by ID and test settings-driven conditions in a fixed order. They write one sync-log entry,
 * keyed by the SHOP constant and the current SyncGUID, for the first rule that fails. Extra-data
 * definitions dispatch on their SageType: catalogue-wide lookups go through GetExtraDataValues and
 * per-item lookups through GetExtraDataItemValues. Query types run the SageID text as SQL, where
 * one text can hold a catalogue query and an item query separated by a semicolon.
 */
using Newtonsoft.Json;
using VelvaTo.Core.Models;
using VelvaTo.XD.Utilities;
using SmartShop.Core.HelpersNew;
using SmartShop.Core.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using SmartShop.Core;
using SmartShop.Core.ControllersNew;

namespace SmartShop.Core.ControllersNew
{
    public class SageController 
    {
        /// <summary>
        /// Key1 value written to every sync-log entry and used to filter the extra-data table rows.
        /// </summary>
        public const string _Key1 = "SHOP";


        /// <summary>
        /// Finds the UX table named ux_sd_extradata, reads its rows whose Key1 is SHOP, and
        /// converts them to models by a JSON round trip. If the table is absent the result is null
        /// rather than an empty list.
        /// </summary>
        public static List<UX_SD_ExtraDataModel> GetUXSDExtraData()
        {
            return JsonConvert.DeserializeObject<List<UX_SD_ExtraDataModel>>(JsonConvert.SerializeObject(eCommerce.SmartApp.SageControllers.UXTables.Where(w => w.EntityName == "ux_sd_extradata").FirstOrDefault()?.GetEntitiesAsObjects($"{nameof(UX_SD_ExtraDataModel.Key1)} = '{_Key1}'")));
        }

        /// <summary>
        /// Returns families changed after FamiliesSyncTime, sorted by FamilyID. The list is empty
        /// when the call is not OK or the data is not a Family list.
        /// </summary>
        public List<Family> GetFamilies()
        {
            var familyRes = new List<Family>() { };

            var res = eCommerce.SmartApp.SageControllers.Family.GetList(new List<EntityFilterCondition>() { new EntityFilterCondition() { Property = nameof(Family.DtAlt), Operator = ">", Value = eCommerce.Settings.Sync.FamiliesSyncTime } });
            if (res?.Status == HttpStatusCode.OK)
            {
                var data = res.Data as List<Family>;
                if (data != null) familyRes = data.OrderBy(x => x.FamilyID).ToList();
            }

            return familyRes;
        }

        /// <summary>
        /// Returns null when the lookup is not OK or yields no Item; VerifyItemStock and
        /// VerifyItemRules both reload items through this method.
        /// </summary>
        public static Item GetItemById(string ItemId)
        {
            Item item = null;

            var res = eCommerce.SmartApp.SageControllers.Item.Get(ItemId);

            if (res?.Status == HttpStatusCode.OK)
            {
                var data = res.Data as Item;
                if (data != null) item = data;
            }

            return item;
        }

        /// <summary>
        /// Reads the item the same way as GetItemById and returns its Description, or null when it
        /// is not found.
        /// </summary>
        public static string GetItemDescriptionById(string ItemId, string languageID)
        {
            Item item = null;

            var res = eCommerce.SmartApp.SageControllers.Item.Get(ItemId);

            if (res?.Status == HttpStatusCode.OK)
            {
                var data = res.Data as Item;
                if (data != null) item = data;
            }
            return item?.Description;
        }

        /// <summary>
        /// Collects items for the sync from two sources. First it takes the API list of items
        /// changed after ItemsSyncTime, with stock and price loading optionally skipped. Then it
        /// adds the distinct KeyIds from the items table whose GroupId is non-zero and whose
        /// SyncStamp is at or after that time. The SQL rows become stubs that carry only ItemID,
        /// and an ID returned by both sources appears twice in the final list sorted by ItemID.
        /// </summary>
        public List<Item> GetItems(bool skipStock = false, bool skipPrice = false)
        {
            var itemRes = new List<Item>() { };
            ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel() { Key1 = _Key1, Key2 = SyncController.SyncGUID.ToString(), Entity = "GetItems", EntityID = "", Value = $"GetItems ItemsSyncTime: {eCommerce.Settings.Sync.ItemsSyncTime}." });
            var res = eCommerce.SmartApp.SageControllers.Item.GetList(new List<EntityFilterCondition>() { new EntityFilterCondition() { Property = nameof(Item.DtAlt), Operator = ">", Value = eCommerce.Settings.Sync.ItemsSyncTime } }, itemSkipStock: skipStock, itemSkipPrice: skipPrice);

            if (res?.Status == HttpStatusCode.OK)
            {
                var data = res.Data as List<Item>;
                if (data != null) itemRes.AddRange(data);
            }

            // The sync time is formatted to whole seconds, and this comparison is inclusive (>=)
            // while the API filter above is strict (>).
            var sql = $@"
            select
                distinct KeyId ItemID
            from items
            where GroupId <> 0 and SyncStamp >= '{eCommerce.Settings.Sync.ItemsSyncTime.ToString("yyyy-MM-dd HH:mm:ss")}'";

            if (eCommerce.Settings.Debug)
                eCommerce.SmartApp.Logger.Debug("GetItems SQL: " + sql);


            using (DataTable itemsDT = SQLUtility.GetDataTable(sql))
            {
                itemsDT.Rows.Cast<DataRow>().ToList().ForEach(fe =>
                {
                    var itemGroup = new Item()
                    {
                        ItemID = fe["ItemID"].ToString()
                    };
                    itemRes.Add(itemGroup);
                });
            }


            return itemRes.OrderBy(ob => ob.ItemID).ToList();
        }

        /// <summary>
        /// Uses an equality filter on BarCode with stock and price loaded and returns the first
        /// match, or null.
        /// </summary>
        public Item GetItemByBarcode(string barcode)
        {
            Item item = null;

            var res = eCommerce.SmartApp.SageControllers.Item.GetList(new List<EntityFilterCondition>() { new EntityFilterCondition() { Property = "BarCode", Operator = "==", Value = barcode } }, itemSkipStock: false, itemSkipPrice: false);

            if (res?.Status == HttpStatusCode.OK)
            {
                var data = res.Data as List<Item>;
                if (data != null) item = data.FirstOrDefault();

            }

            return item;
        }

        /// <summary>
        /// Parameterised lookup of the first POSIdentity row whose POSItemID equals the barcode;
        /// the default value comes back when none matches.
        /// </summary>
        public static POSIdentity GetItemPOSIdentityByBarcode(string barcode)
        {
            var SQL = "SELECT TOP 1 * FROM POSIdentity WHERE POSItemID = @POSItemID";
            return eCommerce.SmartApp.DTO.QueryFirstOrDefault<POSIdentity>(SQL, new { POSItemID = barcode });
        }

        /// <summary>
        /// Each check applies only when its Mandatory setting is on; with both off, any family
        /// passes.
        /// </summary>
        public static bool VerifyFamilyRules(Family family)
        {
            if (eCommerce.Settings.Export.Family.MandatoryExportToTouch && family.ExportToTouch == false) return false;
            if (eCommerce.Settings.Export.Family.MandatoryImage && !new FamiliesController().HasImage(family)) return false;
            return true;
        }

        /// <summary>
        /// Sums stock over rows of the passed item whose WarehouseID is listed in WarehouseIDs,
        /// using PhysicalQty or AvailableQty by setting. For example, rows A1=3 and A9=5 with
        /// WarehouseIDs [A1] sum to 3 and pass. A sum of 0 or less logs the reason and fails. The
        /// reloaded item supplies only the ID to match.
        /// </summary>
        public bool VerifyItemStock(Item item)
        {
            var syncLog = new UX_SD_SyncLogsModel() { Key1 = _Key1, Key2 = SyncController.SyncGUID.ToString(), Entity = "Item", EntityID = item.ItemID };

            var dbItem = GetItemById(item.ItemID);
            if (eCommerce.Settings.Export.Item.MandatoryPositiveStock)
            {
                if (eCommerce.Settings.Export.Item.UsePhysicalStock)
                {
                    if (item.Stock.Where(x => x.ItemID == dbItem.ItemID).Where(xx => eCommerce.Settings.Export.Item.WarehouseIDs.Contains(xx.WarehouseID)).Sum(xxx => xxx.PhysicalQty) <= 0)
                    {
                        syncLog.Value = $"VerifyItemRules MandatoryPositiveStock: {eCommerce.Settings.Export.Item.MandatoryPositiveStock}. UsePhysicalStock: {eCommerce.Settings.Export.Item.UsePhysicalStock}. PhysicalQty equal or less than 0";
                        ShopHelper.AddSyncLog(syncLog);
                        return false;
                    }
                }
                else
                {
                    if (item.Stock.Where(x => x.ItemID == dbItem.ItemID).Where(xx => eCommerce.Settings.Export.Item.WarehouseIDs.Contains(xx.WarehouseID)).Sum(xxx => xxx.AvailableQty) <= 0)
                    {
                        syncLog.Value = $"VerifyItemRules MandatoryPositiveStock: {eCommerce.Settings.Export.Item.MandatoryPositiveStock}. UsePhysicalStock: {eCommerce.Settings.Export.Item.UsePhysicalStock}. AvailableQty equal or less than 0";
                        ShopHelper.AddSyncLog(syncLog);
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Checks, in order, ExportToTouch, a primary image when image sync is on, positive stock,
        /// and every Filter extra-data entry, stopping at the first failure and logging it. Stock
        /// here is read from the reloaded item rather than the one passed in. Any exception is
        /// logged and yields false.
        /// </summary>
        public bool VerifyItemRules(Item item)
        {
            try
            {
                var syncLog = new UX_SD_SyncLogsModel() { Key1 = _Key1, Key2 = SyncController.SyncGUID.ToString(), Entity = "Item", EntityID = item.ItemID };

                var dbItem = GetItemById(item.ItemID);
                if (eCommerce.Settings.Export.Item.MandatoryExportToTouch && dbItem.ExportToTouch == false)
                {
                    syncLog.Value = $"VerifyItemRules MandatoryExportToTouch: {eCommerce.Settings.Export.Item.MandatoryExportToTouch}. ExportToTouch: {dbItem.ExportToTouch}";
                    ShopHelper.AddSyncLog(syncLog);
                    return false;
                }
                if (eCommerce.Settings.Sync.SyncImages && eCommerce.Settings.Export.Item.MandatoryPrimaryImage && !new ImagesController().HasPrimaryImages(dbItem))
                {
                    syncLog.Value = $"VerifyItemRules MandatoryPrimaryImage: {eCommerce.Settings.Export.Item.MandatoryPrimaryImage}. "
                        + $"HasPrimaryImages: false. ItemID: {dbItem.ItemID}. ImagesFolderPath: {eCommerce.Settings.Export.Item.ImagesFolderPath}. PrimaryImageFileNameMask: {eCommerce.Settings.Export.Item.PrimaryImageFileNameMask.ToUpper()}.";
                    ShopHelper.AddSyncLog(syncLog);
                    return false;
                }

                if (eCommerce.Settings.Export.Item.MandatoryPositiveStock)
                {
                    if (eCommerce.Settings.Export.Item.UsePhysicalStock)
                    {
                        if (dbItem.Stock.Where(x => x.ItemID == dbItem.ItemID).Where(xx => eCommerce.Settings.Export.Item.WarehouseIDs.Contains(xx.WarehouseID)).Sum(xxx => xxx.PhysicalQty) <= 0)
                        {
                            syncLog.Value = $"VerifyItemRules MandatoryPositiveStock: {eCommerce.Settings.Export.Item.MandatoryPositiveStock}. UsePhysicalStock: {eCommerce.Settings.Export.Item.UsePhysicalStock}. PhysicalQty equal or less than 0";
                            ShopHelper.AddSyncLog(syncLog);
                            return false;
                        }
                    }
                    else
                    {
                        if (dbItem.Stock.Where(x => x.ItemID == dbItem.ItemID).Where(xx => eCommerce.Settings.Export.Item.WarehouseIDs.Contains(xx.WarehouseID)).Sum(xxx => xxx.AvailableQty) <= 0)
                        {
                            syncLog.Value = $"VerifyItemRules MandatoryPositiveStock: {eCommerce.Settings.Export.Item.MandatoryPositiveStock}. UsePhysicalStock: {eCommerce.Settings.Export.Item.UsePhysicalStock}. AvailableQty equal or less than 0";
                            ShopHelper.AddSyncLog(syncLog);
                            return false;
                        }
                    }
                }

                // A Filter entry passes only when its first value parses as true, ignoring case.
                // An empty list gives null, which fails to parse and rejects the item. A null list
                // throws and ends in the catch, which returns false.
                var itemExtraData = eCommerce.Settings.ExtraData.Where(x => x.StoreType.Equals("Filter", StringComparison.InvariantCultureIgnoreCase));
                foreach (var extraData in itemExtraData)
                {
                    var tmpExtraData = GetExtraDataItemValues(extraData, dbItem);
                    bool.TryParse(tmpExtraData.FirstOrDefault(), out bool res);
                    if (!res)
                    {
                        syncLog.Value = $"VerifyItemRules ExtraData: {JsonConvert.SerializeObject(extraData)}. ItemID: {dbItem.ItemID}. Result: {res}";
                        ShopHelper.AddSyncLog(syncLog);
                        return false;
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                eCommerce.SmartApp.Logger.Error(e);
                return false;
            }
        }

        /// <summary>
        /// Catalogue-wide values for an extra-data definition, chosen by SageType ignoring case. An
        /// ITEMGROUP with an unknown SageID, or any unknown type, gives an empty list.
        /// QUERYTOOBJECT wraps the scalar JSON text in a one-element list. QUERYEXECUTESTANDALONE
        /// runs its SQL only for its side effect and returns an empty list.
        /// </summary>
        public static List<string> GetExtraDataValues(ExtraData extraData)
        {
            switch (extraData.SageType.ToUpper())
            {
                case "ITEMGROUP":
                    switch (extraData.SageID.ToUpper())
                    {
                        case "ITEMFIRSTGROUP":
                            return GetItemGroupValues("ItemFirstGroup");
                        case "ITEMSECONDGROUP":
                            return GetItemGroupValues("ItemSecondGroup");
                        case "ITEMTHIRDGROUP":
                            return GetItemGroupValues("ItemThirdGroup");
                    }
                    break;

                case "EXTRAFIELD":
                    return GetExtraFieldValues(extraData.SageID);


                case "COLOR":
                    return GetColorValues().ToList();

                case "SIZE":
                    return GetSizeValues().ToList();

                case "QUERY":
                    return GetQueryValues(extraData.SageID);

                case "QUERYTOOBJECT":
                    return new List<string> { GetQueryValueJson(extraData.SageID) };

                case "QUERYEXECUTESTANDALONE":
                    RunQuery(extraData.SageID);
                    return new List<string>();
            }
            return new List<string>();
        }

        /// <summary>
        /// Per-item counterpart of GetExtraDataValues; QUERY uses the text after the first
        /// semicolon with {itemID} replaced. If a lookup throws, the error goes to the sync log and
        /// null is returned instead of an empty list.
        /// </summary>
        public List<string> GetExtraDataItemValues(ExtraData extraData, Item item)
        {
            List<string> result = null;
            try
            {
                switch (extraData.SageType.ToUpper())
                {
                    case "ITEMGROUP":
                        switch (extraData.SageID.ToUpper())
                        {
                            case "ITEMFIRSTGROUP":
                                result = GetItemGroupValue("ItemFirstGroup", item.ItemFirstGroupID);
                                break;
                            case "ITEMSECONDGROUP":
                                result = GetItemGroupValue("ItemSecondGroup", item.ItemSecondGroupID);
                                break;
                            case "ITEMTHIRDGROUP":
                                result = GetItemGroupValue("ItemThirdGroup", item.ItemThirdGroupID);
                                break;
                        }
                        break;
                    case "EXTRAFIELD":
                        result = GetExtraFieldValue(extraData.SageID, item.ItemID);
                        break;
                    case "COLOR":
                        result = GetItemColorValues(item.ItemID);
                        break;

                    case "SIZE":
                        result = GetItemSizeValues(item.ItemID);
                        break;
                    case "QUERY":
                        result = GetItemQueryValues(extraData.SageID, item.ItemID);
                        break;
                    default:
                        result = new List<string>();
                        break;
                }
            }
            catch (Exception e)
            {
                var innerExceptionMessage = e.InnerException != null ? e.InnerException.Message : string.Empty;
                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel() { Key1 = _Key1, Key2 = SyncController.SyncGUID.ToString(), Entity = "Item", EntityID = item.ItemID, Value = $"Erro GetExtraDataItemValues. Message: {e.Message}. InnerException: {innerExceptionMessage}" });
            }
            return result;
        }

        /// <summary>
        /// Substitutes realText for every occurrence of placeHolder in the SageID before running it
        /// as a QUERY; other types give an empty list.
        /// </summary>
        public static List<string> GetExtraDataPlaceHolderValues(ExtraData extraData, string placeHolder, string realText)
        {
            switch (extraData.SageType.ToUpper())
            {
                case "QUERY":
                    return GetQueryValues(extraData.SageID.Replace(placeHolder, realText));
            }
            return new List<string>();
        }

        /// <summary>
        /// The null-conditional switch makes a null definition or SageType return null; only
        /// QUERYTOOBJECT is evaluated.
        /// </summary>
        public static T GetExtraDataPlaceHolderValueToObject<T>(ExtraData extraData, string placeHolder, string realText) where T : class
        {
            switch (extraData?.SageType?.ToUpper())
            {
                case "QUERYTOOBJECT":
                    return GetQueryValue<T>(extraData.SageID.Replace(placeHolder, realText));
            }
            return default(T);
        }

        #region API

        /// <summary>
        /// Runs only the text before the first semicolon and returns the first column of each row
        /// as a string.
        /// </summary>
        private static List<string> GetQueryValues(string query)
        {
            query = query.Split(';')[0];
            using (DataTable dt = SQLUtility.GetDataTable(query ?? ""))
            {
                return dt?.Rows?.Cast<DataRow>().Select(s => s[0].ToString()).ToList();
            }
        }

        public static void RunQuery(string query)
        {
            SQLUtility.ExecuteCommandScalar(query);
        }

        /// <summary>
        /// Deserialises the scalar result, read as JSON text, into T.
        /// </summary>
        public static T GetQueryValue<T>(string query) where T : class
        {
            return JsonConvert.DeserializeObject<T>(SQLUtility.ExecuteCommandScalar(query)?.ToString());
        }

        public static string GetQueryValueJson(string query)
        {
            return SQLUtility.ExecuteCommandScalar(query)?.ToString();
        }

        /// <summary>
        /// Runs the segment after the first semicolon, so the SageID must contain one. {itemID} is
        /// replaced in the SQL and again in each returned value.
        /// </summary>
        private static List<string> GetItemQueryValues(string query, string itemID)
        {
            query = query.Split(';')[1];
            using (DataTable dt = SQLUtility.GetDataTable(query.Replace("{itemID}", itemID) ?? ""))
            {
                return dt?.Rows?.Cast<DataRow>().Select(s => s[0].ToString().Replace("{itemID}", itemID).ToString()).ToList();
            }
        }

        private static List<string> GetColorValues()
        {
            var colors = new List<string>() { };

            var res = eCommerce.SmartApp.SageControllers.Color.GetList();
            if (res?.Status == HttpStatusCode.OK)
            {
                var data = res.Data as List<Color>;
                // TrimStart and TrimEnd with an empty array strip white space, so " Red" and "Red
                // " collapse into one entry. Entries with ColorID 0 or less are left out.
                if (data != null) colors = data.Where(x => x.ColorID > 0).Select(x => x.Description.TrimStart(new char[] { }).TrimEnd(new char[] { })).Distinct().ToList();
            }

            return colors;
        }

        /// <summary>
        /// Returns the same catalogue-wide list as GetColorValues; itemID does not narrow it.
        /// </summary>
        public static List<string> GetItemColorValues(string itemID)
        {
            return GetColorValues();
        }

        private static List<string> GetSizeValues()
        {
            var sizes = new List<string>() { };

            var res = eCommerce.SmartApp.SageControllers.Size.GetList();
            if (res?.Status == HttpStatusCode.OK)
            {
                var data = res.Data as List<Size>;
                // Same filtering as colors: SizeID above 0, white space trimmed, duplicates
                // removed.
                if (data != null) sizes = data.Where(x => x.SizeID > 0).Select(x => x.Description.TrimStart(new char[] { }).TrimEnd(new char[] { })).Distinct().ToList();
            }

            return sizes;
        }

        /// <summary>
        /// Returns the same catalogue-wide list as GetSizeValues; itemID does not narrow it.
        /// </summary>
        public static List<string> GetItemSizeValues(string itemID)
        {
            return GetSizeValues();
        }

        /// <summary>
        /// Group and extra-field lookups return empty lists, so ITEMGROUP and EXTRAFIELD
        /// definitions yield no values. Used as a Filter, they make VerifyItemRules reject the
        /// item.
        /// </summary>
        private static List<string> GetItemGroupValues(string groupName)
        {
            return new List<string>();
        }

        private static List<string> GetItemGroupValue(string groupName, int itemGroupID)
        {
            return new List<string>();
        }

        private static List<string> GetExtraFieldValues(string sageID)
        {
            return new List<string>();
        }

        private static List<string> GetExtraFieldValue(string extraFieldID, string itemID)
        {
            return new List<string>();
        }

        #endregion API
    }
}
