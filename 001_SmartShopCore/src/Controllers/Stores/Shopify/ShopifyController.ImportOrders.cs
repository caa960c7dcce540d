/*
 * Loads Shopify orders either by the order numbers given or through the configured sale filter,
 * and keeps those that match a configured location/channel relation. Each excluded order is logged
 * along with the reasons found. The kept orders go to ImportOrder in batches of 50: batches run
 * one after another, and the orders inside a batch run in parallel, all sharing the caller's
 * concurrent bag. Any exception is logged and swallowed, so the caller gets no error and the bag
 * may be only partly filled.
 */
using ADODB;
using Dapper;
using eCommerce;
using eCommerce.Models;
using Newtonsoft.Json;
using S50cBO22;
using S50cBO22.Documents;
using VelvaTo.Core.Models;
using SmartShop.Core.Models;
using SmartShop.Core.Models.Shopify;
using SmartShop.Core.Models.Shopify.Models;
using SmartShop.Core.MSSQL;
using SmartShop.Core.Services.Shopify;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace SmartShop.Core.Controllers.Stores.Shopify
{
    /// <summary>
    /// Shopify Controller
    /// </summary>
    public partial class ShopifyController : IStore<IDocumentFilter>
    {
        private void ImportOrders(List<string> orderIds, ConcurrentBag<ItemTransactionGroup> listItemTransactionGroup)
        {
            try
            {
                var productService = new ProductService(Settings.Store.URL, Settings.Store.AccessField1);
                // This is a static, process-wide setting, and it is made before any store request
                // below is sent.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                List<ShopifySharp.Order> orders;
                // Direct lookup is used only when the list is non-empty and every id is non-blank;
                // a single blank id switches to the filtered listing.
                if (orderIds != null && orderIds.Any() && orderIds.All(id => !string.IsNullOrWhiteSpace(id)))
                {
                    orders = GetOrdersByOrderNumbers(orderIds);
                }
                else
                {
                    // The result of GetDocuments is cast to a Shopify list result, and a null
                    // Items collection becomes an empty list.
                    orders = ((ShopifySharp.Lists.ListResult<ShopifySharp.Order>)GetDocuments(LoadSaleFilter(Settings.Import.Store.DocumentToImport))).Items?.ToList()
                             ?? new List<ShopifySharp.Order>();
                }

                var relations = Settings.Import.Store.DocumentToImport?.DocumentToImportRelationLocationChannels;

                // An order is kept when one relation matches both location and channel. A relation
                // with no Location matches any location; otherwise a fulfillment location or the
                // order's own LocationId must equal it. SourceName must appear in that relation's
                // Channels, ignoring case. Example: relation {Location 5, Channels ["web"]} keeps
                // an order with LocationId 5 and SourceName "Web". When relations exist, null
                // orders and orders without Fulfillments are dropped.
                var filteredOrders = relations == null || !relations.Any()
                    ? orders
                    : orders.Where(order => order != null && order.Fulfillments != null && relations.Any(rel =>
                            (!rel.Location.HasValue
                             || order.Fulfillments.Any(f => f.LocationId == rel.Location)
                             || order.LocationId.HasValue && order.LocationId.Value == rel.Location.Value)
                            && rel.Channels != null && order.SourceName != null
                            && rel.Channels.Contains(order.SourceName, StringComparer.OrdinalIgnoreCase)))
                        .ToList();

                foreach (var order in orders.Except(filteredOrders).ToList())
                {
                    var fulfillmentLocations = order?.Fulfillments?
                        .Where(f => f.LocationId.HasValue)
                        .Select(f => f.LocationId.Value)
                        .Distinct()
                        .ToList();

                    var reasons = new List<string>();

                    // These checks look at location and channel separately across all relations,
                    // so the logged reason list can be empty.
                    if (relations != null && relations.Any(r => r.Location.HasValue))
                    {
                        var orderLocation = order?.LocationId;
                        var locationMatched = orderLocation.HasValue && relations.Any(r => r.Location == orderLocation)
                                              || fulfillmentLocations != null && relations
                                                  .Where(r => r.Location.HasValue)
                                                  .Any(r => fulfillmentLocations.Contains(r.Location.Value));
                        if (!locationMatched)
                            reasons.Add("Location not matched (order nor fulfillments)");
                    }

                    if (relations != null && order?.SourceName != null
                        && !relations.Any(r => r.Channels != null && r.Channels.Contains(order.SourceName, StringComparer.OrdinalIgnoreCase)))
                    {
                        reasons.Add("Channel not matched");
                    }

                    SmartApp.Logger.Info("Order filtered out by Location/Channel filter | " +
                                         $"OrderId: {order?.Id} | " +
                                         $"OrderNumber: {order?.OrderNumber} | " +
                                         $"OrderLocation: {order?.LocationId} | " +
                                         "FulfillmentLocations: " + (fulfillmentLocations != null ? string.Join(",", fulfillmentLocations) : "none") +
                                         " | Source: " + order?.SourceName +
                                         " | Reason: " + string.Join("; ", reasons));
                }

                // The batch number is index / 50, so 120 orders form batches of 50, 50 and 20.
                var batches = filteredOrders
                    .Select((order, index) => new { order, index })
                    .GroupBy(x => x.index / 50)
                    .Select(g => g.Select(x => x.order).ToList())
                    .ToList();

                foreach (var batch in batches)
                {
                    IEnumerable<ShopifySharp.Order> ordersToImport = null;
                    // This is the inverse of the test that chose the source above. Only the
                    // filtered-listing path skips null and cancelled orders.
                    if (orderIds == null || !orderIds.Any() || orderIds.Any(id => string.IsNullOrWhiteSpace(id)))
                    {
                        ordersToImport = batch
                            .Where(o => o != null)
                            .Where(o => o.CancelledAt == null);
                    }
                    else
                    {
                        // An id such as " #1001" becomes "1001" and is compared with the string
                        // form of OrderNumber.
                        var numericOrderIds = new HashSet<string>(orderIds.Select(id => id.Trim().TrimStart('#')));
                        ordersToImport = batch.Where(o => numericOrderIds.Contains(o.OrderNumber?.ToString()));
                    }

                    // ImportOrder runs concurrently within a batch, which is why results are
                    // collected in a ConcurrentBag.
                    Parallel.ForEach(ordersToImport, order => ImportOrder(order, productService, relations, listItemTransactionGroup));
                }
            }
            catch (Exception ex)
            {
                SmartApp.Logger.Error(ex);
            }
        }
    }
}
