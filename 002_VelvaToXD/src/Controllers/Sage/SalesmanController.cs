/*
 * Serves create, read, update and delete requests for salesmen, backed by the in-memory
 * GlobalVars.GlobalListEmployee cache of UserBE records. Writes go through UserProvider on a
 * database handle cloned in the constructor. Salesman and UserBE are converted both ways with the
 * mapper from SmartApp.SageControllers.RepositoriesMappingProfile. Lookups compare a double id
 * against UserBE.Id, and Post and Patch use Salesman.SalesmanID for that check. Errors turn into
 * failed SmartResponse objects, and Get and Post also log the exception.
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
    public class SalesmanController
    {
        /// <summary>
        /// Obtained from Db.CurrentDatabase.Clone() when the controller is built; every
        /// UserProvider below works on it.
        /// </summary>
        private readonly DbUniversal _DbContext;

        private ISmartApp SmartApp;

        private static string Entity
        {
            get { return typeof(Salesman).Name; }
        }

        public SalesmanController(ISmartApp smartApp)
        {
            SmartApp = smartApp;
            _DbContext = Db.CurrentDatabase.Clone();
        }


        /// <summary>
        /// Returns every cached employee mapped to Salesman, with no filtering.
        /// </summary>
        public SmartResponse GetList()
        {
            try
            {
                IEnumerable<Salesman> _enum = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper().Map<IEnumerable<Salesman>>(GlobalVars.GlobalListEmployee);
                return new SmartResponse() { Status = HttpStatusCode.OK, Data = _enum };
            }
            catch (Exception e)
            {
                return new SmartResponse().GetFailed(Entity, e.Message);
            }

        }

        /// <summary>
        /// id is a double compared with == against UserBE.Id, so 3 and 3.0 both match an Id of 3,
        /// while 3.5 matches only 3.5. In messages, id.ToString() turns 3.0 into "3".
        /// </summary>
        public SmartResponse Get(double id)
        {
            try
            {
                // The existence test and the fetch below scan the cache separately. With repeated
                // Ids, the first match is mapped.
                if (!GlobalVars.GlobalListEmployee.Any(a => a.Id == id))
                {
                    return new SmartResponse().NotFound(Entity, id.ToString());
                }

                Salesman salesman = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper().Map<Salesman>(GlobalVars.GlobalListEmployee.FirstOrDefault(fod => fod.Id == id));

                return new SmartResponse()
                {
                    Status = HttpStatusCode.OK,
                    Data = salesman
                };
            }
            catch (Exception e)
            {
                // The log keeps the inner message and stack trace, while the caller sees only
                // e.Message.
                string msg = "Message: " + e.Message + ". InnerException: " + (e.InnerException != null ? e.InnerException.Message : string.Empty) + ". StackTrace: " + e.StackTrace + ".";
                SmartApp.Logger.Error(msg);
                return new SmartResponse().GetFailed(Entity, id.ToString(), e.Message);
            }
        }

        public SmartResponse Post(Salesman obj)
        {
            try
            {
                // The mapping runs before the duplicate check, so a mapping error is returned as
                // PostFailed by the catch.
                UserBE salesman = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper().Map<UserBE>(obj);

                // Duplicates are detected by comparing SalesmanID with cached Id values only.
                if (GlobalVars.GlobalListEmployee.Any(a => a.Id == obj.SalesmanID))
                {
                    return new SmartResponse().PostFailedObjectAlreadyExists(Entity, "");
                }

                // Post calls Save with true as the third argument, and Patch uses false.
                if (!DataOperationsManager.Save(new UserProvider(_DbContext), salesman, true))
                {
                    return new SmartResponse().PostFailed(Entity, "");
                }

                return new SmartResponse()
                {
                    Status = HttpStatusCode.OK,
                    Data = obj
                };
            }
            catch (Exception e)
            {
                string msg = "Message: " + e.Message + ". InnerException: " + (e.InnerException != null ? e.InnerException.Message : string.Empty) + ". StackTrace: " + e.StackTrace + ".";
                SmartApp.Logger.Error(msg);
                return new SmartResponse().PostFailed(Entity, e.Message);
            }
        }

        public SmartResponse Patch(Salesman obj)
        {
            try
            {
                UserBE salesman = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper().Map<UserBE>(obj);

                if (!GlobalVars.GlobalListEmployee.Any(a => a.Id == obj.SalesmanID))
                {
                    // The not-found message reports the mapped UserBE.Id, while the lookup used
                    // obj.SalesmanID.
                    return new SmartResponse().NotFound(Entity, salesman.Id.ToString());
                }
                if (!DataOperationsManager.Save(new UserProvider(_DbContext), salesman, false))
                {
                    return new SmartResponse().PostFailed(Entity, "");
                }

                return new SmartResponse()
                {
                    Status = HttpStatusCode.OK,
                    Data = obj
                };
            }
            catch (Exception e)
            {
                // Patch failures are not logged; only the message goes into the response.
                return new SmartResponse().PatchFailed(Entity, obj.SalesmanID.ToString(), e.Message);
            }
        }

        public SmartResponse Delete(double id)
        {
            try
            {
                if (!GlobalVars.GlobalListEmployee.Any(a => a.Id == id))
                {
                    return new SmartResponse().NotFound(Entity, id.ToString());
                }

                // The cached UserBE instance is handed directly to the provider for deletion.
                UserBE salesman = GlobalVars.GlobalListEmployee.FirstOrDefault(fod => fod.Id == id);

                if (!DataOperationsManager.Delete(new UserProvider(_DbContext), salesman))
                {
                    return new SmartResponse().PostFailed(Entity, "");
                }

                return new SmartResponse()
                {
                    Status = HttpStatusCode.OK
                };
            }
            catch (Exception e)
            {
                return new SmartResponse().DeleteFailed(Entity, id.ToString(), e.Message);
            }
        }
    }
}
