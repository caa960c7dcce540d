using System.IO;
using Newtonsoft.Json;
using VelvaTo.Core.Interfaces;

namespace VelvaTo.Core.Controllers
{
    /// <summary>
    /// Keeps the program's local settings as JSON in Settings.json next to the program.
    /// </summary>
    public class SettingsController : ISettingsController
    {
        private readonly ISmartApp SmartApp;

        /// <summary>
        /// Replace, so that lists and objects that a settings class creates up front are replaced
        /// by the file's values instead of being added to.
        /// </summary>
        private static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        public SettingsController(ISmartApp smartApp)
        {
            SmartApp = smartApp;
        }

        /// <summary>
        /// Next to the program (SmartApp.appPath, also right under mono-service, whose base directory is
        /// the working directory).
        /// </summary>
        private string SettingsPath => Path.Combine(SmartApp.appPath, "Settings.json");

        /// <summary>
        /// The settings read from Settings.json, or the default of T (null for classes) when the
        /// file is missing.
        /// </summary>
        public T GetLocalSettings<T>()
        {
            if (!File.Exists(SettingsPath))
            {
                return default;
            }

            return JsonConvert.DeserializeObject<T>(File.ReadAllText(SettingsPath), SerializerSettings);
        }

        /// <summary>
        /// Writes the settings to Settings.json, replacing what it held.
        /// </summary>
        public void SetLocalSetttings(object settings)
        {
            File.WriteAllText(SettingsPath, JsonConvert.SerializeObject(settings, Formatting.Indented, SerializerSettings));
        }
    }
}
