/*
 * String extensions that cut text around markers, returning an empty string instead of throwing
 * when a marker is missing.
 */
namespace SmartShop.Core.HelpersNew
{
    public static class SubstringExtensions
    {
        /// <summary>
        /// Get string value between [first] a and [last] b.
        /// </summary>
        public static string Between(this string value, string a, string b)
        {
            // Takes the first a and the last b, so "x[a][b]y".Between("[", "]") gives "a][b";
            // adjacent or overlapping markers give an empty string.
            int posA = value.IndexOf(a);
            int posB = value.LastIndexOf(b);
            if (posA == -1)
            {
                return "";
            }
            if (posB == -1)
            {
                return "";
            }
            int adjustedPosA = posA + a.Length;
            if (adjustedPosA >= posB)
            {
                return "";
            }
            return value.Substring(adjustedPosA, posB - adjustedPosA);
        }

        /// <summary>
        /// Get string value before a.
        /// </summary>
        public static string Before(this string value, string a)
        {
            // Cuts at the first a: "a/b/c".Before("/") gives "a".
            int posA = value.IndexOf(a);
            if (posA == -1)
            {
                return "";
            }
            return value.Substring(0, posA);
        }

        /// <summary>
        /// Get string value after [last] a.
        /// </summary>
        public static string After(this string value, string a)
        {
            // Cuts at the last a: "a/b/c".After("/") gives "c"; a marker at the very end gives an
            // empty string.
            int posA = value.LastIndexOf(a);
            if (posA == -1)
            {
                return "";
            }
            int adjustedPosA = posA + a.Length;
            if (adjustedPosA >= value.Length)
            {
                return "";
            }
            return value.Substring(adjustedPosA);
        }
    }
}
