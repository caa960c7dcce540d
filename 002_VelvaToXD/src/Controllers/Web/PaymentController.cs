/*
 * Exposes one DELETE endpoint for payments. It passes the route ID to the payment handler on the
 * app object and turns the handler's SmartResponse into the HTTP reply.
 */
using VelvaTo.Core.Interfaces.API;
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
	public class PaymentController : System.Web.Http.ApiController, VelvaTo.Core.Interfaces.API.IPaymentController
    {
        private readonly VelvaTo.XD.Interfaces.ISmartApp SmartApp;
        /// <summary>
        /// The parameterless constructor takes the app object from Shared. The other constructor
        /// lets a caller supply one.
        /// </summary>
        public PaymentController() { this.SmartApp = Shared.SmartApp; }
        public PaymentController(VelvaTo.XD.Interfaces.ISmartApp smartApp) { this.SmartApp = smartApp; }
        #region Methods, Delete
        /// <summary>
        /// The ID binds as a short, so only values from −32768 to 32767 reach the payment handler.
        /// </summary>
        [HttpDelete]
        [Route("v1/Payment/{ID}")]
        [SwaggerOperation(operationId: "DeletePayment")]
        public HttpResponseMessage Delete(short ID) { SmartResponse Response = this.SmartApp.SageControllers.Payment.Delete(ID); return this.Request.CreateResponse(Response.Status, (JToken)Response.Data); }
        #endregion
    }
}
