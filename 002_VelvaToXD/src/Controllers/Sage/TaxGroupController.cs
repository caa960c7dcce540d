/*
 * Serves list, lookup, create, update and delete for tax groups, each answered as a SmartResponse.
 * Reads and existence checks use the in-memory GlobalVars.GlobalListTaxesGroups keyed by TaxId,
 * and results are mapped to TaxGroup by a mapper built from RepositoriesMappingProfile on every
 * call. Writes map the incoming TaxGroup to XConfigTaxGroupBE and pass it to DataOperationsManager
 * through a TaxGroupProvider on this controller's database context. Every method catches its
 * exceptions and returns a failed response instead.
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
    public class TaxGroupController
    {
        private ISmartApp SmartApp;
        /// <summary>
        /// Set once in the constructor from Db.CurrentDatabase.Clone(), and shared by every
        /// TaxGroupProvider this instance builds for Save or Delete.
        /// </summary>
        private readonly DbUniversal _DbContext;
        /// <summary>
        /// Label used in every not-found and failure response; it evaluates to "TaxGroup".
        /// </summary>
        static string Entity => typeof(TaxGroup).Name;

        public TaxGroupController(ISmartApp smartApp)
        {
            SmartApp = smartApp;
            _DbContext = Db.CurrentDatabase.Clone();
        }

        public SmartResponse GetList()
        {
            try
            {
                // A fresh mapper is created per call, and an empty global list maps to an empty
                // sequence that still returns OK.
                var result = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper().Map<IEnumerable<TaxGroup>>(GlobalVars.GlobalListTaxesGroups);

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
                // The Any guard means FirstOrDefault below always finds an entry, and with
                // duplicate TaxId values the first in list order wins. Example: Get(5) with no
                // TaxId 5 in the list returns NotFound("TaxGroup", "5").
                if (!GlobalVars.GlobalListTaxesGroups.Any(a => a.TaxId == id))
                    return new SmartResponse().NotFound(Entity, id.ToString());
                var item = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper()
                    .Map<TaxGroup>(GlobalVars.GlobalListTaxesGroups.FirstOrDefault(fod => fod.TaxId == id));
                return new SmartResponse { Status = HttpStatusCode.OK, Data = item };
            }
            catch (Exception ex)
            {
                // Get and Post log the message, the inner exception's message (empty if none) and
                // the stack trace; GetList, Patch and Delete answer without logging.
                var messageInnerException = ex.InnerException != null ? ex.InnerException.Message : string.Empty;
                var messageError = $"Message: {ex.Message}. InnerException: {messageInnerException}. StackTrace: {ex.StackTrace}.";
                SmartApp.Logger.Error(messageError);

                return new SmartResponse().GetFailed(Entity, id.ToString(), ex.Message);
            }
        }

        public SmartResponse Post(TaxGroup obj)
        {
            try
            {
                var entity = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper()
                    .Map<XConfigTaxGroupBE>(obj);
                // Convert.ToInt32 turns TaxGroupID into the list's int key, and a value it cannot
                // convert throws into the catch. Example: TaxGroupID 7 with an existing TaxId 7 is
                // refused as already present.
                if (GlobalVars.GlobalListTaxesGroups.Any(a => a.TaxId == Convert.ToInt32(obj.TaxGroupID)))
                {
                    return new SmartResponse().PostFailedObjectAlreadyExists(Entity, "");
                }
                else
                {
                    // Post passes true as Save's third argument while Patch omits it, which is the
                    // only difference between the two writes. The caller's object, not the mapped
                    // entity, is echoed back.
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

        public SmartResponse Patch(TaxGroup obj)
        {
            try
            {
                var entity = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper()
                    .Map<XConfigTaxGroupBE>(obj);
                // Patch requires the ID to exist already, the reverse of Post's check, and the
                // not-found reply carries the TaxId read from the mapped entity.
                if (!GlobalVars.GlobalListTaxesGroups.Any(a => a.TaxId == Convert.ToInt32(obj.TaxGroupID)))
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
                return new SmartResponse().PatchFailed(Entity, obj.TaxGroupID.ToString(), ex.Message);
            }
        }

        public SmartResponse Delete(int id)
        {
            try
            {
                if (!GlobalVars.GlobalListTaxesGroups.Any(a => a.TaxId == id))
                    return new SmartResponse().NotFound(Entity, id.ToString());
                // The stored list entry itself is handed to Delete without mapping, and the Any
                // check above keeps it non-null.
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
