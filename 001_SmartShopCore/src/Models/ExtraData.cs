using System.ComponentModel.DataAnnotations;

namespace SmartShop.Core.Models
{
    public class ExtraData
    {
        [Required]
        public string SageType { get; set; }

        [Required]
        public string SageID { get; set; }

        private string _storeType;

        [Required]
        public string StoreType
        {
            // Never returns null; an unset value reads as an empty string, so it can be compared
            // or upper-cased safely.
            get { return _storeType ?? string.Empty; }
            set { _storeType = value; }
        }

        [Required]
        public string StoreTypeName { get; set; }

        [Required]
        public string StoreTypeType { get; set; }

        [Required]
        public string Comments { get; set; }

        /// <summary>
        /// The document value the connectors map through this entry when they import orders
        /// (e.g. "TransSerial", "TenderID", "DefaultWarehouse").
        /// </summary>
        public string Entity { get; set; }

        /// <summary>
        /// Defaults to true, so an entry runs during the main extra data execution unless turned
        /// off.
        /// </summary>
        [Required]
        public bool RunAtMainExtraDataExecution { get; set; } = true;
    }
}
