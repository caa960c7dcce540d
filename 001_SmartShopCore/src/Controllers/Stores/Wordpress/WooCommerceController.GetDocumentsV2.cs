/*
 * Fetches one page of WooCommerce orders through the store's REST API and turns each into an
 * ItemTransactionGroup for Sage. Each group carries the customer with billing and shipping
 * addresses, the document series, tender, warehouse, detail lines, freight, coupon discount and
 * totals. An order's refunds are read before its lines are built and lower the line quantities, so
 * fully refunded lines drop out. Each order is mapped inside its own try. On success the group is
 * added and a sync log entry is written; on failure an error entry is logged and the loop moves
 * on. Settings read from eCommerce drive the paging, status, mappings and defaults.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VelvaTo.Core.Extensions;
using VelvaTo.Core.Models;
using VelvaTo.Core.Utilities;
using VelvaTo.Sage50c.EF;
using VelvaTo.Sage50c.Utilities;
using SmartShop.Core.Helpers;
using SmartShop.Core.Models;
using S50cBL22;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Web.Http.Validation;
using WooCommerceNET;
using WooCommerceNET.WooCommerce.v2;
using WooCommerceNET.WooCommerce.v3;
using Order = WooCommerceNET.WooCommerce.v3.Order;
using Product = WooCommerceNET.WooCommerce.v3.Product;
using WCObject = WooCommerceNET.WooCommerce.v3.WCObject;

namespace SmartShop.Core.Controllers.Stores.Wordpress
{
    public partial class WooCommerceController : IStore<IDocumentFilter>
    {
        List<ItemTransactionGroup> GetDocumentsV2()
        {
            // Only the first configured status is sent, so orders in other listed statuses are not
            // fetched.
            String orderStatus = eCommerce.Settings.Import.Store.DocumentStatus[0];

            // The endpoint is the store URL plus the versioned WooCommerce path; with Version 3
            // the path ends in /wp-json/wc/v3. AccessField1 and AccessField2 are the two
            // credentials handed to RestAPI.
            RestAPI rest = new RestAPI(eCommerce.Settings.Store.URL + $"/wp-json/wc/v{eCommerce.Settings.Store.Version}", eCommerce.Settings.Store.AccessField1, eCommerce.Settings.Store.AccessField2);

            WCObject wc = new WCObject(rest);
            List<Order> orders = new List<Order>();

            Dictionary<String, String> orderParams = new Dictionary<string, string>();

            // Page and per_page select one slice of the list after it is sorted newest first, e.g.
            // Page 2 with Limit 50 gives orders 51 to 100.
            orderParams.Add("page", eCommerce.Settings.Sync.Page.ToString());
            orderParams.Add("per_page", eCommerce.Settings.Sync.Limit.ToString());
            orderParams.Add("status", orderStatus);
            orderParams.Add("orderby", "date");
            orderParams.Add("order", "desc");

            // Blocks on the async call; an API failure surfaces here, before any per-order try, so
            // it leaves the method.
            List<Order> wooOrders = wc.Order.GetAll(orderParams).Result;

            // The fetched orders are copied into the list the loop walks.
            wooOrders.ToList().ForEach(w => orders.Add(w));

            List<ItemTransactionGroup> listItemTransactionGroup = new List<ItemTransactionGroup>();

            ShopHelper helper = new ShopHelper();

            foreach (Order doc in orders)
            {
                // A fresh group per order means a failure part way through loses only this order's
                // group, which is then never added.
                ItemTransactionGroup itemTransactionGroup = new ItemTransactionGroup();

                try
                {
                    // The old reference keeps a leading hash, e.g. order 123 totalling 45.50 gives
                    // "#123 - 45.50€"; the new one drops the hash and is cut to 50 characters.
                    String contractReferenceNumberOld = $"#{doc.id} - {doc.total}€";

                    String contractReferenceNumber = $"{doc.id} - {doc.total}€".TruncateLongString(50);

                    // With a NIF meta key configured, the tax ID is that meta entry's value;
                    // without one, the customer ID is used. If no meta entry has the key, Find
                    // returns null, reading its value throws and the order ends in the catch.
                    String federalTaxID = eCommerce.Settings.Import.Store.NIFCustomFieldKey != null ? doc.meta_data.Find(q => q.key == eCommerce.Settings.Import.Store.NIFCustomFieldKey).value.ToString() : doc.customer_id.Value.ToString();

                    // The identity document ID follows the same pattern with its own meta key,
                    // converted to Int64, so a non-numeric meta value throws and fails the order.
                    Int64 identityDocumentID = eCommerce.Settings.Import.Store.DocumentCustomFieldKey != null ? Convert.ToInt64(doc.meta_data.Find(q => q.key == eCommerce.Settings.Import.Store.DocumentCustomFieldKey).value) : doc.customer_id.Value;

                    // A company name wins over the person's name for OrganizationName; only the
                    // composed first and last name is cut to 80 characters. VatRegionID takes the
                    // first fee line's tax total converted to Int16, or 0 when the order has no
                    // fee lines.
                    itemTransactionGroup.Customer.BillingAddress = new Address
                    {
                        AddressLine1 = doc.billing.address_1,
                        AddressLine2 = doc.billing.address_2,
                        MobileTelephone1 = doc.billing.phone,
                        PostalCode = $"{doc.billing.postcode} {doc.billing.city}",
                        CountryID = doc.billing.country,
                        Email = doc.billing.email,
                        FederalTaxId = federalTaxID,
                        OrganizationName = !String.IsNullOrEmpty(doc.billing.company) ? doc.billing.company : $"{doc.billing.first_name} {doc.billing.last_name}".TruncateLongString(80),
                        VatRegionID = doc.fee_lines !=null && doc.fee_lines.Count > 0 ? Convert.ToInt16(doc.fee_lines[0].total_tax) : (Int16)0
                    };

                    // ProvinceID comes from the helper's lookup on the billing country and city,
                    // so BillingAddress must be set first because its CountryID is read here.
                    itemTransactionGroup.Customer.ProvinceID = helper.GetProvinceLocality(1, itemTransactionGroup.Customer.BillingAddress.CountryID, doc.billing.city, "");

                    // The customer record copies the billing data; OrganizationName is read back
                    // from BillingAddress so it keeps the same truncation.
                    itemTransactionGroup.Customer.AddressLine1 = doc.billing.address_1;
                    itemTransactionGroup.Customer.AddressLine2 = doc.billing.address_2;
                    itemTransactionGroup.Customer.PostalCode = $"{doc.billing.postcode} {doc.billing.city}";
                    itemTransactionGroup.Customer.Telephone1 = doc.billing.phone;
                    itemTransactionGroup.Customer.Email = doc.billing.email;
                    itemTransactionGroup.Customer.FederalTaxId = federalTaxID;
                    itemTransactionGroup.Customer.OrganizationName = itemTransactionGroup.Customer.BillingAddress.OrganizationName;
                    itemTransactionGroup.Customer.CountryID = doc.billing.country;

                    // The shipping address is built the same way but without email or tax ID; its
                    // country drives the series mapping below.
                    itemTransactionGroup.Customer.ShippingAddress = new Address
                    {
                        AddressLine1 = doc.shipping.address_1,
                        AddressLine2 = doc.shipping.address_2,
                        MobileTelephone1 = doc.shipping.phone,
                        PostalCode = $"{doc.shipping.postcode} {doc.shipping.city}",
                        CountryID = doc.shipping.country,
                        OrganizationName = !String.IsNullOrEmpty(doc.shipping.company) ? doc.shipping.company : $"{doc.shipping.first_name} {doc.shipping.last_name}".TruncateLongString(80)
                    };

                    // The party address on the group is the shipping address, not the billing one.
                    itemTransactionGroup.PartyAddressLine1 = doc.shipping.address_1;
                    itemTransactionGroup.PartyAddressLine2 = doc.shipping.address_2;
                    itemTransactionGroup.PartyPostalCode = $"{doc.shipping.postcode} {doc.shipping.city}";

                    //Obter o trans serial do cliente ou o por defeito das definições.
                    String transSerialPerCountry = String.Empty;

                    // With a TransSerialMapping entry, the series is the first value the mapping
                    // yields for the shipping country, and null when it yields none. Without the
                    // entry, the configured Sage series is used.
                    if (eCommerce.Settings.ExtraData.Any(x => x.StoreType.Equals("TransSerialMapping", StringComparison.InvariantCultureIgnoreCase)))
                    {
                        transSerialPerCountry = new SageController().GetExtraDataPlaceHolderValues(eCommerce.Settings.ExtraData.FirstOrDefault(x => x.StoreType.Equals("TransSerialMapping", StringComparison.InvariantCultureIgnoreCase)), "{countryID}", itemTransactionGroup.Customer.ShippingAddress.CountryID).FirstOrDefault();
                    }
                    else
                    {
                        transSerialPerCountry = eCommerce.Settings.Import.Sage.TransSerial;
                    }

                    //Obter o meio de pagamento a partir do nome
                    List<TenderLineItem> tenderLineItems = new List<TenderLineItem>();

                    if (eCommerce.Settings.ExtraData.Any(x => x.StoreType.Equals("TenderMapping", StringComparison.InvariantCultureIgnoreCase)))
                    {
                        // Int16.Parse needs the mapping to yield a number for the payment method;
                        // a missing or non-numeric value throws and the order is logged as failed.
                        Int16 tenderId = Int16.Parse(new SageController().GetExtraDataPlaceHolderValues(eCommerce.Settings.ExtraData.FirstOrDefault(x => x.StoreType.Equals("TenderMapping", StringComparison.InvariantCultureIgnoreCase)), "{tenderName}", doc.payment_method).FirstOrDefault());

                        // The single tender line carries the whole order total.
                        tenderLineItems.Add(new TenderLineItem
                        {
                            Amount = Convert.ToDouble(doc.total),
                            Tender = new Tender
                            {
                                TenderID = tenderId
                            }
                        });
                    }

                    // Starts from the configured warehouse; the mapping below may replace it for
                    // this order only.
                    Int16 warehouseId = eCommerce.Settings.Import.Sage.WarehouseID;

                    //Obter o armazem se existir, se não existir deixa o por defeito
                    if (eCommerce.Settings.ExtraData.Any(x => x.StoreType.Equals("WarehouseMapping", StringComparison.InvariantCultureIgnoreCase)))
                    {
                        // If the shipping title does not map to a number, the default is kept.
                        // Every order needs at least one shipping line, or indexing [0] throws.
                        if (Int16.TryParse(new SageController().GetExtraDataPlaceHolderValues(eCommerce.Settings.ExtraData.FirstOrDefault(x => x.StoreType.Equals("WarehouseMapping", StringComparison.InvariantCultureIgnoreCase)), "{shippingTittle}", doc.shipping_lines[0].method_title).FirstOrDefault(), out Int16 mappedWarehouseId))
                        {
                            warehouseId = mappedWarehouseId;
                        }
                    }

                    // TenderID is taken from the first tender line when a mapping produced one,
                    // otherwise 0. All three dates are the import time, not the order date, and
                    // prices are marked as excluding tax.
                    itemTransactionGroup.ItemTransaction = new ItemTransaction
                    {
                        TransSerial = transSerialPerCountry,
                        TransDocument = eCommerce.Settings.Import.Sage.TransDocument,
                        DefaultWarehouse = warehouseId,
                        TenderID = tenderLineItems.Count > 0 ? (Int16)tenderLineItems[0].Tender.TenderID : (Int16)0,
                        TransactionTaxIncluded = false,
                        ContractReferenceNumber = contractReferenceNumber,
                        ContractReferenceNumberOld = contractReferenceNumberOld,
                        SalesmanID = eCommerce.Settings.Import.Sage.SalesmanID,
                        UnloadPlaceAddressLine1 = doc.shipping.address_1,
                        UnloadPlaceAddressLine2 = doc.shipping.address_2,
                        UnloadPlacePostalCode = $"{doc.shipping.postcode} {doc.shipping.city}",
                        InvoiceDate = DateTime.Now,
                        ActualDeliveryDate = DateTime.Now,
                        DeferredPaymentDate = DateTime.Now,
                        Comments = doc.customer_note,
                        TenderLineItem = tenderLineItems,
                        ShopIdentityDocumentID = identityDocumentID
                    };

                    itemTransactionGroup.ItemTransaction.TotalFreightAmountWithTax = 0;

                    // Freight starts at zero and each shipping line's total is added, e.g. lines
                    // of 3.50 and 2.00 give 5.50.
                    doc.shipping_lines.ForEach(fe => itemTransactionGroup.ItemTransaction.TotalFreightAmountWithTax += Convert.ToDouble(fe.total));

                    //Logica dos refunds.
                    List<long> refundedLineItemIds = new List<long>();

                    doc.refunds.ForEach(fe =>
                    {
                        // Each refund is fetched by its own ID and the order ID and waited on
                        // synchronously; a null result skips that refund.
                        using (var orderRefunds = wc.Order.Refunds.Get((int)fe.id.Value, (int)doc.id.Value, null))
                        {
                            orderRefunds.Wait();

                            if (orderRefunds.Result == null)
                            {
                                return;
                            }

                            orderRefunds.Result.line_items.ForEach(feLineItem =>
                            {
                                // Refund lines are matched to order lines by product ID, first
                                // match only, so when two order lines share a product only the
                                // first is reduced.
                                var orderItem = doc.line_items.Where(w => w.product_id == feLineItem.product_id).FirstOrDefault();

                                // Whatever the sign of the refund quantity, its size is
                                // subtracted: ordered 3 with a refund line of -1 or 1 leaves 2,
                                // and a refund quantity of 0 changes nothing.
                                if (orderItem != null)
                                {
                                    //corrigir valores.
                                    orderItem.quantity += (feLineItem.quantity > 0 ? feLineItem.quantity * -1 : feLineItem.quantity);
                                }
                            });
                        }
                    });

                    // Only lines with a positive quantity after refunds become details, so a line
                    // refunded in full is skipped.
                    foreach (OrderLineItem lineItem in doc.line_items.Where(w => !refundedLineItemIds.Contains(Convert.ToInt64(w.product_id)) && w.quantity > 0))
                    {
                        // The product is fetched by the line's product ID before that ID may be
                        // swapped for the variation ID, so the sku used below is this product's.
                        Product product = wc.Product.Get((long)(Int64)lineItem.product_id).Result;

                        // The unit price is the order line's per-unit price. For example, a 30.00
                        // total with 3 ordered gives 10.00, even when 1 is refunded.
                        decimal unitPrice = Convert.ToDecimal(lineItem.price);

                        // With AutoImportVariants on, the line's product ID is overwritten with
                        // its variation ID.
                        lineItem.product_id = eCommerce.Settings.Import.Store.AutoImportVariants.Value ? lineItem.variation_id : lineItem.product_id;

                        // When a custom property key is set and the line has that meta entry, its
                        // value replaces the line name, and the detail then uses it as both ItemID
                        // and Description.
                        if (eCommerce.Settings.Import.Store.CustomPropertyKey != null)
                        {
                            lineItem.name = lineItem.meta_data.Find(q => q.key.Equals(eCommerce.Settings.Import.Store.CustomPropertyKey, StringComparison.InvariantCultureIgnoreCase)) != null ? lineItem.meta_data.Find(q => q.key.Equals(eCommerce.Settings.Import.Store.CustomPropertyKey, StringComparison.InvariantCultureIgnoreCase)).value.ToString() : lineItem.name;
                        }

                        // With a location meta key set, the line's meta value, or 1 when the entry
                        // is missing, is parsed and written back into the shared Sage WarehouseID
                        // setting.
                        if (eCommerce.Settings.Import.Store.LocationCustomMeta != null)
                        {
                            eCommerce.Settings.Import.Sage.WarehouseID = short.Parse(lineItem.meta_data.Find(q => q.key.Equals(eCommerce.Settings.Import.Store.LocationCustomMeta, StringComparison.InvariantCultureIgnoreCase)) != null ? lineItem.meta_data.Find(q => q.key.Equals(eCommerce.Settings.Import.Store.LocationCustomMeta, StringComparison.InvariantCultureIgnoreCase)).value.ToString() : "1");
                        }

                        // ItemID is the product sku unless the custom property meta entry exists.
                        // Quantity falls back to 1 when the line has none. WarehouseID comes from
                        // the location meta, or 1 when that entry is missing, and from the setting
                        // when no location key is configured.
                        ItemTransactionDetail itemTransactionDetail = new ItemTransactionDetail
                        {
                            ItemID = eCommerce.Settings.Import.Store.CustomPropertyKey == null || lineItem.meta_data.Find(q => q.key.Equals(eCommerce.Settings.Import.Store.CustomPropertyKey, StringComparison.InvariantCultureIgnoreCase)) == null ? product.sku : lineItem.name,
                            Description = lineItem.name,
                            Quantity = (Double)(lineItem.quantity ?? 1),
                            UnitPrice = (Double)unitPrice,
                            TaxableGroupID = StaticObjects.ConfItemDefaults.DefaultTaxableGroupID,
                            WarehouseID = eCommerce.Settings.Import.Store.LocationCustomMeta == null ? eCommerce.Settings.Import.Sage.WarehouseID : short.Parse(lineItem.meta_data.Find(q => q.key.Equals(eCommerce.Settings.Import.Store.LocationCustomMeta, StringComparison.InvariantCultureIgnoreCase)) != null ? lineItem.meta_data.Find(q => q.key.Equals(eCommerce.Settings.Import.Store.LocationCustomMeta, StringComparison.InvariantCultureIgnoreCase)).value.ToString() : "1")
                        };

                        // Smart variants read colour and size from the last two dash-separated
                        // parts of ItemID, e.g. "SHIRT-3-12" gives ColorID 3 and SizeID 12. An
                        // ItemID with fewer parts or non-numeric ones throws and fails the whole
                        // order.
                        if (eCommerce.Settings.Import.Sage.UseSmartVariants)
                        {

                            String[] itemRef = itemTransactionDetail.ItemID.Split('-');

                            itemTransactionDetail.ColorID = Convert.ToInt16(itemRef[itemRef.Length - 2]);

                            itemTransactionDetail.SizeID = Convert.ToInt16(itemRef[itemRef.Length - 1]);

                        }
                        else
                        {
                            // Without smart variants, colour and size are 0.
                            itemTransactionDetail.ColorID = 0;
                            itemTransactionDetail.SizeID = 0;
                        }

                        itemTransactionGroup.ItemTransaction.Details.Add(itemTransactionDetail);
                    }

                    //Coupon Port System
                    //0.354359425 -> subtotal
                    //77.97867957 -> discount total
                    //1.535689633 -> discount tax
                    //77.62499017 -> total (0.354359425 - 77.97867957) -> total - discount total = total
                    //The total tax is 1.535689633

                    if (itemTransactionGroup.ItemTransaction.Details.Count > 0)
                    {
                        // Each coupon adds its share to the discount percentage, so with several
                        // coupons all of them count.
                        foreach (OrderCouponLine orderCoupon in doc.coupon_lines)
                        {
                            // Each coupon passes RuleOf3 the details' sum of unit price times
                            // quantity, 100, and its own discount negated, and the result is added
                            // to PaymentDiscountPercent1.
                            itemTransactionGroup.PaymentDiscountPercent1 += new DocumentsController().RuleOf3(itemTransactionGroup.ItemTransaction.Details.Sum(x => x.UnitPrice * x.Quantity), 100, Convert.ToDouble(orderCoupon.discount) * -1);
                        }
                    }

                    // TotalAmount is always the order total; the VAT split below is set only when
                    // the order has tax.
                    itemTransactionGroup.TotalAmount = (Double)(doc.total.Value);

                    //--- TOTAL TAXES ---
                    if (doc.total_tax.Value > 0)
                    {
                        // The split is total minus tax, e.g. a total of 123.00 with tax of 23.00
                        // gives 100.00 without VAT.
                        itemTransactionGroup.TotalVATAmount = Convert.ToDouble(doc.total_tax.Value);
                        itemTransactionGroup.TotalWithVATAmount = (Double)(doc.total.Value);
                        itemTransactionGroup.TotalWithoutVATAmount = Convert.ToDouble((doc.total - doc.total_tax).Value);
                    }

                    // ExternalID keeps the WooCommerce order ID as a string.
                    itemTransactionGroup.ExternalID = doc.id.Value.ToString();

                    // The group is added only after every step above has succeeded.
                    listItemTransactionGroup.Add(itemTransactionGroup);

                    //Guardar log sync
                    helper.AddSyncLog(new UX_SD_SyncLogs
                    {
                        Key1 = "SHOP",
                        Key2 = SyncController.SyncGUID.ToString(),
                        Entity = "Document",
                        EntityID = doc.id.ToString(),
                        Value = $"Leitura {doc.number} ok."
                    });
                }
                catch (Exception ex)
                {
                    //Guardar log sync
                    helper.AddSyncLog(new UX_SD_SyncLogs
                    {
                        Key1 = "SHOP",
                        Key2 = SyncController.SyncGUID.ToString(),
                        Entity = "Document",
                        EntityID = doc.id.ToString(),
                        Value = $"Erro na sincronização do documento {doc.number}. Error: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}. StackTrace: {ex.StackTrace}"
                    });

                    // Besides the sync log entry, the exception goes to the app logger, and the
                    // order is left out of the result.
                    eCommerce.SmartApp.Logger.Error(ex);
                }
            }

            // Holds the groups of the orders that mapped without error, in the API's newest-first
            // order.
            return listItemTransactionGroup;
        }

    }
}
