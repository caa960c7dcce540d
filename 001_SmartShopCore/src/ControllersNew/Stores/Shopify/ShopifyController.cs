/*
 * Drives a Shopify Admin GraphQL endpoint during a store sync: it publishes a product to sales
 * channels, sets origin country and harmonized code on each variant's inventory item, activates
 * those inventory items at the mapped warehouse locations, and deletes a product's metafields. The
 * GraphQL client and Endpoint are built once in the constructor and shared by every call. Channels
 * is a cache that GetChannels fills and PublishToChannels reads, so GetChannels must run first or
 * no channel gets published. Every method catches its own exceptions and writes a sync log entry
 * keyed "SHOP" plus the current sync GUID instead of throwing.
 */
using System;
using System.Collections.Generic;

using System.Linq;
using System.Reflection;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using VelvaTo.Core.Models;

using SmartShop.Core.Clients;
using SmartShop.Core.HelpersNew;   
using SmartShop.Core.Models;
using SmartShop.Core.Models.Shopify.Models;

namespace SmartShop.Core.ControllersNew.Stores.Shopify
{
    
    public partial class ShopifyController : IStore<IDocumentFilter>
    {
        /// <summary>
        /// Path template appended to the store URL; the #ApiVersion# token is replaced in the
        /// constructor.
        /// </summary>
        private const string _staticEndpoint = "/admin/api/#ApiVersion#/graphql.json";
        private const int _numberSimultaneousOrders = 5;
        /// <summary>
        /// Shared GraphQL client; all requests from this controller go through it, with the store's
        /// security protocol and request-logging settings passed per call.
        /// </summary>
        private GraphQLClient client;
        /// <summary>
        /// Full GraphQL URL; it stays empty if building it in the constructor throws.
        /// </summary>
        private string Endpoint = "";
        /// <summary>
        /// Channel cache keyed by channel GID; the tuple holds the channel name (Item1) and the
        /// derived Publication GID (Item2) that publishing needs.
        /// </summary>
        private Dictionary<string, Tuple<string, string>> Channels = new Dictionary<string, Tuple<string, string>>();
        public bool CanContinueWithSync { get; set; } = true;
        /// <summary>
        /// Builds the client from the store's three access fields, then derives Endpoint; a failure
        /// while building the URL is logged rather than thrown, so the instance is still created.
        /// </summary>
        public ShopifyController()
        {
            client = new GraphQLClient(eCommerce.SmartApp.Logger, eCommerce.Settings.Store.AccessField1, eCommerce.Settings.Store.AccessField2, eCommerce.Settings.Store.AccessField3, false);

            try
            {
                Endpoint = eCommerce.Settings.Store.URL.TrimEnd('/') + _staticEndpoint.Replace("#ApiVersion#", "2025-04"); 
            }
            catch (Exception ex)
            {  
                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                {
                    Key1 = "SHOP", 
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = string.Empty, 
                    EntityID = string.Empty,
                    Value = "Erro ao inicializar o graphQL client " + Environment.NewLine + ex.Message
                });
            }
        }
         
        /// <summary>
        /// Queries the store's channels and adds any not yet cached to Channels. GraphQL errors are
        /// logged but the data that came back is still read, and an exception is logged and
        /// swallowed, leaving the cache as it was.
        /// </summary>
        private void GetChannels()
        {
            try
            {
                var channelRequest = new GraphQLRequest();
                // Asks for at most the first 50 channels; further channels are not read.
                channelRequest.Query = "{channels (first: 50){ edges{ node{ id name }}}}";
                
                var channelResponse = client.Execute(Endpoint, JsonConvert.SerializeObject(channelRequest), eCommerce.Settings.Store.SecurityProtocol, eCommerce.Settings.Store.LogRequests).ToObject<Response>(); 
                if (channelResponse.errors?.Count > 0)
                {
                    var log = new UX_SD_SyncLogsModel();
                    log.Key1 = "SHOP";
                    log.Key2 = SyncController.SyncGUID.ToString();
                    log.Entity = "GetChannels";
                    log.EntityID = "";
                    log.Value = "Error " + this.GetType().Name + "." + MethodInfo.GetCurrentMethod().Name + ". Messages: " + string.Join(Environment.NewLine + "- ", channelResponse.errors);
                    ShopHelper.AddSyncLog(log);
                }
                channelResponse?.data?.channels?.edges?.ForEach(fe =>
                {
                    var shopifyChannelKey = fe?.node?.id;
                    var shopifyChannelName = fe?.node?.name;
                    // Keys already cached are skipped, so repeated calls add only new channels and
                    // never replace entries.
                    if (!Channels.ContainsKey(shopifyChannelKey))
                    {
                        Channels.Add(shopifyChannelKey, Tuple.Create(shopifyChannelName, "gid://shopify/Publication/" + shopifyChannelKey.Substring(shopifyChannelKey.LastIndexOf('/') + 1)));
                    }
                });
            }
            catch (Exception ex)
            {
                var ExceptionMessage = ex.InnerException != null ? ex.InnerException.Message : string.Empty;

                var log = new UX_SD_SyncLogsModel();
                log.Key1 = "SHOP";
                log.Key2 = SyncController.SyncGUID.ToString();
                log.Entity = "GetChannels";
                log.EntityID = string.Empty;
                log.Value = "Error " + this.GetType().Name + "." + MethodInfo.GetCurrentMethod().Name + ". Message: " + ex.Message + ". InnerException: " + ExceptionMessage + ". StackTrace: " + ex.StackTrace;
                ShopHelper.AddSyncLog(log);
            }
        }

