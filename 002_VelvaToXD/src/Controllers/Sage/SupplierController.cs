/*
 * Serves supplier records as SmartResponse objects. Suppliers are the cached entities in
 * GlobalVars.GlobalListEntity flagged IsSuplier, and a single record is looked up in
 * GlobalVars.GlobalDictionaryEntities by the string form of a numeric ID. Reads map cached Entity
 * objects to the Supplier model. Writes map a Supplier to Entity and save or delete it through an
 * EntityProvider over a database clone made once in the constructor. Writes check the cache first:
 * Post rejects a key already present, while Patch and Delete need it present. Each public instance
 * method returns failures as responses, and Changes reuses GetList.
 */
using AutoMapper;
using VelvaTo.Core.Models;
using VelvaTo.Core.Utilities;
using VelvaTo.XD.Extensions;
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
    public class SupplierController
    {
        /// <summary>
        /// Source of the mapping profile, and of the logger used by Get and Post.
        /// </summary>
        private readonly ISmartApp SmartApp;

        private static string Entity => typeof(Supplier).Name;
        /// <summary>
        /// Cloned in the constructor. Every EntityProvider the controller creates works on it,
        /// including the one that supplies a new ID in Post.
        /// </summary>
        private readonly DbUniversal _DbContext;

        #region Constructors

        public SupplierController(ISmartApp smartApp)
        {
            SmartApp = smartApp;
            _DbContext = Db.CurrentDatabase.Clone();
        }

        #endregion

        //Get
        public SmartResponse GetList()
        {
            try
            {
                var itemsMapping = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper();
                // Only entities with IsSuplier set are mapped, in one pass to
                // IEnumerable<Supplier>; with none cached, the result is an empty sequence.
                var _returnValue = itemsMapping.Map<System.Collections.Generic.IEnumerable<Supplier>>(GlobalVars.GlobalListEntity.Where(x => x.IsSuplier));

                SmartResponse _returnObject = new SmartResponse
                {
                    Status = HttpStatusCode.OK,
                    Data = _returnValue
                };
                return _returnObject;
            }
            catch (Exception ex)
            {
                // Failures are returned with the message only and are not logged.
                return new SmartResponse().GetFailed(Entity, ex.Message);
            }
        }

        /// <summary>
        /// For the Changes endpoint. A supplier has no change date, so every supplier is returned
        /// whatever the date; on failure an exception is thrown.
        /// </summary>
        public static System.Collections.Generic.List<Supplier> Changes(ISmartApp smartApp, DateTime SinceDate)
        {
            var suppliers = new System.Collections.Generic.List<Supplier>();

            // A new controller is built only to call GetList, so the static method needs just the
            // app.
            SmartResponse response = new SupplierController(smartApp).GetList();

            if (response.Status == HttpStatusCode.OK)
            {
                // ToList turns the mapped sequence into the List<Supplier> the caller receives.
                suppliers = (response.Data as System.Collections.Generic.IEnumerable<Supplier>).ToList();
            }
            else
            {
                // Any non-OK status from GetList surfaces as an exception.
                throw new InvalidOperationException("Fetching " + Entity + " changes failed.");
            }

            return suppliers;
        }

        public SmartResponse Get(double id)
        {
            try
            {
                // The key is id.ToString() under the current culture; for example, 2005 becomes
                // "2005". That string must match the dictionary key exactly.
                var found = GlobalVars.GlobalDictionaryEntities.ContainsKey(id.ToString());
                if (!found)
                {
                    return new SmartResponse().NotFound(Entity, id.ToString());
                }
                var itemsMapping = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper();
                var _returnValue = itemsMapping.Map<Supplier>(GlobalVars.GlobalDictionaryEntities[id.ToString()]);

                SmartResponse _returnObject = new SmartResponse
                {
                    Status = HttpStatusCode.OK,
                    Data = _returnValue
                };
                return _returnObject;
            }
            catch (Exception ex)
            {
                var formattedException = $"Message: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}. StackTrace: {ex.StackTrace}.";
                // This overload receives the exception object as well as the formatted line.
                SmartApp.Logger.Error(ex, formattedException);
                return new SmartResponse().GetFailed(Entity, id.ToString(), ex.Message);
            }
        }

        //Post
        public SmartResponse Post(Supplier obj)
        {
            try
            {
                // Only a zero SupplierID is replaced, by the provider's GetNextFreeCustomerId
                // value parsed as a double; a nonzero ID from the caller is kept. A value that
                // fails to parse throws, and the catch reports it.
                if (obj.SupplierID == 0) { obj.SupplierID = double.Parse(new EntityProvider(_DbContext).GetNextFreeCustomerId()); }
                var itemsMapping = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper();
                Entity mapItem = itemsMapping.Map<Entity>(obj);

                // The duplicate check runs on the mapped KeyId after any new ID has been set, so a
                // caller-chosen ID and a generated one are both rejected when their key is already
                // cached.
                var found = GlobalVars.GlobalDictionaryEntities.ContainsKey(mapItem.KeyId);
                if (found)
                {
                    return new SmartResponse().PostFailedObjectAlreadyExists(Entity);
                }


                EntityProvider EntityProvider = new EntityProvider(_DbContext);
                // Saved with true, where Patch passes false.
                if (!DataOperationsManager.Save(EntityProvider, mapItem, true))
                {
                    return new SmartResponse().PostFailed(Entity);
                }

                // Echoes the object, including any ID assigned above.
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
                SmartApp.Logger.Error(ex, formattedException);
                return new SmartResponse().PostFailed(Entity, ex.Message);
            }
        }


        //Patch
        public SmartResponse Patch(Supplier obj, bool loadExistingObject = false)
        {
            try
            {
                var itemsMapping = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper();
                Entity mapItem = itemsMapping.Map<Entity>(obj);


                // Existence is tested on the mapped KeyId, so the mapping decides which cached
                // record is targeted.
                var found = GlobalVars.GlobalDictionaryEntities.ContainsKey(mapItem.KeyId);
                if (!found)
                {
                    return new SmartResponse().NotFound(Entity, mapItem.KeyId);
                }

                // When requested, the mapped object is passed to CopyIfDifferent together with the
                // cached entity. The save then uses the cached instance instead of the freshly
                // mapped one.
                if (loadExistingObject)
                {
                    var loadedObject = GlobalVars.GlobalDictionaryEntities[mapItem.KeyId];
                    mapItem.CopyIfDifferent(loadedObject);
                    // From here on, mapItem refers to the object held in GlobalDictionaryEntities,
                    // so the save works on that shared instance.
                    mapItem = loadedObject;
                }

                EntityProvider EntityProvider = new EntityProvider(_DbContext);
                if (!DataOperationsManager.Save(EntityProvider, mapItem, false))
                {
                    // A false save result returns the PostFailed response that Post also uses.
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
                // Returned with the SupplierID and not logged.
                return new SmartResponse().PatchFailed(Entity, obj.SupplierID.ToString(), ex.Message);
            }
        }

        //Delete

        public SmartResponse Delete(double id)
        {
            try
            {
                // Uses the same culture-formatted key as Get. The cached Entity under that key is
                // handed to the provider for deletion.
                var found = GlobalVars.GlobalDictionaryEntities.ContainsKey(id.ToString());
                if (!found)
                {
                    return new SmartResponse().NotFound(Entity, id.ToString());
                }

                Entity Supplier = GlobalVars.GlobalDictionaryEntities[id.ToString()];

                EntityProvider EntityProvider = new EntityProvider(_DbContext);
                if (!DataOperationsManager.Delete(EntityProvider, Supplier))
                {
                    return new SmartResponse().PostFailed(Entity);
                }

                // Success carries no Data.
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
