/*
 * Handles the Shopify side of the sync. It deletes a product with a GraphQL mutation and then
 * clears the product's ux_sd_extradata links, and it turns Shopify orders into Sage 50c retail
 * transaction groups. GetDocumentsV2 fetches orders by number through GetOrdersByOrderNumbers. For
 * each order it combines a refund-adjusted total (GetCurrentTotalPrice), a reference text
 * (GetContractRefNumber) and the quantities left on each line after refunds
 * (GetLineItemsCurrentQuantity). It also reads customer data chosen by the order's Note through
 * MwSyncController. GetDocuments is an older paged listing bounded by a configured maximum. All
 * work is blocked on with Wait or Result, so every method returns synchronously.
 */
using MoreLinq;
using ShopifySharp;
using ShopifySharp.Factories;
using ShopifySharp.Filters;
using ShopifySharp.Lists;
using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.Concurrent;

using eCommerce = SmartShop.Core.Config;

using VelvaTo.Sage50c;
using VelvaTo.Sage50c.EF;
using VelvaTo.Sage50c.Utilities;

using VelvaTo.Core.Models;
using VelvaTo.Core.Responses;

using Item = VelvaTo.Sage50c.EF.Item;

using SmartShop.Core.Config;
using SmartShop.Core.Models;
using SmartShop.Core.Helpers;

using ControllersV22 = VelvaTo.Sage50c.Controllers;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SmartShop.Core.Models.Shopify.Models;
using SmartShop.Core.Responses;
using SmartShop.Core.Clients;
using VelvaTo.Core.Utilities;
using System.Text.RegularExpressions;

namespace SmartShop.Core.Controllers.Stores.Shopify
{
    public partial class ShopifyController : IStore<IDocumentFilter>
    {
        /// <summary>
        /// Deletes the product from the store through the <c>productDelete</c> mutation.
        /// An empty <paramref name="idShop"/> resolves the product id from the existing
        /// ux_sd_extradata Item record of this store. Once the mutation confirms the deletion
        /// (<c>deletedProductId</c>), the product's ux_sd_extradata records are removed.
        /// </summary>
        /// <param name="obj">The item being deleted.</param>
        /// <param name="idShop">The Shopify product id, or empty to look it up from ux_sd_extradata.</param>
        /// <returns>true when the product was deleted and its ux_sd_extradata records were removed;
        /// false when no product id was found, the delete was not confirmed or the records could not be removed.</returns>
        public bool DeleteItem(Item obj, string idShop)
        {
            // Any exception from the lookup, the request or the record removal is logged and
            // becomes false, so callers only ever see a boolean.
            try
            {
                GraphQLRequest DeleteProductPayloadValue = new GraphQLRequest();
                DeleteProductPayloadValue.Query = @"mutation productDelete($input: ProductDeleteInput!) { productDelete(input: $input) { deletedProductId shop { id } userErrors { field message }}}";
                // A null or empty idShop takes the Value of the first ux_sd_extradata row with
                // Key1 "SHOP", Key2 equal to this store id, Entity "Item" and EntityID equal to
                // the item id. A non-empty idShop is sent unchanged.
                DeleteProductPayloadValue.Variables.Input.id = string.IsNullOrEmpty(idShop) ? SyncController.UXSDExtraData.ToList().Where(x => x.Key1 == "SHOP" && x.Key2 == eCommerce.Settings.StoreID.ToString() && x.Entity == "Item" && x.EntityID == obj.ItemID.ToString()).FirstOrDefault()?.Value : idShop;

                // Covers both the case where no matching row exists and a row whose Value is
                // empty; no request is sent then.
                if (string.IsNullOrEmpty(DeleteProductPayloadValue.Variables.Input.id))
                {
                    Config.SmartApp.Logger.Warn("[DeleteItem] Item " + obj.ItemID + ": no shop product id found in ux_sd_extradata; nothing deleted.");
                    return false;
                }

                // The client result is cast to JObject before mapping, so a response of another
                // JSON shape throws and ends in the catch below. The security protocol and request
                // logging come from store settings.
                Models.Shopify.Models.Response Response = ((JObject)client.Execute(Endpoint, JsonConvert.SerializeObject(DeleteProductPayloadValue), Config.Settings.Store.SecurityProtocol, Config.Settings.Store.LogRequests)).ToObject<Models.Shopify.Models.Response>();
                // The null-conditional chain turns a missing data or productDelete node into null,
                // which is handled the same as an unconfirmed delete.
                string deletedProductId = Response?.data?.productDelete?.deletedProductId;

                if (string.IsNullOrEmpty(deletedProductId))
                {
                    // Not confirmed by the productDelete mutation itself: leave ux_sd_extradata untouched
                    // so the record only ever disappears when the Admin API call actually succeeded.
                    IEnumerable<string> errors = (Response?.errors?.Select(s => s.message) ?? Enumerable.Empty<string>())
                        .Concat(Response?.data?.productDelete?.userErrors?.Select(s => s.message) ?? Enumerable.Empty<string>());

                    // Top-level GraphQL errors and the mutation's userErrors are joined into one
                    // comma-separated list; either source may be empty.
                    Config.SmartApp.Logger.Error(string.Format("[DeleteItem] Item {0}: productDelete of {1} was not confirmed by Shopify; ux_sd_extradata kept. Errors: {2}", obj.ItemID, DeleteProductPayloadValue.Variables.Input.id, string.Join(", ", errors)));
                    return false;
                }

                Config.SmartApp.Logger.Info(string.Format("[DeleteItem] Item {0}: product {1} deleted from the shop.", obj.ItemID, DeleteProductPayloadValue.Variables.Input.id));

                // Only Entity, EntityID and Value are set on the record passed to ShopHelper; the
                // four boolean flags are passed by position.
                ShopHelper shop = new ShopHelper();

                bool removed = shop.UpdateUXSDExtraDataRecord(new UX_SD_ExtraData()
                {
                    Entity = "Item",
                    EntityID = obj.ItemID.ToString(),
                    Value = DeleteProductPayloadValue.Variables.Input.id
                }, true, true, true, false);

                // At this point the shop product is already gone, so a false here means local
                // links remain while the product does not exist in Shopify.
                if (!removed)
                {
                    Config.SmartApp.Logger.Error(string.Format("[DeleteItem] Item {0}: product {1} was deleted from the shop but its ux_sd_extradata records (Entity=Item and Entity=Variation, Key2={2}) could not be removed.", obj.ItemID, DeleteProductPayloadValue.Variables.Input.id, Config.Settings.StoreID));
                    return false;
                }
            }
            catch (Exception e)
            {
                // obj?.ItemID lets the catch still log when obj itself is null.
                Config.SmartApp.Logger.Error(e, "[DeleteItem] Item " + obj?.ItemID + ": error deleting product " + idShop + ": " + e.Message);
                return false;
            }

            // Reached only after both a confirmed delete and a successful record removal.
            return true;
        }



