using VelvaTo.Sage50c.EF;
using System;

namespace SmartShop.Core.Models
{
    /// <summary>
    /// Carries a sync log entry to event handlers. The entry is fixed at construction.
    /// </summary>
    public class SyncLogEventArgs : EventArgs
    {
        public UX_SD_SyncLogs SyncLog { get; }

        public SyncLogEventArgs(UX_SD_SyncLogs syncLog)
        {
            SyncLog = syncLog;
        }
    }
}
