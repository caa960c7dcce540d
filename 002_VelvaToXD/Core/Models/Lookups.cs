using System;

namespace VelvaTo.Core.Models
{
    /// <summary>
    /// A country.
    /// </summary>
    public class Country
    {
        public string CountryID { get; set; }
    }

    /// <summary>
    /// A currency.
    /// </summary>
    public class Currency
    {
        public string CurrencyID { get; set; }
    }

    /// <summary>
    /// A tax zone (region).
    /// </summary>
    public class Zone
    {
        public short ZoneID { get; set; }
    }

    /// <summary>
    /// A payment mode.
    /// </summary>
    public class Payment
    {
        public short PaymentID { get; set; }
    }

    /// <summary>
    /// A salesman (an employee of the back office).
    /// </summary>
    public class Salesman
    {
        public double SalesmanID { get; set; }
    }

    /// <summary>
    /// A tax of the tax table.
    /// </summary>
    public class TaxTable
    {
        public short TaxSequenceID { get; set; }
    }

    /// <summary>
    /// A tax group.
    /// </summary>
    public class TaxGroup
    {
        public short TaxGroupID { get; set; }
    }

    /// <summary>
    /// A taxable group, the tax group an item is sold under.
    /// </summary>
    public class TaxableGroup
    {
        public short TaxableGroupID { get; set; }
    }

    /// <summary>
    /// A unit of measure.
    /// </summary>
    public class UnitOfMeasure
    {
        public string UnitOfMeasureID { get; set; }
    }

    /// <summary>
    /// A colour.
    /// </summary>
    public class Color
    {
        public int ColorID { get; set; }

        public string Description { get; set; }
    }

    /// <summary>
    /// A size.
    /// </summary>
    public class Size
    {
        public int SizeID { get; set; }

        public string Description { get; set; }
    }

    /// <summary>
    /// An item selling price.
    /// </summary>
    public class SalePrice
    {
    }

    /// <summary>
    /// A province of a country.
    /// </summary>
    public class ProvinceCode
    {
        public string ProvinceID { get; set; }

        public string CountryID { get; set; }

        public string ProvinceName { get; set; }

        /// <summary>
        /// Date of the last change.
        /// </summary>
        public DateTime DtAlt { get; set; }
    }

    /// <summary>
    /// A locality of a country.
    /// </summary>
    public class LocalityCode
    {
        public long LocalityID { get; set; }

        public string CountryID { get; set; }

        public string LocalityName { get; set; }

        /// <summary>
        /// Date of the last change.
        /// </summary>
        public DateTime DtAlt { get; set; }
    }

    /// <summary>
    /// A barcode of an item (with colour and size) as the point of sale reads it.
    /// </summary>
    public class POSIdentity
    {
        public string POSItemID { get; set; }

        public string ItemID { get; set; }

        public int ColorID { get; set; }

        public int SizeID { get; set; }
    }
}
