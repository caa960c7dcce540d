/*
 * Exercises the XD data layer through the shared fixture app: item, customer and supplier
 * controllers and helpers, the sales-document path the sync uses, and UX table creation. Tests run
 * one at a time in the XD collection and use distinct IDs, since the database persists between
 * them. The empty-database test repoints XD's static configuration at a second database and
 * restores the fixture in its finally, so later tests see the fixture database again.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VelvaTo.Core.Models;
using VelvaTo.XD.Helpers;
using VelvaTo.XD.Utilities;
using XDPeople.Data;
using XDPeople.Utils;
using Xunit;
using static VelvaTo.Core.Enums.Enums;

namespace Enterprise.Tests
{
    [Collection("XD")]
    public class SageControllersTests
    {
        private readonly XdFixture _xd;

        public SageControllersTests(XdFixture xd) { _xd = xd; }

        [Fact]
        public void Missing_item_is_not_found()
        {
            // Get reports a missing ID through Status rather than by throwing.
            Assert.Equal(HttpStatusCode.NotFound, _xd.App.SageControllers.Item.Get("NO-SUCH-ITEM").Status);
        }

        [Fact]
        public void UX_tables_are_created_twice_on_an_empty_database()
        {
            const string empty = XdFixture.Database + "_empty";
            XdFixture.Execute($"DROP DATABASE IF EXISTS {empty}; CREATE DATABASE {empty} CHARACTER SET utf8mb4;");
            var folder = Path.Combine(Path.GetTempPath(), "enterprise-tests-empty") + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(folder);
            // Copies the fixture's ini with only the database name changed, e.g. DATABASE=xd_tests
            // becomes DATABASE=xd_tests_empty.
            File.WriteAllText(folder + "xd.ini", File.ReadAllText(_xd.ConfigFolder + "xd.ini").Replace("DATABASE=" + XdFixture.Database, "DATABASE=" + empty));
            try
            {
                // XD's database is whatever its ini names: point it at the empty one.
                Constant.PathConfig = folder;
                // Reloading the ini and reconfiguring Db is what moves Db.CurrentDatabase to the
                // empty database.
                IniFile.Load();
                Db.Configure();
                var sql = new SQLUtility(_xd.App);

                // Lists the current schema's table names, sorted and joined by commas, so two
                // calls compare as plain strings.
                string Tables() => string.Join(",", Db.CurrentDatabase.GetDataTable(
                    "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA = DATABASE() ORDER BY 1").Rows.Cast<DataRow>().Select(r => r[0]));

                Assert.True(sql.CreateUXSDTables());
                var first = Tables();
                // A second run must succeed and leave the table list unchanged, so creation can
                // repeat safely on an existing schema.
                Assert.True(sql.CreateUXSDTables());
                // Lower-cased because the server may report names in either case.
                Assert.Contains("ux_sd_extradata", first.ToLower());
                Assert.Equal(first, Tables());
            }
            finally
            {
                // Runs even when an assertion fails, so later tests do not hit the empty database.
                _xd.Restore();
            }
        }

        [Fact]
        public void Item_is_posted_read_found_by_DtAlt_patched_and_deleted()
        {
            var items = _xd.App.SageControllers.Item;
            // Two seconds back, so the post's DtAlt is at or after it.
            var before = DateTime.Now.AddSeconds(-2);

            Assert.Equal(HttpStatusCode.OK, items.Post(new Item { ItemID = "T1-ITEM", Description = "Artigo", TaxableGroupID = 1, FamilyID = 1, TaxIncludedPrice = 12.3 }).Status);
            var item = (Item)items.Get("T1-ITEM").Data;
            // The unit price is derived without tax: 12.3 with tax group 1 gives 10.0, a factor of
            // 1.23.
            Assert.Equal(("Artigo", 12.3, 10.0), (item.Description, item.TaxIncludedPrice, Math.Round(item.UnitPrice, 2)));

            List<Item> Since(DateTime date) => (List<Item>)items.GetList(new List<EntityFilterCondition> { new EntityFilterCondition { Property = "DtAlt", Operator = ">=", Value = date } }).Data;
            Assert.Contains(Since(before), i => i.ItemID == "T1-ITEM");
            // A filter one day ahead matches nothing, so the filter really applies to DtAlt.
            Assert.DoesNotContain(Since(DateTime.Now.AddDays(1)), i => i.ItemID == "T1-ITEM");

            item.Description = "Artigo alterado";
            Assert.Equal(HttpStatusCode.OK, items.Patch(item).Status);
            Assert.Equal("Artigo alterado", ((Item)items.Get("T1-ITEM").Data).Description);

            Assert.Equal(HttpStatusCode.OK, items.Delete("T1-ITEM").Status);
            Assert.Equal(HttpStatusCode.NotFound, items.Get("T1-ITEM").Status);
            // A second delete of the same item also reports NotFound.
            Assert.Equal(HttpStatusCode.NotFound, items.Delete("T1-ITEM").Status);
        }

        [Fact]
        public void Customer_is_created_once_through_the_helper()
        {
            var customers = new CustomerHelper(_xd.App);
            var customer = new Customer { OrganizationName = "Cliente T1", Email = "t1@cliente.pt", FederalTaxId = "", CountryID = "PRT", City = "Porto" };

            var created = customers.GetOrCreateCustomer(customer, false);
            // The same customer again is found, not created: same CustomerID and one entry in
            // CreatedEntities.
            var found = customers.GetOrCreateCustomer(customer, false);

            Assert.Equal(HttpStatusCode.OK, created.Status);
            Assert.Equal(("Cliente T1", "Porto"), (((Customer)created.Data).OrganizationName, ((Customer)created.Data).City));
            Assert.Equal(((Customer)created.Data).CustomerID, ((Customer)found.Data).CustomerID);
            Assert.Single(customers.CreatedEntities);

            // Without an e-mail a customer is not matched by the blank e-mail of another one.
            customers.GetOrCreateCustomer(new Customer { OrganizationName = "Cliente T2", Email = "", FederalTaxId = "ES-T2", CountryID = "ESP" }, false);
            var other = customers.GetOrCreateCustomer(new Customer { OrganizationName = "Cliente T3", Email = "", FederalTaxId = "ES-T3", CountryID = "ESP" }, false);
            // Both have blank e-mails; T3 must come back as itself, not as T2.
            Assert.Equal("Cliente T3", ((Customer)other.Data).OrganizationName);
        }

        [Fact]
        public void Supplier_is_created_through_the_helper()
        {
            var suppliers = new SupplierHelper(_xd.App);
            var supplier = suppliers.GetOrCreateSupplier(new Supplier { OrganizationName = "Fornecedor T1", Email = "t1@fornecedor.pt", CountryID = "ESP" }, false);

            Assert.NotNull(supplier);
            // A nonzero SupplierID shows the helper saved the supplier, which is then read back by
            // ID.
            Assert.NotEqual(0, supplier.SupplierID);
            Assert.Equal("Fornecedor T1", ((Supplier)_xd.App.SageControllers.Supplier.Get(supplier.SupplierID).Data).OrganizationName);
        }

        [Fact]
        public void Sales_document_is_prepared_saved_read_printed_and_voided()
        {
            var sage = _xd.App.SageControllers;
            Assert.Equal(HttpStatusCode.OK, sage.Item.Post(new Item { ItemID = "T1-DOC", Description = "Artigo", TaxableGroupID = 1, FamilyID = 1, TaxIncludedPrice = 12.3 }).Status);
            var order = new ItemTransaction
            {
                TransDocument = "FT", TransSerial = "1", ContractReferenceNumber = "T1-ORDER-1", DefaultWarehouse = 1, CurrencyID = "EUR",
                Details = new List<ItemTransactionDetail> { new ItemTransactionDetail { ItemID = "T1-DOC", Description = "Artigo", Quantity = 2, UnitPrice = 10, TaxableGroupID = 1 } }
            };
            var customer = new Customer { OrganizationName = "Cliente Loja", Email = "t1@loja.pt", FederalTaxId = "", CountryID = "PRT", City = "Lisboa" };

            // As the sync prepares and posts an order (SyncController.cs:707).
            var prepared = sage.ItemTransaction.PostPrepare(order, new Supplier(), customer, null, null, null, null, null, 0, 0, 1, true, true, false, true, false, false, null, false);
            // On failure Data carries the error text, used as the assertion message; on success it
            // is JSON for the document.
            Assert.True(prepared.Status == HttpStatusCode.OK, (string)prepared.Data);
            var posted = sage.ItemTransaction.PostItemTransaction(JsonConvert.DeserializeObject<ItemTransaction>(prepared.Data), true);
            Assert.True(posted.Status == HttpStatusCode.OK, posted.Data as string);
            // Data is read dynamically; the saved document's number is used for the Get, Print and
            // Delete below.
            double number = posted.Data.TransDocNumber;

            var document = (ItemTransaction)sage.ItemTransaction.Get<ItemTransaction>("FT", "1", number).Data;
            // Total is 2 × 10 × 1.23 = 24.6, the tax factor seen for the item.
            Assert.Equal(("T1-ORDER-1", "T1-DOC", 24.6), (document.ContractReferenceNumber, document.Details[0].ItemID, Math.Round(document.TotalAmount, 2)));
            // PartyID is a string, parsed to the numeric ID the customer controller takes.
            Assert.Equal("Cliente Loja", ((Customer)sage.Customer.Get(double.Parse(document.PartyID)).Data).OrganizationName);

            var print = JObject.FromObject(sage.ItemTransaction.Print("FT", "1", number).Data);
            // Print returns base64 in a field; decoded, it must start with the PDF header.
            Assert.StartsWith("%PDF", Encoding.ASCII.GetString(Convert.FromBase64String((string)print["base64"])));

            Assert.Equal(HttpStatusCode.OK, sage.ItemTransaction.Delete(DocumentTypeEnum.Invoice, "FT", "1", number).Status);
            // Once voided, the same document cannot be deleted again.
            Assert.NotEqual(HttpStatusCode.OK, sage.ItemTransaction.Delete(DocumentTypeEnum.Invoice, "FT", "1", number).Status);
            // A number 100 past the saved one names no document, so Print reports NotFound.
            Assert.Equal(HttpStatusCode.NotFound, sage.ItemTransaction.Print("FT", "1", number + 100).Status);
        }
    }
}
