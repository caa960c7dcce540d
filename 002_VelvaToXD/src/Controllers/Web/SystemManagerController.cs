/*
 * Lists system users over GET by calling a Sage user controller that is created fresh for each
 * request without the app object. A failure returns status 500 with only the exception message as
 * the body. Otherwise the list is returned with status OK.
 */
using VelvaTo.Core.Interfaces.API;
using System;
using System.Collections.Generic;
using System.Net;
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
	public class SystemManagerController : System.Web.Http.ApiController, VelvaTo.Core.Interfaces.API.ISystemManagerController
    {
        private readonly VelvaTo.XD.Interfaces.ISmartApp SmartApp;
        /// <summary>
        /// The parameterless constructor takes the app object from Shared. The other constructor
        /// lets a caller supply one.
        /// </summary>
        public SystemManagerController() { this.SmartApp = Shared.SmartApp; }
        public SystemManagerController(VelvaTo.XD.Interfaces.ISmartApp smartApp) { this.SmartApp = smartApp; }
        #region Methods, SystemUsers
        [HttpGet]
        [Route("v2/SystemManager/Users")]
        [ResponseType(typeof(List<SystemUser>))]
        public HttpResponseMessage Users()
        {
            // Status never changes from OK, because errors leave through the early return in the
            // catch instead.
            HttpStatusCode Status = HttpStatusCode.OK;
            // The empty list is only a starting value and is replaced when the lookup succeeds.
            List<SystemUser> Obj = new List<SystemUser>();
            try { Obj = new Controllers.Sage.UserController().GetSystemUsers(); }
            catch (Exception ex) { return this.Request.CreateResponse(HttpStatusCode.InternalServerError, ex.Message); }
            return this.Request.CreateResponse(Status, Obj);
        }
        #endregion
    }
}
