/*
 * Finds or creates customers through the Sage customer controller and maps source documents onto
 * contract, address and bank-account models. GetOrCreateCustomer drives the flow: it builds a
 * Customer from the model and looks for an existing ID by CustomerID, then by tax id, then by
 * e-mail. It then posts a new customer, patches the match or simply accepts it, and finally
 * re-reads the stored record. The private Get, Post and Patch wrappers turn controller results
 * into SmartResponse values whose Data holds an ID on success, and they log failures. Each ID
 * created by a post is appended to CreatedEntities, which lasts as long as the helper instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VelvaTo.Core.API;
using VelvaTo.Core.Enums;
using VelvaTo.Core.Interfaces;
using VelvaTo.Core.Models;
using VelvaTo.Core.Utilities;
using VelvaTo.XD.Interfaces;
using VelvaTo.XD.Utilities;
using ISmartApp = VelvaTo.XD.Interfaces.ISmartApp;

namespace VelvaTo.XD.Helpers
{
    public partial class CustomerHelper
    {
        private readonly ISmartApp SmartApp;
        /// <summary>
        /// Collects the CustomerID of each customer posted by GetOrCreateCustomer; matched or
        /// patched customers are not added, and nothing in this class clears the list.
        /// </summary>
        public List<double> CreatedEntities { get; set; } = new List<double>();

        public CustomerHelper(ISmartApp smartApp)
        {
            SmartApp = smartApp;
        }

        /// <summary>
        /// Used only as an existence check, since callers look at Status and not at Data. Any
        /// exception is logged and turned into an InternalServerError response that carries the
        /// exception as Data.
        /// </summary>
        private SmartResponse Get(double customerID)
        {
            try
            {
                return SmartApp.SageControllers.Customer.Get(customerID);
            }
            catch (Exception ex)
            {
                SmartApp.Logger.Error(_ex: ex,
                                      _message: $"CustomerHelper Get. Error: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}. StackTrace: {ex.StackTrace}");
                return new SmartResponse { Status = System.Net.HttpStatusCode.InternalServerError, Data = ex };
            }
        }

        private SmartResponse Post(Customer customer)
        {
            // The controller call sits outside the try, so an exception it throws reaches the
            // caller; GetOrCreateCustomer catches it in its own handler.
            SmartResponse response = SmartApp.SageControllers.Customer.Post(customer);
            try
            {
                if (response.Status == System.Net.HttpStatusCode.OK)
                {
                    // On success only the new CustomerID is handed back, not the customer, so
                    // callers unbox Data as a double.
                    return new SmartResponse { Status = System.Net.HttpStatusCode.OK, Data = response.Data.CustomerID };
                }

                SmartApp.Logger.Error("CustomerHelper Post failed: " + Newtonsoft.Json.JsonConvert.SerializeObject(response));

                // The whole controller response is serialized into the log, and its Data is then
                // returned with InternalServerError, whatever non-OK status the controller gave.
                return new SmartResponse { Status = System.Net.HttpStatusCode.InternalServerError, Data = response.Data };
            }
            catch (Exception ex)
            {
                SmartApp.Logger.Error(_ex: ex,
                                      _message: $"CustomerHelper Post. Error: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}. StackTrace: {ex.StackTrace}");
                return new SmartResponse { Status = System.Net.HttpStatusCode.InternalServerError, Data = ex };
            }
        }

        private SmartResponse Patch(Customer customer, bool loadExistingObject = false, bool useReflectionMethodToSearchForProperties = false)
        {
            // As in Post, this call is outside the try, so its exceptions go to the caller rather
            // than to the catch below.
            SmartResponse response = SmartApp.SageControllers.Customer
                                             .Patch(customer);
            try
            {
                if (response.Status == System.Net.HttpStatusCode.OK)
                {
                    SmartResponse result = new SmartResponse { Status = System.Net.HttpStatusCode.OK };
                    // On success, Data is the posted customer, read as a JObject for its CustomerID. Any other
                    // shape throws, which is caught below and reported as InternalServerError.
                    result.Data = Convert.ToDouble(Newtonsoft.Json.Linq.JObject.FromObject(response.Data)
                                                   .SelectToken("CustomerID"));
                    return result;
                }

                SmartApp.Logger.Error("CustomerHelper Patch failed: " +
                                      Newtonsoft.Json.JsonConvert.SerializeObject(response));

                return new SmartResponse { Status = System.Net.HttpStatusCode.InternalServerError, Data = response.Data };
            }
            catch (Exception ex)
            {
                SmartApp.Logger.Error(_ex: ex,
                                      _message: $"CustomerHelper Patch. Error: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}. StackTrace: {ex.StackTrace}");
                return new SmartResponse { Status = System.Net.HttpStatusCode.InternalServerError, Data = ex };
            }
        }

        public CustomerContract NewContractList(ContractList contractList)
        {
            // Field-by-field copy of the contract list entry with no lookup or check, so nulls and
            // zeros carry over unchanged.
            return new CustomerContract { CustomerID = contractList.CustomerID, CustomerContractID = contractList.CustomerContractID, DocumentToCreate = contractList.DocumentToCreate, WarehouseID = contractList.WarehouseID, InitialDate = contractList.InitialDate, FinalDate = contractList.FinalDate, NextContractDate = contractList.NextContractDate, ContractTaxIncluded = contractList.ContractTaxIncluded, SerialToCreate = contractList.SerialToCreate, PriceLineID = contractList.PriceLineID };
        }

        public static PartyAddress NewPartyAddress(Address docAddress, Enums.AddressTypeEnum addressType, int addressId)
        {
            // AddressID and AddressType come from the caller; only the two address lines, the
            // country and the postal code are taken from the document address.
            return new PartyAddress
            {
                AddressID = addressId,
                AddressLine1 = docAddress.AddressLine1,
                AddressLine2 = docAddress.AddressLine2,
                AddressType = addressType,
                CountryID = docAddress.CountryID,
                PostalCode = docAddress.PostalCode
            };
        }

        public static PartyBankAccount NewPartyBankAccount(BankAccount docBankAccount, int bankAccountId)
        {
            // Straight property copy from the document account, AccessPassword included; no value
            // is checked or transformed.
            return new PartyBankAccount
            {
                AccessPassword = docBankAccount.AccessPassword,
                AccountCheckDigit = docBankAccount.AccountCheckDigit,
                AccountNumber = docBankAccount.AccountNumber,
                AllowedOverdraw = docBankAccount.AllowedOverdraw,
                BankAccountKey = docBankAccount.BankAccountKey,
                BankCode = docBankAccount.BankCode,
                BankName = docBankAccount.BankName,
                BankSwift = docBankAccount.BankSwift,
                BorrowingRate = docBankAccount.BorrowingRate,
                BranchCode = docBankAccount.BranchCode,
                CCardAccountPayDay = docBankAccount.CCardAccountPayDay,
                CCardAccountReferenceDay = docBankAccount.CCardAccountReferenceDay,
                CountryName = docBankAccount.CountryName,
                CurrencyExchange = docBankAccount.CurrencyExchange,
                CurrencyFactor = docBankAccount.CurrencyFactor,
                DefaultBankAccount = docBankAccount.DefaultBankAccount,
                Description = docBankAccount.Description,
                DirectDebitAuthorization = docBankAccount.DirectDebitAuthorization,
                DirectDebitFinalMonth = docBankAccount.DirectDebitFinalMonth,
                DirectDebitFinalYear = docBankAccount.DirectDebitFinalYear,
                DirectDebitMaximumAmount = docBankAccount.DirectDebitMaximumAmount,
                DirectDebitStatus = docBankAccount.DirectDebitStatus,
                DirectDebitWithBoundaries = docBankAccount.DirectDebitWithBoundaries,
                DiscBillsHandlingCharge = docBankAccount.DiscBillsHandlingCharge,
                DiscBillsInterestRate = docBankAccount.DiscBillsInterestRate,
                DoNotExpressInReport = docBankAccount.DoNotExpressInReport,
                FormattedDAN = docBankAccount.FormattedDAN,
                FormattedIBAN = docBankAccount.FormattedIBAN,
                Inactive = docBankAccount.Inactive,
                LendingRate = docBankAccount.LendingRate,
                MaximumBalance = docBankAccount.MaximumBalance,
                MinimumBalance = docBankAccount.MinimumBalance,
                RemittanceAccount = docBankAccount.RemittanceAccount,
                RemittanceSuffix = docBankAccount.RemittanceSuffix,
                RemittanceSuffix58 = docBankAccount.RemittanceSuffix58,
                UsedAsRemittanceDefault = docBankAccount.UsedAsRemittanceDefault,
                UsedInBankReceipt = docBankAccount.UsedInBankReceipt
            };
        }

        public SmartResponse GetOrCreateCustomer(Customer customerModel, bool patchCustomer, bool federalTaxIdIsMandatory = true, bool emailIsMandatory = true)
        {
            // Status starts as NotFound and stays that way if a post or patch fails, because only
            // the success branches overwrite it.
            SmartResponse response = new SmartResponse { Status = System.Net.HttpStatusCode.NotFound };
            Customer customer = null;

            try
            {
                // customerId stays 0 until a lookup matches, and 0 means "no existing customer"
                // throughout the method.
                double customerId = 0;

                customer = new Customer
                {
                    CustomerID = customerModel.CustomerID,
                    OrganizationName = customerModel.OrganizationName,
                    Email = customerModel.Email,
                    FederalTaxId = customerModel.FederalTaxId,
                    CountryID = customerModel.CountryID,
                    ProvinceID = customerModel.ProvinceID,
                    LocalityID = Convert.ToDouble(customerModel.LocalityID),
                    SalesmanId = customerModel.SalesmanId,
                    ZoneID = customerModel.ZoneID,
                    CarrierID = customerModel.CarrierID,
                    PaymentID = customerModel.PaymentID,
                    TenderID = customerModel.TenderID,
                    PriceLineID = customerModel.PriceLineID,
                    EntityFiscalStatusID = customerModel.EntityFiscalStatusID,
                    LimitType = customerModel.LimitType,
                    AddressLine1 = customerModel.AddressLine1,
                    AddressLine2 = customerModel.AddressLine2,
                    PostalCode = customerModel.PostalCode,
                    Telephone1 = customerModel.Telephone1,
                    Telephone2 = customerModel.Telephone2,
                    Telephone3 = customerModel.Telephone3,
                    Telephone4 = customerModel.Telephone4,
                    MobileTelephone1 = customerModel.MobileTelephone1,
                    MobileTelephone2 = customerModel.MobileTelephone2,
                    City = customerModel.City
                };

                // First lookup: a nonzero model CustomerID counts only if the controller confirms
                // that it exists by answering OK.
                if (customerId == 0 && customerModel.CustomerID != 0)
                {
                    SmartResponse customerResult = Get(customerModel.CustomerID);

                    if (customerResult?.Status == System.Net.HttpStatusCode.OK)
                    {
                        customerId = customerModel.CustomerID;
                    }
                }

                if (customerId == 0 && !string.IsNullOrWhiteSpace(customerModel.FederalTaxId))
                {
                    // CountryID is lowercased before it is compared with Core.Defaults.CountryID;
                    // a null CountryID throws here and ends in the outer catch.
                    bool portugueseCountryId = customerModel.CountryID.ToLower().Equals(Core.Defaults.CountryID);

                    // && binds before ||, so the tax-id search runs for any other country, but for
                    // the default country only when NifUtility accepts the number as valid for
                    // "prt".
                    if (portugueseCountryId && NifUtility.IsValidContrib(customerModel.FederalTaxId, "prt") || !portugueseCountryId)
                    {
                        SmartResponse responseFilter = SmartApp.SageControllers.Customer.GetList(filters: new List<EntityFilterCondition> { new EntityFilterCondition { Property = "FederalTaxId", Operator = "==", Value = customerModel.FederalTaxId } });

                        if (responseFilter.Status == System.Net.HttpStatusCode.OK)
                        {
                            // If several customers share the tax id, the first one returned is
                            // taken.
                            Customer entity = ((IEnumerable<Customer>)responseFilter.Data).FirstOrDefault();

                            if (entity != null)
                            {
                                customerId = entity.CustomerID;
                            }
                        }
                    }
                }

                if (customerId == 0 && !string.IsNullOrWhiteSpace(customerModel.Email))
                {
                    // This search runs only when Email is filled in, so a blank e-mail never
                    // matches an existing customer.
                    SmartResponse responseFilter = SmartApp.SageControllers.Customer.GetList(filters: new List<EntityFilterCondition> { new EntityFilterCondition { Property = "Email", Operator = "==", Value = customerModel.Email } });

                    if (responseFilter.Status == System.Net.HttpStatusCode.OK)
                    {
                        // As with the tax id, the first customer with the same e-mail wins.
                        Customer entity2 = ((IEnumerable<Customer>)responseFilter.Data).FirstOrDefault();

                        if (entity2 != null)
                        {
                            customerId = entity2.CustomerID;
                        }
                    }
                }

                // Posting needs only one of the two groups to hold. For example, with both flags
                // true, a blank tax id with a filled e-mail still posts, while both blank falls
                // through to BadRequest. With either flag false, an unmatched customer is always
                // posted.
                if (customerId == 0 && ((!federalTaxIdIsMandatory || !string.IsNullOrWhiteSpace(customerModel.FederalTaxId)) || (!emailIsMandatory || !string.IsNullOrWhiteSpace(customerModel.Email))))
                {
                    SmartResponse result = Post(customer);

                    if (result.Status == System.Net.HttpStatusCode.OK)
                    {
                        response.Status = result.Status;
                        customerId = (double)result.Data;
                        // Only newly posted customers are recorded here.
                        CreatedEntities.Add(customerId);
                    }
                }
                else if (!(customerId == 0) && patchCustomer)
                {
                    // The matched ID replaces the model's ID, so the patch targets the record that
                    // was found.
                    customer.CustomerID = customerId;

                    SmartResponse result2 = Patch(customer, loadExistingObject: true, useReflectionMethodToSearchForProperties: true);

                    // If the patch fails, Status stays NotFound but customerId is still set, so
                    // the existing customer is read back and returned under NotFound.
                    if (result2.Status == System.Net.HttpStatusCode.OK)
                    {
                        response.Status = result2.Status;
                        customerId = (double)result2.Data;
                    }
                }
                else if (customerId != 0)
                {
                    // A match with patchCustomer false is returned as it is, with OK.
                    response.Status = System.Net.HttpStatusCode.OK;
                }
                else
                {
                    response.Status = System.Net.HttpStatusCode.BadRequest;
                }

                // Re-reads the stored customer so Data reflects the saved record rather than the
                // built one; a null controller response leaves it null.
                customer = ((customerId == 0) ? null : ((Customer)SmartApp.SageControllers.Customer.Get(customerId)?.Data));
            }
            catch (Exception ex)
            {
                // Any exception above, including one from the Post or Patch controller calls, is
                // logged, and the Status reached so far is returned.
                string text = "Message: " + ex.Message + ". InnerException: " + ((ex.InnerException != null) ? ex.InnerException.Message : string.Empty) + ". StackTrace: " + ex.StackTrace + ".";
                SmartApp.Logger.Error(ex, text);
            }
            finally
            {
                // Runs on every path. After an exception, customer is still the locally built,
                // unsaved object, so Data holds that object instead of a stored record.
                response.Data = customer;
            }

            return response;
        }

        public Zone GetCustomerZone(string countryID, bool useForeignTaxRate, bool invoiceHasVAT = false, bool doNotUseForeignTaxRateAndIgnoreVAT = false)
        {
            Zone result = null;

            // A zoneID of 0 yields null without calling the zone controller.
            short zoneID = GetCustomerZoneID(countryID, useForeignTaxRate, invoiceHasVAT, doNotUseForeignTaxRateAndIgnoreVAT);

            if (zoneID != 0)
            {
                // The zone controller's Data is cast straight to Zone; a null Data gives null and
                // any other type throws.
                result = (Zone)SmartApp.SageControllers.Zone.Get(zoneID).Data;
            }

            return result;
        }
    }
}
