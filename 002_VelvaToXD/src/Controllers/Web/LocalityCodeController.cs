using Newtonsoft.Json.Linq;
using VelvaTo.Core.Models;
using VelvaTo.XD.Interfaces;
using Swashbuckle.Swagger.Annotations;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using XDPeople.GC.Core.Utils.Sage;

namespace VelvaTo.XD.Controllers.Web
{
    public class LocalityCodeController : ApiController
    {
        /// <summary>
        /// Store the SmartApp
        /// </summary>
        private readonly ISmartApp SmartApp;

        /// <summary>
        /// Web API creates controllers through the parameterless constructor; the other one takes
        /// the app instance explicitly.
        /// </summary>
        public LocalityCodeController()
        {
            SmartApp = Shared.SmartApp;
        }

        public LocalityCodeController(ISmartApp smartApp)
        {
            SmartApp = smartApp;
        }
        /// <summary>
        /// Retrieve one or all locality codes
        /// </summary>
        /// <param name="ProvinceID"></param>
        /// <param name="CountryID"></param>
        /// <param name="LocalityName"></param>
        /// <returns></returns>
        [HttpGet]
        [ResponseType(typeof(List<LocalityCode>))]
        [Route("LocalityCode")]
        public HttpResponseMessage Get(long LocalityID = -1,
                                       string CountryID = "",
                                       string ProvinceID = "",
                                       string LocalityName = "",
                                       string PostalCode = "",
                                       string StreetCode = "")

        {

            HttpResponseMessage response = null;
            // Only the locality ID, country and name reach the lookup. When no ID is given, the
            // default -1 is sent as an empty ID, so no ID filter applies.
            VelvaTo.Core.Utilities.SmartResponse smartResponse = SmartApp.SageControllers.LocalityCode.Get(LocalityID == -1 ? string.Empty : LocalityID.ToString(), CountryID, LocalityName);

            // On success Data must be a List<LocalityCode>; on any other status it holds the
            // message.
            if (smartResponse.Status == HttpStatusCode.OK)
                response = Request.CreateResponse(smartResponse.Status, (List<VelvaTo.Core.Models.LocalityCode>)smartResponse.Data);
            else
                response = Request.CreateResponse(smartResponse.Status, (object)smartResponse.Data);

            return response;

        }
    }
}
