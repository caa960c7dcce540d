/*
 * Moves sales documents between Sage and the online store in both directions, using the
 * ShopifySharp services. Export reads Sage documents through the document filter. For each one it
 * runs a duplicate check and fills an Order with customer, billing address, NIF, currency, lines
 * matched to store products, shipping lines and totals. It then posts a sale transaction when
 * order.Id equals 0, may send a notification mail, and flags the Sage document as transferred.
 * Import lists store orders and converts each one on parallel workers into an ItemTransactionGroup
 * with customer and party addresses, tender, warehouse, zone, refund-adjusted lines and discounts;
 * groups that pass every line check go into the shared listItemTransactionGroup. Both flows read
 * their options from the static eCommerce.Settings and log progress and failures to the sync log
 * under the current SyncController.SyncGUID.
 */
using eCommerce;
using eCommerce.SmartApp;
using ShopifySharp;
using ShopifySharp.Credentials;
using ShopifySharp.Extensions;
using ShopifySharp.Filters;
using ShopifySharp.Lists;
using VelvaTo.Core.Interfaces;
using VelvaTo.Core.Models;
using VelvaTo.Sage50c.EF;
using VelvaTo.Sage50c.Utilities;
using SmartShop.Core.Controllers.Base;
using SmartShop.Core.Helpers;
using SmartShop.Core.Models;
using S50cData22;
using S50cSys22;
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using MoreLinq;
using Newtonsoft.Json.Linq;
using VelvaTo.Core.Extensions;
using VelvaTo.Core.Services;
using VelvaTo.Sage50c.EF.Models;
using Client = eCommerce.SmartApp.Client;
using Panel = eCommerce.SmartApp.Panel;

