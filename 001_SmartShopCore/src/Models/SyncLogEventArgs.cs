/*
 * Event data carrying one sync log record, set once through the constructor.
 */
using VelvaTo.Core.Models;
using System;

namespace SmartShop.Core.Models
{
    public class SyncLogEventArgs : EventArgs
    {
        public UX_SD_SyncLogsModel SyncLog { get; }

        public SyncLogEventArgs(UX_SD_SyncLogsModel syncLog)
        {
            SyncLog = syncLog;
        }
    }
}
