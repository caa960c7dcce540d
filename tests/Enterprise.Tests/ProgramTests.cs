extern alias program;

using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using SmartShop.Core.Models;
using StandInServers;
using VelvaTo.Core.Controllers;
using VelvaTo.XD.Utilities;
using Xunit;
using App = program::eCommerce.XD.App;
using eCommerce = SmartShop.Core.eCommerce;
using Family = VelvaTo.Core.Models.Family;
using Item = VelvaTo.Core.Models.Item;

namespace Enterprise.Tests
{
    /// <summary>
    /// The program's run (App.MethodToRun) behind the licence checks: the stores of Settings.json are
    /// synced one after the other against the Shopify and WooCommerce stand-ins.
    /// </summary>
    [Collection("XD")]
    public class ProgramTests : IDisposable
    {
        private readonly XdFixture _xd;
        private readonly Server _server;
        private readonly string _folder;
        private readonly string _appPath;

        public ProgramTests(XdFixture xd)
        {
            _xd = xd;
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Resetting clears what earlier tests posted, so the assertions below can expect
            // exactly one collection and product.
            Shopify.Reset();
            WooCommerce.Reset();
            _server = Shopify.Map(WooCommerce.Map(new Server(port))).Start();

            _folder = Path.Combine(Path.GetTempPath(), "enterprise-tests-program");
            // A folder left by an earlier run is deleted so no stale Settings.json or images are
            // read.
            if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
            Directory.CreateDirectory(_folder);
            // Emptied so the DISTINCT Key2 check sees only the rows this test's run writes.
            XdFixture.Execute($"DELETE FROM {XdFixture.Database}.UX_SD_ExtraData;");
            // The fixture's path is saved for Dispose to put back, since other test classes share
            // the same app.
            _appPath = _xd.App.appPath;
            _xd.App.appPath = _folder;
            _xd.App.Settings = _xd.App.Settings ?? new SettingsController(_xd.App);
            eCommerce.SmartApp = _xd.App;
        }

        public void Dispose()
        {
            _server.Dispose();
            _xd.App.appPath = _appPath;
        }

        /// <summary>A store at the stand-ins that exports families and items changed since the given time.</summary>
        private Settings Store(int storeID, string type, DateTime since)
        {
            var settings = new Settings { StoreID = storeID };
            settings.Store.Type = type;
            settings.Store.URL = _server.BaseUrl + (type == "SHOPIFY" ? "/" : string.Empty);
            settings.Store.AccessField1 = "key";
            settings.Store.AccessField2 = "secret";
            settings.Sync.FilesFolderPath = settings.Export.Item.ImagesFolderPath = settings.Export.Family.ImagesFolderPath = _folder;
            settings.Sync.SyncFamilies = settings.Sync.SyncItems = true;
            // With both times at since, only families and items whose change time is after since
            // are exported.
            settings.Sync.FamiliesSyncTime = settings.Sync.ItemsSyncTime = since;
            settings.Export.Item.WarehouseIDs = new List<int> { 1 };
            settings.Export.Item.WarehouseRelation = new List<WarehouseRelation> { new WarehouseRelation { location = "gid://shopify/Location/1", WarehouseIDs = new List<int> { 1 } } };
            // Shopify takes a product's title from extra data.
            settings.Sync.SyncExtraData = true;
            // SageID holds two SELECTs separated by a semicolon, the second with an {itemID}
            // placeholder.
            settings.ExtraData.Add(new ExtraData { SageType = "Query", SageID = "SELECT Description FROM items;SELECT Description FROM items WHERE KeyId = '{itemID}'", StoreType = "TITLE", StoreTypeName = "title", RunAtMainExtraDataExecution = false });
            return settings;
        }

