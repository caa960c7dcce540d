using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using VelvaTo.Core;
using VelvaTo.Core.Controllers;
using VelvaTo.Core.Helpers;
using VelvaTo.Core.Models;
using VelvaTo.XD;
using VelvaTo.XD.Utilities;
using System.ServiceProcess;
using System.IO;
using SmartShop.Core;
using SmartShop.Core.Models;
using SmartShop.Core.ControllersNew;
using SmartShop.Core.ControllersNew.Stores.Shopify;
using SmartShop.Core.ControllersNew.Stores.Wordpress;
using SmartShop.Core.ControllersNew.Stores.PrestaShop;
using SmartShop.Core.ControllersNew.Stores.Magento;
using SmartShop.Core.ControllersNew.Stores.WHMCS;

namespace eCommerce.XD
{
    using eCommerce = SmartShop.Core.eCommerce;

    public class Program
    {
        public static bool OpenSettingsForm { get; set; }
        public static double HoursToRestart;
        public static DateTime TimeStarted;

        public static void Main(string[] args)
        {

            var debugEnabled = Debugger.IsAttached;
            var runAsCommandLine = debugEnabled || Environment.UserInteractive;
            App app = new App();

            if (runAsCommandLine)
            {
                ServiceRunner serviceRunner = new ServiceRunner(Assembly.GetExecutingAssembly().GetName().Name, (cliArgs) => app.Config(cliArgs), (run) => app.MethodToRun(run), eCommerce.SmartApp);
                serviceRunner.RunServiceThread(debugEnabled, args, debugEnabled, runAsCommandLine);
            }
            else
            {
                ServiceBase.Run(new ServiceBase[] {
                    new ServiceRunner(Assembly.GetExecutingAssembly().GetName().Name, (cliArgs) => app.Config(cliArgs), (run) => app.MethodToRun(run), eCommerce.SmartApp) });

            }

            if (!runAsCommandLine || !debugEnabled)
            {
                Process.GetCurrentProcess().Kill();
            }

        }
    }

    public class App : IDisposable
    {
        #region BaseDirectoryRoot

        private string _baseDirectoryRoot = Path.GetPathRoot(AppDomain.CurrentDomain.BaseDirectory);

        public App()
        {
            eCommerce.SmartApp.DirectoriesAssemblyResolve.ForEach( DirectoriesAssemblyToCombine => _alternateFrameworkLibDirectories.Add(DirectoriesAssemblyToCombine.Replace("[BaseDirectoryRoot]", BaseDirectoryRoot)));
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
        }

        private string BaseDirectoryRoot
        {
            get
            {
                return _baseDirectoryRoot;
            }
            set
            {
                _baseDirectoryRoot = value;
            }
        }

        #endregion

        #region AssemblyResolve

        private List<string> _alternateFrameworkLibDirectories = new List<string>();

        private System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                var assemblyName = new AssemblyName(args.Name).Name;

