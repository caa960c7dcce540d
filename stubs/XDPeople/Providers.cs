// Stand-in for the XD host SDK (the point-of-sale program that hosts the add-on), written from the
// add-on's calls; not the real SDK. The providers of the XD tables.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using XDPeople.Entities;
using XDPeople.Utils;

namespace XDPeople.Data
{
    public class TaxRegionProvider : DataProvider<XConfigRegionBE>
    {
        public TaxRegionProvider(DbUniversal database) : base(database, "tax_regions", "Id") { }
        protected override List<XConfigRegionBE> Cache => GlobalVars.GlobalListRegions;
    }

    public class TaxCountryProvider : DataProvider<XConfigCountryBE>
    {
        public TaxCountryProvider(DbUniversal database) : base(database, "tax_countries", "KeyId") { }
        protected override List<XConfigCountryBE> Cache => GlobalVars.GlobalListCountries;
    }

    public class TaxProvider : DataProvider<XConfigTaxesBE>
    {
        public TaxProvider(DbUniversal database) : base(database, "taxes", "Id") { }
        protected override List<XConfigTaxesBE> Cache => GlobalVars.GlobalListTaxes;
    }

    public class TaxGroupProvider : DataProvider<XConfigTaxGroupBE>
    {
        public TaxGroupProvider(DbUniversal database) : base(database, "tax_groups", "TaxId") { }
        protected override List<XConfigTaxGroupBE> Cache => GlobalVars.GlobalListTaxesGroups;
    }

    public class ItemUnitProvider : DataProvider<ItemUnitBE>
    {
        public ItemUnitProvider(DbUniversal database) : base(database, "item_units", "Id") { }
        protected override List<ItemUnitBE> Cache => GlobalVars.GlobalListItemUnit;
    }

    public class ItemGroupProvider : DataProvider<ItemGroupBE>
    {
        public ItemGroupProvider(DbUniversal database) : base(database, "item_groups", "Id") { }
        protected override List<ItemGroupBE> Cache => GlobalVars.GlobalListItemGroups;
    }

    public class PaymentModeProvider : DataProvider<PaymentModeBE>
    {
        public PaymentModeProvider(DbUniversal database) : base(database, "payment_modes", "Id") { }
        protected override List<PaymentModeBE> Cache => GlobalVars.GlobalListPaymentMode;
    }

    public class CurrencyProvider : DataProvider<DocumentCurrencyBE>
    {
        public CurrencyProvider(DbUniversal database) : base(database, "currencies", "KeyId") { }
        protected override List<DocumentCurrencyBE> Cache => GlobalVars.GlobalCurrencyList;
    }

    /// <summary>
    /// Employees (users). The password is kept as the SHA-256 hex of its UTF-8 text.
    /// </summary>
    public class UserProvider : DataProvider<UserBE>
    {
        public UserProvider() : this(Db.CurrentDatabase) { }
        public UserProvider(DbUniversal database) : base(database, "users", "Id") { }
        protected override List<UserBE> Cache => GlobalVars.GlobalListEmployee;

