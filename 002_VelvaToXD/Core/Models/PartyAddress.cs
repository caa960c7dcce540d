using static VelvaTo.Core.Enums.Enums;

namespace VelvaTo.Core.Models
{
    /// <summary>
    /// An address stored with a party (billing, shipping) or a document's load place.
    /// </summary>
    public class PartyAddress
    {
        public int AddressID { get; set; }

        public AddressTypeEnum AddressType { get; set; }

        public string AddressLine1 { get; set; }

        public string AddressLine2 { get; set; }

        public string PostalCode { get; set; }

        public string CountryID { get; set; }
    }
}
