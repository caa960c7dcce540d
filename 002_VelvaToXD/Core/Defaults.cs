namespace VelvaTo.Core
{
    /// <summary>
    /// Default values of the framework.
    /// </summary>
    public static class Defaults
    {
        /// <summary>
        /// Country of the installation. Kept in lower case, since callers compare it with a country
        /// they have put in lower case.
        /// </summary>
        public const string CountryID = "prt";
    }
}
