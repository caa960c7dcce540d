/*
 * Reads, saves, voids and prints sales, purchase and stock documents in the XD data layer, and
 * prepares incoming transactions as JSON. Every entry point first resolves the transaction
 * document key against the cached document types and accepts only Sale, Purchase or Stock types.
 * Reads map a stored document to the caller's type with the shared AutoMapper profile, while saves
 * map the other way, fill gaps through LoadDefaultValues, then run Calculate, Validate and Save on
 * a document manager. Print exports the stored document to a temporary PDF and returns it as
 * Base64. PostPrepare resolves zone, customer, supplier and items through helpers and returns a
 * JSON string instead of saving.
 */
using AutoMapper;
using Newtonsoft.Json.Linq;
using VelvaTo.Core.Enums;
using VelvaTo.Core.Localization;
using VelvaTo.Core.Models;
using VelvaTo.Core.Utilities;
using VelvaTo.XD.Helpers;
using VelvaTo.XD.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using XDPeople.Business;
using XDPeople.Data;
using XDPeople.Entities;
using XDPeople.GC.Core.Utils;
using XDPeople.GC.Printing;
using XDPeople.License.Lib.Utils;
using XDPeople.Utils;
using XDPeople.Utils.Printing;
using static VelvaTo.Core.Enums.Enums;

namespace VelvaTo.XD.Controllers.Sage
{
    using Global = VelvaTo.Core.Localization.Global;
    using Address = XDPeople.Entities.Address;
    using Extensions = XDPeople.GC.Core.Utils.Extensions;
    /// <summary>
    /// Entry points for item transactions. Each public method returns a SmartResponse rather than
    /// throwing; failures become NotFound, failed-operation or 500 responses. Lookups go through
    /// the static GlobalVars caches, so those lists must be loaded before any call.
    /// </summary>
    public class ItemTransactionController
    {
        /// <summary>
        /// Application services used for the mapping profile, the helpers in PostPrepare and the
        /// logger.
        /// </summary>
        private readonly ISmartApp SmartApp;
        /// <summary>
        /// Database connection shared by every provider and manager this instance creates. It is a
        /// clone made once in the constructor, so all calls on one controller use the same clone.
        /// </summary>
        private readonly XDPeople.Data.DbUniversal _DbContext;
        /// <summary>
        /// Payment mechanism code that LoadDefaultValues matches case-insensitively when a document
        /// has no payment type.
        /// </summary>
        private const string _DefaultPaymentMechanism = "ou";
        /// <summary>
        /// Entity label passed to the failure helpers, taken from the ItemTransaction type name.
        /// </summary>
        private static string Entity => typeof(ItemTransaction).Name;

        /// <summary>
        /// Clones the current database when the controller is built, so the controller needs an
        /// open current database at construction time.
        /// </summary>
        public ItemTransactionController(ISmartApp smartApp)
        {
            SmartApp = smartApp;
            _DbContext = XDPeople.Data.Db.CurrentDatabase.Clone();
        }

        /// <summary>
        /// Fills empty fields of a mapped document from the GlobalVars caches before it is
        /// calculated and saved. It expects Entity and Account to be set, because their Name
        /// properties are read without null checks. Any lookup that finds nothing leaves null in
        /// the field it fills.
        /// </summary>
        private static void LoadDefaultValues(ItemTransactionDocument document)
        {
            // An unset DateTime equals MinValue, which marks a document created without a date; it
            // gets the current local time.
            if (document.CreateDate == DateTime.MinValue)
            {
                document.CreateDate = DateTime.Now;
            }

            if (document.PaymentType == null)
            {
                // Find returns null when no cached payment type has this mechanism, so PaymentType
                // may still be null afterwards.
                document.PaymentType = GlobalVars.GlobalListPaymentType.Find(f => f.PaymentMechanism.ToLower() == _DefaultPaymentMechanism.ToLower());
            }

            if (document.PaymentMode == null)
            {
                // The first cached payment mode and the first cached currency serve as defaults;
                // the currency is replaced when it is null or has an empty KeyId.
                document.PaymentMode = GlobalVars.GlobalListPaymentMode.FirstOrDefault();
            }

            if (string.IsNullOrEmpty(document.Currency?.KeyId))
            {
                document.Currency = GlobalVars.GlobalCurrencyList.FirstOrDefault();
            }

            // A salesman counts as missing when it is null or has no name, even if it carries an
            // Id.
            if (document.SalesMan == null || string.IsNullOrEmpty(document.SalesMan.Name))
            {
                // A null salesman, or one whose Id equals the current customer's Id, becomes the
                // first active employee. Any other Id is resolved to the cached employee with that
                // Id, which gives null when none matches.
                document.SalesMan = document.SalesMan == null || document.SalesMan?.Id == User.Customer.Id
                    ? GlobalVars.GlobalListEmployee.FirstOrDefault(fod => !fod.Inactive)
                    : GlobalVars.GlobalListEmployee.FirstOrDefault(fod => fod.Id == document.SalesMan.Id);
            }

            // A region with Id 0 is treated like a missing one and replaced by the cached region
            // whose Id is the configured RegionId.
            if (document.TaxRegion == null || document.TaxRegion != null && document.TaxRegion.Id == 0)
            {
                document.TaxRegion = GlobalVars.GlobalListRegions.FirstOrDefault(x => x.Id == GlobalVars.GlobalXConfigBE.RegionId);
            }

            // The address is rebuilt from the cached entity only when it has no city and an
            // EntityId is present. The new address takes the entity's Guid as its Id and uses an
            // empty state.
            if ((document.Address == null || document.Address?.City == null) && !string.IsNullOrEmpty(document.EntityId))
            {
                // An EntityId that is not in the dictionary leaves entity null, and the address
                // is left as it is.
                GlobalVars.GlobalDictionaryEntities.TryGetValue(document.EntityId, out var entity);
                if (entity != null)
                {
                    // A blank entity name is filled from EntityName before the address is built.
                    if (string.IsNullOrEmpty(document.Entity.Name))
                    {
                        document.Entity.Name = document.EntityName;
                    }

                    document.Address = new Address()
                    {
                        Id = entity.Guid,
                        City = entity.City,
                        Country = entity.Country,
                        PostalCode = entity.PostalCode,
                        Coordinates = null,
                        Line1 = entity.Address,
                        Line2 = entity.AddressLine2,
                        StateOrProvince = string.Empty
                    };

                    // Load and unload places without a city reuse the same Address instance, so
                    // all three fields point to one object after this step.
                    if (document.LoadPlace == null || document.LoadPlace?.City == null)
                    {
                        document.LoadPlace = document.Address;
                    }

                    if (document.UnloadPlace == null || document.UnloadPlace?.City == null)
                    {
                        document.UnloadPlace = document.Address;
                    }
                }
            };

            // An account with no name takes the entity name; this runs after the entity name may
            // have been filled above.
            if (string.IsNullOrEmpty(document.Account.Name) && !string.IsNullOrEmpty(document.Entity.Name))
            {
                document.Account.Name = document.Entity.Name;
            };

            // This second pass runs when the load place still has no city. It sets LoadPlace to
            // a new object built from the entity and leaves Address unchanged.
            if ((document.LoadPlace == null || document.LoadPlace?.City == null) && !string.IsNullOrEmpty(document.EntityId))
            {
                // Reached when the first pass did not run or found no entity, for example when the
                // address already had a city but the load place did not.
                GlobalVars.GlobalDictionaryEntities.TryGetValue(document.EntityId, out var entity);
                if (entity != null)
                {
                    if (string.IsNullOrEmpty(document.Entity.Name))
                    {
                        document.Entity.Name = document.EntityName;
                    }

                    document.LoadPlace = new Address()
                    {
                        Id = entity.Guid,
                        City = entity.City,
                        Country = entity.Country,
                        PostalCode = entity.PostalCode,
                        Coordinates = null,
                        Line1 = entity.Address,
                        Line2 = entity.AddressLine2,
                        StateOrProvince = string.Empty
                    };
                }
            };

            // ToList makes a new list to iterate, and each detail is then defaulted in place.
            document.Details.ToList().ForEach(fe =>
            {
                // Lines without an identifier get a new Guid so every line leaves this method with
                // a non-empty one.
                if (fe.Guid == Guid.Empty)
                {
                    fe.Guid = Guid.NewGuid();
                }

                // A warehouse of 0 means none chosen; the first cached warehouse is used, and the
                // line keeps 0 when the cache is empty.
                if (fe.OriginWarehouse == 0)
                {
                    var wh = GlobalVars.GlobalListWarehouses.FirstOrDefault();
                    if (wh != null)
                    {
                        fe.OriginWarehouse = wh.Id;
                    }
                }

                // With no tax on the line and no default tax id, the first configured tax becomes
                // the default. In every other case the rate is copied from the global tax with the
                // same Id, when there is one.
                if (((fe.TaxValue?.Id ?? 0) == 0 && fe.DefaultTaxId == 0))
                {
                    var tax = GlobalVars.GlobalListTaxes.FirstOrDefault();
                    if (tax != null)
                    {
                        fe.DefaultTaxId = tax.Id;
                    }
                }
                else if (GlobalVars.GlobalListTaxes.Exists(fod => fod.Id == fe.TaxValue?.Id))
                {
                    fe.TaxValue.Tax = GlobalVars.GlobalListTaxes.First(fod => fod.Id == fe.TaxValue.Id).Tax;
                }

                // For a tax-included line with no unit price, a positive net price is copied over;
                // a zero or negative net price leaves the unit price at zero.
                if (fe.IsTaxIncluded && fe.UnitPrice == decimal.Zero)
                {
                    if (fe.Price.NetPrice > decimal.Zero)
                    {
                        fe.UnitPrice = fe.Price.NetPrice;
                    }
                }
            });
        }

