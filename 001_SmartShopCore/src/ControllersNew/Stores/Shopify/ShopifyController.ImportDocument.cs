/*
 * Turns one Shopify order into an ItemTransactionGroup and adds it to the caller's list only if
 * every product line resolves. Customer and party data come from the billing address first, then
 * the shipping address, then the customer's default address. Transaction serial, tender and
 * warehouse start from fixed settings and can be remapped through ExtraData entries keyed
 * "TransSerial", "TenderLineItem", "TenderID" and "DefaultWarehouse". Shipping tax lines and
 * shipping refunds become discount transactions, and line items that are not refunded become
 * detail lines, optionally resolved by barcode. Exceptions are logged to the sync log and the
 * logger, not rethrown, so the caller moves on to its next order.
 */
using Newtonsoft.Json;
using NLog;
using VelvaTo.Core.DataLayer;
using VelvaTo.Core.HelpersAndUtilities;
using VelvaTo.Core.Models;
using VelvaTo.Core.Utilities;
using SmartShop.Core.HelpersNew;
using SmartShop.Core.Models;
using SmartShop.Core.Services;
using SmartShop.Core.Services.Shopify;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Dynamic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Timers;
using System.Web;
using ShopifySharp;
using ShopifySharp.Filters;
using MoreLinq;

namespace SmartShop.Core.ControllersNew.Stores.Shopify
{
    public partial class ShopifyController : IStore<IDocumentFilter>
    {

