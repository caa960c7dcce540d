using System.Collections.Generic;
using System.Configuration;
using VelvaTo.Core.Models;

namespace VelvaTo.XD.Utilities
{
    /// <summary>
    /// The licence settings of each program built on the add-on, found by the program's assembly
    /// name (SmartApp._appName).
    /// </summary>
    public static class LicenseUtility
    {
        /// <summary>
        /// The Web API port and protocol come from the program's appSettings WebAPIPort and
        /// WebAPIProtocol, 8090 and "http" when they are missing.
        /// </summary>
        public static IEnumerable<LicenseSettings> LicenseSettings
        {
            get
            {
                return new List<LicenseSettings>
                {
                    new LicenseSettings
                    {
                        AppName = "eCommerce.XD",
                        EXE = true,
                        WebAPIPort = int.TryParse(ConfigurationManager.AppSettings["WebAPIPort"], out int webAPIPort) ? webAPIPort : 8090,
                        WebAPIProtocol = string.IsNullOrEmpty(ConfigurationManager.AppSettings["WebAPIProtocol"]) ? "http" : ConfigurationManager.AppSettings["WebAPIProtocol"]
                    }
                };
            }
        }
    }
}