        /// <summary>
        /// Does nothing with its arguments and always reports success.
        /// </summary>
        public bool PostExtraData(ExtraData obj, IEnumerable<string> obj2)
        {
            return true;
        }

        /// <summary>
        /// The Obsolete attribute makes the compiler warn any caller and point it to
        /// GetDocumentsV2.
        /// </summary>
        [Obsolete("GetDocuments is deprecated, please use GetDocumentsV2 instead.")]
        public object GetDocuments(IDocumentFilter docFilters)
        {
            // Stays null when anything inside the task throws, because the catch only logs;
            // callers must handle a null result.
            ListResult<Order> docs = null;
            // A direct cast: an IDocumentFilter of another type throws InvalidCastException here,
            // outside the task's try block.
            ShopifyDocumentStatusFilter docFilter = (ShopifyDocumentStatusFilter)docFilters;

            // The work runs on the thread pool, but Wait blocks the caller until it finishes.
            Task.Run(() =>
            {
                try
                {
                    // Widens the configured bounds to whole days: the start to the beginning of
                    // its day and the end to the end of its day.
                    DateTime? filterDateStart = Config.Settings.Sync.DocumentsSyncFilterDateStart.ChangeTimeByFilterType(DateTimeUtility.DateFilterType.start_of_day);
                    DateTime? filterDateEnd = Config.Settings.Sync.DocumentsSyncFilterDateEnd.ChangeTimeByFilterType(DateTimeUtility.DateFilterType.end_of_day);

                    // FilterDaysBack > 0 overrides the configured date range: sync orders
                    // created within the last N days (rolling window).
                    if (docFilter.FilterDaysBack > 0)
                    {
                        // Example: FilterDaysBack 7 starts at the beginning of the day seven days
                        // ago and ends at the end of tomorrow, so every order created today falls
                        // inside the window.
                        filterDateStart = DateTime.Now.AddDays(docFilter.FilterDaysBack * -1).ChangeTimeByFilterType(DateTimeUtility.DateFilterType.start_of_day);
                        filterDateEnd = DateTime.Now.AddDays(1).ChangeTimeByFilterType(DateTimeUtility.DateFilterType.end_of_day);
                    }

                    var service = new OrderService(Settings.Store.URL, Settings.Store.AccessField1);
                    // ServicePointManager is static, so TLS 1.2 is set for the whole process and
                    // not only for this request.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    // Limit 250 asks for the largest page; the three status filters are copied
                    // unchanged from the caller's filter.
                    OrderListFilter filter = new OrderListFilter()
                    {
                        Status = docFilter.Status,
                        FinancialStatus = docFilter.FinancialStatus,
                        FulfillmentStatus = docFilter.FulfillmentStatus,
                        Limit = 250
                    };

                    // A null bound leaves that side of the date range open.
                    if (filterDateStart.HasValue) filter.CreatedAtMin = filterDateStart;
                    if (filterDateEnd.HasValue) filter.CreatedAtMax = filterDateEnd;

                    // DocumentsSyncMaxOrders is enforced as a hard stop while paging (below).
                    int maxOrders = Config.Settings.Sync.DocumentsSyncMaxOrders;
                    if (maxOrders <= 0) maxOrders = 250; // 0 or negative falls back to one page at the API maximum

                    List<Order> orders = new List<Order>();
                    // Result blocks the task; an API failure surfaces as an AggregateException and
                    // is caught below.
                    var result = service.ListAsync(filter).Result;
                    orders.AddRange(result.Items);

                    // Pages are added whole, so the list can pass maxOrders by up to one page.
                    // Example: with maxOrders 300, the first page gives 250 orders and the second
                    // brings the count to 500, which stops the loop.
                    while (result.HasNextPage && orders.Count < maxOrders)
                    {
                        result = service.ListAsync(result.GetNextPageFilter()).Result;
                        orders.AddRange(result.Items);
                    }

                    if (orders.Count > maxOrders)
                    {
                        // Drops the overshoot from the end; in the 300 example, the last 200
                        // orders of the second page are discarded.
                        orders = orders.Take(maxOrders).ToList();
                    }

                    // result still describes the last page fetched, so HasNextPage reports whether
                    // Shopify had more orders beyond those read.
                    if (result.HasNextPage && orders.Count >= maxOrders)
                    {
                        Config.SmartApp.Logger.Warn($"GetDocuments: reached the configured DocumentsSyncMaxOrders limit ({maxOrders}) while paging Shopify orders; more orders may still be available. Increase Settings.Sync.DocumentsSyncMaxOrders to fetch more.");
                    }

                    // The link header kept is the one from the last page fetched, not from the
                    // first.
                    docs = new ListResult<Order>(orders, result.LinkHeader);
                }
                catch (Exception ex) { Config.SmartApp.Logger.Error(ex); }
            }).Wait();

