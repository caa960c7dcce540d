/*
 * Offers a DELETE that removes a stock document and a GET that reads one back as a
 * StockTransaction. Both identify the document by code, series and number. The delete goes through
 * the item transaction handler on the app object. The GET first runs a SmartRequest initialisation
 * and stops unless it reports OK. It then builds its own Sage item transaction controller to do
 * the read.
 */
using VelvaTo.XD.Controllers.Sage;
using VelvaTo.Core.Interfaces.API;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using Swashbuckle.Swagger.Annotations;
using VelvaTo.Core.Utilities;
using System.Web.Http.Description;
using Newtonsoft.Json.Linq;
using VelvaTo.Core.Models;
using VelvaTo.XD.Interfaces;
using VelvaTo.XD.CustomAttributes;
using static VelvaTo.Core.Enums.Enums;

namespace VelvaTo.XD.Controllers.Web
{
	public class StockTransactionController : System.Web.Http.ApiController, VelvaTo.Core.Interfaces.API.IStockTransactionController
    {
        private readonly VelvaTo.XD.Interfaces.ISmartApp SmartApp;
        /// <summary>
        /// The parameterless constructor takes the app object from Shared. The other constructor
        /// lets a caller supply one.
        /// </summary>
        public StockTransactionController() { this.SmartApp = Shared.SmartApp; }
        public StockTransactionController(VelvaTo.XD.Interfaces.ISmartApp smartApp) { this.SmartApp = smartApp; }
        #region Methods, Delete
        /// <summary>
        /// DocType binds from the route, and DocNumber binds as a double, so "1500" becomes 1500.0.
        /// </summary>
        [SwaggerOperation(operationId: "DeleteStockTransactionV1")]
        [Route("v1/StockTransaction/{DocType}/{Doc}/{DocSerial}/{DocNumber}")]
        [HttpDelete]
        public HttpResponseMessage Delete(DocumentTypeEnum DocType, string Doc, string DocSerial, double DocNumber, string VoidMotive = "") { SmartResponse Response = this.SmartApp.SageControllers.ItemTransaction.Delete(DocType, Doc, DocSerial, DocNumber); return this.Request.CreateResponse(Response.Status, (JToken)Response.Data); }
        #endregion
        #region Method, Get
        [SwaggerOperation(operationId: "GetStockTransactionV3")]
        [Route("v3/StockTransaction/{TransactionType}/{Doc}/{DocSerial}/{DocNumber}/{PrintDocument}")]
        [ResponseType(typeof(VelvaTo.Core.Models.StockTransaction))]
        [HttpGet]
        public HttpResponseMessage Get(TransactionType TransactionType, string Doc, string DocSerial, double DocNumber, bool PrintDocument = false)
        {
            // Resp is set on both branches below before it is returned.
            HttpResponseMessage Resp = null;
            // The app object is cast to the Core interface that SmartRequest expects.
            SmartResponse ResponseZ = new VelvaTo.Core.Helpers.SmartRequest((VelvaTo.Core.Interfaces.ISmartApp)this.SmartApp).Init();
            // When initialisation is not OK, the whole SmartResponse becomes the body, not only
            // its data.
            if (ResponseZ.Status != HttpStatusCode.OK) { return this.Request.CreateResponse(ResponseZ.Status, ResponseZ); }
            // A fresh Sage controller is created for each call rather than taken from the app
            // object's SageControllers.
            SmartResponse Response = new Sage.ItemTransactionController(this.SmartApp).Get<VelvaTo.Core.Models.StockTransaction>(Doc, DocSerial, DocNumber, PrintDocument);
            // On OK, the data is cast to StockTransaction so the body is serialised as that model.
            // Any other status sends the data as a plain object.
            if (Response.Status == HttpStatusCode.OK) { Resp = this.Request.CreateResponse(Response.Status, (VelvaTo.Core.Models.StockTransaction)Response.Data); }
            else { Resp = this.Request.CreateResponse(Response.Status, (object)Response.Data); }
            return Resp;
        }
        #endregion
	}
}
