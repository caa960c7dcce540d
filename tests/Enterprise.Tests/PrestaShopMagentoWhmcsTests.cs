/*
 * Runs the PrestaShop, Magento and WHMCS connectors end to end against local test servers and the
 * XD test database. Each test instance maps all three servers onto one freshly started server on a
 * free loopback port, clears the document tables and hooks the shared XdFixture app into
 * eCommerce. UseStore then points the global eCommerce settings at one server path and rebuilds
 * the store, so it has to run before any connector call. Tests seed data over HTTP or through the
 * servers' helpers, run the sync as the program does, and check both the shop's lists and the XD
 * rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Bukimedia.PrestaSharp.Entities;
using Newtonsoft.Json.Linq;
using SmartShop.Core;
using SmartShop.Core.ControllersNew;
using SmartShop.Core.ControllersNew.Stores.PrestaShop;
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
    /// The PrestaShop, Magento and WHMCS connectors against their stand-in servers, behind the licence
    /// checks: each test sets the store type in the settings and runs the job as the program does.
    /// </summary>
    [Collection("XD")]
    public class PrestaShopMagentoWhmcsTests : IDisposable
    {
        /// <summary>
        /// Comes from the "XD" collection, so every test class in it shares this database and app,
        /// and xUnit runs them one at a time.
        /// </summary>
        private readonly XdFixture _xd;
        private readonly Server _server;

        public PrestaShopMagentoWhmcsTests(XdFixture xd)
        {
            _xd = xd;
            // Binding to port 0 lets the OS pick a free port; the listener is stopped straight
            // away so the server started below can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // The three fakes are reached through static members, so each test empties them first;
            // otherwise orders or products from an earlier test would turn up in the lists the
            // assertions read.
            PrestaShop.Reset();
            Magento.Reset();
            WHMCS.Reset();
            // The nested Map calls register all three on one server, so a single BaseUrl serves
            // them, told apart by the path UseStore appends ("/api", "/rest/V1" or none).
            _server = PrestaShop.Map(Magento.Map(WHMCS.Map(new Server(port)))).Start();

            // Clears imported documents, their lines and the extra data, so the rows queried after
            // a sync are only those this test imported.
            XdFixture.Execute($"DELETE FROM {XdFixture.Database}.UX_SD_ExtraData; DELETE FROM {XdFixture.Database}.document_lines; DELETE FROM {XdFixture.Database}.documents;");
            // The app is shared, so appPath and Settings are filled only when still unset and a
            // later test keeps what the first one set.
            _xd.App.appPath = _xd.App.appPath ?? _xd.ConfigFolder;
            _xd.App.Settings = _xd.App.Settings ?? new SettingsController(_xd.App);
            // eCommerce reaches the app through this static, so it must be set before UseStore
            // builds a store.
            eCommerce.SmartApp = _xd.App;
        }

        public void Dispose() => _server.Dispose();

        /// <summary>The settings of a store of the given type at the given path of the stand-in server.</summary>
        private Settings UseStore(string type, string path)
        {
            // Each call builds a fresh Settings and makes it the only entry in SettingsList; the
            // images and files folders all point at one "files" folder under the config folder.
            var settings = new Settings();
            settings.Store.Type = type;
            settings.Store.URL = _server.BaseUrl + path;
            settings.Store.AccessField1 = "key";
            settings.Store.AccessField2 = "secret";
            settings.Store.AccessField3 = "access";
            settings.Sync.FilesFolderPath = settings.Export.Item.ImagesFolderPath = settings.Export.Family.ImagesFolderPath = Path.Combine(_xd.ConfigFolder, "files");
            settings.Import.Sage.TransDocument = "FT";
            settings.Import.Sage.TransSerial = "1";
            eCommerce.Settings = settings;
            eCommerce.SettingsList = new List<Settings> { settings };
            // SetStore builds eCommerce.Store from the settings just assigned; the Magento test
            // calls it again after emptying AccessField2 so the change takes effect.
            eCommerce.SetStore();
            return settings;
        }

        private static DataTable Query(string sql) => SQLUtility.GetDataTable(sql);

        [Fact]
        public void PrestaShop_orders_in_the_configured_state_are_read_by_id()
        {
            var settings = UseStore("PRESTASHOP", "/api");
            // Only state "3" is configured, so of the three orders posted below with states 3, 2
            // and 3 the filter must keep two.
            settings.Import.Store.DocumentStatus = new List<string> { "3" };
            foreach (var state in new[] { 3, 2, 3 })
            {
                var request = (HttpWebRequest)WebRequest.Create(settings.Store.URL + "/orders");
                request.Method = "POST";
                // PrestaShop's web service takes the key as the Basic user name with an empty
                // password.
                request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("key:"));
                var body = Encoding.UTF8.GetBytes($"<prestashop><order><current_state>{state}</current_state><reference>R{state}</reference></order></prestashop>");
                using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
                request.GetResponse().Dispose();
            }

            var orders = (List<order>)eCommerce.Store.GetDocuments(new PrestaShopDocumentStatusFilter());

            // Expects ids 3 then 1: the state-2 order is dropped and the two kept come back in
            // that order.
            Assert.Equal(new long?[] { 3, 1 }, orders.Select(o => o.id));
            Assert.All(orders, o => Assert.Equal(3, o.current_state));
        }

        /// <summary>
        /// Two families and two items in XD, one with colours and sizes; the extra data of colour and
        /// size is exported as attributes with options, reusing the size attribute the shop already
        /// has. Then a family is deleted from the shop. When the shop refuses the token, reading the
        /// products and the attributes ends instead of retrying for ever.
        /// </summary>
        [Fact]
        public void Magento_exports_families_and_items_with_a_configurable_one()
        {
            // Turns on families, extra data, items and variants; the two ExtraData rows send XD's
            // Color and Size to shop attributes labelled "Cor" and "Tamanho".
            var settings = UseStore("MAGENTO", "/rest/V1");
            settings.Sync.SyncFamilies = settings.Sync.SyncExtraData = settings.Sync.SyncItems = settings.Sync.SyncVariants = true;
            settings.ExtraData = new List<ExtraData>
            {
                new ExtraData { SageType = "Color", SageID = "", StoreType = "ATTRIBUTE", StoreTypeName = "Cor" },
                new ExtraData { SageType = "Size", SageID = "", StoreType = "ATTRIBUTE", StoreTypeName = "Tamanho" },
            };
            _xd.App.SageControllers.Family.Post(new Family { FamilyID = 11, Description = "Camisas" });
            _xd.App.SageControllers.Family.Post(new Family { FamilyID = 12, Description = "Meias" });
            _xd.App.SageControllers.Item.Post(new Item { ItemID = "CAMISA", Description = "Camisa", FamilyID = 11, TaxableGroupID = 1, TaxIncludedPrice = 24.6 });
            _xd.App.SageControllers.Item.Post(new Item { ItemID = "MEIA", Description = "Meia", FamilyID = 12, TaxableGroupID = 1, TaxIncludedPrice = 3.5 });
            // REPLACE INTO rewrites rows with these fixed Ids instead of adding new ones; two
            // colours times two sizes give the four CAMISA variants checked below, and ReloadLists
            // makes the in-memory lists see them.
            XdFixture.Execute($"REPLACE INTO {XdFixture.Database}.item_attribute_values (Id, ItemKeyId, AttributeName, Value) VALUES " +
                "(9401, 'CAMISA', 'Cor', 'Azul'), (9402, 'CAMISA', 'Cor', 'Verde'), (9403, 'CAMISA', 'Tamanho', 'M'), (9404, 'CAMISA', 'Tamanho', 'L');");
            XdFixture.ReloadLists();
            // The token endpoint answers with a JSON string, and ToString on that value gives the
            // bare token used as bearer.
            var token = Post(settings.Store.URL + "/integration/admin/token", new JObject { ["username"] = "key", ["password"] = "secret" }, null).ToString();
            // Creates "tamanho" in the shop first, so the export finds a size attribute already
            // there; the assertion on options[1] checks its attribute_id was reused.
            var size = Post(settings.Store.URL + "/products/attributes", new JObject { ["attribute"] = new JObject { ["attribute_code"] = "tamanho" } }, token);

            // Constructing SyncController runs the sync; the items are passed with only their
            // ItemID, so the description and price asserted later must come from XD.
            new SyncController(new[] { new Family { FamilyID = 11, Description = "Camisas" }, new Family { FamilyID = 12, Description = "Meias" } },
                new[] { new Item { ItemID = "CAMISA" }, new Item { ItemID = "MEIA" } });

            // Only category ids above 2 are compared, which must leave exactly Camisas and Meias.
            var categories = Magento.CategoryList.Where(c => (int)c["id"] > 2).ToList();
            Assert.Equal(new[] { "Camisas", "Meias" }, categories.Select(c => (string)c["name"]).OrderBy(n => n));
            // The colour attribute is found by the lower-case code "cor", the same form as the
            // pre-made "tamanho".
            var colour = Magento.AttributeList.Single(a => (string)a["attribute_code"] == "cor");
            var colourOptions = colour["options"].Where(o => new[] { "Azul", "Verde" }.Contains((string)o["label"])).Select(o => (int)o["value"]).OrderBy(v => v).ToList();
            Assert.Equal(2, colourOptions.Count);

            var products = Magento.ProductList.ToDictionary(p => (string)p["sku"]);
            var meia = products["MEIA"];
            Assert.Equal("simple", (string)meia["type_id"]);
            Assert.Equal(3.5, (double)meia["price"]);
            Assert.Equal((string)categories.Single(c => (string)c["name"] == "Meias")["id"], (string)meia["extension_attributes"]["category_links"][0]["category_id"]);

            var camisa = products["CAMISA"];
            // CAMISA has attribute values and goes up as configurable, while MEIA, with none,
            // stays simple.
            Assert.Equal("configurable", (string)camisa["type_id"]);
            var options = camisa["extension_attributes"]["configurable_product_options"];
            Assert.Equal(new[] { "Cor", "Tamanho" }, options.Select(o => (string)o["label"]));
            Assert.Equal((string)size["attribute_id"], (string)options[1]["attribute_id"]);
            Assert.Equal(colourOptions, options[0]["values"].Select(v => (int)v["value_index"]).OrderBy(v => v));
            // Variants are the products whose sku starts with "CAMISA-": 2 colours × 2 sizes = 4,
            // and the parent's links must name exactly their ids.
            var variants = products.Values.Where(p => ((string)p["sku"]).StartsWith("CAMISA-")).ToList();
            Assert.Equal(4, variants.Count);
            Assert.Equal(variants.Select(v => (int)v["id"]).OrderBy(i => i), camisa["extension_attributes"]["configurable_product_links"].Select(l => (int)l).OrderBy(i => i));

            // Deleting family 12 must remove the "Meias" category and make ExistFamily report it
            // gone.
            Assert.True(eCommerce.Store.DeleteFamily(new Family { FamilyID = 12 }));
            Assert.DoesNotContain(Magento.CategoryList, c => (string)c["name"] == "Meias");
            Assert.False(eCommerce.Store.ExistFamily(new Family { FamilyID = 12 }));

            // With AccessField2 empty and the store rebuilt, the token request is refused.
            settings.Store.AccessField2 = "";
            eCommerce.SetStore();
            // Both calls run on a task so an endless retry cannot hang the test; the 60-second
            // wait bounds it, GetItems must return an empty list, and the PostExtraData result is
            // not checked.
            var refused = System.Threading.Tasks.Task.Run(() => (eCommerce.Store.GetItems(), eCommerce.Store.PostExtraData(new ExtraData { StoreType = "ATTRIBUTE", StoreTypeName = "Modelo" }, new string[0])));
            Assert.True(refused.Wait(TimeSpan.FromSeconds(60)));
            Assert.Empty(refused.Result.Item1);
        }

        /// <summary>
        /// An order in a configured status becomes a sales document in XD and is tagged OnSage with a
        /// comment; the next run leaves it alone for that comment, though its new status is still
        /// one of those read.
        /// </summary>
        [Fact]
        public void Magento_order_is_imported_as_a_sales_document_and_tagged()
        {
            var settings = UseStore("MAGENTO", "/rest/V1");
            // Both statuses are read and "complete" is also the status set after import, so only
            // the OnSage comment keeps the second run from importing the order again.
            settings.Import.Store.DocumentStatus = new List<string> { "processing", "complete" };
            settings.Import.Store.ImportedSuccess = "complete";
            var address = new JObject
            {
                ["firstname"] = "Rita", ["lastname"] = "Sousa", ["street"] = new JArray("Rua do Sol 5", "2 Esq"), ["city"] = "Porto",
                ["postcode"] = "4000-100", ["region"] = "Porto", ["country_id"] = "PT", ["email"] = "rita@example.pt", ["telephone"] = "912345678",
            };
            var token = Post(settings.Store.URL + "/integration/admin/token", new JObject { ["username"] = "key", ["password"] = "secret" }, null).ToString();
            // One line of 2 × 12.50 plus 5.00 shipping makes the 30.00 grand total.
            var order = (JObject)Post(settings.Store.URL + "/orders", new JObject
            {
                ["entity"] = new JObject
                {
                    ["status"] = "processing", ["state"] = "processing", ["increment_id"] = "000000042",
                    ["base_grand_total"] = 30.0, ["grand_total"] = 30.0, ["base_subtotal"] = 25.0, ["base_shipping_incl_tax"] = 5.0,
                    ["shipping_description"] = "Correio", ["payment"] = new JObject { ["method"] = "checkmo" },
                    ["billing_address"] = address,
                    ["extension_attributes"] = new JObject { ["shipping_assignments"] = new JArray(new JObject { ["shipping"] = new JObject { ["address"] = address } }) },
                    ["items"] = new JArray(new JObject { ["item_id"] = 1, ["sku"] = "MEIA-AZUL", ["name"] = "Meia azul", ["qty_ordered"] = 2, ["price_incl_tax"] = 12.5, ["tax_percent"] = 23 }),
                },
            }, token);

            SyncController.LoadData();
            var first = SyncController.SyncDocuments();
            var second = SyncController.SyncDocuments();

            // The first run gives a single successful result and the second run none.
            Assert.True(Assert.Single(first).Item2);
            Assert.Empty(second);
            var document = Query("SELECT Guid, EntityName, AddressLine1, Total FROM documents").Rows.Cast<DataRow>().Single();
            // The entity name joins first and last name, and AddressLine1 takes only the first
            // street line.
            Assert.Equal("Rita Sousa", document["EntityName"]);
            Assert.Equal("Rua do Sol 5", document["AddressLine1"]);
            var line = Query($"SELECT ItemKeyId, Quantity, UnitPrice FROM document_lines WHERE DocumentGuid = '{document["Guid"]}'").Rows.Cast<DataRow>().Single();
            Assert.Equal("MEIA-AZUL", line["ItemKeyId"]);
            Assert.Equal(2m, (decimal)line["Quantity"]);
            var tagged = Magento.OrderList.Single(o => (int)o["entity_id"] == (int)order["entity_id"]);
            // After import the order has the ImportedSuccess status and exactly one history
            // comment, "OnSage".
            Assert.Equal("complete", (string)tagged["status"]);
            Assert.Equal("OnSage", (string)tagged["status_histories"].Single()["comment"]);
        }

        /// <summary>
        /// Two paid invoices (one with a hosting line whose service has a quantity option) become sales
        /// documents with their client, read a page of two at a time; the unpaid one is not read, and
        /// a paid one whose client has no details is read too and refused, having no country.
        /// </summary>
        [Fact]
        public void Whmcs_paid_invoices_are_imported_with_their_client_and_unpaid_ones_skipped()
        {
            var settings = UseStore("WHMCS", "");
            settings.Import.Store.DocumentStatus = new List<string> { "Paid" };
            settings.Import.Sage.UseSmartVariants = false;
            // LimitNumber 2 reads invoices two at a time, so the three paid ones need both
            // SyncDocuments runs.
            settings.Sync.LimitNumber = 2;
            var client = WHMCS.AddClient(new JObject
            {
                ["firstname"] = "Nuno", ["lastname"] = "Reis", ["companyname"] = "Reis Lda", ["email"] = "nuno@reis.pt", ["address1"] = "Av. Central 10",
                ["address2"] = "", ["city"] = "Braga", ["state"] = "Braga", ["postcode"] = "4700-001", ["countrycode"] = "PT", ["phonenumber"] = "253000000",
            });
            // The "3" is the service's quantity option, which becomes the hosting line's quantity.
            var hosting = WHMCS.AddService(client, "HOSTING-PRO", "3");
            var domain = WHMCS.AddService(client, "DOMINIO");
            WHMCS.AddInvoice(client, "Paid", "banktransfer", "Renovação", Line("Hosting", hosting, "Alojamento Pro", "36.90"));
            WHMCS.AddInvoice(client, "Unpaid", "banktransfer", "", Line("Hosting", domain, "Domínio", "12.00"));
            WHMCS.AddInvoice(client, "Paid", "banktransfer", "", Line("Setup", domain, "Domínio", "12.00"));
            // Client 9999 was never added, so this paid invoice has no client details: it is read,
            // but its import fails for lack of a country.
            WHMCS.AddInvoice(9999, "Paid", "banktransfer", "", Line("Setup", domain, "Domínio", "5.00"));

            SyncController.LoadData();
            var result = SyncController.SyncDocuments().Concat(SyncController.SyncDocuments()).ToList();

            // Three results for the three paid invoices, two of them successful; LimitStart ends
            // at 3, two read on the first page plus one on the second.
            Assert.Equal((3, 2), (result.Count, result.Count(r => r.Item2)));
            Assert.Equal(3, settings.Sync.LimitStart);
            var documents = Query("SELECT Guid, EntityName, AddressLine1, City, Total FROM documents ORDER BY Total").Rows.Cast<DataRow>().ToList();
            // The company name is used as the entity name instead of the person's name.
            Assert.Equal(new[] { "Reis Lda", "Reis Lda" }, documents.Select(d => (string)d["EntityName"]));
            Assert.All(documents, d => Assert.Equal("Av. Central 10", d["AddressLine1"]));
            var lines = Query("SELECT ItemKeyId, Quantity, UnitPrice FROM document_lines ORDER BY UnitPrice").Rows.Cast<DataRow>().ToList();
            Assert.Equal(new[] { "DOMINIO", "HOSTING-PRO" }, lines.Select(l => (string)l["ItemKeyId"]));
            Assert.Equal(new[] { 1m, 3m }, lines.Select(l => (decimal)l["Quantity"]));
            // The hosting amount is split over its quantity: 36.90 / 3 = 12.30 per unit, which
            // also sorts it after the 12.00 domain line.
            Assert.Equal(12.30m, (decimal)lines[1]["UnitPrice"]);
        }

        /// <summary>
        /// Builds an invoice line; relid ties it to a service id and the amount goes as text.
        /// </summary>
        private static JObject Line(string type, int relid, string description, string amount)
            => new JObject { ["type"] = type, ["relid"] = relid, ["description"] = description, ["amount"] = amount };

        /// <summary>Posts JSON to the Magento stand-in, with the bearer token when given.</summary>
        private static JToken Post(string url, JObject body, string token)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/json";
            if (token != null) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            var bytes = Encoding.UTF8.GetBytes(body.ToString());
            using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                // The body is parsed as any JSON token, since the token call returns a bare string
                // and the other calls return objects.
                return JToken.Parse(reader.ReadToEnd());
            }
        }
    }
}
