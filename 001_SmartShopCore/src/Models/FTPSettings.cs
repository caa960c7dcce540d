/*
 * Holds the FTP upload settings: an upload switch, a server, user and password that each carry a
 * RequiredIf attribute tied to UploadToServer being true, and a required URL.
 */
using SmartShop.Core.Filters;
using System.ComponentModel.DataAnnotations;

namespace SmartShop.Core.Models
{
    public class FTPSettings
    {

        [Required]
        public bool UploadToServer { get; set; }

        [RequiredIf("UploadToServer", true)]
        public string Server { get; set; } = string.Empty;

        [RequiredIf("UploadToServer", true)]
        public string User { get; set; } = string.Empty;

        [RequiredIf("UploadToServer", true)]
        public string Password { get; set; } = string.Empty;

        [Required]
        public string URL { get; set; } = string.Empty;

    }
}
