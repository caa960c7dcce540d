/*
 * Pushes one local item to a WooCommerce store as a product and then as one variation per size and
 * color pair, blocking on each asynchronous API call. PostItem fills a Product from the item's
 * names, prices, stock, measures, family category, uploaded images and configured extra-data
 * mappings, then sends it through the wc client. Store IDs are read from and written back to the
 * shared SyncController.UXSDExtraData lookup, keyed by entity kinds such as Item, Family, Image,
 * ExtraData, Tag and Variation. The CanContinueWithSync field is set from each write to that
 * lookup and decides whether later steps run. Temporary image copies are deleted in a finally
 * block whatever the outcome, and any exception is logged and turns into a false result.
 */
using MoreLinq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VelvaTo.Core.Extensions;
using VelvaTo.Core.Models;
using VelvaTo.Core.Utilities;
using SmartShop.Core.HelpersNew;
using SmartShop.Core.Models;
using SmartShop.Core.Models.WooCommerce;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Attribute = SmartShop.Core.Models.WooCommerce.Attribute;
using WooCommerceNET.WooCommerce.v3;
using System.Reflection;

namespace SmartShop.Core.ControllersNew.Stores.Wordpress
{
    public partial class WooCommerceController : IStore<IDocumentFilter>
    {
        /// <summary>
        /// Returns true when the product and every variation it reaches were sent and their store
        /// IDs recorded. It returns false when recording an ID reports failure or any exception is
        /// thrown. The path taken depends on IsUpdateOperation and VisibileOnStore, and on the Sync
        /// flags in eCommerce.Settings (SyncVariants, SyncImages, SyncExtraData, SyncPrices,
        /// SyncStocks), which switch whole sections on or off.
        /// </summary>
        public bool PostItem(Item obj, bool IsUpdateOperation, bool VisibileOnStore, bool bUpdateExport, bool bUpdateCategory = false)
        {
            // Holds the full paths of the uniquely named image copies made for upload; the finally
            // block deletes every path in it, so it is declared outside the try to stay visible
            // there.
            List<string> listToRemoveFiles = new List<string>();

            try
            {
                var item = obj;

                bool isUpdateOperation = IsUpdateOperation;
                bool VisibleOnStore = VisibileOnStore;

                var responseWrapper = new List<string>();

                Product storedItem = new Product();

                // When IsUpdateOperation is false, the product already in the store is fetched and
                // used as the starting object, so fields not set below keep their stored values.
                // When it is true, a fresh empty Product is filled instead.
                if (!isUpdateOperation)
                {
                    // The store product ID is looked up by shop, store ID, the Item entity and the
                    // item ID. If no record matches or the value is not a number, TryParse leaves
                    // productId at 0 and that 0 is passed to Get.
                    int.TryParse(SyncController.UXSDExtraData.Where(x => x.Key1 == "SHOP" &&
                                                                        x.Key2 == eCommerce.Settings.StoreID.ToString() &&
                                                                        x.Entity == "Item" &&
                                                                        x.EntityID == item.ItemID.ToString()).FirstOrDefault()?.Value, out int productId);

                    // Wait blocks until the request finishes; an error in the call surfaces as an
                    // exception here and is caught by the outer catch.
                    var storedItemTask = wc.Product.Get(productId);
                    storedItemTask.Wait();

                    storedItem = storedItemTask.Result;
                }

                // localItem and storedItem point to the same Product object, so changes made
                // through either name, including the reflection case further down, end up in the
                // object that is sent.
                var localItem = storedItem;
                // With no name in the export language (XD keeps one description), the item's
                // description is used.
                localItem.name = obj.ItemNames?.FirstOrDefault(x => x.LanguageID == eCommerce.Settings.Export.Item.LanguageID)?.Description ?? obj.Description;

                // Keeps only ASCII letters, digits, spaces and hyphens of the item ID; for example
                // "AB.12/3" becomes "AB123".
                localItem.slug = new Regex(@"[^a-zA-Z0-9 -]").Replace(obj.ItemID, "");

                // Without SyncVariants the type is left as it was, which for a fetched product is
                // its stored type and for a new one is unset. With it, any color or size makes the
                // product variable.
                if (eCommerce.Settings.Sync.SyncVariants)
                {
                    //simple or variable?
                    localItem.type = "simple";
                    if (obj.ItemColors?.Count > 0 ||
                        obj.ItemSizes?.Count > 0)
                        localItem.type = "variable";
                }

                localItem.status = "publish";
                localItem.featured = false;
                // Only catalog visibility depends on VisibileOnStore; status is always publish and
                // featured always false.
                localItem.catalog_visibility = VisibleOnStore ? "visible" : "hidden";

                // Uses the same lookup as the name, so description and name start out equal.
                // Extra-data mappings of type DESCRIPTION or TITLE can overwrite either one later.
                localItem.description = obj.ItemNames?.FirstOrDefault(x => x.LanguageID == eCommerce.Settings.Export.Item.LanguageID)?.Description ?? obj.Description;
                localItem.short_description = obj.ItemNames?.FirstOrDefault(x => x.LanguageID == eCommerce.Settings.Export.Item.LanguageID)?.ShortDescription;
                // The "-0-0" suffix follows the ItemID-ColorID-SizeID pattern used for variation
                // SKUs, with both color and size at 0 for the parent product.
                localItem.sku = obj.ItemID.ToString() + "-0-0";

                // Price and stock are filled on localItem by PostItemPrice and PostItemStock,
                // called on new controller instances. manage_stock is set to false just before the
                // stock call, so whatever PostItemStock assigns to it wins.
                new WooCommerceController().PostItemPrice(obj, localItem);

                localItem.manage_stock = false;
                new WooCommerceController().PostItemStock(obj, localItem, isUpdateOperation);

                localItem.backorders = "no";
                localItem.sold_individually = false;
                // Each measure is multiplied by 100 and turned into a string; for example a
                // MeasureDepth of 0.25 becomes "25" as the height.
                localItem.weight = (decimal?)obj.GrossWeight;
                localItem.dimensions = new ProductDimension()
                {
                    height = Convert.ToString(obj.MeasureDepth * 100),
                    width = Convert.ToString(obj.MeasureWidth * 100),
                    length = Convert.ToString(obj.MeasureLength * 100)
                };
                localItem.shipping_class = string.Empty;
                localItem.reviews_allowed = true;

                //gets the category associated with the item
                if (int.TryParse(SyncController.UXSDExtraData.Where(x => x.Key1 == "SHOP" &&
                                                                        x.Key2 == eCommerce.Settings.StoreID.ToString() &&
                                                                        x.Entity == "Family" &&
                                                                        x.EntityID == obj.FamilyID.ToString()).FirstOrDefault()?.Value, out int categoryID))
                {
                    // The item's family is mapped to a single store category. If no Family record
                    // parses, categories are left untouched, which for a fetched product keeps its
                    // stored categories.
                    localItem.categories = new List<ProductCategoryLine>() { new ProductCategoryLine() { id = (ulong)categoryID } };
                }

                // With SyncImages on, the product's image list is rebuilt from scratch from the
                // files found by the primary and other masks. The list is set even when no file is
                // found or the upload fails.
                if (eCommerce.Settings.Sync.SyncImages)
                {
                    localItem.images = new List<ProductImage>();
                    var imgController = new ImagesController();
                    //merge primary and other image filenames mask lists
                    var fileNamesList = new List<string>();
                    // Both the primary and the other masks are upper-cased and resolved through
                    // GetFileNamesFromPrimaryImageFileNameMask; a null result from either is
                    // skipped.
                    var primaryImagesNamesList = imgController.GetFileNamesFromPrimaryImageFileNameMask(item, eCommerce.Settings.Export.Item.PrimaryImageFileNameMask.ToUpper());
                    var otherImagesNamesList = imgController.GetFileNamesFromPrimaryImageFileNameMask(item, eCommerce.Settings.Export.Item.OtherImageFileNameMask.ToUpper());

                    if (primaryImagesNamesList != null)
                        fileNamesList.AddRange(primaryImagesNamesList);

                    if (otherImagesNamesList != null)
                        fileNamesList.AddRange(otherImagesNamesList);

                    // Each source image is copied next to itself under a name with the current
                    // tick count added. A failure on one file is logged and that file is left out,
                    // but the other files are still copied.
                    foreach (var fileNameItem in fileNamesList)
                    {
                        try
                        {
                            //generate a unique name to resolve the image name problem with IIS cache
                            var extension = Path.GetExtension(fileNameItem);
                            var itemFileName = Path.GetFileNameWithoutExtension(fileNameItem);
                            // For example "photo.jpg" becomes the normalized "photo" plus "_", the
                            // tick count and ".jpg". Because the ticks change on every run, each
                            // sync uploads files under new names.
                            var uniqueFileName = string.Format("{0}_{1}{2}", ShopHelper.NormalizeString(itemFileName), DateTime.UtcNow.Ticks, extension);
                            var destinyPath = Path.Combine(Path.GetDirectoryName(fileNameItem), uniqueFileName);
                            File.Copy(fileNameItem, destinyPath, true);
                            // A path is added only after its copy succeeds, so the finally block
                            // deletes only files this method created, never the source images.
                            listToRemoveFiles.Add(destinyPath);
                        }
                        catch (Exception ex)
                        {
                            eCommerce.SmartApp.Logger.Error(ex, $"Error generating unique image filename for {fileNameItem}. Error: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}. StackTrace: {ex.StackTrace}");
                        }
                    }

                    if (eCommerce.Settings.Debug)
                    {
                        eCommerce.SmartApp.Logger.Info("Log images." +
                                                    $"Num imagems: {listToRemoveFiles.Count()};" +
                                                    "PrimaryImageFileNameMask: " + eCommerce.Settings.Export.Item.PrimaryImageFileNameMask + ";" +
                                                    "ImagesFolderPath: " + eCommerce.Settings.Export.Item.ImagesFolderPath + ";" +
                                                    "ItemID: " + item.ItemID + ";" +
                                                    "ItemPictureName: " + item.ItemPictureName);
                    }
                    // Only the copies are uploaded, not the source files. If the upload reports
                    // failure, no image entries are added and localItem.images stays empty.
                    if (FTPController.UploadImages(listToRemoveFiles, ref responseWrapper, item.ItemID.ToString()))
                    {
                        // Positions follow the order of listToRemoveFiles, primary-mask files
                        // first; for three uploaded files they are 0, 1 and 2.
                        var imgPosition = 0;

                        //images need a order also
                        foreach (var filename in listToRemoveFiles)
                        {
                            List<string> altValues = null;
                            // The first extra-data mapping with StoreType IMAGENAME and SageType
                            // QUERY, if any, supplies the image name. Only its first value is
                            // used, and the same value is given to every image of the item.
                            var altExtraData = eCommerce.Settings.ExtraData.Where(x => x.StoreType.ToUpper() == "IMAGENAME" && x.SageType.ToUpper() == "QUERY").FirstOrDefault();

                            var fileNameOnly = Path.GetFileName(filename);

                            if (altExtraData != null)
                            {
                                altValues = new SageController().GetExtraDataItemValues(altExtraData, item);
                            }

                            // A stored image ID is reused only when an Image record for this item
                            // has an OtherValue equal to the file name, ignoring case. Otherwise
                            // id stays null. src is the configured FTP URL with trailing slashes
                            // trimmed, a single slash and the file name.
                            localItem.images.Add(new ProductImage() 
                            { 
                                id = long.TryParse(SyncController.UXSDExtraData.Where(w => w.Entity == "Image" && w.EntityID == item.ItemID.ToString() && w.OtherValue.ToLower() == fileNameOnly.ToLower()).FirstOrDefault()?.Value, out long imgID) ? imgID : default(long?),
                                name = altValues != null ? altValues.FirstOrDefault() : fileNameOnly,
                                src = eCommerce.Settings.FTP.URL.TrimEnd('/') + "/" + fileNameOnly ,
                                position = imgPosition
                            }); 

                            imgPosition++;
                        }

                        //clean the imagetable to ensure there are no non-existing files
                        SyncController.UXSDExtraData.Where(w => w.Entity == "Image" && w.EntityID == item.ItemID.ToString()).ForEach(fe =>
                        {
                            // Any Image record of this item whose OtherValue no longer matches the
                            // file name of an image just added is passed to
                            // UpdateUXSDExtraDataRecord with all three flags set to true.
                            if (!localItem.images.Select(s => Path.GetFileName(s.src).ToLower()).Contains(fe.OtherValue.ToLower()))
                            {
                                //delete unused filenames also
                                ShopHelper.UpdateUXSDExtraDataRecord(new UX_SD_ExtraDataModel()
                                {
                                    Entity = "Image",
                                    EntityID = item.ItemID.ToString(),
                                    OtherValue = fe.OtherValue
                                }, true, true, true);
                            }
                        });
                    }
                }

                // With SyncExtraData on, attributes, tags, meta data and upsell and cross-sell
                // lists are replaced by new empty lists. Each configured mapping then fills them,
                // so store values not produced by a mapping are dropped.
                if (eCommerce.Settings.Sync.SyncExtraData)
                {
                    localItem.attributes = new List<ProductAttributeLine>();
                    localItem.tags = new List<ProductTagLine>();
                    localItem.meta_data = new List<WooCommerceNET.WooCommerce.v2.ProductMeta>();
                    localItem.upsell_ids = new List<int>();
                    localItem.cross_sell_ids = new List<int>();

                    foreach (var extraData in eCommerce.Settings.ExtraData)
                    {
                        // A mapping that yields null or no values is skipped entirely, whatever
                        // its store type.
                        var productValuesFromExtraData = new SageController().GetExtraDataItemValues(extraData, item)?.ToList();

                        if (productValuesFromExtraData != null && productValuesFromExtraData.Any())
                        {
                            // Mappings whose SageType is Color or Size, ignoring case, create
                            // attributes flagged for use in variations.
                            bool isExtraDataForVariations = false;
                            if (extraData.SageType.Equals("Color", StringComparison.InvariantCultureIgnoreCase) || extraData.SageType.Equals("Size", StringComparison.InvariantCultureIgnoreCase))
                                isExtraDataForVariations = true;

                            // The variable is reset to 0 for every mapping. The METADATA case
                            // reads it without any lookup, so its meta entries always carry id 0.
                            int associationID = 0;

                            // StoreType is compared upper-cased. A type not listed below, such as
                            // IMAGENAME, COLORFILTER or SIZEFILTER, does nothing in this loop.
                            switch (extraData.StoreType.ToUpper())
                            {
                                // PostExtraData is called before the lookup, so the attribute's
                                // store ID is read from the ExtraData record keyed by
                                // StoreTypeName. If no such record parses, the attribute line gets
                                // id 0. All mapped values become its options.
                                case "ATTRIBUTE":
                                    eCommerce.Store.PostExtraData(extraData, productValuesFromExtraData);

                                    int.TryParse(SyncController.UXSDExtraData.Where(x => x.Key1 == "SHOP" &&
                                                                        x.Key2 == eCommerce.Settings.StoreID.ToString() &&
                                                                        x.Entity == "ExtraData" &&
                                                                        x.EntityID == extraData.StoreTypeName).FirstOrDefault()?.Value, out associationID);

                                    localItem.attributes.Add(new ProductAttributeLine() { id = (ulong)associationID, options = productValuesFromExtraData, variation = isExtraDataForVariations, visible = true });
                                    break;
                                case "TAG":
                                    foreach (var value in productValuesFromExtraData)
                                    {
                                        // Each value maps to a tag record keyed by the lower-cased
                                        // StoreTypeName, a hyphen and the value, for example
                                        // "brand-acme". An unmatched value still adds a tag line,
                                        // with id 0.
                                        int.TryParse(SyncController.UXSDExtraData.Where(x => x.Key1 == "SHOP" &&
                                                                        x.Key2 == eCommerce.Settings.StoreID.ToString() &&
                                                                        x.Entity == "Tag" &&
                                                                        x.EntityID == extraData.StoreTypeName.ToLower() + "-" + value).FirstOrDefault()?.Value, out associationID);

                                        localItem.tags.Add(new ProductTagLine() { id = (ulong)associationID });
                                    }

                                    break;
                                case "METADATA":
                                    localItem.meta_data.Add(new WooCommerceNET.WooCommerce.v2.ProductMeta() { id = (ulong)associationID, key = extraData.StoreTypeName, value = productValuesFromExtraData.FirstOrDefault() });
                                    break;
                                // DESCRIPTION, TITLE and SHORTDESCRIPTION keep only the first
                                // mapped value and overwrite what was set from the item names
                                // earlier.
                                case "DESCRIPTION":
                                    localItem.description = productValuesFromExtraData.FirstOrDefault();
                                    break;
                                case "TITLE":
                                    localItem.name = productValuesFromExtraData.FirstOrDefault();
                                    break;
                                case "SHORTDESCRIPTION":
                                    localItem.short_description = productValuesFromExtraData.FirstOrDefault();
                                    break;
                                // Each value must be numeric. Convert.ToInt32 throws on text such
                                // as "A12", and the outer catch then ends the whole item with
                                // false.
                                case "UPSELL":
                                    localItem.upsell_ids.Clear();
                                    foreach (var upsellItem in productValuesFromExtraData)
                                    {
                                        localItem.upsell_ids.Add(Convert.ToInt32(upsellItem));
                                    }
                                    break;
                                case "CROSSSELL":
                                    localItem.cross_sell_ids.Clear();
                                    foreach (var crossSellItem in productValuesFromExtraData)
                                    {
                                        localItem.cross_sell_ids.Add(Convert.ToInt32(crossSellItem));
                                    }
                                    break;
                                // Replaces the family category set earlier. Values are matched,
                                // ignoring case, against records whose Entity contains "Category",
                                // and unmatched values are skipped, so the list can end up empty.
                                case "CATEGORIES":
                                    localItem.categories = new List<ProductCategoryLine>();
                                    foreach (var value in productValuesFromExtraData)
                                    {
                                        if (int.TryParse(SyncController.UXSDExtraData.Where(x => x.Key1 == "SHOP" &&
                                                                            x.Key2 == eCommerce.Settings.StoreID.ToString() &&
                                                                            x.Entity.Contains("Category") &&
                                                                            x.EntityID.ToLower() == value.ToLower()).FirstOrDefault()?.Value, out associationID))
                                        {
                                            localItem.categories.Add(new ProductCategoryLine() { id = (ulong)Convert.ToInt64(associationID) });
                                        }
                                    }
                                    break;
                                // Each value is expected to be a JSON array of categories. Every
                                // top-level entry is handed to SyncCategoryRecursive with no
                                // parent; this case changes no field of the product itself.
                                case "POSTEXTRADATACATEGORIES":
                                    //store the json in the ux_sd_extradata
                                    foreach (var categoryJson in productValuesFromExtraData)
                                    {
                                        //deserialize the json
                                        List<SmartShop.Core.Models.WooCommerce.ProductCategory> categoryObj = null;
                                        try
                                        {
                                            // A value that is not valid JSON for the category list
                                            // throws here. It is recorded in the sync log with the
                                            // raw JSON as EntityID and skipped, so later values of
                                            // the same mapping still run.
                                            categoryObj = JsonConvert.DeserializeObject<List<SmartShop.Core.Models.WooCommerce.ProductCategory>>(categoryJson);
                                        }
                                        catch (Exception ex)
                                        {
                                            var syncLog = new UX_SD_SyncLogsModel
                                            {
                                                Key1 = "SHOP",
                                                Key2 = SyncController.SyncGUID.ToString(),
                                                Entity = "Category",
                                                EntityID = categoryJson,
                                                Value = $"Error deserializing categories. Error: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}. StackTrace: {ex.StackTrace}"
                                            };

                                            ShopHelper.AddSyncLog(syncLog);

                                            eCommerce.SmartApp.Logger.Error(ex);

                                            //continue in order to not break in case of error
                                            continue;
                                        }

                                        // DeserializeObject returns null for the JSON literal
                                        // null, and this check skips that case.
                                        if (categoryObj != null)
                                        {
                                            //recusively compare and add
                                            foreach (var globalCategory in categoryObj)
                                            {
                                                //insert missing categories
                                                SmartShop.Core.Models.WooCommerce.ProductCategory categoryItem = globalCategory;
                                                ulong? parentCategoryID = null;

                                                SyncCategoryRecursive(categoryItem, parentCategoryID);
                                            }
                                        }
                                    }

                                    break;
                                // Sets a public Product property whose name matches StoreTypeName,
                                // ignoring case, to the first mapped value, which is a string.
                                case "DINAMIC_PROPERTY_SIMPLE":
                                    var extraDataValue = productValuesFromExtraData.FirstOrDefault();

                                    // storedItem is never null at this point because it is created
                                    // at the start of the method, so in practice only an empty
                                    // StoreTypeName takes the else branch.
                                    if (!string.IsNullOrEmpty(extraData.StoreTypeName) && storedItem != null)
                                    {
                                        // BindingFlags.IgnoreCase lets a StoreTypeName such as
                                        // "Sku" match the sku property.
                                        PropertyInfo prop = storedItem.GetType().GetProperty(extraData.StoreTypeName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);

                                        if (prop != null && prop.CanWrite)
                                        {
                                            // The value is passed as a string. A property of
                                            // another type, such as a number, makes SetValue
                                            // throw, and the outer catch ends the item with false.
                                            prop.SetValue(storedItem, extraDataValue, null);
                                        }
                                        else
                                        {
                                            // A missing or read-only property is only logged to
                                            // the sync log and the item continues.
                                            var syncLog = new UX_SD_SyncLogsModel
                                            {
                                                Key1 = "SHOP",
                                                Key2 = SyncController.SyncGUID.ToString(),
                                                Entity = "Item",
                                                EntityID = item.ItemID,
                                                Value = $"Dynamic property not found or not writable. StoreTypeName: {extraData.StoreTypeName}. ItemID: {item.ItemID}. Value: {extraDataValue}"
                                            };

                                            ShopHelper.AddSyncLog(syncLog);
                                        }
                                    }
                                    else
                                    {
                                        var syncLog = new UX_SD_SyncLogsModel
                                        {
                                            Key1 = "SHOP",
                                            Key2 = SyncController.SyncGUID.ToString(),
                                            Entity = "Item",
                                            EntityID = item.ItemID,
                                            Value = $"Dynamic property not set. StoreTypeName is null or empty. ItemID: {item.ItemID}. StoreTypeName: {extraData.StoreTypeName}. Value: {extraDataValue}"
                                        };

                                        ShopHelper.AddSyncLog(syncLog);
                                    }

                                    break;
                            }
                        }
                    }

                    //Attributes     
                    var productAttributes = SageController.GetExtraDataPlaceHolderValueToObject<List<Attribute>>(eCommerce.Settings.ExtraData.Where(x => x.StoreType.Equals("Attribute", StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault(), "{itemID}", obj.ItemID.ToString());
                    // The first mapping with StoreType Attribute is used again here with the
                    // {itemID} placeholder and this item's ID. Each returned entry with a
                    // non-empty Value adds a named, visible, non-variation attribute after the
                    // mapped attribute lines.
                    if (productAttributes != null && productAttributes.Any())
                    {
                        productAttributes.Where(w => !string.IsNullOrEmpty(w.Value)).ForEach(fe =>
                        {
                            localItem.attributes.Add(new ProductAttributeLine()
                            {
                                name = fe.Name,
                                variation = false,
                                options = new List<string>() { fe.Value },
                                visible = true
                            });
                        });
                    }
                }

                Task<Product> storeItemWrapper = null;

                if (eCommerce.Settings.Debug)
                    eCommerce.SmartApp.Logger.Info($"Post item: {JsonConvert.SerializeObject(localItem)}");

                // When IsUpdateOperation is true, the product is sent with Add. When it is false,
                // the fetched product is sent with Update under its stored id.
                if (isUpdateOperation)
                    storeItemWrapper = wc.Product.Add(localItem);
                else
                    storeItemWrapper = wc.Product.Update((int)storedItem.id, localItem);

                // Blocking here means storedItem holds the store's reply, including the product id
                // and image ids, before the ID records below are written.
                storeItemWrapper.Wait();
                storedItem = storeItemWrapper.Result;

                if (eCommerce.Settings.Debug)
                    eCommerce.SmartApp.Logger.Info($"Post item result: {JsonConvert.SerializeObject(storedItem)}");

                // The store's product id is recorded under the Item entity. The boolean result of
                // this write sets CanContinueWithSync, and when it is false the method returns
                // false before any variation is touched.
                CanContinueWithSync = ShopHelper.UpdateUXSDExtraDataRecord(new UX_SD_ExtraDataModel { Entity = "Item", EntityID = obj.ItemID.ToString(), Value = storeItemWrapper.Result.id.ToString() });

                if (CanContinueWithSync)
                {
                    // Each image in the store's reply is recorded under this item. The name is
                    // HTML-decoded, lower-cased and passed through ReplaceHTMLCharacters to form
                    // OtherValue, and the image id becomes Value; the image step above matches
                    // file names against these OtherValue entries.
                    storedItem?.images.ForEach(fe =>
                    {
                        ShopHelper.UpdateUXSDExtraDataRecord(new UX_SD_ExtraDataModel
                        {
                            Entity = "Image",
                            EntityID = obj.ItemID.ToString(),
                            OtherValue = WebUtility.HtmlDecode(fe.name).ToLower().ReplaceHTMLCharacters(),
                            Value = fe.id.ToString()
                        });
                    });
                }

                if (CanContinueWithSync)
                {
                    // Variations are built only when SyncVariants is on and ItemColors is not
                    // null. The item must also have at least one color or at least one size.
                    if (eCommerce.Settings.Sync.SyncVariants &&
                        obj.ItemColors != null && (obj.ItemColors.Any() || obj.ItemSizes != null && obj.ItemSizes.Any()))
                    {
                        // At least one mapping with SageType Color or Size must exist, ignoring
                        // case, or no variation is sent and the method still returns true.
                        if (eCommerce.Settings.ExtraData.Any(x => x.SageType.Equals("Color", StringComparison.InvariantCultureIgnoreCase)) ||
                            eCommerce.Settings.ExtraData.Any(x => x.SageType.Equals("Size", StringComparison.InvariantCultureIgnoreCase)))
                        {
                            // An empty color or size list gets a single entry with ID 0, so the
                            // nested loops below always run at least once. For example, two colors
                            // and no sizes give two variations, with SKUs ending in "-0".
                            if (!obj.ItemColors.Any())
                                obj.ItemColors?.Add(new ItemColor { ColorID = 0 });

                            if (!obj.ItemSizes.Any())
                                obj.ItemSizes?.Add(new ItemSize { SizeID = 0 });

                            // The first COLORFILTER and SIZEFILTER mappings supply IDs to skip.
                            // When a mapping is missing, its list stays empty and nothing is
                            // skipped.
                            var colorFilterExtraData = eCommerce.Settings.ExtraData.FirstOrDefault(x => x.StoreType.Equals("COLORFILTER", StringComparison.InvariantCultureIgnoreCase));
                            var colorFilterValues = new List<string>();
                            if (colorFilterExtraData != null)
                                colorFilterValues = new SageController().GetExtraDataItemValues(colorFilterExtraData, item);

                            var sizeFilterExtraData = eCommerce.Settings.ExtraData.FirstOrDefault(x => x.StoreType.Equals("SIZEFILTER", StringComparison.InvariantCultureIgnoreCase));
                            var sizeFilterValues = new List<string>();
                            if (sizeFilterExtraData != null)
                                sizeFilterValues = new SageController().GetExtraDataItemValues(sizeFilterExtraData, item);

                            // Only the first value is used, split on ';'. For example "3;7" skips
                            // ColorID 3 and 7; a missing value gives an empty list.
                            var existingColors = colorFilterValues.FirstOrDefault()?.Split(';').ToList();
                            var existingSizes = sizeFilterValues.FirstOrDefault()?.Split(';').ToList();

                            if (existingColors == null)
                                existingColors = new List<string>();

                            if (existingSizes == null)
                                existingSizes = new List<string>();

                            // With more than one entry and UseCustomWindowsOrder on, colors and
                            // sizes are sorted naturally by description, so "S2" comes before
                            // "S10". Otherwise they are sorted by SequenceNumber.
                            var colors = obj.ItemColors?.Count > 1 && eCommerce.Settings.Export.Item.UseCustomWindowsOrder ?
                                            obj.ItemColors?.OrderByNatural(x => x.Color.Description) : 
                                            obj.ItemColors?.OrderBy(x => x.SequenceNumber);

                            var sizes = obj.ItemSizes?.Count > 1 && eCommerce.Settings.Export.Item.UseCustomWindowsOrder ?
                                        obj.ItemSizes?.OrderByNatural(x => x.Size.Description) : 
                                        obj.ItemSizes?.OrderBy(x => x.SequenceNumber);

                            // Sizes form the outer loop. A size in the size filter is skipped with
                            // all its colors, and a color in the color filter is skipped for every
                            // size.
                            foreach (var sizeVariant in sizes)
                            {
                                //first sizes
                                if (!existingSizes.Contains(sizeVariant.SizeID.ToString()))
                                    foreach (var colorVariant in colors)
                                    {
                                        //then colors (better perfomance)
                                        if (CanContinueWithSync)
                                        {
                                            // CanContinueWithSync is checked before each color. It
                                            // holds the result of the previous variation's ID
                                            // write, so one failed write stops the method with
                                            // false at the next pair.
                                            if (!existingColors.Contains(colorVariant.ColorID.ToString()))
                                            {
                                                bool isCreateOperation = true;

                                                // The variation record key is ItemID-ColorID-SizeID,
                                                // the same string used as the SKU. Only a parsed ID
                                                // above 0 turns the step into an update.
                                                if (int.TryParse(SyncController.UXSDExtraData.Where(x => x.Key1 == "SHOP" &&
                                                            x.Key2 == eCommerce.Settings.StoreID.ToString() &&
                                                            x.Entity == "Variation" &&
                                                            x.EntityID == $"{obj.ItemID.ToString()}-{colorVariant.ColorID}-{sizeVariant.SizeID}").FirstOrDefault()?.Value, out int variantId))
                                                {
                                                    if (variantId > 0)
                                                    {
                                                        isCreateOperation = false;
                                                    }
                                                }

                                                var variationUniqueKeyWrapper = new Variation();

                                                // For an update, the stored variation is fetched
                                                // under the parent product id and used as the base,
                                                // so its id is available for the Update call below.
                                                if (!isCreateOperation)
                                                {
                                                    var storedVariationTask = wc.Product.Variations.Get(variantId, (int)storedItem.id);
                                                    storedVariationTask.Wait();

                                                    variationUniqueKeyWrapper = storedVariationTask.Result;
                                                }

                                                // The variation's description is copied from the
                                                // product as the store returned it.
                                                variationUniqueKeyWrapper.description = storedItem.description;
                                                variationUniqueKeyWrapper.sku = $"{obj.ItemID.ToString()}-{colorVariant.ColorID}-{sizeVariant.SizeID}"; //unique id for the sage in the variation

                                                // Regular and sale price are both set to the
                                                // tax-included or the unit price, depending on
                                                // TaxIncludedPrice. A price of 0 clears the sale
                                                // price to null, while the regular price stays 0.
                                                if (eCommerce.Settings.Sync.SyncPrices || eCommerce.Settings.Sync.SyncPricesV2)
                                                {
                                                    variationUniqueKeyWrapper.regular_price = (decimal)(eCommerce.Settings.Export.Item.TaxIncludedPrice ? item.TaxIncludedPrice : item.UnitPrice);
                                                    variationUniqueKeyWrapper.sale_price = (decimal)(eCommerce.Settings.Export.Item.TaxIncludedPrice ? item.TaxIncludedPrice : item.UnitPrice);

                                                    if (variationUniqueKeyWrapper.sale_price == 0)
                                                        variationUniqueKeyWrapper.sale_price = null;
                                                }

                                                variationUniqueKeyWrapper.manage_stock = false;

                                                // Stock management is off unless a stock sync flag
                                                // is on, in which case it follows the item's
                                                // StockManagement setting.
                                                if (eCommerce.Settings.Sync.SyncStocks || eCommerce.Settings.Sync.SyncStocksV2)
                                                {
                                                    variationUniqueKeyWrapper.manage_stock = obj.StockManagement;

                                                    // Only stock rows for this item, color and size in
                                                    // one of the configured warehouses count. For
                                                    // example, rows of 4.0 and 2.5 in two listed
                                                    // warehouses sum to 6.5, and the int cast makes that
                                                    // 6.
                                                    var variantStock = obj.Stock.Where(x => x.ItemID == obj.ItemID && x.ColorID == colorVariant.ColorID && x.SizeID == sizeVariant.SizeID)
                                                                                .Where(xx => eCommerce.Settings.Export.Item.WarehouseIDs.Contains(xx.WarehouseID));

                                                    if (eCommerce.Settings.Export.Item.UsePhysicalStock)
                                                        variationUniqueKeyWrapper.stock_quantity = (int)variantStock.Sum(xxx => xxx.PhysicalQty);
                                                    else
                                                        variationUniqueKeyWrapper.stock_quantity = (int)variantStock.Sum(xxx => xxx.AvailableQty);

                                                    // Any quantity of 0 or less, including an empty sum,
                                                    // marks the variation out of stock.
                                                    variationUniqueKeyWrapper.stock_status = variationUniqueKeyWrapper.stock_quantity > 0 ? "instock" : "outofstock";
                                                }

                                                variationUniqueKeyWrapper.backorders = "no";
                                                variationUniqueKeyWrapper.weight = (decimal?)obj.GrossWeight;
                                                variationUniqueKeyWrapper.dimensions = new VariationDimension()
                                                {
                                                    height = Convert.ToString(obj.MeasureDepth * 100),
                                                    width = Convert.ToString(obj.MeasureWidth * 100),
                                                    length = Convert.ToString(obj.MeasureLength * 100)
                                                };
                                                variationUniqueKeyWrapper.shipping_class = string.Empty;

                                                // Only the first file found for the color is used as
                                                // the variation image. These files are uploaded
                                                // under their own names, not copied, so the finally
                                                // block does not delete them.
                                                if (eCommerce.Settings.Sync.SyncImages)
                                                {
                                                    //get the variant image for the particular color
                                                    var listVariantImagesFiles = new ImagesController().GetFileNamesFromVariantsImageFileNameMask(item, colorVariant.ColorID);
                                                    // An empty file list skips the upload, and a failed
                                                    // upload leaves the image field as it was; for a
                                                    // fetched variation that keeps its stored image.
                                                    if (listVariantImagesFiles.Count > 0 && FTPController.UploadImages(listVariantImagesFiles, ref responseWrapper, item.ItemID.ToString()))
                                                    {
                                                        variationUniqueKeyWrapper.image = new VariationImage()
                                                        {
                                                            name = Path.GetFileName(listVariantImagesFiles.FirstOrDefault()),
                                                            src = eCommerce.Settings.FTP.URL.TrimEnd('/') + "/" + Path.GetFileName(listVariantImagesFiles.FirstOrDefault())
                                                        };
                                                    }
                                                }

                                                // The attribute list is rebuilt for every variation.
                                                // A color or size ID of 0 adds no attribute, so
                                                // placeholder entries create variations without that
                                                // dimension.
                                                variationUniqueKeyWrapper.attributes = new List<VariationAttribute>();

                                                if (colorVariant.ColorID > 0)
                                                {
                                                    var extraDataVariant = eCommerce.Settings.ExtraData.FirstOrDefault(x => x.SageType == "Color");

                                                    // When no mapping has SageType exactly "Color",
                                                    // break leaves the color loop for the current size.
                                                    // This variation and the remaining colors of that
                                                    // size are then not sent, and the next size starts
                                                    // again.
                                                    if (extraDataVariant == null)
                                                        break;

                                                    // The attribute ID comes from the ExtraData record
                                                    // of the Color mapping's StoreTypeName and falls
                                                    // back to 0 when it does not parse. The option is
                                                    // the color's description.
                                                    int.TryParse(SyncController.UXSDExtraData.Where(x => x.Key1 == "SHOP" &&
                                                            x.Key2 == eCommerce.Settings.StoreID.ToString() &&
                                                            x.Entity == "ExtraData" &&
                                                            x.EntityID == extraDataVariant.StoreTypeName).FirstOrDefault()?.Value, out int attributeID);

                                                    variationUniqueKeyWrapper.attributes.Add(new VariationAttribute() { id = (ulong)attributeID, name = extraDataVariant.StoreTypeName, option = colorVariant.Color.Description });
                                                }

                                                // The size attribute is built the same way from the
                                                // first mapping with SageType exactly "Size". Its
                                                // break also leaves the color loop for the current
                                                // size.
                                                if (sizeVariant.SizeID > 0)
                                                {
                                                    var extraDataVariant = eCommerce.Settings.ExtraData.FirstOrDefault(x => x.SageType == "Size");

                                                    if (extraDataVariant == null)
                                                        break;

                                                    int.TryParse(SyncController.UXSDExtraData.Where(x => x.Key1 == "SHOP" &&
                                                                    x.Key2 == eCommerce.Settings.StoreID.ToString() &&
                                                                    x.Entity == "ExtraData" &&
                                                                    x.EntityID == extraDataVariant.StoreTypeName).FirstOrDefault()?.Value, out int attributeID);

                                                    variationUniqueKeyWrapper.attributes.Add(new VariationAttribute() { id = (ulong)attributeID, name = extraDataVariant.StoreTypeName, option = sizeVariant.Size.Description });
                                                }

                                                Task<Variation> uniqueKeyResponseWrapper = null;

                                                // Add creates a new variation under the parent
                                                // product's id. Update uses the id of the variation
                                                // fetched above.
                                                if (isCreateOperation)
                                                    uniqueKeyResponseWrapper = wc.Product.Variations.Add(variationUniqueKeyWrapper, (int)storedItem.id);
                                                else
                                                {
                                                    //update the existing variation
                                                    uniqueKeyResponseWrapper = wc.Product.Variations.Update((int)variationUniqueKeyWrapper.id, variationUniqueKeyWrapper, (int)storedItem.id);
                                                }
                                                // The ID write below needs the store's reply, so the
                                                // call is awaited synchronously before the record is
                                                // written.
                                                uniqueKeyResponseWrapper.Wait();

                                                // Records the returned variation id under the
                                                // ItemID-ColorID-SizeID key so the next run updates
                                                // it instead of creating a duplicate. The result
                                                // feeds the check before the next color.
                                                CanContinueWithSync = ShopHelper.UpdateUXSDExtraDataRecord(new UX_SD_ExtraDataModel
                                                {
                                                    Entity = "Variation",
                                                    EntityID = $"{obj.ItemID.ToString()}-{colorVariant.ColorID}-{sizeVariant.SizeID}",
                                                    Value = uniqueKeyResponseWrapper.Result.id.ToString()
                                                });
                                            }
                                        }
                                        else
                                        {
                                            //return if something goes wrong to not harm item integrity
                                            return false;
                                        }
                                    }
                            }
                        }
                    }
                }
                else
                {
                    //return if something goes wrong to not harm item integrity
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception in the steps above is recorded in the sync log under this item and
                // run, and is logged with its stack trace. The product or variations already sent
                // stay in the store.
                var syncLog = new UX_SD_SyncLogsModel
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = "Item",
                    EntityID = obj.ItemID.ToString(),
                    Value = $"Erro na sincronização do artigo {obj.ItemID.ToString()}. Error: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}. StackTrace: {ex.StackTrace}"
                };

                ShopHelper.AddSyncLog(syncLog);

                eCommerce.SmartApp.Logger.Error(ex);
                // Returning false here still runs the finally block, so the temporary image copies
                // are removed on failure too.
                return false;
            }
            finally
            {
                //delete the generated images
                foreach (var item in listToRemoveFiles)
                {
                    try
                    {
                        // A file that cannot be deleted is only logged; the remaining files are
                        // still tried, and the method's result does not change.
                        File.Delete(item);
                    }
                    catch (Exception ex)
                    {
                        eCommerce.SmartApp.Logger.Error(ex, $"Error deleting temporary file. Message: {ex.Message}. File: {item}");
                    }
                }
            }

            // Reached only when no step returned false and no exception was caught, including when
            // variations were skipped or not configured.
            return true;
        }
    }
}
