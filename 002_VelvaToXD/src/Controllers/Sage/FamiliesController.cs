/*
 * Handles reads and writes of item families by serving reads from the in-memory list
 * GlobalVars.GlobalListItemGroups and sending writes to the database. Reads map the cached
 * ItemGroupBE records to Family through the app's AutoMapper profile. Writes first check that list
 * for the id, then map or fetch an ItemGroupBE and hand it to DataOperationsManager with a new
 * ItemGroupProvider over this instance's cloned database connection. Every public method turns
 * exceptions into a failure SmartResponse, except the static Changes. Changes builds a fresh
 * controller and throws when the list call fails.
 */
using VelvaTo.Core.Extensions;
using VelvaTo.Core.Models;
using VelvaTo.Core.Utilities;
using VelvaTo.XD.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using XDPeople.Entities;
using XDPeople.Utils;
using XDPeople.Data;
using XDPeople.Framework;

namespace VelvaTo.XD.Controllers.Sage
{
	public class FamiliesController
	{
		private ISmartApp SmartApp { get; set; }
		private static string Entity { get { return typeof(Family).Name; } }

		/// <summary>
		/// Set once in the constructor from a clone of Db.CurrentDatabase, so each controller
		/// instance has its own database handle; only Post, Patch and Delete use it, while reads
		/// come from the global list.
		/// </summary>
		private readonly DbUniversal _DbContext;
		public FamiliesController(ISmartApp smartApp)
		{
			this.SmartApp = smartApp;
			_DbContext = Db.CurrentDatabase.Clone();
		}

		public SmartResponse GetList(List<EntityFilterCondition> filters = null)
        {
            SmartResponse response;
			try
			{
				// The whole cached group list is mapped before filtering, so filters apply to
				// Family property names such as DtAlt, not to ItemGroupBE fields.
				var objData = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper().Map<IEnumerable<Family>>(GlobalVars.GlobalListItemGroups);

                SmartResponse okResponse = new SmartResponse { Status = HttpStatusCode.OK };
                // GetList here is the filtering extension from VelvaTo.Core.Extensions; with null
                // filters it receives null.
                response = objData.GetList(filters);
                // Only the data is carried over and the status is forced to OK, so a null result
                // from the filter step yields OK with null Data rather than a failure.
                okResponse.Data = response?.Data;
                response = okResponse;

                return response;
			}
			catch (Exception ex)
			{
                response = new SmartResponse().GetFailed(Entity, ex.Message);
			}

            return response;

        }

		/// <summary>
		/// For the Changes endpoint: the families changed (DtAlt) on or after the day of SinceDate;
		/// on failure an exception is thrown.
		/// </summary>
		public static List<Family> Changes(ISmartApp smartApp, DateTime SinceDate)
		{
			var families = new List<Family>();

			// SinceDate.Date drops the time, so a since value taken in the afternoon still matches
			// families changed from midnight of that day.
			SmartResponse response = new FamiliesController(smartApp).GetList(new List<EntityFilterCondition> { new EntityFilterCondition { Property = nameof(Family.DtAlt), Operator = ">=", Value = SinceDate.Date } });

			if (response.Status == HttpStatusCode.OK)
			{
				// The as cast gives null when Data is not a List<Family>, for example when the
				// filter step returns another IEnumerable or nothing.
				families = response.Data as List<Family>;
			}
			else
			{
				throw new InvalidOperationException("Fetching " + Entity + " changes failed.");
			}

			return families;
		}

		public SmartResponse Get(int id)
		{
			try
			{
				// The cache is checked first, so an unknown id returns NotFound without calling
				// the mapper.
				if (!GlobalVars.GlobalListItemGroups.Any(a => a.Id == id))
				{
					return new SmartResponse().NotFound(Entity, id.ToString());
				}

				var objData = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper()
					.Map<Family>(GlobalVars.GlobalListItemGroups.FirstOrDefault(fod => fod.Id == id));

				return new SmartResponse { Status = HttpStatusCode.OK, Data = objData };
			}
			catch (Exception ex)
			{
				var MessageError = $"Message: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}. StackTrace: {ex.StackTrace}.";
				SmartApp.Logger.Error(ex, MessageError);
				return new SmartResponse().GetFailed(Entity, id.ToString(), ex.Message);
			}
		}

		public SmartResponse Post(Family obj)
		{
			

			try
			{
				ItemGroupBE objData = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper().Map<ItemGroupBE>(obj);
				// Existence is tested by FamilyID against the cached Id after mapping, so a
				// mapping exception is reported as PostFailed rather than as a duplicate.
				if (GlobalVars.GlobalListItemGroups.Any(a => a.Id == obj.FamilyID))
				{
					return new SmartResponse().PostFailedObjectAlreadyExists(Entity);
				}

				// Post passes true as the last Save argument and Patch passes false; this is the
				// only difference between the two save calls.
				bool exito = DataOperationsManager.Save(new ItemGroupProvider(_DbContext), objData, true);

				if (!exito)
					return new SmartResponse().PostFailed(Entity);

				return new SmartResponse { Status = HttpStatusCode.OK, Data = obj };
			}
			catch (Exception ex)
			{
				var MessageError = $"Message: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}. StackTrace: {ex.StackTrace}.";
				SmartApp.Logger.Error(ex, MessageError);
				return new SmartResponse().PostFailed(Entity, ex.Message);
			}

		}

		public SmartResponse Patch(Family obj)
		{
			try
			{
				var objData = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper().Map<ItemGroupBE>(obj);
				// Patch requires the FamilyID to be present in the cache, but the NotFound message
				// uses the mapped Id.
				if (!GlobalVars.GlobalListItemGroups.Any(a => a.Id == obj.FamilyID))
				{
					return new SmartResponse().NotFound(Entity, objData.Id.ToString());
				}

				bool exito = DataOperationsManager.Save(new ItemGroupProvider(_DbContext), objData, false);

				if (!exito)
					return new SmartResponse().PostFailed(Entity);

				return new SmartResponse { Status = HttpStatusCode.OK, Data = obj };
			}
			catch (Exception ex)
			{
				return new SmartResponse().PatchFailed(Entity, obj.FamilyID.ToString(), ex.Message);
			}
		}

		public SmartResponse Delete(int id)
		{
			try
			{
				if (!GlobalVars.GlobalListItemGroups.Any(a => a.Id == id))
				{
					return new SmartResponse().NotFound(Entity, id.ToString());
				}

				// Delete passes the cached ItemGroupBE instance itself to the provider instead of
				// mapping from a Family.
				ItemGroupBE objData = GlobalVars.GlobalListItemGroups.FirstOrDefault(fod => fod.Id == id);
				bool exito = DataOperationsManager.Delete(new ItemGroupProvider(_DbContext), objData);

				if (!exito)
					return new SmartResponse().PostFailed(Entity);

				return new SmartResponse { Status = HttpStatusCode.OK };
			}
			catch (Exception ex)
			{
				return new SmartResponse().DeleteFailed(Entity, id.ToString(), ex.Message);
			}
		}
	}
}