        public bool ValidateUserCredentials(UserBE user, string password)
        {
            var stored = Database.ExecuteScalarCommand("SELECT PasswordHash FROM users WHERE Id = @id AND Inactive = 0", new[] { DbUniversal.P("@id", user.Id) }) as string;
            using (var sha = SHA256.Create())
            {
                string hash = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(password ?? string.Empty)).Select(b => b.ToString("x2")));
                return stored != null && string.Equals(stored, hash, StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    /// <summary>
    /// Customers and suppliers: one table, one id space, cached in a list and in a dictionary by
    /// KeyId.
    /// </summary>
    public class EntityProvider : DataProvider<Entity>
    {
        public EntityProvider(DbUniversal database) : base(database, "entities", "KeyId") { }
        protected override List<Entity> Cache => GlobalVars.GlobalListEntity;

        /// <summary>
        /// The highest numeric KeyId plus one.
        /// </summary>
        public string GetNextFreeCustomerId()
        {
            return Convert.ToString(Database.ExecuteScalarCommand("SELECT COALESCE(MAX(CAST(KeyId AS UNSIGNED)), 0) + 1 FROM entities"));
        }

        internal override void Refresh(object key)
        {
            base.Refresh(key);
            var stored = GlobalVars.GlobalListEntity.Find(e => e.KeyId == (string)key);
            if (stored != null)
            {
                GlobalVars.GlobalDictionaryEntities[stored.KeyId] = stored;
            }
            else
            {
                GlobalVars.GlobalDictionaryEntities.Remove((string)key);
            }
        }
    }

    /// <summary>
    /// Items, with their attribute values (colours, sizes...) and their stock per warehouse.
    /// </summary>
    public class ItemProvider : DataProvider<ItemBE>
    {
        public ItemProvider(DbUniversal database) : base(database, "items", "KeyId") { }
        protected override List<ItemBE> Cache => GlobalVars.GlobalListItemBE;

        protected override void Complete(List<ItemBE> rows, object key)
        {
            string where = key == null ? string.Empty : " WHERE ItemKeyId = @key";
            var parameters = new[] { DbUniversal.P("@key", key) };
            var values = Database.GetDataTable("SELECT Id, ItemKeyId, AttributeName, Value FROM item_attribute_values" + where + " ORDER BY Id", parameters).Rows.Cast<DataRow>().ToList();
            var stock = RowMapper.Read<ItemStockBE>(Database.GetDataTable("SELECT * FROM ItemStock" + where, parameters));
            foreach (var item in rows)
            {
                item.AttributeInfo = new ItemAttributeInfo
                {
                    Attributes = values.Where(v => (string)v["ItemKeyId"] == item.KeyId)
                        .GroupBy(v => (string)v["AttributeName"])
                        .Select(g => new ItemAttribute { Name = g.Key, Values = g.Select(v => new ItemAttributeValue { Id = Convert.ToInt32(v["Id"]), Value = (string)v["Value"] }).ToList() })
                        .ToList()
                };
                item.Stock = stock.Where(s => s.ItemKeyId == item.KeyId).ToList();
            }
        }

        /// <summary>
        /// Re-reads the cached items with these keys (after a stock movement).
        /// </summary>
        internal void Refresh(IEnumerable<string> keys)
        {
            foreach (var key in keys.Distinct())
            {
                Refresh(key);
            }
        }
    }

    public class LayoutProvider
    {
        private readonly DbUniversal _database;

        public LayoutProvider(DbUniversal database)
        {
            _database = database;
        }

        public Layout Get(Guid guid)
        {
            return RowMapper.Read<Layout>(_database.GetDataTable("SELECT * FROM layouts WHERE Guid = @guid", new[] { DbUniversal.P("@guid", guid.ToString()) })).FirstOrDefault();
        }

        /// <summary>
        /// The default layout of this type, preferring the one kept under the given path.
        /// </summary>
        public Layout GetDefaultLayout(string path, LayoutTypes type)
        {
            return RowMapper.Read<Layout>(_database.GetDataTable("SELECT * FROM layouts WHERE IsDefault = 1 AND LayoutType = @type ORDER BY Path = @path DESC, Name LIMIT 1",
                new[] { DbUniversal.P("@type", (int)type), DbUniversal.P("@path", path) })).FirstOrDefault();
        }
    }

    /// <summary>
    /// Reads the documents (sales, purchases, stock movements) kept in the documents and
    /// document_lines tables; SalesDocumentManager writes them.
    /// </summary>
    public class SalesDocumentProvider
    {
        private readonly DbUniversal _database;

        public SalesDocumentProvider(DbUniversal database)
        {
            _database = database;
        }

        /// <summary>
        /// The document with this type, series and number, or null (also for a null identifier).
        /// </summary>
        public T Get<T>(DocumentIdentifier identifier) where T : ItemTransactionDocument, new()
        {
            if (identifier == null)
            {
                return null;
            }
            var header = _database.GetDataTable("SELECT * FROM documents WHERE TypeId = @type AND SeriesId = @series AND Number = @number",
                new[] { DbUniversal.P("@type", identifier.TypeId), DbUniversal.P("@series", identifier.Series), DbUniversal.P("@number", identifier.Number) });
            if (header.Rows.Count == 0)
            {
                return null;
            }
            var row = header.Rows[0];
            string entityKey = row["EntityKeyId"] as string;
            var document = new T
            {
                Guid = (Guid)RowMapper.To(row["Guid"], typeof(Guid)),
                Type = Convert.ToInt32(row["TypeId"]),
                Series = Convert.ToInt32(row["SeriesId"]),
                Number = Convert.ToInt32(row["Number"]),
                CreateDate = Convert.ToDateTime(row["CreateDate"]),
                EntityId = entityKey,
                EntityName = row["EntityName"] as string,
                ExtraDocReference = row["ExtraDocReference"] as string,
                NetTotal = Convert.ToDecimal(row["NetTotal"]),
                TaxTotal = Convert.ToDecimal(row["TaxTotal"]),
                Total = Convert.ToDecimal(row["Total"]),
                IsVoid = Convert.ToBoolean(row["IsVoid"]),
                Address = new Address
                {
                    Line1 = row["AddressLine1"] as string,
                    Line2 = row["AddressLine2"] as string,
                    City = row["City"] as string,
                    PostalCode = row["PostalCode"] as string,
                    Country = row["Country"] as string
                }
            };
            document.TypeEntity = GlobalVars.GlobalListXConfigDocumentsTypes.Find(t => t.Id == document.Type);
            document.SeriesEntity = GlobalVars.GlobalListXConfigDocumentsSeries.Find(s => s.Id == document.Series);
            document.Currency = GlobalVars.GlobalCurrencyList.Find(c => c.KeyId == row["CurrencyKeyId"] as string);
            document.PaymentMode = GlobalVars.GlobalListPaymentMode.Find(p => p.Id == Convert.ToInt32(row["PaymentModeId"]));
            document.PaymentType = GlobalVars.GlobalListPaymentType.Find(p => p.Id == Convert.ToInt32(row["PaymentTypeId"]));
            document.SalesMan = GlobalVars.GlobalListEmployee.Find(u => u.Id == Convert.ToInt32(row["SalesmanId"]));
            document.TaxRegion = GlobalVars.GlobalListRegions.Find(r => r.Id == Convert.ToInt32(row["RegionId"]));
            if (entityKey != null && GlobalVars.GlobalDictionaryEntities.TryGetValue(entityKey, out var entity))
            {
                document.Entity = entity;
            }
            document.Account.Name = document.EntityName;
            document.LoadPlace = document.UnloadPlace = document.Address;

            var lines = _database.GetDataTable("SELECT * FROM document_lines WHERE DocumentGuid = @guid ORDER BY LineNumber", new[] { DbUniversal.P("@guid", document.Guid.ToString()) });
            document.Details = RowMapper.Read<DocumentLine>(lines);
            for (int i = 0; i < lines.Rows.Count; i++)
            {
                document.Details[i].TaxValue = new LineTax { Id = Convert.ToInt32(lines.Rows[i]["TaxId"]), Tax = Convert.ToDecimal(lines.Rows[i]["TaxRate"]) };
            }
            return document;
        }

        /// <summary>
        /// The identifier of the document of this type and series that carries this external
        /// reference, or null.
        /// </summary>
        public DocumentIdentifier AlreadyExistExtraDocReference(int typeId, int serial, string extraDocReference)
        {
            var number = _database.ExecuteScalarCommand("SELECT Number FROM documents WHERE TypeId = @type AND SeriesId = @series AND ExtraDocReference = @reference ORDER BY Number LIMIT 1",
                new[] { DbUniversal.P("@type", typeId), DbUniversal.P("@series", serial), DbUniversal.P("@reference", extraDocReference) });
            return number == null ? null : new DocumentIdentifier(typeId, serial, Convert.ToInt32(number));
        }
    }
}