        /// <summary>
        /// Loads the document with the concrete provider type chosen by documentType and maps it to
        /// T. The loaded document is written back through the ref parameter so callers can test it
        /// for null. For any other type the ref value is left as passed.
        /// </summary>
        private T Get<T>(EDocumentType documentType, ref ItemTransactionDocument itemTransactionDocument, SalesDocumentProvider provider, DocumentIdentifier identifier)
        {
            switch ((EDocumentType)documentType)
            {
                case EDocumentType.Sale:
                    itemTransactionDocument = provider.Get<SalesDocument>(identifier);
                    break;
                case EDocumentType.Purchase:
                    itemTransactionDocument = provider.Get<PurchaseDocument>(identifier);
                    break;
                case EDocumentType.Stock:
                    itemTransactionDocument = provider.Get<StockDocument>(identifier);
                    break;
            }

            // A new mapper is built from the shared profile configuration on every call.
            return SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper().Map<T>(itemTransactionDocument);
        }

        /// <summary>
        /// Returns OK with null data; no documents are read.
        /// </summary>
        public SmartResponse GetList()
        {
            try
            {
                return new SmartResponse()
                {
                    Status = HttpStatusCode.OK,
                    Data = null
                };
            }
            catch (Exception ex)
            {
                return new SmartResponse().GetFailed(Entity, ex.Message);
            }
        }

        /// <summary>
        /// Looks up one stored document by document key, serial and number, and returns it mapped
        /// to T. Every lookup failure returns NotFound with the three keys in the message, and
        /// exceptions are logged and returned as a failed read.
        /// </summary>
        public SmartResponse Get<T>(string transDoc, string transSerial, double transDocNumber, bool printDocument = false)
        {
            try
            {
                // Document keys are compared ignoring case, so "fa" and "FA" resolve to the same
                // cached type.
                var documentType = GlobalVars.GlobalListXConfigDocumentsTypes.Find(x => x.KeyId.Equals(transDoc, StringComparison.InvariantCultureIgnoreCase));
                if (documentType == null)
                {
                    return new SmartResponse().NotFound(Entity, $"TransDoc: {transDoc}. TransSerial: {transSerial}. TransDocNumber: {transDocNumber}");
                }

                var currentType = (EDocumentType)documentType.DocumentType;
                if (!(currentType == EDocumentType.Sale || currentType == EDocumentType.Purchase || currentType == EDocumentType.Stock))
                {
                    return new SmartResponse().NotFound(Entity, $"TransDoc: {transDoc}. TransSerial: {transSerial}. TransDocNumber: {transDocNumber}");
                }

                // The serial must be numeric text; "A1" fails here and returns NotFound.
                if (!int.TryParse(transSerial, out int serial))
                {
                    return new SmartResponse().NotFound(Entity, $"TransDoc: {transDoc}. TransSerial: {transSerial}. TransDocNumber: {transDocNumber}");
                }

                ItemTransactionDocument document = null;
                var provider = new SalesDocumentProvider(_DbContext);
                // The double number is rounded to an int by Convert.ToInt32, which uses banker's
                // rounding, so 12.5 becomes 12 and 13.5 becomes 14.
                var identifier = new DocumentIdentifier(documentType.Id, serial, Convert.ToInt32(transDocNumber));
                var result = Get<T>(currentType, ref document, provider, identifier);
                // The document comes back through the ref argument, so an unknown number is
                // detected here after mapping has already run.
                if (document == null)
                {
                    return new SmartResponse().NotFound(Entity, $"TransDoc: {transDoc}. TransSerial: {transSerial}. TransDocNumber: {transDocNumber}");
                }

                return new SmartResponse()
                {
                    Status = HttpStatusCode.OK,
                    Data = result
                };
            }
            catch (Exception ex)
            {
                SmartApp.Logger.Error(ex);
                return new SmartResponse().GetFailed(Entity, string.Empty, ex.Message);
            }
        }

