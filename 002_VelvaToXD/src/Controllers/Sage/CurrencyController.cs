/*
 * Serves currency records to callers as SmartResponse objects, reading from the in-memory
 * GlobalVars.GlobalCurrencyList and writing through a CurrencyProvider. Reads map cached items to
 * the Currency model with a mapper built from SmartApp's RepositoriesMappingProfile. Writes map
 * the incoming Currency to DocumentCurrencyBE and hand it to DataOperationsManager. Every write
 * checks the cached list first: Post refuses an ID that is already there, while Patch and Delete
 * refuse one that is missing. Each public instance method turns exceptions into a failure
 * response, and Changes reuses GetList through a new controller.
 */
using AutoMapper;
using VelvaTo.Core.Models;
using VelvaTo.Core.Utilities;
using VelvaTo.XD.Interfaces;
using System;
using System.Linq;
using System.Net;
using XDPeople.Data;
using XDPeople.Entities;
using XDPeople.Framework;
using XDPeople.Utils;

namespace VelvaTo.XD.Controllers.Sage
{
    public class CurrencyController
    {
        /// <summary>
        /// Supplies the mapping profile to every method and the logger to Get and Post.
        /// </summary>
        private ISmartApp SmartApp;

        /// <summary>
        /// The Currency type name, passed as the entity label to every failure and not-found
        /// response.
        /// </summary>
        private static string Entity=> typeof(Currency).Name;

        /// <summary>
        /// Database handle that the providers in Post, Patch and Delete work on; it is set once in
        /// the constructor.
        /// </summary>
        private readonly DbUniversal _DbContext;

        #region Constructors

        public CurrencyController(ISmartApp smartApp)
        {
            SmartApp = smartApp;
            // Each controller instance calls Clone once, and every provider it creates shares that
            // result.
            _DbContext = Db.CurrentDatabase.Clone();
        }


        #endregion

        //Get
        public SmartResponse GetList()
        {
            try
            {
                // A fresh mapper is built from the profile's configuration on every call. The
                // whole cached list is mapped in one pass to IEnumerable<Currency>, so an empty
                // cache still gives an OK response with an empty sequence.
                var itemsMapping = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper();
                var _returnValue = itemsMapping.Map<System.Collections.Generic.IEnumerable<Currency>>(GlobalVars.GlobalCurrencyList);

                SmartResponse _returnObject = new SmartResponse
                {
                    Status = HttpStatusCode.OK,
                    Data = _returnValue
                };
                return _returnObject;
            }
            catch (Exception ex)
            {
                // Failures end here without being logged, unlike in Get and Post; only the message
                // reaches the caller.
                return new SmartResponse().GetFailed(Entity, ex.Message);
            }
        }

        /// <summary>
        /// For the Changes endpoint. A currency has no change date, so every currency is returned
        /// whatever the date; on failure an exception is thrown.
        /// </summary>
        public static System.Collections.Generic.List<Currency> Changes(ISmartApp smartApp, DateTime SinceDate)
        {
            var currencies = new System.Collections.Generic.List<Currency>();

            // A throwaway controller is built just to reuse GetList, so this static method needs
            // only the app instance.
            SmartResponse response = new CurrencyController(smartApp).GetList();

            if (response.Status == HttpStatusCode.OK)
            {
                // Data was set by GetList to the mapped sequence; ToList materialises it into the
                // List<Currency> the caller receives.
                currencies = (response.Data as System.Collections.Generic.IEnumerable<Currency>).ToList();
            }
            else
            {
                // Any non-OK status, including a failure caught inside GetList, becomes an
                // exception here instead of a response.
                throw new InvalidOperationException("Fetching " + Entity + " changes failed.");
            }

            return currencies;
        }

        public SmartResponse Get(string id)
        {
            try
            {
                // Lookup is by exact, case-sensitive string equality on KeyId. The list is
                // searched once here to test and once more below to fetch.
                var found = GlobalVars.GlobalCurrencyList.Any(a => a.KeyId == id);
                if (!found)
                {
                    return new SmartResponse().NotFound(Entity, id.ToString());
                }
                var itemsMapping = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper();
                // Only the first cached item with the matching KeyId is mapped; any later ones
                // with the same key are ignored.
                var _returnValue = itemsMapping.Map<Currency>(GlobalVars.GlobalCurrencyList.FirstOrDefault(fod => fod.KeyId == id));

                SmartResponse _returnObject = new SmartResponse
                {
                    Status = HttpStatusCode.OK,
                    Data = _returnValue
                };
                return _returnObject;
            }
            catch (Exception ex)
            {
                // Builds one log line with the message, only the first inner exception's message,
                // and the stack trace.
                var formattedException = $"Message: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}. StackTrace: {ex.StackTrace}.";
                SmartApp.Logger.Error(formattedException);
                return new SmartResponse().GetFailed(Entity, id.ToString(), ex.Message);
            }
        }

