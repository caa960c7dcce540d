using System;
using Newtonsoft.Json;

namespace VelvaTo.Core.Models
{
    /// <summary>
    /// A shop order ready to be imported: the document with its customer, supplier and party
    /// data, and the order it came from.
    /// </summary>
    public class ItemTransactionGroup
    {
        public ItemTransaction ItemTransaction { get; set; }

        /// <summary>
        /// ItemTransaction under the name the order readers give it.
        /// </summary>
        [JsonIgnore]
        public ItemTransaction itemTransaction
        {
            get { return ItemTransaction; }
            set { ItemTransaction = value; }
        }

        public Customer Customer { get; set; } = new Customer();

        public Supplier Supplier { get; set; } = new Supplier();

        public string PartyOrganizationName { get; set; }

        public string PartyAddressLine1 { get; set; }

        public string PartyAddressLine2 { get; set; }

        public string PartyPostalCode { get; set; }

        public string PartyFederalTaxID { get; set; }

        public double PaymentDiscountPercent1 { get; set; }

        public double TotalAmount { get; set; }

        /// <summary>
        /// The order's id in the shop.
        /// </summary>
        public string ExternalID { get; set; }

        /// <summary>
        /// What the shop needs, besides ExternalID, to tag the order.
        /// </summary>
        public object ExternalObject { get; set; }

        public ItemRefunds[] refunds { get; set; }
    }

    /// <summary>
    /// A refund of a shop order: which order lines it refunds and when.
    /// </summary>
    public class ItemRefunds
    {
        public string refundId { get; set; }

        public string[] orderLineItemRefunds { get; set; }

        public DateTime createdAt { get; set; }
    }
}
