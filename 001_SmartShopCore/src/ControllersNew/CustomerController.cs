/*
 * Sends shop customers to Sage. New and Patch first stamp the customer with the Sage import
 * defaults through BaseCustomer. They then send it through the Sage customer controller and read
 * CustomerID from the response. A result of 0 stands for failure.
 */
using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using VelvaTo.Core.Models;
using static VelvaTo.Core.Enums.Enums;
using static SmartShop.Core.ControllersNew.SageController;
using SmartShop.Core.HelpersNew;

namespace SmartShop.Core.ControllersNew
{
    public class CustomerController
    {
        #region Patch

        /// <summary>
        /// Overwrites salesman, zone, carrier, payment, tender, price line and fiscal status on the
        /// given customer, so any values the caller set for these are lost. CountryID must already
        /// be set, because the zone is derived from it.
        /// </summary>
        void BaseCustomer(ref Customer customer)
        {
            customer.SalesmanId = (int)eCommerce.Settings.Import.Sage.SalesmanID;
            customer.ZoneID = new ShopHelper().GetCustomerZone(customer.CountryID, string.Empty);
            customer.CarrierID = eCommerce.Settings.Import.Sage.CarrierID;
            customer.PaymentID = eCommerce.Settings.Import.Sage.PaymentID;
            customer.TenderID = eCommerce.Settings.Import.Sage.TenderID;
            customer.PriceLineID = eCommerce.Settings.Import.Sage.PriceLineID;

            string entityFiscalStatusID = string.Empty;
            // An EntityFiscalStatusIDMapping entry takes priority over the fixed setting, using
            // the first value it returns for the customer's zone. A missing or non-numeric value
            // makes Int16.Parse throw, and New and Patch call this before their try blocks.
            if (eCommerce.Settings.ExtraData.Any(x => x.StoreType.Equals("EntityFiscalStatusIDMapping", StringComparison.InvariantCultureIgnoreCase)))
            {
                entityFiscalStatusID = GetExtraDataPlaceHolderValues(eCommerce.Settings.ExtraData.FirstOrDefault(x => x.StoreType.Equals("EntityFiscalStatusIDMapping", StringComparison.InvariantCultureIgnoreCase)), "{zoneID}", customer.ZoneID.ToString()).FirstOrDefault();
            }
            else
            {
                entityFiscalStatusID = eCommerce.Settings.Import.Sage.EntityFiscalStatusID.ToString();
            }
            customer.EntityFiscalStatusID = Int16.Parse(entityFiscalStatusID);
            customer.LimitType = CustomerLimitType.OutStandingBalance;
        }

        public double New(Customer customer)
        {
            BaseCustomer(ref customer);

            var restResponse = eCommerce.SmartApp.SageControllers.Customer.Post(customer);

            try
            {
                // The id is read before the status is checked. If the response Data cannot be
                // turned into a JSON object, the exception is logged and the method returns 0, as
                // it also does for any non-OK status.
                int customerID = Convert.ToInt32(JObject.FromObject(restResponse.Data).SelectToken("CustomerID")); // Records created on Sage

                return restResponse.Status == HttpStatusCode.OK ? customerID : 0;
            }
            catch (Exception ex)
            {
                eCommerce.SmartApp.Logger.Error(ex.Message);
                return 0;
            }
        }

        public double Patch(Customer customer)
        {
            #region Patch model
            BaseCustomer(ref customer);
            #endregion

            var restResponse = eCommerce.SmartApp.SageControllers.Customer.Patch(customer);
            int customerID = 0;

            try
            {
                // Unlike New, the id is read only for an OK status; every other outcome, including
                // a logged exception, returns 0.
                if (restResponse.Status == HttpStatusCode.OK) // Records created on Sage
                {
                    customerID = Convert.ToInt32(JObject.FromObject(restResponse.Data).SelectToken("CustomerID"));
                }
            }
            catch (Exception ex)
            {
                eCommerce.SmartApp.Logger.Error(ex.Message);
            }
            return customerID;
        }
        #endregion
    }
}