            return docs;
        }

        /// <summary>
        /// Returns one group per order that converts without error. A failing order is logged and
        /// left out, so the list can be shorter than orderIds, and its order is not tied to the
        /// input order.
        /// </summary>
        public List<ItemTransactionGroup> GetDocumentsV2(List<string> orderIds)
        {
            ConcurrentBag<ItemTransactionGroup> listItemTransactionGroup = new ConcurrentBag<ItemTransactionGroup>();

            Task.Run(() =>
            {
                List<Order> docs = GetOrdersByOrderNumbers(orderIds);

                docs.ForEach(doc =>
                {
                    try
                    {
                        long cordnum = 0;
                        string refnum = string.Empty;
                        string firstName = string.Empty;
                        // The refund-adjusted total is used for the reference text and for both
                        // paid amounts.
                        decimal totalPrice = GetCurrentTotalPrice(doc);

                        //Get RefNum number
                        refnum = GetContractRefNumber(doc, totalPrice);

                        // Note picks the local source of customer data: "OERI" reads an invoice,
                        // "OECN" a credit note, and any other value an order. A null Note throws
                        // here, so that order is dropped through the catch.
                        switch (doc.Note.ToUpper())
                        {
                            case "OERI":
                                mwInvoice objInvoice = MwSyncController.GetDBDataFromRetailInvoiceSql(doc.Id.ToString());
                                cordnum = objInvoice.CusID;
                                // A customer id of zero or less falls back to customer 1; each of
                                // the three branches does the same.
                                if (cordnum <= 0)
                                    cordnum = 1;

                                firstName = objInvoice.CustName;
                                break;

                            case "OECN":
                                mwCreditNote objCreditNote = MwSyncController.GetDBDataFromCreditNoteSql(doc.Id.ToString());
                                cordnum = objCreditNote.CustID;
                                if (cordnum <= 0)
                                    cordnum = 1;

                                firstName = objCreditNote.CustName;
                                break;

                            default: // OEOR or <empty>
                                mwOrder objOrder = MwSyncController.GetDBDataFromRetailOrderSql(doc.Id.ToString());
                                cordnum = objOrder.CustID;
                                if (cordnum <= 0)
                                    cordnum = 1;

                                firstName = objOrder.CustName;
                                break;
                        }

                        // ARAmtPd and CashAmtPd both get the refund-adjusted total, and CusPO
                        // carries the Shopify order id. The empty ItemTransData bag is replaced at
                        // the end.
                        ItemTransactionGroup itemTransactionGroup = new ItemTransactionGroup()
                        {
                            TransGroupData = new TransGroup
                            {
                                TransactionType = (int)VelvaTo.Sage50c.Utilities.VAREnumerations.esaleSourceTypesAll.sstRetail,
                                CusNum = cordnum,
                                Attn = firstName,
                                ARAmtPd = totalPrice,
                                CashAmtPd = totalPrice,
                                RefNum = refnum,
                                CusPO = doc.Id.ToString(),
                                Comment = Settings.Sync.DocumentsDefaultRemarks
                            },
                            ItemTransData = new ConcurrentBag<ItemTransGroup>()
                        };

                        // Maps each line item id to the quantity still left after refunds.
                        Dictionary<long, int> currentQuantities = GetLineItemsCurrentQuantity(doc);

                        ConcurrentBag<ItemTransGroup> itemTransDataConsolidated = new ConcurrentBag<ItemTransGroup>();

                        // Lines with nothing left are skipped. Every key comes from doc.LineItems,
                        // so First always finds the line it belongs to.
                        currentQuantities
                            .Where(s => s.Value > 0)
                            .Select(s => new
                            {
                                LineItem = doc.LineItems.First(f => f.Id.HasValue && f.Id.Value == s.Key),
                                AvailableQty = s.Value
                            }).ForEach(lineItem =>
                            {
                                // A null TaxesIncluded counts as false. Both branches start from
                                // Price and subtract the TotalDiscount expression; the false
                                // branch also adds TotalTax divided by Quantity.
                                decimal price =
                                    doc.TaxesIncluded ?? false
                                    ? Convert.ToDecimal(lineItem.LineItem.Price) - (lineItem.LineItem.TotalDiscount ?? 0 / lineItem.LineItem.Quantity ?? 0)
                                    : Convert.ToDecimal(lineItem.LineItem.Price) + Convert.ToDecimal(lineItem.LineItem.TotalTax / lineItem.LineItem.Quantity ?? 0) - (lineItem.LineItem.TotalDiscount ?? 0 / lineItem.LineItem.Quantity ?? 0);

                                // The Shopify product id is used as both ItemID and Barcode, and
                                // the quantity is the amount left after refunds.
                                itemTransDataConsolidated.Add(new ItemTransGroup()
                                {
                                    Item = new Item()
                                    {
                                        ItemID = lineItem.LineItem.ProductId.ToString(),
                                        Barcode = lineItem.LineItem.ProductId.ToString(),
                                        ItemDescription = lineItem.LineItem.Title
                                    },
                                    Quantity = lineItem.AvailableQty,
                                    Price = price,
                                    ItemTransExtraFields = new List<ItemTransExtraField>(){
                                        new ItemTransExtraField()
                                        {
                                            Entity = "Item",
                                            Key1 = "SHOP",
                                            Key2 = Settings.StoreID.ToString(),
                                            EntityID = lineItem.LineItem.ProductId.ToString(),
                                            Value = (Settings.Store.URL.EndsWith("/") ? Settings.Store.URL.Substring(0, Settings.Store.URL.Length - 1) : Settings.Store.URL) + "/admin/products/" + lineItem.LineItem.ProductId,
                                            IsActive = true,
                                            User1IntrinsicData = Config.Settings.StoreID.ToString()
                                        }
                                    }
                                });
                            });


                        // Groups lines by item id, price and serial numbers, and sums their
                        // quantities. The serials are joined with the 0x1F unit separator, so that
                        // two different serial lists cannot join into the same key text.
                        var serialGroups = itemTransDataConsolidated
                            .GroupBy(g => new
                            {
                                g.Item?.ItemID,
                                g.Price,
                                Serials = string.Join("\x1F", g.ItemTransSerialNums?.Select(s => s.SerialNumber) ?? Enumerable.Empty<string>())
                            })
                            .Select(group => new
                            {
                                Seed = group.First(),
                                TotalQuantity = group.Sum(s => s.Quantity)
                            });

                        // Takes a single seed: the first group without serial numbers, after
                        // grouping by item id and price.
                        ItemTransGroup soldRemainder = serialGroups
                            .Where(s => s.Seed.ItemTransSerialNums == null || !s.Seed.ItemTransSerialNums.Any())
                            .GroupBy(s => new { s.Seed.Item?.ItemID, s.Seed.Price })
                            .Select(group => group.First().Seed)
                            .FirstOrDefault();

                        // Caps the serials on each generated line. Example: 2500 serials become
                        // lines holding 1000, 1000 and 500, and each line's Quantity equals the
                        // size of its batch.
                        const int maxSerialsPerItemTransSql = 1000;

                        // Only groups that have serials are split with Batch; all batches share
                        // the seed's Item and ItemTransExtraFields objects.
                        ConcurrentBag<ItemTransGroup> itemTransDataNormalized = new ConcurrentBag<ItemTransGroup>(serialGroups
                            .Where(s => s.Seed.ItemTransSerialNums != null && s.Seed.ItemTransSerialNums.Any())
                            .SelectMany(s => s.Seed.ItemTransSerialNums.Batch(maxSerialsPerItemTransSql)
                                .Select(serialNumsBatch => new ItemTransGroup()
                                {
                                    Item = s.Seed.Item,
                                    Quantity = serialNumsBatch.Count(),
                                    Price = s.Seed.Price,
                                    ItemTransSerialNums = new ConcurrentBag<ItemTransSerialNum>(serialNumsBatch),
                                    ItemTransExtraFields = s.Seed.ItemTransExtraFields
                                })));

                        if (soldRemainder != null)
                        {
                            // The remainder's quantity is worked out again from the order's lines
                            // whose Id equals Item.RefNum and whose ProductId matches ItemID;
                            // TotalQuantity is not used, and no match gives 0.
                            itemTransDataNormalized.Add(new ItemTransGroup()
                            {
                                Item = soldRemainder.Item,
                                Quantity = doc.LineItems
                                    .Where(s => s.Id.HasValue && s.ProductId.HasValue && s.Id.Value == soldRemainder.Item.RefNum && soldRemainder.Item.ItemID.Equals(s.ProductId.Value.ToString()))
                                    .Sum(s => s.Quantity) ?? 0,
                                Price = soldRemainder.Price,
                                ItemTransExtraFields = soldRemainder.ItemTransExtraFields
                            });
                        }

                        itemTransactionGroup.ItemTransData = itemTransDataNormalized;

                        listItemTransactionGroup.Add(itemTransactionGroup);
                    }
                    catch (Exception e)
                    {
                        Config.SmartApp.Logger.Error(e);
                        // Errors are written to the console as well as to the logger.
                        Console.WriteLine(e);
                    }
                });
            }).Wait();

            // A snapshot of the bag, whose order is not defined.
            return listItemTransactionGroup.ToList();
        }

