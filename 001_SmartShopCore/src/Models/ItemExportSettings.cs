/*
 * Holds the rules for exporting items: the image folder and file-name masks, switches for
 * mandatory content and stock, the language, price lines, warehouses and publishing flags. The
 * masks default to brace tokens such as {itemID}, {position} and {colorID}. WarehouseRelation
 * pairs a location string with its own list of warehouse IDs, alongside the flat WarehouseIDs
 * list.
 */
using SmartShop.Core.Filters;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace SmartShop.Core.Models
{
    public class ItemExportSettings
    {
        /// <summary>
        /// Has no initializer, unlike the image folder in the family settings, so it is null until
        /// a value is set.
        /// </summary>
        public string ImagesFolderPath { get; set; }

        public string PrimaryImageFileNameMask { get; set; } = "{itemID}_{position}";

        public string OtherImageFileNameMask { get; set; } = "{itemID}_*";

        /// <summary>
        /// Puts a {colorID} token between the item and position tokens of the primary mask.
        /// </summary>
        public string VariantsImageFileNameMask { get; set; } = "{itemID}_{colorID}_{position}";

        public bool PrimaryImageFileNameMaskRemoveFromVariants { get; set; }

        /// <summary>
        /// Separates a primary image's base name from its copy number ("A1_2" is a copy of "A1"),
        /// for PrimaryImageFileNameMaskRemoveFromVariants.
        /// </summary>
        public string PrimaryImageFileNameMaskCopyNumberChar { get; set; } = "_";

        public string ImageFileNameInvalidCharReplacement { get; set; } = string.Empty;

        [Required]
        public bool DeleteUponRuleViolation { get; set; }

        [Required]
        public bool MandatoryExportToTouch { get; set; }

        [Required]
        public bool MandatoryPrimaryImage { get; set; }

        [Required]
        public bool MandatoryPositiveStock { get; set; }

        [Required]
        public string LanguageID { get; set; } = "PTG";

        [Required]
        public bool DeleteProductMetafieldsOnUpdate { get; set; } = true;

        [Required]
        public bool UsePhysicalStock { get; set; }

        [Required]
        public int PriceLineID { get; set; } = 1;

        [Required]
        public int SalePriceLineID { get; set; } = 2;

        /// <summary>
        /// Starts as an empty list, and a Required check on a non-null list passes even when it has
        /// no entries.
        /// </summary>
        [Required]
        public List<int> WarehouseIDs { get; set; } = new List<int>();

        [Required]
        public bool TaxIncludedPrice { get; set; } = true;

        [Required]
        public bool UseCustomWindowsOrder { get; set; } = true;

        [Required]
        public bool HiddenItemsAsPrivate { get; set; }

        [Required]
        public bool PublishToChannels { get; set; } = true;

        [Required]
        public List<WarehouseRelation> WarehouseRelation { get; set; } = new List<WarehouseRelation>();
    }

    public class WarehouseRelation
    {
        [Required]
        public string location { get; set; }

        /// <summary>
        /// Has no initializer, so a relation read without this key leaves it null, unlike the lists
        /// of ItemExportSettings.
        /// </summary>
        [Required]
        public List<int> WarehouseIDs { get; set; }
    }

}
