/*
 * Keeps store collections in step with local families through the store's GraphQL endpoint, and
 * also clears a product's media and turns import document settings into an order status filter.
 * Every call serializes a GraphQLRequest, sends it with client.Execute to Endpoint under the
 * store's security protocol and request-logging settings, and reads the reply as a Response. The
 * family methods find a family's collection id in SyncController.UXSDExtraData by matching Key1
 * "SHOP", Key2 the store id, Entity "Family" and EntityID the family id, and they use that
 * record's Value as the id. Problems are written through ShopHelper.AddSyncLog under the current
 * SyncGUID. Exceptions raised inside the try blocks come back as false or null rather than
 * propagating.
 */
using SmartShop.Core.Clients;
using SmartShop.Core.HelpersNew;
using SmartShop.Core.Models;
using SmartShop.Core.Models.Shopify.Models;
using VelvaTo.Core.Infra.Data;
using VelvaTo.Core.Infra.Objects;
using VelvaTo.Core.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Dynamic;
using System.Data;
using Newtonsoft.Json.Serialization;
using VelvaTo.Core.Business;
using VelvaTo.Core.Helpers;
using System.Collections.Concurrent;
using VelvaTo.Core.Infra.Objects.Filters;

namespace SmartShop.Core.ControllersNew.Stores.Shopify
{
    public partial class ShopifyController : IStore<IDocumentFilter>
    {
        /// <summary>
        /// Removes the media attached to a store product in two requests: it first reads the
        /// product's media ids, then sends them all in one productDeleteMedia mutation. Only the
        /// first 250 media are read, so a product with more keeps the rest after one call. idShop
        /// is the store's product id, and itemID only labels the log entries. Nothing is returned,
        /// so every problem, exceptions included, shows up only in the sync log.
        /// </summary>
        private void DeleteProductMedia(string idShop, string itemID)
        {
            ShopHelper sHelper = new ShopHelper();

            // A single log template serves both failure paths below, and only its Value is set
            // before each write.
            UX_SD_SyncLogsModel _sLog;
            _sLog = new UX_SD_SyncLogsModel()
            {
                Key1 = "SHOP",
                Key2 = SyncController.SyncGUID.ToString(),
                Entity = "Item",
                EntityID = itemID
            };

            try
            {
                var query = new GraphQLRequest()
                {
                    Query = @"
            query Product($productId: ID!) {
                product(id: $productId) {
                    media(first:250) {
                        edges {
                            node {
                                id
                            }
                        }
                    }
                }
            }
        "
                };
                query.Variables.productId = idShop;
                var response = client.Execute(Endpoint, JsonConvert.SerializeObject(query), eCommerce.Settings.Store.SecurityProtocol, eCommerce.Settings.Store.LogRequests).ToObject<Response>();

                // The delete runs only when the read returned no errors and a media list. Any
                // other reply is logged in the else branch instead.
                if (response.errors == null && response.data != null && response.data.product != null && response.data.product.media != null)
                {
                    var requestDelete = new GraphQLRequest()
                    {
                        Query = @"
            mutation productDeleteMedia($mediaIds: [ID!]!, $productId: ID!) {
                productDeleteMedia(mediaIds: $mediaIds, productId: $productId) {
                    deletedMediaIds userErrors {
                        field message
                    }
                }
            }
        "
                    };

                    // The flag stays false when the media list has no edges, so a product without
                    // media never triggers a delete request.
                    bool requestDeleteHasImages = false;
                    requestDelete.Variables.productId = idShop;
                    requestDelete.Variables.mediaIds = new List<string>();
                    response.data.product.media.edges.ForEach(fe => {
                        requestDeleteHasImages = true;
                        requestDelete.Variables.mediaIds.Add(fe.node.id);
                    });

                    if (requestDeleteHasImages)
                    {
                        var responseDelete = client.Execute(Endpoint, JsonConvert.SerializeObject(requestDelete), eCommerce.Settings.Store.SecurityProtocol, eCommerce.Settings.Store.LogRequests).ToObject<Response>();
                        // The store reports refused deletes as userErrors inside data, not as
                        // top-level errors. Only a non-empty list is logged, with its messages
                        // joined by commas.
                        if (responseDelete?.data?.ProductDeleteMedia?.userErrors != null && responseDelete != null)
                        {

                            if (responseDelete.data?.ProductDeleteMedia?.userErrors.Count > 0)
                            {
                                _sLog.Value = responseDelete?.data?.ProductDeleteMedia?.userErrors != null ?
                                    "DeleteProductMedia DeleteProductMediafields result error. Errors: " + string.Join(",", responseDelete.data.ProductDeleteMedia.userErrors.Select(s => s.message).ToArray())
                                    : "DeleteProductMediafields getVariantByID result empty";
                                ShopHelper.AddSyncLog(_sLog);
                            }
                        }
                    }
                }
                else
                {
                    // Top-level errors are logged with their messages. A reply with neither errors
                    // nor a product is logged as empty.
                    _sLog.Value = response.errors != null ?
                        "DeleteProductMedia GetProductsMediaFields result error. Errors: " + string.Join(",", response.errors.Select(s => s.message).ToArray())
                        : "DeleteProductMedia getVariantByID result empty";
                    ShopHelper.AddSyncLog(_sLog);
                }
            }
            catch (Exception ex)
            {
                // This entry is filed under the entity GetProductsMediaFields rather than the Item
                // entity used by the other writes, and it carries the stack trace.
                string innerSqlExceptionsMessages = ex.InnerException != null ? ex.InnerException.Message : string.Empty;
                UX_SD_SyncLogsModel _sLogErro = new UX_SD_SyncLogsModel();
                _sLogErro.Key1 = "SHOP";
                _sLogErro.Key2 = SyncController.SyncGUID.ToString();
                _sLogErro.Entity = "GetProductsMediaFields";
                _sLogErro.EntityID = itemID;
                _sLogErro.Value = "Error DeleteProductMedia. Message: " + ex.Message + ". InnerException: " + innerSqlExceptionsMessages + ". StackTrace: " + ex.StackTrace;
                ShopHelper.AddSyncLog(_sLogErro);
            }
        }