        /// <summary>
        /// Same lookup as the numeric overload, but the document is located by its extra contract
        /// reference inside the given type and serial.
        /// </summary>
        public SmartResponse Get<T>(string transDoc, string transSerial, string contractReferenceNumber, bool printDocument = false)
        {
            try
            {
                var documentType = GlobalVars.GlobalListXConfigDocumentsTypes.Find(x => x.KeyId.Equals(transDoc, StringComparison.InvariantCultureIgnoreCase));
                if (documentType == null)
                {
                    return new SmartResponse().NotFound(Entity, $"TransDoc: {transDoc}. TransSerial: {transSerial}. ContractReferenceNumber: {contractReferenceNumber}");
                }

                var currentType = (EDocumentType)documentType.DocumentType;
                if (!(currentType == EDocumentType.Sale || currentType == EDocumentType.Purchase || currentType == EDocumentType.Stock))
                {
                    return new SmartResponse().NotFound(Entity, $"TransDoc: {transDoc}. TransSerial: {transSerial}. ContractReferenceNumber: {contractReferenceNumber}");
                }

                if (!int.TryParse(transSerial, out int serial))
                {
                    return new SmartResponse().NotFound(Entity, $"TransDoc: {transDoc}. TransSerial: {transSerial}. ContractReferenceNumber: {contractReferenceNumber}");
                }

                ItemTransactionDocument document = null; 
                var provider = new SalesDocumentProvider(_DbContext);

                DocumentIdentifier identifier = null;
                // With a reference, AlreadyExistExtraDocReference resolves it to a document
                // identifier and NotFound is returned when it gives null. With an empty reference,
                // the identifier stays null and is passed on as is.
                if (!string.IsNullOrEmpty(contractReferenceNumber))
                {
                    identifier = provider.AlreadyExistExtraDocReference(documentType.Id, serial, contractReferenceNumber);
                    if (identifier == null)
                    {
                        return new SmartResponse().NotFound(Entity, $"TransDoc: {transDoc}. TransSerial: {transSerial}. ContractReferenceNumber: {contractReferenceNumber}");
                    }
                }

                // This overload returns OK with whatever the mapper produced; it does not test the
                // loaded document for null.
                var result = Get<T>(currentType, ref document, provider, identifier);

                return new SmartResponse()
                {
                    Status = HttpStatusCode.OK,
                    Data = result
                };
            }
            catch (Exception ex)
            {
                SmartApp.Logger.Error(ex);
                return new SmartResponse().GetFailed(Entity, string.Empty, ex.Message);
            }
        }

        /// <summary>
        /// Maps an incoming ItemTransaction to the concrete document class, fills defaults and
        /// saves it through SalesDocumentManager. On success the input object is returned, with the
        /// number the save assigned when isNew is set.
        /// </summary>
        public SmartResponse PostItemTransaction(ItemTransaction itemTransaction, bool isNew)
        {
            try
            {
                // A single mapper instance serves all three document classes in the switch below.
                var mapper = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper();

                var documentType = GlobalVars.GlobalListXConfigDocumentsTypes.Find(x => x.KeyId.Equals(itemTransaction.TransDocument, StringComparison.InvariantCultureIgnoreCase));
                if (documentType == null)
                {
                    return new SmartResponse().NotFound(Entity, $"TransDoc: {itemTransaction.TransDocument}. TransSerial: {itemTransaction.TransSerial}. TransDocNumber: {itemTransaction.TransDocNumber}");
                }

                var currentType = (EDocumentType)documentType.DocumentType;
                if (!(currentType == EDocumentType.Sale || currentType == EDocumentType.Purchase || currentType == EDocumentType.Stock))
                {
                    return new SmartResponse().NotFound(Entity, $"TransDoc: {itemTransaction.TransDocument}. TransSerial: {itemTransaction.TransSerial}. TransDocNumber: {itemTransaction.TransDocNumber}");
                }

                ItemTransactionDocument document = null;

                // The type check above limits currentType to these three cases, so document is set
                // before it is used.
                switch (currentType)
                {
                    case EDocumentType.Sale:
                        document = mapper.Map<SalesDocument>(itemTransaction);
                        break;
                    case EDocumentType.Purchase:
                        document = mapper.Map<PurchaseDocument>(itemTransaction);
                        break;
                    case EDocumentType.Stock:
                        document = mapper.Map<StockDocument>(itemTransaction);
                        break;
                }

                // Every save gets a fresh Guid, including updates where isNew is false.
                document.Guid = Guid.NewGuid();
                document.Type = documentType.Id;
                document.TypeEntity = documentType;
                // TransSerial is parsed with Convert.ToInt32; non-numeric text throws and reaches
                // the outer catch as a failed post. An unknown series leaves Series as mapped.
                document.SeriesEntity = GlobalVars.GlobalListXConfigDocumentsSeries.Find(ds => ds.Id == Convert.ToInt32(itemTransaction.TransSerial));
                if (document.SeriesEntity != null)
                {
                    document.Series = document.SeriesEntity.Id;
                }

                // The region is swapped for the cached instance with the same Id when one exists.
                // A null TaxRegion matches none and is left for the defaults below.
                document.TaxRegion = GlobalVars.GlobalListRegions.Exists(tr => tr.Id == document.TaxRegion?.Id) ? GlobalVars.GlobalListRegions.First(tr=> tr.Id == document.TaxRegion.Id) : document.TaxRegion;

                // The entity is taken from the cache only for a non-blank PartyID that is present
                // as a key; otherwise the mapped entity stays.
                if (!string.IsNullOrWhiteSpace(itemTransaction.PartyID) && GlobalVars.GlobalDictionaryEntities.ContainsKey(itemTransaction.PartyID))
                {
                    document.Entity = GlobalVars.GlobalDictionaryEntities[itemTransaction.PartyID];
                }

                // The manager is built for the resolved type so calculation and saving follow that
                // type's rules.
                var documentManager = new SalesDocumentManager(_DbContext, currentType);

                // IsNew is set before the defaults and the save, so the manager sees whether to
                // create or update.
                document.IsNew = isNew;

                // Defaults are applied before the document reaches the manager, so Calculate works
                // on complete lines, taxes and warehouses.
                LoadDefaultValues(document);

                documentManager.CurrentDocument = document;

                try
                {
                    // Calculate must run before Validate and Save so totals exist when they are
                    // checked and stored.
                    documentManager.Calculate();
                    documentManager.Validate();
                    if (documentManager.Save())
                    {
                        if (isNew)
                        {
                            // Number is read after Save, once the manager has assigned it, and
                            // copied back into the response object.
                            itemTransaction.TransDocNumber = document.Number;
                        }
                    }
                    else
                    {
                        // A false return from Save gives a 500 with a fixed message and no
                        // exception.
                        return new SmartResponse()
                        {
                            Status = HttpStatusCode.InternalServerError,
                            Data = "Unspecified error saving transaction."
                        };
                    }
                }
                catch (DocumentValidationException ex)
                {
                    return new SmartResponse()
                    {
                        Status = HttpStatusCode.InternalServerError,
                        Data = ex.Message
                    };
                }
                catch (Exception ex)
                {
                    return new SmartResponse()
                    {
                        Status = HttpStatusCode.InternalServerError,
                        Data = ex.Message
                    };
                }

                return new SmartResponse()
                {
                    Status = HttpStatusCode.OK,
                    Data = itemTransaction
                };
            }
            catch (Exception ex)
            {
                SmartApp.Logger.Error(ex);
                return new SmartResponse().PostFailed(Entity, ex.Message);
            }
        }

