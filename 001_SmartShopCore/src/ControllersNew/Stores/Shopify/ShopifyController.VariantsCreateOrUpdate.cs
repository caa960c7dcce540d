/*
 * Sends a batch of product variants to the shop in one GraphQL mutation and records the ids the
 * shop returns. The caller supplies the query text, the product id and the variants as dynamic
 * objects. Each variant is copied into a typed request, with up to two option values paired with
 * the product's option names. After the call, user errors are written to the sync log. Otherwise
 * each returned variant is matched back to its input by SKU, its id is stored as a "Variation"
 * extra-data record and written onto the input object, and the returned ids go to UpdateStocksV2.
 */
using VelvaTo.Core.Models;
using SmartShop.Core.HelpersNew;
using SmartShop.Core.Models;
using SmartShop.Core.Models.Shopify.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace SmartShop.Core.ControllersNew.Stores.Shopify
{
    public partial class ShopifyController : IStore<IDocumentFilter>
    {
        ///<summary>Pode ser usado para atualizar as variações dos itens.</summary>
        private void VariantsCreateOrUpdate(Item item, List<dynamic> variants, List<string> options, string id, string productVariantsQuery)
        {
            // A failure here, such as a missing member on a dynamic variant or a failed request,
            // is logged against the item and not rethrown, so the caller cannot tell success from
            // failure.
            try
            {
                var request = new ProductVariantsCreateUpdate()
                {
                    ProductId = id,
                    Variants = new List<ProductVariantsCreateUpdateVariant>()
                };

                // The mutation comes from the caller's query. The result handling below reads both
                // the bulk update and the bulk create payloads, so either query fits.
                var reqGraphql = new GraphQLRequest<ProductVariantsCreateUpdate>
                {
                    Query = productVariantsQuery
                };

                variants.ForEach(feVariant =>
                {
                    // Each dynamic variant must expose barcode, inventoryItem.tracked, sku,
                    // taxCode, taxable, price, compareAtPrice, id and weight. Reading a member it
                    // lacks throws, which aborts the whole batch through the outer catch.
                    var obj = new ProductVariantsCreateUpdateVariant
                    {
                        Barcode = feVariant.barcode,
                        InventoryItem = new ProductVariantsCreateUpdateInventoryItem
                        {
                            Tracked = feVariant.inventoryItem.tracked,
                            Sku = feVariant.sku,
                        },
                        TaxCode = feVariant.taxCode,
                        Taxable = feVariant.taxable,
                        Price = (decimal?)feVariant.price,
                        CompareAtPrice = feVariant.compareAtPrice,
                    };

                    // A variant with no id is sent without one, and that is what marks it as new
                    // here.
                    if (!string.IsNullOrEmpty(feVariant.id))
                        obj.Id = feVariant.id;

                    // A null or zero weight leaves Measurement unset, so the serializer drops it
                    // from the payload. weightUnit is read only when a weight is sent.
                    if (feVariant.weight != null && feVariant.weight != 0)
                    {
                        obj.InventoryItem.Measurement = new Measurement()
                        {
                            weight = new Weight()
                            {
                                unit = feVariant.weightUnit,
                                value = feVariant.weight
                            }
                        };
                    }

                    // Optional keys are probed through the dictionary view. A variant without
                    // inventoryPolicy is then sent without it, instead of failing in the dynamic
                    // binder.
                    if (((IDictionary<string, object>)feVariant).TryGetValue("inventoryPolicy", out object inventoryPolicy))
                        obj.InventoryPolicy = feVariant.inventoryPolicy;

                    // The quantities per location go only with a variant being created; the shop
                    // takes them on create only, and UpdateStocksV2 below sets them on update.
                    if (string.IsNullOrEmpty(feVariant.id) && ((IDictionary<string, object>)feVariant).TryGetValue("inventoryQuantities", out object inventoryQuantities))
                        obj.InventoryQuantities = feVariant.inventoryQuantities;

                    //Adicionar as opções

                    if (options.Any())
                    {
                        // Only the first two option names are used, and any further names are
                        // ignored. The variant's options are read by position, so options[0] pairs
                        // with the variant's options[0], for example "Color" with "Red". A variant
                        // with fewer values than the names used throws here.
                        obj.OptionValues = new List<OptionValue>()
                        {
                            new OptionValue()
                            {
                                OptionName = options[0],
                                Name = feVariant.options[0],
                            }
                        };

                        if (options.Count >= 2)
                        {
                            obj.OptionValues.Add(new OptionValue()
                            {
                                OptionName = options[1],
                                Name = feVariant.options[1],
                            });
                        }
                    }

                    request.Variants.Add(obj);
                });

                // Existem variações para criar ou atualizar
                if (request?.Variants != null && request.Variants.Any())
                {
                    // Variables are attached only when there is something to send. An empty
                    // variant list skips the request entirely.
                    reqGraphql.Variables = request;

                    // Null fields, and fields at their type's default such as a false bool or a
                    // zero number, are left out of the JSON. Unset values like a missing Id or
                    // Measurement therefore never reach the shop.
                    var response = ((JObject)client.Execute(Endpoint, JsonConvert.SerializeObject(reqGraphql, new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        DefaultValueHandling = DefaultValueHandling.Ignore
                    }), eCommerce.Settings.Store.SecurityProtocol, eCommerce.Settings.Store.LogRequests)).ToObject<ProductVariantsCreateUpdateResult>();

                    // A user error in either payload sends the whole response to logging. In that
                    // case none of the returned variants are mapped or passed on to
                    // UpdateStocksV2.
                    if (response != null && (response.Data?.ProductVariantsBulkUpdate?.UserErrors?.Count > 0 || response.Data?.ProductVariantsBulkCreate?.UserErrors?.Count > 0))
                    {
                        #region LOGS
                        // One log entry is written per user error, with its field path joined by
                        // newline-dash separators.
                        response.Data?.ProductVariantsBulkUpdate?.UserErrors?.ForEach((x) =>
                        {
                            ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                            {
                                Key1 = "SHOP",
                                Key2 = SyncController.SyncGUID.ToString(),
                                Entity = "Item",
                                EntityID = item.ItemID.ToString(),
                                Value = "Erro ProductVariantsBulkUpdate. storeImage.src: " + x.message + ". userErrors: " + String.Join(Environment.NewLine + "-", x.field.Select(xErrorImage => xErrorImage)),
                            });
                        });

                        response.Data?.ProductVariantsBulkCreate?.UserErrors?.ForEach((x) =>
                        {
                            ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                            {
                                Key1 = "SHOP",
                                Key2 = SyncController.SyncGUID.ToString(),
                                Entity = "Item",
                                EntityID = item.ItemID.ToString(),
                                Value = "Erro ProductVariantsBulkCreate. storeImage.src: " + x.message + ". userErrors: " + String.Join(Environment.NewLine + "-", x.field.Select(xErrorImage => xErrorImage)),
                            });
                        });
                        #endregion
                    }
                    else
                    {
                        response?.Data?.ProductVariantsBulkUpdate?.ProductVariants.ForEach((fe) =>
                        {
                            // If the input has duplicate SKUs, every returned variant maps to the
                            // first of them. A returned variant whose SKU matches no input is
                            // skipped.
                            var matchingData = variants.FirstOrDefault(fod => fod.sku == fe.InventoryItem?.sku);//Usar o SKU como matcher.

                            if (matchingData != null)
                            {
                                // The record key joins the item, color and size ids, and the value
                                // is the shop's variant id. For example, item 42, color 3 and size
                                // 7 give "42-3-7".
                                var store_reference = new UX_SD_ExtraDataModel()
                                {
                                    Entity = "Variation",
                                    EntityID = string.Format("{0}-{1}-{2}", item.ItemID.ToString(), matchingData.colorId, matchingData.sizeId),
                                    Value = fe.Id
                                };

                                ShopHelper.UpdateUXSDExtraDataRecord(store_reference, false, true, true, false, false);

                                // Writing the id back onto the input object lets the caller see
                                // the shop ids in the same list after this returns.
                                matchingData.id = fe.Id;
                            }
                        });

                        var updatedVariants = response?.Data?.ProductVariantsBulkUpdate?.ProductVariants?.Select(s => s.Id).ToList();

                        if (updatedVariants != null)
                        {
                            // The ids of all returned variants are passed, including any that
                            // found no SKU match above.
                            UpdateStocksV2(true, updatedVariants);
                        }

                        //Ajustar o campo ID das Variações em anexo.
                        response?.Data?.ProductVariantsBulkCreate?.ProductVariants.ForEach((fe) =>
                        {
                            var matchingData = variants.FirstOrDefault(fod => fod.sku == fe.InventoryItem?.sku);//Usar o SKU como matcher.

                            if (matchingData != null)
                            {
                                var store_reference = new UX_SD_ExtraDataModel()
                                {
                                    Entity = "Variation",
                                    EntityID = string.Format("{0}-{1}-{2}", item.ItemID.ToString(), matchingData.colorId, matchingData.sizeId),
                                    Value = fe.Id
                                };

                                ShopHelper.UpdateUXSDExtraDataRecord(store_reference, false, true, true, false, false);

                                matchingData.id = fe.Id;
                            }
                        });

                        var createdVariants = response?.Data?.ProductVariantsBulkCreate?.ProductVariants?.Select(s => s.Id).ToList();

                        if (createdVariants != null)
                        {
                            // As with updates, every id the create returned is passed on, whether
                            // or not it matched an input SKU.
                            UpdateStocksV2(true, createdVariants);
                        }
                    }
                }
            }
            catch (Exception erro)
            {
                // Only the exception message is kept, keyed by the current sync GUID and the item
                // id.
                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = "Item",
                    EntityID = item.ItemID.ToString(),
                    Value = "Erro VariantsCreateOrUpdate: " + erro.Message
                });
            }
        }
    }
}