        /// <summary>
        /// With no store pinned in the ini, one pass syncs the active Shopify and WooCommerce stores,
        /// skips the inactive store and the one without a URL, and saves the sync times of the synced
        /// stores back to Settings.json.
        /// </summary>
        [Fact]
        public void MethodToRun_syncs_each_active_store_and_skips_the_others()
        {
            // Precondition: the ini's StoreID must not parse as an integer, so no store is pinned;
            // the second test clears it in its finally to keep this true.
            Assert.False(int.TryParse(IniFileController.GetInstance().Read("StoreID"), out _));

            // Only what is changed from here on is exported.
            var since = DateTime.Now.AddSeconds(1);
            // since is one second ahead and the wait is two, so the family and item posted next
            // are changed at least a second after since.
            Thread.Sleep(2000);
            _xd.App.SageControllers.Family.Post(new Family { FamilyID = 9101, Description = "Programa" });
            _xd.App.SageControllers.Item.Post(new Item { ItemID = "PGITEM", Description = "Artigo do programa", FamilyID = 9101, TaxableGroupID = 1, TaxIncludedPrice = 9.9 });
            // XD keeps its lists in static state; reloading makes the new family and item visible
            // to the run.
            XdFixture.ReloadLists();

            var noURL = Store(4, "WOOCOMMERCE", since);
            noURL.Store.URL = string.Empty;
            var inactive = Store(3, "SHOPIFY", since);
            inactive.Active = false;
            // Stores 1 and 2 are exported; store 3 is inactive and store 4 has no URL.
            _xd.App.Settings.SetLocalSetttings(new List<Settings> { Store(1, "SHOPIFY", since), Store(2, "WOOCOMMERCE", since), inactive, noURL });

            new App().MethodToRun(false);

            Assert.Equal(new[] { "Programa" }, Shopify.Collections().Select(c => (string)c["title"]));
            Assert.Equal(new[] { "Artigo do programa" }, Shopify.Products().Select(p => (string)p["title"]));
            Assert.Equal(new[] { "Programa" }, WooCommerce.List("products/categories").Select(c => (string)c["name"]));
            Assert.Equal(new[] { "Artigo do programa" }, WooCommerce.List("products").Select(p => (string)p["name"]));
            var links = SQLUtility.GetDataTable("SELECT DISTINCT Key2 FROM UX_SD_ExtraData ORDER BY Key2").Rows.Cast<DataRow>().Select(r => (string)r[0]);
            // Key2 holds only 1 and 2, so extra data was linked only for the two synced stores.
            Assert.Equal(new[] { "1", "2" }, links);

            var saved = _xd.App.Settings.GetLocalSettings<List<Settings>>().ToDictionary(s => s.StoreID);
            Assert.All(new[] { saved[1], saved[2] }, s => Assert.True(s.Sync.FamiliesSyncTime > since && s.Sync.ItemsSyncTime > since));
            // Skipped stores keep since unchanged in both fields.
            Assert.All(new[] { saved[3], saved[4] }, s => Assert.Equal((since, since), (s.Sync.FamiliesSyncTime, s.Sync.ItemsSyncTime)));
        }

        /// <summary>A store pinned in the ini does not keep the pass from syncing each store.</summary>
        [Fact]
        public void MethodToRun_syncs_each_store_also_with_a_store_pinned_in_the_ini()
        {
            var since = DateTime.Now.AddSeconds(1);
            // Same timing as the first test: changes land at least a second after since.
            Thread.Sleep(2000);
            _xd.App.SageControllers.Family.Post(new Family { FamilyID = 9102, Description = "Fixado" });
            _xd.App.SageControllers.Item.Post(new Item { ItemID = "PGPINNED", Description = "Artigo fixado", FamilyID = 9102, TaxableGroupID = 1, TaxIncludedPrice = 1 });
            XdFixture.ReloadLists();
            _xd.App.Settings.SetLocalSetttings(new List<Settings> { Store(1, "SHOPIFY", since), Store(2, "WOOCOMMERCE", since) });

            // Pins store 2; the finally clears it even if the run throws, keeping the first test's
            // precondition.
            IniFileController.GetInstance().Write("StoreID", "2");
            try
            {
                new App().MethodToRun(false);
            }
            finally
            {
                IniFileController.GetInstance().Write("StoreID", string.Empty);
            }

            // Shopify is store 1, not the pinned one, yet it still received the item.
            Assert.Equal(new[] { "Artigo fixado" }, Shopify.Products().Select(p => (string)p["title"]));
            Assert.Equal(new[] { "Artigo fixado" }, WooCommerce.List("products").Select(p => (string)p["name"]));
        }
    }
}
