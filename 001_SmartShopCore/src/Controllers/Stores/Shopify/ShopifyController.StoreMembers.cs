/*
 * Talks to a Shopify GraphQL endpoint through the shared client and Endpoint, and writes most
 * steps to sync logs keyed by SyncController.SyncGUID. It can check that a variant id still
 * resolves, page through recently updated products and hand each page to BindIDs, add tags to a
 * node, and push a variant's price after looking up its parent product. UpdatePricesV2 selects
 * variants needing a price push from UX_SD_ExtraData with one SQL query and calls UpdateItemPrice
 * per row. UpdateStocksV2 applies every configured warehouse relation, writes the collected
 * extra-data records, optionally runs inventory rule checks, then clears the stock flag on every
 * row. Several methods catch and log exceptions instead of throwing, so their return values do not
 * report every failure.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using eCommerce = SmartShop.Core.Models.eCommerce;
using VelvaTo.Core.Extensions;
using VelvaTo.Sage50c.EF;
using SmartShop.Core.Models;
using SmartShop.Core.Models.Shopify.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using SmartShop.Core.Helpers;
using MoreLinq;
using System.Threading;
using VelvaTo.Sage50c.Controllers.Sage;
using System.Text;

namespace SmartShop.Core.Controllers.Stores.Shopify
{
    public partial class ShopifyController : IStore<IDocumentFilter>
    {
        #region *** Public Methods ***                

        #region ** ExistVariation **

        /// <summary>
        /// Asks Shopify for the variant with the given id and answers whether the id it returns
        /// equals the input id, so a resolvable variant gives true.
        /// </summary>
        public bool ExistVariation(string idStore)
        {
            try
            {
                // id is a copy of idStore, used for the null check and the final comparison.
                string id = string.Empty;
                id = idStore;

                // Only null stops early with false; an empty string is not caught here and is
                // still sent to Shopify.
                if (id == null)
                {
                    return false;
                }

                // The variant id travels in request.Variables rather than being spliced into the
                // query text.
                var request = new GraphQLRequest();
                request.Query = "query getVariantByID($id: ID!) { productVariant(id: $id) { id }}";

                request.Variables.ID = idStore;

                // The reply is cast to JObject, so a response of any other JSON shape throws and
                // ends in the catch below.
                var obj = (JObject)client.Execute(Endpoint, Newtonsoft.Json.JsonConvert.SerializeObject(request), eCommerce.Settings.Store.SecurityProtocol, eCommerce.Settings.Store.LogRequests);
                var response = obj.ToObject<Response>();

                //REGISTA O WARNING QUANDO A RESPOSTA TEM ERROS NO GRAPH API
                if (response.errors?.Count > 0)
                {
                    // The errors are joined with a newline plus "- ", so only the second and later
                    // errors get the dash: errors A and B give "A", newline, "- B". Logging does
                    // not return; the check below decides the answer.
                    new ShopHelper().AddSyncLog(new UX_SD_SyncLogs
                    {
                        Key1 = "SHOP",
                        Key2 = SyncController.SyncGUID.ToString(),
                        Entity = "Variation",
                        EntityID = idStore ?? "",
                        Value = $"Erros retornados pelo shopify ao verificar se a variation existe: " + Environment.NewLine +
                        string.Join(Environment.NewLine + "- ", response.errors)
                    });
                }

                // Errors or a missing data block return true, so a failed lookup is treated as
                // "exists" and never as "missing"; only a clean answer with a different or absent
                // id returns false.
                if (response.errors?.Count > 0 || response.data == null)
                {
                    return true;
                }

                // A null productVariant in a clean response compares unequal and returns false.
                return response.data.productVariant?.id == id;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged here, without the inner exception or stack
                // trace.
                new ShopHelper().AddSyncLog(new UX_SD_SyncLogs
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = "Variation",
                    EntityID = idStore ?? "",
                    Value = $"Erro ExistVariation. Message: {ex.Message}"
                });
                // Any exception also answers true, for the same reason as the error path above.
                return true;
            }
        }

        #endregion

        #region ** BindItems **

        /// <summary>
        /// Pages through the products updated after BindItemsSyncTime, three per request, and
        /// passes each page to BindIDs until no next cursor is returned or a non-throttled error
        /// occurs. Every path returns null.
        /// </summary>
        public object BindItems()
        {
            // tryAgain drives the loop and offset carries the cursor from one pass to the next;
            // product_id holds the text of the "after" argument, not a product id.
            bool tryAgain = true;
            string product_id = string.Empty;
            string filter = string.Empty;
            string offset = string.Empty;

            try
            {
                new ShopHelper().AddSyncLog(new UX_SD_SyncLogs
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = "BindItems",
                    EntityID = string.Empty,
                    Value = $"BindItems started"
                });

                // Each pass fetches one page, or repeats the same page after a throttled error,
                // because offset changes only on a successful page.
                while (tryAgain)
                {
                    new ShopHelper().AddSyncLog(new UX_SD_SyncLogs
                    {
                        Key1 = "SHOP",
                        Key2 = SyncController.SyncGUID.ToString(),
                        Entity = "BindItems",
                        EntityID = string.Empty,
                        Value = $"Loop start | {(string.IsNullOrEmpty(offset) ? "Initial fetch" : "Fetching next page")}"
                    });

                    // This request uses only Query; the paging and date arguments are built into
                    // the query text instead of Variables.
                    var request = new GraphQLRequest();

                    // The cursor of the last edge in the previous page becomes the "after"
                    // argument; an empty offset means the first page.
                    product_id = !string.IsNullOrEmpty(offset) ? ", after:\"" + offset + "\"" : string.Empty;
                    // Only products updated after the configured BindItemsSyncTime date are
                    // fetched; the filter uses the date part only.
                    filter = string.Format(@", query: ""updated_at:>{0:yyyy-MM-dd}""", eCommerce.Settings.Sync.BindItemsSyncTime);
                    // Pages hold 3 products with up to 100 variants each; variants past the first
                    // 100 of a product are not requested.
                    request.Query = "{ products(first: 3" + product_id + filter + ") { edges { cursor node { id, variants(first: 100) { edges {node { sku,id, barcode, selectedOptions { name,value }}}}}}}}";

                    var obj = (JObject)client.Execute(Endpoint, Newtonsoft.Json.JsonConvert.SerializeObject(request), eCommerce.Settings.Store.SecurityProtocol, eCommerce.Settings.Store.LogRequests);

                    var response = obj.ToObject<Response>();

                    // A page is processed only when both data and products are present; anything
                    // else goes to the error branch even when no errors were returned.
                    if (response.data != null && response.data.products != null)
                    {
                        new ShopHelper().AddSyncLog(new UX_SD_SyncLogs
                        {
                            Key1 = "SHOP",
                            Key2 = SyncController.SyncGUID.ToString(),
                            Entity = "BindItems",
                            EntityID = string.Empty,
                            Value = $"Products received: {response.data.products.edges?.Count ?? 0}"
                        });

                        HashSet<string> bindProductIds = null;

                        // BindIDs returns the cursor for the next page, or an empty string when
                        // there is no further page, which ends the loop.
                        offset = BindIDs(response, bindProductIds);

                        new ShopHelper().AddSyncLog(new UX_SD_SyncLogs
                        {
                            Key1 = "SHOP",
                            Key2 = SyncController.SyncGUID.ToString(),
                            Entity = "BindItems",
                            EntityID = string.Empty,
                            Value = string.IsNullOrEmpty(offset) ? "No next cursor | All products fetched" : "Next cursor found | Continuing fetch"
                        });

                        // Example: a page whose last edge has a cursor keeps tryAgain true and
                        // that cursor becomes the next "after"; an empty cursor ends the loop.
                        tryAgain = !string.IsNullOrEmpty(offset);
                    }
                    else
                    {
                        // Only the first error's message is read; a null or empty errors list
                        // gives "Unknown error", which is not "throttled" and so stops paging.
                        var errorMessage = response.errors?.FirstOrDefault()?.message ?? "Unknown error";

                        new ShopHelper().AddSyncLog(new UX_SD_SyncLogs
                        {
                            Key1 = "SHOP",
                            Key2 = SyncController.SyncGUID.ToString(),
                            Entity = "BindItems",
                            EntityID = string.Empty,
                            Value = $"GraphQL error: {errorMessage}"
                        });

                        // Only a "throttled" error keeps the loop going, retrying the same cursor
                        // after the 2 second wait; any other error stops paging.
                        tryAgain = errorMessage.ToLower() == "throttled";
                        // The wait also runs for non-throttled errors before the loop exits.
                        Thread.Sleep(2000);
                    }
                }

                // Reached only when the loop ends without an exception, whether by running out of
                // pages or by a non-throttled error.
                new ShopHelper().AddSyncLog(new UX_SD_SyncLogs
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = "BindItems",
                    EntityID = string.Empty,
                    Value = $"BindItems finished"
                });
            }
            catch (Exception ex)
            {
                // The log entry combines message, inner message and stack trace; an exception at
                // any point abandons the remaining pages.
                var innerExMessage = ex.InnerException != null ? ex.InnerException.Message : string.Empty;

                new ShopHelper().AddSyncLog(new UX_SD_SyncLogs
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = "BindItems",
                    EntityID = string.Empty,
                    Value = $"Error BindItems. Message: {ex.Message}. InnerException: {innerExMessage}. StackTrace: {ex.StackTrace}"
                });

                // Both the error and normal paths return null; callers get no result object from
                // this method.
                return null;
            }

            return null;
        }

        #endregion

        #region ** TagDocument **

        /// <summary>
        /// Adds the given tags to a Shopify node with the tagsAdd mutation. It does nothing when
        /// tagging is disabled or the list is null or empty, reads nothing from the reply, and has
        /// no catch, so a failure in client.Execute reaches the caller.
        /// </summary>
        public void TagDocument(string id, List<string> tags, object externalObject = null, bool disableTagging = false)
        {
            // disableTagging is checked before the tag list, so a disabled call returns even with
            // valid tags.
            if (disableTagging)
            {
                return;
            }

            if (tags == null || tags.Count == 0)
            {
                return;
            }

            // Null and empty tags are dropped; the list may end up empty and is still sent.
            tags = tags.Where(w => !string.IsNullOrEmpty(w)).ToList();

            // The id is sent Base64-encoded from its UTF-8 bytes, not as the raw id.
            var strID = Convert.ToBase64String(Encoding.UTF8.GetBytes(id));

            // Variables = { ... } without new sets ID and Tags on the Variables object that
            // GraphQLRequest already holds, rather than replacing it.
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

            // Null values are left out of the request so unset variables are not serialized as
            // null.
            var requestJSON = JsonConvert.SerializeObject(request, Formatting.None,
            new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore
            });

            // The reply is discarded, so userErrors from tagsAdd are neither logged nor returned.
            client.Execute(Endpoint, requestJSON, eCommerce.Settings.Store.SecurityProtocol, eCommerce.Settings.Store.LogRequests);
        }

        #endregion

        #region ** UpdateItemPrice **

        /// <summary>
        /// idShopParent passed in is always overwritten by the parent product looked up for idShop.
        /// </summary>
        public bool UpdateItemPrice(string entityId, string idShop, double price, double compareAtPrice, string idShopParent = "", string itemID = "")
        {
            // Set to true only on the branch where the bulk update returns data with no user
            // errors.
            bool LogicValidationResult = false;

            // One log object is reused for every entry of this call; each entry overwrites Value
            // before AddSyncLog, so all entries share Entity "Variation" and the EntityID set
            // below.
            var uX_SD_SyncLogs = new UX_SD_SyncLogs { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = "Variation" };

            try
            {
                uX_SD_SyncLogs.EntityID = entityId;

                // productVariantsBulkUpdate needs the parent product id, so the variant is
                // resolved to its product first.
                var getParentIDRequest = new GraphQLRequest();
                getParentIDRequest.Query = "query getProductFromVariant($id: ID!) { productVariant(id: $id) { product { id } } }";
                getParentIDRequest.Variables.ID = idShop;

                var objProductVariant = (JObject)client.Execute(Endpoint, Newtonsoft.Json.JsonConvert.SerializeObject(getParentIDRequest), eCommerce.Settings.Store.SecurityProtocol, eCommerce.Settings.Store.LogRequests);

                var responseProductVariant = objProductVariant.ToObject<ResponseProductVariant>();

                // A null at any step of this chain, for example when Shopify does not resolve
                // idShop to a variant, leaves idShopParent empty and sends control to the repost
                // branch below.
                idShopParent = responseProductVariant.data?.productVariant?.product?.id;


                //UPDATE VALUES
                //--------------------------------------------------------

                if (string.IsNullOrEmpty(idShopParent))
                {
                    // Instead of updating a price, this branch calls
                    // VariantsDeleteExtraDataInternal for idShop, reads the item by itemID through
                    // SageController and posts it again with eCommerce.Store.PostItem; each step
                    // is logged first.
                    uX_SD_SyncLogs.Value = $"[UpdateItemPrice] Failed: idShopParent is null or empty for idShop={idShop}, itemID={itemID}";
                    new ShopHelper().AddSyncLog(uX_SD_SyncLogs);

                    uX_SD_SyncLogs.Value = $"[UpdateItemPrice] Calling VariantsDeleteExtraDataInternal for idShop={idShop}";
                    new ShopHelper().AddSyncLog(uX_SD_SyncLogs);

                    VariantsDeleteExtraDataInternal(idShop);

                    uX_SD_SyncLogs.Value = $"[UpdateItemPrice] Fetching item from SageController (itemID={itemID})";
                    new ShopHelper().AddSyncLog(uX_SD_SyncLogs);

                    var item = new SageController().GetItemById(itemID);

                    if (item == null)
                    {
                        uX_SD_SyncLogs.Value = $"[UpdateItemPrice] Item not found in SageController for itemID={itemID}";
                        new ShopHelper().AddSyncLog(uX_SD_SyncLogs);

                        // This is the only false return on the repost branch; an item that is
                        // found always yields true.
                        return false;
                    }

                    uX_SD_SyncLogs.Value = $"[UpdateItemPrice] Posting item to eCommerce store (itemID={itemID}, idShop={idShop})";
                    new ShopHelper().AddSyncLog(uX_SD_SyncLogs);

                    bool PostItemResponse = eCommerce.Store.PostItem(item);

                    uX_SD_SyncLogs.Value = $"[UpdateItemPrice] PostItem completed (itemID={itemID}, result={PostItemResponse})";
                    new ShopHelper().AddSyncLog(uX_SD_SyncLogs);

                    // Returns true once PostItem has run, whatever PostItem returned.
                    return true;
                }

                // The typed request carries ProductVariantsBulkUpdateVars as its Variables, so the
                // product id and variant list are sent as GraphQL variables.
                var updatePriceRequest = new GraphQLRequest<ProductVariantsBulkUpdateVars>();
                updatePriceRequest.Query =
                    @"
        mutation productVariantsBulkUpdate($productId: ID!, $variants: [ProductVariantsBulkInput!]!) {
          productVariantsBulkUpdate(productId: $productId, variants: $variants) {
            productVariants {
              id,
              price,
              compareAtPrice
            }
            userErrors {
              field
              message
            }
          }
        }";

                // One variant is updated per call. A compare-at price of zero or less becomes
                // null: 0 gives null, 59.9 gives 59.9.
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

                // ProductVariantsBulkUpdate is read without a null check, so data holding no
                // mutation result throws and is logged by the catch below.
                if (resultPrice.Data != null)
                {
                    // Success requires data plus no user errors; only then is
                    // DtAltItemSellingPrices stamped, which stops the price query from selecting
                    // this variant again until a newer change.
                    if (resultPrice.Data.ProductVariantsBulkUpdate.UserErrors == null || resultPrice.Data.ProductVariantsBulkUpdate.UserErrors.Count == 0)
                    {
                        //MARK VARIATION AS UPDATED

                        new ShopHelper().UpdateUXSDExtraDataRecord(new UX_SD_ExtraData
                        {
                            Entity = "Variation",
                            EntityID = entityId,
                            Key1 = "SHOP",
                            Key2 = eCommerce.Settings.StoreID.ToString(),
                            Value = idShop,
                            DtAltItemSellingPrices = DateTime.Now
                        });

                        // The logged prices come from the first variant in the reply, which is the
                        // only one sent.
                        uX_SD_SyncLogs.Value = $"UpdateItemPrice ok. " +
                            $"price: {resultPrice?.Data?.ProductVariantsBulkUpdate?.ProductVariants?.FirstOrDefault()?.price}. " +
                            $"compareAtPrice: {resultPrice?.Data?.ProductVariantsBulkUpdate?.ProductVariants?.FirstOrDefault()?.compareAtPrice}";
                        new ShopHelper().AddSyncLog(uX_SD_SyncLogs);

                        LogicValidationResult = true;
                        return LogicValidationResult;
                    }
                }


                // Reached when data is null or user errors were returned; both paths leave the
                // result false.
                if (resultPrice.Data != null && resultPrice.Data.ProductVariantsBulkUpdate.UserErrors != null)
                {
                    // The user error messages are joined with commas into one log entry.
                    uX_SD_SyncLogs.Value = "UpdateItemPrice not ok result error. Errors: " + string.Join(",", resultPrice.Data.ProductVariantsBulkUpdate.UserErrors.Select(s => s.message).ToArray());
                    new ShopHelper().AddSyncLog(uX_SD_SyncLogs);
                }
                else
                {
                    // Reached when no data came back, leaving only a generic message.
                    uX_SD_SyncLogs.Value = $"UpdateItemPrice not ok error";
                    new ShopHelper().AddSyncLog(uX_SD_SyncLogs);
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the parent lookup or the repost branch, is
                // logged here and the method returns false.
                var innerExMessage = ex.InnerException != null ? ex.InnerException.Message : string.Empty;
                uX_SD_SyncLogs.Value = $"UpdateItemPrice not ok error. Message: {ex.Message}. InnerException: {innerExMessage}";
                new ShopHelper().AddSyncLog(uX_SD_SyncLogs);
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

        #region ** UpdateStocksV2 **

        /// <summary>
        /// For each warehouse relation, ApplyWarehouseRelation fills one list of extra-data records
        /// to write and one list of items to check afterwards. The lists are gathered across all
        /// relations before anything is written, then the UpdateStockExtraData flag is reset on
        /// every row.
        /// </summary>
        public bool UpdateStocksV2(bool forceUpdateStock = false, List<string> ids = null, List<string> itemIDs = null)
        {
            var uX_SD_SyncLogs = new UX_SD_SyncLogs { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = "Item", EntityID = string.Empty };
            var uX_SD_SyncLogs_Variation = new UX_SD_SyncLogs { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = "Item" };

            try
            {
                // Accumulators shared by every relation in the ForEach below.
                var listOfUX_SD_ExtraDataToUpdate = new List<UX_SD_ExtraData>();
                var itemsToVerifyAfterStockChange = new List<ItemsToVerifyAfterStockChange>();

                // Relations whose source warehouse has no configured location are skipped.
                eCommerce.Settings.Export.Item.WarehouseRelation.ForEach(rels =>
                {
                    //Verify if relation exists
                    if (!((StoreWarehousesSettings)eCommerce.Settings).WarehouseLocations.Any(w => w.ID == rels.ItemsLocationsFrom.First().WarehouseId))
                    {
                        // return inside the ForEach lambda skips only this relation, like continue
                        // in a loop.
                        return;
                    }

                    string whIdFrom = string.Empty, rangeWhIdFrom = string.Empty, whIdTo = string.Empty, rangeWhIdTo = string.Empty;

                    //Gather the needed settings in the required order

                    whIdFrom = rels.ItemsLocationsFrom.First().WarehouseId;
                    // Only the first From and To location of each relation is read. First() throws
                    // on an empty list, and this code sits outside the inner try, so such a
                    // relation ends the whole run in the outer catch and the flag reset below does
                    // not happen.
                    whIdTo = rels.ItemsLocationsTo.First().WarehouseId;

                    rangeWhIdFrom = rels.ItemsLocationsFrom.First().RangeWarehouseId;
                    rangeWhIdTo = rels.ItemsLocationsTo.First().RangeWarehouseId;

                    //Apply the instructions from each relation
                    //1) WHFrom and WHTo

                    try
                    {
                        //This method will propagate the values inside warehouses
                        rels.ApplyWarehouseRelation(out List<UX_SD_ExtraData> propagateValues, out List<ItemsToVerifyAfterStockChange> itemsRelation, forceUpdateStock, ids, this.LoadData, itemIDs);

                        //Add to the list the values to update
                        listOfUX_SD_ExtraDataToUpdate.AddRange(propagateValues);

                        //Add to the list the items to verify after action
                        itemsToVerifyAfterStockChange.AddRange(itemsRelation);
                    }
                    catch (Exception exPropagateValues)
                    {
                        // A failing relation is logged and adds nothing to either list, because
                        // the AddRange calls come after ApplyWarehouseRelation; the remaining
                        // relations still run.
                        new ShopHelper().AddSyncLog(new UX_SD_SyncLogs
                        {
                            Key1 = "SHOP",
                            Key2 = SyncController.SyncGUID.ToString(),
                            Entity = "Item",
                            EntityID = string.Empty,
                            Value = $"Method Relation ApplyWarehouseRelation Error. Message: {exPropagateValues.Message}"
                        });
                    }
                });

                //Updating UX_SD_ExtraData records
                listOfUX_SD_ExtraDataToUpdate.ForEach(extraDataToUpdate =>
                {
                    // Extra data records are written only after every relation has been applied.
                    new ShopHelper().UpdateUXSDExtraDataRecord(extraDataToUpdate);
                });

                // Inventory rule checks run only when DeleteUponRuleViolation is on and some items
                // were collected.
                if (eCommerce.Settings.Export.Item.DeleteUponRuleViolation && itemsToVerifyAfterStockChange.Count > 0)
                {
                    // ExecuteInventoryLogicValidation is passed as a method group and runs once
                    // per collected item, in collection order.
                    itemsToVerifyAfterStockChange.ForEach(ExecuteInventoryLogicValidation);
                }

                //Update is done, no more update logic is needed
                //Anything that is related to update stock and waiting to be updated will be left outdated since we removed the row of UpdateStockExtraData
                VelvaTo.Core.Extensions.DtoExtensions.Execute(eCommerce.SmartApp.DTO, "UPDATE UX_SD_ExtraData SET UpdateStockExtraData = 0 WHERE UpdateStockExtraData = 1");
            }
            catch (Exception ex)
            {
                // An exception here comes before the flag reset, so rows flagged with
                // UpdateStockExtraData stay flagged for the next run.
                var innerExMessage = ex.InnerException != null ? ex.InnerException.Message : string.Empty;
                uX_SD_SyncLogs.Value = $"UpdateStocks error. Message: {ex.Message}. InnerException: {innerExMessage}";
                new ShopHelper().AddSyncLog(uX_SD_SyncLogs);
            }

            // Always returns true, even after a logged error.
            return true;
        }
        #endregion

        #region ** UpdatePricesV2 **

        /// <summary>
        /// Selects Variation rows of this store that are flagged with UpdatePriceExtraData or whose
        /// price or item changed after DtAltItemSellingPrices, optionally limited to itemIDs, and
        /// pushes each one through UpdateItemPrice. Quotes in itemIDs are doubled before being
        /// embedded: A'1 becomes 'A''1'.
        /// </summary>
        public bool UpdatePricesV2(List<string> itemIDs = null)
        {
            var uX_SD_SyncLogs = new UX_SD_SyncLogs { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = string.Empty, EntityID = string.Empty };

            try
            {
                // Counters used only for the start and finish log entries.
                int totalToUpdate = 0;
                int updatedCount = 0;
                int remaining = 0;

                // Each Variation row's EntityID ends in "-ColorID-SizeID"; SizeID is the text
                // after the last '-', ItemID and ColorID come from the part before it. Example:
                // EntityID "A-1-12-3" gives ItemID "A-1", ColorID 12, SizeID 3.
                string query = $@"
                    select
                    distinct mew.entityIDVariation, mew.idShop, mew.ItemID, mew.ColorID, mew.SizeID,
                    (select top 1 TaxIncludedPrice from ItemSellingPrices pr where pr.ItemID = mew.ItemID and pr.PriceLineID = {eCommerce.Settings.Export.Item.PriceLineID} and pr.TaxIncludedPrice <> 0
                        and ((pr.ColorID = mew.ColorID and pr.SizeID = mew.SizeID) or (pr.ColorID = 0 and pr.SizeID = mew.SizeID) or (pr.ColorID = 0 and pr.SizeID = 0))
                        order by case when pr.ColorID = mew.ColorID and pr.SizeID = mew.SizeID then 0 when pr.ColorID = 0 and pr.SizeID = mew.SizeID then 1 else 2 end) PVP,
                    (select top 1 TaxIncludedPrice from ItemSellingPrices pr where pr.ItemID = mew.ItemID and pr.PriceLineID = {eCommerce.Settings.Export.Item.SalePriceLineID} and pr.TaxIncludedPrice <> 0
                        and ((pr.ColorID = mew.ColorID and pr.SizeID = mew.SizeID) or (pr.ColorID = 0 and pr.SizeID = mew.SizeID) or (pr.ColorID = 0 and pr.SizeID = 0))
                        order by case when pr.ColorID = mew.ColorID and pr.SizeID = mew.SizeID then 0 when pr.ColorID = 0 and pr.SizeID = mew.SizeID then 1 else 2 end) PROMO
                    from
                    (
                        select
						    ex.EntityID entityIDVariation,
						    ex.[Value] idShop,
						    LEFT(p.ItemAndColor, LEN(p.ItemAndColor) - CHARINDEX('-', REVERSE(p.ItemAndColor))) ItemID,
						    TRY_CAST(RIGHT(p.ItemAndColor, CHARINDEX('-', REVERSE(p.ItemAndColor)) - 1) AS INT) ColorID,
						    TRY_CAST(RIGHT(ex.EntityID, CHARINDEX('-', REVERSE(ex.EntityID)) - 1) AS INT) SizeID,
						    ex.DtAltItemSellingPrices,
                            ex.UpdatePriceExtraData
					    from UX_SD_ExtraData ex
                        cross apply (select LEFT(ex.EntityID, LEN(ex.EntityID) - CHARINDEX('-', REVERSE(ex.EntityID))) ItemAndColor) p
					    where
                        Entity='Variation' and Key1 = 'SHOP' and Key2 = '{eCommerce.Settings.StoreID}'
                    ) mew
                    where
                    (
                        mew.UpdatePriceExtraData = 1
                        or exists
                        (
                            select 1 from ItemSellingPrices s
                            where s.ItemID = mew.ItemID
                            and ((s.ColorID = mew.ColorID and s.SizeID = mew.SizeID) or (s.ColorID = 0 and s.SizeID = mew.SizeID) or (s.ColorID = 0 and s.SizeID = 0))
                            and DATEADD(SECOND, CAST(s.HrAlt * 86400 AS INT), CAST(CAST(s.DtAlt AS DATE) AS DATETIME)) > mew.DtAltItemSellingPrices
                        )
                        or exists
                        (
                            select 1 from Item i
                            where i.ItemID = mew.ItemID
                            and DATEADD(SECOND, CAST(i.HrAlt * 86400 AS INT), CAST(CAST(i.DtAlt AS DATE) AS DATETIME)) > mew.DtAltItemSellingPrices
                        )
                    )
                    {(itemIDs?.Count > 0 ? " and mew.ItemID in (" + string.Join(",", itemIDs.Select(s => "'" + s.Replace("'", "''") + "'")) + ")" : string.Empty)}
                ";

                // PVP and PROMO each take the first non-zero TaxIncludedPrice of their price line,
                // preferring exact colour and size, then colour 0 with the same size, then colour
                // 0 and size 0. Example: rows (12,3)=50, (0,3)=45, (0,0)=40 give 50 for colour 12
                // size 3, and 45 when the (12,3) row is missing. A change time is DtAlt's date
                // plus HrAlt days in seconds, so HrAlt 0.5 adds 43200 seconds, noon.
                using (var dtItemsToSync = new QueryController(eCommerce.SmartApp).DynamicSqlQueryV2(query))
                {
                    // A row whose DtAltItemSellingPrices is null makes both date comparisons
                    // unknown in SQL, so it is selected only through UpdatePriceExtraData = 1.
                    totalToUpdate = dtItemsToSync?.Rows?.Count ?? 0;
                    uX_SD_SyncLogs.Value = $"UpdatePricesV2 started. Records to update: {totalToUpdate}";
                    new ShopHelper().AddSyncLog(uX_SD_SyncLogs);

                    // Rows are processed one at a time; each may make several Shopify requests
                    // through UpdateItemPrice.
                    dtItemsToSync.Rows.Cast<DataRow>().ToList().ForEach(r =>
                    {
                        var ux_sd_extraData = new UX_SD_ExtraData();

                        // Only EntityID and Value of this object are passed on below; Entity is
                        // set but not read.
                        ux_sd_extraData.Entity = r["entityIDVariation"].ToString();
                        ux_sd_extraData.EntityID = r["entityIDVariation"].ToString();
                        ux_sd_extraData.Value = r["idShop"].ToString();

                        // A sale price, when there is one, is sent as the price with the regular
                        // price as compare-at; otherwise the regular price with no compare-at.
                        var pvp = r["PVP"] != DBNull.Value ? Convert.ToDouble(r["PVP"]) : 0;
                        var promo = r["PROMO"] != DBNull.Value ? Convert.ToDouble(r["PROMO"]) : 0;
                        // Example: PVP 50 and PROMO 40 send price 40 with compare-at 50; PROMO 0
                        // sends price 50 with compare-at 0, which UpdateItemPrice turns into null.
                        if (UpdateItemPrice(ux_sd_extraData.EntityID, ux_sd_extraData.Value, (promo > 0) ? promo : pvp, (promo > 0) ? pvp : promo, string.Empty, r["ItemID"].ToString()))
                        {
                            // Counts only calls that returned true, which includes repost-branch
                            // runs where the item was found.
                            updatedCount++;
                        }
                    });

                    // Remaining counts the rows whose UpdateItemPrice returned false in this run.
                    remaining = totalToUpdate - updatedCount;
                    uX_SD_SyncLogs.Value = $"UpdatePricesV2 finished. Updated: {updatedCount}. Remaining: {remaining}";
                    new ShopHelper().AddSyncLog(uX_SD_SyncLogs);
                }

                // The flag is cleared for every row, including rows whose UpdateItemPrice call
                // failed, so those rows are picked up again only through a later price or item
                // change date.
                VelvaTo.Core.Extensions.DtoExtensions.Execute(eCommerce.SmartApp.DTO,
               "UPDATE UX_SD_ExtraData SET UpdatePriceExtraData = 0 WHERE UpdatePriceExtraData = 1");
            }
            catch (Exception ex)
            {
                // An exception before the reset leaves UpdatePriceExtraData set, so those rows are
                // selected again next run.
                var innerExMessage = ex.InnerException != null ? ex.InnerException.Message : string.Empty;
                uX_SD_SyncLogs.Value = $"UpdatePricesV2 error. Message: {ex.Message}. InnerException: {innerExMessage}";
                new ShopHelper().AddSyncLog(uX_SD_SyncLogs);
            }

            // As in UpdateStocksV2, the return value does not depend on failures; the counts
            // appear only in the sync log.
            return true;
        }

        #endregion

        #region ** LoadData **

        /// <summary>
        /// Loads channel data through GetChannels; UpdateStocksV2 passes this method as a delegate
        /// to each warehouse relation.
        /// </summary>
        public void LoadData()
        {
            GetChannels();
        }

        #endregion

        #endregion




        /// <summary>
        /// Sends the inventoryDeactivate mutation for one inventory level. It logs once before the
        /// call and again only on failure; success adds no entry and nothing is returned.
        /// </summary>
        private void DeactiveItemInventory(ItemsLocationsToRemove itemsLocationsToRemove)
        {
            var uX_SD_SyncLogs = new UX_SD_SyncLogs { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = "Item" };

            // This entry is written before the request is sent, so despite its text it records the
            // attempt, not the outcome.
            uX_SD_SyncLogs.Value = $"InvetoryDeactivate result on {itemsLocationsToRemove.InventoryLevelID} ";
            new ShopHelper().AddSyncLog(uX_SD_SyncLogs);

            var requestInventoryDeactivate = new GraphQLRequestInvetoryDeactivate();
            // The inventory level id goes in as the $inventoryLevelId variable rather than being
            // placed in the query text.
            requestInventoryDeactivate.Query = @"mutation inventoryDeactivate($inventoryLevelId: ID!) {  inventoryDeactivate(inventoryLevelId: $inventoryLevelId) {    userErrors {      message    }  }}";
            requestInventoryDeactivate.Variables.inventoryLevelId = itemsLocationsToRemove.InventoryLevelID;

            var requestJSON = Newtonsoft.Json.JsonConvert.SerializeObject(requestInventoryDeactivate);
            // The cast to JObject and the call are not wrapped in a try here, so their exceptions
            // reach the caller.
            var objResponse = (JObject)client.Execute(Endpoint, requestJSON, eCommerce.Settings.Store.SecurityProtocol, eCommerce.Settings.Store.LogRequests);
            var responseInventoryDeactivate = objResponse.ToObject<ResponseInventoryDeactivate>();

            // Treated as failed when data or the mutation result is missing, or user errors are
            // present.
            if (responseInventoryDeactivate.data == null || responseInventoryDeactivate.data.inventoryDeactivate == null || (responseInventoryDeactivate.data.inventoryDeactivate.userErrors != null && responseInventoryDeactivate.data.inventoryDeactivate.userErrors.Count != 0))
            {
                // User errors are listed when the mutation result exists; a missing data block or
                // mutation result gets the generic entry instead.
                if (responseInventoryDeactivate.data?.inventoryDeactivate != null && responseInventoryDeactivate.data.inventoryDeactivate.userErrors != null)
                {
                    uX_SD_SyncLogs.Value = "InvetoryDeactivate result error. Errors: " + string.Join(",", responseInventoryDeactivate.data.inventoryDeactivate.userErrors.Select(s => s.message).ToArray());
                    new ShopHelper().AddSyncLog(uX_SD_SyncLogs);
                }
                else
                {
                    uX_SD_SyncLogs.Value = $"InvetoryDeactivate error";
                    new ShopHelper().AddSyncLog(uX_SD_SyncLogs);
                }
            }
        }
    }
}
