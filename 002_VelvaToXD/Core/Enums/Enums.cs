namespace VelvaTo.Core.Enums
{
    /// <summary>
    /// The framework's enums, nested so that "using static VelvaTo.Core.Enums.Enums" brings them all.
    /// </summary>
    public static class Enums
    {
        /// <summary>
        /// Kind of an item transaction: Invoice for customer documents, Bill for supplier documents.
        /// </summary>
        public enum DocumentTypeEnum
        {
            Unknown,
            Invoice,
            Bill
        }

        /// <summary>
        /// Which of a party's addresses a party address is.
        /// </summary>
        public enum AddressTypeEnum
        {
            BillTo,
            ShipTo
        }

        /// <summary>
        /// Address numbers of a party's billing and shipping addresses.
        /// </summary>
        public enum AddressId
        {
            BillTo = 1,
            ShipTo = 2
        }

        /// <summary>
        /// How e-mail is sent. SMTP_WITHOUT_USERNAME is the default when the settings name no method.
        /// </summary>
        public enum EmailMethod
        {
            SMTP_WITHOUT_USERNAME
        }

        /// <summary>
        /// Kind of document read by the v3 ItemTransaction and StockTransaction routes.
        /// </summary>
        public enum TransactionType
        {
            Sale,
            Purchase,
            Stock
        }

        /// <summary>
        /// Entities whose changes since a date the Changes route lists.
        /// </summary>
        public enum ChangesEntityType
        {
            Customer,
            Supplier,
            Item,
            Family,
            Country,
            ProvinceCode,
            LocalityCode,
            Currency,
            Warehouse,
            ItemSellingPrice
        }

        /// <summary>
        /// Product categories as the tax file (SAF-T) knows them: products, services, others, special
        /// consumption taxes and other taxes.
        /// </summary>
        public enum ProductCategory
        {
            Product,
            Service,
            Other,
            SpecialConsumptionTax,
            Tax
        }

        /// <summary>
        /// Kind of tax file (SAF-T).
        /// </summary>
        public enum SaftTypeEnum
        {
            SalesReceived
        }

        /// <summary>
        /// Transmission status of the documents put in a tax file (SAF-T).
        /// </summary>
        public enum TransmissionStatusEnum
        {
            Considered
        }

        /// <summary>
        /// How a request body is sent: JSON text or form data.
        /// </summary>
        public enum RequestFormat
        {
            Json,
            Formdata
        }

        /// <summary>
        /// What a customer's credit limit applies to.
        /// </summary>
        public enum CustomerLimitType
        {
            OutStandingBalance
        }
    }
}
