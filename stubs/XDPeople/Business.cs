// Stand-in for the XD host SDK (the point-of-sale program that hosts the add-on), written from the
// add-on's calls; not the real SDK. Calculating, checking, saving and voiding documents.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using XDPeople.Data;
using XDPeople.Entities;
using XDPeople.Utils;

namespace XDPeople.Business
{
    public class DocumentValidationException : Exception
    {
        public DocumentValidationException(string message) : base(message) { }
    }

    /// <summary>
    /// Works on CurrentDocument: Calculate the totals, Validate, Save (numbering it and moving the
    /// stock of its items) and Void.
    /// </summary>
    public class SalesDocumentManager
    {
        private readonly DbUniversal _database;
        private readonly EDocumentType _documentType;

        public SalesDocumentManager(DbUniversal database, EDocumentType documentType)
        {
            _database = database;
            _documentType = documentType;
        }

        public ItemTransactionDocument CurrentDocument { get; set; }

        private string EntityKey => !string.IsNullOrEmpty(CurrentDocument.Entity?.KeyId) ? CurrentDocument.Entity.KeyId : CurrentDocument.EntityId;

        private static decimal Round(decimal value)
        {
            return Math.Round(value, 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Line totals after discount and tax (a line without a tax takes its DefaultTaxId's rate;
        /// tax-included prices are split into net and tax), then the document totals.
        /// </summary>
        public void Calculate()
        {
            foreach (var line in CurrentDocument.Details)
            {
                if ((line.TaxValue == null || line.TaxValue.Id == 0) && line.DefaultTaxId != 0)
                {
                    line.TaxValue = new LineTax { Id = line.DefaultTaxId, Tax = GlobalVars.GlobalListTaxes.Find(t => t.Id == line.DefaultTaxId)?.Tax ?? 0 };
                }
                decimal rate = line.TaxValue?.Tax ?? 0;
                decimal amount = Round(line.Quantity * line.UnitPrice * (1 - line.DiscountPercent / 100));
                line.NetTotal = line.IsTaxIncluded ? Round(amount / (1 + rate / 100)) : amount;
                line.TaxTotal = line.IsTaxIncluded ? amount - line.NetTotal : Round(amount * rate / 100);
            }
            CurrentDocument.NetTotal = CurrentDocument.Details.Sum(l => l.NetTotal);
            CurrentDocument.TaxTotal = CurrentDocument.Details.Sum(l => l.TaxTotal);
            CurrentDocument.Total = CurrentDocument.NetTotal + CurrentDocument.TaxTotal;
        }

        /// <summary>
        /// Throws a DocumentValidationException for a document without lines, of an unknown type
        /// or series, of another kind than this manager's, without a currency or (sales and
        /// purchases) without a known entity.
        /// </summary>
        public void Validate()
        {
            var document = CurrentDocument ?? throw new DocumentValidationException("There is no document.");
            if (document.Details == null || document.Details.Count == 0)
            {
                throw new DocumentValidationException("The document has no lines.");
            }
            document.TypeEntity = document.TypeEntity ?? GlobalVars.GlobalListXConfigDocumentsTypes.Find(t => t.Id == document.Type);
            if (document.TypeEntity == null || document.TypeEntity.DocumentType != (int)_documentType)
            {
                throw new DocumentValidationException($"The document type {document.Type} is not a {_documentType} document type.");
            }
            document.SeriesEntity = document.SeriesEntity ?? GlobalVars.GlobalListXConfigDocumentsSeries.Find(s => s.Id == document.Series);
            if (document.SeriesEntity == null)
            {
                throw new DocumentValidationException($"The series {document.Series} does not exist.");
            }
            if (document.Currency == null)
            {
                throw new DocumentValidationException("The document has no currency.");
            }
            if (_documentType != EDocumentType.Stock && (string.IsNullOrEmpty(EntityKey) || !GlobalVars.GlobalDictionaryEntities.ContainsKey(EntityKey)))
            {
                throw new DocumentValidationException($"The document's entity '{EntityKey}' does not exist.");
            }
        }

        /// <summary>
        /// Writes the document and its lines. A new document takes the next number of its type
        /// and series; an existing one replaces the stored document with its number. The stock of
        /// its items moves by the type's StockEffect.
        /// </summary>
        public bool Save()
        {
            var document = CurrentDocument;
            var previous = document.IsNew ? null : new SalesDocumentProvider(_database).Get<SalesDocument>(new DocumentIdentifier(document.Type, document.Series, document.Number));
            if (document.Guid == Guid.Empty)
            {
                document.Guid = Guid.NewGuid();
            }
            document.EntityId = EntityKey;
            document.EntityName = document.EntityName ?? document.Entity?.Name;

            using (var connection = _database.OpenConnection())
            using (var transaction = connection.BeginTransaction())
            {
                if (previous != null)
                {
                    if (!previous.IsVoid)
                    {
                        MoveStock(connection, transaction, previous, -1);
                    }
                    Execute(connection, transaction, "DELETE FROM document_lines WHERE DocumentGuid = @guid; DELETE FROM documents WHERE Guid = @guid", DbUniversal.P("@guid", previous.Guid.ToString()));
                }
                else if (document.IsNew || document.Number == 0)
                {
                    document.Number = Convert.ToInt32(DbUniversal.Command(connection, transaction, "SELECT COALESCE(MAX(Number), 0) + 1 FROM documents WHERE TypeId = @type AND SeriesId = @series FOR UPDATE",
                        new[] { DbUniversal.P("@type", document.Type), DbUniversal.P("@series", document.Series) }).ExecuteScalar());
                }

                var address = document.Address ?? new Address();
                Execute(connection, transaction, @"INSERT INTO documents (Guid, TypeId, SeriesId, Number, CreateDate, EntityKeyId, EntityName, CurrencyKeyId, PaymentModeId, PaymentTypeId,
                        SalesmanId, RegionId, AddressLine1, AddressLine2, City, PostalCode, Country, ExtraDocReference, NetTotal, TaxTotal, Total, IsVoid)
                    VALUES (@guid, @type, @series, @number, @date, @entity, @entityName, @currency, @paymentMode, @paymentType,
                        @salesman, @region, @line1, @line2, @city, @postalCode, @country, @reference, @net, @tax, @total, 0)",
                    DbUniversal.P("@guid", document.Guid.ToString()), DbUniversal.P("@type", document.Type), DbUniversal.P("@series", document.Series),
                    DbUniversal.P("@number", document.Number), DbUniversal.P("@date", document.CreateDate == DateTime.MinValue ? DateTime.Now : document.CreateDate),
                    DbUniversal.P("@entity", document.EntityId), DbUniversal.P("@entityName", document.EntityName), DbUniversal.P("@currency", document.Currency?.KeyId),
                    DbUniversal.P("@paymentMode", document.PaymentMode?.Id ?? 0), DbUniversal.P("@paymentType", document.PaymentType?.Id ?? 0),
                    DbUniversal.P("@salesman", document.SalesMan?.Id ?? 0), DbUniversal.P("@region", document.TaxRegion?.Id ?? 0),
                    DbUniversal.P("@line1", address.Line1), DbUniversal.P("@line2", address.Line2), DbUniversal.P("@city", address.City),
                    DbUniversal.P("@postalCode", address.PostalCode), DbUniversal.P("@country", address.Country), DbUniversal.P("@reference", document.ExtraDocReference),
                    DbUniversal.P("@net", document.NetTotal), DbUniversal.P("@tax", document.TaxTotal), DbUniversal.P("@total", document.Total));

                for (int i = 0; i < document.Details.Count; i++)
                {
                    var line = document.Details[i];
                    line.LineNumber = i + 1;
                    if (line.Guid == Guid.Empty)
                    {
                        line.Guid = Guid.NewGuid();
                    }
                    Execute(connection, transaction, @"INSERT INTO document_lines (Guid, DocumentGuid, LineNumber, ItemKeyId, Description, Quantity, UnitPrice, DiscountPercent,
                            TaxId, TaxRate, IsTaxIncluded, OriginWarehouse, NetTotal, TaxTotal)
                        VALUES (@guid, @document, @number, @item, @description, @quantity, @price, @discount, @taxId, @taxRate, @taxIncluded, @warehouse, @net, @tax)",
                        DbUniversal.P("@guid", line.Guid.ToString()), DbUniversal.P("@document", document.Guid.ToString()), DbUniversal.P("@number", line.LineNumber),
                        DbUniversal.P("@item", line.ItemKeyId), DbUniversal.P("@description", line.Description), DbUniversal.P("@quantity", line.Quantity),
                        DbUniversal.P("@price", line.UnitPrice), DbUniversal.P("@discount", line.DiscountPercent), DbUniversal.P("@taxId", line.TaxValue?.Id ?? 0),
                        DbUniversal.P("@taxRate", line.TaxValue?.Tax ?? 0), DbUniversal.P("@taxIncluded", line.IsTaxIncluded), DbUniversal.P("@warehouse", line.OriginWarehouse),
                        DbUniversal.P("@net", line.NetTotal), DbUniversal.P("@tax", line.TaxTotal));
                }
                MoveStock(connection, transaction, document, 1);
                transaction.Commit();
            }

            document.IsNew = false;
            RefreshItems(document, previous);
            return true;
        }

        /// <summary>
        /// Marks the saved document as voided and takes back its stock movement.
        /// </summary>
        public void Void()
        {
            var document = CurrentDocument;
            using (var connection = _database.OpenConnection())
            using (var transaction = connection.BeginTransaction())
            {
                if (Execute(connection, transaction, "UPDATE documents SET IsVoid = 1 WHERE Guid = @guid AND IsVoid = 0", DbUniversal.P("@guid", document.Guid.ToString())) == 0)
                {
                    throw new DocumentValidationException($"The document {document.TypeEntity?.KeyId} {document.Series}/{document.Number} is not saved or is already voided.");
                }
                MoveStock(connection, transaction, document, -1);
                transaction.Commit();
            }
            document.IsVoid = true;
            RefreshItems(document, null);
        }

        private static int Execute(MySqlConnection connection, MySqlTransaction transaction, string command, params IDbDataParameter[] parameters)
        {
            using (var cmd = DbUniversal.Command(connection, transaction, command, parameters))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Adds each item line's quantity, times the type's StockEffect and the sign, to ItemStock
        /// of the line's warehouse, and stamps the entrance or exit time.
        /// </summary>
        private static void MoveStock(MySqlConnection connection, MySqlTransaction transaction, ItemTransactionDocument document, int sign)
        {
            int effect = (document.TypeEntity?.StockEffect ?? 0) * sign;
            foreach (var line in document.Details.Where(l => effect != 0 && l.Quantity != 0 && !string.IsNullOrEmpty(l.ItemKeyId) && l.ItemKeyId != "="))
            {
                Execute(connection, transaction, @"INSERT INTO ItemStock (ItemKeyId, WarehouseId, Quantity, LastEntrance, LastExit)
                        SELECT KeyId, @warehouse, @quantity, IF(@quantity > 0, NOW(), NULL), IF(@quantity < 0, NOW(), NULL) FROM items WHERE KeyId = @item
                    ON DUPLICATE KEY UPDATE Quantity = Quantity + VALUES(Quantity),
                        LastEntrance = IF(VALUES(Quantity) > 0, NOW(), LastEntrance), LastExit = IF(VALUES(Quantity) < 0, NOW(), LastExit)",
                    DbUniversal.P("@item", line.ItemKeyId), DbUniversal.P("@warehouse", line.OriginWarehouse), DbUniversal.P("@quantity", line.Quantity * effect));
            }
        }

        private void RefreshItems(ItemTransactionDocument document, ItemTransactionDocument previous)
        {
            var keys = document.Details.Concat(previous?.Details ?? new List<DocumentLine>()).Select(l => l.ItemKeyId)
                .Where(k => GlobalVars.GlobalListItemBE.Exists(i => i.KeyId == k));
            new ItemProvider(_database).Refresh(keys);
        }
    }
}
