/*
 * Builds and saves a Sage invoice in steps that depend on each other. GetOrCreateCustomer finds or
 * creates the customer, Init opens a new transaction for that customer, Details completes the
 * lines already in the transaction's Details and appends component lines, and Finish calculates,
 * validates and saves. Document, serial, payment, salesman, carrier, warehouse and tender come
 * from the Sage import settings, and ExtraData mappings can override the serial by country.
 * RuleOf3 is a separate proportion helper capped at 100.
 */
using S50cBL22;
using S50cBO22;
using S50cDL22;
using S50cSys22;
using VelvaTo.Core.Utilities;
using SmartShop.Core.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SmartShop.Core.Controllers
{
    public class DocumentsController
    {
        public Customer GetOrCreateCustomer(string organizationName, string email, string federalTaxId, string countryID, bool createNonExistingCustomers)
        {
            double customerId = 0;
            Customer customer = null;
            // A tax ID lookup is tried only for country "prt" in any case, and only when the ID
            // passes IsValidContrib for "prt".
            if (!string.IsNullOrWhiteSpace(federalTaxId) && countryID.ToLower().Equals("prt") && federalTaxId.IsValidContrib("prt"))
            {
                customerId = eCommerce.SmartApp.Engine.DSOCache.CustomerProvider.GetCustomerIDFromFederalTaxID(federalTaxId);
            }

            // The email lookup also runs when a tax ID was given but found no customer.
            if (customerId == 0)
            {
                customerId = eCommerce.SmartApp.Engine.DSOCache.CustomerProvider.GetCustomerIDFromEmail(email);
            }

            // A customer is created only if both lookups gave 0, the flag is set, and the tax ID
            // or the email is non-blank.
            if ((customerId == 0) & createNonExistingCustomers)
            {
                if (!string.IsNullOrWhiteSpace(federalTaxId) || !string.IsNullOrWhiteSpace(email))
                {
                    var customerController = new CustomerController();
                    var newCustomer = new CustomerClass
                    {
                        OrganizationName = organizationName,
                        Email = email,
                        FederalTaxId = federalTaxId,
                        CountryID = countryID,
                        CreateDate = DateTime.Now
                    };
                    // New returns 0 on failure, so in that case the method returns null.
                    customerId = customerController.New(newCustomer);
                }
            }

            if (customerId != 0)
            {
                // The full record is reloaded from the cache, so the caller gets the stored
                // customer rather than the object built above.
                customer = eCommerce.SmartApp.Engine.DSOCache.CustomerProvider.GetCustomer(customerId, false, true, "", false);
            }

            return customer;
        }

        public BSOItemTransaction Init(Customer customer)
        {
            BSOItemTransaction BSOIT = new BSOItemTransactionClass
            {
                UserPermissions = eCommerce.SmartApp.Engine.SystemSettings.User,
                TransactionType = DocumentTypeEnum.Invoice,
                BSOItemTransactionDetail = new BSOItemTransactionDetailClass
                {
                    TransactionType = DocumentTypeEnum.Invoice,
                    UserPermissions = eCommerce.SmartApp.Engine.SystemSettings.User,
                    PermissionsType = FrontOfficePermissionEnum.SM
                }
            };

            var TransSerial = string.Empty;
            // A mapping entry picks the document serial by the customer's country.
            if (eCommerce.Settings.ExtraData.Any(x => x.StoreType.Equals("TransSerialMapping", StringComparison.InvariantCultureIgnoreCase)))
            {
                // With a null customer the "{countryID}" placeholder receives null.
                TransSerial = new SageController().GetExtraDataPlaceHolderValues(eCommerce.Settings.ExtraData.FirstOrDefault(x => x.StoreType.Equals("TransSerialMapping", StringComparison.InvariantCultureIgnoreCase)), "{countryID}", customer?.CountryID).FirstOrDefault();
            }
            else
            {
                TransSerial = eCommerce.Settings.Import.Sage.TransSerial;
            }

            bool initFlag = true;
            bool initResult = false;
            // The document type comes from settings. If no transaction was created, Init returns
            // null before any fields are set.
            BSOIT.InitNewTransaction(eCommerce.Settings.Import.Sage.TransDocument, TransSerial, ref initFlag, false, true, ref initResult);

            if (BSOIT.Transaction == null)
            {
                return null;
            }
            BSOIT.Transaction.WorkstationStamp.SessionID = eCommerce.SmartApp.Engine.SystemSettings.TillSession.SessionID;
            BSOIT.UserPermissions = eCommerce.SmartApp.Engine.SystemSettings.User;

            BSOIT.Transaction.CreateDate = DateTime.Now;
            BSOIT.Transaction.ActualDeliveryDate = DateTime.Now;

            if (customer != null)
            {
                if (!string.IsNullOrWhiteSpace(customer.FederalTaxId))
                {
                    // The tax ID is cleared on the caller's customer object itself and is not
                    // copied to the transaction. IDs for other countries are copied without the
                    // check.
                    if (customer.CountryID.ToLower().Equals("prt") && !customer.FederalTaxId.IsValidContrib("prt"))
                    {
                        // A ficha não é validada e pode ser inserida na BD mesmo com um NIF inválido
                        // lançaria uma exceção ao tentar inserir esta Facturação
                        customer.FederalTaxId = string.Empty;
                    }
                    else
                    {
                        BSOIT.BillToPartyFederalTaxID = customer.FederalTaxId;
                        BSOIT.PartyFederalTaxID = customer.FederalTaxId;
                    }
                }

                // A customer whose CustomerID is 0 or less makes Init return null. A null customer
                // skips this block and yields a transaction with no party set.
                double partyID = customer.CustomerID;
                if (partyID > 0)
                {
                    BSOIT.PartyID = partyID;
                }

                if (partyID <= 0)
                {
                    return null;
                }
            }
            // Linhas obrigatorias para exportação à Sage50c
            BSOIT.SetPaymentID(eCommerce.Settings.Import.Sage.PaymentID);
            BSOIT.SetSalesmanID(eCommerce.Settings.Import.Sage.SalesmanID);
            BSOIT.CarrierID = eCommerce.Settings.Import.Sage.CarrierID;
            BSOIT.DefaultWarehouse = eCommerce.Settings.Import.Sage.WarehouseID;
            BSOIT.TenderID = eCommerce.Settings.Import.Sage.TenderID;
            // The settings ZoneID is replaced straight away by the zone computed from the delivery
            // and bill-to countries, and the Zone object is loaded for that same ID so the two
            // agree.
            BSOIT.ZoneID = eCommerce.Settings.Import.Sage.ZoneID;
            var zoneId = new Helpers.ShopHelper().GetCustomerZone(BSOIT.Transaction.UnloadPlaceAddress.CountryID, BSOIT.Transaction.BillToPartyCountryID);
            BSOIT.ZoneID = zoneId;
            BSOIT.Transaction.Zone = eCommerce.SmartApp.Engine.DSOCache.ZoneProvider.GetZone(zoneId);

            return BSOIT;
        }

        public void Details(BSOItemTransaction BSOIT)
        {
            // Component lines are gathered separately and appended after the loop, so the loop
            // over Details does not meet the lines it creates.
            List<ItemTransactionDetail> components = new List<ItemTransactionDetail>();

            // LineItemID only advances when the line's item is found. For lines A (found), B (not
            // found) and C, the IDs come out 0, 1 and 1.
            int lineItemID = 0;
            foreach (ItemTransactionDetail ITD in BSOIT.Transaction.Details)
            {
                bool itemLookupFlag = false;
                Item itemWithComponents = eCommerce.SmartApp.Engine.DSOCache.ItemProvider.GetItem(ITD.ItemID, BSOIT.Transaction.BaseCurrency, ref itemLookupFlag, "");

                ITD.BaseCurrency = BSOIT.Transaction.BaseCurrency;
                ITD.CreateDate = BSOIT.Transaction.CreateDate;
                ITD.CreateTime = BSOIT.Transaction.CreateTime;
                ITD.ActualDeliveryDate = BSOIT.Transaction.ActualDeliveryDate;
                ITD.WarehouseID = BSOIT.DefaultWarehouse;
                ITD.TransDocument = BSOIT.Transaction.TransDocument;
                ITD.TransSerial = BSOIT.Transaction.TransSerial;
                ITD.TransDocNumber = BSOIT.Transaction.TransDocNumber;
                ITD.LineItemID = lineItemID;
                ITD.LineItemSubID = 0;

                if (itemWithComponents != null)
                {
                    ITD.UnitList = itemWithComponents.UnitList;
                    ITD.SetUnitOfSaleID(itemWithComponents.UnitOfSaleID);
                    ITD.TaxableGroupID = itemWithComponents.TaxableGroupID;

                    // Components share the parent's LineItemID, with sub IDs from 1, while the
                    // parent keeps 0. A component quantity of 2 on a line quantity of 3 gives 6.
                    short lineItemSubId = 1;
                    // Components are only expanded for items of type Item.
                    if (itemWithComponents.ItemType == ItemTypeEnum.Item)
                    {
                        foreach (SimpleItemDetail iC in itemWithComponents.ItemCollection)
                        {
                            ItemTransactionDetail component = new ItemTransactionDetailClass
                            {
                                LineItemID = lineItemID,
                                LineItemSubID = lineItemSubId,
                                ItemID = iC.ItemID,
                                Description = iC.Description,
                                Quantity = iC.Quantity * ITD.Quantity,
                                ComponentQty = iC.Quantity * ITD.Quantity,
                                TaxableGroupID = iC.TaxableGroupID,
                            };
                            components.Add(component);
                            lineItemSubId++;
                        }
                    }
                    lineItemID++;
                }
            }

            foreach (ItemTransactionDetail component in components)
            {
                BSOIT.Transaction.Details.Add(component, -1);
            }
        }

        public bool Finish(BSOItemTransaction BSOIT)
        {
            // Totals are calculated before validation so that the check sees current values. The
            // return value reports the validation, not whether the save succeeded.
            BSOIT.Calculate(true, true);
            var returnValue = BSOIT.ValidateForSave(false, false);
            if (returnValue)
            {
                BSOIT.SaveDocument(false, false, false, false, null);
            }
            return returnValue;
        }

        public double RuleOf3(double n1, double n2, double n3)
        {
            // RuleOf3(80, 100, 20) gives 20 × 100 / 80 = 25. With n1 = 0, a nonzero numerator
            // gives infinity, which is capped to 100, while a zero numerator gives NaN, which is
            // returned as is.
            var result = (n3 * n2) / n1;
            return result > 100 ? 100 : result;
        }
    }
}
