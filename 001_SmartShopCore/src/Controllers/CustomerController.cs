/*
 * Fills a customer record with default identifiers from the Sage import settings and sends it to
 * the Sage customer endpoint, either as a new record (New) or as an update (Patch). Both methods
 * run BaseCustomer on the object first, so any salesman, zone, carrier, payment, tender, price
 * line or fiscal status the caller had set is overwritten. Each method returns the CustomerID read
 * from the response, and 0 when it cannot be read.
 */
using Newtonsoft.Json.Linq;
using S50cBO22;
using System;
using System.Linq;
using System.Net;

namespace SmartShop.Core.Controllers
{
    public class CustomerController
    {
        private void BaseCustomer(ref Customer customer)
        {
            customer.SalesmanId = (int)eCommerce.Settings.Import.Sage.SalesmanID;
            // ZoneID is derived from the customer's country with an empty second argument, and it
            // must be set before the fiscal status because the mapping below substitutes it into
            // "{zoneID}".
            customer.ZoneID = new Helpers.ShopHelper().GetCustomerZone(customer.CountryID, string.Empty);

            // Dados de ficha obrigatorios para exportação à Sage50c
            customer.CarrierID = eCommerce.Settings.Import.Sage.CarrierID;
            customer.PaymentID = eCommerce.Settings.Import.Sage.PaymentID;
            customer.TenderID = eCommerce.Settings.Import.Sage.TenderID;
            customer.PriceLineID = eCommerce.Settings.Import.Sage.PriceLineID;
            var entityFiscalStatusID = string.Empty;
            // A mapping entry picks the fiscal status by zone; without one the fixed setting is
            // used. short.Parse throws if the mapping yields no value or non-numeric text, and
            // that exception is not caught here.
            if (eCommerce.Settings.ExtraData.Any(x => x.StoreType.Equals("EntityFiscalStatusIDMapping", StringComparison.InvariantCultureIgnoreCase)))
            {
                entityFiscalStatusID = new SageController().GetExtraDataPlaceHolderValues(eCommerce.Settings.ExtraData.FirstOrDefault(x => x.StoreType.Equals("EntityFiscalStatusIDMapping", StringComparison.InvariantCultureIgnoreCase)), "{zoneID}", customer.ZoneID.ToString()).FirstOrDefault();
            }
            else
            {
                entityFiscalStatusID = eCommerce.Settings.Import.Sage.EntityFiscalStatusID.ToString();
            }
            customer.EntityFiscalStatusID = short.Parse(entityFiscalStatusID);

            customer.LimitType = CustomerLimitType.NoLimit;
        }

        public double New(Customer customer)
        {
            BaseCustomer(ref customer);
            var response = eCommerce.SmartApp.SageControllers.Customer.Post(customer);
            try
            {
                var outputJson = (JObject)response.Data;
                // A missing CustomerID token converts to 0. The ID is read before the status
                // check, so a non-OK response returns 0. A failed cast of the response data is
                // logged and also returns 0.
                var customerId = Convert.ToInt32(outputJson.SelectToken("CustomerID"));
                return response.Status == HttpStatusCode.OK ? customerId : 0;
            }
            catch (Exception e)
            {
                eCommerce.SmartApp.Logger.Error(e.Message);
                return 0;
            }
        }

        public double Patch(Customer customer)
        {
            BaseCustomer(ref customer);
            // Unlike New, the response data is only read when the status is OK, and any failure
            // leaves the result at 0.
            var response = eCommerce.SmartApp.SageControllers.Customer.Patch(customer, false, false, false);
            var customerId = 0;
            try
            {
                if (response.Status == HttpStatusCode.OK)
                {
                    var outputJson = (JObject)response.Data;
                    customerId = Convert.ToInt32(outputJson.SelectToken("CustomerID"));
                }
            }
            catch (Exception e)
            {
                eCommerce.SmartApp.Logger.Error(e.Message);
            }

            return customerId;
        }
    }
}