        /// <summary>
        /// Reads DocumentState by position: index 0 fills Status, 1 fills FinancialStatus and 2
        /// fills FulfillmentStatus, and any later entries are ignored. Null or empty entries become
        /// string.Empty. For ["open", null], Status becomes "open", FinancialStatus becomes empty
        /// and FulfillmentStatus is never assigned, so it keeps whatever the new filter starts
        /// with. NumberOfDay is copied to FilterDaysBack unchanged.
        /// </summary>
        private ShopifyDocumentStatusFilter LoadSaleFilter(StoreImportDocumentSettings filterToUse)
        {
            var returnFilter = new ShopifyDocumentStatusFilter();
            for (int i = 0; i < filterToUse.DocumentState.Count(); i++)
            {
                switch (i)
                {
                    case 0:
                        returnFilter.Status = !string.IsNullOrEmpty(filterToUse.DocumentState[i]) ? filterToUse.DocumentState[i] : string.Empty;
                        break;
                    case 1:
                        returnFilter.FinancialStatus = !string.IsNullOrEmpty(filterToUse.DocumentState[i]) ? filterToUse.DocumentState[i] : string.Empty;
                        break;
                    case 2:
                        returnFilter.FulfillmentStatus = !string.IsNullOrEmpty(filterToUse.DocumentState[i]) ? filterToUse.DocumentState[i] : string.Empty;
                        break;
                }
            }
            returnFilter.FilterDaysBack = filterToUse.NumberOfDay;

            return returnFilter;
        }

