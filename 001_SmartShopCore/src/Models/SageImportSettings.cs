/*
 * Holds the defaults used when importing store data into Sage: the document type and series,
 * switches for creating or patching missing items, customers and suppliers, and fallback IDs for
 * fiscal status, salesman, zone, carrier, payment, tender, warehouse and price line. Most of these
 * IDs are short and default to 1, while the new-item family and supplier IDs are int.
 */
namespace SmartShop.Core.Models
{
    public class SageImportSettings
    {
        public string TransDocument { get; set; } = string.Empty;

        public string TransSerial { get; set; } = string.Empty;

        public bool CreateDocIgnoringParty { get; set; }

        public bool CreateNonExistingItems { get; set; } = true;

        public short EntityFiscalStatusID { get; set; } = 1;

        public int NewItemFamilyID { get; set; } = 1;

        public int NewItemSupplierID { get; set; } = 1;

        public bool CreateNonExistingCustomers { get; set; } = true;

        public bool ForceLoadPlace { get; set; }

        public bool TransactionTaxIncluded { get; set; } = true;

        public short SalesmanID { get; set; } = 1;

        public short ZoneID { get; set; } = 1;

        public short CarrierID { get; set; } = 1;

        public short PaymentID { get; set; } = 1;

        public short TenderID { get; set; } = 1;

        public short WarehouseID { get; set; } = 1;

        public short PriceLineID { get; set; } = 1;

        public bool UseSmartVariants { get; set; } = true;

        public bool ReplaceSKUByItemIDViaPOSIdentity { get; set; }

        /// <summary>
        /// A string rather than a switch, though it shares the POSIdentity wording with
        /// ReplaceSKUByItemIDViaPOSIdentity; empty by default.
        /// </summary>
        public string UsePOSIdentity { get; set; } = string.Empty;

        public bool RecalculateStock { get; set; }

        public bool UseBarcodeToBindItems { get; set; }

        public bool UseForeignTaxRate { get; set; } = true;

        /// <summary>
        /// Nullable, so it stays null unless a value is given, unlike the ID fields that default to
        /// 1.
        /// </summary>
        public int? ActionPrint { get; set; }

        public bool PatchCustomer { get; set; }

        public bool PatchSupplier { get; set; }

        public bool DoNotUseForeignTaxRateAndIgnoreVAT { get; set; }

        public bool LogTransactionBeforeSaving { get; set; }

        /// <summary>
        /// The item, reason code and document of the discount lines written for the shipping
        /// taxes of an order.
        /// </summary>
        public string ShippingItemID { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to 0, while the other short IDs here start at 1.
        /// </summary>
        public short ShippingReasonCodeID { get; set; }

        public string ShippingDiscountDocID { get; set; } = string.Empty;

    }

}