        /// <summary>
        /// Publishes the product idShop to cached channels by sending one publishablePublish
        /// mutation per channel. It does nothing unless the PublishToChannels export setting is on,
        /// and a failure on one channel is logged without stopping the others.
        /// </summary>
        private void PublishToChannels(string idShop, string itemID)
        {
            try
            {
                if (eCommerce.Settings.Export.Item.PublishToChannels)
                { 
                    // Works on a list copy so the filter below narrows only this call, not the
                    // shared cache.
                    List<KeyValuePair<string, Tuple<string, string>>> ChannelsToBeUsed = Channels.ToList();

                    var channelRequest = new GraphQLRequest();  
                    channelRequest.Query = "mutation publishablePublish($id: ID!, $input: [PublicationInput!]!) { publishablePublish(id: $id, input: $input) { publishable { publicationCount } shop { publicationCount } userErrors { field message }}}";

                    var publicationId = string.Empty;
                    // An ExtraData entry with StoreType "ChannelMapping" can restrict publishing;
                    // its placeholder values are resolved with {itemID} replaced by this item's
                    // ID, and the first value is used.
                    if (eCommerce.Settings.ExtraData.Any(x => x.StoreType.Equals("ChannelMapping", StringComparison.InvariantCultureIgnoreCase)))
                    {
                        publicationId = SageController.GetExtraDataPlaceHolderValues(
                            eCommerce.Settings.ExtraData.FirstOrDefault(x => x.StoreType.Equals("ChannelMapping", StringComparison.InvariantCultureIgnoreCase)), "{itemID}", itemID).FirstOrDefault(); 
                    }
                     
                    if (!string.IsNullOrEmpty(publicationId))
                    {
                        // Case-sensitive substring match on the channel name: a value "Online"
                        // keeps "Online Store"; if nothing matches, no channel is published.
                        ChannelsToBeUsed = ChannelsToBeUsed.Where(w => w.Value.Item1.Contains(publicationId)).ToList();
                    }
                    
                    ChannelsToBeUsed.ForEach(fe =>
                    {
                        try
                        {
                            // One request object is reused; each iteration overwrites the ID and
                            // publicationId before serialising, so each call carries only the
                            // current channel.
                            channelRequest.Variables.ID = idShop;
                            channelRequest.Variables.Input.publicationId = fe.Value.Item2;
                            var channelResponse = client.Execute(Endpoint, JsonConvert.SerializeObject(channelRequest), eCommerce.Settings.Store.SecurityProtocol, eCommerce.Settings.Store.LogRequests).ToObject<Response>();
                            if (channelResponse.errors?.Count > 0)
                            {
                                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                                {
                                    Key1 = "SHOP", 
                                    Key2 = SyncController.SyncGUID.ToString(),
                                    Entity = "PublishToChannel",
                                    EntityID = itemID,
                                    Value = "Error PublishToChannel. Messages: " + string.Join(Environment.NewLine + "- ", channelResponse.errors.Select(s => s.message).ToArray())
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            var ExceptionMessage = ex.InnerException != null ? ex.InnerException.Message : string.Empty;
                             
                            ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                            {
                                Key1 = "SHOP", 
                                Key2 = SyncController.SyncGUID.ToString(),
                                Entity = "PublishToChannel",
                                EntityID = itemID,
                                Value = "Error PublishToChannel. Message: " + ex.Message + ". InnerException: " + ExceptionMessage + ". StackTrace: " + ex.StackTrace
                            });
                        }
                });
                }                  
            }
            catch (Exception ex)
            {
                var ExceptionMessage = ex.InnerException != null ? ex.InnerException.Message : string.Empty;
                 
                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                {
                    Key1 = "SHOP", 
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = "PublishToChannel",
                    EntityID = itemID,
                    Value = "Error PublishToChannel. Message: " + ex.Message + ". InnerException: " + ExceptionMessage + ". StackTrace: " + ex.StackTrace
                });
            }
        }