        /// <summary>
        /// Saves a StockTransaction through the same steps as PostItemTransaction, with the
        /// document class chosen by the resolved type rather than by the input class.
        /// </summary>
        public SmartResponse PostStockTransaction(StockTransaction itemTransaction, bool isNew)
        {
            try
            {
                var mapper = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper();

                var documentType = GlobalVars.GlobalListXConfigDocumentsTypes.Find(x => x.KeyId.Equals(itemTransaction.TransDocument, StringComparison.InvariantCultureIgnoreCase));
                if (documentType == null)
                {
                    return new SmartResponse().NotFound(Entity, $"TransDoc: {itemTransaction.TransDocument}. TransSerial: {itemTransaction.TransSerial}. TransDocNumber: {itemTransaction.TransDocNumber}");
                }

                var currentType = (EDocumentType)documentType.DocumentType;
                if (!(currentType == EDocumentType.Sale || currentType == EDocumentType.Purchase || currentType == EDocumentType.Stock))
                {
                    return new SmartResponse().NotFound(Entity, $"TransDoc: {itemTransaction.TransDocument}. TransSerial: {itemTransaction.TransSerial}. TransDocNumber: {itemTransaction.TransDocNumber}");
                }

                ItemTransactionDocument document = null;

                switch (currentType)
                {
                    case EDocumentType.Sale:
                        document = mapper.Map<SalesDocument>(itemTransaction);
                        break;
                    case EDocumentType.Purchase:
                        document = mapper.Map<PurchaseDocument>(itemTransaction);
                        break;
                    case EDocumentType.Stock:
                        document = mapper.Map<StockDocument>(itemTransaction);
                        break;
                }

                document.Guid = Guid.NewGuid();
                document.Type = documentType.Id;
                document.TypeEntity = documentType;
                // As in PostItemTransaction, a non-numeric serial throws here and is reported as a
                // failed post.
                document.SeriesEntity = GlobalVars.GlobalListXConfigDocumentsSeries.Find(ds => ds.Id == Convert.ToInt32(itemTransaction.TransSerial));
                if (document.SeriesEntity != null)
                {
                    document.Series = document.SeriesEntity.Id;
                }

                // Swaps in the cached region with the same Id when there is one; a null region is
                // left for LoadDefaultValues.
                document.TaxRegion = GlobalVars.GlobalListRegions.Exists(tr => tr.Id == document.TaxRegion?.Id) ? GlobalVars.GlobalListRegions.First(tr => tr.Id == document.TaxRegion?.Id) : document.TaxRegion;

                // The cache key is PartyID converted to text, and it is checked with ContainsKey
                // only, with no blank-value test before it.
                if (GlobalVars.GlobalDictionaryEntities.ContainsKey(itemTransaction.PartyID.ToString()))
                {
                    document.Entity = GlobalVars.GlobalDictionaryEntities[itemTransaction.PartyID.ToString()];
                }

                var documentManager = new SalesDocumentManager(_DbContext, currentType);

                document.IsNew = isNew;

                // Defaults must be filled before the manager takes the document, as in
                // PostItemTransaction.
                LoadDefaultValues(document);

                documentManager.CurrentDocument = document;

                try
                {
                    // The same order as the item variant applies: Calculate, then Validate, then
                    // Save.
                    documentManager.Calculate();
                    documentManager.Validate();
                    if (documentManager.Save())
                    {
                        if (isNew)
                        {
                            // The number assigned by the save is written into the input, which
                            // becomes the response data.
                            itemTransaction.TransDocNumber = document.Number;
                        }
                    }
                    else
                    {
                        return new SmartResponse()
                        {
                            Status = HttpStatusCode.InternalServerError,
                            Data = "Unspecified error saving transaction."
                        };
                    }
                }
                catch (DocumentValidationException ex)
                {
                    // Validation and other manager errors both return a 500 with the message and
                    // are not logged.
                    return new SmartResponse()
                    {
                        Status = HttpStatusCode.InternalServerError,
                        Data = ex.Message
                    };
                }
                catch (Exception ex)
                {
                    return new SmartResponse()
                    {
                        Status = HttpStatusCode.InternalServerError,
                        Data = ex.Message
                    };
                }

                return new SmartResponse()
                {
                    Status = HttpStatusCode.OK,
                    Data = itemTransaction
                };
            }
            catch (Exception ex)
            {
                SmartApp.Logger.Error(ex);
                return new SmartResponse().PostFailed(Entity, ex.Message);
            }
        }

