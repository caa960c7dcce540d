/*
 * Serves create, read, update and delete requests for payment modes. It reads from the in-memory
 * GlobalVars.GlobalListPaymentMode cache of PaymentModeBE records and writes through
 * PaymentModeProvider on a cloned database handle. Every conversion between Payment and
 * PaymentModeBE goes through the mapper built from
 * SmartApp.SageControllers.RepositoriesMappingProfile. Records are keyed by an integer Id, which
 * Post and Patch compare with the incoming Payment.PaymentID. Failures come back as failed
 * SmartResponse objects, and Get and Post also log the full exception.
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
    public class PaymentController
    {
        /// <summary>
        /// Cloned from Db.CurrentDatabase in the constructor and given to each PaymentModeProvider
        /// that Post, Patch and Delete build.
        /// </summary>
        private readonly DbUniversal _DbContext;

        private ISmartApp SmartApp;

        private static string Entity
        {
            get { return typeof(Payment).Name; }
        }

        public PaymentController(ISmartApp smartApp)
        {
            SmartApp = smartApp;
            _DbContext = Db.CurrentDatabase.Clone();
        }


        /// <summary>
        /// Maps the whole cache with no filtering, so every cached payment mode is returned.
        /// </summary>
        public SmartResponse GetList()
        {
            try
            {
                IEnumerable<Payment> _enum = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper().Map<IEnumerable<Payment>>(GlobalVars.GlobalListPaymentMode);
                return new SmartResponse() { Status = HttpStatusCode.OK, Data = _enum };
            }
            catch (Exception e)
            {
                return new SmartResponse().GetFailed(Entity, e.Message);
            }

        }

        public SmartResponse Get(int id)
        {
            try
            {
                // The presence check and the fetch below each scan the cache by Id. If Ids repeat,
                // the first match is mapped.
                if (!GlobalVars.GlobalListPaymentMode.Any(a => a.Id == id))
                {
                    return new SmartResponse().NotFound(Entity, id.ToString());
                }

                Payment paymentMode = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper().Map<Payment>(GlobalVars.GlobalListPaymentMode.FirstOrDefault(fod => fod.Id == id));

                return new SmartResponse()
                {
                    Status = HttpStatusCode.OK,
                    Data = paymentMode 
                };
            }
            catch (Exception e)
            {
                // The log holds the inner message and stack trace, while the response gets only
                // e.Message.
                string msg = "Message: " + e.Message + ". InnerException: " + (e.InnerException != null ? e.InnerException.Message : string.Empty) + ". StackTrace: " + e.StackTrace + ".";
                SmartApp.Logger.Error(msg);
                return new SmartResponse().GetFailed(Entity, id.ToString(), e.Message);
            }
        }

        public SmartResponse Post(Payment obj)
        {
            try
            {
                // The mapping happens before the duplicate check, so a mapping failure lands in
                // the catch as PostFailed.
                PaymentModeBE paymentMode = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper().Map<PaymentModeBE>(obj);

                // A duplicate is detected only against cached Id values, not in the database.
                if (GlobalVars.GlobalListPaymentMode.Any(a => a.Id == obj.PaymentID))
                {
                    return new SmartResponse().PostFailedObjectAlreadyExists(Entity, "");
                }

                // Post passes true as the third argument, and Patch repeats the call with false.
                if (!DataOperationsManager.Save(new PaymentModeProvider(_DbContext), paymentMode, true))
                {
                    return new SmartResponse().PostFailed(Entity, "");
                }

                // The submitted Payment is echoed back as the response data.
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

        public SmartResponse Patch(Payment obj)
        {
            try
            {
                PaymentModeBE paymentMode = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper().Map<PaymentModeBE>(obj);

                if (!GlobalVars.GlobalListPaymentMode.Any(a => a.Id == obj.PaymentID))
                {
                    // The not-found message uses the mapped PaymentModeBE.Id, while the lookup
                    // used obj.PaymentID.
                    return new SmartResponse().NotFound(Entity, paymentMode.Id.ToString());
                }
                if (!DataOperationsManager.Save(new PaymentModeProvider(_DbContext), paymentMode, false))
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
                // Patch failures are returned without being logged.
                return new SmartResponse().PatchFailed(Entity, obj.PaymentID.ToString(), e.Message);
            }
        }

        public SmartResponse Delete(int id)
        {
            try
            {
                if (!GlobalVars.GlobalListPaymentMode.Any(a => a.Id == id))
                {
                    return new SmartResponse().NotFound(Entity, id.ToString());
                }

                // The cached PaymentModeBE object is passed as-is to the provider for deletion.
                PaymentModeBE paymentMode = GlobalVars.GlobalListPaymentMode.FirstOrDefault(fod => fod.Id == id);

                if (!DataOperationsManager.Delete(new PaymentModeProvider(_DbContext), paymentMode))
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
