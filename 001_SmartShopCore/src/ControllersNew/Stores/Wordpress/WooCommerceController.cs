/*
 * Links the shop's families and items to WooCommerce categories and products over the WooCommerce
 * v3 REST API, and records each pairing as an extra-data record through ShopHelper. Lookups of an
 * existing link read the cached SyncController.UXSDExtraData list, filtered by Key1 "SHOP", Key2
 * equal to the current StoreID and the entity name. Every remote call is started on the shared
 * client and then blocked on with Wait, so each method finishes its request before returning.
 * Binding pulls remote products page by page and matches their SKUs against local items, while the
 * family methods read, write or delete categories and then update the matching record.
 */
namespace SmartShop.Core.ControllersNew.Stores.Wordpress
{
    using MoreLinq;
    using Newtonsoft.Json;
    using VelvaTo.Core.Helpers;
    using VelvaTo.Core.Models;
    using VelvaTo.Core.Utilities;
    using VelvaTo.XD.Utilities;
    using SmartShop.Core.HelpersNew;
    using SmartShop.Core.Models;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using WooCommerceNET;
    using WooCommerceNET.WooCommerce.v3;

    public partial class WooCommerceController : IStore<IDocumentFilter>
    {
        /// <summary>
        /// The single REST client built in the constructor and used by every method of the class.
        /// </summary>
        private readonly WCObject wc;

        /// <summary>
        /// Each item or variation record written during binding sets this to that write's result,
        /// so after a run it holds only the last result.
        /// </summary>
        public bool CanContinueWithSync { get; set; } = true;


        #region Base
        public WooCommerceController()
        {
            // ServicePointManager is process-wide, so this forces TLS 1.2 for every later HTTP
            // connection in the process, not just this client.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            WooCommerceRestAPI restAPI = new WooCommerceRestAPI(
                    eCommerce.Settings.Store.URL.TrimEnd('/') + "/wp-json/wc/v3/",
                    eCommerce.Settings.Store.AccessField1,
                    eCommerce.Settings.Store.AccessField2, false);
            restAPI.Debug = true;
            this.wc = new WCObject(restAPI);
        }

