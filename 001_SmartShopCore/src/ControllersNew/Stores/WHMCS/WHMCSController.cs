/*
 * Reads one batch of WHMCS invoices and maps each into an ItemTransactionGroup for Sage. Invoices
 * whose status matches the first configured status and whose total is positive are processed in
 * parallel. Each one fetches its full invoice, the client details through a raw API POST, and the
 * client's products for each hosting or setup line. It then builds the customer, series, tender,
 * warehouse, details and promo discount, and adds the group to a shared list under a lock. After
 * the loop, the sync offset LimitStart moves past the invoices read and the settings are saved, so
 * each call reads the next batch.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VelvaTo.Core.Models;
using VelvaTo.Core.Utilities;
using VelvaTo.XD.Utilities;
using SmartShop.Core.HelpersNew;
using SmartShop.Core.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace SmartShop.Core.ControllersNew.Stores.WHMCS
{
    /// <summary>
    /// Store adapter for WHMCS; of its members only the document read reaches WHMCS.
    /// </summary>
    public class WHMCSController : IStore<IDocumentFilter>
    {
        /// <summary>
        /// A delegate field holding the import, invoked by the explicit IStore GetDocumentsV2
        /// below.
        /// </summary>
        Func<List<ItemTransactionGroup>> GetDocumentsV2 = () =>
        {
            List<ItemTransactionGroup> listItemTransactionGroup = new List<ItemTransactionGroup>();

            // AccessField1, AccessField2 and AccessField3 are the identifier, secret and access
            // key, as the raw POST below labels them; the URL loses any trailing slash.
            WHMCS_API.API api = new WHMCS_API.API(eCommerce.Settings.Store.AccessField1,
                eCommerce.Settings.Store.AccessField2,
                eCommerce.Settings.Store.AccessField3,
                eCommerce.Settings.Store.URL.TrimEnd('/'));

            // LimitStart and LimitNumber give the offset and size of the batch, and the first
            // configured status is passed as the status type.
            var invoices = api.GetInvoices(eCommerce.Settings.Sync.LimitStart, eCommerce.Settings.Sync.LimitNumber, statustype: eCommerce.Settings.Import.Store.DocumentStatus[0]);

            // Invoices are kept only when their status matches the filter and their total is
            // positive, with the total parsed in invariant culture. The body runs in parallel, so
            // it adds to the list under a lock.
            Parallel.ForEach(invoices.Invoices.Invoice.Where(x => x.Status.Contains(eCommerce.Settings.Import.Store.DocumentStatus[0].ToString()) && double.Parse(x.Total, CultureInfo.InvariantCulture) > 0), doc =>
            {
                // These fetches, like the total parsing in the filter, run before the try, so an
                // exception from them is not logged per invoice. Parallel.ForEach rethrows it in
                // an AggregateException, which ends the call before LimitStart is advanced.
                var invoice = api.GetInvoice(Convert.ToInt32(doc.ID));

                // Replaced by the out argument of the POST below.
                Newtonsoft.Json.Linq.JObject client = new Newtonsoft.Json.Linq.JObject();

                // Client details are fetched with a raw POST so the full JSON is available for the
                // NIF lookup by JSON path below. The parameters go in the form body, as the API
                // expects them.
                HTTPUtility.EXECUTE<Newtonsoft.Json.Linq.JObject>($"{eCommerce.Settings.Store.URL.TrimEnd('/')}/includes/api.php", String.Empty, "POST", $"responsetype=json&accesskey={Uri.EscapeDataString(eCommerce.Settings.Store.AccessField3)}&identifier={Uri.EscapeDataString(eCommerce.Settings.Store.AccessField1)}&secret={Uri.EscapeDataString(eCommerce.Settings.Store.AccessField2)}&action=GetClientsDetails&clientid={doc.UserID}", null, out client, out _, out _, "application/x-www-form-urlencoded", 30000, eCommerce.Settings.Store.SecurityProtocol);

                // Converts the raw response into the typed client details used for the addresses;
                // Client is null-checked below.
                WHMCS_API.GetClientsDetails.GetClientsDetails clientDetails = client.ToObject<WHMCS_API.GetClientsDetails.GetClientsDetails>();

                ItemTransactionGroup itemTransactionGroup = new ItemTransactionGroup();

                try
                {
                    // Both references combine invoice number and total, e.g. invoice 42 with total
                    // 25.00 gives "#42 - 25.00€"; the second is the same text cut to 50
                    // characters.
                    String contractReferenceNumberOld = $"#{invoice.InvoiceNumber} - {doc.Total}€";
                    String contractReferenceNumber = $"{"#" + invoice.InvoiceNumber + " - " + doc.Total}€".TruncateLongString(50);

                    // With a NIF JSON path set, the tax ID is the token at that path in the client
                    // response; with none it is empty.
                    string federalTaxID = String.IsNullOrEmpty(eCommerce.Settings.Import.Store.NIFJsonProperty) ? String.Empty : JObject.Parse(JsonConvert.SerializeObject(client)).SelectToken(eCommerce.Settings.Import.Store.NIFJsonProperty).Value<string>();
                    // A two-character prefix without digits is dropped, so "PT123456789" becomes
                    // "123456789", while "123456789" is only trimmed. A value shorter than two
                    // characters makes Substring throw, sending the invoice to the catch.
                    federalTaxID = String.IsNullOrEmpty(federalTaxID) ? String.Empty : federalTaxID.Substring(0, 2).Where(char.IsDigit).ToArray().Count() == 0 ? federalTaxID.Substring(2, federalTaxID.Length - 2).Trim() : federalTaxID.Trim();

                    // The billing address is filled only when client details exist.
                    if (clientDetails.Client != null)
                    {
                        itemTransactionGroup.Customer.BillingAddress = new Address
                        {
                            AddressLine1 = clientDetails.Client.Address1,
                            AddressLine2 = clientDetails.Client.Address2,
                            MobileTelephone1 = clientDetails.Client.PhoneNumber,
                            PostalCode = $"{clientDetails.Client.PostCode} {clientDetails.Client.State}",
                            CountryID = clientDetails.Client.CountryCode,
                            Email = clientDetails.Client.Email,
                            FederalTaxId = federalTaxID,
                            OrganizationName = !String.IsNullOrEmpty(doc.CompanyName) ? doc.CompanyName : $"{doc.Firstname} {doc.Lastname}"
                        };

                        // Province comes from the billing country and the client's city.
                        itemTransactionGroup.Customer.ProvinceID = new ShopHelper().GetProvinceLocality(1, itemTransactionGroup.Customer.BillingAddress.CountryID, clientDetails.Client.City, "");

                        itemTransactionGroup.Customer.Email = clientDetails.Client.Email;
                        itemTransactionGroup.Customer.FederalTaxId = federalTaxID;
                        itemTransactionGroup.Customer.OrganizationName = itemTransactionGroup.Customer.BillingAddress.OrganizationName;
                        itemTransactionGroup.Customer.AddressLine1 = clientDetails.Client.Address1;
                        itemTransactionGroup.Customer.AddressLine2 = clientDetails.Client.Address2;
                        itemTransactionGroup.Customer.PostalCode = $"{clientDetails.Client.PostCode} {clientDetails.Client.State}";
                        itemTransactionGroup.Customer.Telephone1 = clientDetails.Client.PhoneNumber;
                    }
                    
                    // These use null-conditional access, so without client details they are null
                    // and the postal code is a single space.
                    itemTransactionGroup.Customer.CountryID = clientDetails.Client?.CountryCode;

                    itemTransactionGroup.PartyAddressLine1 = clientDetails.Client?.Address1;
                    itemTransactionGroup.PartyAddressLine2 = clientDetails.Client?.Address2;
                    itemTransactionGroup.PartyPostalCode = $"{clientDetails.Client?.PostCode} {clientDetails.Client?.State}";

                    //Obter o trans serial do cliente ou o por defeito das definições.
                    String transSerialPerCountry = String.Empty;

                    if (eCommerce.Settings.ExtraData.Any(x => x.StoreType.Equals("TransSerialMapping", StringComparison.InvariantCultureIgnoreCase)))
                    {
                        // This method sets no ShippingAddress, so the client's country is used.
                        transSerialPerCountry = SageController.GetExtraDataPlaceHolderValues(eCommerce.Settings.ExtraData.FirstOrDefault(x => x.StoreType.Equals("TransSerialMapping", StringComparison.InvariantCultureIgnoreCase)), "{countryID}", itemTransactionGroup.Customer.ShippingAddress?.CountryID ?? itemTransactionGroup.Customer.CountryID).FirstOrDefault();
                    }
                    else
                    {
                        transSerialPerCountry = eCommerce.Settings.Import.Sage.TransSerial;
                    }

                    //Obter o meio de pagamento a partir do nome
                    List<TenderLineItem> tenderLineItems = new List<TenderLineItem>();

                    //Valor mapeado
                    short tenderId = eCommerce.Settings.Import.Sage.TenderID;

                    // Tender lines are built only for a non-empty payment method with a
                    // TenderMapping entry; otherwise the list stays empty and tenderId keeps the
                    // configured default.
                    if (doc.PaymentMethod.Any())
                    {
                        if (eCommerce.Settings.ExtraData.Any(x => x.StoreType.Equals("TenderMapping", StringComparison.InvariantCultureIgnoreCase)))
                        {

                            // The mapping is looked up with the payment method lowercased.
                            // TryParse writes 0 to tenderId when the mapped value is missing or
                            // not a number, so that case gives tender 0 rather than the default.
                            short.TryParse(SageController.GetExtraDataPlaceHolderValues(eCommerce.Settings.ExtraData.FirstOrDefault(x => x.StoreType.Equals("TenderMapping", StringComparison.InvariantCultureIgnoreCase)), "{tenderName}", doc.PaymentMethod.ToLower()).FirstOrDefault(), out tenderId);

                            // The tender line carries the invoice total, or 0 when the total is
                            // null.
                            tenderLineItems.Add(new TenderLineItem
                            {
                                Amount = doc.Total != null ? double.Parse(doc.Total, CultureInfo.InvariantCulture) : 0,
                                Tender = new Tender
                                {
                                    TenderID = tenderId
                                }
                            });
                        }
                    }

                    short warehouseId = eCommerce.Settings.Import.Sage.WarehouseID;

                    //Obter o armazem se existir, se não existir deixa o por defeito
                    if (eCommerce.Settings.ExtraData.Any(x => x.StoreType.Equals("WarehouseMapping", StringComparison.InvariantCultureIgnoreCase)))
                    {
                        // The warehouse mapping is looked up with the client's first address line;
                        // a value that does not parse keeps the default.
                        if (short.TryParse(SageController.GetExtraDataPlaceHolderValues(eCommerce.Settings.ExtraData.FirstOrDefault(x => x.StoreType.Equals("WarehouseMapping", StringComparison.InvariantCultureIgnoreCase)), "{shippingTittle}", clientDetails.Client?.Address1).FirstOrDefault(), out short mappedWarehouseId))
                        {
                            warehouseId = mappedWarehouseId;
                        }
                    }

                    // TenderID is tenderId whether or not a tender line was added. The dates are
                    // the import time, and Comments joins the notes and payment method with " - ".
                    itemTransactionGroup.ItemTransaction = new ItemTransaction
                    {
                        TransSerial = transSerialPerCountry,
                        TransDocument = eCommerce.Settings.Import.Sage.TransDocument,
                        DefaultWarehouse = warehouseId,
                        TenderID = tenderId,
                        TransactionTaxIncluded = false,
                        ContractReferenceNumber = contractReferenceNumber,
                        ContractReferenceNumberOld = contractReferenceNumberOld,
                        SalesmanID = eCommerce.Settings.Import.Sage.SalesmanID,
                        UnloadPlaceAddressLine1 = clientDetails.Client?.Address1,
                        UnloadPlaceAddressLine2 = clientDetails.Client?.Address2,
                        UnloadPlacePostalCode = $"{clientDetails.Client?.PostCode} {clientDetails.Client?.State}",
                        InvoiceDate = DateTime.Now,
                        ActualDeliveryDate = DateTime.Now,
                        DeferredPaymentDate = DateTime.Now,
                        Comments = $"{doc.Notes} - {doc.PaymentMethod}",
                        TenderLineItem = tenderLineItems
                    };

                    // Freight is always zero for invoices.
                    itemTransactionGroup.ItemTransaction.TotalFreightAmountWithTax = 0;

                    List<long> refundedLineItemIds = new List<long>();

                    // Only lines with a relid and type Hosting or Setup become details. Each one
                    // costs another API call for up to 25 of the client's products tied to that
                    // relid.
                    foreach (WHMCS_API.GetInvoice.Item lineItem in invoice.Items.Item.Where(w => w.relid != null && !refundedLineItemIds.Contains(Convert.ToInt64(w.relid)) && (w.Type == "Hosting" || w.Type == "Setup")))
                    {
                        var products = api.GetClientsProducts(0, 25, Convert.ToInt32(invoice.UserID), Convert.ToInt32(lineItem.relid));

                        // ItemID is the first product's translated name, or the first word of the
                        // line description when no product comes back. Quantity is the first
                        // config option's value parsed in invariant culture, else 1.
                        ItemTransactionDetail itemTransactionDetail = new ItemTransactionDetail
                        {
                            ItemID = products.Products != null && products.Products.Product.Count() > 0 ? products.Products.Product[0].TranslatedName : lineItem.Description.Split(' ')[0],
                            Description = lineItem.Description,
                            Quantity = products.Products != null && products.Products.Product.Count() > 0 && products.Products.Product[0].ConfigOptions.ConfigOption.Count() > 0 ? double.Parse(products.Products.Product[0].ConfigOptions.ConfigOption[0].Value.ToString(), CultureInfo.InvariantCulture) : 1,
                        };

                        // The line amount is spread over the quantity and rounded to cents, e.g.
                        // 30.00 over 4 gives 7.50.
                        itemTransactionDetail.UnitPrice = Math.Round(double.Parse(lineItem.Amount, CultureInfo.InvariantCulture) / itemTransactionDetail.Quantity, 2);

                        // Colour and size come from the last two dash-separated parts of the
                        // description; missing or non-numeric parts throw and fail the invoice.
                        if (eCommerce.Settings.Import.Sage.UseSmartVariants)
                        {
                            String[] itemRef = lineItem.Description.Split('-');

                            itemTransactionDetail.ColorID = Int16.Parse(itemRef[itemRef.Length - 2]);

                            itemTransactionDetail.SizeID = Int16.Parse(itemRef[itemRef.Length - 1]);
                        }
                        else
                        {
                            itemTransactionDetail.ColorID = 0;
                            itemTransactionDetail.SizeID = 0;
                        }

                        // Every detail uses the invoice-level warehouse.
                        itemTransactionDetail.WarehouseID = warehouseId;

                        itemTransactionGroup.ItemTransaction.Details.Add(itemTransactionDetail);
                    }

                    //Coupon Port System
                    //0.354359425 -> subtotal
                    //77.97867957 -> discount total
                    //1.535689633 -> discount tax
                    //77.62499017 -> total (0.354359425 - 77.97867957) -> total - discount total = total
                    //The total tax is 1.535689633

                    foreach (WHMCS_API.GetInvoice.Item lineItem in invoice.Items.Item.Where(w => w.relid != null && !refundedLineItemIds.Contains(Convert.ToInt64(w.relid)) && w.Type == "PromoHosting"))
                    {
                        // Each PromoHosting line passes RuleOf3 the details' sum of unit price
                        // times quantity, 100, and its amount negated. The result is assigned
                        // rather than added, so with several promo lines the last one's value
                        // remains.
                        itemTransactionGroup.PaymentDiscountPercent1 = new DocumentsController().RuleOf3(itemTransactionGroup.ItemTransaction.Details.Sum(x => x.UnitPrice * x.Quantity), 100, double.Parse(lineItem.Amount, CultureInfo.InvariantCulture) * -1);
                    }

                    // The total is parsed in invariant culture, or 0 when missing.
                    itemTransactionGroup.TotalAmount = doc.Total != null ? double.Parse(doc.Total, CultureInfo.InvariantCulture) : 0;

                    // No external ID is recorded for WHMCS invoices.
                    itemTransactionGroup.ExternalID = String.Empty;

                    // List<T> does not support concurrent writes, so adds from the parallel bodies
                    // are serialized by this lock.
                    lock (listItemTransactionGroup) listItemTransactionGroup.Add(itemTransactionGroup);

                    //Guardar log sync
                    ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                    {
                        Key1 = "SHOP",
                        Key2 = SyncController.SyncGUID.ToString(),
                        Entity = "Document",
                        EntityID = doc.ID.ToString(),
                        Value = $"Leitura {doc.ID} ok."
                    });
                }
                catch (Exception ex)
                {
                    //Guardar log sync
                    ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                    {
                        Key1 = "SHOP",
                        Key2 = SyncController.SyncGUID.ToString(),
                        Entity = "Document",
                        EntityID = doc.ID.ToString(),
                        Value = $"Erro na sincronização do documento {doc.ID}. Error: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : String.Empty)}. StackTrace: {ex.StackTrace}"
                    });

                    // The failed invoice is left out while the other parallel bodies go on.
                    eCommerce.SmartApp.Logger.Error(ex);
                }
            });

            // The next run starts after the invoices read in this one.
            eCommerce.Settings.Sync.LimitStart += invoices.Invoices.Invoice.Count;

            // Persists the settings list, so the advanced LimitStart holds for the next run.
            eCommerce.SmartApp.Settings.SetLocalSetttings(eCommerce.SettingsList);

            // Groups arrive in completion order, which can differ from the API's order.
            return listItemTransactionGroup;
        };

        /// <summary>
        /// The members from here on return fixed values and do not call WHMCS.
        /// </summary>
        public object BindItems()
        {
            return null;
        }

        public bool DeleteFamily(Family family, string idShop)
        {
            return true;
        }

        public bool DeleteItem(Item item, string idShop)
        {
            return true;
        }

        public bool DeleteItemShop(string idShop)
        {
            return true;
        }

        public bool ExistFamily(Family family, string idShop)
        {
            return true;
        }

        /// <summary>
        /// Returns null rather than a tuple, so callers get no existence result.
        /// </summary>
        public Tuple<bool, bool> ExistItem(Item item, string idShop)
        {
            return null;
        }

        public bool ExistVariation(string idStore)
        {
            return true;
        }

        public object GetDocuments(IDocumentFilter docFilter)
        {
            return null;
        }

        /// <summary>
        /// Ignores orderIds and runs the delegate, so every call reads the next batch by offset.
        /// </summary>
        List<ItemTransactionGroup> IStore<IDocumentFilter>.GetDocumentsV2(List<string> orderIds)
        {
            return GetDocumentsV2();
        }

        public object GetFamily(Family family)
        {
            return null;
        }

        public object GetItem(Item item)
        {
            return null;
        }

        public List<string> GetItems()
        {
            return null;
        }

        public List<string> GetLocations()
        {
            return null;
        }

        public bool PostDocuments()
        {
            return true;
        }

        public bool PostExtraData(ExtraData extraData, IEnumerable<string> values)
        {
            return true;
        }

        public bool PostFamily(Family family, bool post, bool visible)
        {
            return true;
        }

        public bool PostItem(Item item, bool post, bool visible, bool updateOnlyPrices, bool updateStockOnly)
        {
            return true;
        }

        public bool PostItemPrice(Item item, object shopItem)
        {
            return true;
        }

        public bool PostItemStock(Item item, object shopItem, bool post)
        {
            return true;
        }

        /// <summary>
        /// Does nothing, so imported invoices are not tagged here.
        /// </summary>
        public void TagDocument(string id, string tag, object externalObject = null, bool disableTagging = false)
        {
        }

        public bool UpdateDocumentsLocalQuantity()
        {
            return true;
        }

        public bool UpdateItemPrice(string entityId, string idShop, double price, double compareAtPrice, string idShopParent = "")
        {
            return true;
        }

        public bool UpdatePrices()
        {
            return true;
        }

        public bool UpdatePricesV2()
        {
            return true;
        }

        public bool UpdateStocks()
        {
            return true;
        }

        /// <summary>
        /// Reports success without touching any stock.
        /// </summary>
        public bool UpdateStocksV2(bool forceUpdateStock = false, List<string> ids = null, List<string> itemIDs = null)
        {
            return true;
        }

        /// <summary>
        /// Loads nothing.
        /// </summary>
        public void LoadData()
        {
        }
    }
}