        /// <summary>
        /// Fetches each distinct order number over REST, with at most five requests at once. A
        /// number that fails is logged and its order is simply left out.
        /// </summary>
        private List<Order> GetOrdersByOrderNumbers(List<string> orderNumbers)
        {
            ConcurrentBag<Order> result = new ConcurrentBag<Order>();
            // One headers dictionary is shared by all the parallel requests, which only read it.
            Dictionary<string, string> headers = new Dictionary<string, string>
            {
                { "X-Shopify-Access-Token", Config.Settings.Store.AccessField1 }
            };

            Parallel.ForEach(orderNumbers.Distinct(), new ParallelOptions { MaxDegreeOfParallelism = 5 }, orderNumber =>
            {
                try
                {
                    // Uses only the trailing digits: "#1001" and "SO-1001" both become "1001".
                    // "1001A" gives an empty string and is logged as an error.
                    string numericOrderNumber = Regex.Match(orderNumber ?? string.Empty, @"\d+$").Value;

                    if (string.IsNullOrEmpty(numericOrderNumber))
                    {
                        Config.SmartApp.Logger.Error("GetOrdersByOrderNumbers - could not extract a numeric order number from '" + orderNumber + "'");
                        return;
                    }

                    // Queries by name with status any, so closed and cancelled orders are returned
                    // as well.
                    bool success = HTTPUtility.EXECUTE<OrdersListResponse>(
                        Config.Settings.Store.URL.TrimEnd('/') + "/admin/api/2020-10/orders.json",
                        "name=" + numericOrderNumber + "&status=any",
                        "GET",
                        string.Empty,
                        headers,
                        out OrdersListResponse response,
                        out _,
                        out string error);

                    if (success && response?.Orders != null)
                    {
                        // Keeps only orders whose OrderNumber equals the extracted digits exactly,
                        // whatever else the name query returns.
                        foreach (Order order in response.Orders.Where(o => o.OrderNumber.HasValue && o.OrderNumber.Value.ToString() == numericOrderNumber))
                        {
                            result.Add(order);
                        }
                    }
                    else if (!string.IsNullOrEmpty(error))
                    {
                        // A failure without error text, or a success that returns no orders,
                        // produces no log entry.
                        Config.SmartApp.Logger.Error("GetOrdersByOrderNumbers - failed to fetch order number " + orderNumber + ": " + error);
                    }
                }
                catch (Exception ex) { Config.SmartApp.Logger.Error(ex); }
            });

            return result.ToList();
        }

