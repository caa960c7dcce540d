/*
 * Builds the list of colors from the item data held in GlobalVars.GlobalListItemBE. Attributes
 * whose name equals any entry of Global.Vars.ColorKeywords, ignoring letter case, are flattened
 * into their values. Those values are then mapped to Color using the mapper built from SmartApp's
 * repositories mapping profile. GetList maps every matching value and applies the optional
 * filters. Get first checks that the id exists and then maps the single match. Both methods turn
 * exceptions into a failed SmartResponse, but only Get writes to the logger.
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
    public class ColorController
    {
        private readonly ISmartApp SmartApp;
        private readonly DbUniversal _DbContext;
        /// <summary>
        /// Static and computed once; this type name labels every NotFound and failure response
        /// these methods return.
        /// </summary>
        private static string Entity = typeof(Color).Name;

        public ColorController(ISmartApp smartApp)
        {
            SmartApp = smartApp;
            _DbContext = Db.CurrentDatabase.Clone();
        }

        public SmartResponse GetList(List<EntityFilterCondition> filters = null)
        {
            try
            {
                // The data is rebuilt from the shared list on every call with no caching, so
                // changes to GlobalListItemBE appear on the next request. An attribute whose name
                // differs from a keyword only in letter case still matches.
                var colorEntities = GlobalVars.GlobalListItemBE
                .SelectMany(item => item.AttributeInfo.Attributes)
                .Where(attr => Global.Vars.ColorKeywords.Any(keyword => attr.Name.Equals(keyword, 
                    StringComparison.OrdinalIgnoreCase)))
                .SelectMany(attr => attr.Values)
                .ToList();

                var colors = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration
                            .CreateMapper().Map<IEnumerable<Color>>(colorEntities);

                return new SmartResponse
                {
                    Status = HttpStatusCode.OK,
                    Data = colors.GetList(filters)?.Data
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
                var colorEntities = GlobalVars.GlobalListItemBE
                .SelectMany(item => item.AttributeInfo.Attributes)
                .Where(attr => Global.Vars.ColorKeywords.Any(keyword => attr.Name.Equals(keyword, 
                    StringComparison.OrdinalIgnoreCase)))
                .SelectMany(attr => attr.Values)
                .ToList();

                // Checking existence first means the mapper is never given null. If several values
                // share the id, the FirstOrDefault below takes the first.
                if (!colorEntities.Any(a => a.Id == id))
                    return new SmartResponse().NotFound(Entity, id.ToString());

                var color = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration
                            .CreateMapper().Map<Color>(colorEntities.FirstOrDefault(fod => fod.Id == id));

                return new SmartResponse
                {
                    Status = HttpStatusCode.OK,
                    Data = color
                };
            }
            catch (Exception ex)
            {
                // Only one level of InnerException is included. Without one, an empty string
                // appears in its place.
                var exceptionMessage = "Message: " + ex.Message + ". InnerException: " +
                    ((ex.InnerException != null) ? ex.InnerException.Message : string.Empty) + ". StackTrace: " + ex.StackTrace + ".";
                SmartApp.Logger.Error(ex, exceptionMessage);

                // The failure response carries the requested id as well as the exception message.
                return new SmartResponse().GetFailed(Entity, id.ToString(), ex.Message);
            }
        }
    }
}
