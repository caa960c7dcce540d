using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace VelvaTo.Core.Models
{
    /// <summary>
    /// A sales, purchase or stock document: header, party, lines, discounts and payments.
    /// </summary>
    public class ItemTransaction
    {
        public string TransDocument { get; set; }

        public string TransSerial { get; set; }

        public double TransDocNumber { get; set; }

        /// <summary>
        /// The customer's or supplier's id, as text.
        /// </summary>
        public string PartyID { get; set; }

        public string PartyOrganizationName { get; set; }

        public string PartyAddressLine1 { get; set; }

        public string PartyAddressLine2 { get; set; }

        public string PartyPostalCode { get; set; }

        public string PartyCountryID { get; set; }

        public string ContractReferenceNumber { get; set; }

        /// <summary>
        /// The reference in the form an earlier version wrote it.
        /// </summary>
        public string ContractReferenceNumberOld { get; set; }

        public short DefaultWarehouse { get; set; }

        public short TenderID { get; set; }

        public Tender Tender { get; set; }

        public bool TransactionTaxIncluded { get; set; }

        public string CurrencyID { get; set; }

        public Currency BaseCurrency { get; set; }

        public double SalesmanID { get; set; }

        public Salesman Salesman { get; set; }

        public string Comments { get; set; }

        public string OriginatingON { get; set; }

        public DateTime CreateDate { get; set; }

        public DateTime InvoiceDate { get; set; }

        public DateTime ActualDeliveryDate { get; set; }

        public DateTime DeferredPaymentDate { get; set; }

        public DateTime SystemEntryDate { get; set; }

        public double TotalAmount { get; set; }

        public double TotalFreightAmountWithTax { get; set; }

        public string LoadPlaceAddressLine1 { get; set; }

        public string LoadPlaceAddressLine2 { get; set; }

        public string LoadPlacePostalCode { get; set; }

        public PartyAddress LoadPlaceAddress { get; set; }

        public string UnloadPlaceAddressLine1 { get; set; }

        public string UnloadPlaceAddressLine2 { get; set; }

        public string UnloadPlacePostalCode { get; set; }

        public string UnloadPlaceCountryID { get; set; }

        /// <summary>
        /// The print action to take once the document is saved; null for none.
        /// </summary>
        public int? ActionPrint { get; set; }

        public List<ItemTransactionDetail> Details { get; set; } = new List<ItemTransactionDetail>();

        public List<Discount> DiscountsTransactions { get; set; } = new List<Discount>();

        public List<TenderLineItem> TenderLineItem { get; set; } = new List<TenderLineItem>();

        /// <summary>
        /// TenderLineItem under the name the prepared document's JSON gives it. Read from JSON
        /// only; TenderLineItem is the one written.
        /// </summary>
        public List<TenderLineItem> TenderLineItems
        {
            get { return TenderLineItem; }
            set { TenderLineItem = value; }
        }

        /// <summary>
        /// The document as a shop order gives it.
        /// </summary>
        public Transction Transaction { get; set; }

        public bool ShouldSerializeTenderLineItems()
        {
            return false;
        }
    }
}