        /// <summary>
        /// Reads the product's variants, up to 100, to collect their inventory item IDs, then sends
        /// one inventoryItemUpdate per item setting countryCodeOfOrigin and harmonizedSystemCode.
        /// The read failing is logged once; a failing update is logged and the loop continues.
        /// </summary>
        private void PublishToInventoryItem(string itemStoreID, string itemID, string originCountryID, string intraStatCN)
        {
            try
            {
                // Upper-cases the country code; null or empty becomes empty so the default country
                // applies later.
                var isoOriginCountryID = string.IsNullOrEmpty(originCountryID) ? string.Empty : originCountryID.ToUpper();

                var itemInventoryIDs = new List<string>(); 
                var inventoryUpdateRequest = new GraphQLRequest();
                inventoryUpdateRequest.Query = "query($id:ID!){product(id:$id){variants(first:100){edges{node{inventoryItem{id}}}}}}";
                inventoryUpdateRequest.Variables.ID = itemStoreID;
                var itemResponse = client.Execute(Endpoint, JsonConvert.SerializeObject(inventoryUpdateRequest), eCommerce.Settings.Store.SecurityProtocol, eCommerce.Settings.Store.LogRequests).ToObject<Response>();
                // No null checks here: a response without product data throws into the outer
                // catch, and no inventory item is updated.
                itemResponse.data.product.variants.edges.ForEach(variant =>
                {
                    itemInventoryIDs.Add(variant.node.inventoryItem.id);
                });
                itemInventoryIDs.ForEach(fe =>
                {
                    try
                    {
                        // A fresh request per item so no variables from the product query carry
                        // over.
                        inventoryUpdateRequest = new GraphQLRequest();
                        inventoryUpdateRequest.Query = "mutation inventoryItemUpdate($id:ID!,$input:InventoryItemInput!){inventoryItemUpdate(id:$id,input:$input){inventoryItem{countryCodeOfOrigin harmonizedSystemCode}userErrors{message}}}";
                        inventoryUpdateRequest.Variables.ID = fe;
                        // Falls back to the default country ID, upper-cased, when the item has no
                        // origin country.
                        inventoryUpdateRequest.Variables.Input.countryCodeOfOrigin = string.IsNullOrEmpty(isoOriginCountryID) ? VelvaTo.Core.Defaults.CountryID.ToUpper() : isoOriginCountryID;
                        inventoryUpdateRequest.Variables.Input.harmonizedSystemCode = intraStatCN;
                        var inventoryResponse = client.Execute(Endpoint, JsonConvert.SerializeObject(inventoryUpdateRequest), eCommerce.Settings.Store.SecurityProtocol, eCommerce.Settings.Store.LogRequests).ToObject<Response>();
                        if (inventoryResponse.errors?.Count > 0)
                        {
                            ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                            {
                                Key1 = "SHOP", 
                                Key2 = SyncController.SyncGUID.ToString(),
                                Entity = "PublishToInventoryItem",
                                EntityID = itemID,
                                Value = "Error PublishToInventoryItem. Messages: " + string.Join(Environment.NewLine + "- ", inventoryResponse.errors.Select(s => s.message).ToArray())
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        var ExceptionMessage = ex.InnerException != null ? ex.InnerException.Message : string.Empty;

                        ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                        {
                            Key1 = "SHOP", 
                            Key2 = SyncController.SyncGUID.ToString(),
                            Entity = "PublishToInventoryItem",
                            EntityID = itemID,
                            Value = "Error PublishToInventoryItem. Message: " + ex.Message + ". InnerException: " + ExceptionMessage + ". StackTrace: " + ex.StackTrace
                        });
                    }
                });
            }
            catch (Exception ex)
            {
                var ExceptionMessage = ex.InnerException != null ? ex.InnerException.Message : string.Empty;

                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                {
                    Key1 = "SHOP", 
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = "PublishToInventoryItem",
                    EntityID = itemID,
                    Value = "Error PublishToInventoryItem. Message: " + ex.Message + ". InnerException: " + ExceptionMessage + ". StackTrace: " + ex.StackTrace
                });
            }
        }

