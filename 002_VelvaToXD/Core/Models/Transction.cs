/*
 * Plain data classes for a document as a shop order gives it. A Transction holds its header, both
 * addresses, its totals and its own TransactionDetail lines. The classes have no behaviour, so
 * every rule on the values lies with the code that fills or reads them. Amounts here are decimal,
 * while ItemTransaction uses double, so copying between them needs explicit conversions.
 */
using System;
using System.Collections.Generic;

namespace VelvaTo.Core.Models
{
    /// <summary>
    /// A document as a shop order gives it: header, addresses, totals and lines.
    /// </summary>
    public class Transction
    {
        public Guid Guid { get; set; }

        public int ID { get; set; }

        public DateTime Date { get; set; }

        public string DocumentSerieID { get; set; }

        public string Reference { get; set; }

        public string Entity { get; set; }

        public long EntityID { get; set; }

        public string EntityEmail { get; set; }

        public Address BillingAddress { get; set; }

        public int BillingAddressID { get; set; }

        public Address ShippingAddress { get; set; }

        public int ShippingAddressID { get; set; }

        public string PriceList { get; set; }

        public string SalesmanID { get; set; }

        public string PaymentMethod { get; set; }

        public int FPID { get; set; }

        public int SequenceID { get; set; }

        public string Memo { get; set; }

        public bool MemoIsVisible { get; set; }

        public bool Shipped { get; set; }

        public bool Open { get; set; }

        /// <summary>
        /// Nullable, so a missing date stays null rather than taking DateTime.MinValue as Date
        /// does.
        /// </summary>
        public DateTime? OpenDate { get; set; }

        public DateTime? DueDate { get; set; }

        public bool TaxIncludedPrices { get; set; }

        /// <summary>
        /// Discount percentage of the document.
        /// </summary>
        public decimal Discultprc { get; set; }

        public decimal DiscountDocument { get; set; }

        public decimal TotalDocument { get; set; }

        public decimal NetTotalDocument { get; set; }

        public decimal TotalSubValueDocument { get; set; }

        /// <summary>
        /// Starts as an empty list, so a document with no lines gives a count of 0 rather than
        /// null, unless a caller sets it to null.
        /// </summary>
        public List<TransactionDetail> Lines { get; set; } = new List<TransactionDetail>();
    }

    /// <summary>
    /// A line of a Transction.
    /// </summary>
    public class TransactionDetail
    {
        public string ItemID { get; set; }

        public string ItemDescription { get; set; }

        /// <summary>
        /// An int, while ItemTransactionDetail.WarehouseID is a short; an unchecked cast wraps
        /// large ids, e.g. 40000 becomes -25536.
        /// </summary>
        public int WarehouseID { get; set; }

        public decimal Qty { get; set; }

        public decimal ItemPrice { get; set; }

        public decimal ItemPriceWithoutTaxes { get; set; }

        public decimal ItemSubTotalPrice { get; set; }

        public decimal ItemSubTotalPriceCur { get; set; }

        public decimal PriceWithoutTax { get; set; }

        public decimal PriceWithoutTaxCur { get; set; }

        public decimal Discount { get; set; }

        public string TaxID { get; set; }

        public decimal TaxPercentage { get; set; }

        public decimal AgentCommission { get; set; }
    }
}
