/*
 * Reads orders from a PrestaShop store through the PrestaSharp factories and turns each one into a
 * Sage 50c sale document. PostDocuments drives the work: it gets the orders through
 * eCommerce.Store.GetDocuments, then for each order it checks for a duplicate reference, resolves
 * and updates the Sage customer from the delivery address, and fills the document header and
 * lines. It can also create missing items before it calculates, finishes and logs the document.
 * Shared static settings in eCommerce tie the steps together: DocumentStatus[0] is the order state
 * to fetch and DocumentStatus[1] is the state written back by ChangeStatus. Apart from
 * GetDocuments and PostDocuments, every public member returns false or null, or does nothing.
 */
using Bukimedia.PrestaSharp.Entities;
using Bukimedia.PrestaSharp.Factories;
using SageController = SmartShop.Core.Controllers.Sage50c.SageController;
using VelvaTo.Sage50c.EF;
using SmartShop.Core.Helpers;
using SmartShop.Core.Models;
using S50cBL22;
using S50cBO22;
using S50cSys22;
using System;
using System.Collections.Generic;
using System.Linq;
using ItemClass = S50cBO22.ItemClass;
using VelvaTo.Core.Extensions;
using Dapper;
using Newtonsoft.Json;
using S50cDL22;
using Newtonsoft.Json.Linq;
using MoreLinq;
using VelvaTo.Core.Models;
using System.Drawing;
using S50cData22;
using VelvaTo.Core.Utilities;

namespace SmartShop.Core.Controllers.Stores.PrestaShop
{
    /// <summary>
    /// Store implementation for PrestaShop. Only order import does real work here, so a caller
    /// asking it to sync items, stock, prices, families or locations gets false or null back.
    /// </summary>
    public class PrestaShopController : IStore<IDocumentFilter>
    {
        #region Initialize
        /// <summary>
        /// Maps the configured import status list onto a PrestaShopDocumentStatusFilter. The loop
        /// body reads only index 0, which becomes CurrentState, or an empty string when that entry
        /// is null or empty. Later entries, such as the post-import status at index 1, do not reach
        /// the filter.
        /// </summary>
        private PrestaShopDocumentStatusFilter LoadSaleFilter(List<string> filterToUse)
        {
            PrestaShopDocumentStatusFilter docFilters = new PrestaShopDocumentStatusFilter();
            for (int i = 0; i <= filterToUse.Count(); i++)
            {
                if (i == 0)
                {
                    docFilters.CurrentState = !string.IsNullOrEmpty(filterToUse[i]) ? filterToUse[i] : string.Empty;
                }
            }
            return docFilters;
        }
        #endregion

        #region Location region

        /// <summary>
        /// Returns null, with no item binding against the store.
        /// </summary>
        public object BindItems()
        {
            return null;
        }

        /// <summary>
        /// The delete and exist members below answer false, or null for ExistItem, without calling
        /// PrestaShop.
        /// </summary>
        public bool DeleteFamily(Family family, string idShop)
        {
            return false;
        }

        public bool DeleteItem(Item item, string idShop)
        {
            return false;
        }

        public bool DeleteItemShop(string idShop)
        {
            return false;
        }

        public bool ExistFamily(Family family, string idShop)
        {
            return false;
        }

        public Tuple<bool, bool> ExistItem(Item item, string idShop)
        {
            return null;
        }

        public bool ExistVariation(string idStore)
        {
            return false;
        }

        /// <summary>
        /// Fetches the orders waiting for import. The state value is taken from the first
        /// DocumentStatus setting, while the argument only has to cast to
        /// PrestaShopDocumentStatusFilter. Ids come back newest first (id_DESC), and each order is
        /// then loaded with its own call, so n matching orders cost n+1 requests. The list is
        /// returned as object, and PostDocuments casts it back to List&lt;order&gt;.
        /// </summary>
        public object GetDocuments(IDocumentFilter docFilters)
        {
            var api = new OrderFactory(eCommerce.Settings.Store.URL, eCommerce.Settings.Store.AccessField1, eCommerce.Settings.Store.AccessField2);
            var filter = new Dictionary<string, string>();
            var psOrderFilter = (PrestaShopDocumentStatusFilter) docFilters;
            filter.Add("current_state", eCommerce.Settings.Import.Store.DocumentStatus[0]);