        private static string GetContractRefNumber(Order doc, decimal totalPrice)
        {
            // Builds "#number - total€ - first shipping title - comma-joined gateways - source". A
            // missing shipping line or gateway list leaves that part empty, and only the source
            // name goes through TruncateLongString(255).
            return $"#{doc.OrderNumber} - " +
                $"{totalPrice}€ - " +
                $"{doc.ShippingLines.FirstOrDefault()?.Title} - " +
                $"{string.Join(",", doc.PaymentGatewayNames?.ToArray() ?? new string[0])} - " +
                $"{(doc.SourceName ?? "").TruncateLongString(255)}";
        }

        private static decimal GetCurrentTotalPrice(Order doc)
        {
            // Example: TotalPrice 100 with one refund line of SubTotal 20 and TotalTax 4.60 gives
            // 75.40 when taxes are excluded and 80 when they are included. A null Refunds
            // subtracts 0.
            return
                Convert.ToDecimal(doc.TotalPrice) -
                (
                    doc.Refunds?.Where(w => w.RefundLineItems != null)
                    .SelectMany(s => s.RefundLineItems)
                    .Sum(s => 
                        Convert.ToDecimal(s.SubTotal) +
                        (doc.TaxesIncluded ?? false
                        ? decimal.Zero
                        : Convert.ToDecimal(s.TotalTax))
                    ) ?? 0
                );
        }

        private static Dictionary<long, int> GetLineItemsCurrentQuantity(Order doc)
        {
            // Sums refunded quantities per line item id across all refunds; refund lines without a
            // LineItemId are ignored.
            Dictionary<long, int> refundedQuantities =
                (doc.Refunds ?? Enumerable.Empty<Refund>()).Where(w => w.RefundLineItems != null)
                .SelectMany(s => s.RefundLineItems)
                .Where(w => w.LineItemId.HasValue)
                .GroupBy(g => Convert.ToInt64(g.LineItemId))
                .ToDictionary(k => k.Key, v => v.Sum(s => Convert.ToInt32(s.Quantity)));

            // Lines without an Id are ignored, and for a duplicated Id only the first line's
            // quantity counts.
            return doc.LineItems.Where(w => w.Id.HasValue).GroupBy(g => Convert.ToInt64(g.Id)).ToDictionary(k => k.Key, v => {
                refundedQuantities.TryGetValue(v.Key, out int refundedQty);
                // Example: quantity 3 with refunds of 1 and 1 leaves 1; a refund of 5 against
                // quantity 3 is clamped to 0.
                return Math.Max(0, Convert.ToInt32(v.First().Quantity) - refundedQty);
            });
        }
    }
}
