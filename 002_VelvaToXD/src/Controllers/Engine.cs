/*
 * Starts and checks the external accounting API the app works against. Initialize points the
 * library's static configuration at the license folder and prepares a per-exe ini file through
 * GetIniFile. It then loads the license, connects to the database and loads the global data,
 * reporting the outcome as a SmartResponse. RestartSageAPI and Initialize share the
 * SmartApp.SageApiNeedsRestart flag. LicenseCheck runs LicensingController.Init under the
 * SmartApp.LicenseIsBeingChecked guard. The three timers hold their intervals in milliseconds.
 */
using static VelvaTo.XD.SmartApp;
using VelvaTo.Core.Controllers;
using VelvaTo.Core.Localization;
using VelvaTo.Core.Models;
using VelvaTo.Core.Utilities;
using VelvaTo.XD.Interfaces;
using System;
using System.Configuration;
using System.Data.Entity;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;

namespace VelvaTo.XD.Controllers
{
  using Global = VelvaTo.Core.Localization.Global;
  public class Engine
  {
    private readonly ISmartApp SmartApp;
    /// <summary>
    /// 14400000 ms is 4 hours, 30000 ms is 30 seconds, and 900000 ms below is 15 minutes.
    /// </summary>
    public Timer RestartSageAPITimer { get; set; } = new Timer(14400000);

    public Timer ApplicationIsRunning { get; set; } = new Timer(30000);

    public Timer LicenseCheckTimer { get; set; } = new Timer(900000);
    public SystemSettings SystemSettings { get; set; } = new SystemSettings();

    public event EventHandler eventFired;

    public Engine()
    { }

    public Engine(ISmartApp smartApp)
      : this()
    {
      SmartApp = smartApp;
    }

    /// <summary>
    /// Called when the event was fired.
    /// </summary>
    /// <param name="e">The event.</param>
    protected virtual void OnEventMessageFired(EventArgs e, string data)
    {
      // Subscribers are notified first, then the data text is logged as an error.
      eventFired?.Invoke(this, e);

      SmartApp.Logger.Error(data);
    }

    /// <summary>
    /// Gets the ini file.
    /// </summary>
    /// <param name="pathToLicense">The path to license.</param>
    /// <param name="baseIniFile">The base ini file.</param>
    /// <param name="machineID">The machine identifier.</param>
    /// <returns></returns>
    private static string GetIniFile(string pathToLicense, string baseIniFile, string machineID)
    {
      var currentExePath = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath;

      // Uses plain concatenation, so pathToLicense must end with a separator. The file name is
      // stripped twice, for example "App.exe.config" gives "App.exe" and then "App", so the result
      // is pathToLicense + "App.ini".
      string iniFilePath = pathToLicense + Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(currentExePath)) + ".ini";

      // The base ini is copied only when the per-exe ini does not exist yet, so later edits to it
      // are kept.
      if (!File.Exists(iniFilePath))
      {
        File.Copy(pathToLicense + baseIniFile, iniFilePath);
      }

      var section = new IniFileController(iniFilePath).ReadManually("TERMINAL");

      // Writes the TERMINAL value only when it differs from machineID, so the ini always names the
      // calling terminal. The method returns just the file name, not the full path.
      if (machineID != section)
      {
        new IniFileController(iniFilePath).WriteManually("TERMINAL", machineID);
      }

      return Path.GetFileName(iniFilePath);
    }

