/*
 * Exposes an item lookup and delete by string ID, plus the list of product category enum values.
 * The get and delete actions forward the ID to the Sage item controller and write back its status
 * and Data. ProductCategory answers from the enum alone.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VelvaTo.Core;
using VelvaTo.Core.Enums;
using VelvaTo.Core.Helpers;
using VelvaTo.Core.Interfaces.API;
using VelvaTo.Core.Models;
using VelvaTo.Core.Parameters.Filters;
using VelvaTo.XD.Controllers.Sage;
using VelvaTo.XD.CustomAttributes;
using VelvaTo.XD.Interfaces;
using VelvaTo.XD.Schemas;
using Swashbuckle.Swagger.Annotations;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using XDPeople.GC.Core.Storage;
using XDPeople.GC.Core.Utils.Sage;

namespace VelvaTo.XD.Controllers.Web
{
    #region Items
    /// <summary>
    /// Both constructors set the same app field that every action reads.
    /// </summary>
    public class ItemController : ApiController, IItemController
    {


        private readonly ISmartApp SmartApp;

        public ItemController()
        {
            SmartApp = Shared.SmartApp;
        }

        public ItemController(ISmartApp smartApp)
        {
            SmartApp = smartApp;
        }

        [HttpGet]
        [ResponseType(typeof(Item))]
        [Route("v2/Item/{ID}")]
        [SwaggerOperation(OperationId = "GetItem")]
        public HttpResponseMessage V2Get(string ID)
        {
            // The ID is passed as a string, unlike the family delete, so no numeric conversion
            // happens here.
            var response = SmartApp.SageControllers.Item.Get(ID);

            // Data is the Item on success and the message otherwise; either is serialised as it is.
            return Request.CreateResponse(response.Status, (object)response.Data);
        }

        [HttpDelete]
        [Route("v2/Item/{ID}")]
        [SwaggerOperation(OperationId = "DeleteItem")]
        public HttpResponseMessage V2Delete(string ID)
        {
            var response = SmartApp.SageControllers.Item.Delete(ID);

            // Data must be a JToken or null here. Any other type throws InvalidCastException, and
            // this method does not catch it.
            return Request.CreateResponse(response.Status, (JToken)response.Data);
        }

        #region Other endpoints
        [HttpGet]
        [ResponseType(typeof(List<EnumValue>))]
        [Route("ProductCategory")]
        public HttpResponseMessage ProductCategory()
        {
            // The status is always 200 and no Sage call is made; the list comes from converting
            // the ProductCategory enum.
            return Request.CreateResponse(System.Net.HttpStatusCode.OK,
                Core.Converters.Converter.ConvertEnumToListItemType<Enums.ProductCategory>());
        }
        #endregion
    }
    #endregion
}
