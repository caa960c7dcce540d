/*
 * Groups the Sage and store import settings, both created with each instance so neither starts
 * null.
 */
namespace SmartShop.Core.Models
{
    public class ImportSettigs
    {
        public SageImportSettings Sage { get; set; } = new SageImportSettings();

        public StoreImportSettings Store { get; set; } = new StoreImportSettings();
    }
}
