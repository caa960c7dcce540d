// Stand-in for the XD host SDK (the point-of-sale program that hosts the add-on), written from the
// add-on's calls; not the real SDK. The entities (one per row of an XD table) and their enums.
using System;
using System.Collections.Generic;

namespace XDPeople.Entities
{
    #region Items

    /// <summary>
    /// An item (table items). GroupId 0 marks an item outside the catalogue.
    /// </summary>
    public class ItemBE
    {
        public int Id { get; set; }
        public string KeyId { get; set; }
        public string Description { get; set; }
        public int GroupId { get; set; }
        public int UnitId { get; set; }
        public int TaxGroupId { get; set; }
        public int ItemType { get; set; }
        public string BarCode { get; set; }
        public int SupplierId { get; set; }
        public decimal RetailPrice { get; set; }
        public bool Inactive { get; set; }
        public DateTime CreateDate { get; set; }
        public DateTime SyncStamp { get; set; }
        public ItemAttributeInfo AttributeInfo { get; set; } = new ItemAttributeInfo();
        public List<ItemStockBE> Stock { get; set; } = new List<ItemStockBE>();
    }

    public class ItemAttributeInfo
    {
        public List<ItemAttribute> Attributes { get; set; } = new List<ItemAttribute>();
    }

    /// <summary>
    /// An attribute of an item (e.g. "Cor", "Tamanho") with its values.
    /// </summary>
    public class ItemAttribute
    {
        public string Name { get; set; }
        public List<ItemAttributeValue> Values { get; set; } = new List<ItemAttributeValue>();
    }

