using System;
using System.Collections.Generic;

namespace VelvaTo.Core.Models
{
    /// <summary>
    /// An item of the back office, with its names, colours, sizes, prices and stock.
    /// </summary>
    public class Item
    {
        public string ItemID { get; set; }

        public int ItemType { get; set; }

        public string Description { get; set; }

        public string BarCode { get; set; }

        public int SupplierID { get; set; }

        public short TaxableGroupID { get; set; }

        /// <summary>
        /// Null when the item has no family.
        /// </summary>
        public int? FamilyID { get; set; }

        public Family Family { get; set; }

        public int ItemFirstGroupID { get; set; }

        public int ItemSecondGroupID { get; set; }

        public int ItemThirdGroupID { get; set; }

        public bool ExportToTouch { get; set; }

        public bool StockManagement { get; set; }

        public string ItemPictureName { get; set; }

        public double UnitPrice { get; set; }

        public double TaxIncludedPrice { get; set; }

        public double GrossWeight { get; set; }

        public double MeasureDepth { get; set; }

        public double MeasureWidth { get; set; }

        public double MeasureLength { get; set; }

        public string OriginCountryID { get; set; }

        public string IntraStatCN { get; set; }

        public DateTime CreateDate { get; set; }

        /// <summary>
        /// Date of the last change.
        /// </summary>
        public DateTime DtAlt { get; set; }

        public List<ItemName> ItemNames { get; set; } = new List<ItemName>();

        public List<ItemColor> ItemColors { get; set; } = new List<ItemColor>();

        public List<ItemSize> ItemSizes { get; set; } = new List<ItemSize>();

        /// <summary>
        /// One row per item, colour, size and warehouse.
        /// </summary>
        public List<ItemWarehouseStock> Stock { get; set; } = new List<ItemWarehouseStock>();
    }

    /// <summary>
    /// The item's name in one language.
    /// </summary>
    public class ItemName
    {
        public string LanguageID { get; set; }

        public string Description { get; set; }

        public string ShortDescription { get; set; }
    }

    /// <summary>
    /// A colour the item comes in.
    /// </summary>
    public class ItemColor
    {
        public int ColorID { get; set; }

        public Color Color { get; set; }

        public int SequenceNumber { get; set; }
    }

    /// <summary>
    /// A size the item comes in.
    /// </summary>
    public class ItemSize
    {
        public int SizeID { get; set; }

        public Size Size { get; set; }

        public int SequenceNumber { get; set; }
    }

    /// <summary>
    /// Stock of an item (colour and size, 0 when none) in one warehouse.
    /// </summary>
    public class ItemWarehouseStock
    {
        public string ItemID { get; set; }

        public int ColorID { get; set; }

        public int SizeID { get; set; }

        public int WarehouseID { get; set; }

        public double PhysicalQty { get; set; }

        public double AvailableQty { get; set; }
    }
}
