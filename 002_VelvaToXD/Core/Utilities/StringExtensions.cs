using System.Text;

namespace VelvaTo.Core.Utilities
{
    public static class StringExtensions
    {
        /// <summary>
        /// Gets the text between the first "from" and the first "to" that follows it. Gives "" when
        /// "from" is not found, and the rest of the text when no "to" follows.
        /// For example, "Data Source=srv;Initial Catalog=xd;".BetweenFirstFirst("Data Source=", ";")
        /// gives "srv".
        /// </summary>
        public static string BetweenFirstFirst(this string value, string from, string to)
        {
            if (value == null)
                return "";

            int posFrom = value.IndexOf(from);
            if (posFrom == -1)
                return "";

            int start = posFrom + from.Length;
            int posTo = value.IndexOf(to, start);
            if (posTo == -1)
                return value.Substring(start);

            return value.Substring(start, posTo - start);
        }

        /// <summary>
        /// Cuts the text to at most maxLength characters. Null stays null.
        /// </summary>
        public static string TruncateLongString(this string value, int maxLength)
        {
            if (value == null || value.Length <= maxLength)
                return value;

            return value.Substring(0, maxLength);
        }

        /// <summary>
        /// Turns the typographic characters that HTML publishing puts into names back into their plain
        /// forms: curly quotes into straight ones, en and em dashes into "-", the non-breaking space into
        /// a space and the ellipsis into "...". A name read back from a shop then compares equal to the
        /// name that was sent.
        /// </summary>
        public static string ReplaceHTMLCharacters(this string value)
        {
            if (value == null)
                return null;

            StringBuilder result = new StringBuilder(value)
                .Replace('\u2018', '\'')
                .Replace('\u2019', '\'')
                .Replace('\u201A', '\'')
                .Replace('\u201C', '"')
                .Replace('\u201D', '"')
                .Replace('\u201E', '"')
                .Replace('\u2013', '-')
                .Replace('\u2014', '-')
                .Replace('\u00A0', ' ')
                .Replace("\u2026", "...");

            return result.ToString();
        }
    }
}