        /// <summary>
        /// The method returns nothing. Its only output is the group appended to
        /// listItemTransactionGroup, plus sync log rows tagged with SyncController.SyncGUID and the
        /// order number. productService is used only when UsePOSIdentity is set, to fetch variant
        /// barcodes. The method also changes doc itself: TaxesIncluded and CreatedAt are
        /// overwritten before anything reads them.
        /// </summary>
        private void _importDocument(ShopifySharp.Order doc, SmartShop.Core.Services.Shopify.ProductService productService, List<ItemTransactionGroup> listItemTransactionGroup)
        {
            // Created outside the try so the catch blocks share the same instance. Its Customer
            // property is written into directly below and is not created here.
            var itemTransactionGroup = new ItemTransactionGroup();

            try
            {

                // Cleared by line-level failures: a missing barcode, an unknown barcode, or an
                // empty ItemID. A false value keeps the group out of the list, but the summary log
                // below is still written, reporting "not ok".
                var isDocSuccessfullyLoaded = true;
                // Legacy reference, for example order 1001 with total 25.50 gives "#1001 -
                // 25.50€". The decimal is formatted with the current culture, so the separator may
                // be a comma.
                var ContractReferenceNumber = string.Format("#{0} - {1}€", doc.OrderNumber, doc.TotalPrice);


                // Extended reference that also carries the first shipping title, the comma-joined
                // gateway names and the source name cut to 255 characters. Example: "#1001 -
                // 25.50€ - Standard - paypal,manual - web". A missing shipping line adds an empty
                // title between the dashes.
                var ContractReferenceNumber_v2 = string.Concat("#", string.Format("{0} - ", doc.OrderNumber), string.Format("{0}€ - ", doc.TotalPrice), doc.ShippingLines.FirstOrDefault()?.Title, " - ", string.Join(",", doc.PaymentGatewayNames?.ToArray()), " - ", (doc.SourceName ?? "").TruncateLongString(255));
                // One tax number, read through the configured JSON property and mask. It is reused
                // for both addresses, the customer and the party.
                var NIF = HelpersNew.ShopHelper.ExtractProperty(doc, eCommerce.Settings.Import.Store.NIFJsonProperty, eCommerce.Settings.Import.Store.NIFJsonPropertyMask);
                // The customer's email is preferred; the order-level email is used only when the
                // customer's is null or empty.
                var Email = string.IsNullOrEmpty(doc.Customer?.Email) ? doc.Email : doc.Customer?.Email;
                // Forcing TaxesIncluded to true means TransactionTaxIncluded on the header is
                // always true. CreatedAt is replaced by the current time, which becomes every
                // tender line's create, trans and update date.
                doc.TaxesIncluded = true;
                doc.CreatedAt = DateTime.Now;
                // These four values describe the unload (delivery) place. The shipping block runs
                // after the billing block and overwrites them, so the shipping address wins when
                // both exist.
                var doc_unloadAddress1 = string.Empty;
                var doc_unloadAddress2 = string.Empty;
                var doc_unloadPostalCode = string.Empty;
                var doc_CountryCode = string.Empty;
                if (doc.BillingAddress != null)
                {
                    // PostalCode joins Zip and Province with a space, so Zip "1000-001" and
                    // Province "Lisboa" give "1000-001 Lisboa". OrganizationName trims the inner
                    // sides of first and last name and joins them with one space. With only a last
                    // name there is no leading space.
                    itemTransactionGroup.Customer.BillingAddress = new VelvaTo.Core.Models.Address
                    {
                        AddressLine1 = doc.BillingAddress.Address1,
                        AddressLine2 = doc.BillingAddress.Address2,
                        MobileTelephone1 = doc.BillingAddress.Phone,
                        PostalCode = doc.BillingAddress.Zip + " " + doc.BillingAddress.Province,
                        CountryID = doc.BillingAddress.CountryCode,
                        Email = Email,
                        FederalTaxId = NIF,
                        OrganizationName = (!string.IsNullOrEmpty(doc.BillingAddress.FirstName) ? doc.BillingAddress.FirstName.TrimEnd() + " " : string.Empty) + (!string.IsNullOrEmpty(doc.BillingAddress.LastName) ? doc.BillingAddress.LastName.TrimStart() : string.Empty),
                    };
                    // With a billing address, the customer's contact and address fields and the
                    // party fields all take the billing values. The shipping block below does not
                    // overwrite them, except CountryID.
                    itemTransactionGroup.Customer.Email = Email;
                    itemTransactionGroup.Customer.FederalTaxId = NIF;
                    itemTransactionGroup.Customer.OrganizationName = itemTransactionGroup.Customer.BillingAddress.OrganizationName;
                    itemTransactionGroup.Customer.AddressLine1 = doc.BillingAddress.Address1;
                    itemTransactionGroup.Customer.AddressLine2 = doc.BillingAddress.Address2;
                    itemTransactionGroup.Customer.PostalCode = doc.BillingAddress.Zip + " " + doc.BillingAddress.Province;
                    itemTransactionGroup.Customer.Telephone1 = doc.BillingAddress.Phone;
                    itemTransactionGroup.Customer.CountryID = doc.BillingAddress.CountryCode;
                    // Party fields feed the unload-place fallbacks in the ItemTransaction built
                    // below.
                    itemTransactionGroup.PartyFederalTaxID = NIF;
                    itemTransactionGroup.PartyAddressLine1 = doc.BillingAddress.Address1;
                    itemTransactionGroup.PartyAddressLine2 = doc.BillingAddress.Address2;
                    itemTransactionGroup.PartyPostalCode = doc.BillingAddress.Zip + " " + doc.BillingAddress.Province;

                    doc_unloadAddress1 = doc.BillingAddress.Address1;
                    doc_unloadAddress2 = doc.BillingAddress.Address2;
                    doc_unloadPostalCode = doc.BillingAddress.Zip + " " + doc.BillingAddress.Province;
                    doc_CountryCode = doc.BillingAddress.CountryCode;
                }

                if (doc.ShippingAddress != null)
                {
                    // Only ShippingAddress, CountryID and, if still empty, the party address are
                    // taken from shipping. The customer's own address lines stay as billing left
                    // them.
                    itemTransactionGroup.Customer.ShippingAddress = new VelvaTo.Core.Models.Address
                    {
                        AddressLine1 = doc.ShippingAddress.Address1,
                        AddressLine2 = doc.ShippingAddress.Address2,
                        MobileTelephone1 = doc.ShippingAddress.Phone,
                        PostalCode = doc.ShippingAddress.Zip + " " + doc.ShippingAddress.Province,
                        CountryID = doc.ShippingAddress.CountryCode,
                        Email = Email,
                        FederalTaxId = NIF,
                        OrganizationName = (!string.IsNullOrEmpty(doc.ShippingAddress.FirstName) ? doc.ShippingAddress.FirstName.TrimEnd() + " " : string.Empty) + (!string.IsNullOrEmpty(doc.ShippingAddress.LastName) ? doc.ShippingAddress.LastName.TrimStart() : string.Empty),
                    };
                    // When both addresses exist, the shipping country replaces the billing country
                    // on the customer.
                    itemTransactionGroup.Customer.CountryID = doc.ShippingAddress.CountryCode;
                    itemTransactionGroup.PartyFederalTaxID = NIF;
                    // Party address falls back to shipping only when billing did not set
                    // PartyAddressLine1. That happens when there is no billing address, or when
                    // its Address1 is empty.
                    if (string.IsNullOrEmpty(itemTransactionGroup.PartyAddressLine1))
                    {
                        itemTransactionGroup.PartyAddressLine1 = doc.ShippingAddress.Address1;
                        itemTransactionGroup.PartyAddressLine2 = doc.ShippingAddress.Address2;
                        itemTransactionGroup.PartyPostalCode = doc.ShippingAddress.Zip + " " + doc.ShippingAddress.Province;
                    }

                    doc_unloadAddress1 = doc.ShippingAddress.Address1;
                    doc_unloadAddress2 = doc.ShippingAddress.Address2;
                    doc_unloadPostalCode = doc.ShippingAddress.Zip + " " + doc.ShippingAddress.Province;
                    doc_CountryCode = doc.ShippingAddress.CountryCode;
                }

                /* B2C */
                if (doc.BillingAddress == null && doc.ShippingAddress == null
                    ||
                    (
                        doc.BillingAddress == null &&
                        doc.ShippingAddress != null &&
                        (
                            itemTransactionGroup.Customer.Email == null ||
                            itemTransactionGroup.Customer.FederalTaxId == null
                        )
                    )
                )
                {
                    // Reached when the order has no address at all, or has only a shipping address
                    // while Customer.Email or FederalTaxId is still null. The billing block is the
                    // only earlier place that sets those two.
                    itemTransactionGroup.Customer.Email = Email;
                    itemTransactionGroup.Customer.FederalTaxId = NIF;
                    itemTransactionGroup.PartyFederalTaxID = NIF;

                    /* Não estão presentes os custom campos, caso contrário irão ser utilizados em vez da informação base da order */
                    if (string.IsNullOrEmpty(eCommerce.Settings.Import.Store.PartyOrganizationNameJsonProperty) && string.IsNullOrEmpty(eCommerce.Settings.Import.Store.PartyOrganizationNameJsonPropertyMask))
                    {
                        // Without custom party-name settings, the customer's default address
                        // supplies name, address lines, postal code, phone, country and the party
                        // address.
                        if (doc.Customer.DefaultAddress != null)
                        {
                            itemTransactionGroup.Customer.OrganizationName = doc.Customer.DefaultAddress.Name;
                            itemTransactionGroup.Customer.AddressLine1 = doc.Customer.DefaultAddress.Address1;
                            itemTransactionGroup.Customer.AddressLine2 = doc.Customer.DefaultAddress.Address2;
                            itemTransactionGroup.Customer.PostalCode = doc.Customer.DefaultAddress.Zip + " " + doc.Customer.DefaultAddress.Province;
                            itemTransactionGroup.Customer.Telephone1 = doc.Customer.DefaultAddress.Phone;
                            itemTransactionGroup.Customer.CountryID = doc.Customer.DefaultAddress.CountryCode;
                            itemTransactionGroup.PartyAddressLine1 = doc.Customer.DefaultAddress.Address1;
                            itemTransactionGroup.PartyAddressLine2 = doc.Customer.DefaultAddress.Address2;
                            itemTransactionGroup.PartyPostalCode = doc.Customer.DefaultAddress.Zip + " " + doc.Customer.DefaultAddress.Province;
                        }
                        else
                            itemTransactionGroup.Customer.CountryID = doc.Customer.DefaultAddress.CountryCode;
                    }
                    else
                    {
                        // With the custom settings, the extracted party name overwrites
                        // PartyOrganizationName only when it is non-empty. A configured fixed
                        // value does the same for PartyAddressLine1.
                        string partyOrganizationName = HelpersNew.ShopHelper.ExtractProperty(doc, eCommerce.Settings.Import.Store.PartyOrganizationNameJsonProperty, eCommerce.Settings.Import.Store.PartyOrganizationNameJsonPropertyMask);
                        if (!string.IsNullOrEmpty(partyOrganizationName))
                            itemTransactionGroup.PartyOrganizationName = partyOrganizationName;

                        if (!string.IsNullOrEmpty(eCommerce.Settings.Import.Store.PartyAddressLine1FixedValue))
                            itemTransactionGroup.PartyAddressLine1 = eCommerce.Settings.Import.Store.PartyAddressLine1FixedValue;

                        itemTransactionGroup.Customer.CountryID = doc.Customer.DefaultAddress.CountryCode;
                    }
                }

                // The serial depends on the destination country when a "TransSerial" mapping
                // exists. The placeholder is filled with the shipping country, falling back to the
                // customer country, and the first returned value is taken. Otherwise the fixed
                // Sage setting is used.
                var transSerial = string.Empty;
                if (eCommerce.Settings.ExtraData.Any(x => x.Entity == "TransSerial"))
                {
                    transSerial = SageController.GetExtraDataPlaceHolderValues(eCommerce.Settings.ExtraData.FirstOrDefault(x => x.Entity == "TransSerial"), "{countryID}", itemTransactionGroup.Customer.ShippingAddress?.CountryID ?? itemTransactionGroup.Customer.CountryID).FirstOrDefault();
                }
                else
                    transSerial = eCommerce.Settings.Import.Sage.TransSerial;

                // Starts as the configured tender. The gateway mappings below may overwrite it,
                // and since each gateway overwrites the last, the last one processed decides the
                // header TenderID.
                var tenderID = eCommerce.Settings.Import.Sage.TenderID;
                var tenderLineItems = new List<TenderLineItem>();

                // There are three paths. With a "TenderLineItem" mapping and exactly one gateway,
                // one tender line is built from the gateway name. With several gateways, the
                // order's Shopify transactions are fetched instead. Without that mapping, only
                // tenderID is remapped and no tender lines are built.
                if (doc.PaymentGatewayNames.Any())
                {
                    if (eCommerce.Settings.ExtraData.Any(x => x.Entity == "TenderLineItem"))
                    {
                        if (doc.PaymentGatewayNames.Count() <= 1)
                        {
                            doc.PaymentGatewayNames.ForEach(transaction =>
                            {
                                // Convert.ToInt16 of a null string returns 0, so a gateway the
                                // mapping does not know sets tenderID to 0.
                                tenderID = Convert.ToInt16(SageController.GetExtraDataPlaceHolderValues(eCommerce.Settings.ExtraData.FirstOrDefault(x => x.Entity == "TenderID"), "{paymentGateway}", transaction).FirstOrDefault());
                                // Each tender line carries the full order total, the order
                                // currency and the Shopify customer id. EntityName is built from
                                // the default address names.
                                tenderLineItems.Add(new TenderLineItem { ValueMoeda = doc.TotalPrice.Value, Moeda = doc.Currency, EntityType = "C", EntityID = doc.Customer.Id.ToString(), EntityName = doc.Customer.DefaultAddress.FirstName + " " + doc.Customer.DefaultAddress.LastName, TenderID = tenderID, CreateDate = doc.CreatedAt.Value, TransDate = doc.CreatedAt.Value, CreateUserID = 0, UpdateUserID = 0, UpdateDate = doc.CreatedAt.Value, LineID = 0, TransSerial = transSerial, TransDocument = eCommerce.Settings.Import.Sage.TransDocument });
                            });
                        }
                        else
                        {
                            // The Shopify call is made synchronously through .Result. TLS 1.2 is
                            // set on the process-wide ServicePointManager before the request.
                            var transactionService = new ShopifySharp.TransactionService(eCommerce.Settings.Store.URL, eCommerce.Settings.Store.AccessField1);
                            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                            var transactions = transactionService.ListAsync(doc.Id.Value).Result;
                            // Only successful capture or sale transactions produce tender lines;
                            // authorizations, refunds and failed attempts are ignored. Two
                            // successful captures give two lines, each holding doc.TotalPrice.
                            if (transactions != null)
                                transactions.Where(x => x.Status == "success" && (x.Kind == "capture" || x.Kind == "sale")).ToList().ForEach(transaction =>
                                {
                                    tenderID = Convert.ToInt16(SageController.GetExtraDataPlaceHolderValues(eCommerce.Settings.ExtraData.FirstOrDefault(x => x.Entity == "TenderID"), "{paymentGateway}", transaction.Gateway).FirstOrDefault());
                                    tenderLineItems.Add(new TenderLineItem { ValueMoeda = doc.TotalPrice.Value, Moeda = doc.Currency, EntityType = "C", EntityID = doc.Customer.Id.ToString(), EntityName = doc.Customer.DefaultAddress.FirstName + " " + doc.Customer.DefaultAddress.LastName, TenderID = tenderID, CreateDate = doc.CreatedAt.Value, TransDate = doc.CreatedAt.Value, CreateUserID = 0, UpdateUserID = 0, UpdateDate = doc.CreatedAt.Value, LineID = 0, TransSerial = transSerial, TransDocument = eCommerce.Settings.Import.Sage.TransDocument });
                                });
                        }
                    }
                    else
                    {
                        if (doc.PaymentGatewayNames.Any())
                        {
                            // Without "TenderLineItem", a "TenderID" mapping still changes the
                            // header tender per gateway name. The tenderLineItems list stays
                            // empty.
                            if (eCommerce.Settings.ExtraData.Any(x => x.Entity == "TenderID"))
                            {
                                doc.PaymentGatewayNames.ForEach(transaction =>
                                {
                                    tenderID = Convert.ToInt16(SageController.GetExtraDataPlaceHolderValues(eCommerce.Settings.ExtraData.FirstOrDefault(x => x.Entity == "TenderID"), "{paymentGateway}", transaction).FirstOrDefault());
                                });
                            }
                        }
                    }
                }

                // The configured WarehouseID is the default. When the shipping-title mapping
                // exists, a value that parses replaces it; one that does not keeps the default.
                var warehouseID = eCommerce.Settings.Import.Sage.WarehouseID;
                // The placeholder is filled with the first shipping line's title, or null when the
                // order has no shipping lines.
                if (eCommerce.Settings.ExtraData.Any(x => x.Entity == "DefaultWarehouse") && short.TryParse(SageController.GetExtraDataPlaceHolderValues(eCommerce.Settings.ExtraData.FirstOrDefault(x => x.Entity == "DefaultWarehouse"), "{shippingTittle}", doc.ShippingLines.FirstOrDefault()?.Title).FirstOrDefault(), out short mappedWarehouseID)) warehouseID = mappedWarehouseID;

                // The unload-place fields use the delivery values chosen above (shipping over
                // billing) and fall back per field to the party values when empty.
                // UnloadPlaceCountryID has no fallback and stays empty when the order has no
                // address. Invoice, delivery and deferred payment dates are all the current time.
                itemTransactionGroup.ItemTransaction = new ItemTransaction
                {
                    TransSerial = transSerial,
                    TransDocument = eCommerce.Settings.Import.Sage.TransDocument,
                    DefaultWarehouse = warehouseID,
                    TenderID = tenderID,
                    TransactionTaxIncluded = doc.TaxesIncluded.Value,
                    ContractReferenceNumber = ContractReferenceNumber_v2,
                    ContractReferenceNumberOld = ContractReferenceNumber,
                    SalesmanID = (double)eCommerce.Settings.Import.Sage.SalesmanID,
                    UnloadPlaceAddressLine1 = string.IsNullOrEmpty(doc_unloadAddress1) ? itemTransactionGroup.PartyAddressLine1 : doc_unloadAddress1,
                    UnloadPlaceAddressLine2 = string.IsNullOrEmpty(doc_unloadAddress2) ? itemTransactionGroup.PartyAddressLine2 : doc_unloadAddress2,
                    UnloadPlacePostalCode = string.IsNullOrEmpty(doc_unloadPostalCode) ? itemTransactionGroup.PartyPostalCode : doc_unloadPostalCode,
                    UnloadPlaceCountryID = doc_CountryCode,
                    InvoiceDate = DateTime.Now,
                    ActualDeliveryDate = DateTime.Now,
                    DeferredPaymentDate = DateTime.Now,
                    Comments = doc.Note,
                    TenderLineItem = tenderLineItems,
                };

                /* Document - Shipping, DiscountsTransactions (Shipping discounts) */
                doc.ShippingLines.ForEach(shipping =>
                {
                    // Each shipping line has its own try, so one failing line is logged and the
                    // remaining lines are still processed.
                    try
                    {
                        if (shipping.TaxLines != null)
                        {
                            shipping.TaxLines.ForEach(taxLine =>
                            {
                                // SAGE Discounts
                                Discount itemTransactionDiscount = new Discount();
                                // A tax rate becomes a whole percentage: 0.23 gives 23. Math.Round
                                // uses banker's rounding at midpoints, so 0.065 gives 6. Each tax
                                // line on a shipping line adds one discount.
                                itemTransactionDiscount.DiscountType = "P"; // P - percentagem, V - valor
                                itemTransactionDiscount.DiscountValue = Math.Round(taxLine.Rate * 100, 0);
                                itemTransactionDiscount.ItemID = eCommerce.Settings.Import.Sage.ShippingItemID;
                                itemTransactionDiscount.LineStatus = "A";
                                itemTransactionDiscount.ReasonCodeID = eCommerce.Settings.Import.Sage.ShippingReasonCodeID;
                                itemTransactionDiscount.ReasonDescription = "Portes";
                                itemTransactionDiscount.ReasonDocumentID = eCommerce.Settings.Import.Sage.ShippingDiscountDocID;
                                itemTransactionGroup.ItemTransaction.DiscountsTransactions.Add(itemTransactionDiscount);
                            });
                        }

                    }
                    catch (Exception ex)
                    {
                        // Failure row: the order number, the exception message, the inner
                        // exception message if present, and the stack trace.
                        var SyncLog = new UX_SD_SyncLogsModel
                        {
                            Key1 = "SHOP",
                            Key2 = SyncController.SyncGUID.ToString(),
                            Entity = "Document",
                            EntityID = doc.OrderNumber.ToString(),
                            Value = string.Format("Erro na sincronização do documento {0}. Error: {1}. InnerException: {2}. StackTrace: {3}", doc.OrderNumber, ex.Message, ex.InnerException != null ? ex.InnerException.Message : string.Empty, ex.StackTrace)
                        };
                        HelpersNew.ShopHelper.AddSyncLog(SyncLog);

                        eCommerce.SmartApp.Logger.Error(ex);
                    }
                });


                /* Document - Lines (Products quantities and amounts)  */
                List<long> refundedLineItemIds = new List<long>();
                if (doc.Refunds != null)
                {
                    doc.Refunds.ForEach(r =>
                    {
                        // refund line items
                        if (r.RefundLineItems != null)
                        {
                            // Refunded line ids are collected so those line items are left out
                            // below. A line is dropped as a whole even if only part of its
                            // quantity was refunded.
                            r.RefundLineItems.ForEach(rli => refundedLineItemIds.Add(rli.LineItemId.Value));
                        }

                        // refunds (of shipping)
                        if (r.OrderAdjustments != null)
                        {
                            r.OrderAdjustments.ForEach(oa =>
                            {
                                // Each non-zero order adjustment adds a "V" discount worth its
                                // absolute amount: an adjustment of -5.00 gives 5. The discount is
                                // added once per shipping line, so two shipping lines add it twice
                                // and an order without shipping lines adds nothing. ReasonCodeID
                                // is fixed at 1 here, unlike the tax-line discounts.
                                if (oa.Amount != 0)
                                {
                                    /* Document - Shipping, DiscountsTransactions (Shipping discounts) */
                                    doc.ShippingLines.ForEach(shipping =>
                                    {
                                        try
                                        {
                                            /* Document - Shipping Details*/
                                            // SAGE Discounts
                                            var itemTransactionDiscount = new Discount();
                                            itemTransactionDiscount.DiscountType = "V"; // P - percentagem, V - valor
                                            itemTransactionDiscount.DiscountValue = Convert.ToDouble(Math.Abs(oa.Amount.Value));
                                            itemTransactionDiscount.ItemID = eCommerce.Settings.Import.Sage.ShippingItemID;
                                            itemTransactionDiscount.LineStatus = "A";
                                            itemTransactionDiscount.ReasonCodeID = (short)1;
                                            itemTransactionDiscount.ReasonDescription = "Portes regularizados";
                                            itemTransactionDiscount.ReasonDocumentID = eCommerce.Settings.Import.Sage.ShippingDiscountDocID;
                                            itemTransactionGroup.ItemTransaction.DiscountsTransactions.Add(itemTransactionDiscount);
                                        }
                                        catch (Exception ex)
                                        {
                                            var SyncLog = new UX_SD_SyncLogsModel
                                            {
                                                Key1 = "SHOP",
                                                Key2 = SyncController.SyncGUID.ToString(),
                                                Entity = "Document",
                                                EntityID = doc.OrderNumber.ToString(),
                                                Value = string.Format("Erro na sincronização do documento {0}. Error: {1}. InnerException: {2}. StackTrace: {3}", doc.OrderNumber, ex.Message, ex.InnerException != null ? ex.InnerException.Message : string.Empty, ex.StackTrace)
                                            };
                                            HelpersNew.ShopHelper.AddSyncLog(SyncLog);

                                            eCommerce.SmartApp.Logger.Error(ex);
                                        }
                                    });
                                }
                            });
                        }
                    });
                }

                /* Document - Lines (Products quantities and amounts) */
                foreach (var lineItem in doc.LineItems.Where(lineItem => lineItem.Quantity > 0 && !refundedLineItemIds.Contains(lineItem.Id.Value)))
                {

                    // ItemID starts as the SKU, and ColorID and SizeID start at 0. The
                    // smart-variant and POS-identity blocks below can replace all three.
                    var itemTransactionDetail = new ItemTransactionDetail();
                    itemTransactionDetail.ItemID = lineItem.SKU;
                    itemTransactionDetail.ColorID = 0;
                    itemTransactionDetail.SizeID = 0;
                    itemTransactionDetail.Description = lineItem.Name;
                    itemTransactionDetail.Quantity = lineItem.Quantity.Value;
                    // Price is rounded to two decimals; quantity is taken as is.
                    itemTransactionDetail.UnitPrice = Math.Round((double)lineItem.Price.Value, 2);

                    if (lineItem.DiscountAllocations.Count() > 0)
                    {
                        var listTargetSelections = new List<string> { "explicit", "entitled" };
                        // Only "explicit" and "entitled" allocations count toward the percentage
                        // of the line total. Price 10, quantity 2 and allocations of 4 give 4 / 20
                        // * 100 = 20. Other allocation types are excluded from the sum, though
                        // they still pass the Count check.
                        itemTransactionDetail.DiscountPercent = lineItem.DiscountAllocations.Where(x => listTargetSelections.Contains(x.Type)).Sum(x => Convert.ToDouble(x.Amount)) / Convert.ToDouble(lineItem.Price * lineItem.Quantity) * 100;
                    }

                    if (eCommerce.Settings.Import.Sage.UseSmartVariants)
                    {
                        // The last two dash segments of the SKU are colour and size. "ABC-12-3-5"
                        // gives ItemID "ABC-12", ColorID 3 and SizeID 5. Both segments must parse
                        // as short, or short.Parse throws and the outer catch drops the whole
                        // order. A two-segment SKU such as "10-5" leaves ItemID empty, which the
                        // check further down reports.
                        if (lineItem.SKU.Split('-').Count() > 1)
                        {
                            string[] lineItemIdArray = lineItem.SKU.Split('-');
                            itemTransactionDetail.ItemID = string.Join("-", lineItemIdArray.SkipLast(2));
                            itemTransactionDetail.ColorID = short.Parse(lineItemIdArray.TakeLast(2).FirstOrDefault());
                            itemTransactionDetail.SizeID = short.Parse(lineItemIdArray.TakeLast(1).FirstOrDefault());
                        }
                    }

                    // UsePOSIdentity holds the name of a property on the Sage item. That
                    // property's value replaces ItemID for the line.
                    if (!string.IsNullOrEmpty(eCommerce.Settings.Import.Sage.UsePOSIdentity))
                    {
                        // A line without a ProductId is logged and skipped without clearing the
                        // success flag. The order can still be added without that line.
                        if (lineItem.ProductId == null)
                        {
                            var SyncLog = new UX_SD_SyncLogsModel
                            {
                                Key1 = "SHOP",
                                Key2 = SyncController.SyncGUID.ToString(),
                                Entity = "Document",
                                EntityID = doc.OrderNumber.ToString(),
                                Value = string.Format("Produto não foi encontrado. A usar SKU {0} na linha id {1} para importação", lineItem.SKU, lineItem.Id)
                            };
                            HelpersNew.ShopHelper.AddSyncLog(SyncLog);
                            continue;
                        }

                        // The product is fetched synchronously, and the barcode comes from the
                        // variant whose Id matches the line's VariantId. It is null when no
                        // variant matches.
                        var barCode = productService.GetAsync(Convert.ToInt64(lineItem.ProductId)).Result.Variants.FirstOrDefault(x => x.Id == lineItem.VariantId)?.Barcode;
                        // A missing barcode marks the order as failed, but the remaining lines are
                        // still read so every problem is logged in one pass.
                        if (string.IsNullOrEmpty(barCode))
                        {
                            var SyncLog = new UX_SD_SyncLogsModel
                            {
                                Key1 = "SHOP",
                                Key2 = SyncController.SyncGUID.ToString(),
                                Entity = "Document",
                                EntityID = doc.OrderNumber.ToString(),
                                Value = string.Format("Erro na sincronização do documento {0}. Error: O Producto {1} na variante {2} não tem código de barras.", doc.OrderNumber, lineItem.SKU, lineItem.VariantId)
                            };
                            HelpersNew.ShopHelper.AddSyncLog(SyncLog);
                            isDocSuccessfullyLoaded = false;
                            continue;
                        }

                        // The barcode is looked up in Sage. A null result means no item carries
                        // it, which also marks the order as failed.
                        var item = new SageController().GetItemByBarcode(barCode);
                        if (item == null)
                        {
                            var SyncLog = new UX_SD_SyncLogsModel
                            {
                                Key1 = "SHOP",
                                Key2 = SyncController.SyncGUID.ToString(),
                                Entity = "Document",
                                EntityID = doc.OrderNumber.ToString(),
                                Value = string.Format("Erro na sincronização do documento {0}. Error: O Producto com o código de barras {1} não existe.", doc.OrderNumber, barCode)
                            };
                            HelpersNew.ShopHelper.AddSyncLog(SyncLog);
                            isDocSuccessfullyLoaded = false;
                            continue;
                        }

                        // The property is read by reflection on the item's runtime type. If no
                        // such property exists, ItemID keeps the SKU or smart-variant value.
                        if (item.GetType().GetProperty(eCommerce.Settings.Import.Sage.UsePOSIdentity) != null)
                        {
                            itemTransactionDetail.ItemID = item?.GetType().GetProperty(eCommerce.Settings.Import.Sage.UsePOSIdentity).GetValue(item, null).ToString();
                            // The description is replaced by the Sage description for the item id,
                            // using the "PTG" argument.
                            itemTransactionDetail.Description = SageController.GetItemDescriptionById(item.ItemID, "PTG");

                            // When a POS identity exists for the barcode, its colour and size
                            // replace any values taken from the SKU.
                            POSIdentity posIdentity = SageController.GetItemPOSIdentityByBarcode(barCode);
                            if (posIdentity != null)
                            {
                                itemTransactionDetail.ColorID = Convert.ToInt16(posIdentity.ColorID);
                                itemTransactionDetail.SizeID = Convert.ToInt16(posIdentity.SizeID);
                            }
                        }
                    }

                    // Every detail line uses the same warehouse as the header.
                    itemTransactionDetail.WarehouseID = warehouseID;

                    // Lines with no ItemID are logged, not added, and mark the order as failed.
                    // This also catches an empty SKU.
                    if (string.IsNullOrEmpty(itemTransactionDetail.ItemID))
                    {
                        var SyncLog = new UX_SD_SyncLogsModel
                        {
                            Key1 = "SHOP",
                            Key2 = SyncController.SyncGUID.ToString(),
                            Entity = "Document",
                            EntityID = doc.OrderNumber.ToString(),
                            Value = string.Format("Erro na sincronização do documento {0}. Error: Não foi encontrada correspondência para a linha id: {1} descrição: {2}. Check SKU?", doc.OrderNumber, lineItem.Id, lineItem.Name)
                        };
                        HelpersNew.ShopHelper.AddSyncLog(SyncLog);
                        isDocSuccessfullyLoaded = false;
                    }
                    else
                    {
                        itemTransactionGroup.ItemTransaction.Details.Add(itemTransactionDetail);
                    }
                }

                var documentsController = new DocumentsController();
                // Discounts aimed at shipping lines become a percent of the items' total in
                // PaymentDiscountPercent1. Discounts aimed at product lines are already in each
                // line's DiscountPercent.
                var orderAmountExclTax = documentsController.RuleOf3((double)doc.TotalLineItemsPrice.Value, 100, (double)doc.DiscountApplications.Where(x => x.TargetType == "shipping_line").Sum(x => (double)x.Value.Value));
                itemTransactionGroup.PaymentDiscountPercent1 = orderAmountExclTax;
                // A null order total becomes 0.
                itemTransactionGroup.TotalAmount = (double)(doc.TotalPrice ?? 0);

                // The Shopify GraphQL admin id is carried as the external reference.
                itemTransactionGroup.ExternalID = doc.AdminGraphQLAPIId;
                // The group is added only if no line cleared the flag. It can still be added with
                // no detail lines, for example when every line lacked a ProductId.
                if (isDocSuccessfullyLoaded)
                    listItemTransactionGroup.Add(itemTransactionGroup);

                // Summary row for every order that reaches this point, reporting "ok" or "not ok"
                // to match whether the group was added.
                var SyncLog1 = new UX_SD_SyncLogsModel
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = "Document",
                    EntityID = doc.OrderNumber.ToString(),
                    Value = string.Format("Leitura {0} {1}.", doc.OrderNumber, isDocSuccessfullyLoaded ? "ok" : "not ok")
                };
                HelpersNew.ShopHelper.AddSyncLog(SyncLog1);
            }
            catch (Exception ex)
            {
                // Any exception not caught per shipping line ends here. The order is logged with
                // message, inner message and stack trace, and it is not added unless the failure
                // came after the add.
                var SyncLog = new UX_SD_SyncLogsModel
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = "Document",
                    EntityID = doc.OrderNumber.ToString(),
                    Value = string.Format("Erro na sincronização do documento {0}. Error: {1}. InnerException: {2}. StackTrace: {3}", doc.OrderNumber, ex.Message, ex.InnerException != null ? ex.InnerException.Message : string.Empty, ex.StackTrace)
                };
                HelpersNew.ShopHelper.AddSyncLog(SyncLog);

                eCommerce.SmartApp.Logger.Error(ex);
            }
        }
    }
}
