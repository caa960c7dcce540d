/*
 * Keeps a WooCommerce store in step with local data through the WooCommerceNET client `wc`,
 * blocking on every request with Wait or Result. The delete methods remove products remotely, and
 * DeleteItem then updates the local UX_SD_ExtraData mapping. PostExtraData creates attributes,
 * attribute terms and tags, storing each new store ID in that mapping and recovering the ID when
 * the store answers term_exists. Every mapping lookup reads SyncController.UXSDExtraData, keyed by
 * "SHOP", the current store ID, an entity name and an entity ID. UpdateDocumentsLocalQuantity
 * calls GetDocuments for orders in the reserve-stock statuses and rebuilds the Reserves column
 * from their unrefunded lines.
 */
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using VelvaTo.Core.Constants;
using VelvaTo.Core.Models;
using VelvaTo.XD.Utilities;
using SmartShop.Core.Constants;
using SmartShop.Core.HelpersNew;
using SmartShop.Core.Models;
using System;
using System.Collections.Generic;
using System.Data;
using MySql.Data.MySqlClient;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Configuration;
using WooCommerceNET.WooCommerce.v3;
using WooCommerceNET;
using Newtonsoft.Json.Serialization;

namespace SmartShop.Core.ControllersNew.Stores.Wordpress
{
    public partial class WooCommerceController : IStore<IDocumentFilter>
    {
        /// <summary>
        /// Finds the store product ID, force-deletes the product, then returns the result of
        /// updating the item's mapping record. A failed delete surfaces from Wait as an exception
        /// that is not caught here, so the mapping is left unchanged.
        /// </summary>
        public bool DeleteItem(Item obj, string idShop)
        {


            var item = obj;





            int idStore = -1;

            // Without a shop ID, the ID is taken from the local mapping for this item and store.
            // If there is no mapping, or the value does not parse, TryParse leaves idStore at 0.
            if (string.IsNullOrEmpty(idShop))
            {
                Int32.TryParse(SyncController.UXSDExtraData.FirstOrDefault(x => x.Key1 == "SHOP" && x.Key2 == eCommerce.Settings.StoreID.ToString() && x.Entity == "Item" && x.EntityID == item.ItemID.ToString())?.Value, out idStore);
            }
            else
            {
                // Convert.ToInt32 throws on a non-numeric idShop and returns 0 for null, so a
                // given value must be a whole number.
                idStore = Convert.ToInt32(idShop);
            }
            // The second argument asks the store to delete the product outright rather than move
            // it to the trash.
            wc.Product.Delete(idStore, true).Wait();

            return ShopHelper.UpdateUXSDExtraDataRecord(new UX_SD_ExtraDataModel() { Entity = "Item", EntityID = item.ItemID.ToString(), Value = idStore.ToString() }, true, true, true, false, true);
        }

        /// <summary>
        /// Deletes by store ID alone and touches no local mapping. It returns true unless the
        /// conversion or the request throws.
        /// </summary>
        public bool DeleteItemShop(string idShop)
        {
            int idStore = -1;
            idStore = Convert.ToInt32(idShop);
            wc.Product.Delete(idStore, true).Wait();
            return true;
        }

