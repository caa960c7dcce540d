using System;

namespace VelvaTo.XD.Utilities
{
    /// <summary>
    /// Date helpers for the document filters of the shop sync.
    /// </summary>
    public static class DateTimeUtility
    {
        /// <summary>
        /// Which end of a date window a filter date is. DocumentsToSyncNew is the start of the window
        /// of new documents to sync, so it is the same value as Start.
        /// </summary>
        public enum DateFilterType
        {
            Start,
            End,
            DocumentsToSyncNew = Start
        }

        /// <summary>
        /// Moves the date to the first moment of its day for a start and to the last second of its
        /// day for an end, so a window from 2024-03-05 to 2024-03-07 takes both days in full. Null
        /// stays null.
        /// </summary>
        public static DateTime? ChangeTimeByFilterType(DateTime? date, DateFilterType dateFilterType)
        {
            if (!date.HasValue) return null;

            return dateFilterType == DateFilterType.End
                ? date.Value.Date.AddDays(1).AddSeconds(-1)
                : date.Value.Date;
        }
    }
}
