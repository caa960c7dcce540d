/*
 * Exposes the same tax-group records as the TaxGroup controller, but shaped as TaxableGroup and
 * keyed by TaxableGroupID. Reads and existence checks run against the in-memory
 * GlobalVars.GlobalListTaxesGroups by TaxId, mapped through a mapper created from
 * RepositoriesMappingProfile on each call. Writes map a TaxableGroup to XConfigTaxGroupBE and pass
 * it to DataOperationsManager through a TaxGroupProvider on this controller's cloned database
 * context. Both controllers therefore check the same list and write through the same provider
 * type. Each method turns its exceptions into a failed response.
 */
using AutoMapper;
using VelvaTo.Core.Models;
using VelvaTo.Core.Utilities;
using VelvaTo.XD.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using XDPeople.Data;
using XDPeople.Entities;
using XDPeople.Framework;
using XDPeople.Utils;

namespace VelvaTo.XD.Controllers.Sage
{
    public class TaxableGroupController
    {
        private ISmartApp SmartApp;
        /// <summary>
        /// Cloned from Db.CurrentDatabase once per controller, and shared by each TaxGroupProvider
        /// created below.
        /// </summary>
        private readonly DbUniversal _DbContext;
        /// <summary>
        /// Evaluates to "TaxableGroup", so failures here carry a different label from the TaxGroup
        /// controller's even though they touch the same records.
        /// </summary>
        static string Entity => typeof(TaxableGroup).Name;

        public TaxableGroupController(ISmartApp smartApp)
        {
            SmartApp = smartApp;
            _DbContext = Db.CurrentDatabase.Clone();
        }

        public SmartResponse GetList()
        {
            try
            {
                // A fresh mapper is built per call, and an empty list yields an empty sequence
                // with OK status.
                var result = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper().Map<IEnumerable<TaxableGroup>>(GlobalVars.GlobalListTaxesGroups);

                return new SmartResponse { Status = HttpStatusCode.OK, Data = result };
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
                // Any guarantees that FirstOrDefault finds an entry, and the first match wins if a
                // TaxId repeats. Example: Get(4) with no TaxId 4 in the list returns
                // NotFound("TaxableGroup", "4").
                if (!GlobalVars.GlobalListTaxesGroups.Any(a => a.TaxId == id))
                    return new SmartResponse().NotFound(Entity, id.ToString());
                var item = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper()
                    .Map<TaxableGroup>(GlobalVars.GlobalListTaxesGroups.FirstOrDefault(fod => fod.TaxId == id));
                return new SmartResponse { Status = HttpStatusCode.OK, Data = item };
            }
            catch (Exception ex)
            {
                // Get and Post log the message, the inner exception's message (empty if none) and
                // the stack trace; GetList, Patch and Delete do not log.
                var messageInnerException = ex.InnerException != null ? ex.InnerException.Message : string.Empty;
                var messageError = $"Message: {ex.Message}. InnerException: {messageInnerException}. StackTrace: {ex.StackTrace}.";
                SmartApp.Logger.Error(messageError);

                return new SmartResponse().GetFailed(Entity, id.ToString(), ex.Message);
            }
        }

        public SmartResponse Post(TaxableGroup obj)
        {
            try
            {
                var entity = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper()
                    .Map<XConfigTaxGroupBE>(obj);
                // Convert.ToInt32 yields the int key from TaxableGroupID, and values it cannot
                // convert throw into the catch. Example: TaxableGroupID 9 with TaxId 9 already
                // listed is refused.
                if (GlobalVars.GlobalListTaxesGroups.Any(a => a.TaxId == Convert.ToInt32(obj.TaxableGroupID)))
                {
                    return new SmartResponse().PostFailedObjectAlreadyExists(Entity, "");
                }
                else
                {
                    // Only this call passes true as Save's third argument; the save in Patch omits
                    // it. On success the caller's object is returned, not the mapped entity.
                    if (!DataOperationsManager.Save<XConfigTaxGroupBE>(new TaxGroupProvider(_DbContext), entity, true))
                    {
                        return new SmartResponse().PostFailed(Entity, "");
                    }
                    return new SmartResponse { Status = HttpStatusCode.OK, Data = obj };
                }

            }
            catch (Exception ex)
            {
                var messageInnerException = ex.InnerException != null ? ex.InnerException.Message : string.Empty;
                var messageError = $"Message: {ex.Message}. InnerException: {messageInnerException}. StackTrace: {ex.StackTrace}.";
                SmartApp.Logger.Error(messageError);

                return new SmartResponse().PostFailed(Entity, ex.Message);
            }
        }

        public SmartResponse Patch(TaxableGroup obj)
        {
            try
            {
                var entity = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper()
                    .Map<XConfigTaxGroupBE>(obj);
                // Patch proceeds only when the ID is already listed, and the not-found reply uses
                // the TaxId from the mapped entity.
                if (!GlobalVars.GlobalListTaxesGroups.Any(a => a.TaxId == Convert.ToInt32(obj.TaxableGroupID)))
                {
                    return new SmartResponse().NotFound(Entity, entity.TaxId.ToString());
                }
                else
                {
                    if (!DataOperationsManager.Save<XConfigTaxGroupBE>(new TaxGroupProvider(_DbContext), entity))
                    {
                        return new SmartResponse().PostFailed(Entity, "");
                    }
                    return new SmartResponse { Status = HttpStatusCode.OK, Data = obj };
                }
            }
            catch (Exception ex)
            {
                // The failure response names the incoming TaxableGroupID.
                return new SmartResponse().PatchFailed(Entity, obj.TaxableGroupID.ToString(), ex.Message);
            }
        }

        public SmartResponse Delete(int id)
        {
            try
            {
                if (!GlobalVars.GlobalListTaxesGroups.Any(a => a.TaxId == id))
                    return new SmartResponse().NotFound(Entity, id.ToString());
                // The stored entry goes to Delete without mapping, and the preceding Any check
                // keeps it non-null.
                var entityFromDb = GlobalVars.GlobalListTaxesGroups.FirstOrDefault(fod => fod.TaxId == id);
                if (!DataOperationsManager.Delete<XConfigTaxGroupBE>(new TaxGroupProvider(_DbContext), entityFromDb))
                {
                    return new SmartResponse().PostFailed(Entity, "");
                }
                return new SmartResponse { Status = HttpStatusCode.OK };
            }
            catch (Exception ex)
            {
                return new SmartResponse().DeleteFailed(Entity, id.ToString(), ex.Message);
            }
        }
    }
}