        /// <summary>
        /// Finds a stored document by key, serial and number and voids it through
        /// SalesDocumentManager. Lookup failures give NotFound and exceptions give a failed delete
        /// without logging.
        /// </summary>
        public SmartResponse Delete(DocumentTypeEnum docType, string transDoc, string transSerial, double transDocNumber)
        {
            try
            {
                var documentType = GlobalVars.GlobalListXConfigDocumentsTypes.Find(x => x.KeyId.Equals(transDoc, StringComparison.InvariantCultureIgnoreCase));
                if (documentType == null)
                {
                    return new SmartResponse().NotFound(Entity, $"TransDoc: {transDoc}. TransSerial: {transSerial}. TransDocNumber: {transDocNumber}");
                }

                var currentType = (EDocumentType)documentType.DocumentType;
                if (!(currentType == EDocumentType.Sale || currentType == EDocumentType.Purchase || currentType == EDocumentType.Stock))
                {
                    // The type must be Sale, Purchase or Stock, the same set the other entry
                    // points accept.
                    return new SmartResponse().NotFound(Entity, $"TransDoc: {transDoc}. TransSerial: {transSerial}. TtransDocNumber: {transDocNumber}");
                }

                if (!int.TryParse(transSerial, out int serial))
                {
                    return new SmartResponse().NotFound(Entity, $"TransDoc: {transDoc}. TransSerial: {transSerial}. TtransDocNumber: {transDocNumber}");
                }

                ItemTransactionDocument document = null;
                var provider = new SalesDocumentProvider(_DbContext);

                // The number is rounded to an int by Convert.ToInt32, as in Get.
                var identifier = new DocumentIdentifier(documentType.Id, serial, Convert.ToInt32(transDocNumber));

                switch (currentType)
                {
                    case EDocumentType.Sale:
                        document = provider.Get<SalesDocument>(identifier);
                        break;
                    case EDocumentType.Purchase:
                        document = provider.Get<PurchaseDocument>(identifier);
                        break;
                    case EDocumentType.Stock:
                        document = provider.Get<StockDocument>(identifier);
                        break;
                }

                // A number with no stored document returns NotFound before any manager is created.
                if (document == null)
                {
                    return new SmartResponse().NotFound(Entity, $"TransDoc: {transDoc}. TransSerial: {transSerial}. TransDocNumber: {transDocNumber}");
                }

                // The manager acts on CurrentDocument, so the loaded document is set in the
                // initializer before Void is called.
                var documentManager = new SalesDocumentManager(_DbContext, currentType)
                {
                    CurrentDocument = document
                };

                var validateResponse = new FunctionResponse(true);
                if (validateResponse.Success)
                {
                    // Void is applied to the loaded document.
                    documentManager.Void();
                }
                else
                {
                    return new SmartResponse()
                    {
                        Status = HttpStatusCode.InternalServerError,
                        Data = validateResponse.GetErrorMessage()
                    };
                }

                // Success returns OK with no data.
                return new SmartResponse()
                {
                    Status = HttpStatusCode.OK
                };
            }
            catch (Exception ex)
            {
                return new SmartResponse().DeleteFailed(Entity, string.Empty, ex.Message);
            }

        }

