using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VelvaTo.Core.Interfaces.API;
using VelvaTo.Core.Models;
using VelvaTo.Core.Models.ViewModels;
using VelvaTo.XD.Interfaces;
using System;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using XDPeople.GC.Core.Utils.Sage;

namespace VelvaTo.XD.Controllers.Web
{
    /// <summary>
    /// ItemTransactionPrinterController
    /// </summary>
    public class ItemTransactionPrinterController : ApiController, IItemTransactionPrinterController
    {
        private readonly ISmartApp SmartApp;

        /// <summary>
        /// Web API creates controllers through the parameterless constructor; the other one takes
        /// the app instance explicitly.
        /// </summary>
        public ItemTransactionPrinterController()
        {
            SmartApp = Shared.SmartApp;
        }

        public ItemTransactionPrinterController(ISmartApp smartApp)
        {
            SmartApp = smartApp;
        }

        #region Other endpoints

        /// <summary>
        /// Get Document to Print based on transaction ID
        /// </summary>
        /// <param name="TransDoc"></param>
        /// <param name="TransSerial"></param>
        /// <param name="TransDocNumber"></param>
        /// <returns></returns>
        [HttpGet]
        [ResponseType(typeof(ItemTransactionPrint))]
        [Route("v2/ItemTransactionPrinter/Print")]
        public HttpResponseMessage V2Get(String TransDoc, String TransSerial, double TransDocNumber)
        {
            // The route template has no placeholders, so all three values come from the query
            // string. They identify the document by code, serial and number.
            var response = SmartApp.SageControllers.ItemTransaction.Print(TransDoc, TransSerial, TransDocNumber);

            // On success Data is the file name and base64 content, serialised as it is.
            return Request.CreateResponse(response.Status, (object)response.Data);
        }
        #endregion
    }
}
