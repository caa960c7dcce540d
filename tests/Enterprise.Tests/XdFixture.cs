using System;
using System.IO;
using MySql.Data.MySqlClient;
using NLog;
using VelvaTo.XD;
using VelvaTo.XD.Controllers;
using VelvaTo.XD.Extensions;
using VelvaTo.XD.Utilities;
using XDPeople.Data;
using XDPeople.Utils;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>
    /// Every test that uses the XD database runs in this collection, one at a time: the XD host keeps
    /// its database and lists in static state.
    /// </summary>
    [CollectionDefinition("XD")]
    public class XdCollection : ICollectionFixture<XdFixture> { }

    /// <summary>
    /// A fresh XD database on the MariaDB of scripts/mariadb.sh (same environment variables), opened
    /// as XD opens it, and a SmartApp in the state a valid config and licence leave: the test sets
    /// IsValidConfig and IsValidLicense itself, behind the checks.
    /// </summary>
    public class XdFixture
    {
        public static string Setting(string name, string fallback) => Environment.GetEnvironmentVariable(name) ?? fallback;
        public static readonly string Server = Setting("XD_DB_HOST", "127.0.0.1");
        public static readonly string Port = Setting("XD_DB_PORT", "3306");
        public static readonly string User = Setting("XD_DB_USER", "xd");
        public static readonly string Password = Setting("XD_DB_PASSWORD", "xd");
        public const string Database = "xd_tests";

        public string ConfigFolder { get; }
        public SmartApp App { get; }

        public XdFixture()
        {
            Execute($"DROP DATABASE IF EXISTS {Database}; CREATE DATABASE {Database} CHARACTER SET utf8mb4;");
            ConfigFolder = Path.Combine(Path.GetTempPath(), "enterprise-tests-cfg") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(ConfigFolder);
            File.WriteAllText(ConfigFolder + "xd.ini", $"SERVER={Server}\nPORT={Port}\nDATABASE={Database}\nUSER={User}\nPASSWORD={Password}\nTERMINAL=1\n");
            Constant.PathConfig = Constant.PathLicense = ConfigFolder;
            Constant.IniFile = "xd.ini";
            OpenXd();

            App = new SmartApp { _appName = "eCommerce.XD", IsValidConfig = true, IsValidLicense = true, Logger = LogManager.GetLogger("tests") };
            // As SmartApp.Setup sets it from XD's database.
            App._connectionString = $"Data Source={Server};Initial Catalog={Database};User ID={User};Password={Password};";
            new SQLUtility(App).CreateUXSDTables();
            App.DTO = new SQLUtility(App);
            App.SageControllers = new SageControllers(App);
            Shared.SmartApp = App;
            MapperSafeExtensions.Logger = App.Logger;
            UnityController.SmartApp = App;
            UnityController.RegisterTypes();
        }

        /// <summary>
        /// Points XD and the static app state back at this fixture after a test that moved them
        /// (another database, SmartApp.Init).
        /// </summary>
        public void Restore()
        {
            Constant.PathConfig = Constant.PathLicense = ConfigFolder;
            Constant.IniFile = "xd.ini";
            IniFile.Load();
            Db.Configure();
            Shared.SmartApp = App;
            MapperSafeExtensions.Logger = App.Logger;
            UnityController.SmartApp = App;
            UnityController.RegisterTypes();
        }

        /// <summary>What Engine.Initialize does once XD's licence is loaded: connect, create and load.</summary>
        public static void OpenXd()
        {
            IniFile.Load();
            Db.Configure();
            Assert.Equal(0, Db.Connect());
            Db.InitializeDatabase(null, true, XDLicence.XDProgram, (CountryCode)XDLicence.ClientCountryCode, XDLicence.ClientVat);
            ReloadLists();
        }

        public static void ReloadLists()
        {
            GlobalVars.LoadTerminalConfig();
            GlobalVars.LoadCurrency();
            GlobalVars.LoadListEntities();
            GlobalVars.LoadInitialConfigurations(false, true);
        }

        /// <summary>Runs SQL on the server as the test user, outside the XD database.</summary>
        public static void Execute(string sql)
        {
            using (var connection = new MySqlConnection($"Server={Server};Port={Port};User ID={User};Password={Password};AllowUserVariables=True"))
            {
                connection.Open();
                new MySqlCommand(sql, connection).ExecuteNonQuery();
            }
        }
    }
}