    /// <summary>
    /// Initializes the Sage API with the SmartApp's variables
    /// </summary>
    /// <param name="ProductName">Name of the product.</param>
    /// <param name="CompanyID">The company identifier.</param>
    /// <param name="pathToLicense">The path to license.</param>
    /// <param name="machineID">The machine identifier.</param>
    /// <param name="forceInitialize">Forces the SmartApp to reinitialize with the Sage API</param>
    /// <returns></returns>
    public SmartResponse Initialize(SageProduct ProductName, string CompanyID, string pathToLicense = @"C:\XDSoftware\cfg\", string machineID = @"999999999999999999", bool forceInitialize = false)
    {
      SmartResponse res = null;

      try
      {
        // Runs on a thread-pool thread and blocks until it finishes. An exception thrown inside
        // arrives at the catch below wrapped in an AggregateException, and its Message becomes the
        // response data.
        Task.Run(() =>
        {
          // GetDirectoryName removes the last path segment. "C:\XDSoftware\cfg\" gives
          // "C:\XDSoftware\cfg" and then gets its separator back, but a path without a trailing
          // separator loses its last folder.
          string configDir = Path.GetDirectoryName(pathToLicense);
          if (!configDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            configDir = configDir + Path.DirectorySeparatorChar;

          XDPeople.Utils.Constant.PathConfig = XDPeople.Utils.Constant.PathLicense = configDir;

          // XD public key is always inside configuration directory
          XDPeople.Utils.Constant.MyXDPublicKey = XDPeople.Utils.Constant.PathConfig + "xd.pem";

          // Build ini file name
          XDPeople.Utils.Constant.IniFile = GetIniFile(XDPeople.Utils.Constant.PathLicense, XDPeople.Utils.Constant.IniFile, machineID);

          // Load ini
          XDPeople.Utils.IniFile.Load();

          // Set language
          XDPeople.Utils.Localization.Language = new XDPeople.Utils.Languages(XDPeople.Utils.IniFile.Lang);

          // Load XD licence file
          XDPeople.Utils.XDLicence.Load(pathToLicense, XDPeople.License.XDProg.gc);
          // The license must be loaded before Db.Configure and Connect. The ini name and path
          // constants set above must be in place before IniFile.Load.
          XDPeople.Utils.XDLicence.DefaultXDProg = XDPeople.License.XDProg.gc;

          // Configure Database
          XDPeople.Data.Db.Configure();

          // Connect with database
          int dbConnectionResult = XDPeople.Data.Db.Connect();

          // Zero from Connect is treated as success. Any other value yields a 500 response
          // carrying the localized database error.
          if (dbConnectionResult == 0)
          {
            // Inic Database
            XDPeople.Data.Db.InitializeDatabase(null, true, XDPeople.Utils.XDLicence.XDProgram, (XDPeople.Utils.CountryCode)XDPeople.Utils.XDLicence.ClientCountryCode, XDPeople.Utils.XDLicence.ClientVat);

            // Load Registry global vars
            XDPeople.Utils.GlobalVars.LoadTerminalConfig();

            // Load Currency Global Vars 
            XDPeople.Utils.GlobalVars.LoadCurrency();

            // Load Global Entities
            XDPeople.Utils.GlobalVars.LoadListEntities();

            // Load other Global Vars
            XDPeople.Utils.GlobalVars.LoadInitialConfigurations(false, true);

            // The first entry of the loaded employee list becomes the current user, which assumes
            // LoadInitialConfigurations filled that list.
            XDPeople.Framework.SystemSettings.CurrentUser = XDPeople.Utils.GlobalVars.GlobalListEmployee[0];

            // GET Fiscal Number from the License already loaded
            SmartApp._fiscalNumber = XDPeople.Utils.XDLicence.ClientVat;

            // Build Layout
            XDPeople.GC.Core.Presenter.LayoutPresenter.BuildBaseLayoutInfo();

            res = new SmartResponse() { Status = HttpStatusCode.OK };
          }
          else
          {
            res = new SmartResponse() { Status = HttpStatusCode.InternalServerError, Data = Global.ErrorConnectionDatabase };
          }
        }).Wait();

        // The restart flag is cleared whenever the task finishes without throwing, including when
        // the database connection failed.
        SmartApp.SageApiNeedsRestart = false;
      }
      catch (Exception ex)
      {
        SmartApp.Logger.Error(ex);
        res = new SmartResponse() { Status = HttpStatusCode.InternalServerError, Data = ex.Message };
      }

      return res;
    }

    /// <summary>
    /// Restarts the sage API.
    /// </summary>
    public void RestartSageAPI()
    {
      // Only sets the shared flag. Initialize clears it again after a run that throws no
      // exception.
      SmartApp.SageApiNeedsRestart = true;
    }

    /// <summary>
    /// Checks the license periodically.
    /// </summary>
    public bool LicenseCheck()
    {
      bool result = false;

      try
      {
        // The guard flag skips a check while one is already running. The finally block clears it
        // even if Init throws.
        if (!SmartApp.LicenseIsBeingChecked)
        {
          try
          {
            SmartApp.LicenseIsBeingChecked = true;

            var licensingController = new LicensingController(SmartApp, false);

            licensingController.Init(false, false);
          }
          catch (Exception ex)
          {
            var innerException = ex.InnerException != null ? ex.InnerException.Message : string.Empty;

            SmartApp.Logger.Error($"LicenseCheck Task. Error: {ex.Message}. InnerException: {innerException}. StackTrace: {ex.StackTrace}.");
          }
          finally
          {
            SmartApp.LicenseIsBeingChecked = false;
          }
        }
      }
      catch (Exception ex)
      {
        var innerException = ex.InnerException != null ? ex.InnerException.Message : string.Empty;

        SmartApp.Logger.Error($"LicenseCheck. Error: {ex.Message}. InnerException: {innerException}. StackTrace: {ex.StackTrace}.");
      }

      // The returned value is the initial false on every path. Errors are only written to the log.
      return result;
    }

    public static SmartResponse ExecuteWhileInvoke(Func<SmartResponse> methodToExecute)
    {
      return null;
    }

    private void Engine_Load(object sender, EventArgs e)
    {

    }

    public static void RunTaskAndCloseForm(Action<object[]> methodRun, params object[] parameters)
    {
      Task.Run(() =>
      {
        ExecuteWhileInvoke(() =>
        {
          methodRun(parameters);
          return null;
        });
      }).ContinueWith((task) =>
      {
      }, TaskScheduler.FromCurrentSynchronizationContext());
    }
  }
}
