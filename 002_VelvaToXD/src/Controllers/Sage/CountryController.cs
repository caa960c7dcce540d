/*
 * Serves country records from the in-memory GlobalVars.GlobalListCountries cache. Reads map cached
 * entries to Country with a mapper built from SmartApp's mapping configuration. Writes map a
 * Country back to XConfigCountryBE and persist it through a TaxCountryProvider bound to this
 * instance's cloned database. Get, GetList, Post, Patch and Delete each catch their own exceptions
 * and turn every outcome into a SmartResponse, while Changes throws when GetList does not report
 * OK. Every existence check compares against the cached KeyId.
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
    public class CountryController
    {
        private readonly ISmartApp SmartApp;
        /// <summary>
        /// Cloned from the current database once per controller instance; each provider this
        /// controller creates for Save or Delete works on this clone.
        /// </summary>
        private readonly DbUniversal _DbContext;

        /// <summary>
        /// Type name of Country, used as the entity label in failure and not-found responses.
        /// </summary>
        private static string Entity => typeof(Country).Name;

        public CountryController(ISmartApp smartApp)
        {
            SmartApp = smartApp;
            _DbContext = XDPeople.Data.Db.CurrentDatabase.Clone();
        }

        public SmartResponse GetList(List<EntityFilterCondition> filters = null)
        {
            try
            {
                // A new mapper is created on every call, and the whole cached list is mapped
                // before filters are applied, so filtering runs on the mapped Country objects.
                var entityMapped = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper().Map<IEnumerable<Country>>(GlobalVars.GlobalListCountries);
                // If the filter extension returns null, the ?. operator leaves Data null while
                // Status still reads OK.
                return new SmartResponse { Status = HttpStatusCode.OK, Data = entityMapped.GetList(filters)?.Data };
            }
            catch (Exception ex)
            {
                // Unlike Get and Post, this failure path does not log the exception; only its
                // message reaches the response.
                return new SmartResponse().GetFailed(Entity, ex.Message);
            }
        }

        /// <summary>
        /// For the Changes endpoint. A country has no change date, so every country is returned
        /// whatever the date; on failure an exception is thrown.
        /// </summary>
        public static List<Country> Changes(ISmartApp smartApp, DateTime SinceDate)
        {
            var countries = new List<Country>();

            // Goes through a fresh controller and GetList with no filters, so the result is the
            // whole mapped cache.
            SmartResponse response = new CountryController(smartApp).GetList();

            if (response.Status == HttpStatusCode.OK)
            {
                // The as-cast yields null, not an exception, when Data is not a List<Country>, so
                // callers can receive null even though the status was OK.
                countries = response.Data as List<Country>;
            }
            else
            {
                throw new InvalidOperationException("Fetching " + Entity + " changes failed.");
            }

            return countries;
        }

        #region CRUD

        public SmartResponse Get(string id)
        {
            try
            {

                // Checking existence first turns a missing id into a NotFound response, so the
                // FirstOrDefault below is expected to find the matching entry.
                if (!GlobalVars.GlobalListCountries.Any(a => a.KeyId == id)) return new SmartResponse().NotFound(Entity, id.ToString());

                var countryMapped = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper().Map<Country>(GlobalVars.GlobalListCountries.FirstOrDefault(fod => fod.KeyId == id));
                return new SmartResponse { Status = HttpStatusCode.OK, Data = countryMapped };
            }
            catch (Exception ex)
            {
                // With no inner exception this gives e.g. "Message: X. InnerException: .
                // StackTrace: ..." with the inner part left empty.
                var logMessage = $"{$"Message: {ex.Message}. "}{$"InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}. "}{$"StackTrace: {ex.StackTrace}."}";
                SmartApp.Logger.Error(ex, logMessage);

                return new SmartResponse().GetFailed(Entity, id.ToString(), ex.Message);
            }
        }

        [HttpPost]
        public SmartResponse Post(Country obj)
        {
            try
            {
                var countryGlobal = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper().Map<XDPeople.Entities.XConfigCountryBE>(obj);
                // Mapping runs before this duplicate test, so a mapping exception is reported as
                // PostFailed even when the country already exists.
                if (GlobalVars.GlobalListCountries.Any(a => a.KeyId == obj.CountryID)) return new SmartResponse().PostFailedObjectAlreadyExists(Entity, "");
                // Post passes true to Save and Patch passes false, the only difference between the
                // two save calls; a false return gives PostFailed with an empty detail.
                if (!DataOperationsManager.Save(new XDPeople.Data.TaxCountryProvider(_DbContext), countryGlobal, true)) return new SmartResponse().PostFailed(Entity, "");
                // Returns the submitted object as sent, not a record read back after saving.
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
        public SmartResponse Patch(Country obj)
        {
            try
            {
                var countryGlobal = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper().Map<XDPeople.Entities.XConfigCountryBE>(obj);
                // Patch needs an existing KeyId; the NotFound detail is the Id of the mapped
                // entity, not obj.CountryID.
                if (!GlobalVars.GlobalListCountries.Any(a => a.KeyId == obj.CountryID)) return new SmartResponse().NotFound(Entity, countryGlobal.Id.ToString());
                if (!DataOperationsManager.Save(new XDPeople.Data.TaxCountryProvider(_DbContext), countryGlobal, false)) return new SmartResponse().PostFailed(Entity, "");
                return new SmartResponse { Status = HttpStatusCode.OK, Data = obj };
            }
            catch (Exception ex)
            {
                // Exceptions here are not logged; the response carries the submitted CountryID and
                // the message.
                return new SmartResponse().PatchFailed(Entity, obj.CountryID.ToString(), ex.Message);
            }
        }

        public SmartResponse Delete(string id)
        {
            try
            {

                if (!GlobalVars.GlobalListCountries.Any(a => a.KeyId == id)) return new SmartResponse().NotFound(Entity, id.ToString());


                // The cached entity object itself is handed to Delete, not a mapped copy.
                var countryGlobal = GlobalVars.GlobalListCountries.FirstOrDefault(fod => fod.KeyId == id);
                if (!DataOperationsManager.Delete(new XDPeople.Data.TaxCountryProvider(_DbContext), countryGlobal)) return new SmartResponse().PostFailed(Entity, "");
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
