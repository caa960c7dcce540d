/*
 * Exposes one HTTP route, UXTables, that dispatches get, post, patch and delete to a per-table
 * controller. The target is chosen from SmartApp.SageControllers.UXTables by matching EntityName
 * against the lowercased tableName. Each action forwards to that controller and turns its
 * SmartResponse into an HttpResponseMessage. On OK, the data is cast to the shape the action
 * returns. On any other status, Data is cast to JToken. An unknown table name yields 404 with a
 * localized message.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AutoMapper;

using VelvaTo.XD.CustomAttributes;
using VelvaTo.Core.Interfaces;
using VelvaTo.Core.Interfaces.API;
using VelvaTo.Core.Utilities;
using VelvaTo.Core.Extensions;
using VelvaTo.XD.Interfaces;
using ISmartApp = VelvaTo.XD.Interfaces.ISmartApp;

namespace VelvaTo.XD.Controllers.Web
{
    public class UXTablesController : ApiController, IUXTablesController
    {
        private readonly ISmartApp SmartApp;

        /// <summary>
        /// Without an argument, the controller uses the instance held in Shared.SmartApp.
        /// </summary>
        public UXTablesController()
        {
            SmartApp = Shared.SmartApp;
        }

        public UXTablesController(ISmartApp smartApp)
        {
            SmartApp = smartApp;
        }

        /// <summary>
        /// Localized text sent as the 404 body when no table controller matches.
        /// </summary>
        private string InfoControllerNotFoundProvidedName = VelvaTo.Core.Localization.Global.InfoControllerNotFoundProvidedTableName;

        [HttpGet,
        ResponseType(typeof(List<object>)),
        Route("UXTables")]
        public HttpResponseMessage Get(string tableName, string WhereClause = "")
        {
            HttpResponseMessage response = null;

            // Only the request name is lowercased, so a match requires the registered EntityName
            // to be lowercase. For example, "Orders" matches "orders" but never "Orders". A null
            // tableName throws here, outside any catch.
            IUXBaseController controller = SmartApp.SageControllers.UXTables.FirstOrDefault(c => c.EntityName == tableName.ToLower());

            if (controller != null)
            {
                var result = controller.Get(WhereClause);

                // On OK, Data must be a List<object> or null, otherwise the cast throws. Non-OK
                // Data must be a JToken or null.
                if (result.Status == HttpStatusCode.OK)
                    response = Request.CreateResponse(result.Status, (List<object>)result.Data);
                else
                    response = Request.CreateResponse(result.Status, (JToken)result.Data);
            }
            else
                response = Request.CreateResponse(HttpStatusCode.NotFound, InfoControllerNotFoundProvidedName);

            return response;
        }
        
        [HttpPost,
        ValidateJson,
        ResponseType(typeof(object)),
        Route("UXTables")]
        public HttpResponseMessage Post(string tableName, object entity)
        {
            HttpResponseMessage response = null;

            IUXBaseController controller = SmartApp.SageControllers.UXTables.FirstOrDefault(c => c.EntityName == tableName.ToLower());

            if (controller != null)
            {
                // The bound body is turned back into JSON text and deserialized into
                // controller.Type, so the table controller receives its own concrete entity type.
                var result = controller.Post(JsonConvert.DeserializeObject(entity.ToString(), controller.Type));

                if (result.Status == HttpStatusCode.OK)
                    response = Request.CreateResponse(result.Status, (object)result.Data);
                else
                    response = Request.CreateResponse(result.Status, (JToken)result.Data);
            }
            else
                response = Request.CreateResponse(HttpStatusCode.NotFound, InfoControllerNotFoundProvidedName);


            return response;
        }

        [HttpPatch,
        ValidateJson,
        ResponseType(typeof(object)),
        Route("UXTables")]
        public HttpResponseMessage Patch(string tableName, object entity)
        {
            HttpResponseMessage response = null;

            IUXBaseController controller = SmartApp.SageControllers.UXTables.FirstOrDefault(c => c.EntityName == tableName.ToLower());

            if (controller != null)
            {
                // Unlike Post, the body is passed through as bound, with no conversion to
                // controller.Type.
                var result = controller.Patch(entity);

                if (result.Status == HttpStatusCode.OK)
                    response = Request.CreateResponse(result.Status, (object)result.Data);
                else
                    response = Request.CreateResponse(result.Status, (JToken)result.Data);
            }
            else
                response = Request.CreateResponse(HttpStatusCode.NotFound, InfoControllerNotFoundProvidedName);

            return response;
        }

        [HttpDelete,
        ValidateJson,
        Route("UXTables/{ID}")]
        public HttpResponseMessage Delete(string tableName, long ID)
        {
            HttpResponseMessage response = null;

            IUXBaseController controller = SmartApp.SageControllers.UXTables.FirstOrDefault(c => c.EntityName == tableName.ToLower());

            if (controller != null)
            {
                var result = controller.Delete(ID);

                if (result.Status == HttpStatusCode.OK)
                    response = Request.CreateResponse(result.Status, "");
                else
                    response = Request.CreateResponse(result.Status, (JToken)result.Data);
            }
            else
                response = Request.CreateResponse(HttpStatusCode.NotFound, InfoControllerNotFoundProvidedName);

            return response;
        }
    }
}
