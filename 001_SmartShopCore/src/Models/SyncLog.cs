/*
 * Records one sync run: its ID, start and finish times and the entity names it covered; Finish
 * stays DateTime.MinValue until it is set.
 */
using System;
using System.Collections.Generic;

namespace SmartShop.Core.Models
{
    public class SyncLog
    {
        public int ID { get; set; }

        public DateTime Start { get; set; }

        public DateTime Finish { get; set; }

        public List<string> Entities { get; set; } = new List<string>();

    }
}
