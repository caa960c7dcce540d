using System;

namespace VelvaTo.Core.Models
{
    /// <summary>
    /// A means of payment.
    /// </summary>
    public class Tender
    {
        public short TenderID { get; set; }
    }

    /// <summary>
    /// A payment of a document.
    /// </summary>
    public class TenderLineItem
    {
        public int LineID { get; set; }

        public short TenderID { get; set; }

        public Tender Tender { get; set; }

        public double Amount { get; set; }

        /// <summary>
        /// The amount in the document's currency (Moeda).
        /// </summary>
        public decimal ValueMoeda { get; set; }

        public string Moeda { get; set; }

        public string TransDocument { get; set; }

        public string TransSerial { get; set; }

        /// <summary>
        /// "C" for a customer.
        /// </summary>
        public string EntityType { get; set; }

        public string EntityID { get; set; }

        public string EntityName { get; set; }

        public DateTimeOffset CreateDate { get; set; }

        public DateTimeOffset TransDate { get; set; }

        public DateTimeOffset UpdateDate { get; set; }

        public int CreateUserID { get; set; }

        public int UpdateUserID { get; set; }
    }
}
