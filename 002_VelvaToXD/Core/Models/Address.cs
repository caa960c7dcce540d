using System.Collections.Generic;

namespace VelvaTo.Core.Models
{
    /// <summary>
    /// An address given with a document or a party: the party fields (AddressLine1, PostalCode,
    /// CountryID...) or the shop order fields (Name, Lines, PostCode, CountryCode...).
    /// </summary>
    public class Address
    {
        public string OrganizationName { get; set; }

        public string AddressLine1 { get; set; }

        public string AddressLine2 { get; set; }

        public string PostalCode { get; set; }

        public string City { get; set; }

        public string CountryID { get; set; }

        public string Email { get; set; }

        public string FederalTaxId { get; set; }

        public string MobileTelephone1 { get; set; }

        public string Name { get; set; }

        public string Company { get; set; }

        public List<string> Lines { get; set; } = new List<string>();

        public string AdditionalInfo { get; set; }

        public string State { get; set; }

        public string PostCode { get; set; }

        public string Country { get; set; }

        public string CountryCode { get; set; }

        public string Telephone { get; set; }

        public string Mobile { get; set; }
    }
}