        /// <summary>
        /// Answers whether the collection still exists in the store. A non-empty idShop is checked
        /// directly. Otherwise the id comes from the family's mapping record, and a family without
        /// one is reported as missing without any request being sent. The result is true only when
        /// the store returns a collection whose id equals the id that was asked for.
        /// </summary>
        public bool ExistFamily(Family obj, string idShop)
        {
            Family family = obj as Family;
            try
            {
                string shopifyCollectionIDToUse = string.Empty;
                if (string.IsNullOrEmpty(idShop))
                {
                    // The family id is compared as text, and the first matching record wins when
                    // several match.
                    shopifyCollectionIDToUse = SyncController.UXSDExtraData.ToList().Where(x => x.Key1 == "SHOP" && x.Key2 == eCommerce.Settings.StoreID.ToString() && x.Entity == "Family" && x.EntityID == family.FamilyID.ToString())?.FirstOrDefault()?.Value;
                    if (shopifyCollectionIDToUse == null)
                    {
                        return false;
                    }
                }
                else
                {
                    shopifyCollectionIDToUse = idShop;
                }

                // The query asks only for id and title, and id is what the checks below compare.
                var query = new GraphQLRequest();
                query.Query = "query collection($id: ID!) {collection(id: $id) { id, title }}";
                query.Variables.id = shopifyCollectionIDToUse;

                var response = client.Execute(Endpoint, JsonConvert.SerializeObject(query), eCommerce.Settings.Store.SecurityProtocol, eCommerce.Settings.Store.LogRequests).ToObject<Response>();

                // Errors are logged but do not end the method, so the outcome still depends on
                // whether data holds the collection.
                if (response.errors?.Count > 0)
                {
                    ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                    {
                        Key1 = "SHOP",
                        Key2 = SyncController.SyncGUID.ToString(),
                        Entity = "Family",
                        EntityID = string.Format("{0}", family.FamilyID),
                        Value = "Erros retornados pelo shopify ao verificar se a familia existe: " + Environment.NewLine + string.Join<Error>(Environment.NewLine + "- ", response.errors)
                    });
                }

                // A missing collection and a collection answered under a different id both count
                // as not existing.
                if (response.data?.collection == null)
                {
                    return false;
                }
                else if (response.data?.collection?.id != shopifyCollectionIDToUse)
                {
                    return false;
                }

                return true;
            }
            catch (Exception)
            {
                // Exceptions give false without a log entry, so a failed request looks the same to
                // the caller as a missing collection.
                return false;
            }
        }

