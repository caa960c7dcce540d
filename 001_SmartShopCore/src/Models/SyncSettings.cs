/*
 * Holds which parts of the sync run and where each resumes: switches for families, items, images,
 * variants, stocks, prices, extra data, documents and item binding, with a last-sync time where
 * one applies, plus document filters and paging limits. Several older switches are marked Obsolete
 * in favour of V2 ones; using them from C# gives compiler warnings only, since no Obsolete
 * attribute here passes the error flag.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace SmartShop.Core.Models
{
    public class SyncSettings
    {
        [Required]
        public string FilesFolderPath { get; set; } = string.Empty;

        public bool BindItems { get; set; }

        public bool SyncFamilies { get; set; }

        /// <summary>
        /// Evaluated for each instance as it is constructed, in local time, so it lands twenty
        /// years before that moment; the other sync times here work the same way.
        /// </summary>
        public DateTime FamiliesSyncTime { get; set; } = DateTime.Now.AddYears(-20);

        public bool SyncItems { get; set; }

        public bool SyncImages { get; set; }

        public DateTime ItemsSyncTime { get; set; } = DateTime.Now.AddYears(-20);

        public bool SyncVariants { get; set; }

        public bool SyncVariantsBatch { get; set; }

        [Obsolete("SyncStocks is deprecated, please use SyncStocksV2 instead.")]
        public bool SyncStocks { get; set; }

        public bool SyncStocksV2 { get; set; }

        public bool SyncStocksV2LogQuery { get; set; }

        public bool SyncStocksFull { get; set; }

        public bool VariantsManageStockOnlyWithStockSync { get; set; }

        [Obsolete("SyncPrices is deprecated, please use SyncPrices instead.")]
        public bool SyncPrices { get; set; }

        public bool SyncPricesV2 { get; set; }

        public bool SyncExtraData { get; set; }

        public DateTime ExtraDataSyncTime { get; set; } = DateTime.Now.AddYears(-20);

        [Obsolete("SyncDocuments is deprecated, please use SyncDocumentsV2 instead.")]
        public bool SyncDocuments { get; set; }

        public bool SyncDocumentsV2 { get; set; }

        public int DocumentsSyncMaxOrders { get; set; } = 250;

        public bool SyncStoreCheck { get; set; }

        public DateTime DocumentsSyncTime { get; set; } = DateTime.Now.AddYears(-20);

        public bool SyncDocumentsDisableTagging { get; set; }

        /// <summary>
        /// Null when no lower bound is set, as is the end filter below when it has no upper bound.
        /// </summary>
        public DateTime? DocumentsSyncFilterDateStart { get; set; }

        public DateTime? DocumentsSyncFilterDateEnd { get; set; }

        public DateTime BindItemsSyncTime { get; set; } = DateTime.Now.AddYears(-20);

        public int LimitStart { get; set; }

        public int LimitNumber { get; set; } = 100;
    }
}
