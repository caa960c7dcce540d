namespace SmartShop.Core.ControllersNew.Stores.Shopify
{
    using VelvaTo.Core.Models;
    using VelvaTo.Core.Utilities;
    using VelvaTo.Core.Web.Handlers;
    using VelvaTo.XD.Utilities;
    using SmartShop.Core.Clients;
    using SmartShop.Core.HelpersNew;
    using SmartShop.Core.Models;
    using SmartShop.Core.Models.Shopify.Models;
    using ShopifySharp.Filters;
    using ShopifySharp.Lists;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System.Threading.Tasks;
    using System.Net;
    using ShopifySharp;
    using System.Collections.Generic;
    using System;
    using System.Linq;
    using Shopify = Models.Shopify;
    using System.Data;
    using MoreLinq;
    using System.Collections.Concurrent;
    using System.Net.Http.Headers;

    public partial class ShopifyController : IStore<IDocumentFilter>
    {
        #region GRAPH-QL Code

        /// <summary>
        /// Delete Item in Shop without a custom mapping
        /// </summary>
        /// <param name="idShop"></param>
        /// <returns></returns>
        public bool DeleteItemShop(string idShop)
        {
            bool delete = false;
            try
            {
                GraphQLRequest request = new GraphQLRequest();
                request.Query = "mutation productDelete($input: ProductDeleteInput!) { productDelete(input: $input) { deletedProductId shop { id } userErrors { field message }}}";
                request.Variables.Input.id = idShop;
                var requestJson = JsonConvert.SerializeObject(request);
                var response = client.Execute(Endpoint, requestJson, eCommerce.Settings.Store.SecurityProtocol, eCommerce.Settings.Store.LogRequests);
                var _productDelete = ((JObject)response).ToObject<Shopify.Models.Response>();
                // The delete counts only when the shop returns a deleted product id. userErrors
                // are not read, so a refused delete simply returns false.
                delete = !string.IsNullOrEmpty(_productDelete.data.productDelete.deletedProductId);
            }
            catch (Exception ex)
            {
                string innerEx = ex.InnerException != null ? ex.InnerException.Message : string.Empty;
                // Errors are written to the sync log under the current sync GUID, and false is
                // returned.
                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel() { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = string.Empty, EntityID = string.Empty, Value = $@"DeleteItemShop . Message: {ex.Message}. InnerException: {innerEx}" });
            }

            return delete;
        }

        /// <summary>
        /// Delete Item in Shop without a custom mapping
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="idShop"></param>
        /// <returns></returns>
        public bool DeleteItem(VelvaTo.Core.Models.Item obj, string idShop)
        {
            bool delete = false;
            VelvaTo.Core.Models.Item item = obj;
            try
            {
                GraphQLRequest request = new GraphQLRequest();
                request.Query = "mutation productDelete($input: ProductDeleteInput!) { productDelete(input: $input) { deletedProductId shop { id } userErrors { field message }}}";
                // When no shop id is given, it is looked up in the extra data by store and item. A
                // missing mapping throws, the error is swallowed, and false is returned.
                request.Variables.Input.id = string.IsNullOrEmpty(idShop) ? SyncController.UXSDExtraData.ToList().Where(x => x.Key1 == "SHOP" && x.Key2 == eCommerce.Settings.StoreID.ToString() && x.Entity == "Item" && x.EntityID == item.ItemID.ToString()).FirstOrDefault().Value : idShop;
                var requestJson = JsonConvert.SerializeObject(request);
                var response = client.Execute(Endpoint, requestJson, eCommerce.Settings.Store.SecurityProtocol, eCommerce.Settings.Store.LogRequests);
                var _productDelete = ((JObject)response).ToObject<Shopify.Models.Response>();
                var syncData = new UX_SD_ExtraDataModel()
                {
                    Entity = "Item",
                    EntityID = item.ItemID.ToString(),
                    Value = request.Variables.Input.id,
                };

                // The mapping is updated whether or not the shop reported the product as deleted,
                // so the result reflects the local update, not the delete itself.
                delete = ShopHelper.UpdateUXSDExtraDataRecord(syncData, true, true, true, false, false);
            }
            catch (Exception) { }
            return delete;
        }

        /// <summary>
        /// Not implemented yet!
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public bool PostExtraData(ExtraData obj, IEnumerable<string> obj2) { return true; }
        #endregion

        /// <summary>
        /// Retreives the documents from the store (without transformation).
        /// Requires current DTO
        /// </summary>
        /// <param name="docFilters"></param>
        /// <returns></returns>   
        [Obsolete("GetDocuments is deprecated, please use GetDocumentsV2 instead.")]
        public object GetDocuments(IDocumentFilter docFilters)
        {
            ListResult<Order> DocumentList = null;
            var docFilter = (ShopifyDocumentStatusFilter)docFilters;
            var thread = Task.Run(() =>
            {
                try
                {
                    //1. get orders
                    DateTime? SyncFilterDateStart = eCommerce.Settings.Sync.DocumentsSyncFilterDateStart;
                    DateTime? SyncFilterDateEnd = eCommerce.Settings.Sync.DocumentsSyncFilterDateEnd;

                    SyncFilterDateStart = DateTimeUtility.ChangeTimeByFilterType(SyncFilterDateStart, DateTimeUtility.DateFilterType.Start);
                    SyncFilterDateEnd = DateTimeUtility.ChangeTimeByFilterType(SyncFilterDateEnd, DateTimeUtility.DateFilterType.End);

                    // A positive FilterDaysBack overrides the configured dates. The window then
                    // runs from the start of that many days ago to the end of tomorrow, so orders
                    // created late today are not cut off by a time-zone shift.
                    if (docFilter.FilterDaysBack > 0)
                    {
                        SyncFilterDateStart = DateTimeUtility.ChangeTimeByFilterType(DateTime.Now.AddDays(docFilter.FilterDaysBack * -1), DateTimeUtility.DateFilterType.Start);
                        SyncFilterDateEnd = DateTimeUtility.ChangeTimeByFilterType(DateTime.Now.AddDays(1), DateTimeUtility.DateFilterType.End);
                    }

                    var ordersService = new OrderService(eCommerce.Settings.Store.URL, eCommerce.Settings.Store.AccessField1);
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    // One call returns at most 250 orders and no further pages are requested, so
                    // any orders beyond the first 250 in the window are not returned.
                    OrderListFilter orderFilter = new OrderListFilter() { Status = docFilter.Status, FinancialStatus = docFilter.FinancialStatus, FulfillmentStatus = docFilter.FulfillmentStatus, Limit = 250 };
                    if (SyncFilterDateStart != null)
                        orderFilter.CreatedAtMin = SyncFilterDateStart;
                    if (SyncFilterDateEnd != null)
                        orderFilter.CreatedAtMax = SyncFilterDateEnd;

                    var DocumentListTask = ordersService.ListAsync(orderFilter);
                    DocumentListTask.Wait();
                    DocumentList = DocumentListTask.Result;

                }
                catch (Exception ex)
                {
                    eCommerce.SmartApp.Logger.Error(ex);
                }
            });
            // Blocking on Task.Run keeps the ShopifySharp call off the caller's synchronization
            // context. Any error is only logged, and null is returned.
            thread.Wait();

            // Null means the read failed. Callers check for null before they use Items.
            return DocumentList;
        }

        /// <summary>
        /// Retreives the documents from the store, each as the transaction group the sync imports.
        /// With no ids, the orders are those of the Import.Store.DocumentToImport filter.
        /// </summary>
        /// <param name="orderIds"></param>
        /// <returns></returns>
        public List<VelvaTo.Core.Models.ItemTransactionGroup> GetDocumentsV2(List<string> orderIds)
        {
            List<VelvaTo.Core.Models.ItemTransactionGroup> listItemTransactionGroup = new List<VelvaTo.Core.Models.ItemTransactionGroup>();
            var thread = Task.Run(() =>
            {
                try
                {
                    var ordersService = new OrderService(eCommerce.Settings.Store.URL, eCommerce.Settings.Store.AccessField1);
                    var productService = new Services.Shopify.ProductService(eCommerce.Settings.Store.URL, eCommerce.Settings.Store.AccessField1);
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                    var orderListFilter = new OrderListFilter();
                    // Status "any" lets cancelled and closed orders be returned too, not only open
                    // ones.
                    orderListFilter.Status = "any";
                    // Every id must parse as a long, or Convert throws. The whole batch then
                    // fails, is logged, and an empty list is returned.
                    orderListFilter.Ids = orderIds?.Select(id => Convert.ToInt64(id));

                    var orders = orderIds == null ? (ListResult<Order>)GetDocuments(LoadSaleFilter(eCommerce.Settings.Import.Store.DocumentToImport)) : ordersService.ListAsync(orderListFilter).Result;
                    foreach (var order in orders.Items)
                    {
                        _importDocument(order, productService, listItemTransactionGroup);
#if SHOPIFY_TRANSACTION_SHAPE
                        VelvaTo.Core.Models.ItemTransactionGroup itemTransactionGroup = new VelvaTo.Core.Models.ItemTransactionGroup();
                        VelvaTo.Core.Models.ItemTransaction itemTransaction = new VelvaTo.Core.Models.ItemTransaction();
                        itemTransaction.Transaction = new VelvaTo.Core.Models.Transction();
                        itemTransaction.Transaction.Guid = Guid.NewGuid();
                        // The shop order number becomes the document number, so it must fit in an
                        // int.
                        itemTransaction.Transaction.ID = (int)order.OrderNumber;
                        itemTransaction.Transaction.Date = order.CreatedAt.Value.DateTime;
                        itemTransaction.Transaction.DocumentSerieID = "EC ";
                        itemTransaction.Transaction.Discultprc = 0;
                        itemTransaction.Transaction.Entity = string.Empty;
                        itemTransaction.Transaction.EntityID = Convert.ToInt64(order.CustomerId);
                        itemTransaction.Transaction.EntityEmail = order.Customer != null ? order.Customer.Email : string.Empty;
                        if (order.BillingAddress != null)
                        {
                            // Get the Shopify Address Object
                            itemTransaction.Transaction.BillingAddress = new VelvaTo.Core.Models.Address();
                            itemTransaction.Transaction.BillingAddress.Name = order.BillingAddress.FirstName + " " + order.BillingAddress.LastName;
                            itemTransaction.Transaction.BillingAddress.Company = order.BillingAddress.Company;
                            itemTransaction.Transaction.BillingAddress.Lines.Add(order.BillingAddress.Address1);
                            itemTransaction.Transaction.BillingAddress.Lines.Add(order.BillingAddress.Address2);
                            itemTransaction.Transaction.BillingAddress.AdditionalInfo = "";
                            itemTransaction.Transaction.BillingAddress.State = order.BillingAddress.ProvinceCode;
                            itemTransaction.Transaction.BillingAddress.PostCode = order.BillingAddress.Zip;
                            itemTransaction.Transaction.BillingAddress.City = order.BillingAddress.City;
                            itemTransaction.Transaction.BillingAddress.Country = order.BillingAddress.Country;
                            itemTransaction.Transaction.BillingAddress.CountryCode = order.BillingAddress.CountryCode;
                            itemTransaction.Transaction.BillingAddress.Telephone = order.BillingAddress.Phone;
                            itemTransaction.Transaction.BillingAddress.Mobile = order.BillingAddress.Phone;
                        }
                        itemTransaction.Transaction.BillingAddressID = 0;

                        // The shipping address is the same object as the billing address, and it
                        // stays null when the order has no billing address.
                        itemTransaction.Transaction.ShippingAddress = itemTransaction.Transaction.BillingAddress;
                        itemTransaction.Transaction.ShippingAddressID = 0;
                        itemTransaction.Transaction.DiscountDocument = 0;
                        if (order.TotalDiscounts != null)
                            itemTransaction.Transaction.DiscountDocument = (decimal)order.TotalDiscounts;
                        itemTransaction.Transaction.TotalDocument = (decimal)order.TotalPrice;
                        itemTransaction.Transaction.Reference = order.Name;
                        itemTransaction.Transaction.PriceList = "";
                        // An order is marked shipped only when it is both paid and fulfilled. Any
                        // other mix leaves it unshipped.
                        if (order.FinancialStatus == "paid" && order.FulfillmentStatus == "fulfilled")
                        {
                            itemTransaction.Transaction.Shipped = true;
                        }
                        else
                        {
                            itemTransaction.Transaction.Shipped = false;
                        }

                        itemTransaction.Transaction.FPID = 0;
                        itemTransaction.Transaction.SalesmanID = "";
                        // The order note is used as the memo when one is present. Otherwise the
                        // memo is "Encomenda " followed by the order number.
                        itemTransaction.Transaction.Memo = order.Note ?? "Encomenda " + order.OrderNumber;
                        itemTransaction.Transaction.MemoIsVisible = true;
                        itemTransaction.Transaction.PaymentMethod = "";

                        // CreatedAt was already read through .Value above, so by this point it is
                        // never null and Open is always false.
                        itemTransaction.Transaction.Open = order.CreatedAt == null;
                        itemTransaction.Transaction.OpenDate = null;
                        itemTransaction.Transaction.SequenceID = 0;
                        itemTransaction.Transaction.NetTotalDocument = 0;
                        itemTransaction.Transaction.TotalSubValueDocument = 0;
                        itemTransaction.Transaction.DueDate = null;

                        string paymentMethod = "OTHER";
                        if (order.PaymentGatewayNames != null)
                        {
                            // The checks run in order, so "multibanco" wins over "manual" when an
                            // order has both gateways. Any other gateway stays "OTHER".
                            paymentMethod = order.PaymentGatewayNames.Any(n => n == "manual") ? "CASH" : paymentMethod;
                            paymentMethod = order.PaymentGatewayNames.Any(n => n == "multibanco") ? "MB" : paymentMethod;
                        }
                        itemTransaction.Transaction.PaymentMethod = paymentMethod;

                        itemTransaction.Transaction.TaxIncludedPrices = true;

                        itemTransaction.Transaction.Lines = new List<VelvaTo.Core.Models.TransactionDetail>();
                        foreach (var item in order.LineItems)
                        {
                            var trDetail = new VelvaTo.Core.Models.TransactionDetail();
                            // Tentative and freight lines, matched by title, are left out, and so
                            // are lines without a variant. Only real products become document
                            // lines.
                            bool isItemNotTentative = item.Title != TransactionLineTentativeCase._Title
                                                      && item.Title != TransactionLineTentativeCase._FreightTitle;
                            if (item.VariantId != null && isItemNotTentative)
                            {
                                // Product with VariantID 
                                trDetail.ItemID = item.VariantId.ToString();
                                trDetail.ItemDescription = item.Title + (string.IsNullOrEmpty(item.VariantTitle) ? string.Empty : " " + item.VariantTitle);
                                trDetail.Discount = 0;
                                trDetail.Qty = (decimal)item.Quantity;
                                // The warehouse is found by the line's shop location. A location
                                // with no entry in WarehouseIDRelation throws, and the whole batch
                                // fails.
                                trDetail.WarehouseID = eCommerce.Settings.Export.Document.WarehouseIDRelation.Where(x => x.DocumentOrigin == item.LocationId.ToString()).FirstOrDefault().WarehouseIDTarget;
                                trDetail.ItemPrice = (decimal)item.Price;
                                // The subtotal is rounded to 2 decimals. For example, 3 units at
                                // 9.99 give 29.97.
                                trDetail.ItemSubTotalPrice = decimal.Round(trDetail.ItemPrice * trDetail.Qty, 2); ;
                                // In EUR the currency amount is left at 0. In any other currency
                                // it repeats the document-currency value.
                                if (order.Currency == "EUR")
                                {
                                    trDetail.ItemSubTotalPriceCur = 0;
                                }
                                else
                                {
                                    trDetail.ItemSubTotalPriceCur = trDetail.ItemSubTotalPrice;
                                }
                                // A zero tax rate maps to the "ISE" tax ID and any other rate to
                                // the configured tax ID. Only the first tax line is read, so a
                                // line with no tax lines throws.
                                trDetail.TaxID = item.TaxLines.First()?.Rate == 0 ? "ISE" : TransactionLineTentativeCase.TaxID;
                                // The shop gives the rate as a fraction, so it is scaled to a
                                // percentage. For example, 0.23 becomes 23.
                                trDetail.TaxPercentage = (decimal)(item.TaxLines.First()?.Rate * 100);

                                if (item.TotalDiscount > 0)
                                {
                                    if (order.TotalTax > 0 && order.TotalLineItemsPrice > 0)
                                    {
                                        trDetail.ItemPriceWithoutTaxes = decimal.Round(((decimal)item.Price - ((decimal)item.Price * (order.TaxesIncluded == true ? 100 / ((decimal)order.TotalTax * 100 / (decimal)order.TotalLineItemsPrice) : 1))) - (decimal)item.TotalDiscount / (decimal)order.TotalLineItemsPrice, 2);
                                        trDetail.Discount = decimal.Round(((decimal)item.TotalDiscount / (decimal)order.TotalLineItemsPrice) / (decimal)trDetail.ItemPriceWithoutTaxes * (decimal)100, 2, MidpointRounding.AwayFromZero);
                                    }
                                    else
                                    {
                                        trDetail.ItemPriceWithoutTaxes = decimal.Round(order.TaxesIncluded == true ? (decimal)item.Price : ((decimal)item.Price - (decimal)item.Price * 1), 2);
                                    }
                                }
                                else
                                {
                                    if (order.TotalTax > 0 && order.TotalLineItemsPrice > 0)
                                    {
                                        trDetail.ItemPriceWithoutTaxes = decimal.Round(((decimal)item.Price - ((decimal)item.Price * (order.TaxesIncluded == true ? 100 / ((decimal)order.TotalTax * 100 / (decimal)order.TotalLineItemsPrice) : 1))), 2);
                                    }
                                    else
                                    {
                                        trDetail.ItemPriceWithoutTaxes = decimal.Round(order.TaxesIncluded == true ? (decimal)item.Price : ((decimal)item.Price - (decimal)item.Price * 1), 2);
                                    }
                                }
                                // This net value is the rounded unit net price times the quantity,
                                // so it is not rounded again.
                                trDetail.PriceWithoutTax = trDetail.Qty * trDetail.ItemPriceWithoutTaxes;

                                if (order.Currency == "EUR")
                                {
                                    trDetail.PriceWithoutTaxCur = 0;
                                }
                                else
                                {
                                    trDetail.PriceWithoutTaxCur = trDetail.PriceWithoutTax;
                                }

                                trDetail.AgentCommission = 0;
                                itemTransaction.Transaction.Lines.Add(trDetail);
                            }
                        }
                        itemTransactionGroup.itemTransaction = itemTransaction;
                        // Refunds carry only the refunded line ids and the refund time. Amounts
                        // are not copied.
                        itemTransactionGroup.refunds = (from refund in order.Refunds select new VelvaTo.Core.Models.ItemRefunds {
                            orderLineItemRefunds = refund.RefundLineItems.Select(lineItem => Convert.ToString(lineItem.LineItem.Id)).ToArray(),
                            refundId = Convert.ToString(refund.Id),
                            createdAt = Convert.ToDateTime((refund.CreatedAt).Value.DateTime)
                        }).ToArray();
                        // An order whose lines were all skipped (tentative, freight or without a
                        // variant) produces no document.
                        if (itemTransaction.Transaction.Lines.Count() > 0)
                        {
                            listItemTransactionGroup.Add(itemTransactionGroup);
                        }
#endif
                    }

                }

                catch (Exception ex)
                {
                    eCommerce.SmartApp.Logger.Error(ex);
                }
            });
            thread.Wait();

            return listItemTransactionGroup.ToList();
        }
        /// <summary>
        /// Updates Items Local Quantity
        /// Requires current DTO
        /// </summary>
        /// <returns></returns>   
        public bool UpdateDocumentsLocalQuantity()
        {
            UX_SD_SyncLogsModel uX_SD_SyncLogs = new UX_SD_SyncLogsModel() { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = string.Empty, EntityID = string.Empty };
            UX_SD_SyncLogsModel uX_SD_SyncLogs_Variation = new UX_SD_SyncLogsModel() { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = "Variation" };
            // Reserving runs only when at least one document state is set for reserved stock.
            // Otherwise nothing is touched and true is returned.
            if (eCommerce.Settings.Import.Store.DocumentCativeStock.DocumentState.Count > 0)
            {
                try
                {
                    uX_SD_SyncLogs.Value = @"UpdateDocumentsLocalQuantity start";
                    ShopHelper.AddSyncLog(uX_SD_SyncLogs);

                    var sqlUtilitySF = new SQLUtility(eCommerce.SmartApp);
                    // Every reserve in UX_SD_ExtraData is cleared before the open orders are read,
                    // so the totals posted below replace the old reserves instead of adding to
                    // them. If the order read then fails, all reserves stay at zero until the next
                    // run.
                    sqlUtilitySF.ExecuteCommand("UPDATE UX_SD_ExtraData SET Reserves = 0, DtAlTStock = NOW(), UpdateStockExtraData = 1 WHERE Reserves <> 0");

                    var DocumentListSchedulerLocalQuantityTask = ((ListResult<Order>)eCommerce.Store.GetDocuments(LoadSaleFilter(eCommerce.Settings.Import.Store.DocumentCativeStock)));
                    if (DocumentListSchedulerLocalQuantityTask != null)
                    {
                        var listItemsCative = new List<ItemsToCative>();
                        // Only orders with at least one line bound to a variant are read, since
                        // only those can reserve stock.
                        foreach (var document in DocumentListSchedulerLocalQuantityTask.Items.Where(x => x.LineItems.Any(l => l.VariantId != null)))
                        {
                            var refundedLineItemIds = new List<long>();
                            var quantity = 0;

                            if (document.Refunds != null)
                            {
                                document.Refunds.ForEach(refund =>
                                {
                                    refund.RefundLineItems.ForEach(item =>
                                    {
                                        var lineItemId = item.LineItemId.Value;
                                        refundedLineItemIds.Add(lineItemId);
                                    });
                                });
                            }

                            // A line counts toward the reserve only if no refund names its Id and
                            // the shop still marks it fulfillable. Lines already shipped or
                            // refunded no longer hold stock.
                            foreach (var lineItem in document.LineItems.Where(m => !refundedLineItemIds.Contains(m.Id.Value) && m.Fulfillable == true))
                            {
                                // A missing quantity counts as 0, so such a line adds nothing to
                                // the reserve.
                                quantity = lineItem.Quantity.GetValueOrDefault();
                                if (lineItem.VariantId != null)
                                {
                                    // Quantities are summed per variant across all orders. One
                                    // post per variant therefore carries the full reserved amount,
                                    // e.g. 2 units in one order and 3 in another post 5.
                                    if (listItemsCative.Where(x => x.ItemID == Convert.ToInt64(lineItem.VariantId)).Count() > 0)
                                    {
                                        listItemsCative.Where(x => x.ItemID == Convert.ToInt64(lineItem.VariantId)).FirstOrDefault().Quantity += quantity;
                                    }
                                    else
                                    {
                                        listItemsCative.Add(new ItemsToCative
                                        {
                                            ItemID = Convert.ToInt64(lineItem.VariantId),
                                            Quantity = quantity
                                        });
                                    }
                                }
                            }
                        }
                        listItemsCative.ForEach(x =>
                        {
                            // The summed quantity is written as the reserve of the variant's link
                            // row, one call per variant; UpdateStocksV2 takes it off the stock it
                            // sends.
                            StocksCheckReservesColumnVariation(new List<ItemsToCative> { x }, uX_SD_SyncLogs_Variation);
                        });
                    }
                    // Unpaid orders past their reservation window are cancelled only after the
                    // reserves are posted. Stock the shop restocks on cancel is then picked up by
                    // a later run.
                    CloseDocumetExpireCativeDate();
                }
                catch (Exception ex)
                {
                    string innerEx = ex.InnerException != null ? ex.InnerException.Message : string.Empty;
                    uX_SD_SyncLogs.Value = $@"UpdateDocumentsLocalQuantity error. Message: {ex.Message}. InnerException: {innerEx}";
                    ShopHelper.AddSyncLog(uX_SD_SyncLogs);
                }
                finally
                {
                    uX_SD_SyncLogs.Value = @"UpdateDocumentsLocalQuantity end";
                    // The end entry is logged even after an error, so every start in the sync log
                    // has a matching end.
                    ShopHelper.AddSyncLog(uX_SD_SyncLogs);
                }
            }
            return true;
        }

        /// <summary>
        /// Get Documnet create before Now() - Filter Days Back
        /// </summary>
        /// <param name="docFilters"></param>
        /// <returns></returns>
        private object GetDocumetExpireCativeDate(IDocumentFilter docFilters)
        {
            ListResult<Order> DocumentList = null;
            var docFilter = (ShopifyDocumentStatusFilter)docFilters;
            var thread = Task.Run(() =>
            {
                try
                {
                    // The lower bound is a fixed start date, so every older order that still
                    // matches the status filters is returned.
                    DateTime? SyncFilterDateStart = DateTimeUtility.ChangeTimeByFilterType(Convert.ToDateTime("2023-01-01T00:00:00.8865786+01:00"), DateTimeUtility.DateFilterType.Start);
                    // The window ends FilterDaysBack + 1 days before now, at the end of that day.
                    // With FilterDaysBack = 3, for example, only orders created 4 or more days ago
                    // are returned, so an order is never cancelled while still inside its
                    // reservation days.
                    DateTime? SyncFilterDateEnd = DateTimeUtility.ChangeTimeByFilterType(System.DateTime.Now.AddDays((docFilter.FilterDaysBack + 1) * -1), DateTimeUtility.DateFilterType.End);

                    var ordersService = new OrderService(eCommerce.Settings.Store.URL, eCommerce.Settings.Store.AccessField1);
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    // The same status, financial and fulfillment filters as the reserve step are
                    // used, so only orders that could hold a reserve are cancelled. At most 250
                    // orders are read per call.
                    OrderListFilter orderFilter = new OrderListFilter() { Status = docFilter.Status, FinancialStatus = docFilter.FinancialStatus, FulfillmentStatus = docFilter.FulfillmentStatus, Limit = 250 };
                    if (SyncFilterDateStart != null)
                        orderFilter.CreatedAtMin = SyncFilterDateStart;
                    if (SyncFilterDateEnd != null)
                        orderFilter.CreatedAtMax = SyncFilterDateEnd;

                    var DocumentListTask = ordersService.ListAsync(orderFilter);
                    DocumentListTask.Wait();
                    DocumentList = DocumentListTask.Result;
                }
                catch (Exception ex)
                {
                    eCommerce.SmartApp.Logger.Error(ex);
                }
            });
            thread.Wait();
            return DocumentList;
        }

        /// <summary>
        /// Close Document Expire Cative Date
        /// </summary>
        private void CloseDocumetExpireCativeDate()
        {
            UX_SD_SyncLogsModel uX_SD_SyncLogs = new UX_SD_SyncLogsModel() { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = string.Empty, EntityID = string.Empty };
            try
            {
                uX_SD_SyncLogs.Value = @"CloseDocumetExpireCativeDate start";
                ShopHelper.AddSyncLog(uX_SD_SyncLogs);

                var DocumentListSchedulerLocalQuantityTask = ((ListResult<Order>)GetDocumetExpireCativeDate(LoadSaleFilter(eCommerce.Settings.Import.Store.DocumentCativeStock)));
                if (DocumentListSchedulerLocalQuantityTask != null)
                {
                    var headers = new Dictionary<string, string>();
                    // The cancel call goes through HTTPUtility rather than the ShopifySharp
                    // client, so the access token has to be sent as a header here.
                    headers.Add("X-Shopify-Access-Token", eCommerce.Settings.Store.AccessField1);

                    DocumentListSchedulerLocalQuantityTask.Items.ForEach(x =>
                    {
                        uX_SD_SyncLogs.Value = $@"CloseDocumetExpireCativeDate, Closing Document: {x.Name}";
                        ShopHelper.AddSyncLog(uX_SD_SyncLogs);

                        // Each order is cancelled through the REST endpoint with restock=true, so
                        // the shop returns its stock, and email=false, so the customer gets no
                        // message. The empty JSON body gives the POST a length, which the shop
                        // requires. A failure on one order is logged and the loop moves on to the
                        // next.
                        HTTPUtility.EXECUTE($@"{eCommerce.Settings.Store.URL.TrimEnd('/')}/admin/api/2020-10/orders/{x.Id}/cancel.json", "restock=true&email=false", "POST", "{}", headers, out string response, out string exception_Message, string.Empty, "application/json");
                        if (string.IsNullOrEmpty(exception_Message))
                        {
                            uX_SD_SyncLogs.Value = $@"CloseDocumetExpireCativeDate, Closing Document: {x.Name} with success";
                            ShopHelper.AddSyncLog(uX_SD_SyncLogs);
                        }
                        else
                        {
                            uX_SD_SyncLogs.Value = $@"CloseDocumetExpireCativeDate, Closing Document: {x.Name} give the error: {exception_Message}";
                            ShopHelper.AddSyncLog(uX_SD_SyncLogs);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                string innerEx = ex.InnerException != null ? ex.InnerException.Message : string.Empty;
                uX_SD_SyncLogs.Value = $@"CloseDocumetExpireCativeDate error. Message: {ex.Message}. InnerException: {innerEx}";
                ShopHelper.AddSyncLog(uX_SD_SyncLogs);
            }
            finally
            {
                uX_SD_SyncLogs.Value = @"CloseDocumetExpireCativeDate end";
                ShopHelper.AddSyncLog(uX_SD_SyncLogs);
            }
        }
        /// <summary>
        /// Commands the warehouse stocks to be updated in the target system.
        /// Requires current DTO
        /// </summary>
        /// <returns></returns>
        public bool UpdateStocks()
        {
            UX_SD_SyncLogsModel uX_SD_SyncLogs = new UX_SD_SyncLogsModel() { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = string.Empty, EntityID = string.Empty };
            UX_SD_SyncLogsModel uX_SD_SyncLogs_Variation = new UX_SD_SyncLogsModel() { Key1 = "SHOP", Key2 = SyncController.SyncGUID.ToString(), Entity = "Item" };
            try
            {
                uX_SD_SyncLogs.Value = @"UpdateStocks start";
                ShopHelper.AddSyncLog(uX_SD_SyncLogs);

                string sqlQuery = string.Empty;

                // Each warehouse relation is handled on its own, so an item stocked in several
                // groups can be posted once per group.
                eCommerce.Settings.Export.Item.WarehouseRelation.ForEach(feWarehouse =>
                {
                    // When full sync is off, an item is chosen only if its stock row or its Item
                    // row changed after the last time its variation was sent. The date and hour
                    // columns are joined into one comparable timestamp first.
                    sqlQuery = $@"
                        SELECT 
                            s.ItemID
                        FROM (
                            SELECT 
                                ex.EntityID AS entityID, 
                                ex.`Value` AS idShop, 
                                s.ItemID
                            FROM UX_SD_ExtraData ex 
                            INNER JOIN stock s 
                                ON ex.EntityID = CONCAT(s.itemid, '-', s.ColorID, '-', s.SizeID)
                            WHERE 
                                Entity = 'Variation' 
                                AND WarehouseID IN ({string.Join(",", feWarehouse.WarehouseIDs.ToArray())}) 
                                AND (
                                    ({Convert.ToByte(eCommerce.Settings.Sync.SyncStocksFull)} = 1)
                                    OR 
                                    ({Convert.ToByte(eCommerce.Settings.Sync.SyncStocksFull)} = 0 AND (
                                        CONCAT(DATE_FORMAT(s.DtAlt, '%Y-%m-%d'), ' ', TIME_FORMAT(SEC_TO_TIME(s.HrAlt * 86400), '%H:%i:%s')) 
                                        > CONCAT(DATE_FORMAT(ex.DtAlt, '%Y-%m-%d'), ' ', TIME(ex.DtAlt))
                                        OR 
                                        (
                                            (SELECT 
                                                CONCAT(DATE_FORMAT(DtAlt, '%Y-%m-%d'), ' ', TIME_FORMAT(SEC_TO_TIME(HrAlt * 86400), '%H:%i:%s')) 
                                            FROM Item 
                                            WHERE ItemID = s.ItemID 
                                            LIMIT 1) 
                                            > CONCAT(DATE_FORMAT(ex.DtAlt, '%Y-%m-%d'), ' ', TIME(ex.DtAlt))
                                        )
                                    ))
                                )
                            GROUP BY ex.EntityID, ex.`Value`, s.ItemID
                        ) mew
                        INNER JOIN stock s 
                            ON s.ItemID = mew.ItemID 
                            AND s.WarehouseID IN ({string.Join(",", feWarehouse.WarehouseIDs.ToArray())})
                        GROUP BY s.ItemID;
                    ";

                    if (!string.IsNullOrEmpty(sqlQuery))
                    {
                        // The query is rebuilt for every relation, so the string is never empty
                        // here and the else branch does not run.
                        using (DataTable dtItemShop = SQLUtility.GetDataTable(sqlQuery))
                        {
                            dtItemShop.Rows.Cast<DataRow>().ToList().ForEach(fe =>
                            {
                                string itemId = string.Empty;
                                try
                                {
                                    itemId = fe["ItemID"].ToString();
                                    // Stock is sent by posting the whole item fetched from the
                                    // back office. An item that cannot be read is skipped without
                                    // a log entry.
                                    var apiStockResult = eCommerce.SmartApp.SageControllers.Item.Get(itemId);
                                    Item item = apiStockResult != null && apiStockResult.Status == System.Net.HttpStatusCode.OK ? apiStockResult.Data : null;

                                    if (item != null)
                                    {
                                        uX_SD_SyncLogs_Variation.EntityID = itemId;

                                        bool resultUpdateItem = eCommerce.Store.PostItem(item, false, true, false, true);
                                        // After a successful post, every variation of the item has
                                        // its DtAlt stamped, so unchanged items are not sent again
                                        // on the next incremental run. The item id is escaped for
                                        // the LIKE pattern.
                                        if (resultUpdateItem) { new SQLUtility(eCommerce.SmartApp).ExecuteCommand($@"
                                            update UX_SD_ExtraData set DtAlt = getdate() where Entity = 'Variation' and Key1 = 'SHOP' and Key2 = '{eCommerce.Settings.StoreID.ToString()}'
                                            and EntityID like '{itemId.Replace("'", "''")}-%'
                                        "); }

                                        uX_SD_SyncLogs_Variation.Value = $@"UpdateItemStock result: {resultUpdateItem}.";
                                        ShopHelper.AddSyncLog(uX_SD_SyncLogs_Variation);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    uX_SD_SyncLogs.Value = $@"UpdateItemStock ItemID {itemId} error: {ex.Message}. InnerException: {ex.InnerException?.Message ?? string.Empty}. StackTrace: {ex.StackTrace}.";
                                    ShopHelper.AddSyncLog(uX_SD_SyncLogs);
                                }
                            });
                        };
                    }
                    else
                    {
                        uX_SD_SyncLogs.Value = $@"UpdateStocks error WarehouseRelation empty. Check settings. Cannot update stock.";
                        ShopHelper.AddSyncLog(uX_SD_SyncLogs);
                    }
                });
            }
            catch (Exception ex)
            {
                string innerEx = ex.InnerException != null ? ex.InnerException.Message : string.Empty;
                uX_SD_SyncLogs.Value = $@"UpdateStocks error. Message: {ex.Message}. InnerException: {innerEx}";
                ShopHelper.AddSyncLog(uX_SD_SyncLogs);
            }
            finally
            {
                uX_SD_SyncLogs.Value = @"UpdateStocks end";
                ShopHelper.AddSyncLog(uX_SD_SyncLogs);
            }

            // The result is always true. Failures show up only in the sync log.
            return true;
        }
    }
}