        /// <summary>
        /// Exports a stored document to PDF with the terminal's print layouts and returns the first
        /// file produced as a file name and Base64 content.
        /// </summary>
        public SmartResponse Print(string transDoc, string transSerial, double transDocNumber)
        {
            try
            {
                var documentType = GlobalVars.GlobalListXConfigDocumentsTypes.Find(x => x.KeyId.Equals(transDoc, StringComparison.InvariantCultureIgnoreCase));
                // The concrete document class is recorded beside the document so the default
                // layout path can be resolved from it.
                Type type = default;
                if (documentType == null)
                {
                    return new SmartResponse().NotFound(Entity, $"TransDoc: {transDoc}. TransSerial: {transSerial}. TransDocNumber: {transDocNumber}");
                }

                var currentType = (EDocumentType)documentType.DocumentType;
                if (!(currentType == EDocumentType.Sale || currentType == EDocumentType.Purchase || currentType == EDocumentType.Stock))
                {
                    return new SmartResponse().NotFound(Entity, $"TransDoc: {transDoc}. TransSerial: {transSerial}. TtransDocNumber: {transDocNumber}");
                }

                if (!int.TryParse(transSerial, out int serial))
                {
                    return new SmartResponse().NotFound(Entity, $"TransDoc: {transDoc}. TransSerial: {transSerial}. TtransDocNumber: {transDocNumber}");
                }

                ItemTransactionDocument doc = null;
                var provider = new SalesDocumentProvider(_DbContext);

                var identifier = new DocumentIdentifier(documentType.Id, serial, Convert.ToInt32(transDocNumber));

                switch (currentType)
                {
                    case EDocumentType.Sale:
                        doc = provider.Get<SalesDocument>(identifier);
                        type = typeof(SalesDocument);
                        break;
                    case EDocumentType.Purchase:
                        doc = provider.Get<PurchaseDocument>(identifier);
                        type = typeof(PurchaseDocument);
                        break;
                    case EDocumentType.Stock:
                        doc = provider.Get<StockDocument>(identifier);
                        type = typeof(StockDocument);
                        break;
                }

                if (doc == null)
                {
                    return new SmartResponse().NotFound(Entity, $"TransDoc: {transDoc}. TransSerial: {transSerial}. TransDocNumber: {transDocNumber}");
                }

                // Print settings are read from the terminal configuration and filtered to this
                // document type; a missing configuration gives null here.
                var printConfigs = IniFile.TerminalConfiguration.ListDocPrintConfig?.ListPrintConfig?.FindAll(x => x.DocId == doc.Type);

                var layoutProvider = new LayoutProvider(_DbContext);
                var path = Path.GetTempPath();
                Layout layout = null;

                // A null result becomes an empty list so the fallback below can add to it.
                if (printConfigs == null)
                {
                    printConfigs = new List<DocPrintConfig>();
                }

                if (printConfigs.Count == 0)
                {
                    // With no configured layout, the default document layout for the class's
                    // layout path is used, printed with the number of copies set on the document
                    // type. When no default exists the list stays empty and the method ends with a
                    // 500.
                    layout = layoutProvider.GetDefaultLayout(Extensions.GetLayoutPath(type), LayoutTypes.Document);

                    if (layout != null)
                    {
                        printConfigs.Add(new DocPrintConfig()
                        {
                            LayoutId = layout.Guid,
                            LayoutName = layout.Name,
                            NumCopies = documentType.Instances
                        });
                    }
                }

                var result = new List<PrintResult>();

                foreach (var itemCopy in printConfigs)
                {
                    // Each configuration gets its own random file in the temp folder, so exports
                    // do not overwrite each other.
                    string filePath = Path.Combine(path, Path.GetRandomFileName() + ".pdf");
                    // Layouts are loaded by the configured Guid; a configuration whose layout no
                    // longer exists is skipped.
                    layout = layoutProvider.Get(itemCopy.LayoutId);

                    if (layout != null)
                    {
                        // LayoutName is set to the output file path, which is where the PDF is
                        // written; ZPL layouts use the Zebra printer type and all others use
                        // Crystal Reports.
                        PrintingSetting settings = new PrintingSetting()
                        {
                            PrintMode = PrintingMode.None,
                            ExportFormat = ExportFormats.PDF,
                            CopyNumber = itemCopy.NumCopies,
                            LayoutName = filePath,
                            PrinterType = layout.ContentType == LayoutProjectType.ZPL ? PrintingType.Zebra : PrintingType.Crystal_Reports
                        };

                        // A failed export ends the loop at once with NotFound, even when later
                        // configurations could succeed.
                        if (!PrintEngine.Export(doc, layout, settings))
                        {
                            return new SmartResponse().NotFound(Entity, $"TransDoc: {transDoc}. TransSerial: {transSerial}. TransDocNumber: {transDocNumber}");
                        }

                        // The first export that leaves a file returns it; the file name is the
                        // layout name with ".pdf" added, and later configurations are not
                        // exported.
                        if (File.Exists(settings.LayoutName))
                        {
                            return new SmartResponse().Ok(new { fileName = itemCopy.LayoutName + ".pdf", base64 = Convert.ToBase64String(File.ReadAllBytes(settings.LayoutName)) });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return new SmartResponse().DeleteFailed(Entity, string.Empty, ex.Message);
            }

            // Reached when no configuration produced a file, for example an empty list or only
            // unknown layouts.
            return new SmartResponse()
            {
                Status = HttpStatusCode.InternalServerError,
                Data = null
            }; ;
        }

        /// <summary>
        /// Validates an incoming transaction and builds a new ItemTransaction for it, returned as a
        /// JSON string in Data with status OK. Along the way it resolves the zone, gets or creates
        /// the customer and supplier, and gets or creates each line's item. Any failed step adds a
        /// line to errorMessages, and the finally block puts those messages in Data whenever the
        /// status is not OK.
        /// </summary>
        public SmartResponse PostPrepare(
            ItemTransaction itemTransaction,
            Supplier supplier,
            Customer customer,
            string partyOrganizationName,
            string partyAddressLine1,
            string partyAddressLine2,
            string partyPostalCode,
            string partyFedralTaxID,
            double paymentDiscountPercent1,
            double totalAmount,
            short taxableGroupID,
            bool useForeignTaxRate,
            bool checkIfContractNumberExists = false,
            bool replaceSKUByItemIDViaPOSIdentity = false,
            bool createNonExistingItems = true,
            bool patchCustomer = false,
            bool patchSupplier = false,
            int? actionPrint = null,
            bool doNotUseForeignTaxRateAndIgnoreVAT = false
            )
        {
            // The response starts as BadRequest and becomes OK only when the JSON is built; the
            // contract check may set another status.
            SmartResponse sr = new SmartResponse() { Status = HttpStatusCode.BadRequest };

            SupplierHelper sh = new SupplierHelper(SmartApp);
            ItemHelper ih = new ItemHelper(SmartApp);
            CustomerHelper ch = new CustomerHelper(SmartApp);

            // Messages collect across all steps, each ending with a newline, and become the
            // response data when the result is not OK.
            string errorMessages = string.Empty;

            try
            {
                string countryID = string.Empty;
                string partyCountryID = string.Empty;
                string customerBillingCountryID = string.Empty;
                string customerShippingCountryID = string.Empty; 

                string taxExemptionReasonCode = string.Empty;

                List<string> taxExemptionReasonCodes = new List<string>();


                // TransGetType returns Invoice for any input, so mainDocType and docType below are
                // both Invoice.
                DocumentTypeEnum mainDocType = TransGetType(itemTransaction.TransDocument);

                if (!string.IsNullOrEmpty(supplier.CountryID))
                {
                    countryID = supplier.CountryID;
                }

                // The customer's country decides the zone; the supplier's own country is kept only
                // for the load place address below.
                partyCountryID = customer.CountryID;

                if (!string.IsNullOrEmpty(customer.BillingAddress?.CountryID))
                {
                    customerBillingCountryID = customer.BillingAddress?.CountryID;
                }

                if (!string.IsNullOrEmpty(customer.ShippingAddress?.CountryID))
                {
                    customerShippingCountryID = customer.ShippingAddress?.CountryID;
                }

                //Check Country & Zone
                if (!string.IsNullOrEmpty(partyCountryID))
                {
                    // The zone lookup is told whether any line has a tax rate: rates of 0, 0 and
                    // 23 sum to 23, which counts as taxed.
                    Zone zone = ch.GetCustomerZone(partyCountryID, useForeignTaxRate, itemTransaction.Details.Sum(s => s.TaxRate) > 0, doNotUseForeignTaxRateAndIgnoreVAT);

                    if (zone != null)
                    {
                        // Customer and supplier both take the resolved zone and the customer's
                        // country before they are looked up or created.
                        customer.ZoneID = zone.ZoneID;
                        customer.CountryID = partyCountryID;
                        if (customer.BillingAddress != null)
                        {
                            customer.BillingAddress.CountryID = customerBillingCountryID;
                        }
                        if (customer.ShippingAddress != null)
                        {
                            customer.ShippingAddress.CountryID = customerShippingCountryID;
                        }
                        
                        supplier.ZoneID = zone.ZoneID;
                        supplier.CountryID = partyCountryID;


                        DocumentTypeEnum docType = TransGetType(itemTransaction.TransDocument);

                        Customer returnedCustomer = null;

                        // The customer is returned in the response Data, and a null Data means it
                        // was neither found nor created. With patchCustomer set, the helper may
                        // also update an existing customer.
                        var customerResponse = ch.GetOrCreateCustomer(customer, patchCustomer, true, true);
                        returnedCustomer = (Customer)customerResponse.Data;

                        // The customer result is always logged into the messages; on success they
                        // are discarded, because Data is replaced by the JSON.
                        errorMessages += $"Customer {customerResponse.Status}." + "ID: " + (returnedCustomer != null ? returnedCustomer.CustomerID.ToString() : string.Empty) +". Name: " + (returnedCustomer != null ? returnedCustomer.OrganizationName : string.Empty) + ". Email: " + (returnedCustomer != null ? returnedCustomer.Email : string.Empty) + ". FederalTaxId: "+ (returnedCustomer != null ? returnedCustomer.FederalTaxId : string.Empty) + "." + Environment.NewLine;

                        // The supplier is resolved the same way, and a null return means it was
                        // neither found nor created.
                        Supplier returnedSupplier = sh.GetOrCreateSupplier(supplier, patchSupplier, true, true);

                        if (mainDocType != DocumentTypeEnum.Unknown)
                        {
                            // An invoice needs a customer and a bill needs a supplier; otherwise
                            // the message names both parties and the contract reference.
                            if ((returnedCustomer != null && docType == DocumentTypeEnum.Invoice) || (returnedSupplier != null && docType == DocumentTypeEnum.Bill))
                            {
                                bool actionCompleted = true;

                                if (checkIfContractNumberExists)
                                {
                                    TransactionHelper th = new TransactionHelper(SmartApp);

                                    SmartResponse checkSR = null;

                                    // Any status other than NotFound counts as the contract number
                                    // already existing or the check failing; that status is kept
                                    // and the message from its data is added.
                                    checkSR = th.ContractNumberExists(mainDocType, itemTransaction.TransDocument, itemTransaction.TransSerial, itemTransaction.ContractReferenceNumber);

                                    if (checkSR.Status != HttpStatusCode.NotFound)
                                    {
                                        errorMessages += $"{checkSR.Data}.{Environment.NewLine}";
                                        sr.Status = checkSR.Status;

                                        actionCompleted = false;
                                    }
                                }

                                if (actionCompleted)
                                {
                                    // Lines that carry a tax exemption reason code block the whole
                                    // transaction; any such code sends the flow to the exemption
                                    // message.
                                    taxExemptionReasonCodes = itemTransaction.Details.Where(w => !string.IsNullOrEmpty(w.TaxExemptionReasonCode)).Select(s => s.TaxExemptionReasonCode).ToList();

                                    actionCompleted = !taxExemptionReasonCodes.Any();

                                    if (actionCompleted)
                                    {
                                        // A transaction without lines is rejected with the
                                        // contract reference in the message.
                                        actionCompleted = itemTransaction.Details.Count > 0;
                                        if (actionCompleted)
                                        {
                                            ItemTransaction procItemTransaction = null;

                                            bool actionCompleted2 = true;

                                            procItemTransaction = new ItemTransaction();

                                            // The party is the customer Id for invoices and the
                                            // supplier Id otherwise, converted to text.
                                            procItemTransaction.PartyID = docType == DocumentTypeEnum.Invoice ? returnedCustomer.CustomerID.ToString() : returnedSupplier.SupplierID.ToString(); 
                                            procItemTransaction.TransDocNumber = itemTransaction.TransDocNumber;
                                            procItemTransaction.TransDocument = itemTransaction.TransDocument;
                                            procItemTransaction.TransSerial = itemTransaction.TransSerial;
                                            procItemTransaction.DefaultWarehouse = itemTransaction.DefaultWarehouse;
                                            // Tender, currency and salesman are wrapped in new
                                            // objects that carry only their Ids.
                                            procItemTransaction.Tender = new Tender() { TenderID = itemTransaction.TenderID };
                                            procItemTransaction.TransactionTaxIncluded = itemTransaction.TransactionTaxIncluded;
                                            // Each date that is unset (MinValue) in the input
                                            // becomes the current time; the create and system
                                            // entry dates both come from InvoiceDate.
                                            procItemTransaction.ActualDeliveryDate = itemTransaction.ActualDeliveryDate != DateTime.MinValue ? itemTransaction.ActualDeliveryDate : DateTime.Now;
                                            procItemTransaction.Details = new List<ItemTransactionDetail>();
                                            procItemTransaction.BaseCurrency = new Currency() { CurrencyID = itemTransaction.CurrencyID };
                                            procItemTransaction.ContractReferenceNumber = itemTransaction.ContractReferenceNumber;
                                            procItemTransaction.Comments = itemTransaction.Comments;
                                            procItemTransaction.Salesman = new Salesman() { SalesmanID = itemTransaction.SalesmanID };
                                            procItemTransaction.CreateDate = itemTransaction.InvoiceDate != DateTime.MinValue ? itemTransaction.InvoiceDate : DateTime.Now;
                                            procItemTransaction.DeferredPaymentDate = itemTransaction.DeferredPaymentDate != DateTime.MinValue ? itemTransaction.DeferredPaymentDate : DateTime.Now;
                                            procItemTransaction.SystemEntryDate = itemTransaction.InvoiceDate != DateTime.MinValue ? itemTransaction.InvoiceDate : DateTime.Now;
                                            // The "#TransSerial#" placeholder is replaced by the
                                            // serial, so "POS-#TransSerial#" with serial "3"
                                            // becomes "POS-3"; an empty value stays empty.
                                            procItemTransaction.OriginatingON = !string.IsNullOrEmpty(itemTransaction.OriginatingON) ? itemTransaction.OriginatingON.Replace("#TransSerial#", itemTransaction.TransSerial) : string.Empty;
                                            procItemTransaction.TotalFreightAmountWithTax = itemTransaction.TotalFreightAmountWithTax;

                                            // The party name falls back to the customer's
                                            // organization name; the other party fields are set
                                            // only when given, and a total of zero is not copied.
                                            if (!string.IsNullOrEmpty(partyOrganizationName))
                                            {
                                                procItemTransaction.PartyOrganizationName = partyOrganizationName;
                                            }
                                            else
                                            {
                                                procItemTransaction.PartyOrganizationName = customer.OrganizationName;
                                            }

                                            if (!string.IsNullOrEmpty(partyAddressLine1))
                                            {
                                                procItemTransaction.PartyAddressLine1 = partyAddressLine1;
                                            }

                                            if (!string.IsNullOrEmpty(partyAddressLine2))
                                            {
                                                procItemTransaction.PartyAddressLine2 = partyAddressLine2;
                                            }

                                            if (!string.IsNullOrEmpty(partyPostalCode))
                                            {
                                                procItemTransaction.PartyPostalCode = partyPostalCode;
                                            }

                                            if (!string.IsNullOrEmpty(partyCountryID))
                                            {
                                                procItemTransaction.PartyCountryID = partyCountryID;
                                            }

                                            if (totalAmount != 0)
                                            {
                                                procItemTransaction.TotalAmount = totalAmount;
                                            }

                                            // A load place is built only when one of the address
                                            // lines and the postal code are present; its country
                                            // is the supplier's original country, or null when
                                            // that was empty.
                                            if (!string.IsNullOrEmpty(itemTransaction.LoadPlaceAddressLine1) || !string.IsNullOrEmpty(itemTransaction.LoadPlaceAddressLine2))
                                            {
                                                if (!string.IsNullOrEmpty(itemTransaction.LoadPlacePostalCode))
                                                {
                                                    procItemTransaction.LoadPlaceAddress = new PartyAddress()
                                                    {
                                                        AddressLine1 = itemTransaction.LoadPlaceAddressLine1,
                                                        AddressLine2 = itemTransaction.LoadPlaceAddressLine2,
                                                        PostalCode = itemTransaction.LoadPlacePostalCode,
                                                        CountryID = string.IsNullOrEmpty(countryID) ? null : countryID
                                                    };
                                                }
                                            }

                                            List<ItemTransactionDetail> details = new List<ItemTransactionDetail>();

                                            // Holds the current line's quantity, which is copied
                                            // into the detail only when its item was resolved.
                                            double itemQuantity = -1;

                                            foreach (var docLine in itemTransaction.Details)
                                            {
                                                // The first failing line stops the loop, and no JSON
                                                // is built afterwards.
                                                if (!actionCompleted2)
                                                {
                                                    break;
                                                }

                                                Item item = null;

                                                itemQuantity = docLine.Quantity;

                                                // A line group of 0 keeps the marker -1, a group of
                                                // -1 takes the taxableGroupID parameter, and any
                                                // other group is kept. Example with parameter 2:
                                                // groups 0, -1 and 5 give -1, 2 and 5, and the item
                                                // lookup uses 2, 2 and 5.
                                                short checkIfTaxableGroupIDExists = -1;
                                                if (docLine.TaxableGroupID != 0)
                                                {
                                                    checkIfTaxableGroupIDExists = (docLine.TaxableGroupID != 0 && docLine.TaxableGroupID != -1 ? docLine.TaxableGroupID : taxableGroupID);
                                                }

                                                // Item IDs longer than 25 characters are rejected;
                                                // an empty ID passes and becomes a text line.
                                                if (string.IsNullOrEmpty(docLine.ItemID) || docLine.ItemID.Length <= 25)
                                                {
                                                    if (!string.IsNullOrEmpty(docLine.ItemID))
                                                    {
                                                        // The item is found or, when createNonExistingItems
                                                        // is set, created with the resolved group, the
                                                        // customer's price line and the line price. A 0 or
                                                        // -1 group is replaced by the parameter for this
                                                        // call only.
                                                        item = ih.GetOrCreateItem(docLine.ItemID, docLine.Description, (int)docLine.SupplierID, null, checkIfTaxableGroupIDExists == 0 || checkIfTaxableGroupIDExists == -1 ? taxableGroupID : checkIfTaxableGroupIDExists, customer.PriceLineID, docLine.UnitPrice, 0, createNonExistingItems);
                                                    }

                                                    if (item != null || string.IsNullOrEmpty(docLine.ItemID))
                                                    {
                                                        // A line with a resolved item keeps its price and
                                                        // quantity. A line with no ItemID gets ItemID "="
                                                        // and zero price and quantity, so only its
                                                        // description carries over.
                                                        details.Add(new ItemTransactionDetail()
                                                        {
                                                            TaxableGroupID = checkIfTaxableGroupIDExists,
                                                            ItemID = item != null ? item.ItemID : "=",
                                                            Description = docLine.Description,
                                                            UnitPrice = item != null ? docLine.UnitPrice : 0,
                                                            Quantity = (item != null ? itemQuantity : 0),
                                                            StockUnits = docLine.StockUnits,
                                                            PackQuantity = docLine.PackQuantity,
                                                            WarehouseID = itemTransaction.DefaultWarehouse,
                                                            UnitOfSaleID = docLine.UnitOfSaleID,
                                                            DiscountPercent = docLine.DiscountPercent,
                                                            DiscountValue = docLine.DiscountValue
                                                        });
                                                    }
                                                    else
                                                    {
                                                        // A non-empty ID whose item was not found or created
                                                        // stops the transaction and records the ID with the
                                                        // two flags.
                                                        errorMessages += $"{Global.ErrorItemNotFound} ItemID: {docLine.ItemID}. replaceSKUByItemIDViaPOSIdentity: {replaceSKUByItemIDViaPOSIdentity}. createNonExistingItems: {createNonExistingItems}.{Environment.NewLine}";

                                                        actionCompleted2 = false;
                                                    }
                                                }
                                                else
                                                {
                                                    errorMessages += $"{Global.ErrorItemIDCannotHaveMoreThan25Characters} ItemID: {docLine.ItemID}. replaceSKUByItemIDViaPOSIdentity: {replaceSKUByItemIDViaPOSIdentity}. createNonExistingItems: {createNonExistingItems}.{Environment.NewLine}";

                                                    actionCompleted2 = false;
                                                }
                                            }

                                            // The details are attached even after a failure, but
                                            // the JSON below is built only when every line
                                            // succeeded.
                                            procItemTransaction.Details = details;

                                            if (actionCompleted2)
                                            {
                                                // The object is serialized through a JToken so
                                                // ActionPrint can be added as an extra property when
                                                // a value was given.
                                                JToken jsonObject = JToken.FromObject(procItemTransaction);
                                                JObject jObject = jsonObject as JObject;
                                                if (jObject != null && actionPrint != null)
                                                {
                                                    jObject["ActionPrint"] = actionPrint.Value;
                                                }
                                                // JToken.ToString writes indented JSON with a space
                                                // after each colon, which is the exact text the
                                                // replace below searches for.
                                                string jsonObjectString = jsonObject.ToString();
                                                // When tenders exist, the property name is changed
                                                // to the plural form in the JSON text only; an empty
                                                // list keeps the singular name.
                                                if (procItemTransaction.TenderLineItem.Count > 0)
                                                {
                                                    jsonObjectString = jsonObjectString.Replace("\"TenderLineItem\": [", "\"TenderLineItems\": [");
                                                }

                                                // Data holds the JSON as a string, not as an object,
                                                // and OK marks success for the finally block.
                                                sr.Data = jsonObjectString; 
                                                sr.Status = HttpStatusCode.OK;
                                            }

                                            procItemTransaction = null;
                                        }
                                        else
                                        {
                                            errorMessages += $"{Global.DocumentNotHaveLines}. ContractReferenceNumber: {itemTransaction.ContractReferenceNumber}." + Environment.NewLine;
                                        }
                                    }
                                    else
                                    {
                                        errorMessages += $"{Global.TaxExemptionReason}. TaxExemptionReasonCode: {taxExemptionReasonCode}." + Environment.NewLine;
                                    }
                                }
                            }
                            else
                            {
                                errorMessages += $"{Global.ErrorCustomerOrSupplierNotFoundOrCreated}. TransType: {docType}. CustomerEmail: {customer.Email}. CustomerFederalTaxId: {customer.FederalTaxId}. SupplierEmail: {supplier.Email}. SupplierFederalTaxId: {supplier.FederalTaxId}. ContractReferenceNumber: {itemTransaction.ContractReferenceNumber}.{Environment.NewLine}";
                            }
                        }
                    }
                    else
                    {
                        errorMessages += $"{Global.ErrorZoneNotFoundFor} CountryID: {partyCountryID}." + Environment.NewLine;
                    }
                }
                else
                {
                    errorMessages += $"{Global.ErrorCountryNotFoundForCustomer}. CountryID: {customer.CountryID}." + Environment.NewLine;
                }
            }
            catch (Exception ex)
            {
                // Unexpected errors are logged with the inner message and stack trace and returned
                // as a 500 with the message. This response is a new object, so the finally block
                // does not change it.
                SmartApp.Logger.Error(ex, $"Error: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}. StackTrace: {ex.StackTrace}");

                return new SmartResponse()
                {
                    Status = HttpStatusCode.InternalServerError,
                    Data = ex.Message
                };
            }
            finally
            {
                // Runs on every path; for any result other than OK, the accumulated messages
                // replace Data, including a status taken from the contract check.
                if (sr.Status != HttpStatusCode.OK)
                {
                    sr.Data = errorMessages;
                }

                sh = null;
                ih = null;
                ch = null;
                errorMessages = null;
            }

           return sr;
        }

        /// <summary>
        /// Returns Invoice for any document id; PostPrepare depends on this value for both its type
        /// checks.
        /// </summary>
        public DocumentTypeEnum TransGetType(string DocumentId)
        {
            return DocumentTypeEnum.Invoice;
        }
    }
}
