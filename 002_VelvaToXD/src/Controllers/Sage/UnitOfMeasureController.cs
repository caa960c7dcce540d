/*
 * Manages units of measure against the in-memory GlobalVars.GlobalListItemUnit cache and the
 * database. Reads map cached ItemUnitBE records to UnitOfMeasure through the app's AutoMapper
 * profile. Writes check the cache for the id, then call DataOperationsManager with a new
 * ItemUnitProvider over this instance's cloned database connection. The id is an int on Get and
 * Delete, but UnitOfMeasureID is matched as text on Post and Patch.
 */
using VelvaTo.Core.Extensions;
using VelvaTo.Core.Utilities;
using VelvaTo.XD.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using VelvaTo.Core.Models;
using XDPeople.Entities;
using XDPeople.Utils;
using XDPeople.Data;
using XDPeople.Framework;

namespace VelvaTo.XD.Controllers.Sage
{
	public class UnitOfMeasureController
	{
		private ISmartApp SmartApp { get; set; }
		private readonly DbUniversal _DbContext;
		private static string Entity { get { return typeof(UnitOfMeasure).Name; } }

		public UnitOfMeasureController(ISmartApp smartApp)
		{
			this.SmartApp = smartApp;
			_DbContext = Db.CurrentDatabase.Clone();
		}
		public SmartResponse GetList()
		{
			try
			{

				// GetList takes no filters and returns the whole cached list mapped to
				// UnitOfMeasure.
				var objData = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper().Map<IEnumerable<UnitOfMeasure>>(GlobalVars.GlobalListItemUnit);

				return new SmartResponse { Status = HttpStatusCode.OK, Data = objData };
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
				// An unknown id returns NotFound before any mapping.
				if (!GlobalVars.GlobalListItemUnit.Any(a => a.Id == id))
				{
					return new SmartResponse().NotFound(Entity, id.ToString());
				}

				var objData = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper()
					.Map<UnitOfMeasure>(GlobalVars.GlobalListItemUnit.FirstOrDefault(fod => fod.Id == id));

				return new SmartResponse { Status = HttpStatusCode.OK, Data = objData };
			}
			catch (Exception ex)
			{
				string MessageError = $"Message: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}. StackTrace: {ex.StackTrace}.";
				// Only the formatted text is logged here, not the exception object.
				SmartApp.Logger.Error(MessageError);
				return new SmartResponse().GetFailed(Entity, id.ToString(), ex.Message);
			}
		}

		public SmartResponse Post(UnitOfMeasure obj)
		{
			try
			{
				var objData = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper().Map<ItemUnitBE>(obj);
				// The int Id is compared as text, so a UnitOfMeasureID of "007" does not match a
				// cached Id of 7 and is treated as new.
				if (GlobalVars.GlobalListItemUnit.Any(a => a.Id.ToString() == obj.UnitOfMeasureID))
				{
					return new SmartResponse().PostFailedObjectAlreadyExists(Entity);
				}

				// The true flag passed here is the only difference from the Save call in Patch,
				// which passes false.
				bool exito = DataOperationsManager.Save(new ItemUnitProvider(_DbContext), objData, true);

				if (!exito)
					return new SmartResponse().PostFailed(Entity);


				return new SmartResponse { Status = HttpStatusCode.OK, Data = obj };
			}
			catch (Exception ex)
			{
				string MessageError = $"Message: {ex.Message}. InnerException: {(ex.InnerException != null ? ex.InnerException.Message : string.Empty)}. StackTrace: {ex.StackTrace}.";
				SmartApp.Logger.Error(MessageError);
				return new SmartResponse().PostFailed(Entity, ex.Message);
			}

		}

		public SmartResponse Patch(UnitOfMeasure obj)
		{
			

			try
			{
				var objData = SmartApp.SageControllers.RepositoriesMappingProfile.Configuration.CreateMapper().Map<ItemUnitBE>(obj);
				// The same text comparison applies here, so "007" returns NotFound even when Id 7
				// exists.
				if (!GlobalVars.GlobalListItemUnit.Any(a => a.Id.ToString() == obj.UnitOfMeasureID))
				{
					return new SmartResponse().NotFound(Entity, objData.Id.ToString());
				}

				bool exito = DataOperationsManager.Save(new ItemUnitProvider(_DbContext), objData, false);

				if (!exito)
					return new SmartResponse().PostFailed(Entity);

				return new SmartResponse { Status = HttpStatusCode.OK, Data = obj };
			}
			catch (Exception ex)
			{
				return new SmartResponse().PatchFailed(Entity, obj.UnitOfMeasureID.ToString(), ex.Message);
			}
		}

		public SmartResponse Delete(int id)
		{
			try
			{
				if (!GlobalVars.GlobalListItemUnit.Any(a => a.Id == id))
				{
					return new SmartResponse().NotFound(Entity, id.ToString());
				}

				// The cached ItemUnitBE itself goes to the provider; no mapping is done on delete.
				var objData = GlobalVars.GlobalListItemUnit.FirstOrDefault(fod => fod.Id == id);
				bool exito = DataOperationsManager.Delete(new ItemUnitProvider(_DbContext), objData);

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