    /// <summary>
    /// One value of an attribute (table item_attribute_values; Id is unique over all items).
    /// </summary>
    public class ItemAttributeValue
    {
        public int Id { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// The stock of an item in a warehouse (table ItemStock).
    /// </summary>
    public class ItemStockBE
    {
        public string ItemKeyId { get; set; }
        public int WarehouseId { get; set; }
        public decimal Quantity { get; set; }
        public DateTime LastEntrance { get; set; }
        public DateTime LastExit { get; set; }
    }

    public class ItemGroupBE
    {
        public int Id { get; set; }
        public string Description { get; set; }
        public DateTime SyncStamp { get; set; }
    }

    public class ItemUnitBE
    {
        public int Id { get; set; }
        public string Description { get; set; }
        public string Symbol { get; set; }
    }

    #endregion

    #region Configuration

    public class XConfigBE
    {
        public int Id { get; set; }
        public int RegionId { get; set; }
    }

    public class XConfigRegionBE
    {
        public int Id { get; set; }
        public string Description { get; set; }
    }

    public class XConfigCountryBE
    {
        public int Id { get; set; }
        public string KeyId { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// A tax rate (Tax is the percentage, e.g. 23).
    /// </summary>
    public class XConfigTaxesBE
    {
        public int Id { get; set; }
        public string Description { get; set; }
        public decimal Tax { get; set; }
        public int TaxGroupId { get; set; }
        public int RegionId { get; set; }
    }

    public class XConfigTaxGroupBE
    {
        public int TaxId { get; set; }
        public string Description { get; set; }
    }

    public class DocumentCurrencyBE
    {
        public string KeyId { get; set; }
        public string Description { get; set; }
        public string Symbol { get; set; }
    }

    public class PaymentModeBE
    {
        public int Id { get; set; }
        public string Description { get; set; }
    }

    public class PaymentTypeBE
    {
        public int Id { get; set; }
        public string Description { get; set; }
        public string PaymentMechanism { get; set; }
    }

    public class WarehouseBE
    {
        public int Id { get; set; }
        public string Description { get; set; }
    }

    /// <summary>
    /// A document type: KeyId is its short code (e.g. "FT"), DocumentType an EDocumentType,
    /// Instances the number of copies printed and StockEffect the stock movement of its lines
    /// (-1 out, 1 in, 0 none).
    /// </summary>
    public class XConfigDocumentTypeBE
    {
        public int Id { get; set; }
        public string KeyId { get; set; }
        public string Description { get; set; }
        public int DocumentType { get; set; }
        public int Instances { get; set; }
        public int StockEffect { get; set; }
    }

    public class XConfigDocumentSeriesBE
    {
        public int Id { get; set; }
        public string Description { get; set; }
    }

    public enum EDocumentType
    {
        Sale = 1,
        Purchase = 2,
        Stock = 3
    }

    #endregion

    #region Parties and users

    /// <summary>
    /// A customer or supplier (table entities); KeyId is its numeric id as text.
    /// </summary>
    public class Entity
    {
        public string KeyId { get; set; }
        public Guid Guid { get; set; }
        public string Name { get; set; }
        public string TaxNumber { get; set; }
        public string Email { get; set; }
        public string Address { get; set; }
        public string AddressLine2 { get; set; }
        public string City { get; set; }
        public string PostalCode { get; set; }
        public string Country { get; set; }
        public string Phone { get; set; }
        public string Mobile { get; set; }
        public bool IsCustomer { get; set; }
        public bool IsSuplier { get; set; }
        public int RegionId { get; set; }
        public int PaymentModeId { get; set; }
        public int EmployeeId { get; set; }
        public int PriceLine { get; set; }
        public bool Inactive { get; set; }
        public DateTime SyncStamp { get; set; }
    }

    /// <summary>
    /// An employee (table users).
    /// </summary>
    public class UserBE
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Email { get; set; }
        public bool Inactive { get; set; }
    }

    /// <summary>
    /// The users that stand for a role rather than a person.
    /// </summary>
    public static class User
    {
        /// <summary>
        /// The customer himself (Id 0): a document sold by him takes the first active employee.
        /// </summary>
        public static UserBE Customer { get; } = new UserBE { Id = 0, Name = "Customer" };
    }

    public class EmailSettings
    {
        public string Method { get; set; }
    }

    #endregion

    #region Documents

    /// <summary>
    /// A sale, purchase or stock document (tables documents and document_lines), identified by
    /// type, series and number.
    /// </summary>
    public abstract class ItemTransactionDocument
    {
        public Guid Guid { get; set; }
        public int Type { get; set; }
        public XConfigDocumentTypeBE TypeEntity { get; set; }
        public int Series { get; set; }
        public XConfigDocumentSeriesBE SeriesEntity { get; set; }
        public int Number { get; set; }
        public bool IsNew { get; set; }
        public bool IsVoid { get; set; }
        public DateTime CreateDate { get; set; }
        public string EntityId { get; set; }
        public Entity Entity { get; set; } = new Entity();
        public string EntityName { get; set; }
        public DocumentAccount Account { get; set; } = new DocumentAccount();
        public Address Address { get; set; }
        public Address LoadPlace { get; set; }
        public Address UnloadPlace { get; set; }
        public PaymentTypeBE PaymentType { get; set; }
        public PaymentModeBE PaymentMode { get; set; }
        public DocumentCurrencyBE Currency { get; set; }
        public UserBE SalesMan { get; set; }
        public XConfigRegionBE TaxRegion { get; set; }
        /// <summary>
        /// The outside reference of the document (e.g. the shop's order number).
        /// </summary>
        public string ExtraDocReference { get; set; }
        public List<DocumentLine> Details { get; set; } = new List<DocumentLine>();
        public decimal NetTotal { get; set; }
        public decimal TaxTotal { get; set; }
        public decimal Total { get; set; }
    }

    public class SalesDocument : ItemTransactionDocument { }

    public class PurchaseDocument : ItemTransactionDocument { }

    public class StockDocument : ItemTransactionDocument { }

    /// <summary>
    /// A document line. ItemKeyId "=" or empty makes a text-only line.
    /// </summary>
    public class DocumentLine
    {
        public Guid Guid { get; set; }
        public int LineNumber { get; set; }
        public string ItemKeyId { get; set; }
        public string Description { get; set; }
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal DiscountPercent { get; set; }
        public LinePrice Price { get; set; } = new LinePrice();
        public LineTax TaxValue { get; set; } = new LineTax();
        public int DefaultTaxId { get; set; }
        public bool IsTaxIncluded { get; set; }
        public int OriginWarehouse { get; set; }
        public decimal NetTotal { get; set; }
        public decimal TaxTotal { get; set; }
    }

    public class LinePrice
    {
        public decimal NetPrice { get; set; }
    }

    /// <summary>
    /// The tax of a line: the tax rate's Id and its percentage.
    /// </summary>
    public class LineTax
    {
        public int Id { get; set; }
        public decimal Tax { get; set; }
    }

    public class DocumentAccount
    {
        public string Name { get; set; }
    }

    public class Address
    {
        public Guid Id { get; set; }
        public string Line1 { get; set; }
        public string Line2 { get; set; }
        public string City { get; set; }
        public string Country { get; set; }
        public string PostalCode { get; set; }
        public string Coordinates { get; set; }
        public string StateOrProvince { get; set; }
    }

    public class DocumentIdentifier
    {
        public DocumentIdentifier(int typeId, int serial, int number)
        {
            TypeId = typeId;
            Series = serial;
            Number = number;
        }

        public int TypeId { get; }
        public int Series { get; }
        public int Number { get; }
    }

    #endregion

    #region Layouts

    public enum LayoutTypes
    {
        Document = 1
    }

    public enum LayoutProjectType
    {
        Report = 0,
        ZPL = 1
    }

    /// <summary>
    /// A print layout (table layouts); Path tells which kind of document it is for.
    /// </summary>
    public class Layout
    {
        public Guid Guid { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public LayoutTypes LayoutType { get; set; }
        public LayoutProjectType ContentType { get; set; }
        public bool IsDefault { get; set; }
    }

    /// <summary>
    /// The layout a terminal prints a document type with, and how many copies.
    /// </summary>
    public class DocPrintConfig
    {
        public int DocId { get; set; }
        public Guid LayoutId { get; set; }
        public string LayoutName { get; set; }
        public int NumCopies { get; set; }
    }

    #endregion
}
