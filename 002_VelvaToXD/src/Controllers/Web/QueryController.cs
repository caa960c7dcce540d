/*
 * Accepts SQL text in a POST body, runs it only if SQLUtility accepts it as a SELECT statement,
 * and returns the resulting rows. Every path ends in one SmartResponse whose status and data form
 * the reply, including the refused path and the exception path.
 */
using VelvaTo.Core.Interfaces.API;
using System;
using System.Data;
using System.Net.Http;
using System.Web.Http;
using Swashbuckle.Swagger.Annotations;
using VelvaTo.Core.Utilities;
using System.Web.Http.Description;
using Newtonsoft.Json.Linq;
using VelvaTo.Core.Models;
using VelvaTo.XD.CustomAttributes;
using System.ComponentModel;
using VelvaTo.XD.Utilities;
using static VelvaTo.Core.Enums.Enums;

namespace VelvaTo.XD.Controllers.Web
{
    [DisplayName("Query")]
    public class QueryController : System.Web.Http.ApiController, IQueryController 
    {
        /// <summary>
        /// Unlike the other Web controllers, this field uses the Core ISmartApp interface, which
        /// offers the Logger used below.
        /// </summary>
        private readonly VelvaTo.Core.Interfaces.ISmartApp SmartApp;
        public QueryController() { this.SmartApp = Shared.SmartApp; }
        public QueryController(VelvaTo.Core.Interfaces.ISmartApp smartApp) { this.SmartApp = smartApp; }
        #region Methods, Create
        [HttpPost]
        [Route("v2/Query")]
        [ValidateJson]
        public HttpResponseMessage V2Post([FromBody] QueryModel Obj)
        {
            // The response starts empty and is replaced on each branch.
            SmartResponse Response = new SmartResponse();
            try
            {
                // Only text that the check accepts reaches the database. Rejected text is logged
                // at Info level together with the query and answered with PostForbidden.
                if (SQLUtility.IsValidSelectStatement(Obj.Query))
                {
                    // The using block disposes the DataTable as soon as OkWithoutSerializer
                    // returns.
                    using (DataTable Result = SQLUtility.GetDataTable(Obj.Query))
                        Response = Response.OkWithoutSerializer(Result);
                }
                else { this.SmartApp.Logger.Info("QueryController->PostV2. Query: " + Obj.Query); Response = Response.PostForbidden("Query", ""); }
            }
            catch (Exception ex) { this.SmartApp.Logger.Error("Error: " + ex.Message + ". InnerException: " + ((ex.InnerException != null) ? ex.InnerException.Message : string.Empty) + ". StackTrace: " + ex.StackTrace); Response = Response.PostFailed("Query", ex.Message); }
            // Errors from the check or the query, including a null body, are logged with the
            // message, the inner message and the stack trace. They then become PostFailed, so this
            // line is reached on every path.
            return this.Request.CreateResponse(Response.Status, (JToken)Response.Data);
        }
        #endregion
    }
}
