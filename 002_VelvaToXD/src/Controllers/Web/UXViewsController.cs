/*
 * Exposes a read-only UXViews route. The view controller is picked from
 * SmartApp.SageControllers.UXViews by comparing EntityName with the lowercased ViewName. The
 * optional WhereClause is passed to that controller's Get. The SmartResponse is converted into an
 * HTTP response, or into 404 with a localized message when no view matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AutoMapper;

using VelvaTo.Core.Models;
using VelvaTo.XD.CustomAttributes;
using VelvaTo.Core.Interfaces;
using VelvaTo.Core.Interfaces.API;
using VelvaTo.Core.Utilities;
using VelvaTo.Core.Extensions;
using VelvaTo.XD.Interfaces;
using ISmartApp = VelvaTo.XD.Interfaces.ISmartApp;

namespace VelvaTo.XD.Controllers.Web
{
    public class UXViewsController : ApiController, IUXViewsController
    {
        private readonly ISmartApp SmartApp;

        /// <summary>
        /// With no argument, the controller falls back to the instance in Shared.SmartApp.
        /// </summary>
        public UXViewsController()
        {
            SmartApp = Shared.SmartApp;
        }

        public UXViewsController(ISmartApp smartApp)
        {
            SmartApp = smartApp;
        }

        private string InfoControllerNotFoundProvidedName = VelvaTo.Core.Localization.Global.InfoControllerNotFoundProvidedTableName;

        [HttpGet,
        Route("UXViews")]
        public HttpResponseMessage Get(string ViewName, string WhereClause = "")
        {
            HttpResponseMessage response = null;

            // Only ViewName is lowercased, so registered EntityNames must be lowercase to match. A
            // null ViewName throws here.
            IUXBaseController controller = SmartApp.SageControllers.UXViews.FirstOrDefault(c => c.EntityName == ViewName.ToLower());

            if (controller != null)
            {
                var result = controller.Get(WhereClause);

                // An OK result must carry a List<object> or null, and any other status must carry
                // a JToken or null, or the cast throws.
                if (result.Status == HttpStatusCode.OK)
                    response = Request.CreateResponse(result.Status, (List<object>)result.Data);
                else
                    response = Request.CreateResponse(result.Status, (JToken)result.Data);
            }
            else
                response = Request.CreateResponse(HttpStatusCode.NotFound, InfoControllerNotFoundProvidedName);

            return response;
        }
    }
}
