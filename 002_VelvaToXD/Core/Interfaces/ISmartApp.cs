using System.Collections.Generic;
using NLog;

namespace VelvaTo.Core.Interfaces
{
    /// <summary>
    /// The app contract of the framework: names, licence and API settings, the state flags, the logger
    /// and the controllers the framework offers. A product's ISmartApp extends it.
    /// </summary>
    public interface ISmartApp
    {
        #region Identity and settings

        string _appName { get; set; }
        string _serviceName { get; set; }
        List<string> _serviceDependencies { get; set; }
        string _licenseKey { get; set; }
        string _appVersion { get; set; }
        string _sageCompanyID { get; set; }
        string _machineID { get; set; }
        string _fiscalNumber { get; set; }
        string _connectionString { get; set; }
        string appPath { get; set; }
        List<string> DirectoriesAssemblyResolve { get; set; }

        #endregion

        #region Web API

        bool SelfHostAPI { get; set; }
        int _apiPort { get; set; }
        string _apiProtocol { get; set; }
        List<string> xAPIKeys { get; set; }

        #endregion

        #region State

        bool Debug { get; set; }
        bool displayErrors { get; set; }
        bool IsValidConfig { get; set; }
        bool IsValidLicense { get; set; }
        bool CheckLicense { get; set; }
        bool LicenseIsBeingChecked { get; set; }
        bool SageApiNeedsRestart { get; set; }

        /// <summary>
        /// True once the configuration and the licence are valid.
        /// </summary>
        bool IsInitialized { get; }

        #endregion

        #region Services

        Logger Logger { get; set; }
        ISageControllers SageControllers { get; set; }
        ISettingsController Settings { get; set; }
        IDTO DTO { get; set; }
        IHttpUtility HttpUtility { get; set; }

        #endregion
    }
}
