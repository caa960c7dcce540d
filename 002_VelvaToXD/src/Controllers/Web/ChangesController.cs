/*
 * Returns the records of one entity type that changed since a given date. Get maps the enum to a
 * Sage controller type in GetControllerType, finds that type's public static "Changes" method by
 * reflection, and calls it with the app and the date. Whatever that method returns is sent with
 * 200. Any exception along the way becomes a 500 whose body is the exception message. This
 * includes an unmapped entity type, a missing or ambiguous method, and a failure inside the
 * invoked method.
 */
using VelvaTo.Core.Enums;
using VelvaTo.Core.Localization;
using VelvaTo.XD.Interfaces;
using System;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Web.Http;
using System.Web.Http.Description;

namespace VelvaTo.XD.Controllers.Web
{
    using Global = VelvaTo.Core.Localization.Global;
    public class ChangesController : ApiController
    {
        private const string _MethodName = "Changes";
        private readonly ISmartApp SmartApp;
        string InfoControllerNotFoundProvidedName = Global.InfoControllerNotFoundProvidedTableName;

        /// <summary>
        /// Constructor de la clase
        /// Constructor of the class
        /// </summary>
        public ChangesController()
        {
            // The parameterless constructor uses the shared app instance; the other constructor
            // lets a caller supply one.
            SmartApp = Shared.SmartApp;
        }

        public ChangesController(ISmartApp smartApp)
        {
            SmartApp = smartApp;
        }

        /// <summary>
        /// [GET] Returns changes to selecte entity.
        /// </summary>
        /// <param name="EntityType"></param>
        /// <param name="SinceDate"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("Changes")]
        [ResponseType(typeof(System.Collections.Generic.List<object>))]
        public HttpResponseMessage Get(Enums.ChangesEntityType EntityType, DateTime SinceDate)
        {
            try
            {
                Type controllerType = GetControllerType(EntityType);
                // Only public static methods match; a non-static or private Changes is not found,
                // and an overloaded one makes GetMethod throw AmbiguousMatchException.
                MethodInfo method = controllerType.GetMethod(_MethodName, BindingFlags.Static | BindingFlags.Public);

                if (method == null)
                {
                    throw new MissingMethodException($"Method '{_MethodName}' not found in {controllerType.Name}.");
                }

                // The target is null because the method is static; the argument array must match
                // its parameters as (ISmartApp, DateTime), or Invoke throws. Exceptions thrown
                // inside the method arrive wrapped in TargetInvocationException.
                var result = method.Invoke(null, new object[] { SmartApp, SinceDate });

                return Request.CreateResponse(HttpStatusCode.OK, result);
            }
            catch (Exception ex)
            {
                return Request.CreateResponse(HttpStatusCode.InternalServerError, ex.Message);
            }
        }

        private Type GetControllerType(Enums.ChangesEntityType entityType)
        {
            // Each entity type maps to exactly one controller type; any enum value not listed
            // falls to default and ends as a 500.
            switch (entityType)
            {
                case Enums.ChangesEntityType.Customer:
                    return typeof(Sage.CustomerController);
                case Enums.ChangesEntityType.Supplier:
                    return typeof(Sage.SupplierController);
                case Enums.ChangesEntityType.Item:
                    return typeof(Sage.ItemController);
                case Enums.ChangesEntityType.Family:
                    return typeof(Sage.FamiliesController);
                case Enums.ChangesEntityType.Country:
                    return typeof(Sage.CountryController);
                case Enums.ChangesEntityType.ProvinceCode:
                    return typeof(Sage.ProvinceCodeController);
                case Enums.ChangesEntityType.LocalityCode:
                    return typeof(Sage.LocalityCodeController);
                case Enums.ChangesEntityType.Currency:
                    return typeof(Sage.CurrencyController);
                case Enums.ChangesEntityType.Warehouse:
                    return typeof(Sage.WarehouseController);
                case Enums.ChangesEntityType.ItemSellingPrice:
                    return typeof(Sage.ItemSellingPriceController);
                default:
                    throw new ArgumentOutOfRangeException(nameof(entityType), $"Unknown entity type: {entityType}");
            }
        }
    }
}