        /// <summary>
        /// Activates every variant's inventory item at every location in the WarehouseRelation
        /// export setting. It builds one aliased inventoryActivate block per item-location pair and
        /// sends each block as its own mutation; errors are logged, not thrown.
        /// </summary>
        private void ActivateInventoryLevel(string itemStoreID, string itemID)
        {
            try
            {
                var itemInventoryIDs = new List<string>();

                var activateInventoryLevelRequest = new GraphQLRequest();
                activateInventoryLevelRequest.Query = "query($id:ID!){product(id:$id){variants(first:100){edges{node{inventoryItem{id}}}}}}";
                activateInventoryLevelRequest.Variables.ID = itemStoreID;
                var itemResponse = client.Execute(Endpoint, JsonConvert.SerializeObject(activateInventoryLevelRequest), eCommerce.Settings.Store.SecurityProtocol, eCommerce.Settings.Store.LogRequests).ToObject<Response>();
                // Null-conditional chain: an empty or failed product response leaves the ID list
                // empty, so no mutations are sent.
                itemResponse?.data?.product?.variants?.edges?.ForEach(variant =>
                {
                    itemInventoryIDs.Add(variant.node.inventoryItem.id);
                });

                var activateInventoryLevelRequestQueryList = new List<string>();

                // Cross product of items and warehouses: 2 inventory items and 3 relations give 6
                // blocks.
                itemInventoryIDs.ForEach(fe =>
                {
                    eCommerce.Settings.Export.Item.WarehouseRelation.ForEach(feWarehouse =>
                    {
                        // The alias number is the list's count plus one, read before Add, so
                        // aliases run activateInventoryItem1, activateInventoryItem2 and so on in
                        // build order.
                        activateInventoryLevelRequestQueryList.Add(@"
        activateInventoryItem#ID#: inventoryActivate(
            inventoryItemId: ""#inventoryItemId#"", 
            locationId: ""#locationId#""
        )
        {
            inventoryLevel {
                id
                location {
                    id
                    name
                }
            }
            userErrors {
                field
                message
            }
        }"
                        .Replace("#ID#", (activateInventoryLevelRequestQueryList.Count + 1).ToString())
                        .Replace("#inventoryItemId#", fe)
                        .Replace("#locationId#", feWarehouse.location));
                    });
                });
                // One try covers the whole send loop, so an exception on one block stops every
                // block after it; top-level GraphQL errors are logged while the loop goes on.
                try
                {
                    activateInventoryLevelRequestQueryList.ForEach(fe =>
                    {
                        activateInventoryLevelRequest = new GraphQLRequest();
                        // Wraps each block in its own mutation, so there is one HTTP call per
                        // item-location pair.
                        activateInventoryLevelRequest.Query = "mutation {" + fe + "}";
                        
                        var activateInventoryLevelResponse = client.Execute(Endpoint, JsonConvert.SerializeObject(activateInventoryLevelRequest), eCommerce.Settings.Store.SecurityProtocol, eCommerce.Settings.Store.LogRequests).ToObject<Response>();
                        if (activateInventoryLevelResponse.errors?.Count > 0)
                        {
                            ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                            {
                                Key1 = "SHOP", 
                                Key2 = SyncController.SyncGUID.ToString(),
                                Entity = "ActivateInventoryLevel",
                                EntityID = itemID,
                                Value = "Error ActivateInventoryLevel. Messages: " + string.Join(Environment.NewLine + "- ", activateInventoryLevelResponse.errors.Select(s => s.message).ToArray())
                            });
                        }
                    });
                }
                catch (Exception ex)
                {
                    var ExceptionMessage = ex.InnerException != null ? ex.InnerException.Message : string.Empty;

                    ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                    {
                        Key1 = "SHOP", 
                        Key2 = SyncController.SyncGUID.ToString(),
                        Entity = "ActivateInventoryLevel",
                        EntityID = itemID,
                        Value = "Error PublishToInventoryItem. Message: " + ex.Message + ". InnerException: " + ExceptionMessage + ". StackTrace: " + ex.StackTrace
                    });
                }
            }
            catch (Exception ex)
            {
                var ExceptionMessage = ex.InnerException != null ? ex.InnerException.Message : string.Empty;

                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                {
                    Key1 = "SHOP", 
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = "ActivateInventoryLevel",
                    EntityID = itemID,
                    Value = "Error PublishToInventoryItem. Message: " + ex.Message + ". InnerException: " + ExceptionMessage + ". StackTrace: " + ex.StackTrace
                });
            }
        }
        
        /// <summary>
        /// Reads up to 100 metafields of the product idShop and deletes them all with a single
        /// metafieldsDelete mutation that names each one by key, namespace and owner. A read error
        /// or empty product, any userErrors from the delete, and any exception are logged.
        /// </summary>
        private void DeleteProductMetafields(string idShop, string itemID)
        {
            var shopHelper = new ShopHelper();
            // Shared log template for the read and delete failure paths below; EntityID is not set
            // on it, unlike the exception log.
            var log = new UX_SD_SyncLogsModel
            {
                Key1 = "SHOP", 
                Key2 = SyncController.SyncGUID.ToString(),
                Entity = "Item"
            };

            try
            {
                // get product metafields
                var request = new GraphQLRequest
                {
                    Query = @"
            query ProductMetafields($productId: ID!) {
                product(id: $productId) {
                    metafields(first: 100) {
                        edges {
                            node {
                                id
                                key
                                namespace
                            }
                        }
                    }
                }
            }
        "
                };
                // The product GID becomes the $productId variable of the query above.
                request.Variables.productId = idShop;

                var response = client.Execute(Endpoint, JsonConvert.SerializeObject(request), eCommerce.Settings.Store.SecurityProtocol, eCommerce.Settings.Store.LogRequests).ToObject<Response>();

                // if product has metafields, delete them
                if (response.errors == null && response.data != null && response.data.product != null && response.data.product.metafields != null)
                {
                    var requestDelete = new GraphQLRequest<MetafieldsDeleteVars>
                    {
                        Query = @"
            mutation MetafieldsDelete($metafields: [MetafieldIdentifierInput!]!) {
              metafieldsDelete(metafields: $metafields) {
                deletedMetafields {
                  key
                  namespace
                  ownerId
                }
                userErrors {
                  field
                  message
                }
              }
            }
        "
                    };

                    // Each returned metafield becomes one delete identifier owned by idShop, so
                    // everything deleted belongs to this product.
                    response?.data?.product?.metafields?.edges?.ForEach(fe =>
                    {
                        requestDelete.Variables.Metafields.Add(new Metafield
                        {
                            Key = fe.node?.Key,
                            OwnerId = idShop,
                            Namespace = fe.node?.Namespace
                        });
                    });
                    // Skips the delete call when the product has no metafields, since the mutation
                    // would have an empty list.
                    if (requestDelete.Variables.Metafields.Count > 0)
                    {
                        var responseDelete = client.Execute(Endpoint, JsonConvert.SerializeObject(requestDelete), eCommerce.Settings.Store.SecurityProtocol, eCommerce.Settings.Store.LogRequests).ToObject<MetafieldsDeleteResponse>();
                        // check for errors
                        if (responseDelete?.Data?.MetafieldDelete?.userErrors?.Count > 0)
                        {
                            log.Value = responseDelete?.Data?.MetafieldDelete?.userErrors != null ? "DeleteProductMetafields GetProductMetafields result error. Errors: " + string.Join(",", responseDelete.Data.MetafieldDelete.userErrors.Select(s => s.message).ToArray()) : "DeleteProductMetafields getVariantByID result empty";
                            ShopHelper.AddSyncLog(log);
                        }
                    }
                }
                else
                {
                    // The log names the GraphQL errors when there are any; otherwise it records
                    // that the product result was empty.
                    log.Value = response.errors != null ? "DeleteProductMetafields GetProductMetafields result error. Errors: " + string.Join(",", response.errors.Select(s => s.message).ToArray()) : "DeleteProductMetafields getVariantByID result empty";
                    ShopHelper.AddSyncLog(log);
                }
            }
            catch (Exception ex)
            {
                // Only the inner exception's message is kept, not its stack; an absent inner
                // exception leaves that part empty.
                var ExceptionMessage = ex.InnerException != null ? ex.InnerException.Message : string.Empty;

                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                {
                    Key1 = "SHOP", 
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = "DeleteProductMetafields",
                    EntityID = itemID,
                    Value = "Error DeleteProductMetafields. Message: " + ex.Message + ". InnerException: " + ExceptionMessage + ". StackTrace: " + ex.StackTrace
                });
            }
        }
    }
}
