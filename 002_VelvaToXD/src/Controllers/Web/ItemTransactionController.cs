using Newtonsoft.Json.Linq;
using VelvaTo.Core.Enums;
using VelvaTo.Core.Helpers;
using VelvaTo.Core.Interfaces.API;
using VelvaTo.Core.Models;
using VelvaTo.XD.Controllers.Sage;
using VelvaTo.XD.CustomAttributes;
using VelvaTo.XD.Interfaces;
using Swashbuckle.Swagger.Annotations;
using System;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using XDPeople.GC.Core.Utils.Sage;

namespace VelvaTo.XD.Controllers.Web
{

    /// <summary>
    /// Summary description for ItemTransactionController
    /// </summary>
    public class ItemTransactionController : ApiController, IItemTransactionController
    {
        private readonly ISmartApp SmartApp;

        public ItemTransactionController()
        {
            SmartApp = Shared.SmartApp;
        }

        public ItemTransactionController(ISmartApp smartApp)
        {
            SmartApp = smartApp;
        }

        #region Retrieves
        /// <summary>
        /// Get ItemTransaction by ID
        /// </summary>
        /// <param name="Doc"></param>
        /// <param name="DocSerial"></param>
        /// <param name="DocNumber"></param>
        /// <param name="TransactionType"></param>
        /// <returns>HttpResponseMessage</returns>
        [HttpGet]
        [ResponseType(typeof(ItemTransaction))]
        [Route("v3/ItemTransaction/{TransactionType}/{Doc}/{DocSerial}/{DocNumber}/{PrintDocument}")]
        [SwaggerOperation(OperationId = "GetItemTransactionV3")]
        public HttpResponseMessage Get(Enums.TransactionType TransactionType, string Doc, string DocSerial, double DocNumber, bool PrintDocument = false)
        {
            HttpResponseMessage coreDefaultResponse = null;
            // The request is initialised before any data access. A non-OK status returns at once,
            // with the whole SmartResponse object as the body.
            VelvaTo.Core.Utilities.SmartResponse response = new VelvaTo.Core.Helpers.SmartRequest(SmartApp).Init();

            if (response.Status != HttpStatusCode.OK)
                return Request.CreateResponse(response.Status, response);

            // Retrieve the data
            response = new Sage.ItemTransactionController(SmartApp).Get<ItemTransaction>(Doc, DocSerial, DocNumber, PrintDocument);
            
            // The two branches expect different types in Data: an ItemTransaction on success and
            // the message otherwise. Changing what the Sage controller puts in Data on success
            // breaks the cast.
            if (response.Status == HttpStatusCode.OK)
                coreDefaultResponse = Request.CreateResponse(response.Status, (ItemTransaction)response.Data);
            else
                coreDefaultResponse = Request.CreateResponse(response.Status, (object)response.Data);

            return coreDefaultResponse;
        }
        #endregion

        #region Deletes

        /// <summary>
        /// Delete ItemTransaction with ID
        /// </summary>
        /// <param name="Doc">Document type</param>
        /// <param name="DocSerial">Serial</param>
        /// <param name="DocNumber">Number</param>
        /// <param name="DocType">Type of document line</param>
        /// <returns></returns>
        [HttpDelete]
        [Route("v1/ItemTransaction/{DocType}/{Doc}/{DocSerial}/{DocNumber}")]
        [SwaggerOperation(OperationId = "DeleteItemTransactionV1")]
        public HttpResponseMessage Delete(Enums.DocumentTypeEnum DocType, string Doc, string DocSerial, double DocNumber, string VoidMotive = "")
        {
            // A transaction is identified by document type, document, serial and number together.
            var response = SmartApp.SageControllers.ItemTransaction.Delete(DocType, Doc, DocSerial, DocNumber);

            // Status and body pass through unchanged; Data must be a JToken.
            return Request.CreateResponse(response.Status, (JToken)response.Data);
        }

        #endregion

    }
}