        public object BindItems()
        {
            try
            {
                // First pass: products created after the configured sync time, formatted as an
                // ISO-style timestamp for the "after" query parameter.
                this.BindItems(eCommerce.Settings.Sync.BindItemsSyncTime.ToString("yyyy-MM-ddTHH:mm:ss"));
                // Second pass: local items changed since the same time that still have no link. It
                // runs only if the first pass did not throw.
                this.BindItemsModified();
            }
            catch (Exception ex)
            {
                // The log line carries the variant setting because it decides how SKUs were
                // parsed, plus the inner exception message when there is one. The method always
                // returns null, whether or not an error was logged.
                string errorMessage = $"WooCommerceController.BindItems UseSmartVariants: {eCommerce.Settings.Import.Sage.UseSmartVariants}. Message: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}. StackTrace: {ex.StackTrace}.";
                eCommerce.SmartApp.Logger.Error(errorMessage);
            }
            return null;
        }
        private void BindItemsModified()
        {
            List<string> idsToBind = new List<string>();
            DateTime lastModifiedFilter = eCommerce.Settings.Sync.BindItemsSyncTime;
            string modifiedDateFilter = lastModifiedFilter.ToString("yyyy-MM-dd");
            string modifiedHourFilter = lastModifiedFilter.ToString("HH:mm:ss");
            // Picks items altered at or after the sync time that have no "Item" link for this
            // store yet. DtAlt is compared to the date and HrAlt to the time as a fraction of a
            // day: in SQL Server a time-only string cast to DATETIME falls on 1900-01-01, so
            // "12:00:00" becomes 0.5.
            using (DataTable dtGet = SQLUtility.GetDataTable(string.Format(@"
                    select 
                        s.ItemID
                    from Item s
                    where
                    (
                        s.DtAlt > '{2}' OR 
                        (s.DtAlt = '{2}' AND s.HrAlt >= CAST(CAST('{3}' AS DATETIME) AS FLOAT))
                    )
                    and
                    (
                        select count(ID) from UX_SD_ExtraData where EntityID = s.ItemID
                        and Entity = 'Item' and Key1 = '{0}' and Key2 = '{1}'
                    ) = 0
                ", "SHOP", eCommerce.Settings.StoreID.ToString(), modifiedDateFilter, modifiedHourFilter)))
            {
                // Rows with a null ItemID are dropped; the rest are added as strings.
                dtGet.Rows.Cast<DataRow>().Where(w => w["ItemID"] != DBNull.Value).ForEach((DataRow fe) =>
                {
                    idsToBind.Add(fe["ItemID"].ToString());
                });
            }
            if (idsToBind?.Count > 0)
            {
                // Without an "after" value this pages through the whole catalogue and keeps only
                // products whose SKU matches one of these ids.
                this.BindItems(idsToBind: idsToBind);
            }
        }
        /// <summary>
        /// Reads products 100 per page. "after" narrows the request by creation date, and
        /// "idsToBind" narrows the returned page locally.
        /// </summary>
        private void BindItems(string after = "", List<string> idsToBind = null)
        {
            int i = 0;
            Dictionary<string, string> dic = new Dictionary<string, string>();
            bool gotObjects = true;
            dic.Add("per_page", "100");
            if (!string.IsNullOrEmpty(after))
            {
                dic.Add("after", after);
            }
            // The placeholder "0" is replaced before the first request, because the loop
            // increments first, so paging starts at page 1.
            dic.Add("page", i.ToString());
            while (gotObjects)
            {
                dic["page"] = (++i).ToString();
                var result = this.wc.Product.GetAll(dic);
                result.Wait();
                var products = result.Result;
                if (idsToBind?.Count > 0)
                {
                    // Only products whose item part of the SKU equals a local ItemID are kept here;
                    // with variants on, the colour and size suffixes are left out of the comparison.
                    products = products.Where(w => w.sku != null && idsToBind.Contains(eCommerce.Settings.Import.Sage.UseSmartVariants ? string.Join("-", w.sku.Split('-').SkipLast(2)) : w.sku)).ToList();
                }
                // A product needs both a SKU and an id to be linked. Any other product is passed
                // over silently.
                products.ForEach((Product fe) =>
                {
                    if (!string.IsNullOrEmpty(fe.sku))
                    {
                        if (fe.id.HasValue)
                        {
                            string itemID = string.Empty;
                            short colorID = -1;
                            short sizeID = -1;
                            if (eCommerce.Settings.Import.Sage.UseSmartVariants)
                            {
                                string[] split = fe.sku.Split('-');
                                // With variants on, a SKU is read as "<itemID>-<colour>-<size>":
                                // "AB-12-3-7" gives item "AB-12", colour 3, size 7. A SKU with
                                // fewer than three dash-separated parts, or a non-numeric colour
                                // or size, is skipped and the remaining products are still bound.
                                if (split.Length < 3 || !short.TryParse(split[split.Length - 2], out colorID) || !short.TryParse(split[split.Length - 1], out sizeID))
                                {
                                    return;
                                }
                                itemID = string.Join("-", split.SkipLast(2));
                            }
                            else
                            {
                                itemID = fe.sku;
                            }
                            if (eCommerce.Settings.Import.Sage.UseSmartVariants)
                            {
                                // A variation is linked only when the local item has a stock line
                                // with the same item, colour and size. The link is keyed by the
                                // full SKU under entity "Variation".
                                var getItem = eCommerce.SmartApp.SageControllers.Item.Get(itemID);
                                dynamic getItemContent = getItem?.Status == HttpStatusCode.OK ? getItem.Data : null;
                                Item item = getItemContent;

                                if (item != null && item.Stock.Any(x => x.ItemID.Equals(itemID) && x.ColorID.Equals(colorID) && x.SizeID.Equals(sizeID)))
                                {
                                    this.CanContinueWithSync = ShopHelper.UpdateUXSDExtraDataRecord(new UX_SD_ExtraDataModel()
                                    {
                                        Entity = "Variation",
                                        EntityID = fe.sku,
                                        Value = fe.id.ToString(),
                                    });
                                }
                            }
                            else
                            {
                                // Without variants, the whole SKU is the item id, and the link is
                                // written under entity "Item" once the item lookup answers OK.
                                if (eCommerce.SmartApp.SageControllers.Item.Get(itemID)?.Status == HttpStatusCode.OK)
                                {
                                    this.CanContinueWithSync = ShopHelper.UpdateUXSDExtraDataRecord(new UX_SD_ExtraDataModel()
                                    {
                                        Entity = "Item",
                                        EntityID = itemID,
                                        Value = fe.id.ToString(),
                                    });
                                }
                            }
                        }
                    }
                });

                // The stop test uses the unfiltered page, so a page where no SKU matched does not
                // end paging. Only an empty page from the server does.
                gotObjects = result.Result.Count() > 0;
            }
        }
        /// <summary>
        /// Returns an empty list on every call.
        /// </summary>
        public List<string> GetItems()
        {
            return new List<string>();
        }
        public List<string> GetLocations()
        {
            return new List<string>();
        }
        /// <summary>
        /// Copies the configured document state into the WooCommerce status filter.
        /// </summary>
        private WooCommerceDocumentStatusFilter LoadSaleFilter(StoreImportDocumentSettings salesFilters)
        {
            return new WooCommerceDocumentStatusFilter()
            {
                status = salesFilters.DocumentState
            };
        }
        #endregion

        #region Family
        public bool ExistFamily(Family obj, string idStore)
        {

            var family = obj;
            int id;
            // A missing record or a non-numeric value leaves id at 0, which is treated as "not
            // linked".
            int.TryParse(SyncController.UXSDExtraData.FirstOrDefault(x => (x.Key1 == "SHOP"
                        && x.Key2 == eCommerce.Settings.StoreID.ToString()
                        && x.Entity == "Family")
                        && x.EntityID == family.FamilyID.ToString())?.Value, out id);

            if (id == 0)
            {
                return false;
            }



            var result = this.wc.Category.Get(id);
            result.Wait();
            var category = result.Result;
            if (category == null)
            {
                return false;
            }

            // A category only counts as existing if the server returns one with a positive id.
            return (category.id > 0);
        }
        /// <summary>
        /// Returns the boxed value false when no link is stored. Otherwise it returns whatever
        /// category the server sends back.
        /// </summary>
        public object GetFamily(Family obj)
        {
            var family = obj;
            int id;
            int.TryParse(SyncController.UXSDExtraData.FirstOrDefault(x => (x.Key1 == "SHOP"
                        && x.Key2 == eCommerce.Settings.StoreID.ToString()
                        && x.Entity == "Family")
                        && x.EntityID == family.FamilyID.ToString())?.Value, out id);

            if (id == 0)
            {
                return false;
            }



            var result = this.wc.Category.Get(id);
            result.Wait();
            return result.Result;
        }

        public bool PostFamily(Family obj, bool obj2, bool obj3)
        {
            var family = obj;
            var exist = obj2;

            List<string> ftpFileNames = new List<string>();


            WooCommerceNET.WooCommerce.v3.ProductCategory productCategory = new WooCommerceNET.WooCommerce.v3.ProductCategory();
            // When exist is false, the category currently stored under the linked id is fetched
            // first, so the update below starts from the server's copy.
            if (!exist)
            {
                int id;
                int.TryParse(SyncController.UXSDExtraData.FirstOrDefault(x => (x.Key1 == "SHOP"
                        && x.Key2 == eCommerce.Settings.StoreID.ToString()
                        && x.Entity == "Family")
                        && x.EntityID == family.FamilyID.ToString())?.Value, out id);

                var result = this.wc.Category.Get(id);
                result.Wait();
                productCategory = result.Result;
            }
            // Only letters, digits, spaces and hyphens stay in the slug. For example, a family id
            // "A_1/2" becomes "A12".
            productCategory.slug = new Regex("[^a-zA-Z0-9 -]").Replace(family.FamilyID.ToString(), "");
            productCategory.name = family.Description;

            int idParent;
            Int32.TryParse(SyncController.UXSDExtraData.FirstOrDefault(x => (x.Key1 == "SHOP"
                        && x.Key2 == eCommerce.Settings.StoreID.ToString()
                        && x.Entity == "Family")
                        && x.EntityID == family.ParentID.ToString())?.Value, out idParent);

            // The parent is the linked category of the parent family. With no link, idParent stays
            // 0, which makes the category top-level.
            productCategory.parent = (ulong)idParent;

            if (eCommerce.Settings.Sync.SyncImages)
            {
                // The image is set to an empty object first. It only gets a name and source when
                // the FTP upload succeeds, and the source is the FTP URL plus the file name.
                productCategory.image = new ProductCategoryImage();
                var familyImageFileName = new ImagesController().GetFileNamesFromFamilyImageFileNameMask(family);
                if (!string.IsNullOrWhiteSpace(familyImageFileName))
                {
                    List<string> familyImageFileNameList = new List<string>() { familyImageFileName };
                    if (FTPController.UploadImages(familyImageFileNameList, ref ftpFileNames, family.FamilyID.ToString()))
                    {
                        productCategory.image = new ProductCategoryImage()
                        {
                            name = Path.GetFileName(familyImageFileName),
                            src = eCommerce.Settings.FTP.URL.TrimEnd('/') + "/" + Path.GetFileName(familyImageFileName)
                        };
                    }
                }
            }

            try
            {
                Task<WooCommerceNET.WooCommerce.v3.ProductCategory> result = null;
                // A true exist sends an Add, and a false exist sends an Update to the fetched
                // category's id. Either way, the id the server returns is stored as the family's
                // link.
                if (exist)
                {
                    result = this.wc.Category.Add(productCategory);
                }
                else
                {
                    result = this.wc.Category.Update((int)productCategory.id.Value, productCategory);
                }
                result.Wait();

                return ShopHelper.UpdateUXSDExtraDataRecord(new UX_SD_ExtraDataModel()
                {
                    Entity = "Family",
                    EntityID = family.FamilyID.ToString(),
                    Value = result.Result.id.ToString()
                });
            }
            catch (Exception ex)
            {

                // Errors are logged under the current sync GUID with the inner exception. The
                // method then returns true regardless.
                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = "Family",
                    EntityID = family.FamilyID.ToString(),
                    Value = $"Erro: {ex.InnerException}"
                });


            }
            return true;
        }
        public bool DeleteFamily(Family obj, string idShop)
        {
            var family = obj;
            int id = -1;
            // An explicit shop id takes priority over the stored link. A non-numeric idShop throws
            // here, before the try block.
            if (string.IsNullOrEmpty(idShop))
            {
                int.TryParse(SyncController.UXSDExtraData.FirstOrDefault(x => (x.Key1 == "SHOP"
                            && x.Key2 == eCommerce.Settings.StoreID.ToString()
                            && x.Entity == "Family")
                            && x.EntityID == family.FamilyID.ToString())?.Value, out id);
            }
            else
            {
                id = Convert.ToInt32(idShop);
            }
            try
            {
                // Passes true as the force flag of the delete call. Any exception from the delete
                // or the record update is caught and ignored, and the method returns true.
                this.wc.Category.Delete(id, true).Wait();
                return ShopHelper.UpdateUXSDExtraDataRecord(new UX_SD_ExtraDataModel()
                {
                    Entity = "Family",
                    EntityID = family.FamilyID.ToString(),
                    Value = id.ToString()
                }, true);
            }
            catch (Exception)
            {
            }
            return true;
        }
        #endregion
        #region Item
        /// <summary>
        /// Works like GetFamily but for the "Item" link: it returns false when no product id is
        /// stored, otherwise the fetched product.
        /// </summary>
        public object GetItem(Item obj)
        {
            var item = obj;
            int id;
            int.TryParse(SyncController.UXSDExtraData.FirstOrDefault(x => (x.Key1 == "SHOP"
                        && x.Key2 == eCommerce.Settings.StoreID.ToString()
                        && x.Entity == "Item")
                        && x.EntityID == item.ItemID.ToString())?.Value, out id);

            if (id == 0)
            {
                return false;
            }

            var result = this.wc.Product.Get(id);
            result.Wait();


            return result.Result;
        }

        #endregion



    }
}