        /// <summary>
        /// Runs the same query as ExistFamily but takes the id only from the mapping record, and it
        /// returns the collection object (id and title) instead of a flag. Null stands for no
        /// mapping, no collection, a mismatched id, or any exception, including the one raised when
        /// the reply carries no data.
        /// </summary>
        public object GetFamily(Family obj)
        {
            Family family = obj as Family;
            try
            {
                string shopifyCollectionIDToUse = SyncController.UXSDExtraData.ToList().Where(x => x.Key1 == "SHOP" && x.Key2 == eCommerce.Settings.StoreID.ToString() && x.Entity == "Family" && x.EntityID == family.FamilyID.ToString())?.FirstOrDefault()?.Value;
                if (shopifyCollectionIDToUse == null)
                {
                    return null;
                }

                var query = new GraphQLRequest();
                query.Query = "query collection($id: ID!) {collection(id: $id) { id, title }}";
                query.Variables.id = shopifyCollectionIDToUse;

                var response = client.Execute(Endpoint, JsonConvert.SerializeObject(query), eCommerce.Settings.Store.SecurityProtocol, eCommerce.Settings.Store.LogRequests).ToObject<Response>();
                if (response.data.collection == null)
                {
                    return null;
                }
                else if (response.data.collection.id != shopifyCollectionIDToUse)
                {
                    return null;
                }
                return response.data.collection;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Creates or updates the family's collection. When isInsert is true it sends
        /// collectionCreate; when false it sends collectionUpdate addressed by the id in the
        /// family's mapping record. The title is the family description, and an image is attached
        /// when image sync is on and the upload succeeds. On success the collection id from the
        /// reply is passed to ShopHelper.UpdateUXSDExtraDataRecord, and that call's result is
        /// returned.
        /// </summary>
        public bool PostFamily(Family obj, bool isInsert, bool loadImages)
        {
            Family family = obj as Family;
            // isUpdate simply holds isInsert, so the branch below runs exactly when isInsert is
            // false, and that is when the update mutation replaces the create mutation.
            bool isUpdate = isInsert;
            List<string> imagesToUpload = new List<string>();

            var query = new GraphQLRequest();
            query.Query = @"mutation collectionCreate($input: CollectionInput!) { collectionCreate(input: $input) { collection { id } userErrors { message }}}";
            dynamic collectionProperty = new ExpandoObject();
            if (!isUpdate)
            {
                query.Query = @"mutation collectionUpdate($input: CollectionInput!) {  collectionUpdate(input: $input) { collection { id } userErrors { message }}}";
                // The update is addressed by the collection id stored in the family's mapping
                // record. Without such a record, the id sent is null.
                query.Variables.Input.id = SyncController.UXSDExtraData.ToList().Where(x => x.Key1 == "SHOP" && x.Key2 == eCommerce.Settings.StoreID.ToString() && x.Entity == "Family" && x.EntityID == family.FamilyID.ToString())?.FirstOrDefault()?.Value;
            }

            query.Variables.Input.title = family.Description;
            if (eCommerce.Settings.Sync.SyncImages) // Se estiver marcado para sincronizar imagens
            {
                string imageFileName = new ImagesController().GetFileNamesFromFamilyImageFileNameMask(family);

                if (!String.IsNullOrWhiteSpace(imageFileName))
                {
                    // When the upload fails or the file name is blank, the request still goes out,
                    // only without an image.
                    if (FTPController.UploadImages(new List<string> { imageFileName }, ref imagesToUpload, family.FamilyID.ToString()))
                    {
                        query.Variables.Input.image = new ExpandoObject();
                        // The source is the FTP base URL with its trailing slash removed, then
                        // "/", then the bare file name. For example, a base of ftpbase/ and a file
                        // images/f1.jpg give ftpbase/f1.jpg.
                        query.Variables.Input.image.src = eCommerce.Settings.FTP.URL.TrimEnd('/') + "/" + Path.GetFileName(imageFileName);
                    }
                }
            }

            try
            {
                string shopifyCollectionIDToUse = string.Empty;

                var response = client.Execute(Endpoint, JsonConvert.SerializeObject(query), eCommerce.Settings.Store.SecurityProtocol, eCommerce.Settings.Store.LogRequests).ToObject<Response>();
                // Top-level errors stop the method before either payload is read, so no id is
                // passed on.
                if (response.errors?.Count > 0)
                {
                    ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                    {
                        Key1 = "SHOP",
                        Key2 = SyncController.SyncGUID.ToString(),
                        Entity = "Family",
                        EntityID = family.FamilyID.ToString(),
                        Value = "Erro: " + string.Join<Error>(Environment.NewLine + "-", response.errors)
                    });

                    return false;
                }

                // Create and update replies sit under different fields, so each branch reads its
                // own userErrors and collection id.
                if (isInsert)
                {
                    if (response.data.collectionCreate.userErrors?.Count > 0)
                    {
                        ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                        {
                            Key1 = "SHOP",
                            Key2 = SyncController.SyncGUID.ToString(),
                            Entity = "Family",
                            EntityID = family.FamilyID.ToString(),
                            Value = "Erro: " + string.Join<UserError>(Environment.NewLine + "-", response.data.collectionCreate.userErrors)
                        });
                        return false;
                    }
                    else
                    {
                        shopifyCollectionIDToUse = response.data.collectionCreate.collection.id;
                    }

                }
                else
                {
                    if (response.data.collectionUpdate.userErrors?.Count > 0)
                    {
                        ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel() { 
                            Key1 = "SHOP",
                            Key2 = SyncController.SyncGUID.ToString(), 
                            Entity = "Family",
                            EntityID = family.FamilyID.ToString(),
                            Value = "Erro: " + string.Join<UserError>(Environment.NewLine + "-", response.data.collectionUpdate.userErrors)
                        });
                        
                        return false;
                    }

                    shopifyCollectionIDToUse = response.data.collectionUpdate.collection.id;
                }