namespace SmartShop.Core.Controllers.Stores.Shopify
{
    public partial class ShopifyController : IStore<IDocumentFilter>
    {
        /// <summary>
        /// Each document from ReadDocuments is handled inside its own try. Any exception, including
        /// a blocked store call that rethrows as an AggregateException from .Result or Wait, is
        /// logged to the sync log, and the loop moves on to the next document. A null filter is
        /// logged and returns before any service is built. The TransactionService created here
        /// serves the sale transaction of every document. Inside the loop the steps run in a fixed
        /// order: duplicate check, name lookup, customer link, addresses and NIF, currency, lines,
        /// shipping, totals, sale transaction, notification, log and transfer mark.
        /// </summary>
        public void Export(StoreSettings storeSettings, IDocumentFilter documentFilter)
        {
            if (documentFilter == null)
            {
                Logger.Error("O filtro de documentos ShopifyController é nulo");
                return;
            }

            var transactionsService = new TransactionService(eCommerce.Settings.Store.URL, eCommerce.Settings.Store.AccessField1);
            var sageController = new SageController();

            // The cast requires ReadDocuments to return an IList of groups; any other type throws
            // before the loop.
            var sageDocuments = (IList<ItemTransactionGroup>)sageController.ReadDocuments(documentFilter);

            // An empty document list does nothing and writes no log entry.
            foreach (var document in sageDocuments)
            {
                try
                {
                    var documentExists = false;

                    // With duplicates allowed, the existence check is skipped altogether.
                    if (!eCommerce.Settings.General.AllowDuplicatedDocument)
                        documentExists = ExistsOrder(document);

                    // Documents already marked as transferred are resent without the duplicate
                    // check.
                    if (document.ItemTransaction.SpecialFilter4 == true)
                        documentExists = false;

                    // The entry is logged whenever the document exists, but the skip is decided by
                    // ParamsController.allowDuplicatedDocuments. That flag is separate from
                    // eCommerce.Settings.General.AllowDuplicatedDocument, which gated the check
                    // above. So a document can be found to exist, be logged as not sent, and still
                    // be processed when the ParamsController flag is true.
                    if (documentExists)
                    {
                        new ShopHelper().AddSyncLog(new VelvaTo.Sage50c.EF.UX_SD_SyncLogs
                        {
                            Key1 = "SHOP",
                            Key2 = SyncController.SyncGUID.ToString(),
                            Entity = "Document",
                            EntityID = document.ItemTransaction.TransDocument,
                            Field = "ordersservice.ListAsync",
                            Value =
                                string.Format(
                                    "O documento {0} não foi enviado para a loja {1} porque já exite uma encomenda com o mesmo id {2} {3}.",
                                    document.ItemTransaction.TransDocument, eCommerce.Settings.Store.URL, document.ItemTransaction.ContractReference,
                                    ParamsController.allowDuplicatedDocuments ? ". Documento duplicado aceite" : "")
                        });

                        // The log message says the duplicate is accepted when
                        // allowDuplicatedDocuments is true, and in that case the document
                        // continues instead of being skipped.
                        if (ParamsController.allowDuplicatedDocuments is false)
                            continue;
                    }

                    var order = new Order();
                    
                    // Only references longer than 8 characters are looked up by name to reuse an
                    // existing order id. A failed lookup only logs and continues as a new order.
                    if (document.ItemTransaction.ContractReferenceNumber.Length > 8)
                    {
                        try
                        {
                            // This lookup builds its own OrderService with the leaky-bucket
                            // execution policy. The policy makes the library wait and retry when
                            // the store's API rate limit is reached, instead of failing the
                            // request straight away.
                            var ordersService =
                                new OrderService(eCommerce.Settings.Store.URL, eCommerce.Settings.Store.AccessField1);
                            ordersService.SetExecutionPolicy(new LeakyBucketExecutionPolicy());

                            // Status "any" widens the search to orders in every state. The order
                            // name is matched against ContractReference, the text field, not the
                            // numeric ContractReferenceNumber whose length was tested above. Only
                            // the first returned order counts, so when several orders share the
                            // name, the first in the list supplies the id.
                            var previousOrder = ordersService
                                .ListAsync(
                                    new OrdersListFilter
                                    {
                                        Status = "any",
                                        Name = document.ItemTransaction.ContractReference
                                    }).Result.FirstOrDefault();

                            if (previousOrder != null)
                            {
                                order.Id = previousOrder.Id;
                            }

                            // This entry is written whether or not a previous order was found, so
                            // it records that the lookup ran, not that it matched.
                            new ShopHelper().AddSyncLog(new VelvaTo.Sage50c.EF.UX_SD_SyncLogs
                            {
                                Key1 = "SHOP",
                                Key2 = SyncController.SyncGUID.ToString(),
                                Entity = "Document",
                                EntityID = document.ItemTransaction.TransDocument,
                                Field = "ordersservice.ListAsync",
                                Value = string.Format("Get order by name {0}.", document.ItemTransaction.ContractReference)
                            });
                        }
                        catch (Exception ex)
                        {
                            new ShopHelper().AddSyncLog(new VelvaTo.Sage50c.EF.UX_SD_SyncLogs
                            {
                                Key1 = "SHOP",
                                Key2 = SyncController.SyncGUID.ToString(),
                                Entity = "Document",
                                EntityID = document.ItemTransaction.TransDocument,
                                Field = "ordersservice.ListAsync",
                                Value = string.Format("Exception message {0} - {1}.", document.ItemTransaction.ContractReference,
                                    ex.Message)
                            });
                        }
                    }

                    // Option 1 links the order to a customer, searched by email.
                    if (eCommerce.Settings.Import.CustomerCreateOrderOptions.Id == 1)
                    {
                        // customerId stays 0 when the search throws, finds nothing, or finds a
                        // customer whose Id is null. Any of these sends control to the second
                        // search below, which splits the email field.
                        long customerId = 0;

                        try
                        {
                            var customerService = new CustomerService(eCommerce.Settings.Store.URL,
                                eCommerce.Settings.Store.AccessField1);
                            // The first search passes the whole email field as one query value, so
                            // a field listing two entries produces a query such as "email:x, y".
                            // The split search below retries with a single entry.
                            var customer = customerService.SearchAsync(
                                string.Format("email:{0}", document.ItemTransaction.Customer.Email)).Result.FirstOrDefault();

                            if (customer != null)
                            {
                                customerId = customer.Id ?? 0;
                            }
                        }
                        catch (Exception ex)
                        {
                            new ShopHelper().AddSyncLog(new VelvaTo.Sage50c.EF.UX_SD_SyncLogs
                            {
                                Key1 = "SHOP",
                                Key2 = SyncController.SyncGUID.ToString(),
                                Entity = "Document",
                                EntityID = document.ItemTransaction.TransDocument,
                                Field = "CustomerSearchAsync",
                                Value = string.Format("email:{0} {1}", document.ItemTransaction.Customer.Email, ex.Message)
                            });
                        }

                        // Unlike the first search, this block runs outside any inner try. A null
                        // email at Split or a failed SearchAsync therefore goes straight to the
                        // document-level catch, and the document is logged as failed rather than
                        // sent without a customer.
                        if (customerId == 0)
                        {
                            var customerService = new CustomerService(eCommerce.Settings.Store.URL,
                                eCommerce.Settings.Store.AccessField1);
                            var emailString = document.ItemTransaction.Customer.Email;
                            // The email field may hold several comma-separated addresses, and the
                            // first non-blank one is searched. Split always returns at least one
                            // element, so the zero count check never fires. An empty field
                            // searches "email:" and a null field throws.
                            var customersIds = emailString.Split(',').ToList();
                            var customerIds = customersIds.Select(customersId => customersId.Trim()).ToList();
                            
                            if (customerIds.Count is 0)
                            {
                                Logger.Warn($"O documento {document.ItemTransaction.TransDocument} o campo email não tem um valor válido. Cliente SKU: {document.ItemTransaction.CustomerID}.");
                                continue;
                            }

                            // Example: a field " , x" splits into " " and " x", which trim to ""
                            // and "x". The blank entry is skipped, so the query becomes "email:x".
                            var customer = customerService.SearchAsync($"email:{customerIds.FirstOrDefault(c => !string.IsNullOrWhiteSpace(c))}").Result.FirstOrDefault();

                            if (customer == null)
                                Logger.Warn($"O documento {document.ItemTransaction.TransDocument} será criado sem cliente porque o email:{customerIds.FirstOrDefault(c => !string.IsNullOrWhiteSpace(c))} não foi encontrado. Cliente SKU: {document.ItemTransaction.CustomerID}");

                            // A search that finds no one leaves CustomerId null. The document then
                            // carries on without a customer link instead of being skipped.
                            order.CustomerId = customer?.Id;
                        }
                        else
                        {
                            order.CustomerId = customerId;
                        }
                    }

                    var customerName = document.ItemTransaction.Customer.OrganizationName;
                    string firstName;
                    string lastName;
                    // The organisation name is split into the billing first and last name.
                    customerName.BreakName(out firstName, out lastName);

                    // Email and phone fall back to empty strings when null. The address fields
                    // below are copied as they are, so null Sage values stay null on the order.
                    order.Email = document.ItemTransaction.Customer.Email ?? "";
                    order.CreatedAt = document.ItemTransaction.DocDate;
                    order.TotalTax = Convert.ToDecimal(document.ItemTransaction.TotalTaxAmount);
                    order.Phone = document.ItemTransaction.Customer.Telephone1 ?? "";
                    // The reference must be a long or Convert throws. It is also the order number
                    // used for the sale transaction.
                    order.OrderNumber = Convert.ToInt64(document.ItemTransaction.ContractReferenceNumber);
                    order.BillingAddress = new ShopifySharp.Address
                    {
                        Address1 = document.ItemTransaction.Customer.AddressLine1,
                        Address2 = document.ItemTransaction.Customer.AddressLine2,
                        ProvinceCode = document.ItemTransaction.Customer.Telephone2 ?? "",
                        Phone = document.ItemTransaction.Customer.Telephone1 ?? "",
                        City = document.ItemTransaction.Customer.City,
                        Zip = document.ItemTransaction.Customer.PostalCode,
                        FirstName = firstName,
                        LastName = lastName,
                        NIF = document.ItemTransaction.Customer.FederalTaxId
                    };

                    if (!string.IsNullOrEmpty(eCommerce.Settings.Import.Store.NIFProperty))
                    {
                        // When a NIF property is configured, the id comes from the extra-data
                        // export and replaces any id found earlier.
                        order.Id = new SageController().ExportDocumentNIFinShopifyUsingExtraData(document);
                    }
                    else
                    {
                        // An id set by the name lookup sends the NIF as an order note through
                        // AddNoteAsync. Without an id, the NIF is attached to the order object as
                        // a note attribute named "NIF".
                        if (order.Id > 0)
                        {
                            new OrderService(eCommerce.Settings.Store.URL, eCommerce.Settings.Store.AccessField1)
                                .AddNoteAsync((long)order.Id, string.Format("NIF - {0}", order.Customer.DefaultAddress.NIF));
                        }
                        else
                        {
                            var nif = new JProperty("name", "NIF") { Value = order.Customer.DefaultAddress.NIF };
                            var notAttr = new List<JProperty> { nif };
                            order.NoteAttributes = notAttr;
                        }
                    }


                    var currency = "EUR";

                    if (eCommerce.Settings.Import.Sage.UseCurrentCurrency)
                    {
                        // The company currency takes precedence over the override; the default is
                        // EUR.
                        currency = ((MainApp)SmartApp.MainApp).CompanyCustomInfo.Currency.CurrencyID;
                    }
                    else if (!string.IsNullOrWhiteSpace(eCommerce.Settings.Import.Sage.OverrideCurrency))
                    {
                        currency = eCommerce.Settings.Import.Sage.OverrideCurrency;
                    }

                    order.Currency = currency;

                    // Linhas
                    var lineItems = new List<LineItem>();

                    // A document with no lines is skipped before any line lookups are made.
                    if (document.ItemTransaction.Details.Count == 0)
                    {
                        Logger.Error($"WARN - Documento {document.ItemTransaction.TransDocument} não tem linhas não vai ser integrado.");
                        continue;
                    }
                    

                    // For each document.ItemTransaction.Details
                    foreach (var item in document.ItemTransaction.Details)
                    {
                        // pid holds the matched store product id. When no product matches, it
                        // stays 0 and the line falls back to the Sage item id parsed as a long.
                        long pid = 0;
                        // itemId passes through each enabled mapping in turn: the Params02 POS
                        // identity, smart variants, the plain POS identity, the POS identity by
                        // SKU, and the product dictionary. A later mapping overwrites an earlier
                        // one, so the last one that succeeds decides the SKU used for the product
                        // search and for the line.
                        var itemId = item.ItemID;

                        // POS
                        if (!string.IsNullOrEmpty(eCommerce.Settings.Export.Params02))
                        {
                            // The POS identity with Params02 maps the item to an external id and a
                            // trimmed extended description.
                            var posItem = new SageController().GetItemPOSIdentity(item.ItemID, item.ColorID, item.SizeID,
                                eCommerce.Settings.Export.Params02);
                            if (posItem != null)
                            {
                                itemId = posItem.POSExternalID;
                                // The description is changed on the Sage detail object itself. The
                                // POS extended description therefore becomes the line name unless
                                // a store product title replaces it just below.
                                item.Description = posItem.ExtendedDescription.TrimEnd();
                            }
                        }

                        Logger.Debug(itemId);

                        try
                        {
                            var productService = new ProductService(eCommerce.Settings.Store.URL, eCommerce.Settings.Store.AccessField1);
                            // Product id lookups fail for non-numeric ids; the empty catch then
                            // keeps the Sage description.
                            var prod = productService.ListAsync(new ShopifySharp.Filters.ProductListFilter { Ids = new long[] { Convert.ToInt64(itemId) } }).Result.FirstOrDefault();

                            if (prod != null) item.Description = prod.Title;
                        }
                        catch { }

                        // smartViariants enable
                        if (eCommerce.Settings.Export.SmartVariants.Enable)
                        {
                            // Smart variants rebuild the id from the Sage item id, discarding the
                            // POS id set above.
                            itemId = item.ItemID + eCommerce.Settings.Export.SmartVariants.Separator;
                            // Example with the IF/THEN/ELSE option: colour 7 with ColorFormat "00"
                            // appends "07", while colour 0 or any negative colour appends a plain
                            // "0" whatever the format.
                            if (eCommerce.Settings.Export.SmartVariants.IFThenElseColor)
                            {
                                var intOut = 0;

                                if (item.ColorID <= 0)
                                {
                                    itemId += "0";
                                }
                                else
                                {
                                    if (int.TryParse(item.ColorID.ToString(), out intOut))
                                        itemId += intOut.ToString(eCommerce.Settings.Export.SmartVariants.ColorFormat);
                                    else
                                        itemId += "0";
                                }
                            }
                            else
                            {
                                // Without the option, the format is applied to every value. Colour
                                // 0 with format "00" appends "00", and a negative colour such as
                                // -3 is formatted with its sign as "-03".
                                itemId += item.ColorID.ToString(eCommerce.Settings.Export.SmartVariants.ColorFormat);
                            }

                            itemId += eCommerce.Settings.Export.SmartVariants.Separator;

                            // The size part follows the same rule with SizeFormat. Example: item
                            // "B7", separator ".", colour 12 with format "000" and size 4 with
                            // format "0" give "B7.012.4".
                            if (eCommerce.Settings.Export.SmartVariants.IFThenElseSize)
                            {
                                var intOut = 0;

                                if (item.SizeID <= 0)
                                {
                                    itemId += "0";
                                }
                                else
                                {
                                    if (int.TryParse(item.SizeID.ToString(), out intOut))
                                        itemId += intOut.ToString(eCommerce.Settings.Export.SmartVariants.SizeFormat);
                                    else
                                        itemId += "0";
                                }
                            }
                            else
                            {
                                itemId += item.SizeID.ToString(eCommerce.Settings.Export.SmartVariants.SizeFormat);
                            }
                        }

                        // use POSIdentity
                        if (eCommerce.Settings.Export.UsePOSIdentity)
                        {
                            // The later POS options override the smart-variant id.
                            var posItem = new SageController().GetItemPOSIdentity(item.ItemID, item.ColorID, item.SizeID);
                            if (posItem != null) itemId = posItem.POSExternalID;
                        }

                        // use POSIdentity SKU
                        if (eCommerce.Settings.Export.UsePOSIdentitySKU == true)
                        {
                            // Items without colour and size use the plain POS identity; others
                            // look up by SKU.
                            if (item.ColorID <= 0 && item.SizeID <= 0)
                            {
                                var posItem = new SageController().GetItemPOSIdentity(item.ItemID, item.ColorID, item.SizeID);
                                if (posItem != null)
                                    itemId = posItem.POSExternalID;
                            }
                            else
                            {
                                var posItem = new SageController().GetItemPOSIdentityBySKU(item.ItemID, item.ColorID,
                                    item.SizeID);
                                if (posItem != null)
                                    itemId = posItem.POSExternalID;
                            }
                        }

                        // Sales Document Line to Product Shopify Matching
                        var pd = new List<ProductDictionary>();
                        // The path is the process working directory plus a backslash and the file
                        // name. Which file is read, if any, therefore depends on where the process
                        // was started.
                        var dir = Environment.CurrentDirectory + @"\ProductDictionary.txt";
                        if (System.IO.File.Exists(dir))
                        {
                            // The file name must be set on the static ProductDictionaryService
                            // before ProductsDictionary is called, because that call reads
                            // whatever name is set. The file is read again for every line of every
                            // document.
                            ProductDictionaryService.ProductDictionaryFileName = dir;
                            pd = ProductDictionaryService.ProductsDictionary();

                            try
                            {
                                if (!pd.Any()) pd = ProductDictionaryService.ProductsDictionary();

                                // A missing dictionary entry throws, and the empty catch keeps the
                                // current id.
                                var variant = pd.First(d => d.sourceId == itemId).variantId;
                                // A variant id of zero or less leaves itemId as it was. Otherwise
                                // the store variant is fetched, and its SKU, when not null,
                                // replaces itemId for the product search below.
                                if (variant > 0)
                                {
                                    var variantService = new ProductVariantService(eCommerce.Settings.Store.URL, eCommerce.Settings.Store.AccessField1);
                                    var myvariant = variantService.GetAsync(variant).Result;
                                    if (myvariant.SKU != null) itemId = myvariant.SKU;
                                }
                            }
                            catch { }
                        }

                        // variantId and sku keep these defaults when no product matches or the
                        // search throws. The line is still added, with itemId as its SKU and
                        // variant 0.
                        long variantId = 0;

                        var sku = "";

                        try
                        {

                            var productService = new ProductService(eCommerce.Settings.Store.URL, eCommerce.Settings.Store.AccessField1);

                            // Active products are searched by SKU first; otherwise the first
                            // variant of every active product is scanned for a matching SKU.
                            var products = productService.ListAsync(new ProductListFilter() { Status = "active", SKU = itemId }).Result;

                            // When several active products share the SKU, only the first one
                            // returned is used, and its first variant supplies the variant id and
                            // SKU.
                            var sProduct = products.FirstOrDefault();

                            if (sProduct != null)
                            {
                                if (sProduct.SKU == null)
                                {
                                    pid = (long)sProduct.Id;
                                    // This throws when the product has no variants, because
                                    // FirstOrDefault returns null. The catch then leaves the line
                                    // unmatched.
                                    variantId = (long)sProduct.Variants.FirstOrDefault().Id;
                                    sku = sProduct.Variants.FirstOrDefault().SKU;
                                }
                                else
                                {
                                    pid = (long)sProduct.Id;
                                    variantId = (long)sProduct.Variants.FirstOrDefault().Id;
                                    sku = sProduct.Variants.FirstOrDefault().SKU;
                                }
                            }
                            else
                            {
                                // The fallback compares only the first variant of each listed
                                // active product with itemId. A SKU that belongs to a later
                                // variant of a product is therefore not matched here.
                                var sproduct = productService.ListAsync(new ShopifySharp.Filters.ProductListFilter
                                {
                                    Status = "active",
                                }).Result.FirstOrDefault(p => p.Variants.FirstOrDefault().SKU == itemId);

                                if (sproduct == null)
                                {
                                    Logger.Warn("Product: " + itemId + " not found");
                                }
                                else
                                {
                                    if (sproduct.SKU == null)
                                    {
                                        pid = (long)sproduct.Id;
                                        variantId = (long)sproduct.Variants.FirstOrDefault().Id;
                                    }
                                    else
                                    {
                                        pid = (long)sproduct.Id;
                                        variantId = (long)sproduct.Variants.FirstOrDefault().Id;
                                        sku = sproduct.Variants.FirstOrDefault().SKU;
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex.Message);
                            new ShopHelper().AddSyncLog(new VelvaTo.Sage50c.EF.UX_SD_SyncLogs
                            {
                                Key1 = "SHOP",
                                Key2 = SyncController.SyncGUID.ToString(),
                                Entity = "Document",
                                EntityID = document.ItemTransaction.TransDocument,
                                Field = "",
                                Value = string.Format("Exception message {0} with Product: {1}.", ex.Message, itemId),
                            });
                            Logger.Error("Product Service Error: " + ex.Message);
                        }

                        // Names are capped at 254 characters.
                        var productDescription = (item.Description.Length > 254) ? item.Description.Substring(0, 254) : item.Description;
                        productDescription = Formatter.CleanEmojiToOrder(productDescription);

                        // Quantity is cast to int, so a fractional Sage quantity such as 2.5
                        // becomes 2. The SKU sent is the matched variant's SKU, or itemId when
                        // that is blank.
                        var lineItem = new LineItem
                        {
                            Name = productDescription,
                            Quantity = (int)item.Quantity,
                            SKU = string.IsNullOrWhiteSpace(sku) ? itemId : sku,
                            VariantId = variantId,
                        };

                        // Without a matched product, the Sage item id is tried as the product id,
                        // not the mapped itemId. An id such as "10045" becomes 10045, and one
                        // containing letters leaves ProductId null.
                        if (pid != 0)
                            lineItem.ProductId = pid;
                        else
                            lineItem.ProductId = long.TryParse(item.ItemID, out var itemProductId) ? itemProductId : (long?)null;

                        lineItems.Add(lineItem);
                    }

                    order.LineItems = lineItems;

                    // A zero-total document is sent as paid; any other total is sent as pending.
                    order.FinancialStatus = document.ItemTransaction.TransactionTotalAmount == 0 ? "paid" : "pending";

                    // The list stays empty, and is still assigned to the order, when the transport
                    // value is zero or the shipping condition below is not met.
                    var shippingLines = new List<ShippingLine>();

                    // Shipping is sent when the price is shown tax-included, or when it is not but
                    // the document carries no tax.
                    if (document.ItemTransaction.TransportValue > 0 && (eCommerce.Settings.Export.ShowShippingTaxIncluded ||
                                                                        (!eCommerce.Settings.Export.ShowShippingTaxIncluded &&
                                                                         document.ItemTransaction.TotalTaxAmount == 0)))
                    {
                        // Rounding to two places turns a transport value of 4.456 into 4.46. The
                        // tax-included branch below may then add the whole document tax to it.
                        var shippingPrice = Math.Round(document.ItemTransaction.TransportValue, 2);

                        if (document.ItemTransaction.TransportTaxFactorID != 0)
                        {
                            // The shipping tax is the document's total tax, matched as text
                            // against Sage tax amounts to get a label.
                            var shippingTax = new TaxAmount { Value = Convert.ToString(document.ItemTransaction.TotalTaxAmount) };
                            // The Sage tax list is compared by exact text, so a match needs
                            // Convert.ToString of the total tax to give the same string as
                            // TaxAmount. For example, a total of 23 converts to "23", which does
                            // not equal "23.00".
                            var taxServ = new SageController().readTaxes()
                                .FirstOrDefault(t => t.TaxAmount == shippingTax.Value);
                            if (taxServ != null) shippingTax.Label = taxServ.TaxID;
                            // When tax is not shown included and the document has no tax, the
                            // label is replaced by the Sage tax whose amount text is exactly
                            // "0.00". The earlier label is kept when none matches.
                            if (eCommerce.Settings.Export.ShowShippingTaxIncluded == false &&
                                document.ItemTransaction.TotalTaxAmount == 0)
                            {
                                taxServ = new SageController().readTaxes()
                                    .FirstOrDefault(t => t.TaxAmount == "0.00");
                                if (taxServ != null) shippingTax.Label = taxServ.TaxID;
                            }
                            else if (eCommerce.Settings.Export.ShowShippingTaxIncluded &&
                                     document.ItemTransaction.TotalTaxAmount > 0)
                            {
                                // With tax shown included, the whole document tax is added to the
                                // shipping price.
                                shippingPrice = shippingPrice + document.ItemTransaction.TotalTaxAmount;
                            }

                            // This shipping line carries only the tax line, with no price or
                            // title. It is added in addition to the priced line appended further
                            // down.
                            if (shippingTax.Value != null) shippingLines.Add(new ShippingLine { TaxLines = { shippingTax } });
                        }

                        //Get shipment method from sage
                        var shipmentMethod =
                            new SageController().GetMethodsById(document.ItemTransaction.StockMovementMethodID);

                        //Send shipment method to shopify
                        var shippingMethod = eCommerce.Settings.Export.ShippingMethod;
                        if (shipmentMethod != null)
                        {
                            // The method description is capped at 49 characters.
                            shippingMethod = shipmentMethod.Description.Length > 49
                                ? shipmentMethod.Description.Substring(0, 49)
                                : shipmentMethod.Description;
                        }

                        // The priced shipping line always gets the title chosen above and the
                        // rounded price, which may include the added document tax.
                        shippingLines.Add(new ShippingLine
                        {
                            Price = shippingPrice,
                            Title = shippingMethod
                        });
                    }

                    order.ShippingLines = shippingLines;

                    // Example: TotalAmount 100 and transport 5 give 95 when shipping is not shown
                    // tax-included. With shipping shown included, tax 23 and transport tax 1.15,
                    // the total becomes 100 + (23 − 1.15) = 121.85.
                    decimal totalPrice = Convert.ToDecimal(document.ItemTransaction.TotalAmount);

                    if (!eCommerce.Settings.Export.ShowShippingTaxIncluded)
                        totalPrice = totalPrice - Convert.ToDecimal(document.ItemTransaction.TransportValue);

                    if (eCommerce.Settings.Export.ShowShippingTaxIncluded && document.ItemTransaction.TotalTaxAmount != null &&  document.ItemTransaction.TotalTaxAmount > 0)
                        totalPrice += (Convert.ToDecimal(document.ItemTransaction.TotalTaxAmount) - Convert.ToDecimal(document.ItemTransaction.TransportTaxTaxAmount));

                    order.TotalPrice = totalPrice;

                    // Only new orders get a sale transaction, posted against the order number
                    // rather than a returned id.
                    if (order.Id == 0)
                    {
                        // The sale transaction is posted against OrderNumber, which came from the
                        // contract reference, and Wait blocks until it completes. A failure
                        // surfaces as an AggregateException in the document-level catch, so the
                        // document is not marked as transferred.
                        transactionsService
                            .CreateAsync((long)order.OrderNumber, new Transaction { Kind = "sale" }).Wait();
                    }

                    // A mail failure is caught here and logged with its stack trace. It does not
                    // stop the document from being logged as synchronised and marked as
                    // transferred.
                    if (eCommerce.Settings.Export.SendNotification)
                    {
                        try
                        {
                            var emailHelper = new EmailHelper(eCommerce.Settings.Email);

                            emailHelper.SendEmail(GetChars(),
                                new[]
                                {
                                    new SMTPEmail
                                    {
                                        // The headers are one newline-separated string of
                                        // Name=Value pairs, and the configured notification
                                        // address is used as both To and Bcc.
                                        Headers =
                                            $"Subject={eCommerce.Settings.Export.NotificationSubject}\nBcc={eCommerce.Settings.Export.NotificationEmail}\nTo={eCommerce.Settings.Export.NotificationEmail}"
                                    }
                                });
                        }
                        catch (Exception ex)
                        {
                            new ShopHelper().AddSyncLog(new VelvaTo.Sage50c.EF.UX_SD_SyncLogs
                            {
                                Key1 = "SHOP",
                                Key2 = SyncController.SyncGUID.ToString(),
                                Entity = "Document",
                                EntityID = document.ItemTransaction.TransDocument,
                                Field = eCommerce.Settings.Export.NotificationEmail,
                                Value =
                                    string.Format(
                                        "Erro na sincronização do mail de notificação. documento {0}. NotificationEmail: {1}. NotificationSubject: {2}. Error: {3}. StackTrace: {4}",
                                        document.ItemTransaction.TransDocument, eCommerce.Settings.Export.NotificationEmail,
                                        eCommerce.Settings.Export.NotificationSubject, ex.Message, ex.StackTrace)
                            });
                            Logger.Error(ex);
                        }
                    }

                    // The logged id is whatever order.Id holds at this point, set by the name
                    // lookup or the NIF export.
                    new ShopHelper().AddSyncLog(new VelvaTo.Sage50c.EF.UX_SD_SyncLogs
                    {
                        Key1 = "SHOP",
                        Key2 = SyncController.SyncGUID.ToString(),
                        Entity = "Document",
                        EntityID = document.ItemTransaction.TransDocument,
                        Field = "",
                        Value = string.Format("Documento {0} sincronizado. Id gerado {1}", document.ItemTransaction.TransDocument, order.Id)
                    });

                    // The document is marked as transferred only after everything above succeeded.
                    // The order itself is never created by this method.
                    MarkDocumentAsTransferred(document.ItemTransaction.TransDocument);
                }
                catch (Exception ex)
                {
                    // Any exception in the document's processing lands here, including conversion
                    // errors and blocked store calls. The document is left unmarked, and the loop
                    // continues with the next one.
                    new ShopHelper().AddSyncLog(new VelvaTo.Sage50c.EF.UX_SD_SyncLogs
                    {
                        Key1 = "SHOP",
                        Key2 = SyncController.SyncGUID.ToString(),
                        Entity = "Document",
                        EntityID = document.ItemTransaction.TransDocument,
                        Value = string.Format("Erro na sincronização do documento {0}. Error: {1}. StackTrace: {2}", document.ItemTransaction.TransDocument, ex.Message, ex.StackTrace)
                    });
                    Logger.Error(ex);
                }
            }
        }

        /// <summary>
        /// Nothing is written to Sage here; finished groups only go into listItemTransactionGroup.
        /// The number of passes comes from the active product count, and each pass lists orders
        /// with the same unchanged storeFilter. A filter that is not an OrdersListFilter reaches
        /// ListAsync as null through the as cast. A null filter is logged and returns before any
        /// service is built.
        /// </summary>
        public void Import(StoreSettings storeSettings, IStoreFilter storeFilter)
        {
            if (storeFilter == null)
            {
                Logger.Error("O filtro ShopifyController é nulo");
                return;
            }

            var transactionsService = new TransactionService(eCommerce.Settings.Store.URL, eCommerce.Settings.Store.AccessField1);
            var documentsController = new DocumentsController();
            var sageController = new SageController();
            // This single ProductService answers the product count. It is also shared by every
            // parallel worker for the per-line product lookups under UsePOSIdentity.
            var productService = new ProductService(eCommerce.Settings.Store.URL, eCommerce.Settings.Store.AccessField1);
            // The store API requires TLS 1.2, and this setting is process-wide.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            // CountAsync starts here, and its Result is read twice below, blocking until the count
            // is known. A failed count throws out of Import before any order is read.
            var result = productService.CountAsync(new ProductCountFilter
            {
                Status = "active"
            });

            // Calcula quantas chamadas são necessárias
            var calls = (int)(result.Result / 250) + ((result.Result % 250) == 0 ? 0 : 1);

            int[] ShopIds = sageController.GetCompanyShopsFromEntity_CategoriesAndVendedo(eCommerce.Settings.Import.Shops);

            for (int callsCounter = 0; callsCounter < calls; callsCounter++)
            {
                List<Order> shopifyDocuments = new List<Order>();

                var ordersService = new OrderService(eCommerce.Settings.Store.URL, eCommerce.Settings.Store.AccessField1);
                ordersService.SetExecutionPolicy(new LeakyBucketExecutionPolicy());

                // Aguarda até as chamadas estarem todas concluídas
                var rateLimits = ordersService.ListAsync(storeFilter as OrdersListFilter).Result;

                shopifyDocuments = rateLimits.ToList();

                // The service point is looked up by the store URL. The raised limit therefore
                // applies to every connection to that host for the rest of the process, not only
                // to this loop.
                var scp = ServicePointManager.FindServicePoint(new Uri(eCommerce.Settings.Store.URL));
                // This raises the connection limit so the parallel order processing below is not
                // throttled to the default per-host limit.
                scp.ConnectionLimit = 100;                

                // Orders are processed concurrently, so code inside must not share mutable state
                // beyond the thread-safe collection.
                Parallel.ForEach(shopifyDocuments, shopifyDocument =>
                {
                    // processDocument starts true and is turned false by any line that lacks a
                    // barcode, a Sage item or an item id. Such an order is still read in full and
                    // logged as "not ok", but its group is not added to the shared list.
                    void ProcessOrder(Order doc)
                    {
                        ItemTransactionGroup itemTransactionGroup = new ItemTransactionGroup();
                        try
                        {
                            bool processDocument = true;

                            // Example: TotalPrice 123.00 with TotalTax 23.00 gives a net total of
                            // 100.00. That figure is passed to GetContractRefNumber and compared
                            // with the gross total just below.
                            var totalPrice = GetCurrentTotalPrice(doc);

                            var currContractReferenceNumber = GetContractRefNumber(doc, totalPrice);

                            // Both references come from GetContractRefNumber, which ignores the
                            // price. The "#n - total€" form appears only when the net total equals
                            // the gross total, that is, when there is zero tax.
                            var orgTotalPriceNameContractReferenceNumber = (totalPrice !=
                                                                            System.Convert.ToDecimal(doc.TotalPrice))
                                ? GetContractRefNumber(doc, System.Convert.ToDecimal(doc.TotalPrice))
                                : string.Format("#{0} - {1}€", doc.OrderNumber, doc.TotalPrice);

                            var federalTaxId = ShopHelper.ExtractProperty(doc,
                                eCommerce.Settings.Import.Store.NIFJsonProperty,
                                eCommerce.Settings.Import.Store.NIFJsonPropertyMask);

                            // The customer's email is preferred; the order email is the fallback
                            // when the customer has none.
                            var custEmail = string.IsNullOrEmpty(doc.Customer?.Email) ? doc.Email : doc.Customer?.Email;

                            // Prices are treated as tax-inclusive, and the import time replaces
                            // the creation date.
                            doc.TaxesIncluded = true;
                            doc.CreatedAt = DateTime.Now;

                            // These four hold the unload address. Shipping values overwrite
                            // billing ones because they are assigned later. When the
                            // ItemTransaction is built, empty line and postal code values fall
                            // back to the party address.
                            string adress1 = string.Empty;
                            string adress2 = string.Empty;
                            string postalCode = string.Empty;
                            string countryCode = string.Empty;

                            if (doc.BillingAddress != null)
                            {
                                // The organisation name joins a first name trimmed at the end with
                                // a last name trimmed at the start, so "A " and " B" give "A B",
                                // and a last name alone has no leading space. The postal code is
                                // the zip, a space and the province, so a null province leaves a
                                // trailing space.
                                itemTransactionGroup.Customer.BillingAddress =
                                    new VelvaTo.Core.Models.Address
                                    {
                                        AddressLine1 = doc.BillingAddress.Address1,
                                        AddressLine2 = doc.BillingAddress.Address2,
                                        MobileTelephone1 = doc.BillingAddress.Phone,
                                        PostalCode = doc.BillingAddress.Zip + " " + doc.BillingAddress.Province,
                                        CountryID = doc.BillingAddress.CountryCode,
                                        Email = custEmail,
                                        FederalTaxId = federalTaxId,
                                        OrganizationName =
                                            (!string.IsNullOrEmpty(doc.BillingAddress.FirstName)
                                                ? doc.BillingAddress.FirstName.TrimEnd() + " "
                                                : string.Empty) +
                                            (!string.IsNullOrEmpty(doc.BillingAddress.LastName)
                                                ? doc.BillingAddress.LastName.TrimStart()
                                                : string.Empty)
                                    };

                                // The customer record repeats the billing data. The fallback test
                                // further down reads Customer.Email and FederalTaxId set here.
                                itemTransactionGroup.Customer.Email = custEmail;
                                itemTransactionGroup.Customer.FederalTaxId = federalTaxId;
                                itemTransactionGroup.Customer.OrganizationName =
                                    itemTransactionGroup.Customer.BillingAddress.OrganizationName;
                                itemTransactionGroup.Customer.AddressLine1 = doc.BillingAddress.Address1;
                                itemTransactionGroup.Customer.AddressLine2 = doc.BillingAddress.Address2;
                                itemTransactionGroup.Customer.PostalCode =
                                    doc.BillingAddress.Zip + " " + doc.BillingAddress.Province;
                                itemTransactionGroup.Customer.Telephone1 = doc.BillingAddress.Phone;
                                itemTransactionGroup.Customer.CountryID = doc.BillingAddress.CountryCode;

                                itemTransactionGroup.PartyFederalTaxID = federalTaxId;
                                itemTransactionGroup.PartyAddressLine1 = doc.BillingAddress.Address1;
                                itemTransactionGroup.PartyAddressLine2 = doc.BillingAddress.Address2;
                                itemTransactionGroup.PartyPostalCode =
                                    doc.BillingAddress.Zip + " " + doc.BillingAddress.Province;

                                adress1 = doc.BillingAddress.Address1;
                                adress2 = doc.BillingAddress.Address2;
                                postalCode = doc.BillingAddress.Zip + " " + doc.BillingAddress.Province;
                                countryCode = doc.BillingAddress.CountryCode;
                            }

                            if (doc.ShippingAddress != null)
                            {
                                // The shipping address gets its own record, built the same way and
                                // with the same email and tax id.
                                itemTransactionGroup.Customer.ShippingAddress =
                                    new VelvaTo.Core.Models.Address
                                    {
                                        AddressLine1 = doc.ShippingAddress.Address1,
                                        AddressLine2 = doc.ShippingAddress.Address2,
                                        MobileTelephone1 = doc.ShippingAddress.Phone,
                                        PostalCode = doc.ShippingAddress.Zip + " " + doc.ShippingAddress.Province,
                                        CountryID = doc.ShippingAddress.CountryCode,
                                        Email = custEmail,
                                        FederalTaxId = federalTaxId,
                                        OrganizationName =
                                            (!string.IsNullOrEmpty(doc.ShippingAddress.FirstName)
                                                ? doc.ShippingAddress.FirstName.TrimEnd() + " "
                                                : string.Empty) +
                                            (!string.IsNullOrEmpty(doc.ShippingAddress.LastName)
                                                ? doc.ShippingAddress.LastName.TrimStart()
                                                : string.Empty)
                                    };

                                // The shipping country overrides the billing country. The shipping
                                // address also replaces the unload address fields, but not the
                                // party address when billing already set it.
                                itemTransactionGroup.Customer.CountryID = doc.ShippingAddress.CountryCode;
                                itemTransactionGroup.PartyFederalTaxID = federalTaxId;

                                // A billing address with an empty Address1 also counts as unset
                                // here. So shipping can fill the party address even when a billing
                                // address exists.
                                if (string.IsNullOrEmpty(itemTransactionGroup.PartyAddressLine1))
                                {
                                    itemTransactionGroup.PartyAddressLine1 = doc.ShippingAddress.Address1;
                                    itemTransactionGroup.PartyAddressLine2 = doc.ShippingAddress.Address2;
                                    itemTransactionGroup.PartyPostalCode = doc.ShippingAddress.Zip + " " +
                                                                           doc.ShippingAddress.Province;
                                }

                                adress1 = doc.ShippingAddress.Address1;
                                adress2 = doc.ShippingAddress.Address2;
                                postalCode = doc.ShippingAddress.Zip + " " + doc.ShippingAddress.Province;
                                countryCode = doc.ShippingAddress.CountryCode;
                            }

                            // The fallback applies when there is no address at all, or when there
                            // is only a shipping address and the email or tax id is null.
                            if ((doc.BillingAddress == null && doc.ShippingAddress == null) ||
                                (doc.BillingAddress == null && doc.ShippingAddress != null &&
                                 (itemTransactionGroup.Customer.Email == null ||
                                  itemTransactionGroup.Customer.FederalTaxId == null)))
                            {
                                itemTransactionGroup.Customer.Email = custEmail;
                                itemTransactionGroup.Customer.FederalTaxId = federalTaxId;
                                itemTransactionGroup.PartyFederalTaxID = federalTaxId;

                                // With no party name property configured, the customer's default
                                // address fills the customer and party fields, and the country
                                // falls back to the system default only when there is no default
                                // address. With a property configured, the extracted party name
                                // drives the fixed values below, and the country is always the
                                // system default.
                                if (string.IsNullOrEmpty(
                                        eCommerce.Settings.Import.Store.PartyOrganizationNameJsonProperty) &&
                                    string.IsNullOrEmpty(
                                        eCommerce.Settings.Import.Store.PartyOrganizationNameJsonPropertyMask))
                                {
                                    // This throws if the order has no customer, because
                                    // doc.Customer is not null-checked.
                                    if (doc.Customer.DefaultAddress != null)
                                    {
                                        itemTransactionGroup.Customer.OrganizationName =
                                            doc.Customer.DefaultAddress.Name;
                                        itemTransactionGroup.Customer.AddressLine1 =
                                            doc.Customer.DefaultAddress.Address1;
                                        itemTransactionGroup.Customer.AddressLine2 =
                                            doc.Customer.DefaultAddress.Address2;
                                        itemTransactionGroup.Customer.PostalCode = doc.Customer.DefaultAddress.Zip +
                                                                                   " " +
                                                                                   doc.Customer.DefaultAddress.Province;
                                        itemTransactionGroup.Customer.Telephone1 = doc.Customer.DefaultAddress.Phone;
                                        itemTransactionGroup.Customer.CountryID =
                                            doc.Customer.DefaultAddress.CountryCode;

                                        itemTransactionGroup.PartyAddressLine1 = doc.Customer.DefaultAddress.Address1;
                                        itemTransactionGroup.PartyAddressLine2 = doc.Customer.DefaultAddress.Address2;
                                        itemTransactionGroup.PartyPostalCode = doc.Customer.DefaultAddress.Zip + " " +
                                                                               doc.Customer.DefaultAddress.Province;

                                    }
                                    else
                                    {
                                        itemTransactionGroup.Customer.CountryID = eCommerce.SmartApp.Engine
                                            .SystemSettings.SystemInfo.LocalDefinitionsSettings.DefaultCountryID;
                                    }
                                }
                                else
                                {
                                    var partyOrganizationName = ShopHelper.ExtractProperty(doc,
                                        eCommerce.Settings.Import.Store.PartyOrganizationNameJsonProperty,
                                        eCommerce.Settings.Import.Store.PartyOrganizationNameJsonPropertyMask);

                                    if (!string.IsNullOrEmpty(partyOrganizationName))
                                        itemTransactionGroup.PartyOrganizationName = partyOrganizationName;

                                    // The fixed address line and postal code apply only when a
                                    // party name was extracted and the fixed value is configured.
                                    // Otherwise the party fields keep whatever the earlier steps
                                    // set.
                                    if (!string.IsNullOrEmpty(partyOrganizationName) && !string.IsNullOrEmpty(
                                            eCommerce.Settings.Import.Store.PartyAddressLine1FixedValue))
                                        itemTransactionGroup.PartyAddressLine1 =
                                            eCommerce.Settings.Import.Store.PartyAddressLine1FixedValue;

                                    if (!string.IsNullOrEmpty(partyOrganizationName) && !string.IsNullOrEmpty(
                                            eCommerce.Settings.Import.Store.PartyPostalCodeFixedValue))
                                        itemTransactionGroup.PartyPostalCode =
                                            eCommerce.Settings.Import.Store.PartyPostalCodeFixedValue;

                                    itemTransactionGroup.Customer.CountryID = eCommerce.SmartApp.Engine
                                        .SystemSettings.SystemInfo.LocalDefinitionsSettings.DefaultCountryID;
                                }
                            }


                            var customerPONumber = string.Empty;
                            // The value named customerPONumber becomes the document's TransSerial.
                            // With a FilterExportOrder entry, it is the first placeholder result
                            // for the shipping country (or customer country) and the total tax,
                            // and null when there is no result. Otherwise it is the configured
                            // TransSerial.
                            var exportFilter =
                                eCommerce.Settings.ExtraData.Any(e =>
                                    e.ExtraDataType == eCommerce.ExtraDataTypeEnum.FilterExportOrder);
                            if (exportFilter)
                            {
                                var sc = new SageController();

                                var exd = eCommerce.Settings.ExtraData.FirstOrDefault(e =>
                                    e.ExtraDataType == eCommerce.ExtraDataTypeEnum.FilterExportOrder);

                                var exdvalues = sc.GetExtraDataPlaceHolderValues(exd, new Dictionary<string, string>()
                                {
                                    {"{countryID}", itemTransactionGroup.Customer.ShippingAddress?.CountryID ?? itemTransactionGroup.Customer.CountryID},
                                    {"{taxrate}", doc.TotalTax?.ToString()},
                                }).FirstOrDefault();

                                customerPONumber = exdvalues;
                            }
                            else
                            {
                                customerPONumber = eCommerce.Settings.Import.Sage.TransSerial;
                            }

                            // The configured tender is kept when the order has no gateway names or
                            // when no FilterExportOrder entry exists.
                            int tenderID = eCommerce.Settings.Import.Sage.TenderID;

                            var tenderLineItems = new List<TenderLineItem>();

                            // Without payment gateways the tender stays the configured default.
                            if (doc.PaymentGatewayNames.Any())
                            {
                                /*
                                 * When the doc.PaymentGatewayNames has one or more payment with the "doc.PaymentGatewayNames.lenght > 1"
                                 * Shopify don't keep the detail for each payment.
                                 * */
                                if (eCommerce.Settings.ExtraData.Any(e =>
                                    e.ExtraDataType == eCommerce.ExtraDataTypeEnum.FilterExportOrder))
                                {
                                    // With several gateways, the tender comes from the order's
                                    // transaction receipts. The last mapped receipt wins.
                                    if (doc.PaymentGatewayNames.Count() > 1)
                                    {
                                        var transactionCreate = new TransactionService(eCommerce.Settings.Store.URL,
                                            eCommerce.Settings.Store.AccessField1);
                                        System.Net.ServicePointManager.SecurityProtocol =
                                            System.Net.SecurityProtocolType.Tls12;
                                        // Transactions are listed for the order id, with .Result
                                        // blocking the worker. Those without a ParentId are the
                                        // top-level ones whose receipts are read.
                                        var transactions = transactionCreate
                                            .ListAsync((long)doc.Id, null).Result;
                                        if (transactions != null)
                                        {
                                            var allTransactionsOfOrder = transactions.Where(t => !t.ParentId.HasValue)
                                                .ToList();

                                            // Each receipt is mapped inside its own try. The
                                            // exception thrown for an unmapped method, an empty
                                            // mapping result or an unreadable receipt therefore
                                            // only reaches the console. tenderID holds whatever
                                            // the last receipt to reach TryParse wrote, or the
                                            // default.
                                            allTransactionsOfOrder.ForEach(foo =>
                                            {
                                                try
                                                {
                                                    var jObject = new JsonObject();
                                                    jObject = JsonObject.ReadFromString(foo.ReceiptJson);
                                                    var methodName = jObject.Property("payment_method_name");

                                                    if (methodName != null)
                                                    {
                                                        var ed = eCommerce.Settings.ExtraData.FirstOrDefault(e =>
                                                            e.ExtraDataType == eCommerce.ExtraDataTypeEnum
                                                                .FilterExportOrder);
                                                        var sc = new SageController();
                                                        var exdvalues = sc.GetExtraDataPlaceHolderValues(ed,
                                                            new Dictionary<string, string>
                                                            {
                                                                {"{methodName}", methodName.Value}
                                                            }).First();

                                                        // An open database transaction is rolled back before
                                                        // a missing mapping is reported.
                                                        if (eCommerce.SmartApp.Engine.DataService.GetDatabase
                                                            .IsTransactionInProgress)
                                                            eCommerce.SmartApp.Engine.DataService.GetDatabase
                                                                .RollbackTransaction();

                                                        if (exdvalues is null)
                                                            throw new Exception(string.Format(
                                                                "O método de pagamento {0} não existe, deixe mapeado o meio de pagamento na opção Extra Data da loja com o {{tenderId}}",
                                                                methodName.Value));
                                                        // The result of TryParse is ignored; a non-numeric
                                                        // value sets the tender to 0.
                                                        int.TryParse(exdvalues, out tenderID);
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    Console.WriteLine(ex.Message);
                                                }
                                            });
                                        }
                                    }
                                    else
                                    {
                                        // With a single gateway the name is embedded in a JSON
                                        // literal. A name containing a quote breaks parsing, which
                                        // fails the order.
                                        doc.PaymentGatewayNames.ForEach(name =>
                                        {
                                            // This branch has no inner try. First on an empty
                                            // mapping result throws out to the order's catch, and
                                            // the order is logged as failed, unlike in the receipt
                                            // branch above.
                                            var ed = eCommerce.Settings.ExtraData.FirstOrDefault(e =>
                                                e.ExtraDataType == eCommerce.ExtraDataTypeEnum.FilterExportOrder);
                                            var item = new JsonObject();
                                            item = JsonObject.ReadFromString(
                                                $"{{gateway:'{name}'}}");
                                            var methodName = item.Property("gateway");

                                            if (methodName != null)
                                            {
                                                var sc = new SageController();
                                                var exdvalues = sc.GetExtraDataPlaceHolderValues(ed,
                                                    new Dictionary<string, string>
                                                    {
                                                        {"{methodName}", name}
                                                    }).First();
                                                int.TryParse(exdvalues, out tenderID);
                                            }
                                        });
                                    }
                                }
                                else
                                {
                                    // This is unreachable in practice, because the enclosing else
                                    // runs only when there is no FilterExportOrder entry, which
                                    // this condition requires.
                                    if (doc.PaymentGatewayNames.Any())
                                        if (eCommerce.Settings.ExtraData.Any(e =>
                                            e.ExtraDataType == eCommerce.ExtraDataTypeEnum.FilterExportOrder))
                                            doc.PaymentGatewayNames.ForEach(name =>
                                            {
                                                var ed = eCommerce.Settings.ExtraData.FirstOrDefault(e =>
                                                    e.ExtraDataType == eCommerce.ExtraDataTypeEnum.FilterExportOrder);
                                                var item = new JsonObject();
                                                item = JsonObject.ReadFromString(
                                                    $"{{gateway:'{name}'}}");
                                                var methodName = item.Property("gateway");

                                                if (methodName != null)
                                                {
                                                    var sc = new SageController();
                                                    var exdvalues = sc.GetExtraDataPlaceHolderValues(ed,
                                                        new Dictionary<string, string>
                                                        {
                                                            {"{methodName}", name}
                                                        }).First();
                                                    int.TryParse(exdvalues, out tenderID);
                                                }
                                            });
                                }
                            }

                            // The warehouse starts as the configured default. It is used for the
                            // document and as the default warehouse of each line.
                            short warehouseId = eCommerce.Settings.Import.Sage.WarehouseID;

                            if (eCommerce.Settings.ExtraData.Any(e =>
                                e.ExtraDataType == eCommerce.ExtraDataTypeEnum.FilterExportOrder))
                            {
                                // The shipping title maps to a warehouse. An unparsable result
                                // keeps the default warehouse.
                                if (short.TryParse(
                                    new SageController().GetExtraDataPlaceHolderValues(
                                        eCommerce.Settings.ExtraData.FirstOrDefault(e =>
                                            e.ExtraDataType == eCommerce.ExtraDataTypeEnum.FilterExportOrder),
                                        "{shippingTittle}", doc.ShippingLines.FirstOrDefault()?.Title).FirstOrDefault(),
                                    out short mappedWarehouseId))
                                {
                                    warehouseId = mappedWarehouseId;
                                }
                            }

                            // All three dates are the import time, and TransactionTaxIncluded is
                            // always true because TaxesIncluded was set above. The unload line and
                            // postal code fall back to the party fields when the address variables
                            // are empty, but the country has no such fallback.
                            itemTransactionGroup.ItemTransaction = new VelvaTo.Core.Models.ItemTransaction
                            {
                                TransSerial = customerPONumber,
                                TransDocument = eCommerce.Settings.Import.Sage.TransDocument,
                                DefaultWarehouse = warehouseId,
                                TenderID = tenderID,
                                TransactionTaxIncluded = (bool)doc.TaxesIncluded,
                                ContractReferenceNumber = currContractReferenceNumber,
                                ContractReferenceNumberOld = orgTotalPriceNameContractReferenceNumber,
                                SalesmanID = eCommerce.Settings.Import.Sage.SalesmanID,
                                UnloadPlaceAddressLine1 =
                                    !string.IsNullOrEmpty(adress1)
                                        ? adress1
                                        : itemTransactionGroup.PartyAddressLine1,
                                UnloadPlaceAddressLine2 =
                                    !string.IsNullOrEmpty(adress2)
                                        ? adress2
                                        : itemTransactionGroup.PartyAddressLine2,
                                UnloadPlacePostalCode =
                                    !string.IsNullOrEmpty(postalCode)
                                        ? postalCode
                                        : itemTransactionGroup.PartyPostalCode,
                                UnloadPlaceCountryID = countryCode,
                                InvoiceDate = DateTime.Now,
                                ActualDeliveryDate = DateTime.Now,
                                DeferredPaymentDate = DateTime.Now,
                                Comments = doc.Note,
                                TenderLineItem = tenderLineItems
                            };


                            // Both the series and the zone come from the first FilterExportOrder
                            // entry with the same placeholders, so its result must serve both
                            // purposes.
                            if (eCommerce.Settings.ExtraData.Any(e =>
                                e.ExtraDataType == eCommerce.ExtraDataTypeEnum.FilterExportOrder))
                            {
                                var sc = new SageController();

                                var exd = eCommerce.Settings.ExtraData.FirstOrDefault(e =>
                                    e.ExtraDataType == eCommerce.ExtraDataTypeEnum.FilterExportOrder);

                                var exdvalues = sc.GetExtraDataPlaceHolderValues(exd, new Dictionary<string, string>()
                                {
                                    {"{countryID}", itemTransactionGroup.Customer.ShippingAddress?.CountryID ?? itemTransactionGroup.Customer.CountryID },
                                    {"{taxrate}", doc.TotalTax?.ToString()},
                                }).FirstOrDefault();

                                // Read from ExtraData the ZoneID
                                if (short.TryParse(exdvalues, out short zoneId))
                                {
                                    // The same ExtraData lookup that fills the series is read as a
                                    // zone id, and it also drives the customer's fiscal status.
                                    itemTransactionGroup.ItemTransaction.ZoneID = zoneId;

                                    // A zone with no fiscal status leaves the customer's
                                    // EntityFiscalStatusID unchanged. A non-numeric lookup result
                                    // leaves both the zone and the fiscal status untouched.
                                    var fiscalStatus = new SQLUtility(eCommerce.SmartApp).GetEntityFiscalStatusIDByZone(zoneId);

                                    if (fiscalStatus != null)
                                        itemTransactionGroup.Customer.EntityFiscalStatusID = (short)fiscalStatus;
                                }
                            }

                            // Valor do transporte: Linhas
                            doc.ShippingLines.ForEach(s =>
                            {
                                if (s.TaxLines.Any())
                                {
                                    s.TaxLines.ForEach(t =>
                                    {
                                        // Shipping tax is only logged here, at error level, and is
                                        // not added to the document.
                                        Logger.Error("Valor do transporte:" + " title: " + s.Title + " valor:" + t.TaxAmount);
                                    });
                                }
                            });

                            // Quantities are net of refunds. This may page through refunds over
                            // the network for each order.
                            var currentQuantities = GetLineItemsCurrentQuantity(doc);

                            // Lines carrying a property whose name contains "_receive_id" are left
                            // out of the Sage document.
                            foreach (LineItem lineItem in doc.LineItems.Where(li => !li.Properties.Any(prop => prop.Name.Contains("_receive_id"))))
                            {
                                // Each detail starts with the store SKU as item id, colour 0 and
                                // size 0, which the smart-variant and POS options below may
                                // replace. Quantity comes from the refund-adjusted map. A line
                                // without a price throws at Price.Value and fails the order.
                                VelvaTo.Core.Models.ItemTransactionDetail itemTransactionDetail = new VelvaTo.Core.Models.ItemTransactionDetail
                                {
                                    ItemID = lineItem.SKU,
                                    ColorID = 0,
                                    SizeID = 0,
                                    Description =
                                        lineItem.Name,
                                    Quantity = currentQuantities[(long)lineItem.Id],
                                    UnitPrice =
                                        Math.Round((double)lineItem.Price.Value, 2),
                                    TaxableGroupID = eCommerce.SmartApp.Engine.SystemSettings.SystemInfo.ItemDefaultsSettings.DefaultTaxableGroupID
                                };

                                // Only "explicit" and "entitled" allocations count toward the line
                                // discount. For example, a 10.00 allocation on 2 × 25.00 gives
                                // 10/50 × 100 = 20 percent.
                                if (lineItem.DiscountAllocations.Count() > 0)
                                {
                                    // A zero price or quantity makes the divisor 0, and double
                                    // division then gives infinity or NaN rather than an
                                    // exception.
                                    List<string> listTargetSelections = new List<string> { "explicit", "entitled" };

                                    itemTransactionDetail.DiscountPercent =
                                        (lineItem.DiscountAllocations.Where(lida => listTargetSelections.Contains(lida.TargetSelection)).Sum(lida => lida.Amount) /
                                        System.Convert.ToDouble(lineItem.Price * lineItem.Quantity)) * 100;
                                }

                                if (eCommerce.Settings.Import.Sage.UseSmartVariants)
                                {
                                    // A SKU with at least one dash is split. The last two parts
                                    // are colour and size, and the rest, rejoined with "-", is the
                                    // item id. For example, "AB-C-03-2" gives item "AB-C", colour
                                    // 3 and size 2. A single dash such as "AB-3" leaves an empty
                                    // item id, and non-numeric parts make Int16.Parse throw.
                                    if (lineItem.SKU?.Split('-').Count() > 1)
                                    {
                                        var skuParts = lineItem.SKU.Split('-');
                                        itemTransactionDetail.ItemID = string.Join("-", skuParts.SkipLast(2));
                                        itemTransactionDetail.ColorID = System.Int16.Parse(skuParts[skuParts.Length - 2]);
                                        itemTransactionDetail.SizeID = System.Int16.Parse(skuParts[skuParts.Length - 1]);
                                    }
                                }

                                // The setting holds the name of a Sage item property. When it is
                                // set, each line is resolved through its variant's barcode instead
                                // of its SKU.
                                if (!string.IsNullOrEmpty(eCommerce.Settings.Import.Sage.UsePOSIdentity))
                                {
                                    // A line without a product id is skipped, but the document is
                                    // still imported.
                                    if (!lineItem.ProductId.HasValue)
                                    {
                                        ShopHelper comDBEngineHelper = new ShopHelper();
                                        comDBEngineHelper.AddSyncLog(new VelvaTo.Sage50c.EF.UX_SD_SyncLogs
                                        {
                                            Key1 = "SHOP",
                                            Key2 = SyncController.SyncGUID.ToString(),
                                            Entity = "Document",
                                            EntityID = $"{doc.OrderNumber}",
                                            Value =
                                                $"Produto não foi encontrado. A usar SKU {lineItem.SKU} na linha id {lineItem.Id} para importação"
                                        });
                                        continue;
                                    }

                                    // The barcode of the matching variant identifies the Sage
                                    // item, so the variant id must match exactly.
                                    var posId = productService
                                        .GetAsync(System.Convert.ToInt64(lineItem.ProductId),
                                            null)
                                        .Result
                                        .Variants
                                        .FirstOrDefault(
                                            pv => pv.Id == lineItem.VariantId)?.Barcode;
                                    if (string.IsNullOrEmpty(posId))
                                    {
                                        ShopHelper helper = new ShopHelper();
                                        helper.AddSyncLog(new VelvaTo.Sage50c.EF.UX_SD_SyncLogs
                                        {
                                            Key1 = "SHOP",
                                            Key2 = SyncController.SyncGUID.ToString(),
                                            Entity = "Document",
                                            EntityID = $"{doc.OrderNumber}",
                                            Value =
                                                $"Erro na sincronização do documento {doc.OrderNumber}. Error: O Producto {lineItem.SKU} na variante {lineItem.VariantId} não tem código de barras."
                                        });

                                        // A missing barcode or item drops the line and blocks the
                                        // whole document from import, though the remaining lines
                                        // are still read for logging.
                                        processDocument = false;
                                        continue;
                                    }

                                    // The barcode must resolve to a Sage item; this lookup runs
                                    // once for each line that has a barcode.
                                    var item = new SageController().GetItemByBarcode(posId);
                                    if (item == null)
                                    {
                                        ShopHelper helper = new ShopHelper();
                                        helper.AddSyncLog(new VelvaTo.Sage50c.EF.UX_SD_SyncLogs
                                        {
                                            Key1 = "SHOP",
                                            Key2 = SyncController.SyncGUID.ToString(),
                                            Entity = "Document",
                                            EntityID = $"{doc.OrderNumber}",
                                            Value =
                                                $"Erro na sincronização do documento {doc.OrderNumber}. Error: O Producto com o código de barras {posId} não existe."
                                        });

                                        processDocument = false;
                                        continue;
                                    }
                                    else if (item.GetType().GetProperty(eCommerce.Settings.Import.Sage.UsePOSIdentity) != null)
                                    {
                                        // The configured setting names a property of the Sage item
                                        // whose value becomes the line's item id, so it must match
                                        // a property name exactly.
                                        itemTransactionDetail.ItemID = item?.GetType()
                                            .GetProperty(eCommerce.Settings.Import.Sage.UsePOSIdentity).GetValue(item)
                                            .ToString();
                                        // The description is replaced by the Sage description read
                                        // with the code "PTG". Colour and size come from the
                                        // barcode's POS identity when one exists, overriding any
                                        // smart-variant split.
                                        itemTransactionDetail.Description =
                                            new SageController().GetItemDescriptionById(item.ItemID, "PTG");
                                        var itemPosIdentity =
                                            new SageController().GetItemPOSIdentityByBarcode(posId);
                                        if (itemPosIdentity != null)
                                        {
                                            itemTransactionDetail.ColorID =
                                                System.Convert.ToInt16(itemPosIdentity.ColorID);
                                            itemTransactionDetail.SizeID =
                                                System.Convert.ToInt16(itemPosIdentity.SizeID);
                                        }
                                    }
                                }

                                // The line warehouse defaults to the document warehouse, which
                                // ExtraData may already have overridden.
                                short warehouseDefId = warehouseId;

                                // The line's location is that of the first fulfillment listing
                                // this line id. An unfulfilled line has none, so an empty string
                                // fills the {locationId} placeholder.
                                var locationId = doc?.Fulfillments?.FirstOrDefault(f => f.LineItemsIds.Contains((long)lineItem.Id))?.LocationId;

                                if (eCommerce.Settings.ExtraData.Any(e =>
                                    e.ExtraDataType == eCommerce.ExtraDataTypeEnum.FilterExportOrder))
                                {
                                    // If the location lookup does not parse as a short, TryParse
                                    // writes 0 into the warehouse, not the previous default.
                                    short.TryParse(
                                        new SageController().GetExtraDataPlaceHolderValues(
                                            eCommerce.Settings.ExtraData.FirstOrDefault(e =>
                                                e.ExtraDataType == eCommerce.ExtraDataTypeEnum.FilterExportOrder),
                                            "{locationId}", locationId.HasValue ? locationId.Value.ToString() : string.Empty).FirstOrDefault(),
                                        out warehouseDefId);
                                }

                                itemTransactionDetail.WarehouseID = warehouseDefId;

                                // A line with no item id blocks the whole document from import.
                                if (string.IsNullOrEmpty(itemTransactionDetail.ItemID))
                                {
                                    ShopHelper helper = new ShopHelper();
                                    helper.AddSyncLog(new VelvaTo.Sage50c.EF.UX_SD_SyncLogs
                                    {
                                        Key1 = "SHOP",
                                        Key2 = SyncController.SyncGUID.ToString(),
                                        Entity = "Document",
                                        EntityID = $"{doc.OrderNumber}",
                                        Value =
                                            $"Erro na sincronização do documento {doc.OrderNumber}. Error: Não foi encontrada correspondência para a linha id: {lineItem.Id} descrição: {lineItem.Name}. Check SKU?"
                                    });

                                    processDocument = false;
                                    continue;
                                }
                                else
                                {
                                    itemTransactionGroup.ItemTransaction.Details.Add(itemTransactionDetail);
                                }
                            }


                            // Discount
                            List<string> entitledExplicitTargetSelections = new List<string> { "explicit", "entitled" };

                            // This sums the line-level discounts of the explicit and entitled
                            // kinds. It is subtracted so the payment discount is measured on the
                            // already discounted subtotal.
                            double totalLineItemDiscountAmounts = doc.LineItems.Where(li =>
                                    li.DiscountAllocations.Any(di => entitledExplicitTargetSelections.Contains(di.TargetSelection)))
                                .SelectMany(li =>
                                    li.DiscountAllocations.Where(di =>
                                        entitledExplicitTargetSelections.Contains(di.TargetSelection)))
                                .Sum(di => di.Amount);

                            DocumentsController documentsController1 = new DocumentsController();
                            // This is the shipping-line discount expressed as a percent of the
                            // discounted item subtotal.
                            double payDiscountPercent1 = documentsController1.RuleOf3((double)doc.TotalLineItemsPrice - totalLineItemDiscountAmounts, 100, (double)doc.DiscountApplications.Where(da => da.TargetType == "shipping_line").Sum(da => da.Value));
                            // All shipping_line discount applications are summed whatever their
                            // value type. Percentage and fixed-amount shipping discounts therefore
                            // add together, both here and in the percent above.
                            double payDiscountPercent2 = (double)doc.DiscountApplications.Where(da => da.TargetType == "shipping_line").Sum(da => da.Value);

                            // The raw shipping discount amount is added on top of the percent, so
                            // the field mixes a percent and a currency amount.
                            itemTransactionGroup.PaymentDiscountPercent1 = payDiscountPercent1 + payDiscountPercent2;

                            // Calculates Total Order after Discount
                            itemTransactionGroup.TotalAmount = (double)GetCurrentTotalPrice(doc);

                            // Order External ID to export to master service the invoice number
                            itemTransactionGroup.ExternalID = doc.AdminGraphQLAPIId;

                            // Adds the Document to Sage import transaction
                            if (processDocument)
                            {
                                // The shared list is filled from parallel workers, so it must
                                // tolerate concurrent Add.
                                listItemTransactionGroup.Add(itemTransactionGroup);
                            }


                            // The read entry is logged for every order that reaches this point,
                            // whether or not its group was added.
                            ShopHelper lDBHelper = new ShopHelper();
                            lDBHelper.AddSyncLog(new VelvaTo.Sage50c.EF.UX_SD_SyncLogs
                            {
                                Key1 = "SHOP",
                                Key2 = SyncController.SyncGUID.ToString(),
                                Entity = "Document",
                                EntityID = $"{doc.OrderNumber}",
                                Value =
                                    $"Leitura {doc.OrderNumber} {(processDocument ? "ok" : "not ok")}."
                            });
                        }
                        catch (Exception exception)
                        {
                            // An exception before the Add leaves the order out of the list. The
                            // log entry includes the inner exception message when there is one.
                            new ShopHelper().AddSyncLog(new VelvaTo.Sage50c.EF.UX_SD_SyncLogs
                            {
                                Key1 = "SHOP",
                                Key2 = SyncController.SyncGUID.ToString(),
                                Entity = "Document",
                                EntityID = $"{doc.OrderNumber}",
                                Value =
                                    $"Erro na sincronização do documento {doc.OrderNumber}. Error: {exception.Message}. InnerException: {(exception.InnerException != null ? exception.InnerException.Message : string.Empty)}. StackTrace: {exception.StackTrace}"
                            });
                            Logger.Error(exception);
                        }
                    }

                    // Any exception is caught per order, so one failing order does not stop the
                    // parallel loop.
                    ProcessOrder(shopifyDocument);
                });
            }
        }

        #region Methods

        /// <summary>
        /// Builds one variant per Sage line with a SKU chosen by the same rules Export uses. Each
        /// variant is appended, but every later step edits variants.First(). So only the first
        /// entry ever receives the smart-variant, POS or dictionary SKU; later entries keep the
        /// plain id.
        /// </summary>
        public IEnumerable<ProductVariant> GetVariants(IEnumerable<ItemTransactionDetail> sDetails)
        {
            // One variant is appended per detail, in input order, so an empty input returns an
            // empty list.
            var variants = new List<ProductVariant>();

            foreach (var item in sDetails)
            {
                var itemId = item.ItemID;

                // POS
                if (!string.IsNullOrEmpty(eCommerce.Settings.Export.Params02))
                {
                    // With Params02 set, its POS identity gives the base SKU held in itemId, and
                    // the catch at the end restores that value when the dictionary has no match.
                    var posItem = new SageController().GetItemPOSIdentity(item.ItemID, item.ColorID, item.SizeID,
                        eCommerce.Settings.Export.Params02);
                    if (posItem != null) itemId = posItem.POSExternalID;
                }

                Logger.Debug(itemId);

                // Default
                variants.Add(new ProductVariant
                {
                    SKU = itemId
                });

                // smartViariants
                if (eCommerce.Settings.Export.SmartVariants.Enable)
                {
                    // The smart-variant SKU is item id, separator, colour, separator, size. For
                    // example, item "A1", separator "-", colour 3 with format "00" and size 0 give
                    // "A1-03-0".
                    variants.First().SKU = item.ItemID + eCommerce.Settings.Export.SmartVariants.Separator;
                    if (eCommerce.Settings.Export.SmartVariants.IFThenElseColor)
                    {
                        int intOut = 0;

                        // With the IF/THEN/ELSE option, a colour of zero or less becomes a literal
                        // "0" instead of the formatted value.
                        if (item.ColorID <= 0)
                        {
                            variants.First().SKU += "0";
                        }
                        else
                        {
                            if (int.TryParse(item.ColorID.ToString(), out intOut))
                                variants.First().SKU += intOut.ToString(eCommerce.Settings.Export.SmartVariants.ColorFormat);
                            else
                                variants.First().SKU += "0";
                        }
                    }
                    else
                    {
                        variants.First().SKU +=
                            item.ColorID.ToString(eCommerce.Settings.Export.SmartVariants.ColorFormat);
                    }

                    variants.First().SKU += eCommerce.Settings.Export.SmartVariants.Separator;

                    if (eCommerce.Settings.Export.SmartVariants.IFThenElseSize)
                    {
                        int intOut = 0;

                        // With the IF/THEN/ELSE option, a size of zero or less becomes a literal
                        // "0" instead of the formatted value, mirroring the colour rule.
                        if (item.SizeID <= 0)
                        {
                            variants.First().SKU += "0";
                        }
                        else
                        {
                            if (int.TryParse(item.SizeID.ToString(), out intOut))
                                variants.First().SKU += intOut.ToString(eCommerce.Settings.Export.SmartVariants.SizeFormat);
                            else
                                variants.First().SKU += "0";
                        }
                    }
                    else
                    {
                        variants.First().SKU +=
                            item.SizeID.ToString(eCommerce.Settings.Export.SmartVariants.SizeFormat);
                    }
                }

                // use POSIdentity
                if (eCommerce.Settings.Export.UsePOSIdentity)
                {
                    var posItem = new SageController().GetItemPOSIdentity(item.ItemID, item.ColorID, item.SizeID);
                    // The POS identity overrides any smart-variant SKU built above because it runs
                    // later.
                    if (posItem != null) variants.First().SKU = posItem.POSExternalID;
                }

                // use POSIdentity SKU
                if (eCommerce.Settings.Export.UsePOSIdentitySKU)
                {
                    var posItem = new SageController().GetItemPOSIdentityBySKU(item.ItemID, item.ColorID, item.SizeID);
                    // The POS SKU lookup runs after the plain POS identity and wins when both are
                    // enabled.
                    if (posItem != null) variants.First().SKU = posItem.POSExternalID;
                }

                var pd = new List<ProductDictionary>();
                // The product dictionary is an optional file in the working directory. When it is
                // absent, the dictionary mapping is skipped entirely.
                var dir = Environment.CurrentDirectory + @"\ProductDictionary.txt";
                if (System.IO.File.Exists(dir))
                {
                    ProductDictionaryService.ProductDictionaryFileName = dir;
                    // The dictionary file is read again for every detail.
                    pd = ProductDictionaryService.ProductsDictionary();

                    try
                    {
                        // First throws when no dictionary entry matches. The catch then restores
                        // the pre-POS item id, dropping any smart-variant or POS SKU.
                        var variantId = pd.First(d => d.sourceId == variants.First().SKU).variantId;
                        Logger.Warn("is variant" + variantId);

                        // The product is searched with the dictionary variant id passed through
                        // IdsRaw. When no product comes back, the SKU from the earlier steps stays
                        // as it was.
                        var productService = new ProductService(eCommerce.Settings.Store.URL, eCommerce.Settings.Store.AccessField1);
                        var result = productService
                            .ListAsync(new ProductListFilter { IdsRaw = variantId }).Result;

                        var product = result.FirstOrDefault();
                        if (product != null)
                        {
                            var itemVariantId = pd.First(d => d.sourceId == variants.First().SKU).variantId;
                            if (pd.Count == 0) pd = ProductDictionaryService.ProductsDictionary();
                            // The SKU becomes null when the product has no variant with the mapped
                            // id.
                            variants.First().SKU = product.Variants.FirstOrDefault(v => v.Id == itemVariantId)?.SKU;
                            // Besides the SKU, the first variant takes the product id and the
                            // dictionary variant id, so it points at an existing store variant.
                            variants.First().ProductId = product.Id;
                            variants.First().Id = itemVariantId;
                            Logger.Warn("title: " + variants.First().Title + " option1: " + variants.First().Option1 +
                                        " productId: " + variants.First().ProductId + " id: " + variants.First().Id +
                                        " sku: " + variants.First().SKU);
                        }
                    }
                    catch
                    {
                        variants.First().SKU = itemId;
                    }
                }
            }

            return variants;
        }

        /// <summary>
        /// Example: a total of 61.50 with 11.50 tax gives 50.00. Import uses this net figure for
        /// the contract reference and for the group's TotalAmount.
        /// </summary>
        private static decimal GetCurrentTotalPrice(Order pOrder)
        {
            // This is the total net of tax. If either total is null the difference is null and the
            // method returns 0.
            return (pOrder.TotalPrice - pOrder.TotalTax).GetValueOrDefault();
        }

        /// <summary>
        /// Example: TransDocument "7" and order number 1005 give "71005". A document code
        /// containing letters, or one that pushes the number past 2147483647, gives "0". A null
        /// order number leaves only the document code, so "7" alone gives "7".
        /// </summary>
        public static string GetContractRefNumber(Order pOrder, decimal pCurrentTotalPrice)
        {
            // The reference is the document code joined to the order number and parsed as an int.
            // If the text is not all digits or exceeds int range, TryParse leaves 0, so every such
            // order gets reference "0". The price argument is not used.
            int.TryParse(eCommerce.Settings.Import.Sage.TransDocument + pOrder.OrderNumber?.ToString(), out int myIntRes);
            return myIntRes.ToString();
        }

        /// <summary>
        /// An order counts as existing whenever the transaction list call returns non-null. Any
        /// failure inside ListAsync surfaces as an AggregateException from .Result rather than
        /// false.
        /// </summary>
        private bool ExistsOrder(ItemTransactionGroup pItemTransactionGroup)
        {
            // ContractReferenceNumber is converted with Convert.ToInt64 and passed as the order id
            // to the transaction list. A non-numeric reference throws FormatException, which
            // Export's document catch logs as a failure.
            var transactionCreate = new TransactionService(eCommerce.Settings.Store.URL, eCommerce.Settings.Store.AccessField1);
            var transactionFilter = new TransactionListFilter();
            var transactions = transactionCreate
                .ListAsync(Convert.ToInt64(pItemTransactionGroup.ItemTransaction.ContractReferenceNumber), transactionFilter).Result;

            return transactions != null;
        }


        /// <summary>
        /// Flags the Sage document so later exports treat it as already sent. SpecialFilter4 = true
        /// makes Export skip the duplicate check on resend.
        /// </summary>
        public void MarkDocumentAsTransferred(string pDocument)
        {
            // This looks up the "Intransit" default entity. A non-zero child entity id disables
            // the document after transfer.
            var fv = eCommerce.SmartApp.Engine.SystemSettings.FieldValuesSettings.POSSettings.POSPlusSettings.DefaultEntity("Intransit");

            // The document is found by its number within the configured export document type.
            var itemTransaction = eCommerce.SmartApp.Engine.SystemSettings.DataService.GetItemTransactionBySequencialNumberAndDocument(
                pDocument,
                eCommerce.Settings.Export.Document);

            // An unknown document number is silently ignored; nothing is logged.
            if (itemTransaction != null)
            {
                itemTransaction.SpecialFilter4 = true;

                // TransferredTo stores the store URL as returned by the system Encryption.Encrypt
                // call.
                itemTransaction.TransferredTo =
                    eCommerce.SmartApp.Engine.SystemSettings.Encryption.Encrypt(
                        eCommerce.Settings.Store.URL, false);
                itemTransaction.Disabled = fv.DefaultChildEntityID != 0;
                // The three changes are saved in one update. Disabled is assigned in both
                // directions, so a document that was disabled becomes enabled again when the
                // default child entity id is 0.
                eCommerce.SmartApp.Engine.SystemSettings.DataService.UpdateItemTransaction(itemTransaction);
            }
        }

        /// <summary>
        /// Returns each line item's quantity minus what refunds took back, keyed by line item id.
        /// For example, 5 ordered and refunds of 2 and 1 give 2. The result can go negative if
        /// refunds exceed the ordered count; nothing clamps it at zero.
        /// </summary>
        public static Dictionary<long, int> GetLineItemsCurrentQuantity(Order doc)
        {
            // Lines with no quantity count as 0, and a null line id throws here. Duplicate line
            // ids make ToDictionary throw, which fails the whole order.
            var currentQuantities = doc.LineItems.ToDictionary(lid => (long)lid.Id, lid => lid.Quantity ?? 0);
            // Without embedded refunds, the ordered quantities are returned unchanged and no
            // refund pages are requested.
            if ((doc.Refunds?.Any() ?? false))
            {
                var refunds = doc.Refunds;
                bool canContinue = true;
                // The first batch of refunds comes from the order itself, so the first fetched
                // page is page 2. The counter is added to 1 to get that page number.
                int multiplier = 1;
                // The loop runs until a fetched page holds fewer than 250 refunds, since a full
                // page of 250 may mean more follow.
                while (canContinue)
                {
                    // This starts fresh for each batch so a batch's totals are subtracted only
                    // once.
                    var lineItemsQuantity = new Dictionary<long, int>();
                    // Refund line quantities are totalled per line item id across the batch, with
                    // a null quantity counting as 0. So several refunds of the same line add up: 2
                    // and 1 give 3.
                    foreach (Refund refund in refunds)
                    {
                        foreach (RefundLineItem refundLineItem in refund.RefundLineItems)
                        {
                            // A refund line without a LineItemId throws on .Value and aborts the
                            // order.
                            if (!lineItemsQuantity.ContainsKey(refundLineItem.LineItemId.Value))
                                lineItemsQuantity.Add(refundLineItem.LineItemId.Value, refundLineItem.Quantity ?? 0);
                            else
                                lineItemsQuantity[refundLineItem.LineItemId.Value] += refundLineItem.Quantity ?? 0;
                        }
                    }


                    // A refund line whose id is not among the order's lines makes the indexer
                    // throw KeyNotFoundException, which fails the whole order in Import.
                    foreach (var key in lineItemsQuantity.Keys)
                        currentQuantities[key] -= lineItemsQuantity[key];


                    var refundServ = new RefundService(eCommerce.Settings.Store.URL,
                        eCommerce.Settings.Store.AccessField1);
                    // Each pass creates a new RefundService and blocks on the page result.
                    // Example: three embedded refunds are subtracted on the first pass, then page
                    // 2 is requested with limit 250. The loop repeats only if that page holds
                    // exactly 250 refunds.
                    refunds = refundServ.ListAsync(doc.Id.Value, new RefundListFilter()
                    {
                        Page = 1 + multiplier,
                        Limit = 250
                    }, default(CancellationToken)).Result;
                    // The batch just fetched is only subtracted on the next pass. So the loop must
                    // run once more after any page, and it stops only after a short page has been
                    // subtracted.
                    canContinue = refunds.Count() == 250;
                    multiplier++;
                }
            }

            return currentQuantities;
        }

        #endregion
    }
}
