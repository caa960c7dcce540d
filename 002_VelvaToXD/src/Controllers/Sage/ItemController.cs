/*
 * Serves create, read, update and delete requests for items by reading a shared in-memory cache of
 * ItemBE records (GlobalVars.GlobalListItemBE) and writing through ItemProvider on a database
 * handle cloned in the constructor. Reads map cached ItemBE records to Item through AutoMapper.
 * Writes map the incoming Item back to ItemBE, check the cache for a matching KeyId, then call
 * DataOperationsManager. Each instance method catches exceptions and returns a failed
 * SmartResponse. The static Changes wraps GetList and throws when the status is not OK.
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
using XDPeople.Data;
using XDPeople.Entities;
using XDPeople.Framework;
using XDPeople.Utils;

namespace VelvaTo.XD.Controllers.Sage
{
    public class ItemController
    {
        /// <summary>
        /// Taken from Db.CurrentDatabase.Clone() in the constructor and handed to every
        /// ItemProvider that Post, Patch and Delete create.
        /// </summary>
        private readonly DbUniversal _DbContext;

        private ISmartApp SmartApp;

        /// <summary>
        /// Type name of Item, used as the entity label in every failure response below.
        /// </summary>
        private static string Entity
        {
            get { return typeof(Item).Name; }
        }

        public ItemController(ISmartApp smartApp)
        {
            SmartApp = smartApp;
            _DbContext = Db.CurrentDatabase.Clone();
        }

        /// <summary>
        /// filters are applied to the list after mapping. The two skip flags are set on a profile
        /// built only for this call, so they do not touch the shared profile that Get, Post and
        /// Patch use.
        /// </summary>
        public SmartResponse GetList(List<EntityFilterCondition> filters = null, bool itemSkipStock = false, bool itemSkipPrice = false)
        {
            try
            {
                RepositoriesMappingProfileController profile = new RepositoriesMappingProfileController();
                profile.ItemSkipStock = itemSkipStock;
                profile.ItemSkipPrice = itemSkipPrice;
                MapperConfiguration mapperConfig = profile.Configuration;
                IMapper mapper = mapperConfig.CreateMapper();

                // Records whose GroupId is 0 are dropped before mapping, so they are never
                // returned or matched by any filter here.
                IEnumerable<Item> _enum = mapper.Map<IEnumerable<Item>>(GlobalVars.GlobalListItemBE.Where(w => w.GroupId != 0));

                // The null-conditional leaves Data null when the filter helper returns null.
                return new SmartResponse() { Status = HttpStatusCode.OK, Data = _enum.GetList(filters)?.Data };
            }
            catch (Exception e)
            {
                // Unlike Get and Post, this path does not log; only the exception message reaches
                // the response.
                return new SmartResponse().GetFailed(Entity, e.Message);
            }

        }

        /// <summary>
        /// For the Changes endpoint: the items changed (DtAlt) on or after the day of SinceDate; on
        /// failure an exception is thrown.
        /// </summary>
        public static List<Item> Changes(ISmartApp smartApp, DateTime SinceDate)
        {
            var items = new List<Item>();

            // SinceDate.Date drops the time of day. A call made at 14:30 still returns items whose
            // DtAlt falls from midnight of that day onward.
            SmartResponse response = new ItemController(smartApp).GetList(new List<EntityFilterCondition> { new EntityFilterCondition { Property = nameof(Item.DtAlt), Operator = ">=", Value = SinceDate.Date } });

            if (response.Status == HttpStatusCode.OK)
            {
                // The as cast yields null instead of throwing if Data is not a List<Item>, so the
                // caller can receive null here.
                items = response.Data as List<Item>;
            }
            else
            {
                throw new InvalidOperationException("Fetching " + Entity + " changes failed.");
            }

            return items;
        }

        public SmartResponse Get(string id)
        {
            try
            {
                // The existence check and the fetch below scan the cache separately by KeyId. If
                // KeyIds repeat, the first match is the one mapped.
                if (!GlobalVars.GlobalListItemBE.Any(a => a.KeyId == id))
                {
                    return new SmartResponse().NotFound(Entity, id.ToString());
                }

                Item item = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper().Map<Item>(GlobalVars.GlobalListItemBE.FirstOrDefault(fod => fod.KeyId == id));

                return new SmartResponse()
                {
                    Status = HttpStatusCode.OK,
                    Data = item
                };
            }
            catch (Exception e)
            {
                // The log gets the message, the inner message and the stack trace, while the
                // response carries only e.Message.
                string msg = "Message: " + e.Message + ". InnerException: " + (e.InnerException != null ? e.InnerException.Message : string.Empty) + ". StackTrace: " + e.StackTrace + ".";
                SmartApp.Logger.Error(msg);
                return new SmartResponse().GetFailed(Entity, id.ToString(), e.Message);
            }
        }

        public SmartResponse Post(Item obj)
        {
            try
            {
                // Mapping runs before the duplicate check, so a mapping error surfaces as
                // PostFailed through the catch.
                ItemBE item = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper().Map<ItemBE>(obj);

                // Duplicates are found by matching the incoming ItemID against cached KeyId
                // values, without querying the database.
                if (GlobalVars.GlobalListItemBE.Any(a => a.KeyId == obj.ItemID))
                {
                    return new SmartResponse().PostFailedObjectAlreadyExists(Entity, "");
                }

                // Post passes true as the third argument, and Patch makes the same call with
                // false.
                if (!DataOperationsManager.Save(new ItemProvider(_DbContext), item, true))
                {
                    return new SmartResponse().PostFailed(Entity, "");
                }

                // The response echoes the submitted Item rather than rereading the saved record.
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

        public SmartResponse Patch(Item obj)
        {
            try
            {
                ItemBE item = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper().Map<ItemBE>(obj);

                if (!GlobalVars.GlobalListItemBE.Any(a => a.KeyId == obj.ItemID))
                {
                    // The id reported is the mapped ItemBE.Id, not the obj.ItemID that the lookup
                    // used.
                    return new SmartResponse().NotFound(Entity, item.Id.ToString());
                }
                if (!DataOperationsManager.Save(new ItemProvider(_DbContext), item, false))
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
                // Failures in Patch are not logged; only the message goes back.
                return new SmartResponse().PatchFailed(Entity, obj.ItemID, e.Message);
            }
        }

        public SmartResponse Delete(string id)
        {
            try
            {
                if (!GlobalVars.GlobalListItemBE.Any(a => a.KeyId == id))
                {
                    return new SmartResponse().NotFound(Entity, id.ToString());
                }

                // The cached ItemBE instance itself is what the provider is asked to delete.
                ItemBE item = GlobalVars.GlobalListItemBE.FirstOrDefault(fod => fod.KeyId == id);

                if (!DataOperationsManager.Delete(new ItemProvider(_DbContext), item))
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
