using System.Linq;

namespace VelvaTo.Core.Utilities
{
    /// <summary>
    /// Checks tax numbers (NIF).
    /// </summary>
    public static class NifUtility
    {
        /// <summary>
        /// For country "prt" (any case): true when the number has 9 digits and the last one is the
        /// check digit of the first eight (weights 9 down to 2, modulo 11; 0 when 11 minus the rest is
        /// 10 or more). Other countries have no rule here, so their numbers are taken as valid.
        /// </summary>
        public static bool IsValidContrib(string nif, string country)
        {
            if (!string.Equals(country, "prt", System.StringComparison.OrdinalIgnoreCase))
                return true;

            nif = nif?.Trim();
            if (nif == null || nif.Length != 9 || !nif.All(char.IsDigit))
                return false;

            int sum = 0;
            for (int i = 0; i < 8; i++)
                sum += (nif[i] - '0') * (9 - i);

            int checkDigit = 11 - sum % 11;
            if (checkDigit >= 10)
                checkDigit = 0;

            return checkDigit == nif[8] - '0';
        }
    }
}
