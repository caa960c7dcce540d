/*
 * Drives the WooCommerce connector end to end. Each test fills XD through SageControllers or SQL,
 * points eCommerce at a local WooCommerce server started for that test, runs a sync, and then
 * checks the shop through WooCommerce.List and the links stored in UX_SD_ExtraData. The
 * constructor resets the server's data and empties documents, document lines and extra-data links,
 * so every test starts with an empty shop and no links. UseStore must run before any sync, since
 * it installs the settings and the store. ExportCatalogue builds and exports a family tree with
 * one variable and one simple product, and Send talks to the shop's REST API directly.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using SmartShop.Core;
using SmartShop.Core.ControllersNew;
using SmartShop.Core.HelpersNew;
using SmartShop.Core.Models;
using StandInServers;
using VelvaTo.Core.Controllers;
using VelvaTo.XD.Utilities;
using Xunit;
using Family = VelvaTo.Core.Models.Family;
using Item = VelvaTo.Core.Models.Item;

namespace Enterprise.Tests
{
    /// <summary>
    /// The WooCommerce connector against the WooCommerce stand-in server and the XD database, behind
    /// the licence checks: each test runs new SyncController(...) with a WooCommerce store in the
    /// settings, as the program does.
    /// </summary>
    [Collection("XD")]
    public class WooCommerceTests : IDisposable
    {
        private readonly XdFixture _xd;
        /// <summary>
        /// One server per test: started in the constructor on a free loopback port and disposed in
        /// Dispose.
        /// </summary>
        private readonly Server _server;

        public WooCommerceTests(XdFixture xd)
        {
            _xd = xd;
            // Binding to port 0 lets the OS pick an unused port; the listener is stopped so the
            // server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // Reset clears what an earlier test left in the server, and Map attaches its routes
            // before Start.
            WooCommerce.Reset();
            _server = WooCommerce.Map(new Server(port)).Start();

            // The database is shared across the XD collection, so these three tables are emptied
            // to let checks such as "a single row in documents" hold.
            XdFixture.Execute($"DELETE FROM {XdFixture.Database}.UX_SD_ExtraData; DELETE FROM {XdFixture.Database}.document_lines; DELETE FROM {XdFixture.Database}.documents;");
            // Both are kept if an earlier test already set them.
            _xd.App.appPath = _xd.App.appPath ?? _xd.ConfigFolder;
            _xd.App.Settings = _xd.App.Settings ?? new SettingsController(_xd.App);
            // The shop library reads the program's app through this static, so it must be set
            // before any sync.
            eCommerce.SmartApp = _xd.App;
        }

        public void Dispose() => _server.Dispose();

        /// <summary>A WooCommerce store on the stand-in, colour and size exported as attributes.</summary>
        private Settings UseStore()
        {
            var settings = new Settings();
            // WOOCOMMERCE selects the store in SetStore; the key and secret are the same values
            // Send puts in its query string.
            settings.Store.Type = "WOOCOMMERCE";
            settings.Store.URL = _server.BaseUrl;
            settings.Store.AccessField1 = "ck_key";
            settings.Store.AccessField2 = "cs_secret";
            // Files and both image folders share one folder under the fixture's config folder.
            settings.Sync.FilesFolderPath = settings.Export.Item.ImagesFolderPath = settings.Export.Family.ImagesFolderPath = Path.Combine(_xd.ConfigFolder, "files");
            settings.Export.Item.WarehouseIDs = new List<int> { 1 };
            // Imported orders become FT documents in series 1, as the order test reads back from
            // documents.
            settings.Import.Sage.TransDocument = "FT";
            settings.Import.Sage.TransSerial = "1";
            // Colour and size are mapped to shop attributes named Cor and Tamanho, which the tests
            // look up by name.
            settings.ExtraData = new List<ExtraData>
            {
                new ExtraData { SageType = "Color", SageID = "", StoreType = "ATTRIBUTE", StoreTypeName = "Cor" },
                new ExtraData { SageType = "Size", SageID = "", StoreType = "ATTRIBUTE", StoreTypeName = "Tamanho" },
            };
            // The settings become both the current settings and the only entry in SettingsList
            // before SetStore reads them.
            eCommerce.Settings = settings;
            eCommerce.SettingsList = new List<Settings> { settings };
            eCommerce.SetStore();
            return settings;
        }

        /// <summary>
        /// Families 7101 and its child 7102, and in 7102 the items {prefix}-CAMISA (colours Azul and
        /// Verde, sizes M and L) and {prefix}-MEIA (5 in stock), exported with prices and stock.
        /// </summary>
        private void ExportCatalogue(Settings settings, string prefix, int attributeIds)
        {
            settings.Sync.SyncFamilies = settings.Sync.SyncExtraData = settings.Sync.SyncItems = settings.Sync.SyncVariants = true;
            settings.Sync.SyncPricesV2 = settings.Sync.SyncStocksV2 = true;
            var sage = _xd.App.SageControllers;
            // The families are posted without a parent; the parent link reaches the shop through
            // the families passed to SyncController below.
            sage.Family.Post(new Family { FamilyID = 7101, Description = "Roupa" });
            sage.Family.Post(new Family { FamilyID = 7102, Description = "Camisas" });
            sage.Item.Post(new Item { ItemID = prefix + "-CAMISA", Description = "Camisa", FamilyID = 7102, TaxableGroupID = 1, TaxIncludedPrice = 24.6 });
            sage.Item.Post(new Item { ItemID = prefix + "-MEIA", Description = "Meia", FamilyID = 7102, TaxableGroupID = 1, TaxIncludedPrice = 3.5 });
            // REPLACE lets a rerun reuse the same ids, and attributeIds keeps each test's rows
            // apart: 9701 gives ids 9702 to 9705. MEIA gets 5 units in warehouse 1, the one
            // warehouse exported.
            XdFixture.Execute($"REPLACE INTO {XdFixture.Database}.item_attribute_values (Id, ItemKeyId, AttributeName, Value) VALUES " +
                $"({attributeIds + 1}, '{prefix}-CAMISA', 'Cor', 'Azul'), ({attributeIds + 2}, '{prefix}-CAMISA', 'Cor', 'Verde'), " +
                $"({attributeIds + 3}, '{prefix}-CAMISA', 'Tamanho', 'M'), ({attributeIds + 4}, '{prefix}-CAMISA', 'Tamanho', 'L'); " +
                $"REPLACE INTO {XdFixture.Database}.ItemStock (ItemKeyId, WarehouseId, Quantity) VALUES ('{prefix}-MEIA', 1, 5);");
            // Reloads the global lists so the sync sees the rows written with SQL.
            XdFixture.ReloadLists();

            // Creating SyncController runs the sync; here 7102 is given ParentID 7101, which
            // becomes the shop category's parent.
            new SyncController(new[] { new Family { FamilyID = 7101, Description = "Roupa" }, new Family { FamilyID = 7102, ParentID = 7101, Description = "Camisas" } },
                new[] { new Item { ItemID = prefix + "-CAMISA" }, new Item { ItemID = prefix + "-MEIA" } });
        }

        /// <summary>
        /// Null when no product has the sku, which the deletion test relies on.
        /// </summary>
        private static JObject Product(string sku) => WooCommerce.List("products").SingleOrDefault(p => (string)p["sku"] == sku);

        private static DataTable Query(string sql) => SQLUtility.GetDataTable(sql);

        [Fact]
        public void Families_items_and_extra_data_become_categories_products_and_variations()
        {
            ExportCatalogue(UseStore(), "WC1", 9701);

            var categories = WooCommerce.List("products/categories").ToDictionary(c => (string)c["name"]);
            // Roupa is a top-level category (parent 0), and Camisas points at Roupa's shop id.
            Assert.Equal(0, (int)categories["Roupa"]["parent"]);
            Assert.Equal((int)categories["Roupa"]["id"], (int)categories["Camisas"]["parent"]);

            var attributes = WooCommerce.List("products/attributes").ToDictionary(a => (string)a["name"]);
            var colours = WooCommerce.List($"products/attributes/{attributes["Cor"]["id"]}/terms").Select(t => (string)t["name"]).ToList();
            Assert.Contains("Azul", colours);
            Assert.Contains("Verde", colours);
            Assert.Contains("L", WooCommerce.List($"products/attributes/{attributes["Tamanho"]["id"]}/terms").Select(t => (string)t["name"]));

            // The simple product's sku is the item id followed by "-0-0".
            var meia = Product("WC1-MEIA-0-0");
            // The name, the price 3.5 from TaxIncludedPrice and the 5 units in warehouse 1 arrive,
            // with status instock.
            Assert.Equal(("Meia", "3.5", 5, "instock"), ((string)meia["name"], (string)meia["regular_price"], (int)meia["stock_quantity"], (string)meia["stock_status"]));
            Assert.Equal((int)categories["Camisas"]["id"], (int)meia["categories"].Single()["id"]);

            var camisa = Product("WC1-CAMISA-0-0");
            Assert.Equal("variable", (string)camisa["type"]);
            // The attributes appear in the order of the ExtraData list, Cor then Tamanho.
            Assert.Equal(new[] { (int)attributes["Cor"]["id"], (int)attributes["Tamanho"]["id"] }, camisa["attributes"].Select(a => (int)a["id"]));
            var variations = WooCommerce.List($"products/{camisa["id"]}/variations");
            // Two colours times two sizes gives 4 variations.
            Assert.Equal(4, variations.Count);
            var azulM = variations.Single(v => v["attributes"].Select(a => (string)a["option"]).SequenceEqual(new[] { "Azul", "M" }));
            Assert.Equal("24.6", (string)azulM["regular_price"]);
            Assert.StartsWith("WC1-CAMISA-", (string)azulM["sku"]);
            // Each variation is linked in UX_SD_ExtraData under its sku, with the shop's variation
            // id as Value.
            Assert.Equal((string)azulM["id"], (string)Query($"SELECT Value FROM UX_SD_ExtraData WHERE Entity = 'Variation' AND EntityID = '{azulM["sku"]}'").Rows[0][0]);
        }

        /// <summary>
        /// With the links of the colour terms lost, posting the attribute again meets the terms the
        /// shop already has (term_exists): their ids are taken and linked, and nothing is duplicated.
        /// </summary>
        [Fact]
        public void Extra_data_posted_again_reuses_the_existing_terms()
        {
            var settings = UseStore();
            settings.Sync.SyncExtraData = true;
            // Dropping the size mapping leaves colour as the only exported attribute, which is why
            // Single is used below.
            settings.ExtraData.RemoveAt(1);
            XdFixture.Execute($"REPLACE INTO {XdFixture.Database}.item_attribute_values (Id, ItemKeyId, AttributeName, Value) VALUES (9721, 'WC2-CAMISA', 'Cor', 'Azul');");
            _xd.App.SageControllers.Item.Post(new Item { ItemID = "WC2-CAMISA", Description = "Camisa", FamilyID = 7102, TaxableGroupID = 1, TaxIncludedPrice = 24.6 });
            XdFixture.ReloadLists();

            // With no families or items, this sync exports only the extra data.
            new SyncController(new Family[0], new Item[0]);
            var colour = WooCommerce.List("products/attributes").Single();
            var terms = WooCommerce.List($"products/attributes/{colour["id"]}/terms");
            // Losing the Attribute links makes the second sync post the colour and its terms
            // again.
            XdFixture.Execute($"DELETE FROM {XdFixture.Database}.UX_SD_ExtraData WHERE Entity = 'Attribute'");
            new SyncController(new Family[0], new Item[0]);

            Assert.Equal("Cor", (string)WooCommerce.List("products/attributes").Single()["name"]);
            // The same term ids in the same order show that nothing new was created.
            Assert.Equal(terms.Select(t => (int)t["id"]), WooCommerce.List($"products/attributes/{colour["id"]}/terms").Select(t => (int)t["id"]));
            var linked = Query("SELECT EntityID, Value FROM UX_SD_ExtraData WHERE Entity = 'Attribute'").Rows.Cast<DataRow>().ToDictionary(r => (string)r["EntityID"], r => (string)r["Value"]);
            Assert.Equal(terms.Select(t => (string)t["id"]).OrderBy(i => i), linked.Values.OrderBy(i => i));
            // Term links are keyed by lower-case attribute and value joined by a hyphen, as in
            // cor-azul.
            Assert.Equal((string)terms.Single(t => (string)t["name"] == "Azul")["id"], linked["cor-azul"]);
        }

        /// <summary>
        /// A processing order for 2 of the item becomes a sales document in XD and is tagged with the
        /// success status; the stock the sale leaves in XD and new prices reach the products and
        /// variations.
        /// </summary>
        [Fact]
        public void Order_becomes_a_sales_document_and_is_tagged_and_new_stock_and_price_reach_the_product()
        {
            var settings = UseStore();
            ExportCatalogue(settings, "WC3", 9731);
            // The catalogue is already in the shop, so from here only documents, prices and stock
            // are synced.
            settings.Sync.SyncFamilies = settings.Sync.SyncExtraData = settings.Sync.SyncItems = false;
            settings.Sync.SyncDocumentsV2 = true;
            // Orders in these statuses are imported, and an imported order is set to completed in
            // the shop.
            settings.Import.Store.DocumentStatus = new List<string> { "processing", "on-hold" };
            settings.Import.Store.ImportedSuccess = "completed";
            Thread.Sleep(1100);
            // New tax-included prices are patched in XD after the export, so the next sync must
            // carry them to the shop.
            foreach (var (itemID, price) in new[] { ("WC3-MEIA", 4.2), ("WC3-CAMISA", 29.9) })
            {
                var item = (Item)_xd.App.SageControllers.Item.Get(itemID).Data;
                item.TaxIncludedPrice = price;
                _xd.App.SageControllers.Item.Patch(item);
            }
            // An order for 2 units of MEIA at 3.50, total 7.00, paid by bacs.
            var order = PostOrder(new JObject
            {
                ["status"] = "processing", ["payment_method"] = "bacs", ["total"] = "7.00", ["customer_note"] = "Deixar na porta",
                ["billing"] = new JObject { ["first_name"] = "Ana", ["last_name"] = "Silva", ["address_1"] = "Rua A 1", ["city"] = "Lisboa", ["postcode"] = "1000-001", ["country"] = "PT", ["email"] = "ana@loja.pt", ["phone"] = "910000000" },
                ["shipping"] = new JObject { ["first_name"] = "Ana", ["last_name"] = "Silva", ["address_1"] = "Rua A 1", ["city"] = "Lisboa", ["postcode"] = "1000-001", ["country"] = "PT" },
                ["line_items"] = new JArray(new JObject { ["name"] = "Meia", ["sku"] = "WC3-MEIA-0-0", ["quantity"] = 2, ["price"] = 3.5, ["total"] = "7.00", ["variation_id"] = 0, ["tax_class"] = "" }),
            });

            // One sync imports the order, tags it and pushes stock and prices.
            new SyncController(new Family[0], new Item[0]);

            var document = Query("SELECT Guid, EntityName, ExtraDocReference FROM documents").Rows.Cast<DataRow>().Single();
            // The document takes the billing name, and ExtraDocReference is built from the order
            // number and the total.
            Assert.Equal(("Ana Silva", $"#{order["number"]} - {7.00m}€ - "), ((string)document["EntityName"], (string)document["ExtraDocReference"]));
            var line = Query($"SELECT ItemKeyId, Quantity FROM document_lines WHERE DocumentGuid = '{document["Guid"]}'").Rows.Cast<DataRow>().Single();
            // The order line's sku "WC3-MEIA-0-0" is mapped back to item WC3-MEIA with quantity 2.
            Assert.Equal(("WC3-MEIA", 2m), ((string)line["ItemKeyId"], (decimal)line["Quantity"]));
            Assert.Equal("completed", (string)WooCommerce.List("orders").Single()["status"]);

            var meia = Product("WC3-MEIA-0-0");
            // 5 in stock less the 2 sold leaves 3, and the price is the patched 4.2.
            Assert.Equal((3, "instock", "4.2"), ((int)meia["stock_quantity"], (string)meia["stock_status"], (string)meia["regular_price"]));
            var camisa = Product("WC3-CAMISA-0-0");
            // All four variations and the parent product carry the patched 29.9.
            Assert.Equal(new[] { "29.9", "29.9", "29.9", "29.9", "29.9" },
                WooCommerce.List($"products/{camisa["id"]}/variations").Append(camisa).Select(p => (string)p["regular_price"]));
        }

        /// <summary>
        /// An item made inactive in XD, with inactive items to be deleted, is removed from the shop
        /// with its variations and links, not those of an item whose id starts with its own; a
        /// product removed in the shop is created again.
        /// </summary>
        [Fact]
        public void Inactive_item_is_deleted_from_the_shop_and_a_product_removed_in_the_shop_is_created_again()
        {
            var settings = UseStore();
            ExportCatalogue(settings, "WC4", 9741);
            // Both products are read before the sync so their old ids can be compared afterwards.
            var camisa = Product("WC4-CAMISA-0-0");
            var meia = Product("WC4-MEIA-0-0");
            // Marked inactive with SQL, so the lists are reloaded for the sync to see it.
            XdFixture.Execute($"UPDATE {XdFixture.Database}.items SET Inactive = 1 WHERE KeyId = 'WC4-CAMISA'");
            XdFixture.ReloadLists();
            // These flags make the sync delete an item that breaks the export rules instead of
            // leaving it in the shop.
            settings.Export.Item.MandatoryExportToTouch = settings.Export.Item.DeleteUponRuleViolation = true;
            // force=true removes MEIA from the shop while its link in XD remains.
            Delete($"products/{meia["id"]}");
            // A link under an id that begins with WC4-CAMISA, which must survive the deletion of
            // WC4-CAMISA's links.
            ShopHelper.UpdateUXSDExtraDataRecord(new VelvaTo.Core.Models.UX_SD_ExtraDataModel { Entity = "Variation", EntityID = "WC4-CAMISAS-1-1", Value = "998" });

            new SyncController(new Family[0], new[] { new Item { ItemID = "WC4-CAMISA" }, new Item { ItemID = "WC4-MEIA" } });

            // CAMISA, its variations and its own links are gone, and only the WC4-CAMISAS-1-1 link
            // is left.
            Assert.Null(Product("WC4-CAMISA-0-0"));
            Assert.Empty(WooCommerce.List($"products/{camisa["id"]}/variations"));
            Assert.Equal(new[] { "WC4-CAMISAS-1-1" }, Query("SELECT EntityID FROM UX_SD_ExtraData WHERE EntityID LIKE 'WC4-CAMISA%'").Rows.Cast<DataRow>().Select(r => (string)r[0]));
            var again = Product("WC4-MEIA-0-0");
            // MEIA is created again under a new shop id, and its Item link is updated to that id.
            Assert.NotEqual((int)meia["id"], (int)again["id"]);
            Assert.Equal((string)again["id"], (string)Query("SELECT Value FROM UX_SD_ExtraData WHERE Entity = 'Item' AND EntityID = 'WC4-MEIA'").Rows[0][0]);
        }

        /// <summary>An item whose upsell extra data is not a product id is reported as not posted.</summary>
        [Fact]
        public void Item_whose_upsell_is_not_a_product_id_is_not_posted()
        {
            var settings = UseStore();
            settings.Sync.SyncItems = settings.Sync.SyncExtraData = true;
            // A Query extra data mapped to UPSELL whose query returns text rather than a product
            // id.
            settings.ExtraData.Add(new ExtraData { SageType = "Query", SageID = "SELECT 'nenhum';SELECT 'nenhum'", StoreType = "UPSELL", StoreTypeName = "upsell" });
            _xd.App.SageControllers.Item.Post(new Item { ItemID = "WC5-MEIA", Description = "Meia", FamilyID = 7102, TaxableGroupID = 1, TaxIncludedPrice = 3.5 });
            XdFixture.ReloadLists();
            // LoadData is called before SyncItems, which is called directly instead of through a
            // full sync.
            SyncController.LoadData();

            var result = SyncController.SyncItems(new[] { new Item { ItemID = "WC5-MEIA" } });

            // The result pairs the item id with false for the item that was not posted.
            Assert.Equal(("WC5-MEIA", false), (result.Single().Item1, result.Single().Item2));
        }

        /// <summary>
        /// An order in a reserve status (not an import status) reserves the quantities of its
        /// variations, but not of a line the shop refunded.
        /// </summary>
        [Fact]
        public void Order_reserves_its_variations_but_not_a_refunded_line()
        {
            var settings = UseStore();
            settings.Sync.SyncDocumentsV2 = settings.Sync.SyncStocksV2 = true;
            settings.Import.Store.DocumentStatus = new List<string> { "completed" };
            // Only completed orders are imported, so a processing order is not turned into a
            // document but only reserves stock.
            settings.Import.Store.DocumentCativeStock.DocumentState = new List<string> { "processing" };
            // Variations 801 and 802 are linked to CAMISA entries so the order lines can be
            // matched to them.
            ShopHelper.UpdateUXSDExtraDataRecord(new VelvaTo.Core.Models.UX_SD_ExtraDataModel { Entity = "Variation", EntityID = "WC6-CAMISA-1-1", Value = "801" });
            ShopHelper.UpdateUXSDExtraDataRecord(new VelvaTo.Core.Models.UX_SD_ExtraDataModel { Entity = "Variation", EntityID = "WC6-CAMISA-2-1", Value = "802" });
            var order = PostOrder(new JObject
            {
                ["status"] = "processing",
                ["line_items"] = new JArray(new JObject { ["name"] = "Camisa", ["quantity"] = 2, ["variation_id"] = 801 }, new JObject { ["name"] = "Camisa", ["quantity"] = 3, ["variation_id"] = 802 }),
            });
            // Refunds both units of the first line, which is for variation 801.
            Send("POST", $"orders/{order["id"]}/refunds", new JObject { ["amount"] = "20.00", ["line_items"] = new JArray(new JObject { ["id"] = order["line_items"][0]["id"], ["quantity"] = 2 }) }.ToString());

            SyncController.LoadData();
            SyncController.SyncStocks();

            // Ordered by Value, 801 then 802: the refunded line reserves 0 and the other reserves
            // its 3.
            Assert.Equal(new[] { 0L, 3L }, Query("SELECT Reserves FROM UX_SD_ExtraData WHERE Entity = 'Variation' ORDER BY Value").Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r[0])));
        }

        /// <summary>
        /// Posts the order and returns the shop's copy, which carries the id and line ids the shop
        /// assigned.
        /// </summary>
        private JObject PostOrder(JObject order) => JObject.Parse(Send("POST", "orders", order.ToString()));

        /// <summary>
        /// force=true deletes the product outright.
        /// </summary>
        private void Delete(string path) => Send("DELETE", path + "?force=true", null);

        /// <summary>A request to the stand-in's REST API with the store's key and secret.</summary>
        private string Send(string method, string path, string body)
        {
            // The key and secret go in the query string, joined with "&" when the path already has
            // a query.
            var request = (HttpWebRequest)WebRequest.Create($"{_server.BaseUrl}/wp-json/wc/v3/{path}{(path.Contains("?") ? "&" : "?")}consumer_key=ck_key&consumer_secret=cs_secret");
            request.Method = method;
            if (body != null)
            {
                request.ContentType = "application/json";
                var bytes = Encoding.UTF8.GetBytes(body);
                // The JSON body is written as UTF-8 before the response is requested.
                using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            }
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                // Returns the raw body; callers parse it as needed.
                return reader.ReadToEnd();
            }
        }
    }
}
