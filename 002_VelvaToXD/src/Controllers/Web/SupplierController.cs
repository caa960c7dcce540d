/*
 * Exposes a version 2 DELETE endpoint for suppliers. It hands the numeric route ID to the supplier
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
	public class SupplierController : System.Web.Http.ApiController, VelvaTo.Core.Interfaces.API.ISupplierController
    {
        private readonly VelvaTo.XD.Interfaces.ISmartApp SmartApp;
        /// <summary>
        /// The parameterless constructor takes the app object from Shared. The other constructor
        /// lets a caller supply one.
        /// </summary>
        public SupplierController() { this.SmartApp = Shared.SmartApp; }
        public SupplierController(VelvaTo.XD.Interfaces.ISmartApp smartApp) { this.SmartApp = smartApp; }
        /// <summary>
        /// The ID binds as a double, so "12" arrives as 12.0.
        /// </summary>
        [HttpDelete]
		[Route("v2/Supplier/{ID}")]
		[SwaggerOperation(operationId: "DeleteSupplier")]
		public HttpResponseMessage V2Delete(double ID) { SmartResponse Response = this.SmartApp.SageControllers.Supplier.Delete(ID); return this.Request.CreateResponse(Response.Status, (JToken)Response.Data); }
	}
}
