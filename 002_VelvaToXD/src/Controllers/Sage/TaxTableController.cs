/*
 * Serves list, lookup, create, update and delete for tax records, each answered as a
 * SmartResponse. Reads and existence checks use the in-memory GlobalVars.GlobalListTaxes keyed by
 * Id, and results are mapped to TaxTable through a mapper created from RepositoriesMappingProfile
 * on each call. Writes map a TaxTable to XConfigTaxesBE and send it to DataOperationsManager
 * through a TaxProvider on the controller's cloned database context. For both create and update,
 * the caller's TaxSequenceID is the value compared against Id. Each method catches its exceptions
 * and returns them as failed responses.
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
    public class TaxTableController
    {
        private ISmartApp SmartApp;
        /// <summary>
        /// Taken once from Db.CurrentDatabase.Clone() in the constructor, and shared by every
        /// TaxProvider this instance creates.
        /// </summary>
        private readonly DbUniversal _DbContext;
        /// <summary>
        /// Evaluates to "TaxTable" and labels each not-found and failure response.
        /// </summary>
        static string Entity => typeof(TaxTable).Name;

        public TaxTableController(ISmartApp smartApp)
        {
            SmartApp = smartApp;
            _DbContext = Db.CurrentDatabase.Clone();
        }

        public SmartResponse GetList()
        {
            try
            {
                // An empty GlobalListTaxes maps to an empty sequence and still returns OK.
                var result = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper().Map<IEnumerable<TaxTable>>(GlobalVars.GlobalListTaxes);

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
                // Guarding with Any keeps the FirstOrDefault result non-null, and duplicates
                // resolve to the first matching Id. Example: Get(12) with no Id 12 in the list
                // returns NotFound("TaxTable", "12").
                if (!GlobalVars.GlobalListTaxes.Any(a => a.Id == id))
                    return new SmartResponse().NotFound(Entity, id.ToString());
                var item = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper()
                    .Map<TaxTable>(GlobalVars.GlobalListTaxes.FirstOrDefault(fod => fod.Id == id));
                return new SmartResponse { Status = HttpStatusCode.OK, Data = item };
            }
            catch (Exception ex)
            {
                // Only Get and Post log, joining the message, the inner message (empty when
                // absent) and the stack trace into one error line.
                var messageInnerException = ex.InnerException != null ? ex.InnerException.Message : string.Empty;
                var messageError = $"Message: {ex.Message}. InnerException: {messageInnerException}. StackTrace: {ex.StackTrace}.";
                SmartApp.Logger.Error(messageError);

                return new SmartResponse().GetFailed(Entity, id.ToString(), ex.Message);
            }
        }

        public SmartResponse Post(TaxTable obj)
        {
            try
            {
                var entity = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper()
                    .Map<XConfigTaxesBE>(obj);
                // TaxSequenceID is compared with Id directly, without conversion. A match refuses
                // the create, for example TaxSequenceID 3 against an existing Id 3.
                if (GlobalVars.GlobalListTaxes.Any(a => a.Id == obj.TaxSequenceID))
                {
                    return new SmartResponse().PostFailedObjectAlreadyExists(Entity, "");
                }
                else
                {
                    // The trailing true is what separates this save from the one in Patch. A false
                    // result from Save becomes a failed post, and success echoes the caller's
                    // object rather than the saved entity.
                    if (!DataOperationsManager.Save<XConfigTaxesBE>(new TaxProvider(_DbContext), entity, true))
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

        public SmartResponse Patch(TaxTable obj)
        {
            try
            {
                var entity = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper()
                    .Map<XConfigTaxesBE>(obj);
                // An update is allowed only for an Id already in the list. The not-found reply
                // reports the Id read from the mapped entity, not TaxSequenceID.
                if (!GlobalVars.GlobalListTaxes.Any(a => a.Id == obj.TaxSequenceID))
                {
                    return new SmartResponse().NotFound(Entity, entity.Id.ToString());
                }
                else
                {
                    if (!DataOperationsManager.Save<XConfigTaxesBE>(new TaxProvider(_DbContext), entity))
                    {
                        return new SmartResponse().PostFailed(Entity, "");
                    }
                    return new SmartResponse { Status = HttpStatusCode.OK, Data = obj };
                }
            }
            catch (Exception ex)
            {
                // The failure response names the incoming TaxSequenceID.
                return new SmartResponse().PatchFailed(Entity, obj.TaxSequenceID.ToString(), ex.Message);
            }
        }

        public SmartResponse Delete(int id)
        {
            try
            {
                if (!GlobalVars.GlobalListTaxes.Any(a => a.Id == id))
                    return new SmartResponse().NotFound(Entity, id.ToString());
                // The list entry is passed to Delete as stored, without mapping, and the Any check
                // above ensures it exists.
                var entityFromDb = GlobalVars.GlobalListTaxes.FirstOrDefault(fod => fod.Id == id);
                if (!DataOperationsManager.Delete<XConfigTaxesBE>(new TaxProvider(_DbContext), entityFromDb))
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
