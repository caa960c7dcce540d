/*
 * Holds the export rules for families: three required switches, an image folder, and a file-name
 * mask whose default is the single token {familyID}.
 */
using SmartShop.Core.Filters;
using System.ComponentModel.DataAnnotations;

namespace SmartShop.Core.Models
{
    public class FamilyExportSettings
    {

        [Required]
        public bool DeleteUponRuleViolation { get; set; }

        [Required]
        public bool MandatoryExportToTouch { get; set; }

        [Required]
        public bool MandatoryImage { get; set; }

        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        public string ImagesFolderPath { get; set; } = string.Empty;

        public string ImageFileNameMask { get; set; } = "{familyID}";

    }
}