            var ids = api.GetIdsByFilter(filter, "id_DESC", null);
            var order = new List<Bukimedia.PrestaSharp.Entities.order>();
            foreach (var id in ids)
            {
                order.Add(api.Get(id));
            }

            return order;
        }

        /// <summary>
        /// Family, item, item-list and location reads all return null for this store.
        /// </summary>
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

        /// <summary>
        /// Imports each fetched order into Sage. Returns true when the loop completes, or false as
        /// soon as one order throws. Orders after a failing one keep their import status and are
        /// picked up on a later run. A duplicate reference, a missing customer, a failed customer
        /// patch or a null document only skips that order.
        /// </summary>
        public bool PostDocuments()
        {
            // The status list is used twice: index 0 chooses which orders are fetched, and index 1
            // is written back by ChangeStatus after a finished import.
            var documents = (List<order>) eCommerce.Store.GetDocuments(LoadSaleFilter(eCommerce.Settings.Import.Store.DocumentStatus));

            // The sync time is stamped and saved to local settings before any order is processed,
            // so it is recorded even when the loop later returns false.
            eCommerce.Settings.Sync.DocumentsSyncTime = DateTime.Now;
            eCommerce.SmartApp.Settings.SetLocalSetttings(eCommerce.SettingsList);

            foreach (var Order in documents)
            {
                // Taken before the try block so the catch can still report which order failed.
                var documentID = Order.id.ToString();

                try
                {
                    #region Document Info and Validation

                    new ShopHelper().AddSyncLog(new UX_SD_SyncLogs()
                    {
                        Key1 = SynchroStoreEnum.SHOP.ToString(),
                        Key2 = SyncController.SyncGUID.ToString(),
                        Entity = Entities.Document.ToString(),
                        EntityID = Order.id.ToString(),
                        Value = string.Format("A inicializar a sincronização do documento {0}", Order.id)
                    });

                    // Every factory here is built from the same store URL and the two access
                    // fields used by GetDocuments and ChangeStatus.
                    var api = new AddressFactory(eCommerce.Settings.Store.URL, eCommerce.Settings.Store.AccessField1, eCommerce.Settings.Store.AccessField2);
                    var apiCountries = new CountryFactory(eCommerce.Settings.Store.URL, eCommerce.Settings.Store.AccessField1, eCommerce.Settings.Store.AccessField2);
                    var apiCustomers = new CustomerFactory(eCommerce.Settings.Store.URL, eCommerce.Settings.Store.AccessField1, eCommerce.Settings.Store.AccessField2);
                    var apiCurrency = new CurrencyFactory(eCommerce.Settings.Store.URL, eCommerce.Settings.Store.AccessField1, eCommerce.Settings.Store.AccessField2);
                    // The delivery address feeds the customer's NIF, name and address, and also
                    // the unload place on the document.
                    var addr = api.Get(Convert.ToInt64(Order.id_address_delivery));
                    var customer = apiCustomers.Get(Convert.ToInt64(Order.id_customer));
                    // Built from the order id and paid total with two decimals; for example, order
                    // 1234 paying 59.9 gives "#1234 - 59.90€". It is passed through
                    // TruncateLongString(50), stored as ContractReferenceNumber, and then serves
                    // as the key that detects an order already imported.
                    var transactionRef = string.Format("#{0} - {1}€", Order.id, Order.total_paid.ToString("0.00")).TruncateLongString(50);

                    // A SaleTransaction that already carries this reference means the order was
                    // imported before, for example finished in Sage but not moved to the next
                    // status. The order is logged and skipped rather than duplicated. Since its
                    // status is not changed, it is fetched again on each run.
                    if (eCommerce.SmartApp.DTO.ExecuteScalar<int>("SELECT COUNT(*) FROM SaleTransaction WHERE ContractReferenceNumber = @ContractReferenceNumber", new { ContractReferenceNumber = transactionRef }) > 0)
                    {
                        new ShopHelper().AddSyncLog(new UX_SD_SyncLogs()
                        {
                            Key1 = SynchroStoreEnum.SHOP.ToString(),
                            Key2 = SyncController.SyncGUID.ToString(),
                            Entity = Entities.Document.ToString(),
                            EntityID = transactionRef,
                            Value = "Não foi possivel inmportar o documento porque foi encontrado um documento com a seguinte ref: " + transactionRef
                        });
                        continue;
                    }

                    // These stay empty when the address or customer is missing, and the customer
                    // lookup then receives empty values.
                    string customerEmail = string.Empty,
                        customerFederalTaxId = string.Empty,
                        countryId = string.Empty,
                        name = string.Empty;

                    var country = apiCountries.Get(Convert.ToInt64(addr.id_country));
                    if (addr != null && customer != null)
                    {
                        customerEmail = customer.email;
                        // The NIF is read by serializing the address to JSON and selecting the
                        // token path set in NIFJsonProperty. This lets the tax id come from
                        // whichever address property the settings name, for example the one
                        // holding vat_number.
                        customerFederalTaxId = JObject.Parse(JsonConvert.SerializeObject(addr)).SelectToken(eCommerce.Settings.Import.Store.NIFJsonProperty).Value<string>();
                        // The PrestaShop ISO country code is mapped to the Sage CountryID through
                        // the CountryCodes table.
                        countryId = eCommerce.SmartApp.DTO.QueryFirstOrDefault<CountryCode>("SELECT TOP 1 * FROM CountryCodes WHERE ISOCountryID = @ISOCountryID", new { ISOCountryID = country.iso_code }).CountryID;

                        // First and last name are joined with one space after inner trimming; for
                        // example, "Ana " and " Silva" give "Ana Silva", and a missing first name
                        // gives just the last name.
                        name =  (!string.IsNullOrEmpty(addr.firstname) ? addr.firstname.TrimEnd() + " " : string.Empty) +
                                (!string.IsNullOrEmpty(addr.lastname) ? addr.lastname.TrimStart() : string.Empty);
                    }

                    #endregion

                    // Customer lookup is delegated with the collected values and the
                    // CreateNonExistingCustomers flag. A null result falls to the outer else,
                    // which logs that a NIF or Email is required.
                    var customerPs = new DocumentsController().GetOrCreateCustomer(name, customerEmail, customerFederalTaxId, 
                                                                                    countryId, eCommerce.Settings.Import.Sage.CreateNonExistingCustomers);

                    #region Customer Insert

                    if (customerPs != null)
                    {
                        var sages50cCustomerID = customerPs.PartyInfo.AddressList.Cast<PartyAddress>();

                        // When a delivery address exists, the Sage customer record is overwritten
                        // with this order's details, so a returning customer follows their latest
                        // order.
                        if (addr != null)
                        {
                            customerPs.Email = customer.email;
                            customerPs.FederalTaxId = JObject.Parse(JsonConvert.SerializeObject(addr)).SelectToken(eCommerce.Settings.Import.Store.NIFJsonProperty).Value<string>();
                            customerPs.OrganizationName = name;
                            customerPs.AddressLine1 = addr.address1;
                            customerPs.AddressLine2 = addr.address2;
                            customerPs.CountryID = countryId;

                            // The province is matched by country with the address city used as
                            // ProvinceName. The IS NULL clauses let a null parameter match a null
                            // column, which plain equality would not, and the ?. leaves the id
                            // null when no row is found.
                            var provinceId = eCommerce.SmartApp.DTO.QueryFirstOrDefault<ProvinceCode>("SELECT TOP 1 * FROM ProvinceCodes WHERE CountryID = @CountryID AND (ProvinceName = @ProvinceName OR (ProvinceName IS NULL AND @ProvinceName IS NULL))", new { customerPs.CountryID, ProvinceName = addr.city })?.ProvinceID;
                            customerPs.ProvinceID = provinceId;
                            var localityId = eCommerce.SmartApp.DTO.QueryFirstOrDefault<LocalityCode>("SELECT TOP 1 * FROM LocalityCodes WHERE CountryID = @CountryID AND (ProvinceID = @ProvinceID OR (ProvinceID IS NULL AND @ProvinceID IS NULL)) AND (LocalityName = @LocalityName OR (LocalityName IS NULL AND @LocalityName IS NULL))", new { customerPs.CountryID, customerPs.ProvinceID, LocalityName = addr.city })?.LocalityID;

                            // A missing or non-positive locality id ends up stored as 0; for
                            // example, null gives 0 and 17 stays 17.
                            var localityID = localityId > 0 ? (double?)localityId : null;

                            customerPs.LocalityID = localityID > 0 ? (double)localityID : 0;
                            // The postal code field holds the code and city together; for example,
                            // "1000-001" and "Lisboa" give "1000-001 Lisboa".
                            customerPs.PostalCode = string.Concat(addr.postcode, " ", addr.city);
                            // Prefers the landline phone, then the mobile, else an empty string.
                            customerPs.MobileTelephone1 = !string.IsNullOrEmpty(addr.phone) ? addr.phone : !string.IsNullOrEmpty(addr.phone_mobile) ? addr.phone_mobile : "";
                        }

                        // Patch saves the customer. A result of 0 is logged as a customer failure,
                        // and any other value lets the document be built.
                        var customerOperationResult = new CustomerController().Patch(customerPs);
                        if (customerOperationResult != 0)
                        {
                            // Init opens the sale document for this customer. A null document
                            // skips the order without a log entry, leaving its store status
                            // unchanged.
                            var doc = new DocumentsController().Init(customerPs);
                            if (doc == null) { continue; }

                            var t = doc.Transaction;

                            #region Document Insert

                            // The first unload place with AddressType 4 serves as the place
                            // record. Its id is cast to short for the DSO cache lookup, and the
                            // address lines are then overwritten per order.
                            var unloadPlace = eCommerce.SmartApp.DTO.QueryFirstOrDefault<LoadUnloadPlace>("SELECT TOP 1 * FROM LoadUnloadPlace WHERE AddressType = 4", null);

                            if (addr != null)
                            {
                                t.UnloadPlace = eCommerce.SmartApp.Engine.DSOCache.LoadUnloadPlaceProvider.GetLoadUnloadPlace((short)unloadPlace.LoadUnloadPlaceID);
                                t.UnloadPlaceAddress.AddressLine1 = addr.address1;
                                t.UnloadPlaceAddress.AddressLine2 = addr.address2;
                                t.UnloadPlaceAddress.PostalCode = addr.postcode;
                                // These are the same country, province and locality lookups as in
                                // the customer block, applied to the unload address. Here the
                                // postal code is kept without the city.
                                t.UnloadPlaceAddress.CountryID = eCommerce.SmartApp.DTO.QueryFirstOrDefault<CountryCode>("SELECT TOP 1 * FROM CountryCodes WHERE ISOCountryID = @ISOCountryID", new { ISOCountryID = country.iso_code }).CountryID;
                                t.UnloadPlaceAddress.ProvinceID = eCommerce.SmartApp.DTO.QueryFirstOrDefault<ProvinceCode>("SELECT TOP 1 * FROM ProvinceCodes WHERE CountryID = @CountryID AND (ProvinceName = @ProvinceName OR (ProvinceName IS NULL AND @ProvinceName IS NULL))", new { t.UnloadPlaceAddress.CountryID, ProvinceName = addr.city })?.ProvinceID;


                                var locality = eCommerce.SmartApp.DTO.QueryFirstOrDefault<LocalityCode>("SELECT TOP 1 * FROM LocalityCodes WHERE CountryID = @CountryID AND (ProvinceID = @ProvinceID OR (ProvinceID IS NULL AND @ProvinceID IS NULL)) AND (LocalityName = @LocalityName OR (LocalityName IS NULL AND @LocalityName IS NULL))", new { t.UnloadPlaceAddress.CountryID, t.UnloadPlaceAddress.ProvinceID, LocalityName = addr.city })?.LocalityID;

                                var localityID = locality != null ? (long?)locality : null;

                                // A locality id that is null or 0 is stored as 0.
                                t.UnloadPlaceAddress.LocalityID = localityID > 0 ? (int)localityID : 0;
                            }

                            // The document counts as tax-included only when PrestaShop reports
                            // equal paid totals with and without tax. Otherwise prices are taken
                            // net of tax.
                            t.TransactionTaxIncluded = Order.total_paid_tax_excl == Order.total_paid_tax_incl;

                            // Freight tax rate in percent. It stays 0 in this method and also
                            // seeds productTax for every line.
                            double totalFreightTax = 0;

                            var exemptTax = false;
                            // Zone 3 forces tax-excluded pricing and marks the document
                            // tax-exempt, overriding the comparison above.
                            if (t.Zone.ZoneID == 3)
                            {
                                t.TransactionTaxIncluded = false;
                                exemptTax = true;
                            }

                            // A warehouse of 0 means no mapping, so the document and its lines
                            // keep their defaults.
                            var warehouseID = (short)0;
                            if (eCommerce.Settings.ExtraData.Any(x => x.StoreType.Equals("WarehouseMapping", StringComparison.InvariantCultureIgnoreCase)))
                            {
                                // The WarehouseMapping entry's {shippingTittle} placeholder is
                                // resolved with the delivery city, and the first value is parsed
                                // as a short. A missing or non-numeric value leaves 0.
                                short.TryParse(new SageController().GetExtraDataPlaceHolderValues(eCommerce.Settings.ExtraData.FirstOrDefault(x => x.StoreType.Equals("WarehouseMapping", StringComparison.InvariantCultureIgnoreCase)), "{shippingTittle}", addr.city).FirstOrDefault(), out warehouseID);

                                if (warehouseID > 0)
                                {
                                    t.DefaultWarehouse = warehouseID;
                                }
                            }

                            // The configured TenderID is the default. When a TenderMapping entry
                            // exists, the {tenderTittle} placeholder is resolved with the order's
                            // payment name, and short.TryParse writes 0 on a failed parse, so an
                            // unmatched payment gives tender 0 rather than the default.
                            var tenderID = eCommerce.Settings.Import.Sage.TenderID;
                            if (eCommerce.Settings.ExtraData.Any(x => x.StoreType.Equals("TenderMapping", StringComparison.InvariantCultureIgnoreCase)))
                            {
                                short.TryParse(new SageController().GetExtraDataPlaceHolderValues(eCommerce.Settings.ExtraData.FirstOrDefault(x => x.StoreType.Equals("TenderMapping", StringComparison.InvariantCultureIgnoreCase)), "{tenderTittle}", Order?.payment).FirstOrDefault(), out tenderID);
                            }

                            t.Tender = new TenderClass()
                            {
                                TenderID = tenderID
                            };

                            t.ContractReferenceNumber = transactionRef;
                            // The order's currency id is turned into its ISO code through
                            // PrestaShop, then into a Sage currency by that code.
                            t.BaseCurrency = eCommerce.SmartApp.Engine.DSOCache.CurrencyProvider.GetCurrency(apiCurrency.Get(Convert.ToInt64(Order.id_currency)).iso_code, "");
                            t.TotalAmount = Convert.ToDouble(Order.total_paid);

                            // Tax-included documents take the paid total as net amount and set
                            // freight with tax directly. Otherwise the paid total becomes the
                            // gross amount and freight goes through SetTotalFreightAmount.
                            if (t.TransactionTaxIncluded)
                            {
                                t.TotalNetAmount = Convert.ToDouble(Order.total_paid);
                                t.TotalFreightAmountWithTax = Convert.ToDouble(Order.total_shipping_tax_incl);
                            }
                            else
                            {
                                t.TotalGrossAmount = Convert.ToDouble(Order.total_paid);
                                var total = Convert.ToDouble(Order.total_shipping_tax_excl);
                                // Strips freight tax, since total - (total - total/(1 + rate/100))
                                // equals total/(1 + rate/100), then subtracts 0.005 before
                                // rounding to cents. With the rate at 0 this is total - 0.005; for
                                // example, 5.00 becomes 4.995 before rounding.
                                var totalFreightAmount = Math.Round((total - (total - total / (1 + totalFreightTax / 100))) - 0.005, 2);

                                doc.SetTotalFreightAmount(totalFreightAmount, true);
                            }

                            var refundedLineItemIds = new List<long>();

                            // Rows without an id, and rows whose id is in refundedLineItemIds, are
                            // not turned into document lines.
                            foreach (var order_row in Order.associations.order_rows.Where(w => w.id.HasValue && !refundedLineItemIds.Contains(Convert.ToInt64(w.id))))
                            {
                                // The PrestaShop reference is the starting item id, and the
                                // quantity is cast to double.
                                ItemTransactionDetail details = new ItemTransactionDetailClass()
                                {
                                    ItemID = order_row.product_reference,
                                    Description = order_row.product_name,
                                    Quantity = (double)order_row.product_quantity
                                };

                                var productTax = totalFreightTax;
                                if (t.TransactionTaxIncluded)
                                {
                                    // Tax-included lines put the PrestaShop unit price with tax in
                                    // both the price and the total-amount fields.
                                    details.TaxIncludedPrice = Convert.ToDouble(order_row.unit_price_tax_incl);
                                    details.TotalTaxIncludedAmount = Convert.ToDouble(order_row.unit_price_tax_incl);
                                }
                                else
                                {
                                    var productPrice = Convert.ToDouble(order_row.unit_price_tax_excl);

                                    if (exemptTax && totalFreightTax > 0)
                                    {
                                        // Takes tax out of the net price by dividing by 1 +
                                        // productTax/100; for example, 123 at 23 gives 100. This
                                        // applies only when the document is exempt and the freight
                                        // rate is above 0.
                                        productPrice = Convert.ToDouble(order_row.unit_price_tax_excl) - (Convert.ToDouble(order_row.unit_price_tax_excl) - (Convert.ToDouble(order_row.unit_price_tax_excl) / (1 + productTax / 100)));
                                    }

                                    // The net price is rounded to cents and used for both unit
                                    // price and line total.
                                    details.UnitPrice = Math.Round(productPrice, 2);
                                    details.TotalAmount = Math.Round(productPrice, 2);
                                }

                                #region Variations

                                if (eCommerce.Settings.Import.Sage.UseSmartVariants)
                                {
                                    //references must be filled according to the following convention:
                                    //itemid-coloridsagesa50c-sizeidsagesa50c
                                    string[] sArray = order_row.product_reference.Split('-');
                                    // Everything before the last two dash-separated parts is the
                                    // item id; for example, "CAM-01-3-5" gives item "CAM-01",
                                    // color 3 and size 5.
                                    details.ItemID = string.Join("-", sArray.SkipLast(2));
                                    // Int16.Parse throws on a non-numeric color or size part,
                                    // which ends the whole run through the catch block.
                                    details.Color = eCommerce.SmartApp.Engine.DSOCache.ColorProvider.GetColor(Int16.Parse(sArray[sArray.Length - 2]));
                                    details.Size = eCommerce.SmartApp.Engine.DSOCache.SizeProvider.GetSize(Int16.Parse(sArray[sArray.Length - 1]));
                                }
                                else
                                {
                                    details.ItemID = order_row.product_reference;
                                    // Without smart variants, the full reference is the item id
                                    // and color 0 and size 0 are used.
                                    details.Color = eCommerce.SmartApp.Engine.DSOCache.ColorProvider.GetColor(0);
                                    details.Size = eCommerce.SmartApp.Engine.DSOCache.SizeProvider.GetSize(0);
                                }

                                #endregion

                                // A line gets the mapped warehouse only when the mapping produced
                                // a positive id.
                                if (warehouseID > 0)
                                {
                                    details.WarehouseID = warehouseID;
                                }

                                t.Details.Add(details);
                            }

                            #region Create Items if dont exist

                            // Checks every order row against Sage, including rows left out of the
                            // lines above. An item whose lookup is not HTTP OK is created as a
                            // trade item with the configured supplier and family and the system
                            // default taxable group. This happens before the details are processed
                            // and the document finished.
                            if (eCommerce.Settings.Import.Sage.CreateNonExistingItems)
                            {
                                foreach (var order_row in Order.associations.order_rows)
                                {
                                    var item = eCommerce.SmartApp.SageControllers.Item.Get(order_row.product_reference);
                                    if (item.Status != System.Net.HttpStatusCode.OK)
                                    {
                                        var newItem = new ItemClass()
                                        {
                                            ItemID = order_row.product_reference,
                                            ItemType = ItemTypeEnum.TradeItem,
                                            Description = order_row.product_name,
                                            SupplierID = eCommerce.Settings.Import.Sage.NewItemSupplierID,
                                            Family = eCommerce.SmartApp.Engine.DSOCache.FamilyProvider.GetFamily(eCommerce.Settings.Import.Sage.NewItemFamilyID),
                                            TaxableGroupID = eCommerce.SmartApp.Engine.SystemSettings.SystemInfo.ItemDefaultsSettings.DefaultTaxableGroupID
                                        };

                                        // The sale price goes on the exported price line, and the
                                        // item provider fills in the other side: the net price
                                        // from the tax-included price, or the tax-included price
                                        // from the net price.
                                        var price = new PriceClass()
                                        {
                                            ColorID = 0,
                                            SizeID = 0,
                                            PriceLineID = (short)eCommerce.Settings.Export.Item.PriceLineID
                                        };

                                        if (t.TransactionTaxIncluded)
                                        {
                                            price.TaxIncludedPrice = Convert.ToDouble(order_row.unit_price_tax_incl);
                                            price.UnitPrice = eCommerce.SmartApp.Engine.DSOCache.ItemProvider.GetItemNetPrice(newItem, Convert.ToDouble(order_row.unit_price_tax_incl));
                                        }
                                        else
                                        {
                                            price.UnitPrice = Convert.ToDouble(order_row.unit_price_tax_excl);
                                            price.TaxIncludedPrice = eCommerce.SmartApp.Engine.DSOCache.ItemProvider.GetItemTaxIncludePrice(newItem, Convert.ToDouble(order_row.unit_price_tax_excl));
                                        }

                                        newItem.SalePrice.Add(price);

                                        newItem.SalePrice.Add(new PriceClass()
                                        {
                                            ColorID = 0,
                                            SizeID = 0,
                                            PriceLineID = 0,
                                            TaxIncludedPrice = 0,
                                            UnitPrice = 0
                                        });

                                        eCommerce.SmartApp.SageControllers.Item.Post(newItem);
                                    }
                                }
                            }

                            #endregion

                            // Details runs once all lines and any new items are in place. The
                            // discount percent and Calculate follow it.
                            new DocumentsController().Details(doc);

                            // The discount amount becomes a percent of the products' total, set
                            // before the totals are calculated.
                            doc.PaymentDiscountPercent1 = new DocumentsController().RuleOf3(Convert.ToDouble(Order.total_products_wt), 100, Convert.ToDouble(Order.total_discounts));

                            // Calculate(true, true) produces TotalTransactionAmount, which the
                            // check below compares with PrestaShop's paid total.
                            doc.Calculate(true, true);

                            //Fix diferencas de arredondamento do total da encomenda no Sage face ao Presta
                            var diference = Math.Round(Convert.ToDouble(Order.total_paid) - t.TotalTransactionAmount, 2);

                            // Only small gaps are absorbed, from -0.30 to +0.03. For example, paid
                            // 50.00 against 49.98 adds 0.02, while 49.90 (a gap of 0.10) is left
                            // as is.
                            if (diference != 0 && diference >= -0.3 && diference <= 0.03)
                            { 
                                doc.SetTotalAdjustmentAmount(diference);
                            }

                            #endregion

                            #region if everything goes write, create the document

                            new ShopHelper().AddSyncLog(new UX_SD_SyncLogs()
                            {
                                Key1 = SynchroStoreEnum.SHOP.ToString(),
                                Key2 = SyncController.SyncGUID.ToString(),
                                Entity = Entities.Document.ToString(),
                                EntityID = transactionRef,
                                Value = "A finalizar o documento " + transactionRef
                            });

                            // The outcome of Finish sets the store status. On success the order
                            // moves to the processed status. On failure, any engine events are
                            // posted as an error and the status is kept, but with no events the
                            // order is still marked processed.
                            if (new DocumentsController().Finish(doc))
                            {
                                ChangeStatus(Order);
                            }
                            else
                            {
                                var events = eCommerce.SmartApp.Engine.CheckEvents();
                                if (!string.IsNullOrWhiteSpace(events))
                                {
                                    new ShopHelper().PostDocumentError(message: events, detail: string.Empty, externalDocumentId: transactionRef);
                                }
                                else
                                {
                                    ChangeStatus(Order);
                                }
                            }

                            // Events are cleared after each order so the next order's failure
                            // check does not see this one's messages.
                            eCommerce.SmartApp.Engine.ClearEvents();

                            #endregion
                        }
                        else
                        {
                            new ShopHelper().AddSyncLog(new UX_SD_SyncLogs()
                            {
                                Key1 = SynchroStoreEnum.SHOP.ToString(),
                                Key2 = SyncController.SyncGUID.ToString(),
                                Entity = Entities.Document.ToString(),
                                EntityID = transactionRef,
                                Value = "Falha ao criar o cliente para o documento " + transactionRef + "."
                            });
                        }
                    }
                    else
                    {
                        new ShopHelper().AddSyncLog(new UX_SD_SyncLogs()
                        {
                            Key1 = SynchroStoreEnum.SHOP.ToString(),
                            Key2 = SyncController.SyncGUID.ToString(),
                            Entity = Entities.Document.ToString(),
                            EntityID = transactionRef,
                            Value = "Falha ao criar o cliente para o documento " + transactionRef + ". O cliente deve fornecer pelo menos uma das seguintes propriedades: NIF, Email."
                        });
                    }
                    #endregion
                }
                catch (Exception ex)
                {
                    // The error carries the exception message, the inner message if any, and the
                    // PrestaShop order id. Returning false stops the loop, so later orders stay in
                    // their import status.
                    var innerException = ex.InnerException != null ? ex.InnerException.Message : string.Empty;
                    new ShopHelper().PostDocumentError(message: ex.Message, detail: innerException, externalDocumentId: documentID);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Item, family, price, stock and extra-data exports are not performed for this store, and
        /// these members return false.
        /// </summary>
        public bool PostExtraData(SmartShop.Core.Models.ExtraData extraData, IEnumerable<string> values)
        {
            return false;
        }

        public bool PostFamily(Family family, bool post, bool visible)
        {
            return false;
        }

        public bool PostItem(Item item, bool post, bool visible, bool updateOnlyPrices, bool updateStockOnly)
        {
            return false;
        }

        public bool UpdateDocumentsLocalQuantity()
        {
            return false;
        }

        public bool UpdateItemPrice(string entityId, string idShop, double price, double compareAtPrice, string idShopParent = "", string itemID = "")
        {
            return false;
        }

        public bool UpdatePrices()
        {
            return false;
        }

        public bool UpdateStocks()
        {
            return false;
        }
      
        #endregion

        #region Others
        /// <summary>
        /// Moves the order to the second DocumentStatus entry and saves it through the API. Because
        /// GetDocuments fetches only orders in the first entry, this keeps a finished order out of
        /// later runs as long as the two entries differ. A non-numeric entry makes Convert.ToInt64
        /// throw.
        /// </summary>
        private void ChangeStatus(order Order)
        {
            var api = new OrderFactory(eCommerce.Settings.Store.URL, eCommerce.Settings.Store.AccessField1, eCommerce.Settings.Store.AccessField2);
            Order.current_state = Convert.ToInt64(eCommerce.Settings.Import.Store.DocumentStatus[1]);
            api.Update(Order);
        }

        #endregion

        #region Synchronization V2

        /// <summary>
        /// The V2 sync members return null or false, or do nothing, for this store.
        /// </summary>
        public List<ItemTransactionGroup> GetDocumentsV2(List<string> orderIds)
        {
            return null;
        }

        public void TagDocument(string id, List<string> tag, object externalObject = null, bool disableTagging = false)
        {
        }

        #region New Syncro

        public bool PostItemStock(Item item, object shopItem, bool post)
        {
            return false;
        }

        public bool PostItemPrice(Item item, object shopItem)
        {
            return false;
        }

        public bool UpdateStocksV2(bool forceUpdateStock = false, List<string> ids = null, List<string> itemIDs = null)
        {
            return false;
        }

        public bool UpdatePricesV2(List<string> itemIDs = null)
        {
            return false;
        }

        public void LoadData()
        {
        }

        #endregion

        #endregion


    }
}
