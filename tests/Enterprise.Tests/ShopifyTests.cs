/*
 * Runs the Shopify connector end to end against a local Shopify server and, for image uploads, a
 * local FTP server that requires TLS. Each test builds store settings with UseShopify, seeds XD's
 * database through the fixture and the Sage controllers, and runs one or more SyncController
 * passes. It then checks the shop's state through ShopifyShop's accessors and checks XD's tables.
 * The constructor resets the shop, starts a fresh server on a free port, recreates the image
 * folder and empties the document and link tables, so every test starts from the same state.
 * UseShopify installs the static eCommerce settings and store before each sync.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using SmartShop.Core;
using SmartShop.Core.ControllersNew;
using SmartShop.Core.Models;
using StandInServers;
using VelvaTo.Core.Controllers;
using VelvaTo.XD.Utilities;
using Xunit;
using Family = VelvaTo.Core.Models.Family;
using Item = VelvaTo.Core.Models.Item;
using ShopifyShop = StandInServers.Shopify;

namespace Enterprise.Tests
{
    /// <summary>
    /// The Shopify connector against the Shopify stand-in, behind the licence checks: each test sets
    /// up a Shopify store in the settings and runs the sync as the service does.
    /// </summary>
    [Collection("XD")]
    public class ShopifyTests : IDisposable
    {
        /// <summary>
        /// The shop location that UseShopify maps XD warehouse 1 to; Available keeps only inventory
        /// levels at this location.
        /// </summary>
        private const string Location = "gid://shopify/Location/1";
        private readonly XdFixture _xd;
        /// <summary>
        /// Created in the constructor and disposed in Dispose, so each test gets its own server and
        /// port.
        /// </summary>
        private readonly Server _server;
        /// <summary>
        /// Serves as the sync files folder and both image folders; it is wiped for each test so
        /// images from one test never reach the next.
        /// </summary>
        private readonly string _folder;

        public ShopifyTests(XdFixture xd)
        {
            _xd = xd;
            // Resets the shop's shared state before the routes are mapped, since xUnit builds a
            // new instance of the class for each test.
            ShopifyShop.Reset();
            // Maps the Shopify routes onto a new server on a free port and starts it; its BaseUrl
            // feeds the store URL and the GraphQL helper.
            _server = ShopifyShop.Map(new Server(FreePort())).Start();
            _folder = Path.Combine(Path.GetTempPath(), "enterprise-tests-shopify");
            // The recursive delete drops files that earlier tests left behind.
            if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
            Directory.CreateDirectory(_folder);

            // Empties the extra-data links, the document lines and the documents, so the order
            // import counts and the entity-to-shop links both start from none.
            XdFixture.Execute($"DELETE FROM {XdFixture.Database}.UX_SD_ExtraData; DELETE FROM {XdFixture.Database}.document_lines; DELETE FROM {XdFixture.Database}.documents;");
            // Fills in the app path and settings only where the fixture left them null, keeping
            // anything the fixture already set.
            _xd.App.appPath = _xd.App.appPath ?? _xd.ConfigFolder;
            _xd.App.Settings = _xd.App.Settings ?? new SettingsController(_xd.App);
            // Points the static eCommerce class at the fixture's app for the syncs that follow.
            eCommerce.SmartApp = _xd.App;
        }

        /// <summary>
        /// Stops only the server; the shop's data is reset by the next constructor.
        /// </summary>
        public void Dispose() => _server.Dispose();

        private static int FreePort()
        {
            // Binding to port 0 lets the OS choose a free port, and stopping the listener at once
            // leaves that port for the server to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>A Shopify store at the stand-in, with every sync step off.</summary>
        private Settings UseShopify()
        {
            // Only the store, the token, the folders and the warehouse mapping are filled in; each
            // test then switches on the sync flags it needs. The same object also becomes the
            // static current settings and the only entry in the settings list.
            var settings = new Settings();
            settings.Store.Type = "SHOPIFY";
            settings.Store.URL = _server.BaseUrl + "/";
            // The same token that the GraphQL helper sends in X-Shopify-Access-Token.
            settings.Store.AccessField1 = "shpat_token";
            settings.Sync.FilesFolderPath = settings.Export.Item.ImagesFolderPath = settings.Export.Family.ImagesFolderPath = _folder;
            settings.Export.Item.WarehouseIDs = new List<int> { 1 };
            // Maps XD warehouse 1 to the Location constant, so stock exported from warehouse 1
            // shows up at that location and Available can find it.
            settings.Export.Item.WarehouseRelation = new List<WarehouseRelation> { new WarehouseRelation { location = Location, WarehouseIDs = new List<int> { 1 } } };
            // Document type and serial that imported orders are written with in XD.
            settings.Import.Sage.TransDocument = "FT";
            settings.Import.Sage.TransSerial = "1";
            eCommerce.Settings = settings;
            eCommerce.SettingsList = new List<Settings> { settings };
            eCommerce.SetStore();
            return settings;
        }

        /// <summary>
        /// Queries use bare table names, unlike XdFixture.Execute, which prefixes
        /// XdFixture.Database.
        /// </summary>
        private static DataTable Query(string sql) => SQLUtility.GetDataTable(sql);

        /// <summary>Sends a GraphQL request to the stand-in as a shop admin would.</summary>
        private JObject GraphQL(string query)
        {
            // Posts to the shop's admin GraphQL endpoint as a JSON body with a single query field.
            var request = (HttpWebRequest)WebRequest.Create(_server.BaseUrl + "/admin/api/2025-04/graphql.json");
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Headers["X-Shopify-Access-Token"] = "shpat_token";
            var body = Encoding.UTF8.GetBytes(new JObject { ["query"] = query }.ToString());
            // The body must be written and the stream closed before GetResponse sends the request.
            using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                // The whole parsed reply is returned and callers dig into data themselves; a
                // non-success status throws a WebException from GetResponse.
                return JObject.Parse(reader.ReadToEnd());
            }
        }

        /// <summary>The available quantities of a variant at the relation's location.</summary>
        private static string Available(JToken variant) => string.Join(",", variant["inventoryItem"]["inventoryLevels"]["nodes"]
            .Where(l => (string)l["location"]["id"] == Location).Select(l => (int)l["quantities"][0]["quantity"]));

        /// <summary>
        /// Two families and two items with colours and sizes, one with an image, go out in one run,
        /// the images through the FTP server; in a second run a changed price and stock are sent and
        /// an item that lost its export flag (inactive in XD) is deleted.
        /// </summary>
        [Fact]
        public void Sync_exports_collections_and_variant_products_then_updates_and_deletes()
        {
            // The FTP server lives only for this test; disposing it kills the process and clears
            // the global certificate callback.
            using (var ftp = new FtpServer())
            {
                var settings = UseShopify();
                // Switches on every step this test checks: families, items with variants and
                // images, and then prices, stock and extra data.
                settings.Sync.SyncFamilies = settings.Sync.SyncItems = settings.Sync.SyncVariants = settings.Sync.SyncImages = true;
                settings.Sync.SyncPrices = settings.Sync.SyncStocksV2 = settings.Sync.SyncExtraData = true;
                // With export to touch mandatory and deletion on a rule violation, an item made
                // inactive in XD is removed from the shop in the second run.
                settings.Export.Item.MandatoryExportToTouch = settings.Export.Item.DeleteUponRuleViolation = true;
                // Uploads go to the local FTP server; URL is the public prefix the shop receives,
                // so an uploaded 61.jpg is expected at that prefix plus /61.jpg.
                settings.FTP = new FTPSettings { UploadToServer = true, Server = ftp.Url, User = "anonymous", Password = "tests", URL = "https://images.example/shop" };
                // Colour and size become Shopify options named Cor and Tamanho; the query entry
                // sets product titles from item descriptions.
                settings.ExtraData = new List<ExtraData>
                {
                    new ExtraData { SageType = "Color", SageID = "", StoreType = "OPTION", StoreTypeName = "Cor", RunAtMainExtraDataExecution = false },
                    new ExtraData { SageType = "Size", SageID = "", StoreType = "OPTION", StoreTypeName = "Tamanho", RunAtMainExtraDataExecution = false },
                    new ExtraData { SageType = "Query", SageID = "SELECT Description FROM items;SELECT Description FROM items WHERE KeyId = '{itemID}'", StoreType = "TITLE", StoreTypeName = "title", RunAtMainExtraDataExecution = false },
                };
                // Names follow the family ID and the item ID with position 1; only the files'
                // presence is checked after upload.
                File.WriteAllText(Path.Combine(_folder, "61.jpg"), "family image");
                File.WriteAllText(Path.Combine(_folder, "SHCAMISA_1.jpg"), "item image");

                var families = new[] { new Family { FamilyID = 61, Description = "Camisas" }, new Family { FamilyID = 62, Description = "Calças" } };
                foreach (var family in families) _xd.App.SageControllers.Family.Post(family);
                _xd.App.SageControllers.Item.Post(new Item { ItemID = "SHCAMISA", Description = "Camisa", FamilyID = 61, TaxableGroupID = 1, TaxIncludedPrice = 24.6 });
                _xd.App.SageControllers.Item.Post(new Item { ItemID = "SHCALCA", Description = "Calça", FamilyID = 62, TaxableGroupID = 1, TaxIncludedPrice = 39.9 });
                // Makes both items active, gives them colour and size values with fixed IDs and
                // stocks warehouse 1; REPLACE lets reruns overwrite the same rows. The value IDs
                // reappear in the variant SKUs as the item ID plus one colour ID and one size ID.
                XdFixture.Execute($"UPDATE {XdFixture.Database}.items SET Inactive = 0 WHERE KeyId IN ('SHCAMISA', 'SHCALCA');" +
                    $"REPLACE INTO {XdFixture.Database}.item_attribute_values (Id, ItemKeyId, AttributeName, Value) VALUES " +
                    "(9601, 'SHCAMISA', 'Cor', 'Azul'), (9602, 'SHCAMISA', 'Cor', 'Verde'), (9603, 'SHCAMISA', 'Tamanho', 'M'), (9604, 'SHCAMISA', 'Tamanho', 'L')," +
                    "(9605, 'SHCALCA', 'Cor', 'Preto'), (9606, 'SHCALCA', 'Tamanho', '40'), (9607, 'SHCALCA', 'Tamanho', '42');" +
                    $"REPLACE INTO {XdFixture.Database}.ItemStock (ItemKeyId, WarehouseId, Quantity, LastEntrance) VALUES ('SHCAMISA', 1, 8, NOW()), ('SHCALCA', 1, 5, NOW());");
                XdFixture.ReloadLists();
                // Items are passed by ID only; everything asserted below comes from the XD rows
                // written above.
                var items = new[] { new Item { ItemID = "SHCAMISA" }, new Item { ItemID = "SHCALCA" } };

                // Constructing the controller runs the sync; the object is not kept.
                new SyncController(families, items);

                var collections = ShopifyShop.Collections();
                // Titles are sorted before comparison, so the shop's ordering does not matter.
                Assert.Equal(new[] { "Calças", "Camisas" }, collections.Select(c => (string)c["title"]).OrderBy(t => t));
                Assert.Equal("https://images.example/shop/61.jpg", (string)collections.Single(c => (string)c["title"] == "Camisas")["image"]["url"]);
                Assert.True(File.Exists(Path.Combine(ftp.UploadFolder, "61.jpg")) && File.Exists(Path.Combine(ftp.UploadFolder, "SHCAMISA_1.jpg")));

                var products = ShopifyShop.Products().ToDictionary(p => (string)p["title"]);
                Assert.Equal(new[] { "Calça", "Camisa" }, products.Keys.OrderBy(k => k));
                var camisa = products["Camisa"];
                Assert.Equal(new[] { "Cor", "Tamanho" }, camisa["options"].Select(o => (string)o["name"]));
                Assert.Equal(new[] { "Azul", "Verde" }, camisa["options"][0]["values"].Select(v => (string)v));
                // Two colours times two sizes give four variants: 9601 or 9602 (Azul, Verde) with
                // 9603 or 9604 (M, L), so SHCAMISA-9601-9603 is the blue M.
                Assert.Equal(new[] { "SHCAMISA-9601-9603", "SHCAMISA-9601-9604", "SHCAMISA-9602-9603", "SHCAMISA-9602-9604" }, camisa["variants"]["nodes"].Select(v => (string)v["sku"]).OrderBy(s => s));
                // Every variant carries the item's price, 24.6 shown with two decimals, and the
                // whole stock of 8 at the mapped location; with one level there, Available yields
                // just "8".
                Assert.All(camisa["variants"]["nodes"], v => Assert.Equal(("24.60", "8"), ((string)v["price"], Available(v))));
                Assert.Equal("Camisas", (string)camisa["collections"]["nodes"].Single()["title"]);
                Assert.Equal("https://images.example/shop/SHCAMISA_1.jpg", (string)camisa["media"]["nodes"].Single()["image"]["originalSrc"]);
                // One colour times two sizes gives the trousers two variants.
                Assert.Equal(2, products["Calça"]["variants"]["nodes"].Count());
                Assert.Equal("Calças", (string)products["Calça"]["collections"]["nodes"].Single()["title"]);

                // The trousers cost less and two are left; the shirt is no longer for export.
                XdFixture.Execute($"UPDATE {XdFixture.Database}.items SET RetailPrice = 34.9 WHERE KeyId = 'SHCALCA'; UPDATE {XdFixture.Database}.items SET Inactive = 1 WHERE KeyId = 'SHCAMISA';" +
                    $"UPDATE {XdFixture.Database}.ItemStock SET Quantity = 2, LastExit = NOW() WHERE ItemKeyId = 'SHCALCA';");
                XdFixture.ReloadLists();

                // The second run reuses the same families and items.
                new SyncController(families, items);

                // A single product shows that the shirt was deleted and the trousers were updated
                // rather than duplicated.
                var calca = ShopifyShop.Products().Single();
                Assert.Equal("Calça", (string)calca["title"]);
                // 34.9 comes back as 34.90, and the stock fell from 5 to 2 on both variants.
                Assert.All(calca["variants"]["nodes"], v => Assert.Equal(("34.90", "2"), ((string)v["price"], Available(v))));
                // The shirt's link rows, all with IDs starting with SHCAMISA, are gone along with
                // the product.
                Assert.Empty(Query("SELECT * FROM UX_SD_ExtraData WHERE EntityID LIKE 'SHCAMISA%'").Rows);
            }
        }

        /// <summary>A shop product without an extra-data link is deleted by the store check; a linked one stays.</summary>
        [Fact]
        public void Store_check_deletes_shop_products_without_a_link()
        {
            var settings = UseShopify();
            // Only the store check is on, so nothing is exported and the sync only compares shop
            // products with links.
            settings.Sync.SyncStoreCheck = true;
            _xd.App.SageControllers.Item.Post(new Item { ItemID = "SHLINKED", Description = "Ligado", FamilyID = 1, TaxableGroupID = 1, TaxIncludedPrice = 1 });
            // Both products are created directly in the shop, outside the sync; only the first
            // one's ID is kept.
            var linked = (string)GraphQL("mutation { productCreate(input: {title: \"Ligado\"}) { product { id } userErrors { message } } }")["data"]["productCreate"]["product"]["id"];
            GraphQL("mutation { productCreate(input: {title: \"Solto\"}) { product { id } userErrors { message } } }");
            // Links item SHLINKED to the Ligado product; Solto gets no row in UX_SD_ExtraData.
            SmartShop.Core.HelpersNew.ShopHelper.UpdateUXSDExtraDataRecord(new VelvaTo.Core.Models.UX_SD_ExtraDataModel { Entity = "Item", EntityID = "SHLINKED", Value = linked });

            // Empty arrays: the check walks the shop's products, not the items passed in.
            new SyncController(new Family[0], new Item[0]);

            Assert.Equal(new[] { linked }, ShopifyShop.Products().Select(p => (string)p["id"]));
        }

        /// <summary>
        /// The order of the import filter becomes a sales document in XD and is tagged "OnSage"; an
        /// order outside the filter (not paid) is left alone.
        /// </summary>
        [Fact]
        public void Orders_of_the_import_filter_become_sales_documents_tagged_OnSage()
        {
            var settings = UseShopify();
            settings.Sync.SyncDocumentsV2 = true;
            // Accepts open, paid and empty statuses; pending is not in the list, so that order is
            // skipped.
            settings.Import.Store.DocumentStatus = new List<string> { "open", "paid", "" };
            // The order line's SKU names this item, so it must exist in XD.
            _xd.App.SageControllers.Item.Post(new Item { ItemID = "SHMEIA", Description = "Meia", FamilyID = 1, TaxableGroupID = 1, TaxIncludedPrice = 3.5 });
            // Builds a REST-style order in which only financial_status varies; one line of 2 at
            // 3.50 gives the 7.00 totals.
            JObject Order(string financialStatus) => JObject.Parse(@"{
                'email': 'ana@example.com', 'currency': 'EUR', 'financial_status': '" + financialStatus + @"', 'source_name': 'web',
                'total_price': '7.00', 'total_line_items_price': '7.00', 'payment_gateway_names': ['manual'],
                'billing_address': { 'first_name': 'Ana', 'last_name': 'Silva', 'address1': 'Rua A 1', 'zip': '1000-001', 'province': 'Lisboa', 'country_code': 'PT', 'phone': '910000000' },
                'customer': { 'id': 7, 'email': 'ana@example.com' },
                'line_items': [ { 'sku': 'SHMEIA', 'name': 'Meia', 'quantity': 2, 'price': '3.50', 'product_id': 1, 'variant_id': 1, 'discount_allocations': [] } ],
                'shipping_lines': [], 'discount_applications': []
            }");
            // Seeded orders come back carrying the id and order_number the shop assigned.
            var paid = ShopifyShop.SeedOrder(Order("paid"));
            var pending = ShopifyShop.SeedOrder(Order("pending"));

            new SyncController(new Family[0], new Item[0]);

            var documents = Query("SELECT Guid, ExtraDocReference FROM documents");
            Assert.Equal(1, documents.Rows.Count);
            // The document reference starts with # and the shop's order number, followed by a
            // separator.
            Assert.StartsWith("#" + paid["order_number"] + " - ", (string)documents.Rows[0]["ExtraDocReference"]);
            var line = Query($"SELECT ItemKeyId, Quantity FROM document_lines WHERE DocumentGuid = '{documents.Rows[0]["Guid"]}'").Rows.Cast<DataRow>().Single();
            // Quantity is read as decimal, so 2 is compared as 2m.
            Assert.Equal(("SHMEIA", 2m), ((string)line["ItemKeyId"], (decimal)line["Quantity"]));
            var orders = ShopifyShop.Orders().ToDictionary(o => (long)o["id"]);
            // The imported order is tagged OnSage; the skipped one keeps an empty tag string.
            Assert.Equal(("OnSage", ""), ((string)orders[(long)paid["id"]]["tags"], (string)orders[(long)pending["id"]]["tags"]));
        }

        /// <summary>
        /// With a mandatory family image, the family without one is not sent; a delete of its link to a
        /// collection that the shop refuses fails and keeps the link.
        /// </summary>
        [Fact]
        public void Family_that_breaks_its_export_rule_is_not_posted()
        {
            var settings = UseShopify();
            settings.Sync.SyncFamilies = true;
            // A family without an image breaks the rule, and with deletion on, its existing link
            // is due for removal.
            settings.Export.Family.MandatoryImage = settings.Export.Family.DeleteUponRuleViolation = true;
            // Only family 71 gets an image.
            File.WriteAllText(Path.Combine(_folder, "71.jpg"), "family image");
            // Seeds a link from family 72 to Collection 999, which was never created in the shop.
            SmartShop.Core.HelpersNew.ShopHelper.UpdateUXSDExtraDataRecord(new VelvaTo.Core.Models.UX_SD_ExtraDataModel { Entity = "Family", EntityID = "72", Value = "gid://shopify/Collection/999" });

            new SyncController(new[] { new Family { FamilyID = 71, Description = "Com imagem" }, new Family { FamilyID = 72, Description = "Sem imagem" } }, new Item[0]);

            Assert.Equal(new[] { "Com imagem" }, ShopifyShop.Collections().Select(c => (string)c["title"]));
            // A direct delete returns false, since the shop has no such collection.
            Assert.False(eCommerce.Store.DeleteFamily(new Family { FamilyID = 72 }));
            // The failed delete leaves the link row in place.
            Assert.Equal(1, Query("SELECT * FROM UX_SD_ExtraData WHERE Entity = 'Family' AND EntityID = '72'").Rows.Count);
        }

        /// <summary>With the variant mask {ITEMID}_{POSITION}, the item's numbered images are the colour's.</summary>
        [Fact]
        public void Variant_images_are_found_by_item_and_position()
        {
            var settings = UseShopify();
            // The mask's tokens become the item ID and an image position.
            settings.Export.Item.VariantsImageFileNameMask = "{ITEMID}_{POSITION}";
            // SHFOTOS_1.jpg shares the SHFOTO prefix but does not fit ITEMID_POSITION for SHFOTO,
            // so it must not match.
            foreach (var name in new[] { "SHFOTO_1.jpg", "SHFOTO_2.jpg", "SHFOTOS_1.jpg" }) File.WriteAllText(Path.Combine(_folder, name), "image");

            // 9601 is the value ID the images are requested for; this mask has no token for it.
            var images = new ImagesController().GetFileNamesFromVariantsImageFileNameMask(new Item { ItemID = "SHFOTO" }, 9601);

            // Both numbered SHFOTO files are found, compared by file name only.
            Assert.Equal(new[] { "SHFOTO_1.jpg", "SHFOTO_2.jpg" }, images.Select(Path.GetFileName));
        }

        /// <summary>
        /// An anonymous FTP server (Debian's vsftpd) on a loopback port that takes logins and data
        /// over TLS only, with a certificate of its own that the tests trust, writing into a folder
        /// under the temporary path; it is stopped on dispose.
        /// </summary>
        private sealed class FtpServer : IDisposable
        {
            private readonly Process _process;

            public string UploadFolder { get; }
            public string Url { get; }

            public FtpServer()
            {
                const string vsftpd = "/usr/sbin/vsftpd";
                // Fails the test with a plain message when the binary is absent, instead of a
                // start error later.
                Assert.True(File.Exists(vsftpd), "The tests need Debian's vsftpd package (" + vsftpd + ").");
                var port = FreePort();
                // The port in the folder name keeps each server's files apart.
                var folder = Path.Combine(Path.GetTempPath(), "enterprise-tests-ftp-" + port);
                var root = Path.Combine(folder, "root");
                UploadFolder = Path.Combine(root, "upload");
                Directory.CreateDirectory(UploadFolder);
                // secure_chroot_dir must point at an empty folder.
                Directory.CreateDirectory(Path.Combine(folder, "empty"));
                // The anonymous root must not be writable (it is created 755); the upload folder must be.
                Process.Start("chmod", "777 " + UploadFolder).WaitForExit();
                var pem = Path.Combine(folder, "ftp.pem");
                // Writes a self-signed key and certificate into one PEM file, which vsftpd reads
                // as rsa_cert_file; stderr is redirected to keep openssl's progress out of the
                // output.
                Process.Start(new ProcessStartInfo("openssl", $"req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=127.0.0.1 -keyout {pem} -out {pem}") { UseShellExecute = false, RedirectStandardError = true }).WaitForExit();
                // Takes the base64 between the certificate markers, where Singleline lets the
                // pattern span line breaks, and decodes it to the raw certificate bytes.
                var certificate = Convert.FromBase64String(Regex.Match(File.ReadAllText(pem), "-----BEGIN CERTIFICATE-----(.*?)-----END CERTIFICATE-----", RegexOptions.Singleline).Groups[1].Value);
                // The process-wide callback accepts only a certificate whose raw bytes equal this
                // one; it stays in force for every later request until Dispose clears it.
                ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, errors) => cert.GetRawCertData().SequenceEqual(certificate);
                File.WriteAllText(Path.Combine(folder, "vsftpd.conf"), string.Join("\n",
                    "listen=YES", "listen_ipv6=NO", "listen_address=127.0.0.1", "listen_port=" + port, "background=NO",
                    "anonymous_enable=YES", "no_anon_password=YES", "anon_root=" + root, "write_enable=YES", "anon_upload_enable=YES",
                    "anon_other_write_enable=YES", "anon_umask=022", "local_enable=NO", "pasv_enable=YES", "pasv_address=127.0.0.1",
                    "secure_chroot_dir=" + Path.Combine(folder, "empty"), "seccomp_sandbox=NO", "xferlog_enable=NO",
                    "ssl_enable=YES", "allow_anon_ssl=YES", "force_anon_logins_ssl=YES", "force_anon_data_ssl=YES", "rsa_cert_file=" + pem,
                    "require_ssl_reuse=NO", "strict_ssl_read_eof=NO", "strict_ssl_write_shutdown=NO") + "\n");
                // Starts the binary directly, with the config file's path as its only argument.
                _process = Process.Start(new ProcessStartInfo(vsftpd, Path.Combine(folder, "vsftpd.conf")) { UseShellExecute = false });
                // Uploads go into the writable upload folder under the anonymous root.
                Url = $"ftp://127.0.0.1:{port}/upload";

                // Tries to connect up to 50 times, 100 ms apart, for about 5 seconds; the return
                // leaves the constructor on the first success.
                for (var i = 0; i < 50; i++)
                {
                    try { using (new TcpClient("127.0.0.1", port)) return; }
                    catch (SocketException) { Thread.Sleep(100); }
                }
                // Reached only if no connection attempt succeeded.
                throw new InvalidOperationException("vsftpd did not start");
            }

            public void Dispose()
            {
                // Clearing the callback restores default certificate validation for later tests.
                ServicePointManager.ServerCertificateValidationCallback = null;
                // Kills the process if it is still running, then waits so its port and files are
                // released.
                if (!_process.HasExited) _process.Kill();
                _process.WaitForExit();
            }
        }
    }
}
