using System;
using System.Net;
using VelvaTo.Core.Utilities;
using VelvaTo.XD.Interfaces;
using XDPeople.Data;
using XDPeople.Entities;
using XDPeople.Utils;
using static VelvaTo.Core.Enums.Enums;

namespace VelvaTo.XD.Helpers
{
    /// <summary>
    /// Checks on documents already stored in XD.
    /// </summary>
    public class TransactionHelper
    {
        private readonly ISmartApp SmartApp;

        private static string Entity => typeof(VelvaTo.Core.Models.ItemTransaction).Name;

        public TransactionHelper(ISmartApp smartApp)
        {
            SmartApp = smartApp;
        }

        /// <summary>
        /// Looks for a document of this type key and series that carries contractReferenceNumber
        /// as its external reference. NotFound means the reference is free: also when the reference
        /// is empty or the type key is unknown, since no document can carry it then. A found
        /// document gives Conflict (409); a series that is not numeric or an error gives 500.
        /// </summary>
        public SmartResponse ContractNumberExists(DocumentTypeEnum documentType, string transDocument, string transSerial, string contractReferenceNumber)
        {
            string description = $"DocumentType: {documentType}. TransDoc: {transDocument}. TransSerial: {transSerial}. ContractReferenceNumber: {contractReferenceNumber}";
            try
            {
                if (string.IsNullOrEmpty(contractReferenceNumber))
                {
                    return new SmartResponse().NotFound(Entity, description);
                }

                var xdDocumentType = GlobalVars.GlobalListXConfigDocumentsTypes.Find(x => x.KeyId.Equals(transDocument, StringComparison.InvariantCultureIgnoreCase));
                if (xdDocumentType == null)
                {
                    return new SmartResponse().NotFound(Entity, description);
                }

                if (!int.TryParse(transSerial, out int serial))
                {
                    return new SmartResponse().GetFailed(Entity, description, "TransSerial is not a number.");
                }

                var provider = new SalesDocumentProvider(Db.CurrentDatabase.Clone());
                var identifier = provider.AlreadyExistExtraDocReference(xdDocumentType.Id, serial, contractReferenceNumber);
                if (identifier == null)
                {
                    return new SmartResponse().NotFound(Entity, description);
                }

                return new SmartResponse().PostFailedObjectAlreadyExists(Entity, description);
            }
            catch (Exception ex)
            {
                SmartApp.Logger.Error(ex, $"TransactionHelper ContractNumberExists. Error: {ex.Message}. {description}");
                return new SmartResponse().GetFailed(Entity, description, ex.Message);
            }
        }
    }
}
