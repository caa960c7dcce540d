/*
 * Boots the application around one shared SmartApp instance. Init creates the Engine and logging,
 * then takes either the extensibility path or the API path, and both reach Setup. Setup builds the
 * SQL connection string from the current XD database, looks up this app's license settings and
 * creates tables. It then sends logs to the database and creates the licensing, settings and data
 * controllers. Only when IsInitialized holds afterwards does Init create the framework, Sage and
 * optional Web API controllers and start the optional timers. On the API path the license check
 * timer starts even when initialization failed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using VelvaTo.Core.Localization;
using VelvaTo.Core.Models;
using VelvaTo.XD.Controllers;
using VelvaTo.XD.Extensions;
using VelvaTo.XD.Services;
using Syncfusion.Licensing;
using XDPeople.Data;
using ISmartApp = VelvaTo.Core.Interfaces.ISmartApp;
using ISageControllers = VelvaTo.XD.Interfaces.ISageControllers;
using ISettingsController = VelvaTo.Core.Interfaces.ISettingsController;
using NLog;
using VelvaTo.Core.Controllers;
using VelvaTo.Core.Interfaces;
using VelvaTo.XD.Utilities;

#pragma warning disable 1591
#pragma warning disable 1587

namespace VelvaTo.XD
{
    /// <summary>
    /// Implements both the XD and the Core ISmartApp interfaces, so the same instance is handed to
    /// controllers, views and static holders such as Shared, UnityController and
    /// MapperSafeExtensions.
    /// </summary>
    public class SmartApp : Interfaces.ISmartApp, ISmartApp
    {
        public string _appName { get; set; }
        public string _serviceName { get; set; }
        public List<string> _serviceDependencies { get; set; }
        public string _licenseKey { get; set; }
        public string _appVersion { get; set; }
        public SageProduct _sageProduct { get; set; }
        public string _sageCompanyID { get; set; }
        public string _pathToLicense { get; set; }
        public string _machineID { get; set; }
        public string _fiscalNumber { get; set; }
        public bool SelfHostAPI { get; set; }
        public int _apiPort { get; set; }
        public string _apiProtocol { get; set; } = "http";
        /// <summary>
        /// Stays null until Setup runs; GetConnectionString and the database logging setup both
        /// parse it.
        /// </summary>
        public string? _connectionString { get; set; }

        public Logger Logger { get; set; } = LogManager.GetCurrentClassLogger();
        public List<License> License { get; set; } = new List<License>();
        public Engine? Engine { get; set; }
        public ISettingsController Settings { get; set; }
        public ISageControllers SageControllers { get; set; }
        /// <summary>
        /// Core callers share the same controllers, but a set through the Core interface casts to
        /// the XD interface, so a value that does not implement it throws InvalidCastException.
        /// </summary>
        Core.Interfaces.ISageControllers ISmartApp.SageControllers { get => SageControllers; set => SageControllers = (Interfaces.ISageControllers)value; }
        public FrameworkControllers FrameworkControllers { get; set; }
        /// <summary>
        /// Directory of the first module of the executing assembly, evaluated once when the
        /// instance is constructed.
        /// </summary>
        public string appPath { get; set; } = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetModules()[0].FullyQualifiedName);
        public bool displayErrors { get; set; } = true;
        public List<string> xAPIKeys { get; set; } = new List<string>();
        public bool IsValidConfig { get; set; } = true;
        public bool CheckLicense { get; set; } = true;
        public List<string> DirectoriesAssemblyResolve { get; set; } = new List<string> { "[BaseDirectoryRoot]XDSoftware\\bin\\xdgc\\" };
        public WebAPIController WebAPI { get; set; }
        public ConfigController Config { get; set; }
        public ILicensing<License> Licensing { get; set; }
        public LicenseSettings? LicenseSettings { get; set; }
        public event EventHandler? ShutdownApplication;
        public LogController? LogController { get; set; }
        public enum DatabaseProviders { SQLNCLI, SQLOLEDB }
        public bool SageApiNeedsRestart { get; set; }
        public bool SageApiIsRestarting { get; set; }
        public bool LicenseIsBeingChecked { get; set; } = false;
        public bool IsValidLicense { get; set; }
        /// <summary>
        /// True only when both the configuration and the license checks passed; Init reads it after
        /// the chosen init path to decide whether controllers and timers are created.
        /// </summary>
        public bool IsInitialized
        {
            get
            {
                return IsValidConfig && IsValidLicense;
            }
        }
        public IDTO DTO { get; set; }
        public IHttpUtility? HttpUtility { get; set; }
        public enum SageProduct { XDGC = 4 }

        public event EventHandler? DataReady;

        public bool Debug { get; set; }

        bool IsValidDatabase()
        {
            return true;
        }
        /// <summary>
        /// Engine and LogController must exist before either init path, because Setup writes
        /// through LogController and the timers below belong to Engine. The extensibility path
        /// skips ConfigController and the license check timer.
        /// </summary>
        public void Init(string appSecret, string appName, string appVersion, bool extensibility, bool enableAppCenter = true, bool enableRestartSageAPITimer = false, bool canShowMessages = true, bool openSettingsForm = false, bool openSmartLabelForm = false, Action applicationIsRunningMethod = null, bool exitOnError = false, StartupModule moduleParameters = null)
        {
            this._appName = appName;
            this._appVersion = appVersion;

            Engine = new Engine(this);
            ShutdownApplication += SmartApp_ShutdownApplication;
            LogController = new LogController(this);
            LogController.SetupNLog();
            LogController.DoConfigNLogWriteToFile();

            if (extensibility)
            {
                InitExtensibility();
            }
            else
            {
                InitAPI(canShowMessages, exitOnError);
            }

            if (this.IsInitialized)
            {
                FrameworkControllers = new FrameworkControllers(this);
                SageControllers = new SageControllers(this);

                if (SelfHostAPI)
                {
                    Shared.SmartApp = this;
                    WebAPI = new WebAPIController(this);
                }

                if (enableRestartSageAPITimer)
                {
                    // Each timer handler stops its timer, runs the work, then restarts it, so a
                    // tick cannot start the work again while an earlier call is still running, and
                    // the next interval counts from the end of each run.
                    Engine.RestartSageAPITimer.Enabled = true;
                    Engine.RestartSageAPITimer.Elapsed += (sender, e) =>
                    {
                        Engine.RestartSageAPITimer.Stop();
                        Engine.RestartSageAPITimer.Enabled = false;
                        Engine.RestartSageAPI();
                        Engine.RestartSageAPITimer.Enabled = true;
                        Engine.RestartSageAPITimer.Start();
                    };
                    Engine.RestartSageAPITimer.Start();
                }

                if (applicationIsRunningMethod != null)
                {
                    // The callback supplied by the caller follows the same stop, run, restart
                    // pattern as the Sage API restart timer.
                    Engine.ApplicationIsRunning.Enabled = true;
                    Engine.ApplicationIsRunning.Elapsed += (sender, e) =>
                    {
                        Engine.ApplicationIsRunning.Stop();
                        Engine.ApplicationIsRunning.Enabled = false;
                        applicationIsRunningMethod();
                        Engine.ApplicationIsRunning.Enabled = true;
                        Engine.ApplicationIsRunning.Start();
                    };
                    Engine.ApplicationIsRunning.Start();
                }
            }

            // This sits outside the IsInitialized block, so on the API path license checks are
            // scheduled even when configuration or license validation left IsInitialized false.
            if (!extensibility)
            {
                // Adicionar Timer para a Licença
                Engine.LicenseCheckTimer.Enabled = true;
                Engine.LicenseCheckTimer.Elapsed += (sender, e) =>
                {
                    Engine.LicenseCheckTimer.Stop();
                    Engine.LicenseCheckTimer.Enabled = false;
                    Engine.LicenseCheck();
                    Engine.LicenseCheckTimer.Enabled = true;
                    Engine.LicenseCheckTimer.Start();
                };
                Engine.LicenseCheckTimer.Start();
            }

            // Extensions
            MapperSafeExtensions.Logger = this.Logger;

            // Unity
            UnityController.SmartApp = this;
            // Type registration and the ready event come last, once every controller assigned
            // above exists and UnityController holds this instance.
            UnityController.RegisterTypes();

            // Events for the application to know
            EventManagerController.OnSmartAppReady();
        }
        protected virtual void OnDataReady(EventArgs e)
        {
            // Copying the delegate to a local before the null check stops a subscriber removed on
            // another thread from causing a null invocation between the check and the call.
            var handler = DataReady;
            handler?.Invoke(this, e);
        }


        private void SmartApp_ShutdownApplication(object? sender, EventArgs e)
        {
        }
        public void InitExtensibility()
        {
            if (IsValidDatabase() == true)
            {
                Setup();
            }
        }
        public void InitAPI(bool canShowMessages = true, bool exitOnError = false)
        {
            // Show the Sage Config Forms to Activation
            Config = new ConfigController(this);
            // The configuration controller is kept in Config and initialised before Setup reads
            // Db.CurrentDatabase.
            Config.Init(canShowMessages);

            if (IsValidDatabase() == true)
            {
                Setup(canShowMessages);
            }
        }

        /// <summary>
        /// Order matters: the connection string must exist before SQLUtility creates tables and
        /// before logging is pointed at the database, and the controllers are created only after
        /// logging targets the database.
        /// </summary>
        void Setup(bool canShowMessages = true)
        {

            DbUniversal db = Db.CurrentDatabase;
            // For example, server srv, database xd, user u and password p give
            // "Data Source=srv;Initial Catalog=xd;User ID=u;Password=p;", the keys SQLUtility reads back.
            _connectionString = "Data Source=" + db.Server + ";Initial Catalog=" + db.Database + ";User ID=" + db.UserName + ";Password=" + db.Password + ";";

            // License settings
            LicenseSettings = LicenseUtility.LicenseSettings.FirstOrDefault(x => x.AppName == _appName);
            if (LicenseSettings == null)
            {
                // The "#app#" marker in the localized message is replaced with the app name.
                Logger.Info(Core.Localization.Global.ErrorAppLicenseNotFound.Replace("#app#", this._appName));
                ShutdownApplication?.Invoke(this, EventArgs.Empty);
            }

            // WebAPIPort
            if (_apiPort == 0)
                _apiPort = LicenseSettings.WebAPIPort;
            // A nonzero _apiPort set before Init wins over the license settings. _apiProtocol
            // defaults to "http", so the license protocol is used only when the property was set
            // to null or empty.
            if(string.IsNullOrEmpty(_apiProtocol))
                _apiProtocol = LicenseSettings.WebAPIProtocol;


            var sqlUtility = new SQLUtility(this);
            // A false result is logged with this class and method name and raises
            // ShutdownApplication for its subscribers.
            bool createdTables = sqlUtility.CreateUXSDTables();
            if (createdTables == false)
            {
                Logger.Info("Shutting down at " + GetType().Name + "." + MethodBase.GetCurrentMethod().Name);
                ShutdownApplication?.Invoke(this, EventArgs.Empty);
            }

            // Setup NLog
            LogController.DoConfigNLogWriteToDatabase(SQLUtility.GetPropertiesFromConnectionString(_connectionString).ToString());
            LogController.RegisterExceptionHandlers();
            LogController.DeleteOldLogs();

            // Instanciate Controllers
            Licensing = new LicensingController(this, canShowMessages);
            Licensing.Init(true, false);

            Settings = new SettingsController(this);
            // DTO gets its own SQLUtility instance, separate from the one used for table creation
            // above.
            DTO = new SQLUtility(this);
            HttpUtility = new HttpUtilityService();

            SyncfusionLicenseProvider.RegisterLicense("YOUR_SYNCFUSION_LICENSE_KEY");

            // With useUserOverride false, user customisations from Windows regional settings are
            // ignored. Only the calling thread's culture and UI culture change; other threads keep
            // their own.
            var culture = new CultureInfo("pt-PT", false);
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;

        }
        /// <summary>
        /// Needs Setup to have set _connectionString first; the ADO-style string is parsed into
        /// properties, and SQLUtility rebuilds them into an Entity Framework connection string.
        /// </summary>
        public string GetConnectionString()
        {
            return SQLUtility.GetEFConnectionString(SQLUtility.GetPropertiesFromConnectionString(this._connectionString));
        }
        public void RestartAPI()
        {
            Engine.ExecuteWhileInvoke(() => null);
        }
    }
}
