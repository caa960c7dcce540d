/*
 * Pushes the variant prices, barcodes, tax and inventory settings of one inventory item to a
 * Shopify product. The product is found through the REST product service using the store domain
 * and key. The variants are then sent in one GraphQL bulk update through the shared client and
 * Endpoint. Each outcome, including a failure, is reported through Log rather than returned.
 */
using SmartShop.Core.Models;
using SmartShop.Core.Models.Shopify.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SmartShop.Core.Controllers.Stores.Shopify
{
    public partial class ShopifyController : IStore<IDocumentFilter>
    {
        /// <summary>
        /// For one inventory item, finds the single store product whose title matches the item's
        /// trimmed description, builds variant updates from its retailing data, then sends them.
        /// </summary>
        public async Task UpdateProductPrices(InventoryItem item)
        {
            try
            {
                var productService = new ShopifySharp.ProductService(StoreDomain, StoreKey);
                // Only the id and variants fields are requested, since just the product id is used
                // below.
                var products = await productService.ListAsync(new ShopifySharp.Filters.ProductFilter
                {
                    Fields = "id,variants",
                    Title = item.ADescript.Trim()
                });

                // An update runs only when exactly one product comes back, so a missing or
                // duplicated title is logged and skipped.
                if (products.Count() == 0)
                    Log("No match found!");
                else if (products.Count() > 1)
                    Log("No match found! (More than one Item found with that name)");
                else
                {
                    ShopifySharp.Product product = products.FirstOrDefault();
                    
                    var productVariantsCreateUpdate = new ProductVariantsCreateUpdate
                    {
                        Variants = new List<ProductVariantsCreateUpdateVariant>()
                    };

                    // Variants from every retailing entry are merged into a single update list
                    // aimed at the one matched product.
                    foreach (var awr in item.AdvancedWebRetailing)
                    {
                        ((IEnumerable<dynamic>)awr.variants).ToList().ForEach(feVariant =>
                        {
                            // SendCompareAtPrice is true when either price sync setting is on.
                            var productVariantsCreateUpdateVariant = new ProductVariantsCreateUpdateVariant
                            {
                                Barcode = feVariant.barcode,
                                InventoryItem = new ProductVariantsCreateUpdateInventoryItem
                                {
                                    Tracked = feVariant.inventoryItem.tracked,
                                    Sku = feVariant.sku
                                },
                                TaxCode = feVariant.taxCode,
                                Taxable = feVariant.taxable,
                                Price = feVariant.price,
                                CompareAtPrice = feVariant.compareAtPrice,
                                SendCompareAtPrice = (eCommerce.Settings.Sync.SyncPrices || eCommerce.Settings.Sync.SyncPricesV2)
                            };

                            // An empty or missing id leaves Id unset on the variant.
                            if (!string.IsNullOrEmpty(feVariant.id))
                                productVariantsCreateUpdateVariant.Id = feVariant.id;

                            // A null or zero weight adds no measurement, so the stored weight is
                            // not sent for that variant.
                            if (feVariant.weight != null && feVariant.weight != 0)
                            {
                                productVariantsCreateUpdateVariant.InventoryItem.Measurement = new Measurement
                                {
                                    weight = new Weight
                                    {
                                        unit = feVariant.weightUnit,
                                        value = feVariant.weight
                                    }
                                };
                            }

                            // The variant is read as a dictionary so that a missing
                            // inventoryPolicy key is skipped instead of throwing on dynamic member
                            // access.
                            if (((IDictionary<string, object>)feVariant).TryGetValue("inventoryPolicy", out object inventoryPolicy))
                                productVariantsCreateUpdateVariant.InventoryPolicy = feVariant.inventoryPolicy;

                            // Option values pair by position, so awr.options ["Size","Color"] with
                            // variant options ["M","Red"] gives Size=M and Color=Red. The variant
                            // needs at least as many options as the entry, or the indexing throws
                            // into the catch below.
                            if (awr.options.Any())
                            {
                                var optionValues = new List<OptionValue>();
                                for (int i = 0; i < awr.options.Count(); i++)
                                {
                                    optionValues.Add(new OptionValue
                                    {
                                        OptionName = awr.options[i],
                                        Name = feVariant.options[i]
                                    });
                                }
                                productVariantsCreateUpdateVariant.OptionValues = optionValues;
                            }

                            productVariantsCreateUpdate.Variants.Add(productVariantsCreateUpdateVariant);
                        });
                    }
                    productVariantsCreateUpdate.ProductId = $"gid://shopify/Product/{product.Id.Value}";
                    // The request carries the bulk-update query with the built object as its
                    // variables, and the JSON reply is mapped onto the result type.
                    var response = ((Newtonsoft.Json.Linq.JObject)client.Execute(Endpoint, Newtonsoft.Json.JsonConvert.SerializeObject(new GraphQLRequest<ProductVariantsCreateUpdate> { Query = ShopifyCommands.ProductVariantsBulkUpdate, Variables = productVariantsCreateUpdate }), eCommerce.Settings.Store.SecurityProtocol, eCommerce.Settings.Store.LogRequests)).ToObject<ProductVariantsCreateUpdateResult>();
                    // User errors are logged as a comma-joined list of their messages. Any other
                    // reply is logged as a success.
                    if (response?.Data?.ProductVariantsBulkUpdate?.UserErrors?.Count > 0)
                        Log("Prices not updated: '" + item.ADescript.Trim() + "'. Errors: " + string.Join(",", response.Data.ProductVariantsBulkUpdate.UserErrors.Select(s => s.message)));
                    else
                        Log("Updated Prices: '" + item.ADescript.Trim() + "'.");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown, so the caller's task completes normally
                // even when the update fails.
                Log(ex);
            }
        }
    }
}
