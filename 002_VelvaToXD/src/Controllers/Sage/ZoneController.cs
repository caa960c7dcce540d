/*
 * Serves zone records over GlobalVars.GlobalListRegions with integer ids, in the same pattern as
 * the country controller. A Zone is mapped from and to XConfigRegionBE, and writes go through a
 * TaxRegionProvider on this instance's cloned database. The cache is matched on its Id field: Get
 * and Delete compare it with the request id, and Post and Patch compare it with ZoneID. Each
 * public method catches its own exceptions and reports the result as a SmartResponse.
 */
using AutoMapper;
using VelvaTo.Core.Extensions;
using VelvaTo.Core.Models;
using VelvaTo.Core.Utilities;
using VelvaTo.XD.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web.Http;
using XDPeople.Data;
using XDPeople.Framework;
using XDPeople.Utils;

namespace VelvaTo.XD.Controllers.Sage
{
    public class ZoneController
    {
        private readonly ISmartApp SmartApp;
        /// <summary>
        /// A clone of the current database made for each instance and shared by every provider this
        /// controller creates.
        /// </summary>
        private readonly DbUniversal _DbContext;

        /// <summary>
        /// Zone's type name, the label in each error and not-found response.
        /// </summary>
        private static string Entity => typeof(Zone).Name;

        public ZoneController(ISmartApp smartApp)
        {
            SmartApp = smartApp;
            _DbContext = XDPeople.Data.Db.CurrentDatabase.Clone();
        }

        public SmartResponse GetList(List<EntityFilterCondition> filters = null)
        {
            try
            {
                // Regions are the source here: a mapper created for this call maps the whole
                // region cache to Zone objects, and filtering runs on the mapped result.
                var entityMapped = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper().Map<IEnumerable<Zone>>(GlobalVars.GlobalListRegions);
                // A null result from the filter extension leaves Data null while Status stays OK.
                return new SmartResponse { Status = HttpStatusCode.OK, Data = entityMapped.GetList(filters)?.Data };
            }
            catch (Exception ex)
            {
                // This path does no logging; the response keeps only the exception message.
                return new SmartResponse().GetFailed(Entity, ex.Message);
            }
        }

        #region CRUD

        public SmartResponse Get(int id)
        {
            try
            {

                // An id absent from the cache returns NotFound before any mapping is attempted.
                if (!GlobalVars.GlobalListRegions.Any(a => a.Id == id)) return new SmartResponse().NotFound(Entity, id.ToString());

                var countryMapped = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper().Map<Zone>(GlobalVars.GlobalListRegions.FirstOrDefault(fod => fod.Id == id));
                return new SmartResponse { Status = HttpStatusCode.OK, Data = countryMapped };
            }
            catch (Exception ex)
            {
                // Logs the message, the inner message (empty if there is none) and the stack trace
                // in one line, then reports the failure.
                var logMessage = $"{$"Message: {ex.Message}. "}{$"InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}. "}{$"StackTrace: {ex.StackTrace}."}";
                SmartApp.Logger.Error(ex, logMessage);

                return new SmartResponse().GetFailed(Entity, id.ToString(), ex.Message);
            }
        }

        [HttpPost]
        public SmartResponse Post(Zone obj)
        {
            try
            {
                var regionGlobal = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper().Map<XDPeople.Entities.XConfigRegionBE>(obj);
                // The duplicate check compares ZoneID with the cached Id after mapping, so a
                // mapping failure shows up as PostFailed even for a duplicate.
                if (GlobalVars.GlobalListRegions.Any(a => a.Id == obj.ZoneID)) return new SmartResponse().PostFailedObjectAlreadyExists(Entity, "");
                // true marks this as the Post save, while Patch makes the same call with false; a
                // false result gives PostFailed with an empty detail.
                if (!DataOperationsManager.Save(new XDPeople.Data.TaxRegionProvider(_DbContext), regionGlobal, true)) return new SmartResponse().PostFailed(Entity, "");
                return new SmartResponse { Status = HttpStatusCode.OK, Data = obj };
            }
            catch (Exception ex)
            {
                var logMessage = $"{$"Message: {ex.Message}. "}{$"InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}. "}{$"StackTrace: {ex.StackTrace}."}";
                SmartApp.Logger.Error(ex, logMessage);

                return new SmartResponse().PostFailed(Entity, ex.Message);
            }
        }

        [HttpPatch]
        public SmartResponse Patch(Zone obj)
        {
            try
            {
                var regionGlobal = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper().Map<XDPeople.Entities.XConfigRegionBE>(obj);
                // The not-found detail uses the mapped entity's Id rather than obj.ZoneID.
                if (!GlobalVars.GlobalListRegions.Any(a => a.Id == obj.ZoneID)) return new SmartResponse().NotFound(Entity, regionGlobal.Id.ToString());
                if (!DataOperationsManager.Save(new XDPeople.Data.TaxRegionProvider(_DbContext), regionGlobal, false)) return new SmartResponse().PostFailed(Entity, "");
                return new SmartResponse { Status = HttpStatusCode.OK, Data = obj };
            }
            catch (Exception ex)
            {
                // Failures here are not logged; the response names the submitted ZoneID.
                return new SmartResponse().PatchFailed(Entity, obj.ZoneID.ToString(), ex.Message);
            }
        }

        public SmartResponse Delete(int id)
        {
            try
            {

                if (!GlobalVars.GlobalListRegions.Any(a => a.Id == id)) return new SmartResponse().NotFound(Entity, id.ToString());

                // The cached region object is passed to Delete directly, without mapping.
                var regionGlobal = GlobalVars.GlobalListRegions.FirstOrDefault(fod => fod.Id == id);
                if (!DataOperationsManager.Delete(new XDPeople.Data.TaxRegionProvider(_DbContext), regionGlobal)) return new SmartResponse().PostFailed(Entity, "");
                // A successful delete returns OK with no Data.
                return new SmartResponse { Status = HttpStatusCode.OK };
            }
            catch (Exception ex)
            {
                return new SmartResponse().DeleteFailed(Entity, id.ToString(), ex.Message);
            }
        }

        #endregion
    }
}
