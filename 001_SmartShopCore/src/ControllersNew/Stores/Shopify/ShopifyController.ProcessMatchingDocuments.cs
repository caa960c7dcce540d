/*
 * Fetches Shopify orders through the configured sale filter, keeps those that match a location and
 * channel relation, and logs why each other order was dropped. The kept orders are split into
 * chunks of Models.Store.maxDocuments. Each chunk is optionally narrowed to the requested order
 * numbers and then processed in parallel, where each order becomes a single-item DocumentModel
 * saved with its own DataBaseContext. A failure on one order is logged and skipped. Any failure
 * before the per-order work is logged and ends the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ShopifySharp;
using ShopifySharp.Lists;
using SmartShop.Core.Models;
using SmartShop.Core.Models.Shopify;
using SmartShop.Core.Services.Shopify;

namespace SmartShop.Core.ControllersNew.Stores.Shopify
{
    public partial class ShopifyController : IStore<IDocumentFilter>
    {
        /// <summary>
        /// Results are only saved and logged, never returned. When orderIds is null or holds only
        /// blank entries, every order with a positive total and an order number is imported.
        /// Otherwise only orders whose number text appears in orderIds are imported.
        /// </summary>
        void ProcessMatchingDocumentsOnShopify(List<string> orderIds)
        {
            try
            {
                ProductService productService =new ProductService(eCommerce.Settings.Store.URL, eCommerce.Settings.Store.AccessField1);
                // SecurityProtocol is a process-wide static, so setting TLS 1.2 here also affects
                // every later connection in the process, not just the Shopify calls.
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

                //Export By Any Other filter
                var filter = LoadSaleFilter((DocumentFilterShopify)eCommerce.Settings.Import.Store.DocumentToImport);

                // A result that is not a ListResult<Order> throws InvalidCastException, which the
                // outer catch logs before ending the method.
                var documents = (ListResult<Order>)GetDocuments(filter);

                var relations = eCommerce.Settings.Import.Store.DocumentToImport?.DocumentToImportRelationLocationChannels;

                // This unfiltered copy is kept so the dropped orders can be worked out and logged
                // below.
                var allOrdersList = documents.Items?.ToList() ?? new List<Order>();

                List<Order> documentsFiltered;
                // An order passes when any one relation matches both its location and its channel.
                // An order with null Fulfillments is always dropped here, even when the relation
                // has no location. Example: a relation with Location 5 and Channels ["web"], and
                // an order with no LocationId, a fulfillment at location 5 and SourceName "Web".
                // The order passes because the fulfillment location matches and the channel
                // comparison ignores case.
                if (relations != null && relations.Any())
                {
                    // Filter by EITHER location matching both:
                    // 1. Fulfillment locations (for fulfilled orders - GSN, shipped/delivered)
                    // 2. Order location (fallback for unfulfilled orders)
                    // Then apply channel filter
                    documentsFiltered = documents.Items.Where(feBatch =>
                        feBatch != null &&
                        feBatch.Fulfillments != null &&
                        relations.Any(rel =>
                            (
                                // Location filter: no location on the relation passes; otherwise check EITHER order location OR fulfillment locations
                                !rel.Location.HasValue ||
                                feBatch.Fulfillments.Any(f => f.LocationId == rel.Location.Value) ||
                                (feBatch.LocationId.HasValue && feBatch.LocationId.Value == rel.Location.Value)
                            ) &&
                            // Channel filter: Channels must be specified and contain the order source
                            rel.Channels != null &&
                            feBatch.SourceName != null &&
                            rel.Channels.Contains(feBatch.SourceName, StringComparer.OrdinalIgnoreCase)
                        )
                    ).ToList();
                }
                else
                {
                    // No location filter specified - use all documents
                    documentsFiltered = documents.Items?.ToList() ?? new List<Order>();
                }

                // Log filtered out orders
                var filteredOutOrders = allOrdersList.Except(documentsFiltered).ToList();
                // The reasons are worked out again, separately from the filter, and per check
                // rather than per relation. So the reason text can be empty, for example for an
                // order dropped only because its Fulfillments is null or its SourceName is null.
                foreach (var order in filteredOutOrders)
                {
                    // This list is used both for the location check below and for the log line. It
                    // stays null when the order has no fulfillments.
                    var fulfillmentLocations = order?.Fulfillments?.Where(f => f.LocationId.HasValue).Select(f => f.LocationId.Value).Distinct().ToList();
                    var reasonList = new List<string>();

                    // Location filter
                    if (relations != null && relations.Any(rel => rel.Location.HasValue))
                    {
                        var orderLocation = order?.LocationId;
                        // The location reason is added only when neither the order's own location
                        // nor any of its fulfillment locations equals a location set on some
                        // relation.
                        if (!(orderLocation.HasValue && relations.Any(rel => rel.Location.HasValue && rel.Location.Value == orderLocation.Value)) &&
                            (fulfillmentLocations == null || !relations.Any(rel => rel.Location.HasValue && fulfillmentLocations.Contains(rel.Location.Value))))
                        {
                            reasonList.Add("Location not matched (order nor fulfillments)");
                        }
                    }

                    // Channel filter
                    if (relations != null && order?.SourceName != null &&
                        !relations.Any(rel => rel.Channels != null && rel.Channels.Contains(order.SourceName, StringComparer.OrdinalIgnoreCase)))
                    {
                        reasonList.Add("Channel not matched");
                    }

                    // One Info entry is written per dropped order. Missing values print as empty
                    // text, or as "none" for fulfillment locations.
                    eCommerce.SmartApp.Logger.Info("Order filtered out by Location/Channel filter | " +
                        $"OrderId: {order?.Id} | " +
                        $"OrderNumber: {order?.OrderNumber} | " +
                        $"OrderLocation: {order?.LocationId} | " +
                        $"FulfillmentLocations: {(fulfillmentLocations != null ? string.Join(",", fulfillmentLocations) : "none")} | " +
                        $"Source: {order?.SourceName} | " +
                        $"Reason: {string.Join("; ", reasonList)}");
                }


                // Grouping by index divided by maxDocuments splits consecutive orders into
                // batches. For example, with maxDocuments 50, 120 orders become chunks of 50, 50
                // and 20. A zero maxDocuments throws DivideByZeroException, which the outer catch
                // logs.
                List<List<Order>> ordersChunks = (from order in documentsFiltered.Select((x, i) => new {Index = i, Value = x})
                    group order.Value by order.Index / Models.Store.maxDocuments
                    into x select x.ToList()).ToList();

                foreach (List<Order> orders in ordersChunks)
                {
                    IEnumerable<Order> filteredOrders = null;
                    // A list that holds only null or empty strings counts as no id filter.
                    if (orderIds == null || !orderIds.Any(x => !string.IsNullOrEmpty(x)))
                    {
                        // Orders with a missing or zero total, or with no order number, are
                        // skipped in this branch.
                        filteredOrders = orders.Where(x => x.TotalPrice.HasValue && x.TotalPrice.Value > 0).Where(x => x.OrderNumber != null);
                    }
                    else
                    {
                        // The id branch applies no price check. Orders without a number are
                        // compared as an empty string.
                        filteredOrders = orders.Where(w => orderIds.Contains(w.OrderNumber.HasValue
                            ? w.OrderNumber.ToString()
                            : string.Empty));
                    }


                    // Orders within one chunk run concurrently, but Parallel.ForEach blocks until
                    // the chunk is done, so chunks are processed one after another. Every variable
                    // declared inside this body is local to one order.
                    Parallel.ForEach(filteredOrders, order =>
                    {
                        try
                        {
                            // The trimmed note SKU is null when the helper returns null. A
                            // non-null value overrides the line item SKU further down.
                            var dataNotes = GetSellerSKUFromNote(order.Note)?.Trim();

                            eCommerce.SmartApp.LoggerClient.Info("SKU from Note", $"Note SKU: {dataNotes}");



                            // Only the first line item supplies the SKU fallback and the
                            // description. The weight, however, covers all line items.
                            var lineitem = order.LineItems?.FirstOrDefault();

                            double weight = 0;

                            

                            eCommerce.SmartApp.LoggerClient.Info("Variant Data", $"SKU: {order.LineItems?.FirstOrDefault().Sku}");
                            if (order.LineItems != null)
                            {
                                foreach (var orderItem in order.LineItems)
                                {
                                    // The weight is the sum of grams times quantity over all line
                                    // items. For example, an item of 250 g with quantity 2 plus an
                                    // item of 300 g with quantity 1 gives 800. Items with null
                                    // Grams add nothing.
                                    var grams = orderItem?.Grams;

                                    eCommerce.SmartApp.LoggerClient.Info("Variant Data", $"Grams: {grams}");
                                    if (grams != null)
                                        weight += grams.Value * orderItem.Quantity.Value;
                                }
                            }
                            


                            // Orders with no line items are skipped without being saved or logged.
                            if (lineitem != null)
                            {
                                // A warehouse is looked up only when a partner is found. A partner
                                // with a null Id is looked up with code 0.
                                var partner = GetPartnerFiltered(order);
                                var warehouse = partner != null
                            ? WarehouseService.GetWarehouseByCode(partner.Id ?? 0, eCommerce.SmartApp.Settings.ToListGlobalReferenceExternalCode.Select(x => x.Id).ToList()) : null;

                                SmartShop.Core.Models.DocumentModel entity = new SmartShop.Core.Models.DocumentModel
                                {
                                    id = 0,
                                    CustomId = order.Id.ToStringOrEmpty().TryMaxStringLength(100),
                                    ConsecutiveWithoutControl = (order.OrderNumber?.ToString() ?? "").TryMaxStringLength(100),
                                    DocumentDate = order.CreatedAt.Value.ToUniversalTime(),
                                    RelatedDocumentsId = null,
                                    IdPartner = partner?.Id,
                                    IdPartnerDestination = partner?.Id,
                                    IdWarehouse = warehouse?.Id,
                                    IdWarehouseDestination = warehouse?.Id,
                                    IdDocumentType = eCommerce.Settings.Import.Store.DocumentToImport.DocumentType.Value,
                                    ExternalReference = new List<SmartShop.Core.Models.ExternalReference>
                            {
                                new SmartShop.Core.Models.ExternalReference
                                {
                                    // The external reference with code "S" carries the order's
                                    // financial status as text.
                                    Code = "S",
                                    Reference = order.FinancialStatus.ToStringOrEmpty()
                                }
                            },
                                    Notes = new List<SmartShop.Core.Models.Notes>(),
                                    CreatedOnClient = DateTime.Now.Date,
                                    LastUpdatedOnClient = DateTime.Now.Date,
                                    Items = new List<SmartShop.Core.Models.DocumentItem>
                            {
                                new DocumentItem()
                                {
                                    // Every document gets exactly one item with quantity 1 and
                                    // zero cost and price. When note text exists and Validate with
                                    // the "wt" predicate returns true, the SKU is picked by weight
                                    // tier: 800 gives WT-700, 500 gives WT-400 and 399 gives
                                    // CTN-11. Otherwise the note text is used, capped at 100
                                    // characters. With no note, the first line item's SKU is used.
                                    Cost = 0,
                                    Quantity = 1,
                                    IdCompositeSKU = null,
                                    Deleted = false,
                                    SKU = dataNotes != null ?
                                    ( dataNotes.Validate(kp=> kp.Equals("wt"))
                                    ? weight   >= 700 ? "WT-700" : weight   >= 400 ? "WT-400" : "CTN-11"
                                    : dataNotes.TryMaxStringLength(100) ) : (lineitem.Sku ?? "").TryMaxStringLength(100),
                                    SKUDescription = (lineitem.Name ?? "").TryMaxStringLength(300),
                                    Price = 0,
                                    DeliveryDate = order.CreatedAt.Value.ToUniversalTime(),
                                    Notes = new List<string>
                                    {
                                        $"Order Number: {order.OrderNumber}"
                                    },
                                    Tags = new List<string>(),
                                    Weight = weight,
                                    PriceLevel = null,
                                }
                            },
                                    Weight = weight,
                                    TrackingNumber = null,
                                };

                                // Each order opens and disposes its own context, so parallel
                                // iterations never share one.
                                using (DataBaseContext context = new DataBaseContext())
                                {
                                    DocumentService.SaveDocument(entity, context, false);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // The error is written to both loggers with the Shopify order id, and
                            // the other orders keep processing.
                            eCommerce.SmartApp.LoggerClient.Error(ex, $"Error on OrderId: {order.Id}");
                            eCommerce.SmartApp.Logger.Error(ex);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // Failures in loading the filter, fetching, filtering or chunking end the run
                // here. Orders already saved in earlier chunks stay saved.
                eCommerce.SmartApp.Logger.Error(ex);
            }
        }
    }
}
