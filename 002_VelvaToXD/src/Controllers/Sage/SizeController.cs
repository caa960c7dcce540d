/*
 * Builds the list of sizes from the attribute values of the items in GlobalVars.GlobalListItemBE,
 * following the same pattern as colors. Attributes are selected when their name matches any entry
 * of Global.Vars.SizeKeywords, ignoring letter case. Their values are mapped to Size through
 * SmartApp's repositories mapping profile. GetList returns all of them with optional filtering,
 * and Get returns one by id or NotFound. Exceptions become failed SmartResponses, and only Get
 * writes them to the logger.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Net;

using VelvaTo.Core.Models;
using VelvaTo.Core.Utilities;
using VelvaTo.Core.Extensions;
using VelvaTo.XD.Interfaces;

using XDPeople.Data;
using XDPeople.Entities;
using XDPeople.Utils;

namespace VelvaTo.XD.Controllers.Sage
{
    public class SizeController
    {
        private readonly ISmartApp SmartApp;
        private readonly DbUniversal _DbContext;
        /// <summary>
        /// Static type name used as the entity label in NotFound and failure responses.
        /// </summary>
        private static string Entity = typeof(Size).Name;

        public SizeController(ISmartApp smartApp)
        {
            SmartApp = smartApp;
            _DbContext = Db.CurrentDatabase.Clone();
        }

        public SmartResponse GetList(List<EntityFilterCondition> filters = null)
        {
            try
            {
                // Each call scans the full shared item list again. An attribute named with a
                // keyword in different letter case is still treated as a size attribute.
                var sizeEntities = GlobalVars.GlobalListItemBE
                .SelectMany(item => item.AttributeInfo.Attributes)
                .Where(attr => Global.Vars.SizeKeywords.Any(keyword => attr.Name.Equals(keyword, 
                    StringComparison.OrdinalIgnoreCase)))
                .SelectMany(attr => attr.Values)
                .ToList();

                var sizes = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration
                            .CreateMapper().Map<IEnumerable<Size>>(sizeEntities);

                return new SmartResponse
                {
                    Status = HttpStatusCode.OK,
                    Data = sizes.GetList(filters)?.Data
                };
            }
            catch (Exception ex)
            {
                return new SmartResponse().GetFailed(Entity, ex.Message);
            }
        }

        public SmartResponse Get(int id)
        {
            try
            {
                var sizeEntities = GlobalVars.GlobalListItemBE
                .SelectMany(item => item.AttributeInfo.Attributes)
                .Where(attr => Global.Vars.SizeKeywords.Any(keyword => attr.Name.Equals(keyword, 
                    StringComparison.OrdinalIgnoreCase)))
                .SelectMany(attr => attr.Values)
                .ToList();

                // Returns NotFound before mapping, so Map never receives a null source. With
                // duplicate ids, only the first value is returned.
                if (!sizeEntities.Any(a => a.Id == id))
                    return new SmartResponse().NotFound(Entity, id.ToString());

                var size = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration
                            .CreateMapper().Map<Size>(sizeEntities.FirstOrDefault(fod => fod.Id == id));

                return new SmartResponse
                {
                    Status = HttpStatusCode.OK,
                    Data = size
                };
            }
            catch (Exception ex)
            {
                // The log text joins the message, the first inner exception's message (or empty),
                // and the stack trace.
                var exceptionMessage = "Message: " + ex.Message + ". InnerException: " +
                    ((ex.InnerException != null) ? ex.InnerException.Message : string.Empty) + ". StackTrace: " + ex.StackTrace + ".";
                SmartApp.Logger.Error(ex, exceptionMessage);

                // Unlike GetList's failure path, this response includes the id that was asked for.
                return new SmartResponse().GetFailed(Entity, id.ToString(), ex.Message);
            }
        }
    }
}
