/*
 * Pushes back-office catalogue data to a Magento-style REST API and reads its orders back for
 * import. Items become products, families become categories, and extra data becomes product
 * attributes and options. Every request goes through MagentoClient. It keeps a bearer token in the
 * shared header for up to an hour and leaves the outcome in three instance fields, so a caller
 * must read MagentoResponse and MagentoErrorCode right after each call, before the next one
 * overwrites them. Shop ids are found through SyncController.UXSDExtraData lookups keyed by store,
 * entity and entity id, and saved back with ShopHelper.UpdateUXSDExtraDataRecord. Methods that
 * catch an error write it to the sync log and answer false, null, zero or what they have so far,
 * rather than throwing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;
using VelvaTo.Core.Models;
using SmartShop.Core.Models;
using SmartShop.Core.ControllersNew.Stores.Magento.Models.MagentoModels;
using VelvaTo.XD.Utilities;
using System.IO;
using System.Drawing.Imaging;
using SmartShop.Core.HelpersNew;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VelvaTo.Core.Utilities;
using VelvaTo.Core.Extensions;
using VelvaTo.Core;
using VelvaTo.Core.Interfaces;
using MoreLinq;
using Item = VelvaTo.Core.Models.Item;
using Address = VelvaTo.Core.Models.Address;

namespace SmartShop.Core.ControllersNew.Stores.Magento
{
    public class MagentoController : IStore<IDocumentFilter>
    {
        #region properties
        /// <summary>
        /// Body of the last successful request. It is emptied at the start of every MagentoClient
        /// call, so after any failed call it stays empty and Newtonsoft deserialises it to null.
        /// Callers rely on that null to detect failure.
        /// </summary>
        private string MagentoResponse = "";
        /// <summary>
        /// Error code of the last request as given by HTTPUtility.EXECUTE; empty means the request
        /// succeeded. When getting the token fails, MagentoClient returns before setting it, so it
        /// stays empty and only the empty MagentoResponse shows that nothing came back.
        /// </summary>
        private string MagentoErrorCode = "";
        private string MagentoErrorDescription = "";

        /// <summary>
        /// Headers sent with every request. After a token is fetched, the only entry is the
        /// Authorization bearer value. It is cleared and refilled whenever the token is renewed.
        /// </summary>
        private Dictionary<string, string> header = new Dictionary<string, string>();
        /// <summary>
        /// Time the current token was fetched. The first call never depends on this value, because
        /// the empty header already forces a token request.
        /// </summary>
        DateTime createDateToken = DateTime.MinValue;
        /// <summary>
        /// The age test is strictly greater than. A token fetched at 10:00 is still sent at exactly
        /// 11:00 and is renewed on the first call after that, for example at 11:01, when TotalHours
        /// is about 1.02.
        /// </summary>
        int maxTokenTimeInHours = 1; // Se 1 Hora o token esta desatualizado, ou seja já não é válido, refazer token. 
        #endregion

        // O client do restapi para o magento
        public void MagentoClient(string method, string endPoint, string data)
        {
            // Order matters in this method: reset the results, make sure a valid token is in the
            // header, send the request, then record either the error or the body. Each early
            // return leaves MagentoResponse empty.
            try
            {
                // The three results are cleared first so that a caller can never read the response
                // or error of an earlier call after this one fails.
                MagentoResponse = string.Empty;
                MagentoErrorCode = string.Empty;
                MagentoErrorDescription = string.Empty;

                // Se o header tiver vazio, tem que se fazer o get do token.
                // Se tiver preenchido, temos que verificar se o token não expirou.
                // Se tiver expirado, é preciso renova-lo.
                if (header.Count == 0 || (DateTime.Now.Subtract(createDateToken).TotalHours) > maxTokenTimeInHours)
                {
                    // Variável para obter o token
                    header.Clear();
                    // The token request posts the store's AccessField1 and AccessField2 as
                    // username and password to the admin token endpoint. This uses the still-empty
                    // header and a 30 second timeout.
                    var postAuth = new GetTokenObj()
                    {
                        username = eCommerce.Settings.Store.AccessField1,
                        password = eCommerce.Settings.Store.AccessField2,
                    };

                    //Obter o token através do username e password prenvhido nas definições.
                    var result = HTTPUtility.EXECUTE(eCommerce.Settings.Store.URL.TrimEnd('/') + "/integration/admin/token", "", "POST", JsonConvert.SerializeObject(postAuth), header, out string responseCode, out string responseDescription, "application/json", 30000, eCommerce.Settings.Store.SecurityProtocol);

                    // Se a responseCode é exatamente diferente de vazio então sabemos que deu erro, e temos que adicionar ao log este erro.
                    if (!String.IsNullOrEmpty(responseCode))
                    {
                        // The token failure is logged under the current sync GUID and the call
                        // ends without sending the real request. Because the header was cleared
                        // and nothing was added, the next call tries to get a token again.
                        ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                        {
                            Key1 = "SHOP",
                            Key2 = SyncController.SyncGUID.ToString(),
                            Entity = string.Empty,
                            EntityID = string.Empty,
                            Value = "Erro ao inicializar a RestAPI client " + Environment.NewLine + responseDescription,
                        });
                        return;
                    }

                    // Adicionar o token ao header.
                    header.Add("Authorization", "Bearer " + result.Replace("\"", string.Empty).TrimStart().TrimEnd());

                    // Definir a data de criação do token para controlo futuro
                    createDateToken = DateTime.Now;
                }

                // Aqui simplesmente é feito o pedido, enviando o header. O header é enviado em cada pedido. Ou seja rotinarmente o tempo do token é verificado.
                var result1 = HTTPUtility.EXECUTE(eCommerce.Settings.Store.URL.TrimEnd('/') + endPoint, "", method, data, header, out string errorCode, out string errorDescription, "application/json", 30000, eCommerce.Settings.Store.SecurityProtocol);
                // Both values are kept on the instance because callers check MagentoErrorCode
                // after the call and copy MagentoErrorDescription into their own logs.
                MagentoErrorCode = errorCode;
                MagentoErrorDescription = errorDescription;

                // Se a responseCode for diferente de vazio, temos que adicionar ao log qualquer erro que tenha sido detetado e retornado.
                if (!string.IsNullOrEmpty(MagentoErrorCode))
                {
                    // The request body is appended to the logged error, so a failed POST or PUT
                    // can be matched to the exact JSON that was rejected.
                    ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                    {
                        Key1 = "SHOP",
                        Key2 = SyncController.SyncGUID.ToString(),
                        Entity = string.Empty,
                        EntityID = string.Empty,
                        Value = "Erro ao inicializar a RestAPI client " + Environment.NewLine + errorDescription + " - JSON:" + data,
                    });
                    return;
                }

                //Se tiver tudo bem, a resposta é guardada.
                MagentoResponse = result1.ToString();
            }
            catch (Exception ex)
            {
                // Any exception in the client is logged with its inner message and stack trace and
                // then swallowed. The caller only sees the empty MagentoResponse.
                var message = $"Message: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}. StackTrace: {ex.StackTrace}.";

                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = string.Empty,
                    EntityID = string.Empty,
                    Value = $"Erro ao inicializar a RestAPI client. " + message,
                });
            }
        }
        /// <summary>
        /// Set by PostItem from the emptiness of the shop's reply and by PostExtraData from the
        /// result of saving a mapping. PostExtraData stops creating options once it is false.
        /// Nothing here sets it back to true except those same assignments.
        /// </summary>
        public bool CanContinueWithSync { get; set; } = true;

        #region Families
        /// <summary>
        /// Takes the shop category id from idShop, or else from the family's mapping, reads that
        /// category and answers true only when the shop returns a category with the same id. With
        /// no idShop and no mapping, it answers false without any request.
        /// </summary>
        public bool ExistFamily(Family obj, string idShop)
        {
            var family = obj;
            try
            {
                string idExternalCategory = string.Empty;

                if (string.IsNullOrEmpty(idShop))
                {
                    idExternalCategory = SyncController.UXSDExtraData.FirstOrDefault(x =>
                    x.Key1 == "SHOP" &&
                    x.Key2 == eCommerce.Settings.StoreID.ToString() &&
                    x.Entity == "Family" &&
                    x.EntityID == family.FamilyID.ToString())?.Value;

                    if (idExternalCategory == null)
                    {
                        return false;
                    }
                }
                else
                {
                    idExternalCategory = idShop;
                }

                // A failed GET leaves MagentoResponse empty, which deserialises to null. The error
                // is logged below, and the null check then answers false.
                MagentoClient("GET", "/categories/" + idExternalCategory, "");
                var category = JsonConvert.DeserializeObject<CategoryModel>(MagentoResponse);

                if (!string.IsNullOrEmpty(MagentoErrorCode))
                {
                    ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                    {
                        Key1 = "SHOP",
                        Key2 = SyncController.SyncGUID.ToString(),
                        Entity = "Family",
                        EntityID = string.Format("{0}", family.FamilyID),
                        Value = "Erros retornados pelo shopify ao verificar se a familia existe: " + Environment.NewLine +
                                    string.Join(Environment.NewLine + "- ", new[] { MagentoErrorDescription }),
                    });
                }

                if (category == null)
                {
                    return false;
                }

                // Convert.ToInt32 throws on a mapped id that is not numeric. The catch logs that
                // and answers false.
                if (category.id != Convert.ToInt32(idExternalCategory))
                {
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                string msg =
                    ex.InnerException != null ? ex.InnerException.Message : string.Empty;

                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = string.Empty,
                    EntityID = string.Empty,
                    Value = "ExistFamily . Message: " + ex.Message + ". InnerException: " + msg
                });

                return false;
            }
        }
        /// <summary>
        /// Same lookup as ExistFamily, but it uses the mapping only and returns the shop's
        /// CategoryModel, or null when there is no mapping, no reply, an error or a different id.
        /// </summary>
        public object GetFamily(Family obj)
        {
            var family = obj;
            try
            {
                var idExternalCategory = SyncController.UXSDExtraData.FirstOrDefault(x => x.Key1 == "SHOP" && x.Key2 == eCommerce.Settings.StoreID.ToString() && x.Entity == "Family" && x.EntityID == family.FamilyID.ToString())?.Value;

                if (idExternalCategory == null)
                {
                    return null;
                }

                MagentoClient("GET", string.Format("/categories/{0}", idExternalCategory), "");
                var category = JsonConvert.DeserializeObject<CategoryModel>(MagentoResponse);

                if (category == null)
                {
                    return null;
                }

                if (category.id != Convert.ToInt32(idExternalCategory))
                {
                    return null;
                }

                return category;
            }
            catch (Exception ex)
            {
                string msg =
                    ex.InnerException != null ? ex.InnerException.Message : string.Empty;

                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = string.Empty,
                    EntityID = string.Empty,
                    Value = "GetFamily . Message: " + ex.Message + ". InnerException: " + msg
                });

                return null;
            }
        }
        /// <summary>
        /// When newFamily is true, a category is created under the parent family's shop id.
        /// Otherwise the existing category is read, renamed and written back whole with PUT. Either
        /// way, the id in the shop's reply is then saved as the family's mapping, and that save's
        /// result is what the method answers.
        /// </summary>
        public bool PostFamily(Family obj, bool newFamily, bool canSync)//Inserir ou Atualizar
        {
            var family = obj;
            try
            {
                string idStore = string.Empty;

                if (newFamily)
                {
                    // A new category is active only when canSync is true. Its parent is the shop
                    // id that ShopHelper resolves from the parent family's mapping.
                    var cat = new CategoryMain
                    {
                        saveOptions = true,
                        category = new CategoryModel
                        {
                            is_active = canSync,
                            parent_id = new ShopHelper().GetStoreFamilyID(family.ParentID.ToString()),
                            name = family.Description,
                        },
                    };

                    MagentoClient("POST", "/categories", JsonConvert.SerializeObject(cat, Formatting.None, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore }));
                }
                else
                {
                    // If the GET fails, category is null and setting is_active throws. The catch
                    // turns that into false before any PUT is sent.
                    idStore = new ShopHelper().GetStoreFamilyID(family.FamilyID.ToString()).ToString();
                    MagentoClient("GET", "/categories/" + idStore, "");
                    var category = JsonConvert.DeserializeObject<CategoryModel>(MagentoResponse);
                    category.is_active = true;
                    category.name = family.Description;

                    // An update always sets is_active to true, whatever canSync is, and sends back
                    // every field read from the shop. Null fields are left out of the JSON.
                    var cat = new CategoryMain { saveOptions = true, category = category };
                    MagentoClient("PUT", "/categories/" + idStore, JsonConvert.SerializeObject(cat, Formatting.None, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore }));
                }

                // Only the last request counts here, the POST or the PUT. An error logs its
                // description against the family id and leaves the mapping untouched.
                if (!string.IsNullOrEmpty(MagentoErrorCode))
                {
                    ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                    {
                        Key1 = "SHOP",
                        Key2 = SyncController.SyncGUID.ToString(),
                        Entity = "Family",
                        EntityID = family.FamilyID.ToString(),
                        Value = "Erro: " +
                            string.Join(Environment.NewLine + "-", new[] { MagentoErrorDescription }),
                    });
                    return false;
                }

                // The shop answers a create or update with the saved category, so its id,
                // converted to a string, becomes the stored mapping value.
                var resJson = JsonConvert.DeserializeObject<CategoryModel>(MagentoResponse);
                idStore = resJson.id.ToString();

                if (!string.IsNullOrWhiteSpace(idStore))
                {
                    return ShopHelper.UpdateUXSDExtraDataRecord(new UX_SD_ExtraDataModel()
                    {
                        Entity = "Family",
                        EntityID = family.FamilyID.ToString(),
                        Value = idStore.ToString()
                    });
                }
            }
            catch (Exception ex)
            {
                string msg =
                    ex.InnerException != null ? ex.InnerException.Message : string.Empty;

                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = string.Empty,
                    EntityID = string.Empty,
                    Value = "PostFamily . Message: " + ex.Message + ". InnerException: " + msg
                });

                return false;
            }

            return true;
        }
        /// <summary>
        /// Deletes the category mapped to the family and then removes that mapping. The shop id
        /// always comes from ShopHelper.GetStoreFamilyID.
        /// </summary>
        public bool DeleteFamily(Family obj, string idShop)
        {
            var family = obj;
            try
            {
                #region new code
                // The shop answers a delete with true, so the mapping is then removed by the id
                // that was sent.
                var idStore = new ShopHelper().GetStoreFamilyID(family.FamilyID.ToString()).ToString();
                MagentoClient("DELETE", $"/categories/{idStore}", "");
                // If the shop reports an error, the mapping is kept and the method answers false,
                // so a later run can try the delete again.
                if (!string.IsNullOrEmpty(MagentoErrorCode))
                {
                    return false;
                }

                // delete: true makes the helper remove the Family mapping, and its result becomes
                // the method's answer.
                return ShopHelper.UpdateUXSDExtraDataRecord(new UX_SD_ExtraDataModel()
                {
                    Entity = "Family",
                    EntityID = family.FamilyID.ToString(),
                    Value = idStore.ToString()
                }, delete: true);

                #endregion
            }
            catch (Exception ex)
            {
                string msg =
                    ex.InnerException != null ? ex.InnerException.Message : string.Empty;

                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = string.Empty,
                    EntityID = string.Empty,
                    Value = "DeleteFamily . Message: " + ex.Message + ". InnerException: " + msg
                });

                return false;
            }
        }
        #endregion Families

        #region Itens
        /// <summary>
        /// The first flag says the check ran without an exception; the second says whether the
        /// product exists. No mapping or no match gives (true, false), a matching sku gives (true,
        /// true), and an exception gives (false, false).
        /// </summary>
        public Tuple<bool, bool> ExistItem(Item obj, string idShop)
        {
            var item = obj;
            try
            {
                string idExternalProduct = string.Empty;

                if (string.IsNullOrEmpty(idShop))
                {
                    idExternalProduct = SyncController.UXSDExtraData.FirstOrDefault(x =>
                    x.Key1 == "SHOP" &&
                    x.Key2 == eCommerce.Settings.StoreID.ToString() &&
                    x.Entity == "Item" &&
                    x.EntityID == item.ItemID.ToString())?.Value;

                    if (idExternalProduct == null)
                    {
                        return new Tuple<bool, bool>(true, false);
                    }
                }
                else
                {
                    idExternalProduct = idShop;
                }

                // The product is read by the back-office ItemID, and the mapped value is compared
                // with the sku in the reply. PostItem stores the returned sku as the item's
                // mapping, so a product whose sku differs counts as missing.
                MagentoClient("GET", "/products/" + item.ItemID, "");

                var prod = JsonConvert.DeserializeObject<ProductModel>(MagentoResponse);

                if (prod == null || prod.sku != idExternalProduct)
                {
                    return new Tuple<bool, bool>(true, false);
                }
                else
                {
                    return new Tuple<bool, bool>(true, true);
                }
            }
            catch (Exception ex)
            {
                string msg =
                    ex.InnerException != null ? ex.InnerException.Message : string.Empty;

                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = string.Empty,
                    EntityID = string.Empty,
                    Value = "ExistItem . Message: " + ex.Message + ". InnerException: " + msg
                });

                return new Tuple<bool, bool>(false, false);
            }
        }
        /// <summary>
        /// Collects every product sku in the shop, 300 per page, asking only for sku and name.
        /// Duplicates are kept out of the list.
        /// </summary>
        public List<string> GetItems()
        {
            var listItems = new List<string>();
            bool ok = true;
            int i = 1;
            int failedReads = 0;
            try
            {
                while (ok)
                {
                    MagentoClient("GET", $"/products?fields=items[sku,name]&searchCriteria[pageSize]=300&searchCriteria[currentPage]={i}", "");
                    var response = JsonConvert.DeserializeObject<GetAllItem>(MagentoResponse);

                    if (response != null)
                    {
                        if (response.items != null && response.items.Count > 0)
                        {
                            // Only skus not yet in the list are added. A page with no new sku ends
                            // the loop, which also stops paging if a page number past the end
                            // returns skus already read.
                            var diffList = response.items.Select(s => s.sku).Where(w => !listItems.Contains(w));

                            if (diffList.Any())
                            {
                                listItems.AddRange(diffList);
                            }
                            else
                            {
                                ok = false;
                            }
                        }
                        else
                        {
                            ok = false;
                        }
                        i++;
                    }
                    else
                    {
                        // A null response retries the same page after two seconds. After three
                        // failed reads the loop ends with the SKUs read so far.
                        ok = ++failedReads < 3;
                        Thread.Sleep(2000);
                    }
                }
            }
            catch (Exception ex)
            {
                string msg =
                    ex.InnerException != null ? ex.InnerException.Message : string.Empty;

                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = string.Empty,
                    EntityID = string.Empty,
                    Value = "GetItems . Message: " + ex.Message + ". InnerException: " + msg
                });
            }
            // The list is returned even after an exception, holding every sku read before the
            // failure.
            return listItems;
        }
        /// <summary>
        /// This store has no locations to read, so callers get null rather than an empty list.
        /// </summary>
        public List<string> GetLocations()
        {
            return null;
        }
        public object BindItems()
        {
            try
            {
                var listItems = GetItems();
                listItems.ForEach(fe =>
                {
                    if (!String.IsNullOrEmpty(fe))
                    {
                        string skumain = string.Empty;
                        if (eCommerce.Settings.Import.Sage.UseSmartVariants)
                        {
                            var arrSku = fe.Split('-');
                            skumain = string.Join("-", arrSku.SkipLast(2));
                            var colorId = short.Parse(arrSku[arrSku.Length - 2]);
                            var sizeId = short.Parse(arrSku[arrSku.Length - 1]);
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                var erro = "MagentoController.BindItems" +
                                           " Message: " + ex.Message +
                                           ". InnerException: " + (ex.InnerException != null ? ex.InnerException.Message : string.Empty) +
                                           ". StackTrace: " + ex.StackTrace + ".";
                eCommerce.SmartApp.Logger.Error(erro);
            }
            return null;
        }
        /// <summary>
        /// Returns the shop product for a mapped item, or null. It is read by ItemID and accepted
        /// only when its sku equals the mapped value, as in ExistItem.
        /// </summary>
        public object GetItem(Item obj)
        {
            var item = obj;

            try
            {
                var idExternalProduct = SyncController.UXSDExtraData.FirstOrDefault(x => x.Key1 == "SHOP" && x.Key2 == eCommerce.Settings.StoreID.ToString() && x.Entity == "Item" && x.EntityID == item.ItemID.ToString())?.Value;

                if (idExternalProduct == null)
                {
                    return null;
                }

                MagentoClient("GET", "/products/" + item.ItemID, "");
                var prod = JsonConvert.DeserializeObject<ProductModel>(MagentoResponse);

                if (prod == null)
                {
                    return null;
                }

                if (prod.sku != idExternalProduct)
                {
                    return null;
                }

                return prod;
            }
            catch (Exception ex)
            {
                string msg =
                    ex.InnerException != null ? ex.InnerException.Message : string.Empty;

                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = string.Empty,
                    EntityID = string.Empty,
                    Value = "GetItem . Message: " + ex.Message + ". InnerException: " + msg
                });

                return null;
            }
        }
        /// <summary>
        /// Builds the whole product from the back-office item. POST creates it; otherwise the
        /// current shop product is read and overwritten with PUT. Variants are saved through
        /// CreateVariant before the parent, so their shop ids can be listed in the parent's
        /// configurable links. After a non-empty reply, the returned sku and image ids are stored
        /// as mappings. Any exception is logged and answered with false.
        /// </summary>
        public bool PostItem(Item obj, bool post, bool canSync, bool syncImage, bool syncStock)//Inserir ou Atualizar
        {
            var item = obj;
            try
            {
                //Insert item
                var dbItem = SageController.GetItemById(item.ItemID);
                // A new product starts with empty custom_attributes and extension_attributes, so
                // the steps below can add entries without null checks.
                var cat = new ProductMain
                {
                    product = new ProductModel

                    {
                        custom_attributes = new List<ItemCustomAttribute>(),
                        extension_attributes = new ExtensionAttributes(),
                    },
                    saveOptions = true,
                };

                // On update, the shop's current product replaces the empty one, so fields not set
                // below keep their shop values. If the GET fails, product becomes null and the sku
                // assignment throws into the catch.
                if (!post)
                {
                    MagentoClient("GET", "/products/" + item.ItemID, "");
                    cat.product = JsonConvert.DeserializeObject<ProductModel>(MagentoResponse);
                }

                // SKU and name always come from the back-office item, even on an update. With no
                // name in the export language, the item's description is used; SingleOrDefault
                // throws when the language has more than one.
                cat.product.sku = dbItem.ItemID;
                cat.product.name = dbItem.ItemNames?.SingleOrDefault(x => x.LanguageID == eCommerce.Settings.Export.Item.LanguageID)?.Description ?? dbItem.Description;

                // Both helpers only set price and stock on cat; they send nothing. Their boolean
                // results are not checked, so a failure shows only in the sync log.
                new MagentoController().PostItemPrice(dbItem, cat);

                new MagentoController().PostItemStock(dbItem, cat, post);

                //PESO e MEDIDAS
                cat.product.weight = dbItem.GrossWeight;
                //medidas em centimetros, convertido o valor de Smart 1 M = 100 Centimetros
                if (dbItem.MeasureLength > 0)
                    cat.product.custom_attributes.Add(new ItemCustomAttribute
                    {
                        attribute_code = "ts_dimensions_length",
                        value = dbItem.MeasureLength * 100
                    });
                // Each dimension is sent only when it is positive and is multiplied by 100. A
                // width of 0.35 becomes 35; a zero or missing width adds no attribute.
                if (dbItem.MeasureWidth > 0)
                    cat.product.custom_attributes.Add(new ItemCustomAttribute
                    {
                        attribute_code = "ts_dimensions_width",
                        value = dbItem.MeasureWidth * 100
                    });
                if (dbItem.MeasureDepth > 0)
                    cat.product.custom_attributes.Add(new ItemCustomAttribute
                    {
                        attribute_code = "ts_dimensions_height",
                        value = dbItem.MeasureDepth * 100
                    });

                #region Família
                // The family is linked only when its mapping holds an integer. The id is sent both
                // as a category_ids attribute and as the product's single category link at
                // position 0.
                if (int.TryParse(SyncController.UXSDExtraData.FirstOrDefault(x => x.Key1 == "SHOP" && x.Key2 == eCommerce.Settings.StoreID.ToString() && x.Entity == "Family" && x.EntityID == dbItem.FamilyID?.ToString())?.Value, out int idExternalCategory))
                {
                    cat.product.custom_attributes.Add(new ItemCustomAttribute
                    {
                        attribute_code = "category_ids",
                        value = new List<string>() { idExternalCategory.ToString() },
                    });

                    cat.product.extension_attributes.category_links = new List<CategoryLink>()
                    {
                        new CategoryLink()
                        {
                            category_id = idExternalCategory.ToString(),
                            position = 0,
                        }
                    };
                }
                #endregion

                // Every product sent here is enabled. canSync only decides whether it is shown in
                // catalogue and search or is not visible.
                cat.product.status = 1;
                cat.product.visibility = canSync ? (int)VisibilityType.Catalog_Search : (int)VisibilityType.Not_Visible;

                // The parent is configurable only when variants are synced and the item has at
                // least one colour and at least one size. Otherwise it is a simple product.
                if (eCommerce.Settings.Sync.SyncVariants && dbItem.ItemColors?.Count > 0 && dbItem.ItemSizes?.Count > 0)
                    cat.product.type_id = "configurable";
                else
                    cat.product.type_id = "simple";

                cat.product.attribute_set_id = 4;

                #region Variantes
                if (eCommerce.Settings.Sync.SyncVariants)
                {
                    // Links are cleared first. If no variants are built, the field stays null and
                    // the null-ignoring serialiser leaves it out of the request.
                    cat.product.extension_attributes.configurable_product_links = null;

                    bool hasVariations = true;

                    //Parte dos atributos múltiplos
                    var attributes = new List<string>();

                    if (eCommerce.Settings.ExtraData.Any(x => x.SageType.Equals("Color", StringComparison.InvariantCultureIgnoreCase)) && dbItem.ItemColors != null)
                    { //Verificar se o Sage tem colores
                        if (dbItem.ItemColors?.Count > 0)
                        {
                            attributes.Add(eCommerce.Settings.ExtraData.FirstOrDefault(x => x.SageType == "Color").StoreTypeName);
                        }
                    }
                    if (eCommerce.Settings.ExtraData.Any(x => x.SageType.Equals("Size", StringComparison.InvariantCultureIgnoreCase)) && dbItem.ItemSizes != null)
                    { //Verificar se o Sage tem tamanhos
                        if (dbItem.ItemSizes?.Count > 0)
                        {
                            attributes.Add(eCommerce.Settings.ExtraData.FirstOrDefault(x => x.SageType == "Size").StoreTypeName);
                        }
                    }

                    //Caso a lista de Colores do Sage esteja Vazio por exemplo, caso não tenha o Flags Usado ou caso não haja colores no artigo mas haja tamanhos assignados, forçamos 1 execução fazendo 1 append de algo vazio para existir variação na existência de 2 Arrays no webservice
                    if (dbItem.ItemColors != null && !dbItem.ItemColors.Any())
                    {
                        dbItem.ItemColors?.Add(new ItemColor() { ColorID = 0 });
                        // Adding either placeholder turns hasVariations off. So an item with
                        // colours but no sizes, or sizes but no colours, gets no variants and no
                        // configurable options at all.
                        hasVariations = false;
                    }

                    if (dbItem.ItemSizes != null && !dbItem.ItemSizes.Any())
                    {
                        dbItem.ItemSizes?.Add(new ItemSize() { SizeID = 0 });
                        hasVariations = false;
                    }

                    // Extra data of type COLORFILTER and SIZEFILTER lists the colour and size ids
                    // to leave out of the variants for this item.
                    var extraDataColors = eCommerce.Settings.ExtraData.FirstOrDefault(x => x.StoreType.Equals("COLORFILTER", StringComparison.InvariantCultureIgnoreCase));
                    var listFilterColors = new List<string>();
                    if (extraDataColors != null)
                    {
                        listFilterColors = new SageController().GetExtraDataItemValues(extraDataColors, item);
                    }

                    var extraDataSizes = eCommerce.Settings.ExtraData.FirstOrDefault(x => x.StoreType.Equals("SIZEFILTER", StringComparison.InvariantCultureIgnoreCase));
                    var listFilterSizes = new List<string>();
                    if (extraDataSizes != null)
                    {
                        listFilterSizes = new SageController().GetExtraDataItemValues(extraDataSizes, item);
                    }

                    // Only the first filter value is used, split on ';'. A value of "3;7" excludes
                    // ColorID 3 and 7. No value leaves an empty list, which excludes nothing.
                    List<string> FilterColors = new List<string>();
                    if (listFilterColors != null)
                    {
                        FilterColors = listFilterColors.FirstOrDefault()?.Split(';').ToList();
                        if (FilterColors == null)
                            FilterColors = new List<string>();
                    }
                    List<string> FilterSizes = new List<string>();
                    if (listFilterSizes != null)
                    {
                        FilterSizes = listFilterSizes.FirstOrDefault()?.Split(';').ToList();
                        if (FilterSizes == null)
                            FilterSizes = new List<string>();
                    }

                    IEnumerable<ItemSize> sizeVariations = new List<ItemSize>();
                    // With more than one entry and UseCustomWindowsOrder set, sizes and colours
                    // are sorted naturally by description, so "2" comes before "10". Otherwise
                    // they follow SequenceNumber.
                    if (dbItem.ItemSizes?.Count > 1 && eCommerce.Settings.Export.Item.UseCustomWindowsOrder)
                        sizeVariations = dbItem.ItemSizes?.OrderByNatural(x => x.Size.Description);
                    else
                        sizeVariations = dbItem.ItemSizes?.OrderBy(x => x.SequenceNumber);

                    IEnumerable<ItemColor> colorVariations = new List<ItemColor>();
                    if (dbItem.ItemColors != null && dbItem.ItemColors.Count > 1 && eCommerce.Settings.Export.Item.UseCustomWindowsOrder)
                        colorVariations = dbItem.ItemColors?.OrderByNatural(x => x.Color.Description);
                    else
                        colorVariations = dbItem.ItemColors?.OrderBy(x => x.SequenceNumber);


                    // Both names need a Color and a Size entry in ExtraData. Without one, reading
                    // StoreTypeName throws and PostItem answers false.
                    var atributeColorName = eCommerce.Settings.ExtraData.FirstOrDefault(x => x.SageType == "Color").StoreTypeName;
                    var atributeSizeName = eCommerce.Settings.ExtraData.FirstOrDefault(x => x.SageType == "Size").StoreTypeName;

                    // The parent is serialised here, before options and links are added, so each
                    // variant starts from a copy of the parent's name, price, stock, weight and
                    // category.
                    var itemS = JsonConvert.SerializeObject(cat);

                    var configurableProductColors = new List<ItemValue>();
                    var configurableProductSize = new List<ItemValue>();
                    var configurableProductLinks = new List<int>();

                    if (hasVariations)
                    {
                        // One variant is made per size and colour pair that neither filter
                        // excludes. Two sizes and three colours, with one colour filtered, give
                        // four variants.
                        foreach (var sizeVariant in sizeVariations)
                        {
                            if (!FilterSizes.Contains(sizeVariant.SizeID.ToString()))
                            {
                                //Array de tamanhos para de seguida criar as options dos atributos de configurable
                                foreach (var colorVariant in colorVariations)
                                {
                                    // Option ids come from Attribute mappings keyed "lowercase
                                    // attribute name-description", as PostExtraData writes them. A
                                    // missing mapping yields null, which Convert.ToInt32 turns
                                    // into 0.
                                    if (!FilterColors.Contains(colorVariant.ColorID.ToString()))
                                    {
                                        //Search for a custom attribute (Attribute)
                                        string atributeColorID = SyncController.UXSDExtraData.FirstOrDefault(x =>
                                                    x.Key1 == "SHOP" &&
                                                    x.Key2 == eCommerce.Settings.StoreID.ToString() &&
                                                    x.Entity == "Attribute" &&
                                                    x.EntityID == atributeColorName.ToLower() + "-" + colorVariant.Color.Description)?.Value;

                                        string atributeSizeID = SyncController.UXSDExtraData.FirstOrDefault(x =>
                                                    x.Key1 == "SHOP" &&
                                                    x.Key2 == eCommerce.Settings.StoreID.ToString() &&
                                                    x.Entity == "Attribute" &&
                                                    x.EntityID == atributeSizeName.ToLower() + "-" + sizeVariant.Size.Description)?.Value;

                                        // Each option id is gathered once. Two sizes by three
                                        // colours give three colour values and two size values for
                                        // the parent's configurable options.
                                        if (configurableProductColors.FirstOrDefault(x => x.value_index == Convert.ToInt32(atributeColorID)) == null)
                                        {
                                            configurableProductColors.Add(new ItemValue { value_index = Convert.ToInt32(atributeColorID) });
                                        }
                                        if (configurableProductSize.FirstOrDefault(x => x.value_index == Convert.ToInt32(atributeSizeID)) == null)
                                        {
                                            configurableProductSize.Add(new ItemValue { value_index = Convert.ToInt32(atributeSizeID) });
                                        }

                                        // A fresh copy is taken for every variant because
                                        // CreateVariant changes its sku, name, stock and
                                        // attributes in place.
                                        var productCAT = JsonConvert.DeserializeObject<ProductMain>(itemS);
                                        //onda para as variantes - pode passar o sku da item, o sku[color][size]
                                        productCAT.product.type_id = "simple";

                                        //Parte que efetua a chamada para fazer post das variantes
                                        int configurableProductId = CreateVariant(dbItem, productCAT, colorVariant.ColorID.ToString(), sizeVariant.SizeID.ToString(), colorVariant.Color.Description.ToString(), sizeVariant.Size.Description.ToString(), atributeColorName, atributeSizeName, atributeColorID, atributeSizeID, post);

                                        // A variant that fails to save returns 0 and is left out
                                        // of the parent's links. The other variants are still
                                        // linked.
                                        if (configurableProductId > 0)
                                        {
                                            configurableProductLinks.Add(configurableProductId);
                                        }
                                    }
                                }
                            }
                        }

                        //Inserir os produtos configuraveis
                        cat.product.extension_attributes.configurable_product_options = new List<ConfigurableProductOption>();
                        // An option is sent only when it has values. Its attribute_id is the
                        // ExtraData mapping that PostExtraData stored for the attribute name, and
                        // its label is that name.
                        if (configurableProductColors.Count > 0)
                        {
                            cat.product.extension_attributes.configurable_product_options.Add(
                                new ConfigurableProductOption
                                {
                                    attribute_id = SyncController.UXSDExtraData.FirstOrDefault(x =>
                                        x.Key1 == "SHOP" &&
                                        x.Key2 == eCommerce.Settings.StoreID.ToString() &&
                                        x.Entity == "ExtraData" &&
                                        x.EntityID == atributeColorName)?.Value,
                                    label = atributeColorName,
                                    position = 0,
                                    values = configurableProductColors
                                });
                        }

                        if (configurableProductSize.Count > 0)
                        {
                            cat.product.extension_attributes.configurable_product_options.Add(
                                new ConfigurableProductOption
                                {
                                    attribute_id = SyncController.UXSDExtraData.FirstOrDefault(x =>
                                        x.Key1 == "SHOP" &&
                                        x.Key2 == eCommerce.Settings.StoreID.ToString() &&
                                        x.Entity == "ExtraData" &&
                                        x.EntityID == atributeSizeName)?.Value,
                                    label = atributeSizeName,
                                    position = 0,
                                    values = configurableProductSize
                                });
                        }

                        //Inserir os configurable
                        cat.product.extension_attributes.configurable_product_links = configurableProductLinks;
                    }
                }
                #endregion Variantes       

                //Inserir os extra fields
                if (eCommerce.Settings.Sync.SyncExtraData)
                {
                    // The extra-data list replaces custom_attributes as a whole. After this, the
                    // request carries only its entries plus the description, short description and
                    // url_key added below.
                    cat.product.custom_attributes = AddExtraFields(item);
                }

                //Insert das descrições
                if (cat.product.custom_attributes.SingleOrDefault(x => x.attribute_code == "description") == null)
                {
                    // A description from extra data takes precedence. Otherwise the name in the
                    // export language is used, and failing that the item's description, the same
                    // fallback as the product name.
                    cat.product.custom_attributes.Add(new ItemCustomAttribute()
                    {
                        attribute_code = "description",
                        value = dbItem.ItemNames?.SingleOrDefault(x => x.LanguageID == eCommerce.Settings.Export.Item.LanguageID)?.Description ?? dbItem.Description
                    });
                }

                // A short description is added only when extra data gave none and the export
                // language has a non-empty one.
                if (cat.product.custom_attributes.SingleOrDefault(x => x.attribute_code == "short_description") == null)
                {
                    var shortDescription = dbItem.ItemNames?.SingleOrDefault(x => x.LanguageID == eCommerce.Settings.Export.Item.LanguageID)?.ShortDescription;
                    if (!string.IsNullOrEmpty(shortDescription))
                    {
                        cat.product.custom_attributes.Add(new ItemCustomAttribute()
                        {
                            attribute_code = "short_description",
                            value = dbItem.ItemNames?.SingleOrDefault(x => x.LanguageID == eCommerce.Settings.Export.Item.LanguageID)?.ShortDescription
                        });
                    }
                }

                // url_key is set to the sku only on create and only when extra data gave none. An
                // update keeps the shop's key.
                if (cat.product.custom_attributes.SingleOrDefault(x => x.attribute_code == "url_key") == null & post)
                {
                    cat.product.custom_attributes.Add(new ItemCustomAttribute()
                    {
                        attribute_code = "url_key",
                        value = cat.product.sku
                    });
                }

                #region Images
                if (eCommerce.Settings.Sync.SyncImages)
                {
                    cat.product.media_gallery_entries = AddImage(item, 0, cat.product.sku);
                }
                #endregion

                // An update is addressed by the back-office ItemID, which is also the sku set
                // above. A create posts to the collection.
                if (!post)
                {
                    MagentoClient("PUT", "/products/" + dbItem.ItemID, JsonConvert.SerializeObject(cat, Formatting.None, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore }));
                }
                else
                {
                    MagentoClient("POST", "/products", JsonConvert.SerializeObject(cat, Formatting.None, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore }));
                }

                // Errors and token failures both leave the reply empty. That stops the sync
                // through CanContinueWithSync, yet PostItem itself still answers true.
                if (MagentoResponse == null || String.IsNullOrEmpty(MagentoResponse))
                {
                    CanContinueWithSync = false;
                }
                else
                {

                    // The sku in the reply is stored as the item's mapping. ExistItem and GetItem
                    // later compare against it.
                    CanContinueWithSync = ShopHelper.UpdateUXSDExtraDataRecord(new UX_SD_ExtraDataModel()
                    {
                        Entity = "Item",
                        EntityID = item.ItemID,
                        Value = JsonConvert.DeserializeObject<ProductModel>(MagentoResponse).sku
                    });

                    // Each saved image is mapped as "lowercase sku-label" to its gallery id.
                    // AddImage uses that mapping to delete the old copy before uploading the file
                    // again.
                    var images = JsonConvert.DeserializeObject<ProductModel>(MagentoResponse).media_gallery_entries;
                    foreach (var imageItem in images)
                    {
                        ShopHelper.UpdateUXSDExtraDataRecord(new UX_SD_ExtraDataModel()
                        {
                            Entity = "Image",
                            EntityID = JsonConvert.DeserializeObject<ProductModel>(MagentoResponse).sku.ToLower() + "-" + imageItem.label,
                            Value = imageItem.id.ToString()
                        });
                    }

                }
            }
            catch (Exception ex)
            {
                string msg =
                    ex.InnerException != null ? ex.InnerException.Message : string.Empty;

                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = string.Empty,
                    EntityID = string.Empty,
                    Value = "PostItem . Message: " + ex.Message + ". InnerException: " + msg
                });

                return false;
            }

            return true;
        }
        /// <summary>
        /// Deletes the shop product whose sku is idShop. An empty id answers false without a
        /// request; a shop error is not checked.
        /// </summary>
        public bool DeleteItemShop(string idShop)
        {
            bool result = true;
            try
            {
                if (string.IsNullOrEmpty(idShop))
                {
                    return false;
                }

                MagentoClient("DELETE", "/products/" + idShop, "");

                result = true;
            }
            catch (Exception ex)
            {
                string msg =
                    ex.InnerException != null ? ex.InnerException.Message : string.Empty;

                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = string.Empty,
                    EntityID = string.Empty,
                    Value = "DeleteItemShop . Message: " + ex.Message + ". InnerException: " + msg
                });
            }
            return result;
        }
        public bool DeleteItem(Item obj, string idShop)
        {
            return true;
        }
        #endregion Itens

        #region ExtraData
        /// <summary>
        /// Makes sure the shop has an attribute for this extra data and, for ATTRIBUTE types, one
        /// option per value. The attribute id is mapped as ExtraData under StoreTypeName, and each
        /// option as Attribute under "lowercase name-value". Values already mapped are skipped, so
        /// the method can be rerun.
        /// </summary>
        public bool PostExtraData(ExtraData obj, IEnumerable<string> obj2)
        {
            var extraData = obj;
            try
            {
                var values = obj2;

                var attributeID = SyncController.UXSDExtraData.FirstOrDefault(x =>
                x.Key1 == "SHOP" &&
                x.Key2 == eCommerce.Settings.StoreID.ToString() &&
                x.Entity == "ExtraData" &&
                x.EntityID == extraData.StoreTypeName)?.Value;

                int tempAttributeID = 0;

                // A missing or non-numeric mapping parses to 0, which triggers creating the
                // attribute below.
                int.TryParse(attributeID, out tempAttributeID);

                if (tempAttributeID == 0)
                {
                    AtributesTermsModel resJson = null;
                    // The attribute code is the lowercase store type name and the visible label is
                    // the name as configured. It is created visible.
                    var atrToAdd = new AtributesTermsMain()
                    {
                        skeletonId = 4,
                        attribute = new AtributesTermsModel
                        {
                            attribute_code = extraData.StoreTypeName.ToLower(),
                            entity_type_id = "4",
                            default_frontend_label = extraData.StoreTypeName,
                            is_visible = true
                        }
                    };

                    // ATTRIBUTE becomes a select input and TAG a text input. Any other store type
                    // is created with no frontend_input.
                    switch (extraData.StoreType.ToUpper())
                    {
                        case "ATTRIBUTE":
                            atrToAdd.attribute.frontend_input = "select";
                            break;

                        case "TAG":
                            atrToAdd.attribute.frontend_input = "text";
                            break;

                        default:
                            break;
                    }

                    if (atrToAdd != null)
                    {
                        MagentoClient("POST", "/products/attributes", JsonConvert.SerializeObject(atrToAdd, Formatting.None,
                                new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore }));

                        // When the create returns nothing, the id is looked up by attribute code
                        // through GetIDAttribute. A zero result from either route saves no
                        // mapping.
                        resJson = JsonConvert.DeserializeObject<AtributesTermsModel>(MagentoResponse);

                        tempAttributeID = resJson != null ? resJson.attribute_id : GetIDAttribute(extraData.StoreTypeName);

                        //Atualizo o ID da ExtraData
                        if (tempAttributeID > 0)
                        {
                            CanContinueWithSync = ShopHelper.UpdateUXSDExtraDataRecord(new UX_SD_ExtraDataModel()
                            {
                                Entity = "ExtraData",
                                EntityID = extraData.StoreTypeName,
                                Value = tempAttributeID.ToString()
                            });
                        }
                    }
                }

                // Only ATTRIBUTE types get options, and values that are empty are skipped.
                if (values != null && extraData.StoreType.ToUpper() == "ATTRIBUTE")
                {
                    foreach (var value in values)
                    {
                        // Once a mapping save has failed, CanContinueWithSync is false and the
                        // remaining values are not sent.
                        if (!String.IsNullOrEmpty(value) && CanContinueWithSync)
                        {
                            //verifica se nao e repetido
                            var repetido = SyncController.UXSDExtraData.FirstOrDefault(x =>
                            x.Key1 == "SHOP" &&
                            x.Key2 == eCommerce.Settings.StoreID.ToString() &&
                            x.Entity == "Attribute" &&
                            x.EntityID.ToLower() == extraData.StoreTypeName.ToLower() + "-" + value.ToLower());

                            // The lookup ignores case, while the key saved below keeps the value's
                            // own case. A name "Colour" and value "Red" are saved as "colour-Red"
                            // and found again as "colour-red".
                            var idRepetido = repetido?.Value;

                            int.TryParse(idRepetido, out int optionID);

                            if (optionID == 0)
                            {
                                #region Atributes
                                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                                {
                                    Key1 = "SHOP",
                                    Key2 = SyncController.SyncGUID.ToString(),
                                    Entity = "Attribute",
                                    EntityID = extraData.StoreTypeName.ToLower() + "-" + value,
                                    Value = "A sincronizar o atributo " + value + " no ExtraData " + extraData.StoreTypeName + ".",
                                });

                                var attToAdd = new AttributeOptionObj()
                                {
                                    option = new AtributesTermsOptionsObj
                                    {
                                        label = value.ToString(),
                                    }
                                };

                                MagentoClient("POST", $"/products/attributes/{tempAttributeID}/options", JsonConvert.SerializeObject(attToAdd, Formatting.None,
                                    new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore }));

                                if (MagentoResponse != null && !String.IsNullOrEmpty(MagentoResponse))
                                {
                                    // The options endpoint answers with the new option id as a
                                    // JSON string, which is stored under "attributename-value".
                                    optionID = Convert.ToInt32(MagentoResponse.Replace("\"", string.Empty));

                                    CanContinueWithSync = ShopHelper.UpdateUXSDExtraDataRecord(new UX_SD_ExtraDataModel()
                                    {
                                        Entity = "Attribute",
                                        EntityID = extraData.StoreTypeName.ToLower() + "-" + value,
                                        Value = optionID.ToString()
                                    });

                                    ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                                    {
                                        Key1 = "SHOP",
                                        Key2 = SyncController.SyncGUID.ToString(),
                                        Entity = "Attribute",
                                        EntityID = extraData.StoreTypeName.ToLower() + "-" + value,
                                        Value = "Sincronização do atributo " + value + " realizada com sucesso, no ExtraData " + extraData.StoreTypeName + ".",
                                    });
                                }
                                #endregion
                            }
                        }
                    }
                }

                // Answers true once all values are handled. A value whose option request returns
                // nothing is left unmapped, so it is tried again on the next call.
                return true;
            }
            catch (Exception ex)
            {
                string msg =
                    ex.InnerException != null ? ex.InnerException.Message : string.Empty;

                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = string.Empty,
                    EntityID = string.Empty,
                    Value = "PostExtraData . Message: " + ex.Message + ". InnerException: " + msg
                });

                return false;
            }
        }
        #endregion ExtraData

        #region DocumentsToNAV

        [Obsolete("GetDocuments is deprecated, please use GetDocumentsV2 instead.")]
        public object GetDocuments(IDocumentFilter docFilter)
        {
            return null;
        }
        /// <summary>
        /// Reads orders in the configured statuses and states within a date window. It drops those
        /// already tagged or carrying a blocked tag, and maps the rest in parallel to
        /// ItemTransactionGroup objects. The work runs inside Task.Run and is waited on, so the
        /// method blocks until every order is handled. A ConcurrentBag collects the results because
        /// many threads add to it, so their order is not fixed.
        /// </summary>
        public List<ItemTransactionGroup> GetDocumentsV2(List<string> orderIds)
        {
            ConcurrentBag<ItemTransactionGroup> listItemTransactionGroup
                = new ConcurrentBag<ItemTransactionGroup>();

            Task.Run(() =>
            {
                try
                {
                    // Missing window bounds are written back into the settings as 15 days ago and
                    // now, so they persist for later calls.
                    if (eCommerce.Settings.Sync.DocumentsSyncFilterDateStart == null)
                    {
                        eCommerce.Settings.Sync.DocumentsSyncFilterDateStart = DateTime.Now.AddDays(-15);
                    }
                    if (eCommerce.Settings.Sync.DocumentsSyncFilterDateEnd == null)
                    {
                        eCommerce.Settings.Sync.DocumentsSyncFilterDateEnd = DateTime.Now;
                    }
                    var orderDateStart = new ShopHelper().MagentoOrderDocumentsSyncFilterDate(eCommerce.Settings.Sync.DocumentsSyncFilterDateStart, DateTimeUtility.DateFilterType.Start, 2);
                    var orderDateEnd = new ShopHelper().MagentoOrderDocumentsSyncFilterDate(eCommerce.Settings.Sync.DocumentsSyncFilterDateEnd, DateTimeUtility.DateFilterType.End, 3);

                    // The template is filled twice: filter 0 matches status and filter 1 matches
                    // state, each with condition 'in' and a comma-joined list. Both are in filter
                    // group 0, which Magento combines with OR. Statuses "processing" and
                    // "complete" become value=processing,complete.
                    string filterTemp = "&" +
                        "searchCriteria[filter_groups][0][filters][@FilterNumber][field]=@Field&" +
                        "searchCriteria[filter_groups][0][filters][@FilterNumber][value]=@DocumentStatus&" +
                        "searchCriteria[filter_groups][0][filters][@FilterNumber][condition_type]=in&";

                    MagentoClient("GET", "/orders?" +
                        filterTemp
                            .Replace("@Field", "status")
                            .Replace("@FilterNumber", "0")
                            .Replace("@DocumentStatus", string.Join(",", eCommerce.Settings.Import.Store.DocumentStatus)) +
                        filterTemp
                            .Replace("@Field", "state")
                            .Replace("@FilterNumber", "1")
                            .Replace("@DocumentStatus", string.Join(",", eCommerce.Settings.Import.Store.DocumentState)) +
                        orderDateStart +
                        orderDateEnd, "");

                    if (string.IsNullOrEmpty(MagentoResponse))
                    {
                        return;
                    }

                    // The first filter drops an order only when it has history, none of its
                    // comments is empty, and one equals "onsage" in any case. An order with any
                    // empty comment is kept. The second filter drops any order with a comment that
                    // contains a TagsToNotImport entry, ignoring case.
                    Parallel.ForEach(JsonConvert.DeserializeObject<OrderMain>(MagentoResponse).items
                        .Where(w =>
                        {
                            if (w.status_histories.Count > 0)
                            {
                                if (!w.status_histories.Where(x => string.IsNullOrEmpty(x.comment)).Any())
                                {
                                    return !w.status_histories.Where(x => !string.IsNullOrEmpty(x.comment) && x.comment.ToLower() == "onsage").Any();
                                }
                            }

                            return true;
                        })
                        .ToList().Where(w => !w.status_histories.Where(x => !string.IsNullOrEmpty(x.comment) && eCommerce.Settings.Import.Store.TagsToNotImport.Any(y => x.comment.ToLower().Contains(y.ToLower()))).Any()), doc =>
                    {
                        var idSageDoc = new ItemTransactionGroup();
                        var validPayment = true;
                        try
                        {
                            // The reference is "#increment - total€" with two decimals in the
                            // current culture. Increment 000000123 and total 45.6 give "#000000123
                            // - 45.60€". The longer form also adds shipping and payment method and
                            // is cut to 150 characters.
                            var contractRef = "#" + doc.increment_id + " - " + string.Format("{0:0.00}", doc.base_grand_total) + "€";
                            var documentExternalObject = ("#" + doc.increment_id + " - " + string.Format("{0:0.00}", doc.base_grand_total) + "€" + " - " + doc?.shipping_description + "-" + doc?.payment.method).TruncateLongString(150);

                            var untrimmedNIF = string.IsNullOrEmpty(eCommerce.Settings.Import.Store.NIFJsonProperty) ? string.Empty : JObject.Parse(JsonConvert.SerializeObject(doc)).SelectToken(eCommerce.Settings.Import.Store.NIFJsonProperty).Value<string>();

                            // When the first two characters of the tax id contain no digit, they
                            // are dropped as a prefix. "AB123456789" becomes "123456789", while
                            // "123456789" stays as it is. A value shorter than two characters
                            // makes Substring throw, which fails only this order.
                            untrimmedNIF = string.IsNullOrEmpty(untrimmedNIF)
                                ? string.Empty
                                : untrimmedNIF.Substring(0, 2).Where(Char.IsDigit).ToArray().Count() == 0
                                    ? untrimmedNIF.Substring(2, untrimmedNIF.Length - 2)
                                    : untrimmedNIF;

                            // The billing address fills the customer's billing address, the
                            // customer's own fields and the party address. Postal codes are
                            // "postcode region", so "1000" and "North" give "1000 North". The name
                            // is first and last name joined by a single space.
                            if (doc.billing_address != null)
                            {
                                idSageDoc.Customer.BillingAddress = new Address()
                                {
                                    AddressLine1 = doc.billing_address.street[0],
                                    AddressLine2 = doc.billing_address.street.Count >= 2 ? doc.billing_address.street[1] : string.Empty,
                                    MobileTelephone1 = doc.billing_address.telephone,
                                    PostalCode = doc.billing_address.postcode + " " + doc.billing_address.region,
                                    CountryID = doc.billing_address.country_id,
                                    Email = doc.billing_address.email,
                                    FederalTaxId = untrimmedNIF,
                                    OrganizationName = (!string.IsNullOrEmpty(doc.billing_address.firstname) ? doc.billing_address.firstname.TrimEnd() + " " : string.Empty) + (!string.IsNullOrEmpty(doc.billing_address.lastname) ? doc.billing_address.lastname.TrimStart() : string.Empty)
                                };

                                idSageDoc.Customer.CountryID = idSageDoc.Customer.BillingAddress.CountryID;
                                // The province is resolved from the region. The locality is
                                // resolved from the city within that province and is set only when
                                // the result parses as a number.
                                idSageDoc.Customer.ProvinceID = new ShopHelper().GetProvinceLocality(1, idSageDoc.Customer.BillingAddress.CountryID, doc.billing_address.region, "");
                                if (double.TryParse(new ShopHelper().GetProvinceLocality(2, idSageDoc.Customer.BillingAddress.CountryID, idSageDoc.Customer.ProvinceID, doc.billing_address.city), out double localityId))
                                {
                                    idSageDoc.Customer.LocalityID = localityId;
                                }
                                idSageDoc.Customer.Email = doc.billing_address.email;
                                idSageDoc.Customer.FederalTaxId = untrimmedNIF;
                                idSageDoc.Customer.OrganizationName = idSageDoc.Customer.BillingAddress.OrganizationName;
                                idSageDoc.Customer.AddressLine1 = doc.billing_address.street[0];
                                idSageDoc.Customer.AddressLine2 = doc.billing_address.street.Count >= 2 ? doc.billing_address.street[1] : string.Empty;
                                idSageDoc.Customer.PostalCode = doc.billing_address.postcode + " " + doc.billing_address.region;
                                idSageDoc.Customer.Telephone1 = doc.billing_address.telephone;
                                idSageDoc.PartyAddressLine1 = doc.billing_address.street[0];
                                idSageDoc.PartyAddressLine2 = doc.billing_address.street.Count >= 2 ? doc.billing_address.street[1] : string.Empty;
                                idSageDoc.PartyPostalCode = doc.billing_address.postcode + " " + doc.billing_address.region;
                            }

                            // Expects exactly one shipping assignment. Its address replaces the
                            // customer's country with the shipping country and fills the shipping
                            // address.
                            if (doc.extension_attributes.shipping_assignments.SingleOrDefault().shipping.address != null)
                            {
                                var shippingInfo = doc.extension_attributes.shipping_assignments.SingleOrDefault().shipping.address;
                                idSageDoc.Customer.CountryID = shippingInfo.country_id;
                                idSageDoc.Customer.ShippingAddress = new Address()
                                {
                                    AddressLine1 = shippingInfo.street[0],
                                    AddressLine2 = shippingInfo.street.Count >= 2 ? shippingInfo.street[1] : string.Empty,
                                    MobileTelephone1 = shippingInfo.telephone,
                                    PostalCode = shippingInfo.postcode + " " + shippingInfo.region,
                                    CountryID = shippingInfo.country_id,
                                    Email = shippingInfo.email,
                                    FederalTaxId = untrimmedNIF,
                                    OrganizationName = (!string.IsNullOrEmpty(shippingInfo.firstname) ? shippingInfo.firstname.TrimEnd() + " " : string.Empty) + (!string.IsNullOrEmpty(shippingInfo.lastname) ? shippingInfo.lastname.TrimStart() : string.Empty)
                                };
                            }

                            // With a TransSerialMapping extra data, the series is chosen by the
                            // shipping country through the {countryID} placeholder. Otherwise the
                            // configured TransSerial is used.
                            var transSerial = eCommerce.Settings.Import.Sage.TransSerial;
                            if (eCommerce.Settings.ExtraData.Any(x => x.StoreType.Equals("TransSerialMapping", StringComparison.InvariantCultureIgnoreCase)))
                            {
                                transSerial = SageController.GetExtraDataPlaceHolderValues(
                                                        eCommerce.Settings.ExtraData.FirstOrDefault(x => x.StoreType.Equals("TransSerialMapping", StringComparison.InvariantCultureIgnoreCase)),
                                                        "{countryID}", idSageDoc.Customer.ShippingAddress.CountryID)
                                                        .FirstOrDefault();
                            }

                            var merchantID = eCommerce.Settings.Import.Sage.TenderID;
                            var tenderLines = new List<TenderLineItem>();
                            var tenderParsed = false;

                            var paymentMethod = doc.payment?.method?.ToLower();
                            if (!string.IsNullOrEmpty(paymentMethod))
                            {
                                // TenderMappingToObject takes precedence. tenderParsed is set
                                // before the attempt, so if parsing fails no TenderMapping
                                // fallback runs and the order is still imported with no tender
                                // line.
                                if (eCommerce.Settings.ExtraData.Any(x => x.StoreType.Equals("TenderMappingToObject", StringComparison.InvariantCultureIgnoreCase)))
                                {
                                    tenderParsed = true;
                                    try
                                    {
                                        //Tentar fazer parse ao ExtraData
                                        var merchantTender = SageController.GetExtraDataPlaceHolderValueToObject<Tender>(eCommerce.Settings.ExtraData.FirstOrDefault(x => x.StoreType.Equals("TenderMappingToObject", StringComparison.InvariantCultureIgnoreCase)),
                                            "{tenderName}", paymentMethod.ToLower());

                                        tenderLines.Add(new TenderLineItem()
                                        {
                                            Amount = doc.grand_total,
                                            Tender = merchantTender,
                                        });
                                    }
                                    catch (Exception ex)
                                    {
                                        ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                                        {
                                            Key1 = "SHOP",
                                            Key2 = SyncController.SyncGUID.ToString(),
                                            Entity = "Document",
                                            EntityID = doc.increment_id.ToString(),
                                            Value = "Erro na sincronização do documento " + doc.increment_id + ". Error: Tender parsing failed. " + ex.Message,
                                        });
                                    }
                                }
                            }

                            // With TenderMapping, merchantID is replaced by the mapped value, or
                            // by 0 when it does not parse. A non-positive id marks the payment
                            // invalid, so the order is logged and skipped. Without any mapping,
                            // the default TenderID is used with no tender lines.
                            if (!tenderParsed && !string.IsNullOrEmpty(paymentMethod))
                            {
                                if (eCommerce.Settings.ExtraData.Any(x => x.StoreType.Equals("TenderMapping", StringComparison.InvariantCultureIgnoreCase)))
                                {
                                    //Tentar fazer parse ao ExtraData
                                    short.TryParse(SageController.GetExtraDataPlaceHolderValues(eCommerce.Settings.ExtraData.FirstOrDefault(x => x.StoreType.Equals("TenderMapping", StringComparison.InvariantCultureIgnoreCase)),
                                        "{tenderName}", paymentMethod).FirstOrDefault(), out merchantID);

                                    if (merchantID > 0)
                                    {
                                        tenderLines.Add(new TenderLineItem()
                                        {
                                            Amount = doc.grand_total,
                                            Tender = new Tender()
                                            {
                                                TenderID = merchantID
                                            },
                                        });
                                    }
                                    else
                                    {
                                        validPayment = false;
                                    }
                                }
                            }

                            if (validPayment)
                            {
                                // The warehouse is mapped from the shipping description through
                                // the {shippingTittle} placeholder. It keeps the configured
                                // default when no mapping parses as a number.
                                var warehouseID = eCommerce.Settings.Import.Sage.WarehouseID;
                                if (eCommerce.Settings.ExtraData.Any(x => x.StoreType.Equals("WarehouseMapping", StringComparison.InvariantCultureIgnoreCase)))
                                {
                                    //Tentar fazer parse ao ExtraData
                                    if (short.TryParse(SageController.GetExtraDataPlaceHolderValues(eCommerce.Settings.ExtraData.FirstOrDefault(x => x.StoreType.Equals("WarehouseMapping", StringComparison.InvariantCultureIgnoreCase)),
                                        "{shippingTittle}", doc?.shipping_description).FirstOrDefault(), out short mappedWarehouseID))
                                    {
                                        warehouseID = mappedWarehouseID;
                                    }
                                }

                                // Prices are tax-included and all three dates are now. Each unload
                                // field takes the shipping address value and falls back to the
                                // customer's billing value when that is empty.
                                idSageDoc.ItemTransaction = new ItemTransaction
                                {
                                    TransSerial = transSerial,
                                    TransDocument = eCommerce.Settings.Import.Sage.TransDocument,
                                    DefaultWarehouse = warehouseID,
                                    TenderID = merchantID,
                                    TransactionTaxIncluded = true,
                                    ContractReferenceNumber = documentExternalObject,
                                    ContractReferenceNumberOld = contractRef,
                                    SalesmanID = (double)eCommerce.Settings.Import.Sage.SalesmanID,
                                    UnloadPlaceAddressLine1 = !string.IsNullOrEmpty(idSageDoc.Customer.ShippingAddress.AddressLine1) ? idSageDoc.Customer.ShippingAddress.AddressLine1 : idSageDoc.Customer.AddressLine1,
                                    UnloadPlaceAddressLine2 = !string.IsNullOrEmpty(idSageDoc.Customer.ShippingAddress.AddressLine2) ? idSageDoc.Customer.ShippingAddress.AddressLine2 : idSageDoc.Customer.AddressLine2,
                                    UnloadPlacePostalCode = !string.IsNullOrEmpty(idSageDoc.Customer.ShippingAddress.PostalCode) ? idSageDoc.Customer.ShippingAddress.PostalCode : idSageDoc.Customer.PostalCode,
                                    UnloadPlaceCountryID = !string.IsNullOrEmpty(idSageDoc.Customer.ShippingAddress.CountryID) ? idSageDoc.Customer.ShippingAddress.CountryID : idSageDoc.Customer.CountryID,
                                    InvoiceDate = DateTime.Now,
                                    ActualDeliveryDate = DateTime.Now,
                                    DeferredPaymentDate = DateTime.Now,
                                    Comments = string.Empty,
                                    TenderLineItem = tenderLines
                                };

                                // Freight adds shipping with tax, the discount amount and the
                                // cash-on-delivery fee as they come. Values 5.00, -2.00 and 1.50
                                // give 4.50.
                                idSageDoc.ItemTransaction.TotalFreightAmountWithTax =
                                    doc.base_shipping_incl_tax +
                                    doc.base_discount_amount +
                                    doc.extension_attributes.cash_on_delivery_fee;

                                // Any line with a refunded quantity above zero is left out
                                // entirely, even when only part of it was refunded.
                                List<long> refundedLineItemIds = new List<long>();
                                doc.items
                                    .Where(x => x.qty_refunded > 0)
                                    .ToList()
                                    .ForEach(fe => refundedLineItemIds.Add(Convert.ToInt64(fe.item_id)));

                                foreach (var docLineItem in doc.items
                                    .Where(w => !refundedLineItemIds.Contains(Convert.ToInt64(w.item_id))))
                                {
                                    var detailLine = new ItemTransactionDetail();

                                    detailLine.ItemID = docLineItem.sku;
                                    detailLine.Description = docLineItem.name;
                                    // Line prices include tax and are rounded to two places with
                                    // the default banker's rounding, so 9.996 becomes 10.00.
                                    detailLine.Quantity = (double)docLineItem.qty_ordered;
                                    detailLine.UnitPrice = System.Math.Round((double)docLineItem.price_incl_tax, 2);
                                    detailLine.TaxRate = docLineItem.tax_percent;
                                    idSageDoc.ItemTransaction.Details.Add(detailLine);
                                }

                                // A payment discount percent is set only when there is a shipping
                                // discount. It comes from DocumentsController.RuleOf3 with the
                                // subtotal, 100 and the discount made positive; otherwise it is 0.
                                idSageDoc.PaymentDiscountPercent1 = doc.base_shipping_discount_amount > 0 ? new DocumentsController().RuleOf3((double)doc.base_subtotal, 100d, (double)(doc.base_discount_amount * -1)) : 0d;

                                idSageDoc.TotalAmount = (double)doc.base_grand_total;
                                // ExternalID holds the order's entity id and ExternalObject its
                                // increment id. TagDocument later takes these two values as its id
                                // and externalObject.
                                idSageDoc.ExternalID = doc.entity_id.ToString();
                                idSageDoc.ExternalObject = doc.increment_id;
                                listItemTransactionGroup.Add(idSageDoc);

                                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                                {
                                    Key1 = "SHOP",
                                    Key2 = SyncController.SyncGUID.ToString(),
                                    Entity = "Document",
                                    EntityID = doc.increment_id.ToString(),
                                    Value = "Leitura " + doc.increment_id + " ok.",
                                });
                            }
                            else
                            {
                                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                                {
                                    Key1 = "SHOP",
                                    Key2 = SyncController.SyncGUID.ToString(),
                                    Entity = "Document",
                                    EntityID = doc.increment_id.ToString(),
                                    Value = string.Format("Erro parsing document. Payment method not found: {0}.", doc.payment.method),
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            // An error in one order is logged against its increment id and does
                            // not stop the other orders.
                            ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                            {
                                Key1 = "SHOP",
                                Key2 = SyncController.SyncGUID.ToString(),
                                Entity = "Document",
                                EntityID = doc.increment_id.ToString(),
                                Value = "Erro na sincronização do documento " + doc.increment_id + ". Error: " + ex.Message + ". InnerException: " + (ex.InnerException != null ? ex.InnerException.Message : string.Empty) + ". StackTrace: " + ex.StackTrace,
                            });
                            eCommerce.SmartApp.Logger.Error(ex);
                        }
                    });
                }
                catch (Exception ex)
                {
                    eCommerce.SmartApp.Logger.Error(ex);
                }
            }).Wait();

            // Errors before the loop, such as a failed read, only reach the application logger,
            // and an empty list is returned.
            return listItemTransactionGroup.ToList();
        }
        public bool UpdateDocumentsLocalQuantity()
        {
            return true;
        }
        /// <summary>
        /// Finds items whose stock or item record changed after their Variation mappings were last
        /// stamped and posts each again as an update through eCommerce.Store.PostItem. On success
        /// it stamps DtAlt on all of that item's Variation mappings, so the same change is not sent
        /// twice. Start and end are always logged.
        /// </summary>
        public bool UpdateStocks()
        {
            var log = new UX_SD_SyncLogsModel { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = string.Empty, EntityID = string.Empty };
            var log2 = new UX_SD_SyncLogsModel { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = "Item" };

            try
            {
                log.Value = "UpdateStocks start";
                ShopHelper.AddSyncLog(log);

                string strQuery = string.Empty;
                var listWH = new List<int>();
                eCommerce.Settings.Export.Item.WarehouseRelation.ForEach(fe => listWH.AddRange(fe.WarehouseIDs));
                // Variations are matched as "ItemID-ColorID-SizeID" against Stock. HrAlt is a
                // fraction of a day turned into seconds, so 0.5 becomes 12:00:00 on the DtAlt
                // date. With SyncStocksFull on, every mapped item in the exported warehouses is
                // returned.
                strQuery = $@"
                    -- Get all variants with stock update 
                    select
	                    mew4.ItemID
                    from
                    (
	                    select mew3.ItemId, mew3.ColorID, mew3.SizeID, 
	                    extraData.DtAlt, extraData.Reserves, extraData.Value idShop,mew3.entityIDVariation
	                    from UX_SD_ExtraDataModel extraData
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
                    left join Stock s ON mew4.ItemID = s.ItemID AND mew4.ColorID = s.ColorID AND mew4.SizeID = s.SizeID
                    where
                    (
                        (
                            {Convert.ToByte(eCommerce.Settings.Sync.SyncStocksFull)} = 1
                        )
                        or
                        (
                            {Convert.ToByte(eCommerce.Settings.Sync.SyncStocksFull)} = 0 and
                            (
	                            CONCAT(CONVERT(VARCHAR(10), s.DtAlt, 120),' ', CAST(CONVERT(VARCHAR,DATEADD(SECOND, s.HrAlt*86400, 0),108) AS TIME)) > CONCAT(CONVERT(VARCHAR(10), mew4.DtAlt, 120),' ', cast(mew4.DtAlt as time)) or
                                (
		                            select top 1 CONCAT(CONVERT(VARCHAR(10), DtAlt, 120),' ', CAST(CONVERT(VARCHAR,DATEADD(SECOND, HrAlt*86400, 0),108) AS TIME)) from Item where ItemID = mew4.ItemID 
	                            ) > CONCAT(CONVERT(VARCHAR(10), mew4.DtAlt, 120),' ', cast(mew4.DtAlt as time))
                            )
                        )
                    )
                    and s.WarehouseID in ({String.Join(",", listWH.ToArray())})
                    group by mew4.ItemID
                ";

                if (!String.IsNullOrEmpty(strQuery))
                {
                    using (DataTable dt = SQLUtility.GetDataTable(strQuery))
                    {
                        dt.Rows.Cast<DataRow>().ToList().ForEach(fe =>
                        {
                            var itemID = fe["ItemID"].ToString();

                            var dbItem = SageController.GetItemById(itemID);
                            if (dbItem != null)
                            {
                                log2.EntityID = itemID;
                                // The call is an update with canSync on, passing syncImage off and
                                // syncStock on.
                                var result = eCommerce.Store.PostItem(dbItem, false, true, false, true);
                                if (result)
                                {
                                    //Update dtalt
                                    new SQLUtility(eCommerce.SmartApp).ExecuteCommand($@"
                                        update UX_SD_ExtraDataModel set DtAlt = getdate() where Entity = 'Variation' and Key1 = 'SHOP' and Key2 = '{eCommerce.Settings.StoreID.ToString()}'
                                        and EntityID like '{itemID.Replace("'", "''")}%'
                                    ", 15);
                                }
                                log2.Value = $"UpdateItemStock result: {result}.";
                                ShopHelper.AddSyncLog(log2);
                            }
                        });
                    }
                }
                else
                {
                    log.Value = "UpdateStocks error WarehouseRelation empty. Check settings. Cannot update stock.";
                    ShopHelper.AddSyncLog(log);
                }
            }
            catch (Exception ex)
            {
                string msg =
                    ex.InnerException != null ? ex.InnerException.Message : string.Empty;

                log.Value = "UpdateStocks error. Message: " + ex.Message + ". InnerException: " + msg;
                ShopHelper.AddSyncLog(log);
            }
            finally
            {
                log.Value = "UpdateStocks end";
                ShopHelper.AddSyncLog(log);
            }

            return true;
        }
        /// <summary>
        /// Same pattern as UpdateStocks, but it compares the item's selling prices on the regular
        /// and promotional price lines with DtAltItemSellingPrices and stamps that column after a
        /// successful post.
        /// </summary>
        public bool UpdatePrices()
        {
            var log = new UX_SD_SyncLogsModel { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = string.Empty, EntityID = string.Empty };
            var log2 = new UX_SD_SyncLogsModel { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = "Item" };

            try
            {
                int priceLineID = eCommerce.Settings.Export.Item.PriceLineID;
                int salePriceLineID = eCommerce.Settings.Export.Item.SalePriceLineID; // preco promo

                log.Value = "UpdatePrices start";
                ShopHelper.AddSyncLog(log);

                string strQuery = string.Empty;
                // Items qualify when a price on either line, or the item record itself, changed
                // after the variation's last price stamp. DISTINCT returns each item once, however
                // many variations it has.
                strQuery = $@"
                    -- Get all variants with price update 
                    select
	                    distinct mew4.ItemID
                    from
                    (
	                    select mew3.ItemId, mew3.ColorID, mew3.SizeID, 
						extraData.DtAltItemSellingPrices, extraData.Reserves, extraData.Value idShop,mew3.entityIDVariation
						from UX_SD_ExtraDataModel extraData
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
                    inner join ItemSellingPrices s ON mew4.ItemID = s.ItemID and s.PriceLineID in ({priceLineID}, {salePriceLineID})
                    where
                    (
	                    CONCAT(CONVERT(VARCHAR(10), s.DtAlt, 120),' ', CAST(CONVERT(VARCHAR,DATEADD(SECOND, s.HrAlt*86400, 0),108) AS TIME)) > CONCAT(CONVERT(VARCHAR(10), mew4.DtAltItemSellingPrices, 120),' ', cast(mew4.DtAltItemSellingPrices as time)) or
                        (
		                    select top 1 CONCAT(CONVERT(VARCHAR(10), DtAlt, 120),' ', CAST(CONVERT(VARCHAR,DATEADD(SECOND, HrAlt*86400, 0),108) AS TIME)) from Item where ItemID = mew4.ItemID 
	                    ) > CONCAT(CONVERT(VARCHAR(10), mew4.DtAltItemSellingPrices, 120),' ', cast(mew4.DtAltItemSellingPrices as time))
                    )
                ";

                using (DataTable dt = SQLUtility.GetDataTable(strQuery))
                {
                    dt.Rows.Cast<DataRow>().ToList().ForEach(fe =>
                    {
                        var itemID = fe["ItemID"].ToString();
                        var dbItem = SageController.GetItemById(itemID);
                        if (dbItem != null)
                        {
                            log2.EntityID = itemID;
                            // The call is an update with canSync on, passing syncImage on and
                            // syncStock off.
                            var result = eCommerce.Store.PostItem(dbItem, false, true, true, false);
                            if (result)
                            {
                                //Update dtalt
                                new SQLUtility(eCommerce.SmartApp).ExecuteCommand($@"
                                    update UX_SD_ExtraDataModel set DtAltItemSellingPrices = getdate() where Entity = 'Variation' and Key1 = 'SHOP' and Key2 = '{eCommerce.Settings.StoreID.ToString()}'
                                    and EntityID like '{itemID.Replace("'", "''")}%'
                                    ", 15);
                            }
                            log2.Value = $"UpdateItemPrice result: {result}.";
                            ShopHelper.AddSyncLog(log2);
                        }
                    });

                }
            }
            catch (Exception ex)
            {
                string msg =
                    ex.InnerException != null ? ex.InnerException.Message : string.Empty;

                log.Value = "UpdatePrices error. Message: " + ex.Message + ". InnerException: " + msg;
                ShopHelper.AddSyncLog(log);
            }
            finally
            {
                log.Value = "UpdatePrices end";
                ShopHelper.AddSyncLog(log);
            }

            return true;
        }
        [Obsolete("GetDocuments is deprecated, please use GetDocumentsV2 instead.")]
        public bool PostDocuments()
        {
            return true;
        }
        #region private methods
        /// <summary>
        /// Saves one colour and size pair as a simple product of its own and returns the shop id of
        /// that product, or 0 on any failure. The id is what the parent lists in
        /// configurable_product_links.
        /// </summary>
        private int CreateVariant(VelvaTo.Core.Models.Item item, ProductMain product, string colorID, string sizeID, string colorName, string sizeName, string colorAtribute, string sizeAtribute, string colorAtributeID, string sizeAtributeID, bool post)
        {
            try
            {
                //Cria mensagem 
                var msg_var = new UX_SD_SyncLogsModel
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = "Variant",
                    EntityID = product.product.sku + "-" + colorID + "-" + sizeID,
                    Value = "A sincronizar a variante " + product.product.sku + "-" + colorID + "-" + sizeID + " do artigo " + product.product.sku + ".",
                };

                ShopHelper.AddSyncLog(msg_var);

                // The variant sku is "parent-colour-size", so item A100 with colour 3 and size 12
                // gives "A100-3-12". On update, the existing variant is read by that sku and
                // replaces the copied parent payload.
                product.product.sku = product.product.sku + "-" + colorID + "-" + sizeID;
                if (!post)
                {
                    MagentoClient("GET", "/products/" + product.product.sku, "");
                    product.product = JsonConvert.DeserializeObject<ProductModel>(MagentoResponse);
                }

                // The name gets the colour and size descriptions appended, so "Shirt" becomes
                // "Shirt Red M".
                product.product.name = product.product.name + " " + colorName + " " + sizeName;

                // The variant's stock is the stock of its colour and size only.
                var variantStock = item.Stock.Where(x => x.ColorID.ToString() == colorID && x.SizeID.ToString() == sizeID && eCommerce.Settings.Export.Item.WarehouseIDs.Contains(x.WarehouseID));
                // Stock comes from the exported warehouses for this colour and size only.
                // Available quantities of 3 and 4 in two warehouses give 7, marked in stock; 0 is
                // marked out of stock.
                var variantQty = eCommerce.Settings.Export.Item.UsePhysicalStock ? variantStock.Sum(x => x.PhysicalQty) : variantStock.Sum(x => x.AvailableQty);
                product.product.extension_attributes = product.product.extension_attributes ?? new ExtensionAttributes();
                product.product.extension_attributes.stock_item = new StockItem { qty = variantQty, is_in_stock = variantQty > 0 };

                //Insert das ExtraData
                if (eCommerce.Settings.Sync.SyncExtraData)
                {
                    product.product.custom_attributes = AddExtraFields(item);
                }

                //Insert das descrições
                if (product.product.custom_attributes.SingleOrDefault(x => x.attribute_code == "description") == null)
                {
                    product.product.custom_attributes.Add(new ItemCustomAttribute()
                    {
                        attribute_code = "description",
                        value = item.ItemNames?.SingleOrDefault(x => x.LanguageID == eCommerce.Settings.Export.Item.LanguageID)?.Description ?? item.Description
                    });
                }

                if (product.product.custom_attributes.SingleOrDefault(x => x.attribute_code == "short_description") == null)
                {
                    var shortDescription = item.ItemNames?.SingleOrDefault(x => x.LanguageID == eCommerce.Settings.Export.Item.LanguageID)?.ShortDescription;
                    if (!string.IsNullOrEmpty(shortDescription))
                    {
                        product.product.custom_attributes.Add(new ItemCustomAttribute()
                        {
                            attribute_code = "short_description",
                            value = item.ItemNames?.SingleOrDefault(x => x.LanguageID == eCommerce.Settings.Export.Item.LanguageID)?.ShortDescription
                        });
                    }
                }

                if (product.product.custom_attributes.SingleOrDefault(x => x.attribute_code == "url_key") == null & post)
                {
                    product.product.custom_attributes.Add(new ItemCustomAttribute()
                    {
                        attribute_code = "url_key",
                        value = product.product.sku
                    });
                }

                // Each variant carries its colour and size option ids under the lowercase
                // attribute codes. The shop uses these to place it under the parent's configurable
                // options.
                product.product.custom_attributes.Add(new ItemCustomAttribute()
                {
                    attribute_code = colorAtribute.ToLower(),
                    value = colorAtributeID
                });

                product.product.custom_attributes.Add(new ItemCustomAttribute()
                {
                    attribute_code = sizeAtribute.ToLower(),
                    value = sizeAtributeID
                });

                if (eCommerce.Settings.Sync.SyncImages)
                {
                    //Insert das imagens no SKU + cor
                    product.product.media_gallery_entries = AddImage(item, Convert.ToInt32(colorID), product.product.sku);
                }

                // The variant is saved as a product of its own, and its shop id is what the
                // parent links to.
                MagentoClient(post ? "POST" : "PUT", post ? "/products" : "/products/" + product.product.sku, JsonConvert.SerializeObject(product, Formatting.None, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore }));
                // A failed save leaves the reply empty, so savedVariant is null and the method
                // returns 0.
                var savedVariant = JsonConvert.DeserializeObject<ProductModel>(MagentoResponse);
                if (savedVariant?.id != null)
                {
                    return savedVariant.id.Value;
                }
            }
            catch (Exception ex)
            {
                string msg =
                    ex.InnerException != null ? ex.InnerException.Message : string.Empty;

                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = string.Empty,
                    EntityID = string.Empty,
                    Value = "CreateVariant . Message: " + ex.Message + ". InnerException: " + msg
                });

                return 0;
            }

            return 0;
        }
        /// <summary>
        /// Builds gallery entries from the item's image files: colour-specific files when colorID
        /// is positive, the primary images otherwise. Each file is sent as PNG base64, and a
        /// previously uploaded copy is deleted first. Any error, such as a file that cannot be
        /// loaded, is logged and the whole list comes back empty.
        /// </summary>
        private List<EntryModel> AddImage(VelvaTo.Core.Models.Item item, int colorID, string sku)
        {
            var galleryEntries = new List<EntryModel>();
            var fileNameList = new List<string>();

            try
            {
                fileNameList = (colorID > 0 ?
                        new ImagesController().GetFileNamesFromVariantsImageFileNameMask(item, colorID) :
                        new ImagesController().GetFileNamesFromPrimaryImageFileNameMask(item));

                foreach (var imageName in fileNameList)
                {
                    var imageID = SyncController.UXSDExtraData.FirstOrDefault(x =>
                                x.Key1 == "SHOP" &&
                                x.Key2 == eCommerce.Settings.StoreID.ToString() &&
                                x.Entity == "Image" &&
                                x.EntityID == sku.ToLower() + "-" + Path.GetFileNameWithoutExtension(imageName))?.Value;

                    int tempImageID = 0;

                    // The old image is removed at once, before the product save, using the
                    // "lowercase sku-file name" mapping that PostItem stores from the gallery
                    // labels.
                    if (int.TryParse(imageID, out tempImageID))
                    {
                        MagentoClient("DELETE", $"/products/{sku}/media/{tempImageID}", "");
                    }

                    var mediaContent = string.Empty;

                    // Every image is re-encoded as PNG whatever its source format, so the content
                    // name and type below are always .png and image/png.
                    using (System.Drawing.Image image = System.Drawing.Image.FromFile(imageName))
                    {
                        using (MemoryStream m = new MemoryStream())
                        {
                            image.Save(m, ImageFormat.Png);
                            mediaContent = Convert.ToBase64String(m.ToArray());
                        }
                    }

                    // The label is the file name without extension, which is the key PostItem maps
                    // the returned image id under. "Front.jpg" gives label "Front" and content
                    // name "front.png". Position is the file's index in the list.
                    var prodImage = new ImageModel()
                    {
                        entry = new EntryModel
                        {
                            media_type = "image",
                            label = Path.GetFileNameWithoutExtension(imageName),
                            position = (fileNameList.IndexOf(imageName)),
                            disabled = false,
                            types = new List<string>() { "image", "small_image", "thumbnail" },
                            file = imageName,
                            content = new ContentModel()
                            {
                                base64_encoded_data = mediaContent,
                                name = Path.GetFileNameWithoutExtension(imageName).ToLower() + ".png",
                                type = "image/png"
                            }
                        }
                    };

                    galleryEntries.Add(prodImage.entry);
                }
                return galleryEntries;
            }
            catch (Exception ex)
            {
                string msg =
                    ex.InnerException != null ? ex.InnerException.Message : string.Empty;

                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = string.Empty,
                    EntityID = string.Empty,
                    Value = "AddImage . Message: " + ex.Message + ". InnerException: " + msg
                });

                return new List<EntryModel>();
            }
        }
        /// <summary>
        /// Turns each configured extra data into a custom attribute according to its store type.
        /// The value is the first output value, except for COLLECTIONSTOJOIN. Types not listed
        /// here, and extra data with no values, add nothing.
        /// </summary>
        private List<ItemCustomAttribute> AddExtraFields(VelvaTo.Core.Models.Item item)
        {
            var listCustAttr = new List<ItemCustomAttribute>();
            try
            {
                foreach (var extraData in eCommerce.Settings.ExtraData)
                {
                    var outputArray = new SageController().GetExtraDataItemValues(extraData, item);

                    if (outputArray != null && outputArray.Count > 0)
                    {
                        switch (extraData.StoreType.ToUpper())
                        {
                            // Each value is replaced by its mapped Attribute option id under
                            // "lowercase name-value". Values with no mapping are added as null,
                            // and the ids are sent as a list.
                            case "COLLECTIONSTOJOIN":
                                var lista = new List<string>();

                                foreach (var value in outputArray)
                                {
                                    lista.Add(SyncController.UXSDExtraData.FirstOrDefault(x =>
                                                        x.Key1 == "SHOP" &&
                                                        x.Key2 == eCommerce.Settings.StoreID.ToString() &&
                                                        x.Entity == "Attribute" &&
                                                        x.EntityID == extraData.StoreTypeName.ToLower() + "-" + value)?.Value);
                                }

                                listCustAttr.Add(new ItemCustomAttribute()
                                {
                                    attribute_code = extraData.StoreTypeName.ToLower(),
                                    value = lista
                                });
                                break;
                            case "DESCRIPTION":
                                listCustAttr.Add(new ItemCustomAttribute()
                                {
                                    attribute_code = "description",
                                    value = outputArray.FirstOrDefault()
                                });
                                break;
                            case "SHORTDESCRIPTION":
                                listCustAttr.Add(new ItemCustomAttribute()
                                {
                                    attribute_code = "short_description",
                                    value = outputArray.FirstOrDefault()
                                });
                                break;
                            case "METATITLE":
                                listCustAttr.Add(new ItemCustomAttribute()
                                {
                                    attribute_code = "meta_title",
                                    value = outputArray.FirstOrDefault()
                                });
                                break;
                            case "METAKEYWORD":
                                listCustAttr.Add(new ItemCustomAttribute()
                                {
                                    attribute_code = "meta_keyword",
                                    value = outputArray.FirstOrDefault()
                                });
                                break;
                            case "METADESCRIPTION":
                                listCustAttr.Add(new ItemCustomAttribute()
                                {
                                    attribute_code = "meta_description",
                                    value = outputArray.FirstOrDefault()
                                });
                                break;
                            case "TYPE":
                                // TYPE and STATUS are sent only when the first value is an
                                // integer. continue skips to the next extra data without adding
                                // anything.
                                if (!int.TryParse(outputArray.FirstOrDefault(), out int skutype))
                                {
                                    continue;
                                }
                                listCustAttr.Add(new ItemCustomAttribute()
                                {
                                    attribute_code = "sku_type",
                                    value = outputArray.FirstOrDefault()
                                });
                                break;
                            case "STATUS":
                                if (!int.TryParse(outputArray.FirstOrDefault(), out int status))
                                {
                                    continue;
                                }
                                listCustAttr.Add(new ItemCustomAttribute()
                                {
                                    attribute_code = "status",
                                    value = outputArray.FirstOrDefault()
                                });
                                break;
                            case "TAG":
                                listCustAttr.Add(new ItemCustomAttribute()
                                {
                                    attribute_code = extraData.StoreTypeName.ToLower(),
                                    value = outputArray.FirstOrDefault()
                                });
                                break;
                            case "URLKEY":
                                listCustAttr.Add(new ItemCustomAttribute()
                                {
                                    attribute_code = "url_key",
                                    value = outputArray.FirstOrDefault()
                                });
                                break;
                            case "MANUFACTURER":
                                listCustAttr.Add(new ItemCustomAttribute()
                                {
                                    attribute_code = "manufacturer",
                                    value = outputArray.FirstOrDefault()
                                });
                                break;
                            default:
                                break;
                        }
                    }
                }

                return listCustAttr;
            }
            catch (Exception ex)
            {
                string msg =
                    ex.InnerException != null ? ex.InnerException.Message : string.Empty;

                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = string.Empty,
                    EntityID = string.Empty,
                    Value = "AddExtraFields . Message: " + ex.Message + ". InnerException: " + msg
                });

                return new List<ItemCustomAttribute>();
            }
        }
        /// <summary>
        /// Finds the shop id of the attribute whose code equals the lowercase store type name by
        /// reading every attribute, or answers 0 when none matches or on error.
        /// </summary>
        private int GetIDAttribute(string StoreTypeName)
        {
            var allAtributes = new List<AllAtributesTermsModel>();
            bool ok = true;
            int i = 1;
            int failedReads = 0;
            try
            {
                while (ok)
                {
                    // Attributes are read 300 per page until a page comes back empty or only
                    // repeats attributes already read, as the shop answers a page past the last
                    // one with the last page. A null response waits two seconds and retries the
                    // same page, and after three failed reads the loop ends.
                    MagentoClient("GET", $"/products/attributes?&fields=items[attribute_id,attribute_code]&searchCriteria[pageSize]=300&searchCriteria[currentPage]={i}", "");
                    var response = JsonConvert.DeserializeObject<GetAllAttributes>(MagentoResponse);

                    if (response != null)
                    {
                        // A page counts as new when any of its ids is unseen, and then all its
                        // items are added. A repeated page or an empty page ends the loop.
                        if (response.items != null && response.items.Any(a => !allAtributes.Exists(x => x.attribute_id == a.attribute_id)))
                        {
                            foreach (var item in response.items)
                            {
                                allAtributes.Add(new AllAtributesTermsModel()
                                {
                                    attribute_code = item.attribute_code,
                                    attribute_id = item.attribute_id
                                });
                            }
                        }
                        else
                        {
                            ok = false;
                        }
                        i++;
                    }
                    else
                    {
                        ok = ++failedReads < 3;
                        Thread.Sleep(2000);
                    }
                }

                // Codes are compared with the lowercased name. Attributes created by PostExtraData
                // use that same lowercase code.
                if (allAtributes.ToList().Exists(x => x.attribute_code == StoreTypeName.ToLower()))
                {
                    return allAtributes.ToList().FirstOrDefault(z => z.attribute_code == StoreTypeName.ToLower()).attribute_id;
                }

                return 0;
            }
            catch (Exception ex)
            {
                string msg =
                    ex.InnerException != null ? ex.InnerException.Message : string.Empty;

                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = string.Empty,
                    EntityID = string.Empty,
                    Value = "GetAllAtributes . Message: " + ex.Message + ". InnerException: " + msg
                });

                return 0;
            }
        }
        #endregion
        /// <summary>
        /// Adds a hidden status-history comment with the tag to the order and sets the success
        /// status when the tag is "onsage" in any case, the error status otherwise. Convert.ToInt32
        /// throws on a non-numeric id, and nothing here catches it.
        /// </summary>
        public void TagDocument(string id, string tag, object externalObject = null, bool disableTagging = false)//OnSageImported
        {
            var myTag = new ChangeTag()
            {
                statusHistory = new StatusHistory()
                {
                    comment = tag,
                    is_customer_notified = 0,
                    is_visible_on_front = 0,
                    parent_id = Convert.ToInt32(id),
                    status = tag.ToLower() == "onsage" ? eCommerce.Settings.Import.Store.ImportedSuccess : eCommerce.Settings.Import.Store.ImportedError,
                },
            };

            MagentoClient("POST", "/orders/" + id + "/comments", JsonConvert.SerializeObject(myTag, Formatting.None, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore }));

            // Only with an increment id and both state settings filled is the order itself posted
            // with matching status and state: success values for "onsage", error values for any
            // other tag.
            if (externalObject != null && !string.IsNullOrEmpty(eCommerce.Settings.Import.Store.StateImportedSuccess) && !string.IsNullOrEmpty(eCommerce.Settings.Import.Store.StateImportedError))
            {
                var modelEntity = new ChangeEntity()
                {
                    entity = new Entity()
                    {
                        Entity_id = Convert.ToInt32(id),
                        Increment_id = externalObject.ToString(),
                        Status = tag.ToLower() == "onsage" ? eCommerce.Settings.Import.Store.ImportedSuccess : eCommerce.Settings.Import.Store.ImportedError,
                        State = tag.ToLower() == "onsage" ? eCommerce.Settings.Import.Store.StateImportedSuccess : eCommerce.Settings.Import.Store.StateImportedError,
                    },
                };

                MagentoClient("POST", "/orders", JsonConvert.SerializeObject(modelEntity, Formatting.None, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore }));
            }
        }
        #endregion DocumentsToNAV

        #region Stock & Prices
        /// <summary>
        /// Sets the stock on the ProductMain passed in as shopItem; nothing is sent. Answers false
        /// when shopItem is not a ProductMain or the stock cannot be read.
        /// </summary>
        public bool PostItemStock(VelvaTo.Core.Models.Item item, dynamic shopItem, bool post)
        {
            bool status = true;
            ProductMain prod = null;

            var logItem = new UX_SD_SyncLogsModel() { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = string.Empty, EntityID = string.Empty };

            try
            {
                prod = (ProductMain)shopItem;

                // The stock sent is the sum over the exported warehouses, available or physical as
                // set.
                var stock = item.Stock.Where(x => eCommerce.Settings.Export.Item.WarehouseIDs.Contains(x.WarehouseID));
                // UsePhysicalStock chooses physical over available quantities. A total of 0 or
                // less is sent as out of stock.
                var qty = eCommerce.Settings.Export.Item.UsePhysicalStock ? stock.Sum(x => x.PhysicalQty) : stock.Sum(x => x.AvailableQty);
                prod.product.extension_attributes = prod.product.extension_attributes ?? new ExtensionAttributes();
                prod.product.extension_attributes.stock_item = new StockItem { qty = qty, is_in_stock = qty > 0 };
            }
            catch (Exception ex)
            {
                string msg =
                    ex.InnerException != null ? ex.InnerException.Message : string.Empty;

                status = false;

                logItem.Value = "PostItemStock error. Message: " + ex.Message + ". InnerException: " + msg;
                ShopHelper.AddSyncLog(logItem);
            }

            return status;
        }
        /// <summary>
        /// Sets the product price on the ProductMain passed in, tax-included or unit price as the
        /// export settings choose. Nothing is sent, and any error answers false.
        /// </summary>
        public bool PostItemPrice(VelvaTo.Core.Models.Item item, dynamic shopItem)
        {
            bool status = true;
            var logItem = new UX_SD_SyncLogsModel() { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = string.Empty, EntityID = string.Empty };
            try
            {
                var cat = (ProductMain)shopItem;
                cat.product.price = eCommerce.Settings.Export.Item.TaxIncludedPrice ? item.TaxIncludedPrice : item.UnitPrice;
            }
            catch (Exception ex)
            {
                string msg =
                    ex.InnerException != null ? ex.InnerException.Message : string.Empty;

                status = false;

                logItem.Value = "PostItemPrice error. Message: " + ex.Message + ". InnerException: " + msg;
                ShopHelper.AddSyncLog(logItem);
            }

            return status;
        }

        public bool UpdateStocksV2(bool forceUpdateStock = false, List<string> ids = null, List<string> itemIDs = null)
        {
            var log1 = new UX_SD_SyncLogsModel { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = string.Empty, EntityID = string.Empty };
            var log2 = new UX_SD_SyncLogsModel { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = "Item" };

            try
            {
                string strquery = string.Empty;
                var listWH = new List<int>();
                eCommerce.Settings.Export.Item.WarehouseRelation.ForEach(fe => listWH.AddRange(fe.WarehouseIDs));
                strquery = $@"
                    select 
                        s.ItemID
                    from UX_SD_ExtraDataModel ex inner join stock s on EntityID=s.itemid
                    where
                    Entity='Item' and Key1 = '{"SHOP"}' and Key2 = '{eCommerce.Settings.StoreID.ToString()}' and
                    WarehouseID in ({String.Join(",", listWH.ToArray())}) and
                    (
	                    CONCAT(CONVERT(VARCHAR(10), s.DtAlt, 120),' ', CAST(CONVERT(VARCHAR,DATEADD(SECOND, s.HrAlt*86400, 0),108) AS TIME)) > CONCAT(CONVERT(VARCHAR(10), ex.DtAlt, 120),' ', cast(ex.DtAlt as time))
	                    or
                        (
		                    select top 1 CONCAT(CONVERT(VARCHAR(10), DtAlt, 120),' ', CAST(CONVERT(VARCHAR,DATEADD(SECOND, HrAlt*86400, 0),108) AS TIME)) from Item where ItemID = ex.EntityID 
	                    ) > CONCAT(CONVERT(VARCHAR(10), ex.DtAlt, 120),' ', cast(ex.DtAlt as time))
                    )
                ";

                if (listWH.Count() > 0 && !String.IsNullOrEmpty(strquery))
                {
                    using (DataTable dtStock = SQLUtility.GetDataTable(strquery))
                    {
                        dtStock.Rows.Cast<DataRow>().ToList().ForEach(fe =>
                        {
                            try
                            {
                                var itemId = fe["ItemID"].ToString();
                            }
                            catch (Exception ex)
                            {
                                string msg =
                                    ex.InnerException != null ? ex.InnerException.Message : string.Empty;

                                log1.Value = "UpdateStocks error. Message: " + ex.Message + ". InnerException: " + msg;
                                ShopHelper.AddSyncLog(log1);
                            }
                        });
                    }
                }
                else
                {
                    log1.Value = "UpdateStocks error WarehouseRelation empty. Check settings. Cannot update stock.";
                    ShopHelper.AddSyncLog(log1);
                }
            }
            catch (Exception ex)
            {
                string msg =
                    ex.InnerException != null ? ex.InnerException.Message : string.Empty;

                log1.Value = "UpdateStocks error. Message: " + ex.Message + ". InnerException: " + msg;
                ShopHelper.AddSyncLog(log1);
            }

            return true;
        }

        public bool UpdatePricesV2()
        {
            var log1 = new UX_SD_SyncLogsModel { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = string.Empty, EntityID = string.Empty };
            var log2 = new UX_SD_SyncLogsModel { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = "Item" };

            try
            {
                string strquery = $@"
                    select 
                        s.ItemID
                    --from UX_SD_ExtraDataModel ex inner join ItemSellingPrices s on EntityID=concat(s.itemid,'-',s.ColorID,'-',s.SizeID) 
                    from UX_SD_ExtraDataModel ex inner join ItemSellingPrices s on EntityID=s.itemid
                    where
                    --Entity='Variation'
                    Entity='Item' and Key1 = '{"SHOP"}' and Key2 = '{eCommerce.Settings.StoreID.ToString()}' and
                    (
	                    CONCAT(CONVERT(VARCHAR(10), s.DtAlt, 120),' ', CAST(CONVERT(VARCHAR,DATEADD(SECOND, s.HrAlt*86400, 0),108) AS TIME)) > CONCAT(CONVERT(VARCHAR(10), ex.DtAltItemSellingPrices, 120),' ', cast(ex.DtAltItemSellingPrices as time))
	                    or
                        (
		                    select top 1 CONCAT(CONVERT(VARCHAR(10), DtAlt, 120),' ', CAST(CONVERT(VARCHAR,DATEADD(SECOND, HrAlt*86400, 0),108) AS TIME)) from Item where ItemID = ex.EntityID 
	                    ) > CONCAT(CONVERT(VARCHAR(10), ex.DtAltItemSellingPrices, 120),' ', cast(ex.DtAltItemSellingPrices as time))
                    )
                    group by s.ItemID
                ";

                using (DataTable dtPrice = SQLUtility.GetDataTable(strquery))
                {
                    dtPrice.Rows.Cast<DataRow>().ToList().ForEach(fe =>
                    {
                        var itemID = fe["ItemID"].ToString();
                    });
                }
            }
            catch (Exception ex)
            {
                string msg =
                    ex.InnerException != null ? ex.InnerException.Message : string.Empty;

                log1.Value = "UpdatePrices error. Message: " + ex.Message + ". InnerException: " + msg;
                ShopHelper.AddSyncLog(log1);
            }

            return true;
        }
        #endregion Stock & Prices
        public bool ExistVariation(string idStore)
        {
            try
            {
                return true;
            }
            catch (Exception) { return false; }
        }

        public bool UpdateItemPrice(string entityId, string idShop, double price, double compareAtPrice, string idShopParent = "")
        {
            return false;
        }

        public void LoadData()
        {
        }
    }
}
