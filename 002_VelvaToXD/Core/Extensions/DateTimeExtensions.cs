using System;

namespace VelvaTo.Core.Extensions
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// The first day of the date's month, at midnight.
        /// </summary>
        public static DateTime ToStartMonth(this DateTime date)
        {
            return new DateTime(date.Year, date.Month, 1, 0, 0, 0, date.Kind);
        }

        /// <summary>
        /// The last day of the date's month, at midnight. For example, any day of February 2024 gives
        /// 29 February 2024.
        /// </summary>
        public static DateTime ToEndMonth(this DateTime date)
        {
            return new DateTime(date.Year, date.Month, DateTime.DaysInMonth(date.Year, date.Month), 0, 0, 0, date.Kind);
        }
    }
}
