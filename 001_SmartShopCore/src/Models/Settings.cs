/*
 * Root of a profile's configuration, tying together the store connection, FTP, extra data, export,
 * import and sync sections. Each section is created with the instance, so a new Settings starts
 * with no null section, while Profile starts null. StoreID defaults to 1 and Active to true.
 */
using System.Collections.Generic;

namespace SmartShop.Core.Models
{
    public class Settings
    {
        public string Profile { get; set; }

        public bool Debug { get; set; }

        public int StoreID { get; set; } = 1;

        public StoreSettings Store { get; set; } = new StoreSettings();

        public FTPSettings FTP { get; set; } = new FTPSettings();

        public List<ExtraData> ExtraData { get; set; } = new List<ExtraData>();

        public ExportSettings Export { get; set; } = new ExportSettings();

        public ImportSettigs Import { get; set; } = new ImportSettigs();

        public SyncSettings Sync { get; set; } = new SyncSettings();

        public bool Active { get; set; } = true;
    }
}