                foreach (var directory in _alternateFrameworkLibDirectories)
                {
                    var path = Path.Combine(directory, assemblyName + ".dll");
                    if (File.Exists(path))
                    {
                        return System.Reflection.Assembly.LoadFrom(path);
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        #endregion

        private void ReadCommandLineSettings(string[] args)
        {
            ConsoleUtility.ReadCLISettings(args, ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None), out bool restore, out bool clear);
            Program.OpenSettingsForm = restore;
        }

        public void Config(string[] args)
        {
            ReadCommandLineSettings(args);

            var DebugMode = "Release";
            #if DEBUG
            DebugMode = "Debug";
            #endif
            var assembly = Assembly.GetExecutingAssembly();
            bool.TryParse(ConfigurationManager.AppSettings["SyncLoggerLevelOn"], out var SyncLoggerLevelOn);
            double.TryParse(ConfigurationManager.AppSettings["HoursToRestart"], out var hoursToRestart);
            Program.HoursToRestart = hoursToRestart == 0 ? 48 : hoursToRestart;
            Program.TimeStarted = DateTime.Now;
            eCommerce.SmartApp.displayErrors = false;
            eCommerce.SmartApp.Init(DebugMode, assembly.GetName().Name, FileVersionInfo.GetVersionInfo(assembly.Location).FileVersion, extensibility: false, canShowMessages: false, openSettingsForm: Program.OpenSettingsForm);
        }

        public void ExecuteService(bool runForever)
        {
            eCommerce.SmartApp.Logger.Info($"Run ExecuteService with param 'runForever' = {runForever}");
            bool runFirstTime = true;

            while (runFirstTime && eCommerce.SmartApp.IsInitialized)
            {
                try
                {
                    eCommerce.SmartApp.Logger.Info($"while (runFirstTime && eCommerce.SmartApp.IsInitialized) = true");

                    if (Start())
                    {
                        eCommerce.SmartApp.Logger.Info($"eCommerce.SettingsList.Count = {eCommerce.SettingsList.Count}");

                        foreach (Settings checkStore in eCommerce.SettingsList)
                        {
                            eCommerce.StoreID = checkStore.StoreID;
                            eCommerce.SmartApp.Logger.Info($"checkStore.StoreID = {checkStore.StoreID}");

                            eCommerce.SmartApp.Logger.Info($"eCommerce.StoreID = {checkStore.StoreID}");
                            eCommerce.Settings = checkStore;
                            eCommerce.SetStore();

                            if (checkStore.Active == false)
                            {
                                eCommerce.SmartApp.Logger.Info($"checkStore.Active == false {checkStore.StoreID}");
                            }
                            else
                            {
                                eCommerce.SmartApp.Logger.Info($"checkStore.Active == true {checkStore.StoreID}");

                                var storeURL = !string.IsNullOrWhiteSpace(eCommerce.Settings.Store.URL);
                                var accessField1 = !string.IsNullOrWhiteSpace(eCommerce.Settings.Store.AccessField1);
                                var filesFolderPath = !string.IsNullOrWhiteSpace(eCommerce.Settings.Sync.FilesFolderPath);
                                var accessField2 = !string.IsNullOrWhiteSpace(eCommerce.Settings.Store.AccessField2);
                                var accessField3 = !string.IsNullOrWhiteSpace(eCommerce.Settings.Store.AccessField3);

                                if (storeURL && (accessField1 && filesFolderPath || accessField2 && accessField3 && filesFolderPath))
                                {
                                    eCommerce.SmartApp.Logger.Info($"SyncAll() call. eCommerce.StoreID {checkStore.StoreID}");
                                    List<Family> families = new List<Family>();
                                    List<Item> items = new List<Item>();
                                    new SyncController(families, items);
                                }
                                else
                                {
                                    if (!storeURL) { 
                                        eCommerce.SmartApp.Logger.Info($"!storeURL");
                                    }
                                    if (!(accessField1 && filesFolderPath) && !(accessField2 && accessField3 && filesFolderPath))
                                    {
                                        if (!accessField1) { 
                                            eCommerce.SmartApp.Logger.Info($"!accessField1");
                                        }
                                        if (!accessField2) { 
                                            eCommerce.SmartApp.Logger.Info($"!accessField2");
                                        }
                                        if (!accessField3) { 
                                            eCommerce.SmartApp.Logger.Info($"!accessField3");
                                        }
                                        if (!filesFolderPath) { 
                                            eCommerce.SmartApp.Logger.Info($"!filesFolderPath");
                                        }
                                    }
                                }
                            }
                        }
                    }
                    eCommerce.SmartApp.Logger.Info($"Sleep 5 seconds | Thread.Sleep(5000);");
                    Thread.Sleep(5000);
                }
                catch (Exception e)
                {
                    eCommerce.SmartApp.Logger.Error($"catch (Exception e) = {e}");
                }
                runFirstTime = runForever;
            }
            eCommerce.SmartApp.Logger.Info($"out of while loop, runFirstTime = {runFirstTime} ");
        }

        public void MethodToRun(bool runForever)
        {
            if (eCommerce.SmartApp.IsInitialized)
            {

                ExecuteService(runForever);
            }
        }

        public static bool Start()
        {

            eCommerce.SettingsList = eCommerce.SmartApp.Settings.GetLocalSettings<List<Settings>>();

            if (eCommerce.SettingsList != null)
            {
                if (eCommerce.SettingsList.Count > 0)
                {
                    if (int.TryParse(IniFileController.GetInstance().Read("StoreID"), out var storeId))
                    {
                        if (eCommerce.SettingsList.FirstOrDefault(x => x.StoreID.Equals(storeId)) == null)
                        {
                            eCommerce.SmartApp.Logger.Error($"Settings.json not contains value {storeId}");
                            return false;
                        }

                        eCommerce.StoreID = storeId;
                    }
                    eCommerce.Settings = eCommerce.SettingsList.FirstOrDefault(x => x.StoreID.Equals(eCommerce.StoreID));
                }
            }
            else
            {
                eCommerce.SettingsList = new List<Settings>();
            }
            //no settings exist, we need to create them here.
            if (eCommerce.Settings == null)
            {

                eCommerce.Settings = new Settings();
                eCommerce.SettingsList.Add(eCommerce.Settings);
                eCommerce.SmartApp.Settings.SetLocalSetttings(eCommerce.SettingsList);
            }

            eCommerce.SetStore();
            return true;
        }

        private void SetStore()
        {
            switch (eCommerce.Settings.Store.Type.ToUpper())
            {
                case "SHOPIFY":
                    eCommerce.Store = new ShopifyController();
                    break;
                case "WOOCOMMERCE":
                    eCommerce.Store = new WooCommerceController();
                    break;
                case "PRESTASHOP":
                    eCommerce.Store = new PrestaShopController();
                    break;
                case "MAGENTO":
                    eCommerce.Store = new MagentoController();
                    break;
                case "WHMCS":
                    eCommerce.Store = new WHMCSController();
                    break;
                default:
                    eCommerce.Store = null;
                    break;
            }
        }


        public void Dispose()
        {
            eCommerce.Store = null;
            eCommerce.Settings = null;
            SyncController.UXSDExtraData = null;
            SyncController.SyncGUID = Guid.Empty.ToString();
        }
        
    }
}
