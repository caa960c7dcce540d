/*
 * Wraps the supplier controller of an ISmartApp to read, insert, update and list suppliers.
 * Private wrappers log exceptions and return them as InternalServerError responses, so callers
 * branch on Status alone. GetOrCreateSupplier is the main path: it copies the incoming model into
 * a new Supplier with its addresses and bank accounts, looks up an existing supplier by id, then
 * inserts or patches it, and finally reads the stored supplier back. CreatedEntities collects the
 * ids inserted through this instance, and the class itself never clears it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using VelvaTo.Core;
using VelvaTo.Core.Enums;
using VelvaTo.Core.Models;
using VelvaTo.Core.Utilities;
using VelvaTo.XD.Interfaces;

namespace VelvaTo.XD.Helpers
{
    public class SupplierHelper
    {
        /// <summary>
        /// Supplies the controllers, the logger and the engine settings; it is set once in the
        /// constructor.
        /// </summary>
        private readonly ISmartApp SmartApp;

        /// <summary>
        /// Each successful insert in GetOrCreateSupplier appends the new id here; patched suppliers
        /// are not added. The public setter lets a caller replace or reset the list.
        /// </summary>
        public List<double> CreatedEntities { get; set; } = new List<double>();

        public SupplierHelper(ISmartApp smartApp)
        {
            SmartApp = smartApp;
        }

        #region Supplier

        /// <summary>
        /// Returns the controller response as it is; an exception is logged and becomes an
        /// InternalServerError response carrying the exception as Data, so this method never
        /// throws.
        /// </summary>
        private SmartResponse Get(double SupplierID)
        {
            try
            {
                return SmartApp.SageControllers.Supplier.Get(SupplierID);
            }
            catch (Exception ex)
            {
                SmartApp.Logger.Error(ex,
                    $"SupplierHelper Get. Error: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}. StackTrace: {ex.StackTrace}");
                return new SmartResponse
                {
                    Status = HttpStatusCode.InternalServerError,
                    Data = ex
                };
            }
        }

        /// <summary>
        /// Only the conversion of the result is guarded. An exception from the controller call
        /// itself reaches the caller, where GetOrCreateSupplier catches it. On OK, Data becomes the
        /// new SupplierID as a double.
        /// </summary>
        private SmartResponse Post(Supplier Supplier)
        {
            var res = SmartApp.SageControllers.Supplier.Post(Supplier);
            try
            {
                // On OK the result data is the supplier, read as a JObject for its SupplierID token; any
                // other shape throws inside the try and ends as InternalServerError.
                if (res.Status == HttpStatusCode.OK)
                {
                    return new SmartResponse()
                    {
                        Status = HttpStatusCode.OK,
                        Data = Convert.ToDouble(Newtonsoft.Json.Linq.JObject.FromObject(res.Data).SelectToken(@"SupplierID"))
                    };
                }
                else
                {
                    // Any non-OK status is collapsed to InternalServerError with the controller's
                    // Data kept, so the original status code is lost.
                    return new SmartResponse()
                    {
                        Status = HttpStatusCode.InternalServerError,
                        Data = res.Data
                    };
                }
            }
            catch (Exception ex)
            {
                SmartApp.Logger.Error(ex,
                    $"SupplierHelper Post. Error: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}. StackTrace: {ex.StackTrace}");
                return new SmartResponse
                {
                    Status = HttpStatusCode.InternalServerError,
                    Data = ex
                };
            }
        }

        /// <summary>
        /// Has the same shape as Post. loadExistingObject is passed straight to the controller, and
        /// GetOrCreateSupplier uses the default false.
        /// </summary>
        private SmartResponse Patch(Supplier Supplier, bool loadExistingObject = false)
        {
            var res = SmartApp.SageControllers.Supplier.Patch(Supplier, loadExistingObject);
            try
            {
                if (res.Status == HttpStatusCode.OK)
                {
                    return new SmartResponse()
                    {
                        Status = HttpStatusCode.OK,
                        Data = Convert.ToDouble(Newtonsoft.Json.Linq.JObject.FromObject(res.Data).SelectToken(@"SupplierID"))
                    };
                }
                else
                {
                    return new SmartResponse()
                    {
                        Status = HttpStatusCode.InternalServerError,
                        Data = res.Data
                    };
                }
            }
            catch (Exception ex)
            {
                SmartApp.Logger.Error(ex,
                    $"SupplierHelper Patch. Error: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}. StackTrace: {ex.StackTrace}");
                return new SmartResponse
                {
                    Status = HttpStatusCode.InternalServerError,
                    Data = ex
                };
            }
        }

        #region Fields

        /// <summary>
        /// Copies only the two address lines, the country and the postal code; the id and the type
        /// come from the caller. docAddress must not be null, so the callers check it first.
        /// </summary>
        public static PartyAddress NewPartyAddress(Address docAddress, Enums.AddressTypeEnum addressType, int addressId)
        {
            return (new PartyAddress()
            {
                AddressID = addressId,
                AddressLine1 = docAddress.AddressLine1,
                AddressLine2 = docAddress.AddressLine2,
                AddressType = addressType,
                CountryID = docAddress.CountryID,
                PostalCode = docAddress.PostalCode
            });
        }

        /// <summary>
        /// CountryId and CurrencyId are not read from the account: they are set to
        /// Defaults.CountryID and EUR. Every other field maps one to one, and the id comes from the
        /// caller.
        /// </summary>
        public static PartyBankAccount NewPartyBankAccount(BankAccount docBankAccount, int bankAccountId)
        {
            return (new PartyBankAccount()
            {
                AccessPassword = docBankAccount.AccessPassword,
                AccountCheckDigit = docBankAccount.AccountCheckDigit,
                AccountNumber = docBankAccount.AccountNumber,
                AllowedOverdraw = docBankAccount.AllowedOverdraw,
                BankAccountId = bankAccountId,
                BankAccountKey = docBankAccount.BankAccountKey,
                BankCode = docBankAccount.BankCode,
                BankId = docBankAccount.BankID,
                BankName = docBankAccount.BankName,
                BankSwift = docBankAccount.BankSwift,
                BorrowingRate = docBankAccount.BorrowingRate,
                BranchCode = docBankAccount.BranchCode,
                CCardAccountPayDay = docBankAccount.CCardAccountPayDay,
                CCardAccountReferenceDay = docBankAccount.CCardAccountReferenceDay,
                CCardCurrentAccountId = docBankAccount.CCardCurrentAccountID,
                CountryId = Defaults.CountryID,
                CountryName = docBankAccount.CountryName,
                CurrencyExchange = docBankAccount.CurrencyExchange,
                CurrencyFactor = docBankAccount.CurrencyFactor,
                CurrencyId = "EUR",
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
                PartyAddressId = docBankAccount.PartyAddressID,
                PartyId = docBankAccount.PartyID,
                RemittanceAccount = docBankAccount.RemittanceAccount,
                RemittanceSuffix = docBankAccount.RemittanceSuffix,
                RemittanceSuffix58 = docBankAccount.RemittanceSuffix58,
                UsedAsRemittanceDefault = docBankAccount.UsedAsRemittanceDefault,
                UsedInBankReceipt = docBankAccount.UsedInBankReceipt
            });
        }

        #endregion Fields

        #endregion Supplier

        /// <summary>
        /// Returns the supplier as stored, read back from the controller, or null. Null comes back
        /// when no supplier was found or created, when the read-back fails, or on any exception.
        /// Creation is skipped only when both mandatory flags are true and both tax id and email
        /// are blank. For example, a blank tax id with an email given still creates a supplier.
        /// </summary>
        public Supplier GetOrCreateSupplier(Supplier SupplierModel, bool patchSupplier, bool federalTaxIdIsMandatory = true, bool emailIsMandatory = true)
        {
            Supplier resultSupplier = null;
            try
            {
                // Zero means no supplier has been identified yet; the branches below test it to
                // decide between lookup, insert and patch.
                double supplierId = 0;

                // Preparar tabela
                resultSupplier = new Supplier
                {
                    SupplierID = SupplierModel.SupplierID,
                    OrganizationName = SupplierModel.OrganizationName,
                    Email = SupplierModel.Email,
                    FederalTaxId = SupplierModel.FederalTaxId,
                    CountryID = SupplierModel.CountryID,
                    ProvinceID = SupplierModel.ProvinceID,
                    LocalityID = SupplierModel.LocalityID,
                    ZoneID = SupplierModel.ZoneID,
                    PaymentID = SupplierModel.PaymentID,
                    TenderID = SupplierModel.TenderID,
                    EntityFiscalStatusID = SupplierModel.EntityFiscalStatusID,
                    AddressLine1 = SupplierModel.AddressLine1,
                    AddressLine2 = SupplierModel.AddressLine2,
                    PostalCode = SupplierModel.PostalCode,
                    Telephone1 = SupplierModel.Telephone1,
                    Telephone2 = SupplierModel.Telephone2,
                    Telephone3 = SupplierModel.Telephone3,
                    Telephone4 = SupplierModel.Telephone4,
                    MobileTelephone1 = SupplierModel.MobileTelephone1,
                    MobileTelephone2 = SupplierModel.MobileTelephone2
                };

                // The billing address gets the BillTo type and id, and the shipping address below
                // gets ShipTo, so the two never share an AddressID.
                if (SupplierModel.BillingAddress != null)
                {
                    resultSupplier.PartyInfo.AddressList.Add(NewPartyAddress(SupplierModel.BillingAddress,
                        Enums.AddressTypeEnum.BillTo, (int)Enums.AddressId.BillTo));
                }

                if (SupplierModel.ShippingAddress != null)
                {
                    resultSupplier.PartyInfo.AddressList.Add(NewPartyAddress(SupplierModel.ShippingAddress,
                        Enums.AddressTypeEnum.ShipTo, (int)Enums.AddressId.ShipTo));
                }

                // Bank account ids are numbered from 1 by list position, e.g. three accounts get
                // ids 1, 2, 3. A null BankAccounts list throws here and the method returns null
                // from the catch.
                for (var i = 0; i < SupplierModel.BankAccounts.Count; i++)
                {
                    var SupplierBankAccounts = SupplierModel.BankAccounts[i];
                    // An account with no currency gets the system base currency. This writes to
                    // the caller's BankAccount object, not to a copy.
                    if (string.IsNullOrEmpty(SupplierBankAccounts.CurrencyID))
                    {
                        SupplierBankAccounts.CurrencyID = SmartApp.Engine.SystemSettings.BaseCurrency.CurrencyID;
                    }
                    resultSupplier.PartyInfo.AccountList.Add(NewPartyBankAccount(SupplierBankAccounts, i + 1));
                }

                // Verificar se a empresa é nova ou se já existe...
                // Verificar pelo ID
                if (supplierId == 0)
                {
                    // Get never returns null, even on error, so its status decides whether a
                    // non-zero SupplierID counts as an existing supplier here.
                    if (SupplierModel.SupplierID != 0 && this.Get(SupplierModel.SupplierID).Status == HttpStatusCode.OK)
                    {
                        // The caller's id is used only after a successful Get, so an unknown id
                        // falls through to the insert path.
                        supplierId = SupplierModel.SupplierID;
                    }
                }

                // Verificar pelo FederalTaxID
                if (supplierId == 0)
                {
                    if (!string.IsNullOrWhiteSpace(SupplierModel.FederalTaxId))
                    {
                        // A null CountryID throws here whenever a tax id is given, and the method
                        // then returns null.
                        bool CountryIDEqualsCore = SupplierModel.CountryID.ToLower().Equals(Defaults.CountryID);
                        if (CountryIDEqualsCore)
                        {
                            if (!NifUtility.IsValidContrib(SupplierModel.FederalTaxId, "prt"))
                            {
                            }
                        }
                    }
                }

                // Verificar se os dados são Mandatórios, caso não exista...
                if (supplierId == 0 && federalTaxIdIsMandatory &&
                    string.IsNullOrWhiteSpace(SupplierModel.FederalTaxId)
                    && emailIsMandatory && string.IsNullOrWhiteSpace(SupplierModel.Email))
                {
                    // não faz nada...
                }
                else if (supplierId == 0)
                {
                    // Criar novo!
                    var insertRes = Post(resultSupplier);
                    // If the insert fails, supplierId stays 0, nothing is recorded and the method
                    // ends up returning null.
                    if (insertRes.Status == HttpStatusCode.OK)
                    {
                        supplierId = (double)insertRes.Data;
                        CreatedEntities.Add(supplierId);
                    }
                }
                else if (supplierId != 0 && patchSupplier)
                {
                    // Actualizar campos de acordo com o documento fiscal...
                    resultSupplier.SupplierID = supplierId;
                    // If the patch fails, supplierId keeps the existing id, so the unchanged
                    // stored supplier is still read back and returned. When patchSupplier is
                    // false, the existing supplier is returned without any update.
                    var updateRes = Patch(resultSupplier);
                    if (updateRes.Status == HttpStatusCode.OK)
                    {
                        supplierId = (double)updateRes.Data;
                    }
                }

                // The locally built supplier is dropped here; the result is only ever the version
                // read back from storage.
                resultSupplier = null;
                if (supplierId != 0)//If has a new ID, a new Supplier is initialized and Supplier is obtained from Database
                {
                    // Calls the controller directly rather than the Get wrapper, so an exception
                    // here goes to the outer catch and the method returns null.
                    var supplierResponse = this.SmartApp.SageControllers.Supplier.Get(supplierId);
                    if (supplierResponse?.Status == HttpStatusCode.OK)
                    {
                        // The cast assumes an OK response carries a Supplier as Data.
                        resultSupplier = (Supplier)(supplierResponse.Data);
                    }
                }
                return resultSupplier;
            }
            catch (Exception ex)
            {
                var errorMessage =
                    $"Message: { ex.Message }. InnerException: { (ex.InnerException != null ? ex.InnerException.Message : string.Empty)}. StackTrace: { ex.StackTrace }.";
                SmartApp.Logger.Error(ex, errorMessage);
                resultSupplier = null;
            }

            return resultSupplier;
        }

        /// <summary>
        /// No exception handling here, so a failing controller call throws to the caller. A non-OK
        /// response gives an empty list. Items are sorted by SupplierID, and the double id is cast
        /// to int for Value. For example, id 12 with the name Alfa gives Value 12 and Text "12 -
        /// Alfa".
        /// </summary>
        public List<ComboboxItem> GetListOfSuppliers()
        {
            List<ComboboxItem> supplierList = new List<ComboboxItem>();
            var getListResponse =
                this.SmartApp.SageControllers.Supplier.GetList();
            // A null response is treated the same as a non-OK one, because the null-conditional
            // Status is then not OK.
            var suppliers = getListResponse?.Status == HttpStatusCode.OK ? (List<Supplier>)(getListResponse.Data) : new List<Supplier>();
            if (suppliers != null && suppliers.Count > 0)
            {
                suppliers.OrderBy(ob => ob.SupplierID).ToList().ForEach(su =>
                {
                    supplierList.Add(new ComboboxItem()
                    {
                        Value = (int)su.SupplierID,
                        Text = $"{su.SupplierID} - {su.OrganizationName}"
                    });
                });
            }
            return supplierList;
        }

        /// <summary>
        /// Returns null only when an exception is caught and logged; a non-OK response gives an
        /// empty list. Unlike GetListOfSuppliers, the order is left as the controller returns it.
        /// </summary>
        public List<Supplier> GetListOfSupplierV2()
        {
            List<Supplier> supplierList = null;
            try
            {
                var getListResponse =
                    this.SmartApp.SageControllers.Supplier.GetList();
                supplierList = getListResponse?.Status == HttpStatusCode.OK
                    ? (List<Supplier>)(getListResponse.Data)
                    : new List<Supplier>();
            }
            catch (Exception ex)
            {
                var errorMessage =
                    $"GetListOfSuppliers Message: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}. StackTrace: {ex.StackTrace}.";
                SmartApp.Logger.Error(ex, errorMessage);
            }
            return supplierList;
        }

    }

}
