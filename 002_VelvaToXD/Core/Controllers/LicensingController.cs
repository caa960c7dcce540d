using System;
using System.Configuration;
using System.Net.Http;
using System.Text;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VelvaTo.Core.Interfaces;
using VelvaTo.Core.Models;

namespace VelvaTo.Core.Controllers
{
    /// <summary>
    /// Checks the SmartApp's licence with the licence server named in the program's config
    /// (appSettings LicenseServerURL) and sets SmartApp.IsValidLicense from its answer.
    /// </summary>
    public class LicensingController : ILicensing<License>
    {
        private readonly ISmartApp SmartApp;
        private readonly bool CanShowMessages;

        /// <summary>
        /// A server that has not answered by then counts as a refusal.
        /// </summary>
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

        public LicensingController(ISmartApp smartApp, bool canShowMessages)
        {
            SmartApp = smartApp;
            CanShowMessages = canShowMessages;
        }

        /// <summary>
        /// Asks the licence server and sets SmartApp.IsValidLicense: true only when the server answers
        /// {"Valid": true}; false on a refusal and on any error (no URL, no answer, timeout, bad answer).
        /// </summary>
        /// <param name="showMessages">Shows the refusal in a message box when the controller may show messages and the session is interactive.</param>
        /// <param name="exitOnError">Ends the program when the licence is not valid.</param>
        public void Init(bool showMessages, bool exitOnError)
        {
            // Engine.LicenseCheck sets the flag itself before it calls Init, so it is only set (and
            // cleared) here when nobody else holds it; while it is set the periodic check skips.
            var ownsCheck = !SmartApp.LicenseIsBeingChecked;
            if (ownsCheck)
            {
                SmartApp.LicenseIsBeingChecked = true;
            }

            try
            {
                string message;
                SmartApp.IsValidLicense = Validate(out message);

                if (SmartApp.IsValidLicense)
                {
                    SmartApp.Logger.Info($"License of {SmartApp._appName} validated by the licence server");
                    return;
                }

                SmartApp.Logger.Error($"License of {SmartApp._appName} refused. Message: {message}");

                if (showMessages && CanShowMessages && Environment.UserInteractive)
                {
                    MessageBox.Show(message, SmartApp._appName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                if (exitOnError)
                {
                    Environment.Exit(1);
                }
            }
            finally
            {
                if (ownsCheck)
                {
                    SmartApp.LicenseIsBeingChecked = false;
                }
            }
        }

        /// <summary>
        /// POSTs {AppName, AppVersion, LicenseKey, MachineID, FiscalNumber} to &lt;LicenseServerURL&gt;/license/validate
        /// and reads {"Valid": bool, "Message": string}.
        /// </summary>
        private bool Validate(out string message)
        {
            try
            {
                var serverUrl = ConfigurationManager.AppSettings["LicenseServerURL"];
                if (string.IsNullOrWhiteSpace(serverUrl))
                {
                    message = "No licence server is set (appSettings LicenseServerURL)";
                    return false;
                }

                var request = JsonConvert.SerializeObject(new
                {
                    AppName = SmartApp._appName,
                    AppVersion = SmartApp._appVersion,
                    LicenseKey = SmartApp._licenseKey,
                    MachineID = SmartApp._machineID,
                    FiscalNumber = SmartApp._fiscalNumber
                });

                using (var client = new HttpClient { Timeout = RequestTimeout })
                using (var content = new StringContent(request, Encoding.UTF8, "application/json"))
                using (var response = client.PostAsync(serverUrl.TrimEnd('/') + "/license/validate", content).GetAwaiter().GetResult())
                {
                    var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    var answer = JObject.Parse(body);

                    message = (string)answer["Message"] ?? $"Licence server answered {(int)response.StatusCode}";

                    return response.IsSuccessStatusCode && answer["Valid"]?.Type == JTokenType.Boolean && (bool)answer["Valid"];
                }
            }
            catch (Exception ex)
            {
                // A timeout arrives as TaskCanceledException.
                message = $"Licence server not reached or its answer not understood: {ex.GetBaseException().Message}";
                return false;
            }
        }
    }
}
