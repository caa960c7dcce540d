/*
 * Records the messages for one entity in a sync, keyed by an integer; adding a duplicate key with
 * Add throws, while the indexer overwrites.
 */
using System;
using System.Collections.Generic;

namespace SmartShop.Core.Models
{
    public class SyncLogDetail
    {
        public string Entity { get; set; }

        public string EntityID { get; set; }

        public DateTime TimeStamp { get; set; }

        public Dictionary<int, string> Messages { get; set; } = new Dictionary<int, string>();
    }
}