        /// <summary>
        /// Works in two phases: for an ATTRIBUTE type with no mapping it first creates the store
        /// attribute, then it turns each value in obj2 into an attribute term or a tag. Failures
        /// are only logged, and the method returns true in every case that does not throw.
        /// </summary>
        public bool PostExtraData(ExtraData obj, IEnumerable<string> obj2)
        {
            var extraData = obj;
            var extraDataValues = obj2;
            int idStore = 0;
            // The attribute itself is mapped under Entity "ExtraData", with the type name as its
            // EntityID.
            Int32.TryParse(SyncController.UXSDExtraData.FirstOrDefault(x => x.Key1 == "SHOP" && x.Key2 == eCommerce.Settings.StoreID.ToString() && x.Entity == "ExtraData" && x.EntityID == extraData.StoreTypeName)?.Value, out idStore);

            // Only ATTRIBUTE types get a store attribute; TAG values go straight to tag creation.
            // The comparison ignores case, and a null StoreType throws here.
            if (idStore == 0 && extraData.StoreType.ToUpper() == "ATTRIBUTE")
            {
                Task<ProductAttribute> wcResult;


                if (idStore == 0)
                {
                    wcResult = wc.Attribute.Add(new ProductAttribute()
                    {
                        name = extraData.StoreTypeName,
                        type = SmartShopStoreExtraDataProductTypes.select.ToString(),
                        order_by = SmartShopStoreExtraDataProductOrderBy.menu_order.ToString(),
                        has_archives = false
                    });
                    try
                    {
                        wcResult.Wait();

                        idStore = (int)wcResult.Result.id;
                        ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel() { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = "ExtraData", EntityID = extraData.StoreTypeName, Value = $"Attribute criado com sucesso. StoreID: {idStore}" });
                        // CanContinueWithSync holds the result of saving the mapping. When it is
                        // false, both value loops below skip every value.
                        CanContinueWithSync = ShopHelper.UpdateUXSDExtraDataRecord(new UX_SD_ExtraDataModel() { Entity = "ExtraData", EntityID = extraData.StoreTypeName, Value = idStore.ToString() }, false, true, true, false, false);
                    }
                    catch (Exception exe) when (exe.InnerException != null && exe.InnerException.Message.StartsWith("{\"code\":\"term_exists\""))
                    {
                        // The existing attribute ID is read from data.resource_id. For a body
                        // whose data part holds resource_id 12, idStore becomes 12. Nothing is
                        // written to the mapping in this branch.
                        idStore = JObject.Parse(((JObject)JsonConvert.DeserializeObject(exe.InnerException.Message))["data"].ToString())["resource_id"].Value<int>();
                    }
                    catch (Exception exe)
                    {
                        // After any other failure idStore stays 0, and the term requests below are
                        // sent with that attribute ID.
                        ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                        {
                            Key1 = "SHOP",
                            Key2 = SyncController.SyncGUID.ToString(),
                            Entity = "Attribute",
                            EntityID = extraData.StoreTypeName,
                            Value = $"Erro na sincronização do extra data {extraData.StoreTypeName}. Error: {exe.Message}. InnerException: {(exe.InnerException != null ? exe.InnerException.Message : string.Empty)}. StackTrace: {exe.StackTrace}"
                        });
                        eCommerce.SmartApp.Logger.Error(exe);
                    }
                }
            }

            
            // A null value list skips the second phase. A StoreType other than ATTRIBUTE or TAG
            // matches no case, so its values are ignored.
            if (extraDataValues != null)
            {
                switch (extraData.StoreType.ToUpper())
                {

                    case "ATTRIBUTE":

                        foreach (var extraValue in extraDataValues)
                        {


                            // Once CanContinueWithSync turns false, the remaining values are
                            // passed over without any request, but the loop still runs to the end.
                            if (CanContinueWithSync)
                            {

                                // The local key is the lower-cased type name, a dash and the
                                // lower-cased value, cut to 50 characters. "Color" with "Dark
                                // Blue" gives "color-dark blue". Two long values with the same
                                // first 50 characters share one key, so the second finds the first
                                // one's term and is not created.
                                string entityIdToUse = new string((extraData.StoreTypeName.ToLower() + "-" + extraValue.ToLower()).Take(50).ToArray());
                                int termId = 0;
                                Int32.TryParse(SyncController.UXSDExtraData.FirstOrDefault(x => x.Key1 == "SHOP" && x.Key2 == eCommerce.Settings.StoreID.ToString() && x.Entity == "Attribute" && x.EntityID.ToLower() == (entityIdToUse ?? ""))?.Value, out termId);
                                if (termId == 0)
                                {
                                    var attributesTerms = wc.Attribute.Terms;

                                    // The slug keeps the value's case and drops every character
                                    // other than letters, digits, spaces and dashes, and it is not
                                    // truncated. "Color" with "Dark Blue!" gives "color-Dark
                                    // Blue". The term is added under attribute idStore.
                                    Task<ProductAttributeTerm> wcResult = attributesTerms.Add(new ProductAttributeTerm()
                                    {
                                        name = extraValue,
                                        slug = extraData.StoreTypeName.ToLower() + "-" + Regex.Replace(extraValue, "[^a-zA-Z0-9 -]", "")
                                    }, idStore);
                                    try
                                    {
                                        wcResult.Wait();


                                        termId = (int)wcResult.Result.id;
                                        ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel() { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = "Attribute", EntityID = extraData.StoreTypeName + "-" + extraValue, Value = $"Attribute term criado com sucesso. ID: {termId}" });

                                    }
                                    catch (Exception exe) when (exe.InnerException != null && exe.InnerException.Message.StartsWith("{\"code\":\"term_exists\""))
                                    {
                                        // Same recovery as for the attribute, but here the
                                        // recovered ID is also saved to the mapping below.
                                        termId = JObject.Parse(((JObject)JsonConvert.DeserializeObject(exe.InnerException.Message))["data"].ToString())["resource_id"].Value<int>();
                                        ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel() { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = "Attribute", EntityID = extraData.StoreTypeName + "-" + extraValue, Value = $"Attribute term já existia. ID recuperado: {termId}" });
                                    }
                                    catch (Exception exe)
                                    {
                                        ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                                        {
                                            Key1 = "SHOP",
                                            Key2 = SyncController.SyncGUID.ToString(),
                                            Entity = "Attribute",
                                            EntityID = extraValue.ToString(),
                                            Value = $"Erro na sincronização do extra data {extraValue}. Error: {exe.Message}. InnerException: {(exe.InnerException != null ? exe.InnerException.Message : string.Empty)}. StackTrace: {exe.StackTrace}"
                                        });
                                        eCommerce.SmartApp.Logger.Error(exe);
                                    }
                                    // An ID from either a new or an existing term is saved. A
                                    // failed request leaves termId at 0, so no mapping is written
                                    // and CanContinueWithSync keeps its earlier value.
                                    if (termId != 0)
                                    {
                                        CanContinueWithSync = ShopHelper.UpdateUXSDExtraDataRecord(new UX_SD_ExtraDataModel() { Entity = "Attribute", EntityID = entityIdToUse, Value = termId.ToString() }, false, true, true, false, false);
                                    }
                                }
                            }



                        }

                        break;


                    // Tags are not tied to an attribute. Their key is the lower-cased type name, a
                    // dash and the tag as given, with no truncation, and the lookup compares it
                    // exactly.
                    case "TAG":
                        foreach (var tag in extraDataValues)
                        {
                            if (CanContinueWithSync)
                            {
                                int termId = 0;
                                Int32.TryParse(SyncController.UXSDExtraData.FirstOrDefault(x => x.Key1 == "SHOP" && x.Key2 == eCommerce.Settings.StoreID.ToString() && x.Entity == "Tag" && x.EntityID == extraData.StoreTypeName.ToLower() + "-" + tag)?.Value, out termId);

                                // Null or empty tags are skipped, even though their key was looked
                                // up.
                                if (termId == 0 && !string.IsNullOrEmpty(tag))
                                {
                                    var tags = wc.Tag;

                                    Task<ProductTag> wcResult = tags.Add(new ProductTag()
                                    {
                                        name = tag,
                                        slug = extraData.StoreTypeName.ToLower() + "-" + Regex.Replace(tag, "[^a-zA-Z0-9 -]", "")
                                    });
                                    try
                                    {
                                        wcResult.Wait();


                                        termId = (int)wcResult.Result.id;
                                        ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel() { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = "Tag", EntityID = extraData.StoreTypeName + "-" + tag, Value = $"Tag criada com sucesso. ID: {termId}" });  
                                    }
                                    catch (Exception exe) when (exe.InnerException != null && exe.InnerException.Message.StartsWith("{\"code\":\"term_exists\""))
                                    {
                                        termId = JObject.Parse(((JObject)JsonConvert.DeserializeObject(exe.InnerException.Message))["data"].ToString())["resource_id"].Value<int>();
                                        ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel() { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = "Tag", EntityID = extraData.StoreTypeName + "-" + tag, Value = $"Tag já existia. ID recuperado: {termId}" });
                                    }
                                    catch (Exception exe)
                                    {
                                        ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                                        {
                                            Key1 = "SHOP",
                                            Key2 = SyncController.SyncGUID.ToString(),
                                            Entity = "Tag",
                                            EntityID = tag.ToString(),
                                            Value = $"Erro na sincronização do extra data {tag}. Error: {exe.Message}. InnerException: {(exe.InnerException != null ? exe.InnerException.Message : string.Empty)}. StackTrace: {exe.StackTrace}"
                                        });
                                        eCommerce.SmartApp.Logger.Error(exe);
                                    }
                                    if (termId != 0)
                                    {
                                        // The key written here is built the same way as the lookup
                                        // key above, so the next run finds this tag and does not
                                        // send it again.
                                        CanContinueWithSync = ShopHelper.UpdateUXSDExtraDataRecord(new UX_SD_ExtraDataModel() { Entity = "Tag", EntityID = extraData.StoreTypeName.ToLower() + "-" + tag, Value = termId.ToString() }, false, true, true, false, false);
                                    }
                                }
                            }



                        }
                        break;
                }
            }
            return true;
        }

        /// <summary>
        /// Expects a WooCommerceDocumentStatusFilter. It returns the order list from the store, or
        /// null after any failure.
        /// </summary>
        public object GetDocuments(IDocumentFilter docFitlers)
        {
            try
            {
                var filters = (WooCommerceDocumentStatusFilter)docFitlers;
                var filter = new Dictionary<string, string>();
                // The filter's statuses are sent as one comma-separated value. "after" limits the
                // results to orders created after the last sync time.
                filter.Add("status", string.Join(", ", filters.status));
                // The sync time is formatted as it is, with "Z" appended as a literal character;
                // no conversion to UTC happens here.
                filter.Add("after", eCommerce.Settings.Sync.DocumentsSyncTime.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                var getResult = wc.Order.GetAll(filter);
                getResult.Wait();
                return getResult.Result;
            }
            catch (Exception exe)
            {
                // Any failure, including a filter of the wrong type, is logged and gives null.
                eCommerce.SmartApp.Logger.Error(exe);
                return null;
            }

        }

        /// <summary>
        /// Always returns true, whatever ID is passed.
        /// </summary>
        public bool ExistVariation(string idStore)
        {
            return true;
        }

        /// <summary>
        /// Rebuilds the Reserves column: for each order in the reserve-stock statuses, each
        /// unrefunded line with a variation adds its quantity to the mapping rows whose value is
        /// that variation ID. Errors are written to the sync log and the method always returns
        /// true.
        /// </summary>
        public bool UpdateDocumentsLocalQuantity()
        {
            // Both log objects are reused for every entry, with only Value and EntityID
            // overwritten before each AddSyncLog call.
            UX_SD_SyncLogsModel logMain = new UX_SD_SyncLogsModel() { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = string.Empty, EntityID = string.Empty };
            UX_SD_SyncLogsModel logVariation = new UX_SD_SyncLogsModel() { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = "Variation" };
            try
            {
                logMain.Value = "UpdateDocumentsLocalQuantity start";
                ShopHelper.AddSyncLog(logMain);


                var dbUtilitySQL = new SQLUtility(eCommerce.SmartApp);


                // The sale filter uses the reserve-stock statuses.
                var documentsFilters = LoadSaleFilter(eCommerce.Settings.Import.Store.DocumentCativeStock);

                // A result from GetAll that is not a List<Order> makes this cast throw. The outer
                // catch then logs it, before the reserves are reset.
                List<Order> docs =(List<Order>) eCommerce.Store.GetDocuments(documentsFilters);
                // When GetDocuments fails and returns null, the reset is skipped and the earlier
                // totals stay in place.
                if (docs!=null)
                {
                    // Every reserve of this store is reset to zero before the orders are replayed,
                    // so the totals are rebuilt from scratch on each run. Because of this, running
                    // the method twice gives the same result instead of doubling the counts.
                    dbUtilitySQL.ExecuteCommandCommandWithAffectedRows("UPDATE UX_SD_ExtraData SET Reserves = 0 WHERE Key1 = @Key1 AND Key2 = @Key2 AND Reserves <> 0", 15,
                        new MySqlParameter("@Key1", "SHOP"), new MySqlParameter("@Key2", eCommerce.Settings.StoreID.ToString()));
                    foreach (var doc in docs)
                    {
                        // Declared once per order and overwritten for each line.
                        decimal qtt = 0;
                        long idVariation = -1;

                        List<long> refundedLineItemIds = new List<long>();
                        if (doc.refunds!=null)
                        {
                            // Each refund is fetched in full by refund ID and order ID, blocking
                            // on Result, and the variation of each refunded line is collected. A
                            // failing request here escapes to the outer catch and ends the run
                            // after the reserves were already reset.
                            doc.refunds.ForEach(l => wc.Order.Refunds.Get((int)l.id.Value, (int)doc.id.Value).Result?.line_items?.ForEach(r => refundedLineItemIds.Add(Convert.ToInt64(r.variation_id))));
                        }
                        
                        // Lines without an ID are skipped. A line is also skipped when its
                        // variation is in one of the order's refunds.
                        foreach (var lineItem in doc.line_items.Where(w=>w.id!=null && !refundedLineItemIds.Contains(Convert.ToInt64(w.variation_id))))
                        {
                            // A missing quantity counts as 0 and adds nothing.
                            qtt = (decimal)(lineItem.quantity ?? 0);
                            // Only lines with a variation ID add to a reserve; the other lines are
                            // passed over.
                            if (lineItem.variation_id!=null)
                            {
                                idVariation = Convert.ToInt64(lineItem.variation_id);
                                try
                                {
                                    logVariation.EntityID = idVariation.ToString();
                                    logVariation.Value = $"StocksCheckReservesColumnVariation start. Increment Reserves to {qtt} of variant: '{idVariation}'";
                                    ShopHelper.AddSyncLog(logVariation);

                                    // Every row of this store whose value equals the variation ID
                                    // is incremented, whatever its Entity. Two lines of variation
                                    // 55 with quantities 2 and 3 take that row's Reserves from 0
                                    // to 5 after the reset.
                                    string updateScrip = $@"
                                        UPDATE UX_SD_ExtraData AS t1
                                        SET t1.Reserves = t1.Reserves + {qtt}
                                        where Key1 = '{"SHOP"}' and Key2 = '{eCommerce.Settings.StoreID.ToString()}'
                                        and value = '{idVariation}'";


                                    dbUtilitySQL.ExecuteCommand(updateScrip, 15);
                                }
                                catch (Exception exe)
                                {
                                    string exception = exe.InnerException != null ? exe.InnerException.Message : string.Empty;
                                    logVariation.Value = $"StocksCheckReservesColumnVariation error. Message: {exe.Message}. InnerException: {exception}";
                                    ShopHelper.AddSyncLog(logVariation);
                                }
                                finally
                                {
                                    // Runs after both success and failure, so each line gets an
                                    // end entry.
                                    logVariation.Value = "StocksCheckReservesColumnVariation end.";
                                    ShopHelper.AddSyncLog(logVariation);
                                }
                            }
                           
                        }
                    }
                }
                
            }
            catch (Exception exe)
            {
                // Failures from GetDocuments, the cast, the reset or a refund request all end up
                // here and stop the remaining orders.
                string exception = exe.InnerException != null ? exe.InnerException.Message : string.Empty;
                logMain.Value = $"UpdateDocumentsLocalQuantity error. Message: {exe.Message}. InnerException: {exception}";
                ShopHelper.AddSyncLog(logMain);
            }
            finally
            {
                // Runs after both success and failure, so each run's log closes with this entry.
                logMain.Value = "UpdateDocumentsLocalQuantity end";
                ShopHelper.AddSyncLog(logMain);
            }


            return true;

        }
    }
}
