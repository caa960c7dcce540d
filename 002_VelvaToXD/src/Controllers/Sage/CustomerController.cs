/*
 * Serves customer records as SmartResponse objects. Customers are the entities in
 * GlobalVars.GlobalListEntity flagged IsCustomer, and a single record is found in
 * GlobalVars.GlobalDictionaryEntities by the string form of a numeric ID. Reads map cached Entity
 * objects to the Customer model with mappers from SmartApp's RepositoriesMappingProfile. Writes
 * map a Customer back to Entity and save or delete it through an EntityProvider over the
 * controller's cloned database. Post assigns the ID from the provider, Patch and Delete need the
 * key to be cached already, and each public instance method returns failures as responses instead
 * of throwing.
 */
using AutoMapper;
using VelvaTo.Core.Extensions;
using VelvaTo.Core.Models;
using VelvaTo.Core.Utilities;
using VelvaTo.XD.Extensions;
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
    public class CustomerController
    {
        private ISmartApp SmartApp;

        private static string Entity => typeof(Customer).Name;
        /// <summary>
        /// Cloned once per controller in the constructor and shared by every EntityProvider the
        /// controller creates.
        /// </summary>
        private readonly DbUniversal _DbContext;

        #region Constructors

        public CustomerController(ISmartApp smartApp)
        {
            SmartApp = smartApp;
            _DbContext = Db.CurrentDatabase.Clone();
        }


        #endregion

        //Get
        public SmartResponse GetList(List<EntityFilterCondition> filters = null)
        {
            try
            {
                // The profile object is passed whole to MapListSafe, where the other methods build
                // a mapper from its configuration.
                var itemsMapping = SmartApp.SageControllers.RepositoriesMappingProfile;
                // Only entities with IsCustomer set are mapped.
                var entities = GlobalVars.GlobalListEntity.Where(x => x.IsCustomer);
                var _returnValue = itemsMapping.MapListSafe<Entity, Customer>(entities);

                // GetList narrows the mapped list with the optional filters; a null filter list is
                // passed on as is. If GetList returns null, the response is still OK, with null
                // Data.
                SmartResponse _returnObject = new SmartResponse
                {
                    Status = HttpStatusCode.OK,
                    Data = _returnValue.GetList(filters)?.Data
                };
                
                return _returnObject;
            }
            catch (AutoMapperMappingException ex)
            {
                // A mapping exception logs its whole chain: each exception from the outermost
                // inward gets its own error line with message and stack trace. This catch must
                // come before the general one, because C# rejects a catch that follows one for a
                // base type.
                Exception current = ex;
                while (current != null)
                {
                    SmartApp.Logger.Error($"Message: {current.Message}. StackTrace: {current.StackTrace}.");
                    current = current.InnerException;
                }

                return new SmartResponse().GetFailed(Entity, ex.Message);
            }
            catch (Exception ex)
            {
                // Any other failure is returned without logging.
                return new SmartResponse().GetFailed(Entity, ex.Message);
            }
        }
        /// <summary>
        /// For the Changes endpoint. A customer has no change date, so every customer is returned
        /// whatever the date; on failure an exception is thrown.
        /// </summary>
        public static List<Customer> Changes(ISmartApp smartApp, DateTime SinceDate)
        {
            var customers = new List<Customer>();

            // Built only to reuse GetList with no filters, so every IsCustomer entity is included.
            SmartResponse response = new CustomerController(smartApp).GetList();

            if (response != null && response.Status == HttpStatusCode.OK)
            {
                // The as cast yields null instead of throwing when Data is not a List<Customer>,
                // so callers can receive null here.
                customers = response.Data as List<Customer>;
            }
            else
            {
                throw new InvalidOperationException("Fetching " + Entity + " changes failed.");
            }

            return customers;
        }

        //Get
        public SmartResponse Get(double id)
        {
            try
            {
                // The dictionary key is the id formatted by double.ToString under the current
                // culture, so 1001 looks up "1001". An id whose text differs from the stored key
                // is not found.
                var found = GlobalVars.GlobalDictionaryEntities.ContainsKey(id.ToString());
                if (!found)
                {
                    return new SmartResponse().NotFound(Entity, id.ToString());
                }
                var itemsMapping = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper();
                // Indexed with the same key string that the check above found.
                var _returnValue = itemsMapping.Map<Customer>(GlobalVars.GlobalDictionaryEntities[id.ToString()]);

                SmartResponse _returnObject = new SmartResponse
                {
                    Status = HttpStatusCode.OK,
                    Data = _returnValue
                };
                return _returnObject;
            }
            catch (Exception ex)
            {
                // Logs the message, the first inner exception's message and the stack trace as one
                // line.
                var formattedException = $"Message: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}. StackTrace: {ex.StackTrace}.";
                SmartApp.Logger.Error(formattedException);
                return new SmartResponse().GetFailed(Entity, id.ToString(), ex.Message);
            }
        }

        //Post
        public SmartResponse Post(Customer obj)
        {
            try
            {
                EntityProvider EntityProvider = new EntityProvider(_DbContext);
                // A nonzero CustomerID from the caller is only checked against the cache; zero
                // skips the check.
                if (obj.CustomerID != 0)
                {
                    var found = GlobalVars.GlobalDictionaryEntities.ContainsKey(obj.CustomerID.ToString());
                    if (found)
                    {
                        return new SmartResponse().PostFailedObjectAlreadyExists(Entity);
                    }
                }

                // The ID is then always replaced by the provider's next free customer id, parsed
                // as a double. For example, a caller sends 0 and the provider returns "1002", so
                // CustomerID becomes 1002. Text that does not parse makes double.Parse throw, and
                // the catch reports it as a failed post.
                obj.CustomerID = double.Parse(EntityProvider.GetNextFreeCustomerId());

                var itemsMapping = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper();
                // Mapping runs after the ID is set, so the Entity is built from the updated
                // object.
                Entity mapItem = itemsMapping.Map<Entity>(obj);

                // Saved with true, where Patch passes false.
                if (!DataOperationsManager.Save(EntityProvider, mapItem, true))
                {
                    return new SmartResponse().PostFailed(Entity);
                }

                // Returns the caller's object, which now holds the assigned CustomerID.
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
        public SmartResponse Patch(Customer obj)
        {
            try
            {
                var itemsMapping = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper();
                Entity mapItem = itemsMapping.Map<Entity>(obj);


                // Existence is checked on the KeyId produced by mapping, so the mapping profile
                // decides which cached key is tested.
                var found = GlobalVars.GlobalDictionaryEntities.ContainsKey(mapItem.KeyId);
                if (!found)
                {
                    return new SmartResponse().NotFound(Entity, mapItem.KeyId);
                }
                EntityProvider EntityProvider = new EntityProvider(_DbContext);
                // A false save result returns the PostFailed response here as well.
                if (!DataOperationsManager.Save(EntityProvider, mapItem, false))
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
                // Exceptions are returned with the CustomerID and are not logged.
                return new SmartResponse().PatchFailed(Entity, obj.CustomerID.ToString(), ex.Message);
            }
        }

        //Delete

        public SmartResponse Delete(double id)
        {
            try
            {
                // Uses the same double-to-string key as Get. The cached Entity found under that
                // key is what the provider deletes.
                var found = GlobalVars.GlobalDictionaryEntities.ContainsKey(id.ToString());
                if (!found)
                {
                    return new SmartResponse().NotFound(Entity, id.ToString());
                }

                Entity Customer = GlobalVars.GlobalDictionaryEntities[id.ToString()];

                EntityProvider EntityProvider = new EntityProvider(_DbContext);


                if (!DataOperationsManager.Delete(EntityProvider, Customer))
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
