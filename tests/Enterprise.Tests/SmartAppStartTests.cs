using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using MySql.Data.MySqlClient;
using NLog;
using SmartShop.Core.Models;
using StandInServers;
using VelvaTo.Core.Controllers;
using VelvaTo.Core.Helpers;
using VelvaTo.XD;
using VelvaTo.XD.Controllers;
using XDPeople.Data;
using XDPeople.Utils;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>
    /// The add-on's start as the program makes it (Program.Config), its licence checks, its
    /// settings file and the verify path of the config screen.
    /// </summary>
    [Collection("XD")]
    public class SmartAppStartTests
    {
        private readonly XdFixture _xd;

        public SmartAppStartTests(XdFixture xd) { _xd = xd; }

        /// <summary>An empty folder under the temp folder, with a separator at the end.</summary>
        private static string TempFolder(string name)
        {
            var folder = Path.Combine(Path.GetTempPath(), name);
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            return folder + Path.DirectorySeparatorChar;
        }

        /// <summary>XD's config folder: its ini naming the database, and no licence file.</summary>
        private string XdConfigFolder(string name, string database)
        {
            var folder = TempFolder(name);
            File.WriteAllText(folder + "xd.ini", File.ReadAllText(_xd.ConfigFolder + "xd.ini").Replace("DATABASE=" + XdFixture.Database, "DATABASE=" + database));
            return folder;
        }

        [Fact]
        public void Init_from_the_real_start_logs_creates_the_UX_tables_and_is_refused_by_the_licence_server()
        {
            const string database = XdFixture.Database + "_start";
            XdFixture.Execute($"DROP DATABASE IF EXISTS {database}; CREATE DATABASE {database} CHARACTER SET utf8mb4;");
            var xdFolder = XdConfigFolder("enterprise-tests-start-xd", database);
            var app = new SmartApp { appPath = TempFolder("enterprise-tests-start-app") };

            // The program's ini, next to the program (here the test assembly), names XD's config folder.
            var configFile = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            var programIni = Path.Combine(Path.GetDirectoryName(configFile), Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(configFile)) + ".ini");
            File.WriteAllText(programIni, $"SageProduct=XDGC\nSageCompanyID=xd\nPathToLicense={xdFolder}\nMachineID=1\n");

            var licenseServerUrl = new Uri(ConfigurationManager.AppSettings["LicenseServerURL"]);
            var previousLogging = LogManager.Configuration;
            var cultures = (Thread.CurrentThread.CurrentCulture, Thread.CurrentThread.CurrentUICulture);
            // XD reads its ini before it checks its licence, and its database is configured from that
            // ini on first use; here it is configured already, so it is pointed at the same ini.
            Constant.PathConfig = xdFolder;
            IniFile.Load();
            Db.Configure();
            try
            {
                using (LicenseServer.Map(new Server(licenseServerUrl.Port)).Start())
                {
                    // As Program.Config calls it.
                    app.Init("Debug", "eCommerce.XD", "1.0.0.0", extensibility: false, canShowMessages: false, openSettingsForm: false);
                    app.Engine.LicenseCheckTimer.Stop();

                    Assert.False(app.IsValidConfig);
                    Assert.False(app.IsValidLicense);
                    Assert.False(app.IsInitialized);
                    Assert.Null(app.SageControllers);
                    Assert.Equal(HttpStatusCode.Forbidden, new SmartRequest(app).Init().Status);

                    // The periodic check asks again and refuses again.
                    app.IsValidLicense = true;
                    app.Engine.LicenseCheck();
                    Assert.False(app.IsValidLicense);
                }
                LogManager.Flush();

                const string refusal = "License of eCommerce.XD refused. Message: The stand-in licence server refuses every licence.";
                var log = File.ReadAllText(Directory.GetFiles(app.appPath + "logs", "*.log").Single());
                Assert.Contains("The XD licence file is missing: " + xdFolder + "xd.lic", log);
                Assert.Equal(2, log.Split(new[] { refusal }, StringSplitOptions.None).Length - 1);
                // The UX tables were created in XD's database, and the refusal is logged there too.
                Assert.Equal(1L, Convert.ToInt64(Db.CurrentDatabase.ExecuteScalarCommand(
                    "SELECT COUNT(*) > 0 FROM UX_SD_Logs WHERE Key1 = 'Error' AND Value = @refusal", new[] { new MySqlParameter("@refusal", refusal) })));
            }
            finally
            {
                app.Engine?.LicenseCheckTimer.Dispose();
                LogManager.Configuration = previousLogging;
                (Thread.CurrentThread.CurrentCulture, Thread.CurrentThread.CurrentUICulture) = cultures;
                File.Delete(programIni);
                _xd.Restore();
            }

            // Behind the checks, as the fixture set them, the controllers answer.
            Assert.Equal(HttpStatusCode.OK, new SmartRequest(_xd.App).Init().Status);
            Assert.Contains(_xd.App.SageControllers.UXTables, t => t.EntityName == "ux_sd_logs");
        }

        [Fact]
        public void Config_verify_reports_a_missing_licence_file()
        {
            var xdFolder = XdConfigFolder("enterprise-tests-verify-xd", XdFixture.Database);
            var app = new SmartApp { _appName = "eCommerce.XD", Logger = _xd.App.Logger };
            app.Engine = new Engine(app);
            try
            {
                // What the config screen's "Verificar" runs with the fields it shows.
                var result = new ConfigController(app).Verify(SmartApp.SageProduct.XDGC, "xd", xdFolder + "xd.lic", "1");

                Assert.Equal(HttpStatusCode.InternalServerError, result.Status);
                Assert.Contains("The XD licence file is missing", (string)result.Data);
            }
            finally
            {
                _xd.Restore();
            }
        }

        [Fact]
        public void Settings_written_are_read_back()
        {
            var settings = new SettingsController(new SmartApp { appPath = TempFolder("enterprise-tests-settings") });
            Assert.Null(settings.GetLocalSettings<List<Settings>>());

            var store = new Settings { StoreID = 2 };
            store.Store.URL = "http://127.0.0.1:1/shop";
            store.ExtraData.Add(new ExtraData { SageType = "Item", SageID = "A1" });
            settings.SetLocalSetttings(new List<Settings> { new Settings(), store });

            var read = settings.GetLocalSettings<List<Settings>>();
            Assert.Equal(new[] { 1, 2 }, read.Select(s => s.StoreID));
            Assert.Equal("http://127.0.0.1:1/shop", read[1].Store.URL);
            Assert.Equal("A1", read[1].ExtraData.Single().SageID);
        }
    }
}