        //Post
        public SmartResponse Post(Currency obj)
        {
            try
            {
                var itemsMapping = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper();
                // Mapping runs before the duplicate check, so a mapping exception is reported
                // through the catch below even when the ID already exists.
                DocumentCurrencyBE mapItem = itemsMapping.Map<DocumentCurrencyBE>(obj);
                // Duplicates are found by comparing the incoming CurrencyID with the cached KeyId
                // values, not by looking at the mapped object.
                var found = GlobalVars.GlobalCurrencyList.Any(a => a.KeyId == obj.CurrencyID);
                if (found)
                {
                    return new SmartResponse().PostFailedObjectAlreadyExists(Entity);
                }

                CurrencyProvider CurrencyProvider = new CurrencyProvider(_DbContext);
                // Post passes true as the third argument and Patch passes false. A false return
                // gives a failure response with no exception message.
                if (!DataOperationsManager.Save(CurrencyProvider, mapItem, true))
                {
                    return new SmartResponse().PostFailed(Entity);
                }

                // The response echoes the object as received; nothing is read back after saving.
                SmartResponse _returnObject = new SmartResponse
                {
                    Status = HttpStatusCode.OK,
                    Data = obj
                };

                return _returnObject;
            }
            catch (Exception ex)
            {
                var formattedException = $"Message: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}. StackTrace: {ex.StackTrace}.";
                SmartApp.Logger.Error(formattedException);
                return new SmartResponse().PostFailed(Entity, ex.Message);
            }
        }

        //Patch
        public SmartResponse Patch(Currency obj)
        {
            try
            {
                var itemsMapping = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper();
                DocumentCurrencyBE mapItem = itemsMapping.Map<DocumentCurrencyBE>(obj);

                // An update needs the currency to be cached already. An unknown CurrencyID gives a
                // not-found response that names the mapped KeyId.
                var found = GlobalVars.GlobalCurrencyList.Any(a => a.KeyId == obj.CurrencyID);
                if (!found)
                {
                    return new SmartResponse().NotFound(Entity, mapItem.KeyId);
                }

                CurrencyProvider CurrencyProvider = new CurrencyProvider(_DbContext);
                // Saved with false, where Post passes true. A false result returns the same
                // PostFailed response that Post uses.
                if (!DataOperationsManager.Save(CurrencyProvider, mapItem, false))
                {
                    return new SmartResponse().PostFailed(Entity);
                }

                SmartResponse _returnObject = new SmartResponse
                {
                    Status = HttpStatusCode.OK,
                    Data = obj
                };

                return _returnObject;
            }
            catch (Exception ex)
            {
                // Exceptions are returned with the CurrencyID but, unlike in Post, are not logged.
                return new SmartResponse().PatchFailed(Entity, obj.CurrencyID.ToString(), ex.Message);
            }
        }

        //Delete

        public SmartResponse Delete(string id)
        {
            try
            {
                // Only cached currencies can be deleted. The cached DocumentCurrencyBE instance
                // itself goes to the provider, not an object built from the id.
                var found = GlobalVars.GlobalCurrencyList.Any(a => a.KeyId == id);
                if (!found)
                {
                    return new SmartResponse().NotFound(Entity, id.ToString());
                }

                DocumentCurrencyBE DocumentCurrencyBE = GlobalVars.GlobalCurrencyList.FirstOrDefault(fod => fod.KeyId == id);
                CurrencyProvider CurrencyProvider = new CurrencyProvider(_DbContext);
                if (!DataOperationsManager.Delete(CurrencyProvider, DocumentCurrencyBE))
                {
                    return new SmartResponse().PostFailed(Entity);
                }

                // A successful delete returns OK with no Data.
                SmartResponse _returnObject = new SmartResponse
                {
                    Status = HttpStatusCode.OK,
                };
                return _returnObject;
            }
            catch (Exception ex)
            {
                return new SmartResponse().DeleteFailed(Entity, id.ToString(), ex.Message);
            }
        }
    }
}
