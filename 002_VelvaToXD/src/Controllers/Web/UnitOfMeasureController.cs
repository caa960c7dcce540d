/*
 * Exposes one DELETE endpoint for units of measure. It takes the ID as route text, converts it to
 * an integer and passes it to the unit handler on the app object, returning that handler's status
 * and data.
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
	public class UnitOfMeasureController : System.Web.Http.ApiController, VelvaTo.Core.Interfaces.API.IUnitOfMeasureController
    {
        private readonly VelvaTo.XD.Interfaces.ISmartApp SmartApp;
        /// <summary>
        /// The parameterless constructor takes the app object from Shared. The other constructor
        /// lets a caller supply one.
        /// </summary>
        public UnitOfMeasureController() { this.SmartApp = Shared.SmartApp; }
        public UnitOfMeasureController(VelvaTo.XD.Interfaces.ISmartApp smartApp) { this.SmartApp = smartApp; }
        /// <summary>
        /// Convert.ToInt32 turns "12" into 12 and throws FormatException for text such as "kg". No
        /// try block catches that exception here.
        /// </summary>
        [HttpDelete]
		[Route("v1/UnitOfMeasure/{ID}")]
		[SwaggerOperation(operationId: "DeleteUnitOfMeasure")]
		public HttpResponseMessage Delete(string ID) { SmartResponse Response = this.SmartApp.SageControllers.UnitOfMeasure.Delete(Convert.ToInt32(ID)); return this.Request.CreateResponse(Response.Status, (JToken)Response.Data); }
	}
}
