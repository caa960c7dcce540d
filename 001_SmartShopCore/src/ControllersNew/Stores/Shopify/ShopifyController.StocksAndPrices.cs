/*
 * Keeps shop variant stock and prices in line with the back office and answers single-variant
 * queries, all through GraphQL calls sent with client.Execute to Endpoint. UX_SD_ExtraData is the
 * shared state: its Variation rows map keys of the form ItemID-ColorID-SizeID to shop variant ids.
 * The DtAltStock and DtAltItemSellingPrices time marks on those rows decide what the next run
 * sends. UpdateStocksV2 reads stock through GetVariationStock, sets quantities per shop location,
 * and then stamps the variations it handled. UpdatePricesV2 groups the variation links by item and
 * calls UpdateItemPrice for each one, and VariationItemID turns a variation key back into its item
 * id for both paths.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MySql.Data.MySqlClient;
using XDPeople.Data;
using VelvaTo.Core.Models;
using VelvaTo.XD.Utilities;
using SmartShop.Core.HelpersNew;
using SmartShop.Core.Models;
using SmartShop.Core.Models.Shopify.Models;

namespace SmartShop.Core.ControllersNew.Stores.Shopify
{
    public partial class ShopifyController : IStore<IDocumentFilter>
    {
        #region *** Public Methods ***                

        #region ** ExistVariation **

        /// <summary>
        /// Asks the shop whether a variant id exists. Only a null id gives false without a call.
        /// GraphQL errors, a missing data block or an exception all give true, so a check that
        /// fails counts as existing. Otherwise the result is whether the returned variant id equals
        /// the one asked for, so an id unknown to the shop (null productVariant) gives false.
        /// </summary>
        public bool ExistVariation(string idStore)
        {
            try
            {
                string id = string.Empty;
                id = idStore;

                if (id == null)
                {
                    return false;
                }

                var request = new GraphQLRequest();
                request.Query = "query getVariantByID($id: ID!) { productVariant(id: $id) { id }}";

                request.Variables.ID = idStore;

                // The response is cast to JObject; a response that is not an object throws and
                // ends in the catch, which returns true.
                var obj = (JObject)client.Execute(Endpoint, Newtonsoft.Json.JsonConvert.SerializeObject(request), eCommerce.Settings.Store.SecurityProtocol, eCommerce.Settings.Store.LogRequests);
                var response = obj.ToObject<Response>();

                //REGISTA O WARNING QUANDO A RESPOSTA TEM ERROS NO GRAPH API
                if (response.errors?.Count > 0)
                {
                    ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                    {
                        Key1 = "SHOP",
                        Key2 = SyncController.SyncGUID.ToString(),
                        Entity = "Variation",
                        EntityID = idStore ?? "",
                        Value = $"Erros retornados pelo shopify ao verificar se a variation existe: " + Environment.NewLine +
                        string.Join(Environment.NewLine + "- ", response.errors)
                    });
                }

                if (response.errors?.Count > 0 || response.data == null)
                {
                    return true;
                }

                return response.data.productVariant?.id == id;
            }
            catch (Exception ex)
            {
                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = "Variation",
                    EntityID = idStore ?? "",
                    Value = $"Erro ExistVariation. Message: {ex.Message}"
                });
                return true;
            }
        }

        #endregion

        #region ** TagDocument **

        /// <summary>
        /// Adds one tag to a shop object by its GraphQL id with the tagsAdd mutation.
        /// disableTagging returns before any request is built. The response is discarded, and the
        /// method returns nothing either way.
        /// </summary>
        public void TagDocument(string id, string tag, object externalObject = null, bool disableTagging = false)
        {
            List<string> tags = new List<string> { tag };

            if (disableTagging)
            {
                return;
            }

            if (tags == null || tags.Count == 0)
            {
                return;
            }

            tags = tags.Where(w => !string.IsNullOrEmpty(w)).ToList();

            // The id is the order's GraphQL id (gid://shopify/Order/<n>), sent as it is.
            var strID = id;

            var request = new GraphQLRequest
            {
                Query = @"
                mutation tagsAdd($id: ID!, $tags: [String!]!) {
                    tagsAdd(id: $id, tags: $tags) {
                        node { id }
                        userErrors { field message }
                    }
                }",
                Variables = { ID = strID, Tags = tags }
            };

            // NullValueHandling.Ignore leaves null variables out of the JSON instead of sending
            // them as null.
            var requestJSON = JsonConvert.SerializeObject(request, Formatting.None,
            new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });

            client.Execute(Endpoint, requestJSON, eCommerce.Settings.Store.SecurityProtocol, eCommerce.Settings.Store.LogRequests);
        }

        #endregion

        #region ** UpdateItemPrice **

        /// <summary>
        /// Sets the price and compare-at price of one shop variant; entityId is the variation key
        /// and idShop is the variant's GraphQL id. The parent product id is always read from the
        /// shop first, so the idShopParent argument is replaced. Returns true when the price is
        /// saved, or when the variant was missing and the item was re-posted. Returns false when
        /// the item is not found, on user errors, when no data comes back, or on an exception.
        /// </summary>
        public bool UpdateItemPrice(string entityId, string idShop, double price, double compareAtPrice, string idShopParent = "")
        {
            bool LogicValidationResult = false;

            var uX_SD_SyncLogs = new UX_SD_SyncLogsModel { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = "Variation" };

            try
            {
                uX_SD_SyncLogs.EntityID = entityId;
                // The item is the variation key without its colour and size: "A1-3-2" gives "A1".
                var itemID = VariationItemID(entityId);

                var getParentIDRequest = new GraphQLRequest();
                getParentIDRequest.Query = ShopifyCommands.GetProductFromVariant;
                getParentIDRequest.Variables.ID = idShop;

                // The variant is looked up to get its product id, which the bulk update below is
                // sent with.
                var objProductVariant = (JObject)client.Execute(Endpoint, Newtonsoft.Json.JsonConvert.SerializeObject(getParentIDRequest), eCommerce.Settings.Store.SecurityProtocol, eCommerce.Settings.Store.LogRequests);

                var responseProductVariant = objProductVariant.ToObject<ResponseProductVariant>();

                // A null data block, variant or product all leave idShopParent empty, and the next
                // branch treats that as the variant being gone.
                idShopParent = responseProductVariant.data?.productVariant?.product?.id;


                //UPDATE VALUES
                //--------------------------------------------------------

                if (string.IsNullOrEmpty(idShopParent))
                {
                    uX_SD_SyncLogs.Value = $"[UpdateItemPrice] Failed: idShopParent is null or empty for idShop={idShop}, itemID={itemID}";
                    ShopHelper.AddSyncLog(uX_SD_SyncLogs);

                    uX_SD_SyncLogs.Value = $"[UpdateItemPrice] Deleting the variation link for idShop={idShop}";
                    ShopHelper.AddSyncLog(uX_SD_SyncLogs);

                    // The variant is gone from the shop, so its link is dropped and the item post
                    // below creates it again.
                    ShopHelper.UpdateUXSDExtraDataRecord(new UX_SD_ExtraDataModel { Entity = "Variation", EntityID = entityId, Value = idShop }, true);

                    uX_SD_SyncLogs.Value = $"[UpdateItemPrice] Fetching item from SageController (itemID={itemID})";
                    ShopHelper.AddSyncLog(uX_SD_SyncLogs);

                    var item = SageController.GetItemById(itemID);

                    if (item == null)
                    {
                        uX_SD_SyncLogs.Value = $"[UpdateItemPrice] Item not found in SageController for itemID={itemID}";
                        ShopHelper.AddSyncLog(uX_SD_SyncLogs);

                        return false;
                    }

                    uX_SD_SyncLogs.Value = $"[UpdateItemPrice] Posting item to eCommerce store (itemID={itemID}, idShop={idShop})";
                    ShopHelper.AddSyncLog(uX_SD_SyncLogs);

                    // PostItem's result is only logged; once the post has run, the method returns
                    // true whatever it reported.
                    bool PostItemResponse = eCommerce.Store.PostItem(item, false, true);

                    uX_SD_SyncLogs.Value = $"[UpdateItemPrice] PostItem completed (itemID={itemID}, result={PostItemResponse})";
                    ShopHelper.AddSyncLog(uX_SD_SyncLogs);

                    return true;
                }

                var updatePriceRequest = new GraphQLRequest<ProductVariantsBulkUpdateVars>();
                updatePriceRequest.Query = ShopifyCommands.ProductVariantsBulkUpdate;

                // A compare-at price of 0 or less is sent as null, so the 0 passed by
                // UpdatePricesV2 sends no compare-at price, while 19.9 would be sent as 19.9.
                updatePriceRequest.Variables = new ProductVariantsBulkUpdateVars()
                {
                    ProductId = idShopParent,
                    Variants = new List<Variant> {
            new Variant
                {
                    Id = idShop,
                    Price = price,
                    CompareAtPrice = compareAtPrice > 0 ? (double?) compareAtPrice : null,
                }
            }
                };

                var objPrice = (JObject)client.Execute(Endpoint, Newtonsoft.Json.JsonConvert.SerializeObject(updatePriceRequest), eCommerce.Settings.Store.SecurityProtocol, eCommerce.Settings.Store.LogRequests);

                var resultPrice = objPrice.ToObject<ProductVariantsBulkUpdateResult>();

                // Success needs a data block and an absent or empty userErrors list; the variation
                // link then gets DtAltItemSellingPrices set to now. A data block whose
                // ProductVariantsBulkUpdate is null throws here and ends in the catch, which
                // returns false.
                if (resultPrice.Data != null)
                {
                    if (resultPrice.Data.ProductVariantsBulkUpdate.UserErrors == null || resultPrice.Data.ProductVariantsBulkUpdate.UserErrors.Count == 0)
                    {
                        //MARK VARIATION AS UPDATED

                        ShopHelper.UpdateUXSDExtraDataRecord(new UX_SD_ExtraDataModel
                        {
                            Entity = "Variation",
                            EntityID = entityId,
                            Key1 = "SHOP",
                            Key2 = eCommerce.Settings.StoreID.ToString(),
                            Value = idShop,
                            DtAltItemSellingPrices = DateTime.Now
                        });

                        uX_SD_SyncLogs.Value = $"UpdateItemPrice ok. " +
                            $"price: {resultPrice?.Data?.ProductVariantsBulkUpdate?.ProductVariants?.FirstOrDefault()?.price}. " +
                            $"compareAtPrice: {resultPrice?.Data?.ProductVariantsBulkUpdate?.ProductVariants?.FirstOrDefault()?.compareAtPrice}";
                        ShopHelper.AddSyncLog(uX_SD_SyncLogs);

                        LogicValidationResult = true;
                        return LogicValidationResult;
                    }
                }


                // If user errors are listed, they are joined into one log line; a response with no
                // data logs a plain error. Both paths fall through to return false.
                if (resultPrice.Data != null && resultPrice.Data.ProductVariantsBulkUpdate.UserErrors != null)
                {
                    uX_SD_SyncLogs.Value = "UpdateItemPrice not ok result error. Errors: " + string.Join(",", resultPrice.Data.ProductVariantsBulkUpdate.UserErrors.Select(s => s.message).ToArray());
                    ShopHelper.AddSyncLog(uX_SD_SyncLogs);
                }
                else
                {
                    uX_SD_SyncLogs.Value = $"UpdateItemPrice not ok error";
                    ShopHelper.AddSyncLog(uX_SD_SyncLogs);
                }
            }
            catch (Exception ex)
            {
                var innerExMessage = ex.InnerException != null ? ex.InnerException.Message : string.Empty;
                uX_SD_SyncLogs.Value = $"UpdateItemPrice not ok error. Message: {ex.Message}. InnerException: {innerExMessage}";
                ShopHelper.AddSyncLog(uX_SD_SyncLogs);
            }

            return LogicValidationResult;
        }


        #endregion

        #region ** PostItemStock **

        public bool PostItemStock(Item item, object shopItem, bool post)
        {
            return false;
        }

        #endregion

        #region ** PostItemPrice **

        public bool PostItemPrice(Item item, object shopItem)
        {
            return false;
        }

        #endregion

        #region ** PostDocuments **

        /// <summary>
        /// Nothing is posted: orders come in through GetDocumentsV2.
        /// </summary>
        public bool PostDocuments()
        {
            return false;
        }

        #endregion

        #region ** UpdateStocksV2 **

        /// <summary>
        /// Sets the shop quantity of the linked variations at the location of each warehouse
        /// relation: the stock of the relation's warehouses for the variation (GetVariationStock),
        /// less its reserves. A variation is sent when its item's stock moved, or the item changed,
        /// after its DtAltStock, when it holds reserves or is flagged in UpdateStockExtraData, or
        /// always with forceUpdateStock; ids narrows the run to those shop variant ids and itemIDs
        /// to those items. Always returns true, even after a logged error.
        /// </summary>
        public bool UpdateStocksV2(bool forceUpdateStock = false, List<string> ids = null, List<string> itemIDs = null)
        {
            // uX_SD_SyncLogs carries the run-level and per-row exception messages;
            // uX_SD_SyncLogs_Variation gets the current variation key before each per-row message.
            var uX_SD_SyncLogs = new UX_SD_SyncLogsModel { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = "Item", EntityID = string.Empty };
            var uX_SD_SyncLogs_Variation = new UX_SD_SyncLogsModel { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = "Variation" };

            try
            {
                // Variations to stamp with DtAltStock are gathered during the run and written
                // once, after all relations are done. Each EntityID is added only once, so when
                // several relations handle the same variation, the first one to add it decides the
                // stamp.
                var listOfUX_SD_ExtraDataToUpdate = new List<UX_SD_ExtraDataModel>();
                // Items whose stock was sent as zero while MandatoryPositiveStock is on; they are
                // checked after all relations are done.
                var itemsToVerifyAfterStockChange = new List<ItemsToVerifyAfterStockChange>();
                // Each item is read once per run, whatever the number of its variations.
                var items = new Dictionary<string, Item>();

                // Each warehouse relation ties a set of back-office warehouses to one shop
                // location, so the same variation can be selected and sent once per relation.
                eCommerce.Settings.Export.Item.WarehouseRelation.ForEach(feWarehouse =>
                {
                    // A relation without warehouses would send every variation at zero, so it is
                    // skipped.
                    if (feWarehouse.WarehouseIDs == null || feWarehouse.WarehouseIDs.Count == 0)
                    {
                        uX_SD_SyncLogs.Value = "UpdateStocks error WarehouseRelation empty. Check settings. Cannot update stock.";
                        ShopHelper.AddSyncLog(uX_SD_SyncLogs);
                        return;
                    }

                    // The item of a variation is its EntityID without the last two parts:
                    // "A-1-3-2" gives item "A-1", colour 3 and size 2.
                    var sqlStatement = @"
                        SELECT mew.EntityID, mew.idShop, mew.Reserves, mew.ItemID
                        FROM (
                            SELECT ex.EntityID, ex.Value idShop, ex.Reserves, ex.DtAltStock, ex.UpdateStockExtraData,
                                LEFT(ex.EntityID, CHAR_LENGTH(ex.EntityID) - CHAR_LENGTH(SUBSTRING_INDEX(ex.EntityID, '-', -2)) - 1) ItemID
                            FROM UX_SD_ExtraData ex
                            WHERE ex.Entity = 'Variation' AND ex.Key1 = 'SHOP' AND ex.Key2 = @Key2
                        ) mew
                        WHERE @Force = 1 OR mew.Reserves <> 0 OR mew.UpdateStockExtraData = 1
                            OR EXISTS (SELECT 1 FROM ItemStock s WHERE s.ItemKeyId = mew.ItemID AND FIND_IN_SET(s.WarehouseId, @WarehouseIDs) > 0
                                AND (s.LastEntrance > mew.DtAltStock OR s.LastExit > mew.DtAltStock))
                            OR EXISTS (SELECT 1 FROM items i WHERE i.KeyId = mew.ItemID AND i.SyncStamp > mew.DtAltStock)";

                    // With @Force = 1, every variation link of the store is selected.
                    // @WarehouseIDs is passed as a comma list for FIND_IN_SET, so warehouses 1 and
                    // 3 give "1,3". Otherwise a variation is picked when its item had an entrance
                    // or exit in those warehouses, or a SyncStamp, later than its DtAltStock.
                    var dataTable = Db.CurrentDatabase.GetDataTable(sqlStatement, new IDbDataParameter[]
                    {
                        new MySqlParameter("@Key2", eCommerce.Settings.StoreID.ToString()),
                        new MySqlParameter("@Force", forceUpdateStock ? 1 : 0),
                        new MySqlParameter("@WarehouseIDs", string.Join(",", feWarehouse.WarehouseIDs))
                    });

                    foreach (var dr in dataTable.Rows.Cast<DataRow>())
                    {
                        try
                        {
                            string IDShop = dr["idShop"].ToString();
                            string entityIDVariation = dr["EntityID"].ToString();
                            string ItemID = dr["ItemID"].ToString();
                            int reserves = Convert.ToInt32(dr["Reserves"]);
                            var warehouseIDLocation = feWarehouse.location;

                            // ids filters by shop variant id and itemIDs filters by item; a null
                            // or empty list does not filter. When both lists are given, a row must
                            // pass both.
                            if ((ids?.Count > 0 && !ids.Contains(IDShop)) || (itemIDs?.Count > 0 && !itemIDs.Contains(ItemID)))
                            {
                                continue;
                            }

                            // The item cache is shared across relations and also keeps null
                            // results, so an item that is missing is looked up only once.
                            if (!items.TryGetValue(ItemID, out Item item))
                            {
                                items[ItemID] = item = SageController.GetItemById(ItemID);
                            }

                            uX_SD_SyncLogs_Variation.EntityID = entityIDVariation;
                            if (item == null)
                            {
                                uX_SD_SyncLogs_Variation.Value = $"UpdateStocks error Item not found {ItemID}.";
                                ShopHelper.AddSyncLog(uX_SD_SyncLogs_Variation);
                                continue;
                            }

                            // What follows the item id and its dash is the colour and size:
                            // "A-1-3-2" with item "A-1" gives "3" and "2". A non-numeric part
                            // throws, and the row's catch logs it.
                            var colorSize = entityIDVariation.Substring(ItemID.Length + 1).Split('-');
                            var qtyInStock = GetVariationStock(item, Convert.ToInt32(colorSize[0]), Convert.ToInt32(colorSize[1]), feWarehouse.WarehouseIDs);
                            // Negative back-office stock is floored at zero before reserves are
                            // taken off.
                            int qtyLessZero = qtyInStock < 0 ? 0 : (int)qtyInStock;

                            // Reads the variant's inventory item and levels, to find the level for
                            // this relation's location.
                            GraphQLRequest graphQLRequestGetVaritanByID = new GraphQLRequest();
                            graphQLRequestGetVaritanByID.Query = ShopifyCommands.GetItemInventory;

                            graphQLRequestGetVaritanByID.Variables.ID = IDShop;

                            uX_SD_SyncLogs_Variation.Value = "UpdateStockVariation query shop " + IDShop;
                            ShopHelper.AddSyncLog(uX_SD_SyncLogs_Variation);
                            var responseProductVariant = ((JObject)client.Execute(Endpoint, JsonConvert.SerializeObject(graphQLRequestGetVaritanByID), eCommerce.Settings.Store.SecurityProtocol, eCommerce.Settings.Store.LogRequests)).ToObject<ResponseProductVariant>();
                            // The quantity is set only when the query returned no errors and a
                            // variant with inventory levels. Errors are logged; a result with
                            // neither errors nor data still stamps the variation in the last
                            // branch.
                            if (responseProductVariant.errors == null && responseProductVariant.data != null && responseProductVariant.data.productVariant != null &&
                            responseProductVariant.data.productVariant.inventoryItem != null && responseProductVariant.data.productVariant.inventoryItem.inventoryLevels != null)
                            {
                                uX_SD_SyncLogs_Variation.Value = $"UpdateStockVariation updating stock start. " +
                                                                 $"QtyInStock: { qtyInStock }. " +
                                                                 $"UsePhysicalStock: { eCommerce.Settings.Export.Item.UsePhysicalStock }. " +
                                                                 $"QtyToUse: { qtyLessZero }. " +
                                                                 $"WarehouseIDLocation: { warehouseIDLocation }";
                                ShopHelper.AddSyncLog(uX_SD_SyncLogs_Variation);

                                // Matches the level whose location id equals the shop location
                                // of the relation. Only the first six inventory levels are
                                // requested above, so a location beyond the sixth is never found
                                // here and the row ends in the "locationToUpdate empty" log.
                                var locationToUpdate = responseProductVariant.data.productVariant.inventoryItem.inventoryLevels.edges.Where(w => w.node.location.id == warehouseIDLocation).FirstOrDefault();

                                if (locationToUpdate != null)
                                {
                                    var locationToUpdateId = locationToUpdate.node.id;
                                    if (!string.IsNullOrEmpty(locationToUpdateId))
                                    {
                                        // With MandatoryPositiveStock on, a zero stock queues the
                                        // item for the check after the loop. This happens before
                                        // the set is sent and whatever its outcome, and each item
                                        // is queued only once.
                                        if (eCommerce.Settings.Export.Item.MandatoryPositiveStock && qtyLessZero == 0)
                                        {
                                            if (!itemsToVerifyAfterStockChange.Any(a => a.ItemID == ItemID))
                                            {
                                                itemsToVerifyAfterStockChange.Add(new ItemsToVerifyAfterStockChange() { ItemID = ItemID });
                                            }
                                        }

                                        graphQLRequestGetVaritanByID = new GraphQLRequest();
                                        graphQLRequestGetVaritanByID.Query = @"
            mutation InventorySet($input: InventorySetQuantitiesInput!) {
              inventorySetQuantities(input: $input) {
                inventoryAdjustmentGroup {
                  createdAt
                  reason
                  referenceDocumentUri
                  changes {
                    name
                    delta
                  }
                }
                userErrors {
                  field
                  message
                }
              }
            }
        ";

                                        // The quantity sent is the floored stock less the
                                        // reserves, and it can go below zero: stock 5 with 2
                                        // reserved gives 3, while stock -4 with 2 reserved gives 0
                                        // - 2 = -2.
                                        var newQuantity = qtyLessZero;
                                        newQuantity = newQuantity - reserves;

                                        // inventorySetQuantities sets an absolute quantity at the
                                        // relation's location, not a change; a missing inventory
                                        // item id is sent as an empty string.
                                        graphQLRequestGetVaritanByID.Variables.Input = new InventorySetVar()
                                        {
                                            Quantities = new List<InventorySetVarQuantity>(){new InventorySetVarQuantity()
                                             {
                                                 InventoryItemId=responseProductVariant.data.productVariant.inventoryItem.id ?? "",
                                                 LocationId=warehouseIDLocation,
                                                 Quantity=newQuantity
                                             }}
                                        };

                                        var resultSetStock = ((JObject)client.Execute(Endpoint, JsonConvert.SerializeObject(graphQLRequestGetVaritanByID), eCommerce.Settings.Store.SecurityProtocol, eCommerce.Settings.Store.LogRequests)).ToObject<InventorySetVarResponse>();
                                        // Success needs a userErrors list that is present and
                                        // empty; a response without that list takes the last
                                        // branch and is logged as an error.
                                        if (resultSetStock != null && resultSetStock.Data?.InventorySetQuantities?.UserErrors?.Count == 0)
                                        {
                                            // The logged change is the delta of the "available"
                                            // quantity. When no such change comes back, the text
                                            // is null, TryParse fails and "No changes." is logged.
                                            var inventorySetStockDelta = resultSetStock?.Data?.InventorySetQuantities?.InventoryAdjustmentGroup?.Changes?.FirstOrDefault(fod => fod.Name == "available")?.Delta.ToString();
                                            bool success = int.TryParse(inventorySetStockDelta, out int finalDelta);
                                            if (!listOfUX_SD_ExtraDataToUpdate.Any(a => a.EntityID == entityIDVariation))
                                            {
                                                listOfUX_SD_ExtraDataToUpdate.Add(new UX_SD_ExtraDataModel()
                                                {
                                                    Entity = "Variation",
                                                    EntityID = entityIDVariation, //INSERT ITEMID AND COLORID  AND SIZEID 
                                                    Key1 = "SHOP",
                                                    Key2 = eCommerce.Settings.StoreID.ToString(), // INSERT IDSTORE
                                                    Value = IDShop, // INSERT HERE ItemId in shop
                                                    DtAltStock = DateTime.Now // Insert datetime now
                                                });
                                            }
                                            uX_SD_SyncLogs_Variation.Value = $"UpdateStockVariation inventoryAdjustQuantities finished. Changed: {(success ? finalDelta.ToString() : "No changes.")}";
                                            ShopHelper.AddSyncLog(uX_SD_SyncLogs_Variation);
                                        }
                                        else if (resultSetStock?.Data?.InventorySetQuantities?.UserErrors != null)
                                        {
                                            // After user errors, the loop pauses two seconds
                                            // before logging them. The variation is not stamped,
                                            // so its DtAltStock stays as it was.
                                            System.Threading.Thread.Sleep(2000);
                                            uX_SD_SyncLogs_Variation.Value = $"UpdateStockVariation inventoryAdjustQuantities result error. Errors: {string.Join(",", resultSetStock?.Data?.InventorySetQuantities?.UserErrors.Select(s => s.message).ToArray())}";
                                            ShopHelper.AddSyncLog(uX_SD_SyncLogs_Variation);
                                        }
                                        else
                                        {
                                            uX_SD_SyncLogs_Variation.Value = "UpdateStockVariation inventoryAdjustQuantities error";
                                            ShopHelper.AddSyncLog(uX_SD_SyncLogs_Variation);
                                        }
                                    }
                                    else
                                    {
                                        uX_SD_SyncLogs_Variation.Value = "UpdateStockVariation locationToUpdateId empty";
                                        ShopHelper.AddSyncLog(uX_SD_SyncLogs_Variation);
                                    }
                                }
                                else
                                {
                                    uX_SD_SyncLogs_Variation.Value = "UpdateStockVariation locationToUpdate empty";
                                    ShopHelper.AddSyncLog(uX_SD_SyncLogs_Variation);
                                }

                                uX_SD_SyncLogs_Variation.Value = "UpdateStockVariation updating stock end.";
                                ShopHelper.AddSyncLog(uX_SD_SyncLogs_Variation);

                            }
                            else if (responseProductVariant.errors != null)
                            {
                                // Pauses two seconds after query errors as well; the variation is
                                // not stamped here either.
                                System.Threading.Thread.Sleep(2000);
                                uX_SD_SyncLogs_Variation.Value = $"UpdateStockVariation getVariantByID result error. Errors: {string.Join(",", responseProductVariant.errors.Select(s => s.message).ToArray())}";
                                ShopHelper.AddSyncLog(uX_SD_SyncLogs_Variation);
                            }
                            else
                            {
                                uX_SD_SyncLogs_Variation.Value = "UpdateStockVariation getVariantByID result empty";
                                ShopHelper.AddSyncLog(uX_SD_SyncLogs_Variation);

                                // With no errors but no variant or inventory data, the variation
                                // is stamped anyway, so it is not sent again until one of the
                                // selection conditions holds after this new DtAltStock.
                                if (!listOfUX_SD_ExtraDataToUpdate.Any(a => a.EntityID == entityIDVariation))
                                {
                                    listOfUX_SD_ExtraDataToUpdate.Add(new UX_SD_ExtraDataModel()
                                    {
                                        Entity = "Variation",
                                        EntityID = entityIDVariation, //INSERT ITEMID AND COLORID  AND SIZEID 
                                        Key1 = "SHOP",
                                        Key2 = eCommerce.Settings.StoreID.ToString(), // INSERT IDSTORE
                                        Value = IDShop, // INSERT HERE ItemId in shop
                                        DtAltStock = DateTime.Now // Insert datetime now
                                    });
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failing row is logged under the run-level record, and the loop
                            // goes on with the next row of the same relation.
                            var innerExceptionMessage = ex.InnerException != null ? ex.InnerException.Message : String.Empty;
                            uX_SD_SyncLogs.Value = $"UpdateStocks error. Message: {ex.Message}. InnerException: {innerExceptionMessage}";
                            ShopHelper.AddSyncLog(uX_SD_SyncLogs);
                        }
                    }
                });

                //Updating UX_SD_ExtraData records
                listOfUX_SD_ExtraDataToUpdate.ForEach(extraDataToUpdate =>
                {
                    // DtAltStock is written only after every relation has been processed, so a
                    // throw in the outer part leaves all of this run's variations unstamped.
                    ShopHelper.UpdateUXSDExtraDataRecord(extraDataToUpdate);
                });

                // Items left without stock are removed from the shop only when
                // DeleteUponRuleViolation is on.
                if (eCommerce.Settings.Export.Item.DeleteUponRuleViolation && itemsToVerifyAfterStockChange.Count > 0)
                {
                    itemsToVerifyAfterStockChange.ForEach(itemToDelete =>
                    {
                        var itemOfIDs = SageController.GetItemById(itemToDelete.ItemID);

                        // An item is deleted from the shop only when it still exists in the back
                        // office and VerifyItemStock reports false for it.
                        if (itemOfIDs != null && !new SageController().VerifyItemStock(itemOfIDs))
                        {
                            uX_SD_SyncLogs.Value = "A eliminar o artigo " + itemOfIDs.ItemID + " da loja online";
                            ShopHelper.AddSyncLog(uX_SD_SyncLogs);
                            eCommerce.Store.DeleteItem(itemOfIDs, string.Empty);
                        }
                    });
                }

                //Update is done, no more update logic is needed
                //Anything that is related to update stock and waiting to be updated will be left outdated since we removed the row of UpdateStockExtraData
                new SQLUtility(eCommerce.SmartApp).ExecuteCommand("UPDATE UX_SD_ExtraData SET UpdateStockExtraData = 0 WHERE UpdateStockExtraData = 1");
            }
            catch (Exception ex)
            {
                var innerExMessage = ex.InnerException != null ? ex.InnerException.Message : string.Empty;
                uX_SD_SyncLogs.Value = $"UpdateStocks error. Message: {ex.Message}. InnerException: {innerExMessage}";
                ShopHelper.AddSyncLog(uX_SD_SyncLogs);
            }

            return true;
        }
        #endregion

        #region ** UpdatePricesV2 **

        /// <summary>
        /// Sends the price of every linked variation of the items changed after the price time mark
        /// of their item link (DtAltItemSellingPrices). XD keeps one price per item, so each
        /// variation gets it, with no compare-at price.
        /// </summary>
        public bool UpdatePricesV2()
        {
            var uX_SD_SyncLogs = new UX_SD_SyncLogsModel { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = string.Empty, EntityID = string.Empty };

            try
            {
                // totalToUpdate counts variations, not items. Remaining counts the variations not
                // confirmed as updated, including those of items missing from the back office.
                int totalToUpdate = 0;
                int updatedCount = 0;
                int remaining = 0;

                // Each row of _UpdatePriceQuery gives an ItemID and its shop product id. Their
                // variation links come from the in-memory SyncController.UXSDExtraData, matched
                // through VariationItemID, not from the table.
                using (var dtItemsToSync = SQLUtility.GetDataTable(string.Format(ShopHelper._UpdatePriceQuery, "SHOP", eCommerce.Settings.StoreID)))
                {
                    // One row per variation of the changed items.
                    var variations = dtItemsToSync.Rows.Cast<DataRow>()
                        .SelectMany(r => SyncController.UXSDExtraData
                            .Where(w => w.Key1 == "SHOP" && w.Key2 == eCommerce.Settings.StoreID.ToString() && w.Entity == "Variation" && VariationItemID(w.EntityID) == r["ItemID"].ToString())
                            .Select(s => new { ItemID = r["ItemID"].ToString(), idShop = r["idShop"].ToString(), Variation = s }))
                        .ToList();

                    totalToUpdate = variations.Count;
                    uX_SD_SyncLogs.Value = $"UpdatePricesV2 started. Records to update: {totalToUpdate}";
                    ShopHelper.AddSyncLog(uX_SD_SyncLogs);

                    // Grouping by item and product id means each item is read once and its price
                    // is reused for all of its variations. An item row with no variation link
                    // produces no entries, so it is neither sent nor stamped here.
                    variations.GroupBy(g => new { g.ItemID, g.idShop }).ToList().ForEach(itemVariations =>
                    {
                        var item = SageController.GetItemById(itemVariations.Key.ItemID);
                        if (item == null)
                        {
                            return;
                        }

                        // With TaxIncludedPrice on, the item's tax-inclusive price is sent;
                        // otherwise UnitPrice is sent.
                        var price = eCommerce.Settings.Export.Item.TaxIncludedPrice ? item.TaxIncludedPrice : item.UnitPrice;
                        var itemUpdatedCount = 0;

                        itemVariations.ToList().ForEach(r =>
                        {
                            // The variant id is the link's Value, and a compare-at price of 0
                            // means none is sent. UpdateItemPrice also returns true when it
                            // re-posted a missing variant, so that case counts as updated.
                            if (UpdateItemPrice(r.Variation.EntityID, r.Variation.Value, price, 0, itemVariations.Key.idShop))
                            {
                                itemUpdatedCount++;
                            }
                        });

                        // The item link is stamped only when all its variations went through, so a
                        // failed item is selected again on the next run.
                        if (itemUpdatedCount == itemVariations.Count())
                        {
                            ShopHelper.UpdateUXSDExtraDataRecord(new UX_SD_ExtraDataModel { Entity = "Item", EntityID = itemVariations.Key.ItemID, Value = itemVariations.Key.idShop, DtAltItemSellingPrices = DateTime.Now });
                        }
                        // For example, an item with 3 variations where 2 succeed adds 2 here,
                        // leaves its item link unstamped and adds 1 to remaining.
                        updatedCount += itemUpdatedCount;
                    });

                    remaining = totalToUpdate - updatedCount;
                    uX_SD_SyncLogs.Value = $"UpdatePricesV2 finished. Updated: {updatedCount}. Remaining: {remaining}";
                    ShopHelper.AddSyncLog(uX_SD_SyncLogs);
                }
            }
            catch (Exception ex)
            {
                var innerExMessage = ex.InnerException != null ? ex.InnerException.Message : string.Empty;
                uX_SD_SyncLogs.Value = $"UpdatePricesV2 error. Message: {ex.Message}. InnerException: {innerExMessage}";
                ShopHelper.AddSyncLog(uX_SD_SyncLogs);
            }

            return true;
        }

        #endregion

        #region ** LoadData **

        public void LoadData()
        {
            GetChannels();
        }

        #endregion

        #endregion

        /// <summary>
        /// The stock of one variation in the given warehouses, physical or available as
        /// Export.Item.UsePhysicalStock says: the item's rows for that colour and size, or, when it
        /// has none, its rows for colour 0 and size 0, the form in which XD keeps stock (per item
        /// and warehouse).
        /// </summary>
        private static double GetVariationStock(Item item, int colorID, int sizeID, List<int> warehouseIDs)
        {
            // For example, warehouses [1, 2] with colour 3, size 2 rows of 4 and 1 give 5. With no
            // colour 3, size 2 rows, the colour 0, size 0 rows of those warehouses are summed
            // instead, and no rows at all give 0.
            var warehouseStock = item.Stock.Where(w => warehouseIDs.Contains(w.WarehouseID)).ToList();
            var variationStock = warehouseStock.Where(w => w.ColorID == colorID && w.SizeID == sizeID).ToList();
            if (!variationStock.Any())
            {
                variationStock = warehouseStock.Where(w => w.ColorID == 0 && w.SizeID == 0).ToList();
            }

            return variationStock.Sum(s => eCommerce.Settings.Export.Item.UsePhysicalStock ? s.PhysicalQty : s.AvailableQty);
        }

        /// <summary>
        /// The item of a variation key "ItemID-ColorID-SizeID": "A-1-3-2" gives "A-1".
        /// </summary>
        private static string VariationItemID(string entityID)
        {
            var sizeSeparator = entityID.LastIndexOf('-');
            // The colour dash is searched for before the size dash. "A-1-3-2" finds dashes at 5
            // and 3 and gives "A-1". A key with no colour dash after index 0, such as "A1" or
            // "A-1", comes back whole.
            var colorSeparator = sizeSeparator > 0 ? entityID.LastIndexOf('-', sizeSeparator - 1) : -1;
            return colorSeparator > 0 ? entityID.Substring(0, colorSeparator) : entityID;
        }
    }
}
