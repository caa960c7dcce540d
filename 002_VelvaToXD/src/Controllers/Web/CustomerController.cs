/*
 * Exposes a version 2 DELETE endpoint for customers. It hands the numeric route ID to the customer
 * handler on the app object and replies with that handler's status and data.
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
	public class CustomerController : System.Web.Http.ApiController, VelvaTo.Core.Interfaces.API.ICustomerController
    {
        private readonly VelvaTo.XD.Interfaces.ISmartApp SmartApp;
        /// <summary>
        /// The parameterless constructor takes the app object from Shared. The other constructor
        /// lets a caller supply one.
        /// </summary>
        public CustomerController() { this.SmartApp = Shared.SmartApp; }
        public CustomerController(VelvaTo.XD.Interfaces.ISmartApp smartApp) { this.SmartApp = smartApp; }
        /// <summary>
        /// The ID binds as a double, so a route segment "42" arrives as 42.0. A segment that is not
        /// a number does not bind.
        /// </summary>
        [HttpDelete]
		[Route("v2/Customer/{ID}")]
		[SwaggerOperation(operationId: "DeleteCustomer")]
		public HttpResponseMessage V2Delete(double ID) { SmartResponse Response = this.SmartApp.SageControllers.Customer.Delete(ID); return this.Request.CreateResponse(Response.Status, (Newtonsoft.Json.Linq.JToken)Response.Data); }
	}
}