                // This call differs from DeleteFamily's only in its first flag, which is false
                // here and true there. A blank id skips the call and falls through to return true.
                if (!string.IsNullOrWhiteSpace(shopifyCollectionIDToUse))
                {
                    return ShopHelper.UpdateUXSDExtraDataRecord(
                        new UX_SD_ExtraDataModel()
                        {
                            Entity = "Family",
                            EntityID = family.FamilyID.ToString(),
                            Value = shopifyCollectionIDToUse.ToString()
                        }, false, true, true, false, false
                    );
                }
            }
            catch (Exception ex)
            {
                // The exception message is logged together with the inner exception, when present.
                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel() { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = "Family", EntityID = family.FamilyID.ToString(), Value = string.Format("Erro: {0} {1}", ex.Message, ex.InnerException) });
                return false;
            }
            // Reached only without an exception; caught failures and logged response errors return false.
            return true;
        }

        /// <summary>
        /// Deletes the family's collection, addressed by idShop when one is given and otherwise by
        /// the id in the family's mapping record. With no mapping record, reading Value on the
        /// missing match throws, and the catch returns false before any request is sent. After a
        /// successful delete, the method returns the result of
        /// ShopHelper.UpdateUXSDExtraDataRecord.
        /// </summary>
        public bool DeleteFamily(Family obj, string idShop)
        {
            Family family = obj as Family;
            try
            {
                var query = new GraphQLRequest();
                query.Query = @"mutation collectionDelete($input: CollectionDeleteInput!) { collectionDelete(input: $input) { deletedCollectionId shop { id } userErrors { field message }}}";
                query.Variables.Input.id = string.IsNullOrEmpty(idShop) ? SyncController.UXSDExtraData.ToList().Where(x => x.Key1 == "SHOP" && x.Key2 == eCommerce.Settings.StoreID.ToString() && x.Entity == "Family" && x.EntityID == family.FamilyID.ToString()).FirstOrDefault().Value : idShop;

                var response = client.Execute(Endpoint, JsonConvert.SerializeObject(query), eCommerce.Settings.Store.SecurityProtocol, eCommerce.Settings.Store.LogRequests).ToObject<Response>();
                // A delete the store refuses keeps the mapping record and answers false.
                if (response.errors?.Count > 0 || response.data?.collectionDelete?.userErrors?.Count > 0)
                {
                    // Top-level error messages take precedence, and userErrors are logged only
                    // when there are none. The messages are joined by a line break and a dash.
                    ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel() { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = "Family", EntityID = family.FamilyID.ToString(), Value = "Erro: " + string.Join(Environment.NewLine + "-", response.errors?.Count > 0 ? response.errors.Select(s => s.message) : response.data.collectionDelete.userErrors.Select(s => s.message)) });
                    return false;
                }
                // The mapping record is written from the id that was sent.
                return ShopHelper.UpdateUXSDExtraDataRecord(
                        new UX_SD_ExtraDataModel()
                        {
                            Entity = "Family",
                            EntityID = family.FamilyID.ToString(),
                            Value = (string)query.Variables.Input.id
                        }, true, true, true, false, false
                    );
            }
            catch (Exception)
            {
                // Any exception, including a failed mapping lookup, ends as false without a log
                // entry.
                return false;
            }
        }
    }
}
