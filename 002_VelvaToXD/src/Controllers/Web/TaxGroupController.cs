/*
 * Deletes tax groups by numeric ID through the tax group handler on the app object and returns
 * that handler's status and data. Only the short overload is reachable over HTTP.
 */
using VelvaTo.Core.Interfaces.API;
using System;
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
	public class TaxGroupController : System.Web.Http.ApiController, VelvaTo.Core.Interfaces.API.ITaxGroupController
    {
        private readonly VelvaTo.XD.Interfaces.ISmartApp SmartApp;
        public TaxGroupController() { this.SmartApp = Shared.SmartApp; }
        public TaxGroupController(VelvaTo.XD.Interfaces.ISmartApp smartApp) { this.SmartApp = smartApp; }
        /// <summary>
        /// The short parameter means Web API binds only IDs from −32768 to 32767.
        /// </summary>
        [HttpDelete]
		[Route("v1/TaxGroup/{ID}")]
		[SwaggerOperation(operationId: "DeleteTaxGroup")]
		public HttpResponseMessage Delete(short ID) { SmartResponse Response = this.SmartApp.SageControllers.TaxGroup.Delete(ID); return this.Request.CreateResponse(Response.Status, (JToken)Response.Data); }
        /// <summary>
        /// NonAction keeps this string overload out of routing despite its route attributes, so
        /// only direct callers reach it. Convert.ToInt32 turns "7" into 7, returns 0 for null and
        /// throws on text such as "abc".
        /// </summary>
        [NonAction]
		[Route("v1/TaxGroup/{ID}")]
		[SwaggerOperation(operationId: "DeleteTaxGroup")]
		public HttpResponseMessage Delete(string ID) { SmartResponse Response = this.SmartApp.SageControllers.TaxGroup.Delete(Convert.ToInt32(ID)); return this.Request.CreateResponse(Response.Status, (JToken)Response.Data); }
	}
}
