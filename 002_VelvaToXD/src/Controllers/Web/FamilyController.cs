/*
 * Deletes a family through the Sage family controller and relays its HTTP status and data
 * unchanged. The app comes from the shared instance or is passed in through a constructor.
 */
using Newtonsoft.Json.Linq;
using VelvaTo.Core.Helpers;
using VelvaTo.Core.Interfaces.API;
using VelvaTo.Core.Models;
using VelvaTo.XD.Interfaces;
using Swashbuckle.Swagger.Annotations;
using System.Net.Http;
using System.Web.Http;
using XDPeople.GC.Core.Utils.Sage;

namespace VelvaTo.XD.Controllers.Web
{
    public class FamilyController : ApiController, IFamilyController
    {
        private readonly ISmartApp SmartApp;

        public FamilyController()
        {
            SmartApp = Shared.SmartApp;
        }

        public FamilyController(ISmartApp smartApp)
        {
            SmartApp = smartApp;
        }

        [HttpDelete]
        [Route("v1/Family/{ID}")]
        [SwaggerOperation(OperationId = "DeleteFamily")]
        public HttpResponseMessage Delete(double ID)
        {
            // The route ID binds as a double and is cast to int, which drops any fraction: 12.9
            // deletes family 12.
            var response = SmartApp.SageControllers.Family.Delete((int)ID);

            // Status and body pass through from the Sage controller.
            return Request.CreateResponse(response.Status, (object)response.Data);
        }

    }
}
