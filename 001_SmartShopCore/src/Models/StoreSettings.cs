/*
 * Holds the store connection: its type, defaulting to SHOPIFY, the URL, three generic access
 * fields, the security protocol, request logging, token retrieval and an optional cache level.
 */
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Net.Cache;

namespace SmartShop.Core.Models
{
    public class StoreSettings
    {
        [Required]
        public string Type { get; set; } = "SHOPIFY";

        [Required]
        public string URL { get; set; } = string.Empty;

        public string AccessField1 { get; set; } = string.Empty;

        public string AccessField2 { get; set; } = string.Empty;

        public string AccessField3 { get; set; } = string.Empty;

        /// <summary>
        /// Holds the enum's zero value when left unset.
        /// </summary>
        public SecurityProtocolType SecurityProtocol { get; set; }

        public bool LogRequests { get; set; }

        public bool GetAccessToken { get; set; }

        /// <summary>
        /// Nullable, so no cache level is configured until one is set.
        /// </summary>
        public RequestCacheLevel? DefaultCachePolicy { get; set; }
    }
}
