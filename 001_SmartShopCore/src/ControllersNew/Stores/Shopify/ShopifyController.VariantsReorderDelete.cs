/*
 * Sends Shopify GraphQL mutations that reorder a product's options and delete variants whose
 * option values are no longer wanted. Every failure is written to the sync log rather than thrown.
 * VariantsReorder sends the desired option order. VariantsDelete reads the options and variants in
 * an earlier productUpdate response and compares them with the desired options. It bulk-deletes
 * the variants that still carry unwanted values. Only when that delete returns an empty userErrors
 * list does it call VariantsDeleteExtraData, which prunes edges with no matching local variant and
 * updates their extra-data records. All three methods share the client, Endpoint, store settings
 * and SyncController.SyncGUID.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VelvaTo.Core.Models;
using SmartShop.Core.Models.Shopify.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SmartShop.Core.ControllersNew.Stores.Shopify
{
    public partial class ShopifyController : Models.IStore<Models.IDocumentFilter>
    {
        /// <summary>
        /// Sends options in the order of productOptions, with each option's values in their list
        /// order, for the product whose id is given. Errors reported by Shopify and exceptions both
        /// end up as sync log rows keyed by the item, so the caller never sees a failure.
        /// </summary>
        private void VariantsReorder(Item item, List<ProductOption> productOptions, string id)
        {
            try
            {
                MutationReorderOptionsVars mutationVars = new MutationReorderOptionsVars
                {
                    ProductId = id
                };

                GraphQLRequest<MutationReorderOptionsVars> graphQLRequest = new GraphQLRequest<MutationReorderOptionsVars>
                {
                    Query = @"mutation reorderOptions($options: [OptionReorderInput!]!, $productId: ID!) {
          productOptionsReorder(options: $options, productId: $productId) {
            userErrors {
              field
              message
              code
            }
            product {
              id
              options {
                id
                name
                values
                position
                optionValues {
                  id
                  name
                  hasVariants
                }
              }
              variants(first: 5) {
                nodes {
                  id
                  title
                  selectedOptions {
                    name
                    value
                  }
                }
              }
            }
          }
        }"
                };

                // The order of this loop decides the order sent to productOptionsReorder, so the
                // productOptions list must already be in the wanted order.
                productOptions.ForEach(productOption => {
                    MutationReorderOptionsVarsOption mutationReorderOptionsVarsOption = new MutationReorderOptionsVarsOption
                    {
                        Name = productOption.Option
                    };

                    // Only the value name is sent; values are identified by name, not by id.
                    mutationReorderOptionsVarsOption.Values.AddRange(productOption.Values.Select(x => new MutationReorderOptionsVarsOptionValue() { Name = x.Name }));

                    mutationVars.Options.Add(mutationReorderOptionsVarsOption);
                });

                graphQLRequest.Variables = mutationVars;

                // The dynamic result is cast to JObject below; any other shape makes the cast
                // throw, and the catch logs it.
                dynamic response = client.Execute(Endpoint, JsonConvert.SerializeObject(graphQLRequest), eCommerce.Settings.Store.SecurityProtocol, eCommerce.Settings.Store.LogRequests);

                MutationReorderOptionsVarsResult rootProducts = ((JObject)response).ToObject<MutationReorderOptionsVarsResult>();
                // Each user error becomes its own log row, with its field path joined by a newline
                // and a dash; for example, the fields options and 0 become "options", a newline,
                // then "-0".
                rootProducts?.Data?.ProductOptionsReorder?.UserErrors?.ForEach(x =>
                {
                    HelpersNew.ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                    {
                        Key1 = "SHOP",
                        Key2 = SyncController.SyncGUID.ToString(),
                        Entity = "Item",
                        EntityID = item.ItemID.ToString(),
                        Value = "Erro VariantsReorder. Message: " + x.message + ". userErrors: " + string.Join(Environment.NewLine + "-", x.field.Select(xError => xError))

                    });
                });
            }
            catch (Exception ex)
            {
                HelpersNew.ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = "Item",
                    EntityID = item.ItemID.ToString(),
                    Value = "Erro VariantsReorder: " + ex.Message
                });
            }
        }

        /// <summary>
        /// The result argument is the response of an earlier productUpdate call; it supplies the
        /// current Shopify options and variant edges, while productOptions holds the wanted state.
        /// </summary>
        private void VariantsDelete(Item item, List<dynamic> variants, List<ProductOption> productOptions, string id, Response result)
        {
            try
            {
                List<string> listVariantsToRemove = new List<string>();

                // If result or any step down to options is null, nothing is collected and no
                // delete request is made.
                result?.data?.productUpdate?.product?.options?.ForEach(shopifyOption =>
                {
                    // Find the desired option with the same name
                    ProductOption desiredOption = productOptions.FirstOrDefault(o => o.Option == shopifyOption.name);

                    // Shopify options with no desired option of the same name are skipped, so
                    // their values never cause deletions.
                    if (desiredOption != null)
                    {
                        // Collect the variants that use values not in desiredOption
                        shopifyOption.optionValues.ForEach(existingValue =>
                        {
                            // Example: Shopify Size has S, M and L, and the desired Size has S and
                            // M; every variant whose selectedOptions include Size = L is
                            // collected.
                            if (!desiredOption.Values.Any(v => v.Name == existingValue.name))
                            {
                                // Variants are matched on option name and value name together;
                                // the same id can be added more than once when it
                                // carries several unwanted values.
                                listVariantsToRemove
                                    .AddRange(result
                                        .data
                                        .productUpdate
                                        .product
                                        .variants
                                        .edges
                                        .Where(w => w.node.selectedOptions.Any(a => a.name == shopifyOption.name && a.value == existingValue.name))?
                                        .Select(s => s.node.id)
                                        .ToList());
                            }
                        });
                    }
                });

                // With nothing to remove, both the mutation and the extra-data cleanup are
                // skipped.
                if (listVariantsToRemove.Any())
                {
                    MutationBulkDeleteProductVariantsVars mutationVars = new MutationBulkDeleteProductVariantsVars
                    {
                        ProductId = id
                    };

                    GraphQLRequest<MutationBulkDeleteProductVariantsVars> graphQLRequest = new GraphQLRequest<MutationBulkDeleteProductVariantsVars>
                    {
                        Query = @"mutation bulkDeleteProductVariants($productId: ID!, $variantsIds: [ID!]!) {
          productVariantsBulkDelete(productId: $productId, variantsIds: $variantsIds) {
            product {
              id
              title
            }
            userErrors {
              field
              message
            }
          }
        }"
                    };

                    // Ids go through unchanged, including any duplicates gathered above.
                    mutationVars.VariantsIds.AddRange(listVariantsToRemove);

                    graphQLRequest.Variables = mutationVars;

                    dynamic response = client.Execute(Endpoint, JsonConvert.SerializeObject(graphQLRequest), eCommerce.Settings.Store.SecurityProtocol, eCommerce.Settings.Store.LogRequests);

                    MutationBulkDeleteProductVariantsVarsResult rootProducts = ((JObject)response).ToObject<MutationBulkDeleteProductVariantsVarsResult>();
                    rootProducts?.Data?.ProductVariantsBulkDelete?.UserErrors?.ForEach(x =>
                    {
                        HelpersNew.ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                        {
                            Key1 = "SHOP",
                            Key2 = SyncController.SyncGUID.ToString(),
                            Entity = "Item",
                            EntityID = item.ItemID.ToString(),
                            Value = "Erro VariantsDelete. Message: " + x.message + ". userErrors: " + string.Join(Environment.NewLine + "-", x.field.Select(xError => xError))

                        });
                    });

                    // Cleanup runs only when UserErrors is present and empty; a missing UserErrors
                    // list from an incomplete response also skips it.
                    if (rootProducts?.Data?.ProductVariantsBulkDelete?.UserErrors != null && !rootProducts.Data.ProductVariantsBulkDelete.UserErrors.Any())
                    {
                        // The edges list passed here belongs to result, so the removals inside
                        // VariantsDeleteExtraData change result as well.
                        VariantsDeleteExtraData(item, variants, result?.data?.productUpdate?.product?.variants?.edges);
                    }
                }
            }
            catch (Exception ex)
            {
                HelpersNew.ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = "Item",
                    EntityID = item.ItemID.ToString(),
                    Value = "Erro VariantsDelete: " + ex.Message
                });
            }
        }

        /// <summary>
        /// Returns without doing anything when either list is null. Exceptions are logged against
        /// the item rather than thrown.
        /// </summary>
        private static void VariantsDeleteExtraData(Item item, List<dynamic> variants, List<Edge> edges)
        {
            try
            {
                if (edges == null || variants == null)
                {
                    return;
                }

                // Matching edges are gathered first and removed afterwards, because removing from
                // edges while List.ForEach walks it would throw.
                List<Edge> edgesToRemove = new List<Edge>();

                edges
                .ForEach(edge =>
                {
                    // Edges without an id are kept, since they can't be matched.
                    string edgeId = edge.node.id?.ToString();
                    if (edgeId != null)
                    {
                        // The match is a substring test: an edge is kept when its id text contains
                        // the id of any local variant that has one, such as a longer global id
                        // that ends in the local id.
                        if (!variants.Any(v => v.id != null && edgeId.Contains(v.id.ToString())))
                        {
                            edgesToRemove.Add(edge);
                        }
                    }
                });

                edgesToRemove
                .ForEach(edge =>
                {
                    // Removes the edge from the shared list, then looks up the extra-data record
                    // by its id.
                    edges.Remove(edge);

                    // Records are matched by exact equality between Value and the edge's node id;
                    // edges with no such record are only removed from the list.
                    var uxsdExtraDataObj = SyncController.UXSDExtraData.FirstOrDefault(w => w.Value == edge.node.id);
                    if (uxsdExtraDataObj != null)
                    {
                        HelpersNew.ShopHelper.UpdateUXSDExtraDataRecord(uxsdExtraDataObj, true, true, true, false, false);
                    }
                });
            }
            catch (Exception ex)
            {
                HelpersNew.ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = "Item",
                    EntityID = item.ItemID.ToString(),
                    Value = "Erro VariantsDeleteExtraData: " + ex.Message
                });
            }
        }
    }
}
