using System;
using System.Collections.Generic;

namespace SmartShop.Core.HelpersNew
{
    /// <summary>
    /// Orders image file paths as a person reads them: runs of digits compare by their number, so
    /// "A1_2.jpg" comes before "A1_10.jpg"; the other text compares ignoring case.
    /// </summary>
    public class CustomComparer : IComparer<string>
    {
        public int Compare(string x, string y)
        {
            if (x == null || y == null)
                return x == null ? (y == null ? 0 : -1) : 1;

            int i = 0, j = 0;
            while (i < x.Length && j < y.Length)
            {
                bool digits = char.IsDigit(x[i]);
                if (digits != char.IsDigit(y[j]))
                    return string.Compare(x.Substring(i), y.Substring(j), StringComparison.OrdinalIgnoreCase);

                string xRun = ReadRun(x, ref i, digits);
                string yRun = ReadRun(y, ref j, digits);

                int result;
                if (digits)
                {
                    xRun = xRun.TrimStart('0');
                    yRun = yRun.TrimStart('0');
                    result = xRun.Length != yRun.Length ? xRun.Length.CompareTo(yRun.Length) : string.CompareOrdinal(xRun, yRun);
                }
                else
                {
                    result = string.Compare(xRun, yRun, StringComparison.OrdinalIgnoreCase);
                }

                if (result != 0)
                    return result;
            }

            return (x.Length - i).CompareTo(y.Length - j);
        }

        /// <summary>
        /// The run of digits (or of other characters) starting at index; index moves past it.
        /// </summary>
        private static string ReadRun(string text, ref int index, bool digits)
        {
            int start = index;
            while (index < text.Length && char.IsDigit(text[index]) == digits)
                index++;

            return text.Substring(start, index - start);
        }
    }
}
