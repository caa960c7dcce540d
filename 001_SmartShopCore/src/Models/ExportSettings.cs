/*
 * Groups family and item export settings, each created along with its owner.
 */
namespace SmartShop.Core.Models
{
    public class ExportSettings
    {
        public FamilyExportSettings Family { get; set; } = new FamilyExportSettings();

        public ItemExportSettings Item { get; set; } = new ItemExportSettings();
    }
}
