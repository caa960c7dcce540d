using System.Collections.Generic;

namespace VelvaTo.Core.Models
{
    /// <summary>
    /// A supplier, with its addresses and bank accounts.
    /// </summary>
    public class Supplier
    {
        public double SupplierID { get; set; }

        public string OrganizationName { get; set; }

        public string Email { get; set; }

        public string FederalTaxId { get; set; }

        public string AddressLine1 { get; set; }

        public string AddressLine2 { get; set; }

        public string PostalCode { get; set; }

        public string CountryID { get; set; }

        public string ProvinceID { get; set; }

        public double LocalityID { get; set; }

        public string Telephone1 { get; set; }

        public string Telephone2 { get; set; }

        public string Telephone3 { get; set; }

        public string Telephone4 { get; set; }

        public string MobileTelephone1 { get; set; }

        public string MobileTelephone2 { get; set; }

        public short ZoneID { get; set; }

        public short PaymentID { get; set; }

        public short TenderID { get; set; }

        public short EntityFiscalStatusID { get; set; }

        public Address BillingAddress { get; set; }

        public Address ShippingAddress { get; set; }

        public List<BankAccount> BankAccounts { get; set; } = new List<BankAccount>();

        /// <summary>
        /// The addresses and bank accounts as they are stored with the party.
        /// </summary>
        public PartyInfo PartyInfo { get; set; } = new PartyInfo();
    }

    /// <summary>
    /// The stored addresses and bank accounts of a party.
    /// </summary>
    public class PartyInfo
    {
        public List<PartyAddress> AddressList { get; set; } = new List<PartyAddress>();

        public List<PartyBankAccount> AccountList { get; set; } = new List<PartyBankAccount>();
    }
}
