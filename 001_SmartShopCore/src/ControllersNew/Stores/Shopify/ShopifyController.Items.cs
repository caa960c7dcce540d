using System;
using System.Collections.Generic;
using System.Linq;
using VelvaTo.Core.Models;
using SmartShop.Core.HelpersNew;
using SmartShop.Core.Models;
using SmartShop.Core.Clients;
using Newtonsoft.Json;
using SmartShop.Core.Models.Shopify.Models;
using Newtonsoft.Json.Linq;

namespace SmartShop.Core.ControllersNew.Stores.Shopify
{
    public partial class ShopifyController : IStore<IDocumentFilter>
    {
        public Tuple<bool, bool> ExistItem(Item obj, string idShop)
        {
            var item = obj;
            try
            {
                string shopifyID;
                if (string.IsNullOrEmpty(idShop))
                {
                    shopifyID = (from sd_extra in SyncController.UXSDExtraData.ToList()
                                 where sd_extra.Key1 == "SHOP" &&
                                 sd_extra.Key2 == eCommerce.Settings.StoreID.ToString() &&
                                 sd_extra.Entity == "Item" &&
                                 sd_extra.EntityID == item.ItemID.ToString()
                                 select sd_extra).FirstOrDefault()?.Value;

                    if (shopifyID == null)
                        return Tuple.Create(true, false);
                }
                else
                {
                    shopifyID = idShop;
                }

                var productQuery = new GraphQLRequest
                {
                    Query = $"{{product(id: \"{shopifyID}\") {{ id }}}}"
                };

                var productResponse = ((JObject)client.Execute(Endpoint, JsonConvert.SerializeObject(productQuery),
                    eCommerce.Settings.Store.SecurityProtocol, eCommerce.Settings.Store.LogRequests)).ToObject<Response>();

                if (productResponse?.errors?.Count > 0)
                {
                    ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                    {
                        Key1 = "SHOP",
                        Key2 = SyncController.SyncGUID.ToString(),
                        Entity = "Item",
                        EntityID = item.ItemID.ToString(),
                        Value = $"ExistItem: {string.Join(Environment.NewLine + "-", productResponse.errors.Select(x => x.message))}"
                    });
                    return Tuple.Create(true, false);
                }

                if (productResponse?.data?.product == null)
                {
                    return Tuple.Create(true, false);
                }

                return Tuple.Create(true, productResponse.data.product.id == shopifyID);
            }
            catch (Exception ex)
            {
                var innerMessage = ex.InnerException?.Message ?? string.Empty;
                var log = new UX_SD_SyncLogsModel
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = string.Empty,
                    EntityID = string.Empty,
                    Value = $"ExistItem . Message: {ex.Message}. InnerException: {innerMessage}. StackTrace: {ex.StackTrace}"
                };
                ShopHelper.AddSyncLog(log);
                return Tuple.Create(false, false);
            }
        }
        


        public List<string> GetItems()
        {
            var ids = new List<string>();
            var hasNextPage = true;
            var after = string.Empty;

            try
            {
                while (hasNextPage)
                {
                    var afterArg = !string.IsNullOrEmpty(after) ? $"after:\"{after}\"" : string.Empty;
                    var query = new GraphQLRequest
                    {
                        Query = $"{{ products(first: 100,  {afterArg}) {{ edges {{ cursor node {{ id }}}}}}}}"
                    };

                    var response = ((JObject)client.Execute(Endpoint, JsonConvert.SerializeObject(query),
                        eCommerce.Settings.Store.SecurityProtocol, eCommerce.Settings.Store.LogRequests)).ToObject<Response>();

                    if (response.data?.products?.edges != null)
                    {
                        if (response.data.products.edges.Count > 0)
                        {
                            foreach (var edge in response.data.products.edges)
                            {
                                after = edge.cursor;
                                ids.Add(edge.node.id);
                            }
                        }
                        else
                        {
                            hasNextPage = false;
                        }
                    }
                    else
                    {
                        hasNextPage = response.errors.FirstOrDefault().message.ToLower() == "throttled";
                        System.Threading.Thread.Sleep(2000);
                    }
                }
            }
            catch (Exception ex)
            {
                var log = new UX_SD_SyncLogsModel
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = string.Empty,
                    EntityID = string.Empty,
                    Value = $"GetItems . Message: {ex.Message}. InnerException: {ex.InnerException?.Message}"
                };
                ShopHelper.AddSyncLog(log);
            }
            return ids;
        }


        public List<string> GetLocations()
        {
            var ids = new List<string>();
            var hasNextPage = true;
            var after = string.Empty;

            try
            {
                while (hasNextPage)
                {
                    var afterArg = !string.IsNullOrEmpty(after) ? $"after:\"{after}\"" : string.Empty;
                    var query = new GraphQLRequest
                    {
                        Query = $"{{ shop {{ locations(first: 10,  {afterArg}) {{ edges {{ cursor node {{ id }} }} }} }} }}"
                    };

                    var response = ((JObject)client.Execute(Endpoint, JsonConvert.SerializeObject(query),
                        eCommerce.Settings.Store.SecurityProtocol, eCommerce.Settings.Store.LogRequests)).ToObject<Response>();

                    if (response.data?.shop?.locations != null && response.data.shop.locations.edges.Count > 0)
                    {
                        foreach (var edge in response.data.shop.locations.edges)
                        {
                            after = edge.cursor;
                            ids.Add(edge.node.id);
                        }
                    }
                    else
                    {
                        hasNextPage = false;
                    }
                }
            }
            catch (Exception ex)
            {
                var log = new UX_SD_SyncLogsModel
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = string.Empty,
                    EntityID = string.Empty,
                    Value = $"GetItems . Message: {ex.Message}. InnerException: {ex.InnerException?.Message}"
                };
                ShopHelper.AddSyncLog(log);
            }
            return ids;
        }

        public object BindItems()
        {
            bool ask = true;
            string after = string.Empty;
            string afterArg;
            string filter;
            string query;

            try
            {
                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = "BindItems",
                    EntityID = string.Empty,
                    Value = "BindItems started"
                });

                while (ask)
                {
                    ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                    {
                        Key1 = "SHOP",
                        Key2 = SyncController.SyncGUID.ToString(),
                        Entity = "BindItems",
                        EntityID = string.Empty,
                        Value = $"Loop start | {(string.IsNullOrEmpty(after) ? "Initial fetch" : "Fetching next page")}"
                    });

                    var Query = new GraphQLRequest();
                    afterArg = !string.IsNullOrEmpty(after) ? $", after:\"{after}\"" : string.Empty;
                    filter = $", query: \"updated_at:>{eCommerce.Settings.Sync.BindItemsSyncTime:yyyy-MM-dd}\"";
                    query = $"{{ products(first: 3{afterArg}{filter}) {{ edges {{ cursor node {{ id, variants(first: 100) {{ edges {{node {{ sku,id, barcode, selectedOptions {{ name,value }}}}}}}}}}}}}}}}";
                    Query.Query = query;

                    var response = ((JObject)client.Execute(
                        Endpoint,
                        JsonConvert.SerializeObject(Query),
                        eCommerce.Settings.Store.SecurityProtocol,
                        eCommerce.Settings.Store.LogRequests
                    )).ToObject<Response>();

                    if (response.data != null && response.data.products != null)
                    {
                        ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                        {
                            Key1 = "SHOP",
                            Key2 = SyncController.SyncGUID.ToString(),
                            Entity = "BindItems",
                            EntityID = string.Empty,
                            Value = $"Products received: {response.data.products.edges?.Count ?? 0}"
                        });

                        HashSet<string> boundIds = null;
                        after = BindIDs(response, boundIds);

                        ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                        {
                            Key1 = "SHOP",
                            Key2 = SyncController.SyncGUID.ToString(),
                            Entity = "BindItems",
                            EntityID = string.Empty,
                            Value = string.IsNullOrEmpty(after) ? "No next cursor | All products fetched" : "Next cursor found | Continuing fetch"
                        });

                        ask = !string.IsNullOrEmpty(after);
                    }
                    else
                    {
                        string errorMessage = response.errors?.FirstOrDefault()?.message ?? "Unknown error";
                        ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                        {
                            Key1 = "SHOP",
                            Key2 = SyncController.SyncGUID.ToString(),
                            Entity = "BindItems",
                            EntityID = string.Empty,
                            Value = $"GraphQL error: {errorMessage}"
                        });
                        ask = errorMessage.ToLower() == "throttled";

                        System.Threading.Thread.Sleep(2000);
                    }
                }

                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = "BindItems",
                    EntityID = string.Empty,
                    Value = "BindItems finished"
                });
            }
            catch (Exception ex)
            {
                var log = new UX_SD_SyncLogsModel
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = "BindItems",
                    EntityID = string.Empty,
                    Value = $"Error BindItems. Message: {ex.Message}. InnerException: {ex.InnerException?.Message}. StackTrace: {ex.StackTrace}"
                };
                ShopHelper.AddSyncLog(log);
                return null;
            }

            return null;
        }

        public object GetItem(Item obj)
        {
            var item = obj;
            try
            {
                var shopifyID = (from sd_extra in SyncController.UXSDExtraData.ToList()
                                 where sd_extra.Key1 == "SHOP" &&
                                 sd_extra.Key2 == eCommerce.Settings.StoreID.ToString() &&
                                 sd_extra.Entity == "Item" &&
                                 sd_extra.EntityID == item.ItemID.ToString()
                                 select sd_extra).FirstOrDefault()?.Value;

                if (shopifyID == null)
                    return null;

                var query = new GraphQLRequest()
                {
                    Query = $"{{product(id: \"{shopifyID}\") {{ id }}}}"
                };

                var result = ((JObject)client.Execute(Endpoint, JsonConvert.SerializeObject(query), eCommerce.Settings.Store.SecurityProtocol, eCommerce.Settings.Store.LogRequests)).ToObject<Response>();

                if (result.data.product == null)
                    return null;

                if (result.data.product.id != shopifyID)
                    return null;

                return result.data.product;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
