/*
 * Exercises the Web API end to end. Each test seeds rows in the shared XD database through the
 * business providers or raw SQL, calls the running host over HTTP, and checks status codes, bodies
 * and the rows left behind. The constructor points the fixture's SmartApp at HTTP on a free port
 * and registers a known API key before WebAPIController is built, so the client's base address
 * comes from the controller. Send is the single request path for every test, Count reads rows back
 * to confirm deletes and voids, and Dispose closes the client before the host.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using VelvaTo.Core.Enums;
using VelvaTo.XD;
using VelvaTo.XD.Controllers;
using XDPeople.Business;
using XDPeople.Data;
using XDPeople.Entities;
using XDPeople.Framework;
using XDPeople.Utils;
using Xunit;

namespace Enterprise.Tests
{
    /// <summary>
    /// The Web API as a client sees it: the host started over the fixture's SmartApp on a free
    /// loopback port, called over HTTP, answering from data each test put in the XD database.
    /// </summary>
    [Collection("XD")]
    public class WebApiTests : IDisposable
    {
        /// <summary>
        /// Added to the app's key list in the constructor and sent by Send as the x-api-key header
        /// by default, so every call is authorised unless a test passes another key or null.
        /// </summary>
        private const string ApiKey = "web-api-tests-key";

        private readonly XdFixture _xd;
        private readonly WebAPIController _web;
        private readonly HttpClient _client;

        public WebApiTests(XdFixture xd)
        {
            _xd = xd;
            // Protocol and port must be set before the controller is created, because its
            // BaseAddress, read for the client below, is taken from the app.
            _xd.App._apiProtocol = "http";
            // xUnit builds this class once per test, and each instance starts its own host, so
            // each one asks for a fresh port.
            _xd.App._apiPort = FreePort();
            // The fixture's app is shared across the XD collection, so the key is added only the
            // first time however many tests run.
            if (!_xd.App.xAPIKeys.Contains(ApiKey))
                _xd.App.xAPIKeys.Add(ApiKey);
            _web = new WebAPIController(_xd.App);
            _client = new HttpClient { BaseAddress = new Uri(_web.BaseAddress) };
        }

        public void Dispose()
        {
            // The client is disposed before the host it talks to.
            _client.Dispose();
            _web.Dispose();
        }

        private static int FreePort()
        {
            // Binding to port 0 makes the OS pick an unused loopback port; the listener is stopped
            // at once so the host can bind that port itself.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Sends the request with the API key unless another key (null for none) or a bearer token is given.
        /// </summary>
        private (HttpStatusCode Status, string Body) Send(string method, string path, string json = null, string key = ApiKey, string bearer = null)
        {
            // Paths are relative and resolved against the client's BaseAddress, so a test writes
            // only the route, for example "v2/Item/WEB-ITEM".
            var request = new HttpRequestMessage(new HttpMethod(method), path);
            if (json != null)
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            if (key != null)
                request.Headers.Add("x-api-key", key);
            // TryAddWithoutValidation sends the header as written, so an altered token still
            // reaches the server to be refused.
            if (bearer != null)
                request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + bearer);
            // Blocks on Result so the tests stay synchronous; the status and the whole body are
            // read before the response is disposed.
            using (HttpResponseMessage response = _client.SendAsync(request).Result)
                return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        private static void Save<T>(DataProvider<T> provider, T entity) where T : class, new()
        {
            // Fails the test at the seeding step if the save reports false, instead of at a later
            // HTTP assertion.
            Assert.True(DataOperationsManager.Save(provider, entity, true));
        }

        private static long Count(string table, string where, object value)
        {
            // Only the value is passed as the @v parameter; table and column are spliced into the
            // text, so where may end in a compound condition such as "IsVoid = 1 AND Guid".
            return Convert.ToInt64(Db.CurrentDatabase.ExecuteScalarCommand($"SELECT COUNT(*) FROM {table} WHERE {where} = @v", new System.Data.IDbDataParameter[] { new MySqlParameter("@v", value) }));
        }

        /// <summary>
        /// A saved document of this type (FT sale, ES stock entry) in series 1, for customer 9301.
        /// </summary>
        private static ItemTransactionDocument SaveDocument(ItemTransactionDocument document, EDocumentType type, string itemKey)
        {
            // The customer is saved only when the global entity dictionary lacks it, and the
            // document then takes its Entity from that dictionary.
            if (!GlobalVars.GlobalDictionaryEntities.ContainsKey("9301"))
                Save(new EntityProvider(Db.CurrentDatabase), new Entity { KeyId = "9301", Name = "Web API customer", IsCustomer = true });
            Save(new ItemProvider(Db.CurrentDatabase), new ItemBE { KeyId = itemKey, Description = itemKey, GroupId = 1, UnitId = 1, TaxGroupId = 1 });
            // The document type id comes from the configured types whose DocumentType equals the
            // enum value, not from a fixed number.
            document.Type = GlobalVars.GlobalListXConfigDocumentsTypes.First(t => t.DocumentType == (int)type).Id;
            document.Series = 1;
            document.IsNew = true;
            document.Entity = GlobalVars.GlobalDictionaryEntities["9301"];
            document.Currency = GlobalVars.GlobalCurrencyList.First();
            document.TaxRegion = GlobalVars.GlobalListRegions.First();
            // One line of 2 units at 10 from warehouse 1; the stock test expects voiding the
            // document to bring this item's stock back to 0.
            document.Details.Add(new DocumentLine { ItemKeyId = itemKey, Description = itemKey, Quantity = 2, UnitPrice = 10, DefaultTaxId = 1, OriginWarehouse = 1 });
            // Calculate, Validate, then Save; the saved document's Number is what the tests use to
            // build route keys such as FT/1/{Number}.
            var manager = new SalesDocumentManager(Db.CurrentDatabase, type) { CurrentDocument = document };
            manager.Calculate();
            manager.Validate();
            Assert.True(manager.Save());
            return document;
        }

        [Fact]
        public void Login_token_opens_the_routes_and_other_callers_get_401()
        {
            // A user with a distinctive name to look for in the Users listing.
            Save(new UserProvider(Db.CurrentDatabase), new UserBE { Id = 9302, Name = "Web API user" });

            // Login needs no API key; a wrong password gives 401 before the right one is tried.
            Assert.Equal(HttpStatusCode.Unauthorized, Send("POST", "auth/login", "{\"Username\":\"admin\",\"Password\":\"wrong\"}", key: null).Status);
            var login = Send("POST", "auth/login", "{\"Username\":\"admin\",\"Password\":\"admin\"}", key: null);
            Assert.Equal(HttpStatusCode.OK, login.Status);
            string token = (string)JObject.Parse(login.Body)["token"];

            // The bearer token alone, with no API key, opens a v2 route.
            var users = Send("GET", "v2/SystemManager/Users", key: null, bearer: token);
            Assert.Equal(HttpStatusCode.OK, users.Status);
            Assert.Contains("Web API user", users.Body);

            // No credentials, an unknown key and an altered token each give 401, while the API key
            // alone still gives 200.
            Assert.Equal(HttpStatusCode.Unauthorized, Send("GET", "v2/SystemManager/Users", key: null).Status);
            Assert.Equal(HttpStatusCode.Unauthorized, Send("GET", "v2/SystemManager/Users", key: "not-a-key").Status);
            Assert.Equal(HttpStatusCode.Unauthorized, Send("GET", "v2/SystemManager/Users", key: null, bearer: token + "x").Status);
            Assert.Equal(HttpStatusCode.OK, Send("GET", "v2/SystemManager/Users").Status);
        }

        [Fact]
        public void Dashboard_is_served_behind_auth()
        {
            // The shop library's handler reads the program's SmartApp.
            SmartShop.Core.eCommerce.SmartApp = _xd.App;

            Assert.Equal(HttpStatusCode.Unauthorized, Send("GET", "v2/Dashboard", key: null).Status);
            // XD has no SaleTransaction table, so the handler's first query fails.
            var dashboard = Send("GET", "v2/Dashboard");
            Assert.Equal(HttpStatusCode.InternalServerError, dashboard.Status);
            Assert.Contains("saletransaction", dashboard.Body);
        }

        [Fact]
        public void Item_get_delete_and_product_categories()
        {
            Save(new ItemProvider(Db.CurrentDatabase), new ItemBE { KeyId = "WEB-ITEM", Description = "Web API item", GroupId = 1, UnitId = 1, TaxGroupId = 1 });

            var item = Send("GET", "v2/Item/WEB-ITEM");
            Assert.Equal(HttpStatusCode.OK, item.Status);
            Assert.Contains("Web API item", item.Body);

            // After the DELETE the items table is counted directly, and a second GET of the same
            // key gives 404.
            Assert.Equal(HttpStatusCode.OK, Send("DELETE", "v2/Item/WEB-ITEM").Status);
            Assert.Equal(0, Count("items", "KeyId", "WEB-ITEM"));
            Assert.Equal(HttpStatusCode.NotFound, Send("GET", "v2/Item/WEB-ITEM").Status);

            // This route has no version prefix; the test asks only for a non-empty JSON array.
            var categories = Send("GET", "ProductCategory");
            Assert.Equal(HttpStatusCode.OK, categories.Status);
            Assert.NotEmpty(JArray.Parse(categories.Body));
        }

        [Fact]
        public void Lookup_deletes_remove_the_rows()
        {
            var db = Db.CurrentDatabase;
            Save(new ItemGroupProvider(db), new ItemGroupBE { Id = 9311, Description = "Web API family" });
            Save(new EntityProvider(db), new Entity { KeyId = "9312", Name = "Web API customer 2", IsCustomer = true });
            Save(new EntityProvider(db), new Entity { KeyId = "9313", Name = "Web API supplier", IsSuplier = true });
            Save(new CurrencyProvider(db), new DocumentCurrencyBE { KeyId = "USD", Description = "Dollar", Symbol = "$" });
            Save(new PaymentModeProvider(db), new PaymentModeBE { Id = 9314, Description = "Web API payment" });
            Save(new UserProvider(db), new UserBE { Id = 9315, Name = "Web API salesman" });
            Save(new TaxGroupProvider(db), new XConfigTaxGroupBE { TaxId = 9316, Description = "Web API tax group" });
            Save(new TaxGroupProvider(db), new XConfigTaxGroupBE { TaxId = 9317, Description = "Web API taxable group" });
            Save(new ItemUnitProvider(db), new ItemUnitBE { Id = 9318, Description = "Web API unit", Symbol = "WU" });

            // Each tuple is route, table, key column and key value; the first value is cast to
            // object so integer and string keys fit one tuple type.
            var deletes = new[]
            {
                ("v1/Family/9311", "item_groups", "Id", (object)9311),
                ("v2/Customer/9312", "entities", "KeyId", "9312"),
                ("v2/Supplier/9313", "entities", "KeyId", "9313"),
                ("v1/Currency/USD", "currencies", "KeyId", "USD"),
                ("v1/Payment/9314", "payment_modes", "Id", 9314),
                ("v1/Salesman/9315", "users", "Id", 9315),
                ("v1/TaxGroup/9316", "tax_groups", "TaxId", 9316),
                ("v1/TaxableGroup/9317", "tax_groups", "TaxId", 9317),
                ("v1/UnitOfMeasure/9318", "item_units", "Id", 9318)
            };
            foreach (var (path, table, key, value) in deletes)
            {
                // The route is the assertion message, so a failure names the route that did not
                // answer 200.
                Assert.True(HttpStatusCode.OK == Send("DELETE", path).Status, path);
                Assert.Equal(0, Count(table, key, value));
            }
            // The same delete again finds nothing.
            Assert.Equal(HttpStatusCode.NotFound, Send("DELETE", "v1/TaxGroup/9316").Status);
        }

        [Fact]
        public void Locality_codes_and_changes_since_a_date()
        {
            // Locality codes are written with raw SQL; the locality id is used to filter the GET.
            Db.CurrentDatabase.ExecuteCommand("INSERT INTO LocalityCodes (LocalityID, CountryID, ProvinceID, LocalityName) VALUES (9321, 'PT', '11', 'Web API locality')");
            Save(new ItemGroupProvider(Db.CurrentDatabase), new ItemGroupBE { Id = 9322, Description = "Web API changed family" });

            var locality = Send("GET", "LocalityCode?LocalityID=9321");
            Assert.Equal(HttpStatusCode.OK, locality.Status);
            Assert.Equal("Web API locality", (string)JArray.Parse(locality.Body).Single()["LocalityName"]);

            // A family saved today must appear for a SinceDate of yesterday and not for tomorrow,
            // which shows the date filter at work.
            string yesterday = DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"), tomorrow = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd");
            Assert.Contains("Web API changed family", Send("GET", "Changes?EntityType=Family&SinceDate=" + yesterday).Body);
            Assert.DoesNotContain("Web API changed family", Send("GET", "Changes?EntityType=Family&SinceDate=" + tomorrow).Body);
            Assert.Contains("Web API locality", Send("GET", "Changes?EntityType=LocalityCode&SinceDate=" + yesterday).Body);
            // Every value of ChangesEntityType must answer 200; the enum name goes into the query
            // string as written.
            foreach (Enums.ChangesEntityType entityType in Enum.GetValues(typeof(Enums.ChangesEntityType)))
                Assert.True(HttpStatusCode.OK == Send("GET", $"Changes?EntityType={entityType}&SinceDate={yesterday}").Status, entityType.ToString());
        }

        [Fact]
        public void Query_answers_selects_only_and_refuses_bad_json()
        {
            Save(new ItemGroupProvider(Db.CurrentDatabase), new ItemGroupBE { Id = 9331, Description = "Web API queried family" });

            // The SELECT's columns come back as a JSON array of row objects keyed by column name.
            var rows = Send("POST", "v2/Query", "{\"Query\":\"SELECT Description FROM item_groups WHERE Id = 9331\"}");
            Assert.Equal(HttpStatusCode.OK, rows.Status);
            Assert.Equal("Web API queried family", (string)JArray.Parse(rows.Body).Single()["Description"]);

            // A DELETE sent through Query gets 403, and the count shows the row is still there.
            Assert.Equal(HttpStatusCode.Forbidden, Send("POST", "v2/Query", "{\"Query\":\"DELETE FROM item_groups WHERE Id = 9331\"}").Status);
            Assert.Equal(1, Count("item_groups", "Id", 9331));
            // Truncated JSON gets 400.
            Assert.Equal(HttpStatusCode.BadRequest, Send("POST", "v2/Query", "{\"Query\": ").Status);
        }

        [Fact]
        public void UX_tables_and_views_read_and_write_rows()
        {
            // A view over three of UX_SD_Logs' columns, so UXViews can be read back from a row
            // written through UXTables.
            Db.CurrentDatabase.ExecuteCommand("CREATE OR REPLACE VIEW ux_web_logs AS SELECT ID, Key1, Value FROM UX_SD_Logs");
            // The UX tables and views are listed on first use; a new SageControllers lists them again.
            _xd.App.SageControllers = new SageControllers(_xd.App);

            // The table is named UX_SD_Logs here and ux_sd_logs below, and both forms are
            // answered.
            Assert.Equal(HttpStatusCode.OK, Send("POST", "UXTables?tableName=UX_SD_Logs", "{\"Key1\":\"web\",\"Key2\":\"api\",\"Value\":\"first\"}").Status);
            // The WhereClause is URL-encoded: %3D is "=", giving Key1='web'.
            var rows = Send("GET", "UXTables?tableName=ux_sd_logs&WhereClause=Key1%3D'web'");
            Assert.Equal(HttpStatusCode.OK, rows.Status);
            // The new row's ID is read back so the update and delete can target it.
            long id = (long)JArray.Parse(rows.Body).Single()["ID"];

            // PATCH names the row by the ID in its body and changes only Value.
            Assert.Equal(HttpStatusCode.OK, Send("PATCH", "UXTables?tableName=ux_sd_logs", $"{{\"ID\":{id},\"Value\":\"second\"}}").Status);
            var view = Send("GET", "UXViews?ViewName=ux_web_logs&WhereClause=Key1%3D'web'");
            Assert.Equal(HttpStatusCode.OK, view.Status);
            Assert.Equal("second", (string)JArray.Parse(view.Body).Single()["Value"]);

            // Deleting by ID removes the row, a second delete gives 404, and an unknown table
            // gives 404.
            Assert.Equal(HttpStatusCode.OK, Send("DELETE", $"UXTables/{id}?tableName=ux_sd_logs").Status);
            Assert.Equal(0, Count("UX_SD_Logs", "ID", id));
            Assert.Equal(HttpStatusCode.NotFound, Send("DELETE", $"UXTables/{id}?tableName=ux_sd_logs").Status);
            Assert.Equal(HttpStatusCode.NotFound, Send("GET", "UXTables?tableName=ux_no_such_table").Status);
        }

        [Fact]
        public void Sales_document_get_print_and_void()
        {
            var document = SaveDocument(new SalesDocument(), EDocumentType.Sale, "WEB-SOLD");
            string key = $"FT/1/{document.Number}";

            // The key is document code, series and number, and the last route segment is false.
            var found = Send("GET", $"v3/ItemTransaction/Sale/{key}/false");
            Assert.Equal(HttpStatusCode.OK, found.Status);
            Assert.Equal(document.Number, (int)JObject.Parse(found.Body)["TransDocNumber"]);
            // An unknown document code and a number 100 past the saved one both give 404.
            Assert.Equal(HttpStatusCode.NotFound, Send("GET", "v3/ItemTransaction/Sale/XX/1/1/false").Status);
            Assert.Equal(HttpStatusCode.NotFound, Send("GET", $"v3/ItemTransaction/Sale/FT/1/{document.Number + 100}/false").Status);

            var print = Send("GET", $"v2/ItemTransactionPrinter/Print?TransDoc=FT&TransSerial=1&TransDocNumber={document.Number}");
            Assert.Equal(HttpStatusCode.OK, print.Status);
            // The print result is JSON whose base64 field decodes to bytes starting with the PDF
            // header.
            Assert.StartsWith("%PDF", Encoding.ASCII.GetString(Convert.FromBase64String((string)JObject.Parse(print.Body)["base64"])));

            // Voiding through the v1 Invoice route keeps the row and sets IsVoid, which the count
            // checks by the document's Guid.
            Assert.Equal(HttpStatusCode.OK, Send("DELETE", $"v1/ItemTransaction/Invoice/{key}").Status);
            Assert.Equal(1, Count("documents", "IsVoid = 1 AND Guid", document.Guid.ToString()));
        }

        [Fact]
        public void Stock_document_get_and_void()
        {
            var document = SaveDocument(new StockDocument(), EDocumentType.Stock, "WEB-STOCK");
            string key = $"ES/1/{document.Number}";

            var found = Send("GET", $"v3/StockTransaction/Stock/{key}/false");
            Assert.Equal(HttpStatusCode.OK, found.Status);
            Assert.Equal(document.Number, (int)JObject.Parse(found.Body)["TransDocNumber"]);

            Assert.Equal(HttpStatusCode.OK, Send("DELETE", $"v1/StockTransaction/Unknown/{key}").Status);
            // The void takes back the 2 units the entry booked, so the ItemStock quantity for
            // WEB-STOCK returns to 0.
            Assert.Equal(0m, Convert.ToDecimal(Db.CurrentDatabase.ExecuteScalarCommand("SELECT Quantity FROM ItemStock WHERE ItemKeyId = 'WEB-STOCK'")));
        }
    }
}
