using System;

namespace VelvaTo.Core.Models
{
    /// <summary>
    /// A row of UX_SD_SyncLogs: one sync log line (Key1 "SHOP", Key2 the sync id).
    /// </summary>
    public class UX_SD_SyncLogsModel
    {
        public string Key1 { get; set; }

        public string Key2 { get; set; }

        public string Entity { get; set; }

        public string EntityID { get; set; }

        public string Value { get; set; }

        public DateTime DtAlt { get; set; }
    }
}
