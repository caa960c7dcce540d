/*
 * Turns one WooCommerce v3 order into an ItemTransactionGroup holding the customer, addresses,
 * document header, tender lines and detail lines, driven by the eCommerce import settings and the
 * ExtraData mappings. The steps run in order: build the reference strings and the NIF, fill the
 * customer and addresses, pick the series and tender, then the warehouse, then add shipping lines
 * followed by product lines. The group is appended to the caller's list only when the payment
 * mapping and every product line's SKU passed. Each outcome is written as a sync log entry keyed
 * by SyncController.SyncGUID and the order number.
 */
using MoreLinq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VelvaTo.Core.Models;
using VelvaTo.Core.Utilities;
using SmartShop.Core.HelpersNew;
using SmartShop.Core.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using VelvaTo.Core.Enums;
using WooCommerceNET;
using WooCommerceNET.WooCommerce.v2;
using WooCommerceNET.WooCommerce.v3;

namespace SmartShop.Core.ControllersNew.Stores.Wordpress
{
    public partial class WooCommerceController : IStore<IDocumentFilter>
    {

        #region Documents
        /// <summary>
        /// Appends at most one group to listItemTransactionGroup and otherwise only logs.
        /// Exceptions raised while parsing are caught below, so the caller can go on to the next
        /// order.
        /// </summary>
        public void DocumentsParsingWooCommerceOldApi(WooCommerceNET.WooCommerce.v3.Order doc, List<ItemTransactionGroup> listItemTransactionGroup)
        {
            try
            {
                // The group is filled step by step and added to the caller's list only at the end,
                // so a document rejected part way through leaves the list untouched.
                var itemTransactionGroup = new ItemTransactionGroup();

                //Header
                var isValid = true;

                // Joins order number, total and the first shipping method title, then passes the
                // result through TruncateLongString with 50. With no shipping lines the title part
                // is empty, giving for example "#1234 - 59.90€ - ".
                var contractReferenceNumber =
    $"#{doc.number} - {doc.total}€ - {doc.shipping_lines.FirstOrDefault()?.method_title}"
        .TruncateLongString(50);

                // The shorter form without the shipping title is kept alongside the truncated one,
                // and both are set on the ItemTransaction.
                var contractReferenceNumberOld = $"#{doc.number} - {doc.total}€";

                //Recolhe o NIF ou NIPC da encomenda
                string nif = null;
                // The NIF source is configurable. When no property is set, both branches end with
                // an empty NIF.
                if (!string.IsNullOrEmpty(eCommerce.Settings.Import.Store.NIFJsonProperty))
                {
                    // Serializing the whole order lets the configured setting act as a JSON path
                    // through SelectToken, so the NIF can come from any nested field of the order.
                    var orderObject = JObject.Parse(JsonConvert.SerializeObject(doc));
                     nif = orderObject.SelectToken(eCommerce.Settings.Import.Store.NIFJsonProperty)?.Value<string>();
                }
                else
                {
                    nif = string.Empty;
                }

                if (string.IsNullOrEmpty(nif))
                {
                    // Fallback for stores that keep the NIF as order meta data: the same setting
                    // is used as a meta_data key instead of a path.
                    nif = !string.IsNullOrEmpty(eCommerce.Settings.Import.Store.NIFJsonProperty)
                        ? doc.meta_data.FirstOrDefault(d => d.key == eCommerce.Settings.Import.Store.NIFJsonProperty)?.value.ToString()
                        : string.Empty;
                }

                //Customer
                if (doc.billing != null)
                {
                    // PostalCode joins postcode and city with a space, e.g. "1000-001" and
                    // "Lisboa" give "1000-001 Lisboa". The name is the first name trimmed at the
                    // end, a space, then the last name trimmed at the start; an empty part is
                    // dropped.
                    itemTransactionGroup.Customer.BillingAddress = new Address
                    {
                        AddressLine1 = doc.billing.address_1,
                        AddressLine2 = doc.billing.address_2,
                        MobileTelephone1 = doc.billing.phone,
                        PostalCode = doc.billing.postcode + " " + doc.billing.city,
                        City = doc.billing.city,
                        CountryID = doc.billing.country,
                        Email = doc.billing.email,
                        FederalTaxId = nif,
                        OrganizationName = $"{(string.IsNullOrEmpty(doc.billing.first_name) ? string.Empty : $"{doc.billing.first_name.TrimEnd()} ")}{(string.IsNullOrEmpty(doc.billing.last_name) ? string.Empty : doc.billing.last_name.TrimStart())}"
                    };

                    itemTransactionGroup.Customer.Email = doc.billing.email;
                    itemTransactionGroup.Customer.FederalTaxId = nif;
                    // Reuses the name just built for the billing address, so both carry the same
                    // text.
                    itemTransactionGroup.Customer.OrganizationName = itemTransactionGroup.Customer.BillingAddress.OrganizationName;
                    itemTransactionGroup.Customer.AddressLine1 = doc.billing.address_1;
                    itemTransactionGroup.Customer.AddressLine2 = doc.billing.address_2;
                    itemTransactionGroup.Customer.PostalCode = doc.billing.postcode + " " + doc.billing.city;
                    itemTransactionGroup.Customer.Telephone1 = doc.billing.phone;
                    itemTransactionGroup.Customer.CarrierID = eCommerce.Settings.Import.Sage.CarrierID;
                    itemTransactionGroup.Customer.City = doc.billing.city;
                }

                if (doc.shipping != null)
                {
                    // Each shipping field falls back to the matching billing field when empty, so
                    // a partly filled shipping block still gives a full address.
                    itemTransactionGroup.Customer.ShippingAddress = new Address
                    {
                        AddressLine1 = !string.IsNullOrEmpty(doc.shipping.address_1) ? doc.shipping.address_1 : doc.billing.address_1,
                        AddressLine2 = !string.IsNullOrEmpty(doc.shipping.address_2) ? doc.shipping.address_2 : doc.billing.address_2,
                        PostalCode = !string.IsNullOrEmpty(doc.shipping.postcode) ? (doc.shipping.postcode + " " + doc.shipping.city) : (doc.billing.postcode + " " + doc.billing.city),
                        CountryID = !string.IsNullOrEmpty(doc.shipping.country) ? doc.shipping.country : doc.billing.country,
                        FederalTaxId = nif,
                        OrganizationName = $"{(string.IsNullOrEmpty(doc.shipping.first_name) ? string.Empty : $"{doc.shipping.first_name.TrimEnd()} ")}{(string.IsNullOrEmpty(doc.shipping.last_name) ? string.Empty : doc.shipping.last_name.TrimStart())}"
                    };

                    // When the shipping block has no names, the billing name is used, built the
                    // same way.
                    if (string.IsNullOrEmpty(itemTransactionGroup.Customer.ShippingAddress.OrganizationName))
                    {
                        itemTransactionGroup.Customer.ShippingAddress.OrganizationName = $"{(string.IsNullOrEmpty(doc.billing.first_name) ? string.Empty : $"{doc.billing.first_name.TrimEnd()} ")}{(string.IsNullOrEmpty(doc.billing.last_name) ? string.Empty : doc.billing.last_name.TrimStart())}";
                    }

                    // The country is set only when a shipping block exists. The Document series
                    // lookup below reads it through ShippingAddress.CountryID.
                    itemTransactionGroup.Customer.CountryID = !string.IsNullOrEmpty(doc.shipping.country) ? doc.shipping.country : doc.billing.country;
                }

                // The party address uses the same shipping-then-billing fallback as the shipping
                // address and the unload place.
                itemTransactionGroup.PartyAddressLine1 = !string.IsNullOrEmpty(doc.shipping.address_1) ? doc.shipping.address_1 : doc.billing.address_1;
                itemTransactionGroup.PartyAddressLine2 = !string.IsNullOrEmpty(doc.shipping.address_2) ? doc.shipping.address_2 : doc.billing.address_2;
                itemTransactionGroup.PartyPostalCode = !string.IsNullOrEmpty(doc.shipping.postcode) ? (doc.shipping.postcode + " " + doc.shipping.city) : (doc.billing.postcode + " " + doc.billing.city);

                //Default values when extra data exists.
                var transId = string.Empty;
                if (eCommerce.Settings.ExtraData.Any(e => e.Entity == "Document"))
                {
                    // The series comes from the Document ExtraData entry with {countryID} replaced
                    // by the shipping country, and only the first value is used. Without that
                    // entry the configured TransSerial applies.
                    transId = SageController.GetExtraDataPlaceHolderValues(eCommerce.Settings.ExtraData.FirstOrDefault(e => e.Entity == "Document"), "{countryID}", itemTransactionGroup.Customer.ShippingAddress.CountryID).FirstOrDefault();
                }
                else
                {
                    transId = eCommerce.Settings.Import.Sage.TransSerial;
                }
                // Starts from the configured default. Only the TenderID mapping below overwrites
                // it; the Tender mapping leaves it as is.
                short tenderID = eCommerce.Settings.Import.Sage.TenderID;
                var tenderLineItems = new List<TenderLineItem>();
                var paymentMethod = doc.payment_method;
                // With no payment method, no tender line is built and the document stays valid
                // with the default tender ID.
                if (!string.IsNullOrEmpty(paymentMethod))
                {
                    if (eCommerce.Settings.ExtraData.Any(e => e.Entity == "Tender"))
                    {
                        try
                        {
                            // The lowercased payment method name fills {tenderName}, and the
                            // mapped value becomes a Tender object. If that throws, the error is
                            // logged, no tender line is added and the document is still processed.
                            var tender = SageController.GetExtraDataPlaceHolderValueToObject<Tender>(eCommerce.Settings.ExtraData.FirstOrDefault(e => e.Entity == "Tender"), "{tenderName}", paymentMethod.ToLower());
                            tenderLineItems.Add(new TenderLineItem
                            {
                                Amount = Convert.ToDouble(doc.total ?? 0),
                                Tender = tender
                            });
                        }
                        catch (Exception ex)
                        {
                            new UX_SD_SyncLogsModel
                            {
                                Key1 = "SHOP",
                                Key2 = SyncController.SyncGUID.ToString(),
                                Entity = "Document",
                                EntityID = doc.number.ToString(),
                                Value = $"Erro na sincronização do documento {doc.number}. Error: Tender parsing failed. {ex.Message}"
                            }.AddSyncLog();
                        }


                    }
                    else if (eCommerce.Settings.ExtraData.Any(e => e.Entity == "TenderID"))
                    {
                        // Here the payment method is passed as given, not lowercased. TryParse
                        // writes 0 when the value is missing or not numeric, so both cases fall
                        // into the invalid branch below.
                        short.TryParse(SageController.GetExtraDataPlaceHolderValues(eCommerce.Settings.ExtraData.FirstOrDefault(e => e.Entity == "TenderID"), "{tenderName}", paymentMethod).FirstOrDefault(), out tenderID);

                        if (tenderID > 0)
                        {
                            // A tender line is built only for a positive mapped ID. Its amount is
                            // the order total, or 0 when the total is null.
                            tenderLineItems.Add(new TenderLineItem
                            {
                                Amount = Convert.ToDouble(doc.total ?? 0),
                                Tender = new Tender
                                {
                                    TenderID = tenderID
                                }
                            });
                        }
                        else
                        {
                            // An invalid document skips all detail parsing and is reported as
                            // "Payment method not found" further down.
                            isValid = false;
                        }
                    }
                }

                if (isValid)
                {
                    var isValidLoop = true;
                    // The configured warehouse is the default. The DefaultWarehouse mapping, keyed
                    // by the first shipping method title, replaces it only when its value parses
                    // as a short.
                    var warehouseID = eCommerce.Settings.Import.Sage.WarehouseID;
                    //se existirem Extra Data que contemplem o tipo de envio da encomenda, estes prevalecem
                    if (eCommerce.Settings.ExtraData.Any(e => e.Entity == "DefaultWarehouse"))
                    {
                        // Warehouse is chosen by shipping method title. A failed parse keeps
                        // the configured default.
                        if (short.TryParse(SageController.GetExtraDataPlaceHolderValues(eCommerce.Settings.ExtraData.FirstOrDefault(e => e.Entity == "DefaultWarehouse"), "{shippingTittle}", doc.shipping_lines.FirstOrDefault()?.method_title).FirstOrDefault(), out short mappedWarehouseID))
                        {
                            warehouseID = mappedWarehouseID;
                        }
                    }
                    // All three dates are the time of the import, not the order date. TenderID
                    // carries either the configured default or the parsed mapping.
                    itemTransactionGroup.ItemTransaction = new ItemTransaction
                    {
                        TransSerial = transId,
                        TransDocument = eCommerce.Settings.Import.Sage.TransDocument,
                        DefaultWarehouse = warehouseID,
                        TenderID = tenderID,
                        TransactionTaxIncluded = eCommerce.Settings.Import.Sage.TransactionTaxIncluded,
                        ContractReferenceNumber = contractReferenceNumber,
                        ContractReferenceNumberOld = contractReferenceNumberOld,
                        SalesmanID = eCommerce.Settings.Import.Sage.SalesmanID,
                        UnloadPlaceAddressLine1 = !string.IsNullOrEmpty(doc.shipping.address_1) ? doc.shipping.address_1 : doc.billing.address_1,
                        UnloadPlaceAddressLine2 = !string.IsNullOrEmpty(doc.shipping.address_2) ? doc.shipping.address_2 : doc.billing.address_2,
                        UnloadPlacePostalCode = !string.IsNullOrEmpty(doc.shipping.postcode) ? (doc.shipping.postcode + " " + doc.shipping.city) : (doc.billing.postcode + " " + doc.billing.city),
                        InvoiceDate = DateTime.Now,
                        ActualDeliveryDate = DateTime.Now,
                        DeferredPaymentDate = DateTime.Now,
                        Comments = doc.customer_note,
                        TenderLineItem = tenderLineItems
                    };

                    // Each shipping line becomes a detail with quantity 1 and its total as unit
                    // price, added before any product line. The tax group is 4 only when total_tax
                    // is exactly the string "0.00", so "0" or "0.0" give 1.
                    doc.shipping_lines.ForEach(x => {
                        itemTransactionGroup.ItemTransaction.Details.Add(new ItemTransactionDetail
                        {
                            Quantity = 1,
                            UnitPrice = Convert.ToDouble(x.total),
                            WarehouseID = warehouseID,
                            ItemID = x.method_id
                            ,
                            Description = x.method_title ?? "Portes de Envio"
                            ,
                            TaxableGroupID = x.total_tax == "0.00" ? Convert.ToInt16(4) : Convert.ToInt16(1)
                        });
                    });

                    //detail
                    foreach (var item in doc.line_items.Where(w => w.name.IndexOf("portes de encomenda online", StringComparison.InvariantCultureIgnoreCase) < 0))
                    {
                        // The loop filter drops line items whose name contains "portes de
                        // encomenda online", ignoring case, so they are not added as products.
                        // Shipping comes from shipping_lines above. The unit price is rounded to
                        // two decimals.
                        var detail = new ItemTransactionDetail
                        {
                            ItemID = item.sku,
                            Description = item.name,
                            Quantity = (double)item.quantity.Value,
                            UnitPrice = Math.Round((double)item.price.Value, 2)
                        };

                        // An empty SKU marks the whole document invalid but the loop goes on, so
                        // every bad line is logged before the document is dropped.
                        if (string.IsNullOrEmpty(item?.sku))
                        {
                            isValidLoop = false;

                            new UX_SD_SyncLogsModel
                            {
                                Key1 = "SHOP",
                                Key2 = SyncController.SyncGUID.ToString(),
                                Entity = "Document",
                                EntityID = doc.number,
                                Value = $"Erro na sincronização do documento {doc.number}. Error: A linha com o id: {item.id} tem o valor do sku vazio."
                            }.AddSyncLog();
                        }

                        else
                        {
                            if (eCommerce.Settings.Import.Sage.UseSmartVariants)
                            {
                                // The SKU is split on '-': the last two parts are the color and
                                // size IDs, and the rest is joined back as the item ID. For
                                // example "CAM-01-3-12" gives ItemID "CAM-01", ColorID 3, SizeID
                                // 12. A SKU with no dash or with non-numeric ending parts throws,
                                // and the outer catch then drops the whole document.
                                var sizeAndColor = item.sku.Split('-');
                                detail.ItemID = String.Join("-", sizeAndColor.SkipLast(2));
                                detail.ColorID = short.Parse(sizeAndColor[sizeAndColor.Length - 2]);
                                detail.SizeID = short.Parse(sizeAndColor[sizeAndColor.Length - 1]);
                            }
                            else
                            {
                                detail.ItemID = item.sku;
                                detail.ColorID = 0;
                                detail.SizeID = 0;
                            }

                            // Product lines use the same warehouse chosen for the header and the
                            // shipping lines.
                            detail.WarehouseID = warehouseID;
                            if (eCommerce.Settings.ExtraData.Any(e => e.Entity == "TaxableGroupID"))
                            {
                                // The tax_class of the item fills {tax_class}. When the mapped
                                // value does not parse, only a log entry is written and the line
                                // is still added with the detail's own TaxableGroupID.
                                if (!short.TryParse(SageController.GetExtraDataPlaceHolderValues(eCommerce.Settings.ExtraData.FirstOrDefault(e => e.Entity == "TaxableGroupID"), "{tax_class}", item.tax_class).FirstOrDefault(), out var taxableGroupID))
                                {
                                    new UX_SD_SyncLogsModel
                                    {
                                        Key1 = "SHOP",
                                        Key2 = SyncController.SyncGUID.ToString(),
                                        Entity = "Document",
                                        EntityID = doc.number,
                                        Value = $"Erro na sincronização do documento {doc.number}. Error: TaxableGroupID parsing failed for tax_class: {item.tax_class}. Using default taxable group ID: {taxableGroupID}."
                                    }.AddSyncLog();
                                }
                                else
                                {
                                    detail.TaxableGroupID = taxableGroupID;
                                }
                            }

                            itemTransactionGroup.ItemTransaction.Details.Add(detail);
                        }
                    }
                    // A null total gives 0 and refunds are then ignored. Otherwise each refund
                    // total is added to the order total, e.g. a total of 50 with no refunds gives
                    // 50.
                    itemTransactionGroup.TotalAmount = doc.total.HasValue ? (double)doc.total.Value + (double)doc.refunds.Sum(r => r.total) : 0d;
                    // The WooCommerce order id, not the displayed number, is stored as the
                    // external ID.
                    itemTransactionGroup.ExternalID = doc.id.ToString();
                    // Reached only when the payment mapping passed. A document with any empty SKU
                    // ends here without being added and without a success log.
                    if (isValidLoop)
                    {
                        listItemTransactionGroup.Add(itemTransactionGroup);

                        new UX_SD_SyncLogsModel
                        {
                            Key1 = "SHOP",
                            Key2 = SyncController.SyncGUID.ToString(),
                            Entity = "Document",
                            EntityID = doc.number.ToString(),
                            Value = $"Leitura {doc.number} ok."
                        }.AddSyncLog();
                    }
                }
                else
                {
                    // Logged when the TenderID mapping gave no positive ID, whatever the payment
                    // method text was.
                    new UX_SD_SyncLogsModel
                    {
                        Key1 = "SHOP",
                        Key2 = SyncController.SyncGUID.ToString(),
                        Entity = "Document",
                        EntityID = doc.number.ToString(),
                        Value = $"Erro parsing document. Payment method not found: {doc.payment_method}."
                    }.AddSyncLog();


                }

            }
            catch (Exception ex)
            {
                {
                    // Any exception during parsing, such as one from SKU splitting, lands here.
                    // The document is not added, and the message, inner message and stack trace
                    // are stored in the sync log.
                    new UX_SD_SyncLogsModel
                    {
                        Key1 = "SHOP",
                        Key2 = SyncController.SyncGUID.ToString(),
                        Entity = "Document",
                        EntityID = doc.number.ToString(),
                        Value = $"Erro na sincronização do documento {doc.number}. Error: {ex.Message}. InnerException: {ex.InnerException?.Message}. StackTrace: {ex.StackTrace}"
                    }.AddSyncLog();
                   // The exception is also sent to the app logger and is not rethrown, so the
                   // caller keeps going.
                   eCommerce.SmartApp.Logger.Error(ex);
                }
            }
        }
        #endregion

    }

}
