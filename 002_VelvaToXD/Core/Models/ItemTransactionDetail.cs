namespace VelvaTo.Core.Models
{
    /// <summary>
    /// A line of a document.
    /// </summary>
    public class ItemTransactionDetail
    {
        public string ItemID { get; set; }

        public string Description { get; set; }

        public short ColorID { get; set; }

        public short SizeID { get; set; }

        public double SupplierID { get; set; }

        public double Quantity { get; set; }

        public double StockUnits { get; set; }

        public double PackQuantity { get; set; }

        public string UnitOfSaleID { get; set; }

        public double UnitPrice { get; set; }

        public double DiscountPercent { get; set; }

        public double DiscountValue { get; set; }

        public short TaxableGroupID { get; set; }

        public double TaxRate { get; set; }

        public string TaxExemptionReasonCode { get; set; }

        public short WarehouseID { get; set; }
    }

    /// <summary>
    /// A discount line of a document, e.g. a shipping discount.
    /// </summary>
    public class Discount
    {
        public string ItemID { get; set; }

        /// <summary>
        /// "P" for a percentage, "V" for a value.
        /// </summary>
        public string DiscountType { get; set; }

        public double DiscountValue { get; set; }

        public string LineStatus { get; set; }

        public short ReasonCodeID { get; set; }

        public string ReasonDescription { get; set; }

        public string ReasonDocumentID { get; set; }
    }
}
