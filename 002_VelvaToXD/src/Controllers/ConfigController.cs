/*
 * Loads, checks and stores the app's license configuration. Init loops until the configuration is
 * valid. Each pass reloads settings through GetLocalConfig, which seeds an ini file from the exe's
 * AppSettings and copies the values into SmartApp fields. It then checks those fields with Verify,
 * which calls SmartApp.Engine.Initialize. When the check fails, Init either shows ConfigView so
 * the user can correct the values, or raises the static LicenseExpired event and stops.
 * SetLocalConfig is the write path: it persists values to the same ini keys that GetLocalConfig
 * reads back.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using static VelvaTo.XD.SmartApp;
using VelvaTo.Core.Controllers;
using VelvaTo.Core.Utilities;
using VelvaTo.XD.Interfaces;
using VelvaTo.XD.Views;

namespace VelvaTo.XD.Controllers
{
  public class ConfigController
  {
    private readonly ISmartApp SmartApp;

    public ConfigController(ISmartApp smartApp)
    {
      SmartApp = smartApp;
    }

    /// <summary>
    /// Static, so one subscription receives the event from every ConfigController instance; the
    /// raising instance is passed as sender.
    /// </summary>
    public static event EventHandler LicenseExpired;

    public bool IsValidConfig { get; set; }

    /// <summary>
    /// Initializes the SmartApp configuration.
    /// </summary>
    public void Init(bool canShowMessages = true)
    {
      // An exception in any pass is swallowed by the empty catch and the loop tries again. Only a
      // valid result, a Cancel from the dialog, or the no-messages branch ends it.
      while (!IsValidConfig)
      {
        try
        {
          GetLocalConfig();

          if (Verify(SmartApp._sageProduct, SmartApp._sageCompanyID, SmartApp._pathToLicense, SmartApp._machineID).Status != HttpStatusCode.OK)
          {
            if (canShowMessages)
            {
              var config_view = new ConfigView(SmartApp);

              DialogResult dialogResult = config_view.ShowDialog();

              // Validity is taken from the dialog result alone, without another call to Verify.
              // Any result other than OK or Cancel repeats the loop, which reloads the config and
              // verifies again.
              IsValidConfig = dialogResult == DialogResult.OK;

              if (dialogResult == DialogResult.Cancel) { break; }
            }
            else
            {
              // This branch is used when no UI may be shown: it logs, notifies LicenseExpired
              // subscribers and leaves with IsValidConfig still false.
              SmartApp.Logger.Info($"Shutting down at {GetType().Name}.{MethodBase.GetCurrentMethod().Name}");

              LicenseExpired?.Invoke(this, EventArgs.Empty);

              break;
            }
          }
          else
          {
            IsValidConfig = true;
          }
        }
        catch (Exception)
        { }
      }

      // Copies the outcome to the shared app state, including false when the user cancelled or the
      // license check failed.
      SmartApp.IsValidConfig = IsValidConfig;
    }

    /// <summary>
    /// Sets the local configuration.
    /// </summary>
    /// <param name="sageProduct">The sage product.</param>
    /// <param name="sageCompanyID">The sage company identifier.</param>
    /// <param name="pathToLicense">The path to license.</param>
    /// <param name="machineID">The machine identifier.</param>
    public void SetLocalConfig(SageProduct sageProduct, string sageCompanyID, string pathToLicense, string machineID)
    {
      IniFileController iniFile = IniFileController.GetInstance();

      // Writes to the ini file before updating memory, so a later GetLocalConfig reads back the
      // same four values.
      iniFile.Write("SageProduct", sageProduct.ToString());
      iniFile.Write("SageCompanyID", sageCompanyID);
      iniFile.Write("PathToLicense", pathToLicense);
      iniFile.Write("MachineID", machineID);

      SmartApp._sageProduct = sageProduct;
      SmartApp._sageCompanyID = sageCompanyID;
      SmartApp._pathToLicense = pathToLicense;
      SmartApp._machineID = machineID;
    }

    /// <summary>
    /// Gets the local configuration.
    /// </summary>
    public void GetLocalConfig()
    {
      var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

      IniFileController iniFile = IniFileController.GetInstance();

      // Verifies if an ini value is empty or not, if it is it will then populate the ini file from the AppSettings in the config file.
      config.AppSettings.Settings.AllKeys.ToList().ForEach(key =>
      {
        if (string.IsNullOrEmpty(iniFile.Read(key)))
        {
          iniFile.Write(key, config.AppSettings.Settings[key].Value);
        }
      });

      // If the text does not parse, TryParse leaves default(SageProduct). Boolean.TryParse below
      // likewise yields false for missing or invalid text.
      Enum.TryParse(iniFile.Read("SageProduct"), out SageProduct sageProduct);
      SmartApp._sageProduct = sageProduct;
      SmartApp._sageCompanyID = iniFile.Read("SageCompanyID");
      SmartApp._pathToLicense = iniFile.Read("PathToLicense");
      SmartApp._machineID = iniFile.Read("MachineID");
      Boolean.TryParse(iniFile.Read("SelfHostAPI"), out bool runSelfHostApi);
      SmartApp.SelfHostAPI = runSelfHostApi;
      // APIPort, APIProtocol, LicenseKey and CurrentDirectory only override the current values
      // when present and valid. Otherwise the existing SmartApp values stay.
      if (Int32.TryParse(iniFile.Read("APIPort"), out int apiPort)) { SmartApp._apiPort = apiPort; }
      if (!string.IsNullOrEmpty(iniFile.Read("APIProtocol"))) { SmartApp._apiProtocol = iniFile.Read("APIProtocol"); }
      var assignedApiKey = iniFile.Read("X-API-KEYS");
      // The whole ini value is added as one key. It is skipped if empty or already listed, so
      // repeated calls to Init do not duplicate it.
      if (!SmartApp.xAPIKeys.Contains(assignedApiKey) && !string.IsNullOrEmpty(assignedApiKey)) { SmartApp.xAPIKeys.Add(assignedApiKey); }
      Boolean.TryParse(iniFile.Read("Debug"), out bool debug);
      SmartApp.Debug = debug;
      if (!string.IsNullOrEmpty(iniFile.Read("LicenseKey"))) { SmartApp._licenseKey = iniFile.Read("LicenseKey"); }
      if (!string.IsNullOrEmpty(iniFile.Read("CurrentDirectory"))) { System.Environment.CurrentDirectory = iniFile.Read("CurrentDirectory").ToString(); }
      SmartApp._serviceName = iniFile.Read("ServiceName");
      // Splits on commas and drops empty pieces, for example "a,,b" gives ["a","b"]. A null read
      // leaves the list null.
      SmartApp._serviceDependencies = iniFile.Read("ServiceDependencies")?.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
    }

    /// <summary>
    /// Verifies the SmartApp configuration.
    /// </summary>
    /// <returns></returns>
    public SmartResponse Verify(SageProduct sageProduct, string sageCompanyID, string pathToLicense = "", string machineID = "")
    {
      var response = new SmartResponse();

      // An empty license path returns NotFound at once, without touching the engine. Otherwise
      // Initialize runs with forceInitialize false, and "999" replaces an empty machine ID.
      if (string.IsNullOrEmpty(pathToLicense))
      {
        response.Status = HttpStatusCode.NotFound;
      }
      else if (!string.IsNullOrEmpty(pathToLicense))
      {
        response = SmartApp.Engine.Initialize(sageProduct, sageCompanyID, pathToLicense, string.IsNullOrEmpty(machineID) ? "999" : machineID, false);
      }

      return response;
    }
  }
}
