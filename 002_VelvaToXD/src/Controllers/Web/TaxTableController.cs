/*
 * Declares the tax table Web API controller with the same two constructors as the others. The
 * parameterless constructor takes the app object from Shared, and the other constructor accepts
 * one. It defines no actions, so it exposes no routes.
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
using VelvaTo.XD.Utilities;
using static VelvaTo.Core.Enums.Enums;

namespace VelvaTo.XD.Controllers.Web
{
    public class TaxTableController : System.Web.Http.ApiController, ITaxTableController
    {
        private readonly VelvaTo.XD.Interfaces.ISmartApp SmartApp;
        public TaxTableController() { this.SmartApp = Shared.SmartApp; }
        public TaxTableController(VelvaTo.XD.Interfaces.ISmartApp smartApp) { this.SmartApp = smartApp; }
    }
}
