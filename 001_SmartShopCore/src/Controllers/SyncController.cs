/*
 * Runs one synchronisation pass between the Sage 50c database and the online shop behind
 * eCommerce.Store, with each stage gated by flags in eCommerce.Settings.Sync. The constructor
 * creates the working folders and then calls Start. Start first calls LoadData, which stamps a new
 * SyncGUID, adds missing UX_SD_ExtraData columns, cleans duplicated or orphaned link rows and
 * caches the table in the static UXSDExtraData list. Start then runs the store check, item
 * binding, families, extra data, items, documents, stocks and prices, in that order. The public
 * static Sync methods can also be called on their own, and each stage writes its progress and any
 * caught errors to the sync log.
 */
using VelvaTo.Core.Utilities;
using VelvaTo.Core.Extensions;
using VelvaTo.Sage50c.EF;
using SmartShop.Core.Helpers;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using MoreLinq; 
using VelvaTo.Sage50c;
using Newtonsoft.Json.Linq;
using VelvaTo.Sage50c.Controllers.Sage;
using VelvaTo.Sage50c.Controllers.Sage.Models;
using VelvaTo.Core.Models;
using VelvaTo.Core.Enums;
using System.Diagnostics.CodeAnalysis;

namespace SmartShop.Core.Controllers
{
    /// <summary>
    /// Apart from Start and Dispose, every member is static, and the only state is the two static
    /// fields below. Two instances, or two threads syncing at once, therefore share the same cache
    /// and the same log key.
    /// </summary>
    public class SyncController : IDisposable
    {
        /// <summary>
        /// Cache of the UX_SD_ExtraData rows that link Sage entities to shop ids. LoadData replaces
        /// the whole list after cleaning the table, and StoreCheck reads it. StoreCheck therefore
        /// sees the table as it was at load time, not the rows it removes itself.
        /// </summary>
        public static List<UX_SD_ExtraData> UXSDExtraData = new List<UX_SD_ExtraData>();
        /// <summary>
        /// Tag written into Key2 of run-level sync log rows. It holds the text of the empty GUID
        /// until LoadData replaces it with a string such as "StoreID: 3. SyncGUID: " followed by a
        /// fresh GUID, so the log rows of one run can be grouped.
        /// </summary>
        public static string SyncGUID = Guid.Empty.ToString();

        /// <summary>
        /// Start the sync controller when constructor is loaded
        /// </summary>
        /// <param name="Families">Autoload families if not loaded</param>
        /// <param name="Items">Autoload items if not loaded</param>
        public SyncController(IEnumerable<Family> Families, IEnumerable<Item> Items)
        {
            // Folders are created before Start so that image copying and file saving during the
            // sync find them. An exception from either call leaves no constructed object, so the
            // whole sync happens inside the constructor.
            FolderExistenceCheck();
            Start(Families, Items);
        }

        /// <summary>
        /// Replaces the constraint IX_UX_SD_ExtraData with IX_UX_SD_ExtraData1, a unique key over
        /// Entity, EntityID, Key1, Key2 and Value. Both steps are guarded by sys.indexes lookups,
        /// so repeating the call on every load changes nothing once it has been applied. SQL Server
        /// refuses to add a unique constraint while duplicate rows exist, which is why
        /// ExtraDataCheck calls this only after its duplicate pass. If duplicates remain, the
        /// failure is caught below and logged.
        /// </summary>
        static void ExtraDataCheckUniqueKey()
        {
            try
            {
                eCommerce.SmartApp.DTO.Execute(
                    @"
                        IF ((SELECT count(object_id) FROM sys.indexes WHERE name='IX_UX_SD_ExtraData' AND object_id = OBJECT_ID('dbo.UX_SD_ExtraData')) > 0)
                        begin
	                        ALTER TABLE [dbo].[UX_SD_ExtraData] DROP CONSTRAINT [IX_UX_SD_ExtraData];
                        end;
                        IF ((SELECT count(object_id) FROM sys.indexes WHERE name='IX_UX_SD_ExtraData1' AND object_id = OBJECT_ID('dbo.UX_SD_ExtraData')) = 0)
                        begin
	                        ALTER TABLE [dbo].[UX_SD_ExtraData] ADD  CONSTRAINT [IX_UX_SD_ExtraData1] UNIQUE NONCLUSTERED 
                            (
	                            [Entity] ASC,
	                            [EntityID] ASC,
	                            [Key1] ASC,
	                            [Key2] ASC,
	                            [Value] ASC
                            )WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, SORT_IN_TEMPDB = OFF, IGNORE_DUP_KEY = OFF, ONLINE = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY];
                        end;
                    ", null, 30);
            }
            catch (Exception e)
            {
                // When there is no inner exception this becomes an empty string, so the log text
                // always carries the "InnerException:" part, possibly empty.
                var innerException = (e.InnerException != null ? e.InnerException.Message : String.Empty);

                // Run-level log rows use Key1 SHOP, SyncGUID as Key2 and empty Entity and
                // EntityID. The per-row handlers below differ: they copy the keys of the row they
                // work on.
                new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = "SHOP", Key2 = SyncGUID.ToString(), Entity = String.Empty, EntityID = String.Empty, Value = "ExtraDataCheckUniqueKey error. Message: " + e.Message + ". InnerException: " + innerException }); ;
            }
        }

        /// <summary>
        /// Handles one row of a duplicated family link. If the family exists in the database, it is
        /// deleted in the shop and the first matching link row is removed. The row removed is
        /// matched on Entity, EntityID, keys and value, so a sibling with another value stays.
        /// </summary>
        static void ExtraDataCheckFamily(UX_SD_ExtraData fe2)
        {
            new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = fe2.Key1, Key2 = fe2.Key2, Entity = fe2.Entity, EntityID = fe2.EntityID, Value = "Extra data record duplicated" });

            try
            {
                // FamilyID is looked up as a long, so EntityID is parsed first. A non-numeric
                // EntityID throws FormatException, which the catch below logs, and the row is left
                // untouched.
                var idLong = Convert.ToInt64(fe2.EntityID);

                var family = eCommerce.SmartApp.DTO.QueryFirstOrDefault<Family>("SELECT TOP 1 * FROM Family WHERE FamilyID = @FamilyID", new { FamilyID = idLong }, 30);

                // When no family with that ID exists in Sage, nothing more happens and the
                // duplicated row stays.
                if (family != null)
                {
                    new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = fe2.Key1, Key2 = fe2.Key2, Entity = fe2.Entity, EntityID = fe2.EntityID, Value = "Family exists on db." });

                    var familyId = fe2.Value;

                    // Value holds the shop-side family id. An empty Value skips the shop calls but
                    // still goes on to remove the link row below.
                    if (!string.IsNullOrEmpty(familyId) && eCommerce.Store.ExistFamily(family, familyId))
                    {
                        new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = fe2.Key1, Key2 = fe2.Key2, Entity = fe2.Entity, EntityID = fe2.EntityID, Value = "Family exists in shop." });

                        // The shop delete result only changes the log text. The code goes on to
                        // remove the link row either way.
                        if (eCommerce.Store.DeleteFamily(family, familyId))
                        {
                            new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = fe2.Key1, Key2 = fe2.Key2, Entity = fe2.Entity, EntityID = fe2.EntityID, Value = "Family deleted in shop." });
                        }
                        else
                        {
                            new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = fe2.Key1, Key2 = fe2.Key2, Entity = fe2.Entity, EntityID = fe2.EntityID, Value = "Family not deleted in shop." });
                        }
                    }

                    // Value is matched with a NULL-aware clause because a plain = never matches
                    // NULL in SQL. TOP 1 picks one copy per call, so a group of three identical
                    // rows is emptied only after all three passes from ExtraDataCheck, provided
                    // the family exists in Sage.
                    var extraDataDb = eCommerce.SmartApp.DTO.QueryFirstOrDefault<UX_SD_ExtraData>("SELECT TOP 1 * FROM UX_SD_ExtraData WHERE Entity = @Entity AND EntityID = @EntityID AND Key1 = @Key1 AND Key2 = @Key2 AND (Value = @Value OR (Value IS NULL AND @Value IS NULL))",
                            new { fe2.Entity, fe2.EntityID, fe2.Key1, fe2.Key2, fe2.Value }, 30);

                    if (extraDataDb != null)
                    {
                        new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = fe2.Key1, Key2 = fe2.Key2, Entity = fe2.Entity, EntityID = fe2.EntityID, Value = "Extra data record found on db." });

                        // Deleting by ID rather than by the five matching columns removes exactly
                        // one copy, although all copies carry the same values.
                        eCommerce.SmartApp.DTO.Execute("DELETE FROM UX_SD_ExtraData WHERE ID = @ID", new { extraDataDb.ID }, 30);

                        new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = fe2.Key1, Key2 = fe2.Key2, Entity = fe2.Entity, EntityID = fe2.EntityID, Value = "Extra data record delete from db." });

                        // The new DtAlt is set on the family object read above and written to the
                        // log.
                        var now = DateTime.Now;
                        family.DtAlt = now;

                        new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = fe2.Key1, Key2 = fe2.Key2, Entity = fe2.Entity, EntityID = fe2.EntityID, Value = string.Format("Family dtAlt updated to: {0}.", now) });
                    }
                    else
                    {
                        new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = fe2.Key1, Key2 = fe2.Key2, Entity = fe2.Entity, EntityID = fe2.EntityID, Value = "Extra data record not found on db" });
                    }
                }
            }
            catch (Exception e)
            {
                var innerException = (e.InnerException != null ? e.InnerException.Message : String.Empty);

                new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = fe2.Key1, Key2 = fe2.Key2, Entity = fe2.Entity, EntityID = fe2.EntityID, Value = "Extra data record duplicated error. Message: " + e.Message + ". InnerException: " + innerException }); ;
            }
        }

        /// <summary>
        /// Handles one row of a duplicated item link in the same way as ExtraDataCheckFamily, with
        /// one more rule: when Value is set and the shop does not confirm the item, the row is
        /// kept. Worked cases: with an empty Value the row is deleted and the shop is not touched.
        /// With Value set and ExistItem returning (true, true), the shop item is deleted and one
        /// matching row is removed. With any other ExistItem result, nothing is removed.
        /// </summary>
        static void ExtraDataCheckItem(UX_SD_ExtraData fe2)
        {
            new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = fe2.Key1, Key2 = fe2.Key2, Entity = fe2.Entity, EntityID = fe2.EntityID, Value = "Extra data record duplicated" });

            try
            {
                // EntityID is passed as text here, unlike the family handler, so no parse error
                // can happen at this step.
                var item = eCommerce.SmartApp.DTO.QueryFirstOrDefault<Item>("SELECT TOP 1 * FROM Item WHERE ItemID = @ItemID", new { ItemID = fe2.EntityID }, 30);

                if (item != null)
                {
                    new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = fe2.Key1, Key2 = fe2.Key2, Entity = fe2.Entity, EntityID = fe2.EntityID, Value = "Item exists on db." });

                    // del starts true, so a row with an empty Value goes straight to deletion.
                    var del = true;

                    var itemId = fe2.Value;

                    if (!string.IsNullOrEmpty(itemId))
                    {
                        var ex = eCommerce.Store.ExistItem(item, itemId);

                        // Both tuple parts must be true. SyncItems reads the same pair the same
                        // way: it logs (true, true) as found in the shop and (true, false) as not
                        // found.
                        if (ex.Item1 && ex.Item2)
                        {
                            new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = fe2.Key1, Key2 = fe2.Key2, Entity = fe2.Entity, EntityID = fe2.EntityID, Value = "Item exists in shop." });

                            // As with families, the shop delete result only changes the log text.
                            // The link row is removed after it either way.
                            if (eCommerce.Store.DeleteItem(item, itemId))
                            {
                                new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = fe2.Key1, Key2 = fe2.Key2, Entity = fe2.Entity, EntityID = fe2.EntityID, Value = "Item deleted from shop." });
                            }
                            else
                            {
                                new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = fe2.Key1, Key2 = fe2.Key2, Entity = fe2.Entity, EntityID = fe2.EntityID, Value = "Item not deleted from shop." });
                            }
                        }
                        else
                        {
                            // Clearing del keeps the link in place when the shop item could not be
                            // confirmed.
                            del = false;
                        }
                    }

                    if (del)
                    {
                        // Same NULL-aware match and TOP 1 as the family handler, so one copy is
                        // removed per call.
                        var extraDataDb = eCommerce.SmartApp.DTO.QueryFirstOrDefault<UX_SD_ExtraData>("SELECT TOP 1 * FROM UX_SD_ExtraData WHERE Entity = @Entity AND EntityID = @EntityID AND Key1 = @Key1 AND Key2 = @Key2 AND (Value = @Value OR (Value IS NULL AND @Value IS NULL))",
                                new { fe2.Entity, fe2.EntityID, fe2.Key1, fe2.Key2, fe2.Value }, 30);

                        if (extraDataDb != null)
                        {
                            new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = fe2.Key1, Key2 = fe2.Key2, Entity = fe2.Entity, EntityID = fe2.EntityID, Value = "Extra data record found on db." });

                            eCommerce.SmartApp.DTO.Execute("DELETE FROM UX_SD_ExtraData WHERE ID = @ID", new { extraDataDb.ID }, 30);

                            new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = fe2.Key1, Key2 = fe2.Key2, Entity = fe2.Entity, EntityID = fe2.EntityID, Value = "Extra data record delete from db." });

                            var now = DateTime.Now;
                            item.DtAlt = now;

                            new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = fe2.Key1, Key2 = fe2.Key2, Entity = fe2.Entity, EntityID = fe2.EntityID, Value = string.Format("Item dtAlt updated to: {0}.", now) });
                        }
                        else
                        {
                            new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = fe2.Key1, Key2 = fe2.Key2, Entity = fe2.Entity, EntityID = fe2.EntityID, Value = "Extra data record not found on db" });
                        }
                    }
                }
            }
            catch (Exception e)
            {
                var innerException = (e.InnerException != null ? e.InnerException.Message : String.Empty);

                new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = fe2.Key1, Key2 = fe2.Key2, Entity = fe2.Entity, EntityID = fe2.EntityID, Value = "Extra data record duplicated error. Message: " + e.Message + ". InnerException: " + innerException }); ;
            }
        }

        /// <summary>
        /// Handles an item link row whose Value is empty by passing it to
        /// ShopHelper.UpdateUXSDExtraDataRecord, with the same flag set this file uses wherever it
        /// removes a link. A true result is logged as deleted and false as not deleted. The
        /// emptiness test is repeated here, so a row that arrives with a Value is only logged.
        /// </summary>
        static void ExtraDataCheckItemEmptyItem(UX_SD_ExtraData fe2)
        {
            new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = fe2.Key1, Key2 = fe2.Key2, Entity = fe2.Entity, EntityID = fe2.EntityID, Value = "Extra data record value empty" });

            try
            {
                if (string.IsNullOrEmpty(fe2.Value))
                {
                    if (new ShopHelper().UpdateUXSDExtraDataRecord(fe2, true, true, true, false))
                    {
                        new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = fe2.Key1, Key2 = fe2.Key2, Entity = fe2.Entity, EntityID = fe2.EntityID, Value = "Extra data record value empty deleted from db." });
                    }
                    else
                    {
                        new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = fe2.Key1, Key2 = fe2.Key2, Entity = fe2.Entity, EntityID = fe2.EntityID, Value = "Extra data record value empty not deleted from db" });
                    }
                }
            }
            catch (Exception e)
            {
                var innerException = (e.InnerException != null ? e.InnerException.Message : String.Empty);

                new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = fe2.Key1, Key2 = fe2.Key2, Entity = fe2.Entity, EntityID = fe2.EntityID, Value = "Extra data record value empty error. Message: " + e.Message + ". InnerException: " + innerException }); ;
            }
        }

        /// <summary>
        /// Handles one row of a duplicated variation link. When Value holds a shop variation id
        /// that ExistVariation reports missing, one matching row is deleted. A row with an empty
        /// Value, or one whose variation still exists in the shop, is kept. Unlike the family and
        /// item handlers, no Sage lookup is made.
        /// </summary>
        static void ExtraDataCheckVariation(UX_SD_ExtraData fe2)
        {
            try
            {
                new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = fe2.Key1, Key2 = fe2.Key2, Entity = fe2.Entity, EntityID = fe2.EntityID, Value = "Variation exists on db." });

                var variationId = fe2.Value;

                if (!string.IsNullOrEmpty(variationId))
                {
                    if (!eCommerce.Store.ExistVariation(variationId))
                    {
                        new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = fe2.Key1, Key2 = fe2.Key2, Entity = fe2.Entity, EntityID = fe2.EntityID, Value = "Variation does not exists in shop." });
                        // One matching row is removed per call, chosen by TOP 1 with the same
                        // NULL-aware match as the other handlers.
                        var extraDataDb = eCommerce.SmartApp.DTO.QueryFirstOrDefault<UX_SD_ExtraData>("SELECT TOP 1 * FROM UX_SD_ExtraData WHERE Entity = @Entity AND EntityID = @EntityID AND Key1 = @Key1 AND Key2 = @Key2 AND (Value = @Value OR (Value IS NULL AND @Value IS NULL))",
                                new { fe2.Entity, fe2.EntityID, fe2.Key1, fe2.Key2, fe2.Value }, 30);

                        if (extraDataDb != null)
                        {
                            new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = fe2.Key1, Key2 = fe2.Key2, Entity = fe2.Entity, EntityID = fe2.EntityID, Value = "Extra data record found on db." });

                            eCommerce.SmartApp.DTO.Execute("DELETE FROM UX_SD_ExtraData WHERE ID = @ID", new { extraDataDb.ID }, 30);

                            new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = fe2.Key1, Key2 = fe2.Key2, Entity = fe2.Entity, EntityID = fe2.EntityID, Value = "Extra data record delete from db." });
                        }
                        else
                        {
                            new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = fe2.Key1, Key2 = fe2.Key2, Entity = fe2.Entity, EntityID = fe2.EntityID, Value = "Extra data record not found on db" });
                        }
                    }
                }
            }
            catch (Exception e)
            {
                var innerException = (e.InnerException != null ? e.InnerException.Message : String.Empty);

                new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = fe2.Key1, Key2 = fe2.Key2, Entity = fe2.Entity, EntityID = fe2.EntityID, Value = "Extra data record duplicated error. Message: " + e.Message + ". InnerException: " + innerException }); ;
            }
        }

        /// <summary>
        /// Runs three cleanups of UX_SD_ExtraData, each in its own try, so a failure is logged and
        /// the next cleanup still runs. The first handles duplicated rows and then applies the
        /// unique key. The second handles item rows of this store that have no shop id. The third
        /// handles variation rows whose item has no link.
        /// </summary>
        static void ExtraDataCheck()
        {
            try
            {
                // Grouping over all five columns returns one row per set of identical rows. For
                // example, two rows Item/A1/SHOP/3/77 form one group, while Item/A1/SHOP/3/77 and
                // Item/A1/SHOP/3/78 form none, because their values differ.
                eCommerce.SmartApp.DTO.Query<UX_SD_ExtraData>(
                    @"
                        SELECT Entity, EntityID, Key1, Key2, Value FROM UX_SD_ExtraData
                        GROUP BY Entity, EntityID, Key1, Key2, Value
                        HAVING COUNT(*) > 1", null, 30).ForEach(fe =>
                        {
                            // The inner query matches Value as well, so it returns only the
                            // rows of the duplicated value for the entity and key pair. The
                            // checks below then run on each of those rows, and a row with a
                            // different value is left alone.
                            eCommerce.SmartApp.DTO.Query<UX_SD_ExtraData>("SELECT * FROM UX_SD_ExtraData WHERE Entity = @Entity AND EntityID = @EntityID AND Key1 = @Key1 AND Key2 = @Key2 AND (Value = @Value OR (Value IS NULL AND @Value IS NULL))",
                                new { fe.Entity, fe.EntityID, fe.Key1, fe.Key2, fe.Value }, 30).ForEach(fe2 =>
                        {
                            // Entity is compared lower-cased, so Family, family and FAMILY all
                            // reach the same handler. Any other entity is skipped and its
                            // duplicates stay. The unique key step below then fails and logs the
                            // error.
                            switch (fe2.Entity.ToLower())
                            {
                                case "family": ExtraDataCheckFamily(fe2); break;
                                case "item": ExtraDataCheckItem(fe2); break;
                                case "variation": ExtraDataCheckVariation(fe2); break;
                            }
                        });
                        });

                // This runs only when the duplicate pass did not throw, because an exception jumps
                // to the catch and skips it.
                ExtraDataCheckUniqueKey();
            }
            catch (Exception e)
            {
                var innerException = (e.InnerException != null ? e.InnerException.Message : String.Empty);

                new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = "SHOP", Key2 = SyncGUID.ToString(), Entity = String.Empty, EntityID = String.Empty, Value = "Extra data check . Message: " + e.Message + ". InnerException: " + innerException }); ;
            }

            // delete extra data records from items not in items
            try
            {
                // Store-scoped rows keep the store id as text in Key2, so it is converted before
                // querying.
                string storeID = eCommerce.Settings.StoreID.ToString();

                // Only rows of this store whose Value is NULL or has zero length are fetched, and
                // each is handed to ExtraDataCheckItemEmptyItem.
                eCommerce.SmartApp.DTO.Query<UX_SD_ExtraData>(
                    @"SELECT * FROM UX_SD_ExtraData WHERE Entity = 'Item' AND Key1 = 'SHOP' AND Key2 = @Key2 AND (Value IS NULL OR LEN(Value) = 0)", new { Key2 = storeID }, 30).ForEach(fe =>
                        {
                            if (fe.Entity.ToLower() == "item")
                            {
                                ExtraDataCheckItemEmptyItem(fe);
                            }
                        });
            }
            catch (Exception e)
            {
                var innerException = (e.InnerException != null ? e.InnerException.Message : String.Empty);

                new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = "SHOP", Key2 = SyncGUID.ToString(), Entity = String.Empty, EntityID = String.Empty, Value = "Extra data check empty item. Message: " + e.Message + ". InnerException: " + innerException }); ;
            }

            // delete extra data records from variations that dont have corresponding item in extra data and in stocks
            try
            {
                // The query builds each stock variation's id as ItemID-ColorID-SizeID; for
                // example, item A1 with colour 2 and size 5 gives A1-2-5. It keeps the ids that
                // have a Variation link for this store while their ItemID has no Item link for
                // this store.
                var sqlCommand = string.Format(@"
                    select entityIDVariation EntityID from
                    (
	                    select ItemId, ColorId, SizeID, (ItemId + '-' + cast(ColorID as varchar(max)) + '-' + cast(SizeID as varchar(max))) entityIDVariation
	                    from
	                    (
		                    select distinct ItemId, ColorID, SizeID
		                    from
		                    (
			                    select * from Stock
		                    ) mew
	                    ) mew2
                    ) mew3
                    where
                    mew3.entityIDVariation in (select distinct EntityID from UX_SD_ExtraData where Entity = 'Variation' and Key1 = '{0}' and Key2 = '{1}')
                    and
                    mew3.ItemID not in (select distinct EntityID from UX_SD_ExtraData where Entity = 'Item' and Key1 = '{0}' and Key2 = '{1}')
                ", "SHOP", eCommerce.Settings.StoreID.ToString());

                // QueryController runs the SQL text and returns a DataTable, which the using block
                // disposes once every row has been handled.
                using (DataTable dataTable = new VelvaTo.Sage50c.Controllers.Sage.QueryController(eCommerce.SmartApp).DynamicSqlQueryV2(sqlCommand, 60))
                {
                    dataTable.Rows.Cast<DataRow>().ForEach(fe =>
                    {
                        string entityID = fe["EntityID"].ToString();

                        UX_SD_ExtraData ueed = null;
                        // TOP 1 means one link row per variation id is handled in each run, even
                        // if several rows share that EntityID.
                        ueed = eCommerce.SmartApp.DTO.QueryFirstOrDefault<UX_SD_ExtraData>("SELECT TOP 1 * FROM UX_SD_ExtraData WHERE Entity = 'Variation' AND Key1 = 'SHOP' AND Key2 = @Key2 AND EntityID = @EntityID", new { Key2 = eCommerce.Settings.StoreID.ToString(), EntityID = entityID }, 30);

                        if (ueed != null)
                        {
                            new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = "SHOP", Key2 = SyncGUID.ToString(), Entity = String.Empty, EntityID = String.Empty, Value = "Extra data check variation without item removing " + entityID }); ;

                            // This call removes the row, using the same flag set as
                            // ExtraDataCheckItemEmptyItem. The log line above is written before
                            // the call.
                            new ShopHelper().UpdateUXSDExtraDataRecord(ueed, true, true, true, false);
                        }
                    });
                }
            }
            catch (Exception e)
            {
                var innerException = (e.InnerException != null ? e.InnerException.Message : String.Empty);

                new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = "SHOP", Key2 = SyncGUID.ToString(), Entity = String.Empty, EntityID = String.Empty, Value = "Extra data check variation without item. Message: " + e.Message + ". InnerException: " + innerException }); ;
            }
        }

        /// <summary>
        /// Method privated to run only if transfer documents or save stocks in xml file is enabled on settings
        /// </summary>
        static void StocksCheck(List<string> itemIDs = null, bool updateDocumentsLocalQuantity = true, bool updateStocksOld = true)
        {
            // To be checked if documents are imported, or saved on the xml file
            if ((eCommerce.Settings.Sync.SyncDocuments || eCommerce.Settings.Sync.SyncDocumentsV2) && updateDocumentsLocalQuantity)
                eCommerce.Store.UpdateDocumentsLocalQuantity(); //Get the stock by subtract the total items sold (and date equal or bigger than the start date check)

            // To only run when stocks are to be saved on the xml file
            // Save old sync to file
            if (eCommerce.Settings.Sync.SyncStocks && updateStocksOld)
                eCommerce.Store.UpdateStocks(); //Compare the current date with the local stock date (update if different)

            // Update new sync version
            if (eCommerce.Settings.Sync.SyncStocksV2)
                eCommerce.Store.UpdateStocksV2(false, null, itemIDs);

        }

        /// <summary>
        /// The older and the newer price updates run independently, so with both flags on, both
        /// run, the older one first. Only the newer one receives itemIDs, so the older update
        /// cannot be narrowed to a list.
        /// </summary>
        static void UpdatePrices(List<string> itemIDs = null)
        {
            if (eCommerce.Settings.Sync.SyncPrices)
                eCommerce.Store.UpdatePrices();

            if (eCommerce.Settings.Sync.SyncPricesV2)
                eCommerce.Store.UpdatePricesV2(itemIDs);
        }

        /// <summary>
        /// Reconciles shop items with the cached link rows in two directions. First, shop items
        /// that no cached item link names are deleted from the shop. Then cached item links of this
        /// store whose item the shop no longer returns are removed. It reads UXSDExtraData, so it
        /// must run after LoadData. Any exception is logged, and finally still writes the end
        /// marker.
        /// </summary>
        private void StoreCheck()
        {
            try
            {
                new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = "SHOP", Key2 = SyncGUID.ToString(), Entity = String.Empty, EntityID = String.Empty, Value = "StoreCheck start" });

                // delete items from shop not on extra data
                foreach (var idStore in eCommerce.Store.GetItems())
                {
                    new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = "SHOP", Key2 = SyncGUID.ToString(), Entity = String.Empty, EntityID = String.Empty, Value = "Item idStore check in extra data" });

                    // Matching is on Value, the shop id, compared lower-cased, and on Key1 SHOP
                    // without a Key2 test. A link row of any store therefore keeps the shop item;
                    // for example, shop id ABC matches a row with Value abc.
                    if (UXSDExtraData.Where(w => w.Entity.ToLower() == "item" && w.Key1.ToLower() == "shop" && w.Value.ToLower() == idStore.ToLower()).FirstOrDefault() == null)
                    {
                        new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = "SHOP", Key2 = SyncGUID.ToString(), Entity = String.Empty, EntityID = String.Empty, Value = "Item " + idStore + " not found in extra data. Delete in shop" });

                        var delete = eCommerce.Store.DeleteItemShop(idStore);

                        new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = "SHOP", Key2 = SyncGUID.ToString(), Entity = String.Empty, EntityID = String.Empty, Value = "Item " + idStore + " " + (delete ? String.Empty : "not") + " deleted from shop" });
                    }
                    else
                    {
                        new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = "SHOP", Key2 = SyncGUID.ToString(), Entity = String.Empty, EntityID = String.Empty, Value = "Item " + idStore + " found in extra data" });
                    }
                }

                // delete items from extra data that do not exists on shop
                UXSDExtraData.Where(w => w.Entity.ToLower() == "item" && w.Key1.ToLower() == "shop" && w.Key2 == eCommerce.Settings.StoreID.ToString()).ToList().ForEach(fe =>
                {
                    new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = "SHOP", Key2 = SyncGUID.ToString(), Entity = String.Empty, EntityID = String.Empty, Value = "Item " + fe.EntityID + " check in shop" });

                    // The Sage item is fetched by EntityID and passed to the shop lookup. A null
                    // result is read as the item no longer being in the shop.
                    var item = eCommerce.Store.GetItem(new SageController().GetItemById(fe.EntityID));

                    if (item == null)
                    {
                        new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = "SHOP", Key2 = SyncGUID.ToString(), Entity = String.Empty, EntityID = String.Empty, Value = "Item " + fe.EntityID + " not found in shop. Delete in extra data" });

                        // This call removes the stale link, with the same flag set used for
                        // removals elsewhere in this file.
                        new ShopHelper().UpdateUXSDExtraDataRecord(fe, true, true, true, false);

                        new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = "SHOP", Key2 = SyncGUID.ToString(), Entity = String.Empty, EntityID = String.Empty, Value = "Item " + fe.EntityID + " deleted from extra data" });
                    }
                    else
                    {
                        new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = "SHOP", Key2 = SyncGUID.ToString(), Entity = String.Empty, EntityID = String.Empty, Value = "Item " + fe.EntityID + " found in shop" });
                    }
                });

                // check the variations and extra data, if there is a variation deleted/enabled/disabled from another process (console delete or disable) and there is no stockdata record, it won't be removed from the extra data table
                // this content is checked on ExtraDataCheck()
            }
            catch (Exception e)
            {
                var innerException = (e.InnerException != null ? e.InnerException.Message : String.Empty);

                new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = "SHOP", Key2 = SyncGUID.ToString(), Entity = String.Empty, EntityID = String.Empty, Value = "StoreCheck . Message: " + e.Message + ". InnerException: " + innerException }); ;
            }
            finally
            {
                new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = "SHOP", Key2 = SyncGUID.ToString(), Entity = String.Empty, EntityID = String.Empty, Value = "StoreCheck end" });
            }
        }

        /// <summary>
        /// Creation/updating of columns on extra data table
        /// </summary>
        private static void ColumnCheck()
        {
            // Each column is added in its own try, so a failure on one is logged and the next is
            // still tried. Every statement first checks sys.columns, so a column that already
            // exists is left alone. Each new column is NOT NULL with a default, so SQL Server
            // fills existing rows with that default: 0 for Reserves and the two bit flags, and the
            // current date for the two date columns.
            try
            {
                eCommerce.SmartApp.DTO.Execute(
                    @"
                        IF not EXISTS(SELECT 1 FROM sys.columns 
                            WHERE Name = N'Reserves'
                              AND Object_ID = Object_ID(N'dbo.UX_SD_ExtraData'))
                    BEGIN
                        ALTER TABLE dbo.UX_SD_ExtraData ADD Reserves int NOT NULL CONSTRAINT DF_UX_SD_ExtraData_Reserves DEFAULT 0
                    END", null, 30);
            }
            catch (Exception e)
            {
                var innerException = (e.InnerException != null ? e.InnerException.Message : String.Empty);

                new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = "SHOP", Key2 = SyncGUID.ToString(), Entity = String.Empty, EntityID = String.Empty, Value = "StocksCheckReservesColumn error. Message: " + e.Message + ". InnerException: " + innerException }); ;
            }

            // getdate() is evaluated when the column is added, so all existing rows receive the
            // same timestamp.
            try
            {
                eCommerce.SmartApp.DTO.Execute(
                    @"
                        IF not EXISTS(SELECT 1 FROM sys.columns 
                            WHERE Name = N'DtAltItemSellingPrices'
                              AND Object_ID = Object_ID(N'dbo.UX_SD_ExtraData'))
                    BEGIN
                        ALTER TABLE dbo.UX_SD_ExtraData ADD DtAltItemSellingPrices datetime NOT NULL CONSTRAINT DF_UX_SD_ExtraData_DtAltItemSellingPrices DEFAULT getdate()
                    END", null, 30);
            }
            catch (Exception e)
            {
                var innerException = (e.InnerException != null ? e.InnerException.Message : String.Empty);

                new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = "SHOP", Key2 = SyncGUID.ToString(), Entity = String.Empty, EntityID = String.Empty, Value = "UpdatePricesDtAltItemSellingPricesColumn error. Message: " + e.Message + ". InnerException: " + innerException }); ;
            }

            try
            {
                eCommerce.SmartApp.DTO.Execute(
                    @"                        
                        IF not EXISTS(SELECT 1 FROM sys.columns WHERE Name = N'DtAltStock' AND Object_ID = Object_ID(N'dbo.UX_SD_ExtraData'))
                        	BEGIN
                        	    ALTER TABLE dbo.UX_SD_ExtraData ADD DtAltStock datetime NOT NULL CONSTRAINT DF_UX_SD_ExtraData_DtAltStock DEFAULT getdate()					                        
                        	END                        
                        ", null, 30);
            }
            catch (Exception e)
            {
                var innerException = (e.InnerException != null ? e.InnerException.Message : String.Empty);

                new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = "SHOP", Key2 = SyncGUID.ToString(), Entity = String.Empty, EntityID = String.Empty, Value = "UpdateStockDtAlTStockColumn error. Message: " + e.Message + ". InnerException: " + innerException }); ;
            }

            try
            {
                eCommerce.SmartApp.DTO.Execute(
                    @"                        
                        IF not EXISTS(SELECT 1 FROM sys.columns WHERE Name = N'UpdateStockExtraData' AND Object_ID = Object_ID(N'dbo.UX_SD_ExtraData'))
                        	BEGIN
                        	    ALTER TABLE dbo.UX_SD_ExtraData ADD UpdateStockExtraData BIT NOT NULL CONSTRAINT DF_UX_SD_ExtraData_UpdateStockExtraData DEFAULT 0					                        
                        	END                        
                        ", null, 30);
            }
            catch (Exception e)
            {
                var innerException = (e.InnerException != null ? e.InnerException.Message : String.Empty);

                new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = "SHOP", Key2 = SyncGUID.ToString(), Entity = String.Empty, EntityID = String.Empty, Value = "UpdateStockDtAlTStockColumn error. Message: " + e.Message + ". InnerException: " + innerException }); ;
            }

            try
            {
                eCommerce.SmartApp.DTO.Execute(
                    @"
                        IF not EXISTS(SELECT 1 FROM sys.columns WHERE Name = N'UpdatePriceExtraData' AND Object_ID = Object_ID(N'dbo.UX_SD_ExtraData'))
                        	BEGIN
                        	    ALTER TABLE dbo.UX_SD_ExtraData ADD UpdatePriceExtraData BIT NOT NULL CONSTRAINT DF_UX_SD_ExtraData_UpdatePriceExtraData DEFAULT 0
                        	END
                        ", null, 30);
            }
            catch (Exception e)
            {
                var innerException = (e.InnerException != null ? e.InnerException.Message : String.Empty);

                new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = "SHOP", Key2 = SyncGUID.ToString(), Entity = String.Empty, EntityID = String.Empty, Value = "UpdatePriceExtraDataColumn error. Message: " + e.Message + ". InnerException: " + innerException }); ;
            }
        }

        static void SettingsCheck()
        {
            // When no document state to import is configured, the import falls back to
            // DocumentStatus and NumberOfDay becomes -1. The change is made in memory only,
            // because this method does not call SetLocalSetttings.
            if (eCommerce.Settings.Import.Store.DocumentToImport.DocumentState.Count == 0)
            {
                eCommerce.Settings.Import.Store.DocumentToImport.NumberOfDay = -1;
                eCommerce.Settings.Import.Store.DocumentToImport.DocumentState = eCommerce.Settings.Import.Store.DocumentStatus;
            }
        }

        /// <summary>
        /// Load the information in the extra data table and then execute the store load
        /// </summary>
        public static void LoadData(bool extraDataCheck = true)
        {
            // A new tag is made at the start of every load, so every log row of this run,
            // including those of the cleanup below, shares one Key2.
            SyncGUID = string.Format("StoreID: {0}. SyncGUID: {1}", eCommerce.Settings.StoreID.ToString(), Guid.NewGuid());
            // Columns are checked before any row is read or deleted, so the cleanup and the cache
            // load below run against the current schema.
            ColumnCheck();

            if (extraDataCheck)
            {
                // The cleanup runs before the cache load, so the cache does not hold duplicates
                // and orphans that were just removed.
                ExtraDataCheck();
            }

            SettingsCheck();

            // The cache is replaced, not merged, on every load.
            UXSDExtraData = new SageController().GetUXSDExtraData();

            // Shop-side data is loaded last, after SettingsCheck has filled in the document import
            // defaults.
            eCommerce.Store.LoadData();
        }

        /// <summary>
        /// Runs the full sync in a fixed order. Each stage checks its own setting flag, except
        /// stocks and prices, which are always called and check their flags inside. An empty
        /// Families or Items argument makes that stage load everything from Sage.
        /// </summary>
        public void Start(IEnumerable<Family> Families, IEnumerable<Item> Items)
        {
            LoadData();

            // launch the store check once to remove the items from the extra data table that are not in the shop
            if (eCommerce.Settings.Sync.SyncStoreCheck)
            {
                // The store check runs once: the flag is cleared and the settings list is written
                // back with SetLocalSetttings. Later runs skip it until the setting is turned on
                // again.
                StoreCheck();

                eCommerce.Settings.Sync.SyncStoreCheck = false;
                eCommerce.SmartApp.Settings.SetLocalSetttings<List<SmartShop.Core.Models.Settings>>(eCommerce.SettingsList);
            }

            //Bind the items
            SyncBindItems();

            //Syncronize the families only when enabled
            if (eCommerce.Settings.Sync.SyncFamilies)
            {
                // An empty Families sequence means all families from Sage. The sequence is then
                // enumerated once for the count in the log and again for the loop.
                if (!Families.Any())
                    Families = new SageController().GetFamilies();

                new ShopHelper().AddSyncLog(new UX_SD_SyncLogs
                {
                    Key1 = "SHOP",
                    Key2 = SyncGUID.ToString(),
                    Entity = "Family",
                    EntityID = String.Empty,
                    Value = String.Format("A inicializar a sincronização de {0} famílias", Families.Count())
                });

                // The sync time is saved before the loop, so it marks when this family pass
                // started, even if the pass later throws.
                eCommerce.Settings.Sync.FamiliesSyncTime = DateTime.Now;
                eCommerce.SmartApp.Settings.SetLocalSetttings<List<SmartShop.Core.Models.Settings>>(eCommerce.SettingsList);

                foreach (var f in Families)
                {
                    // Decision per family. In the shop and passing the rules: PostFamily(f, false,
                    // true) makes it visible. In the shop and failing: deleted if
                    // DeleteUponRuleViolation is set, otherwise posted with (false, false) to hide
                    // it. Not in the shop and passing: PostFamily(f, true, true) creates it
                    // visible. Not in the shop and failing: skipped or created hidden with (true,
                    // false). The log texts pair the second argument with creation and the third
                    // with visibility.
                    if (eCommerce.Store.ExistFamily(f, string.Empty))
                    {
                        new ShopHelper().AddSyncLog(new UX_SD_SyncLogs
                        {
                            Key1 = "SHOP",
                            Key2 = SyncGUID.ToString(),
                            Entity = "Family",
                            EntityID = f.FamilyID.ToString(),
                            Value = String.Format("A família {0} - {1} foi encontrada na loja online", f.FamilyID.ToString(), f.Description)
                        });

                        if (!new SageController().VerifyFamilyRules(f))
                        {
                            new ShopHelper().AddSyncLog(new UX_SD_SyncLogs
                            {
                                Key1 = "SHOP",
                                Key2 = SyncGUID.ToString(),
                                Entity = "Family",
                                EntityID = f.FamilyID.ToString(),
                                Value = String.Format("A família {0} - {1} não cumpre com os requisitos", f.FamilyID.ToString(), f.Description)
                            });

                            if (eCommerce.Settings.Export.Family.DeleteUponRuleViolation)
                            {
                                new ShopHelper().AddSyncLog(new UX_SD_SyncLogs
                                {
                                    Key1 = "SHOP",
                                    Key2 = SyncGUID.ToString(),
                                    Entity = "Family",
                                    EntityID = f.FamilyID.ToString(),
                                    Value = String.Format("A eliminar a família {0} - {1} da loja online", f.FamilyID.ToString(), f.Description)
                                });

                                eCommerce.Store.DeleteFamily(f, string.Empty);
                            }
                            else
                            {
                                new ShopHelper().AddSyncLog(new UX_SD_SyncLogs
                                {
                                    Key1 = "SHOP",
                                    Key2 = SyncGUID.ToString(),
                                    Entity = "Family",
                                    EntityID = f.FamilyID.ToString(),
                                    Value = String.Format("A colocar a família {0} - {1} invisível na loja online", f.FamilyID.ToString(), f.Description)
                                });

                                eCommerce.Store.PostFamily(f, false, false);
                            }

                        }
                        else
                        {
                            new ShopHelper().AddSyncLog(new UX_SD_SyncLogs
                            {
                                Key1 = "SHOP",
                                Key2 = SyncGUID.ToString(),
                                Entity = "Family",
                                EntityID = f.FamilyID.ToString(),
                                Value = String.Format("A colocar a família {0} - {1} visível na loja online", f.FamilyID.ToString(), f.Description)
                            });

                            eCommerce.Store.PostFamily(f, false, true);
                        }
                    }
                    else
                    {
                        new ShopHelper().AddSyncLog(new UX_SD_SyncLogs
                        {
                            Key1 = "SHOP",
                            Key2 = SyncGUID.ToString(),
                            Entity = "Family",
                            EntityID = f.FamilyID.ToString(),
                            Value = String.Format("A família {0} - {1} não foi encontrada na loja online", f.FamilyID.ToString(), f.Description)
                        });

                        if (!new SageController().VerifyFamilyRules(f))
                        {
                            new ShopHelper().AddSyncLog(new UX_SD_SyncLogs
                            {
                                Key1 = "SHOP",
                                Key2 = SyncGUID.ToString(),
                                Entity = "Family",
                                EntityID = f.FamilyID.ToString(),
                                Value = String.Format("A família {0} - {1} não cumpre com os requisitos", f.FamilyID.ToString(), f.Description)
                            });

                            // A family that breaks the rules and is absent from the shop has
                            // nothing to delete, so in the delete setting it is simply not sent.
                            if (eCommerce.Settings.Export.Family.DeleteUponRuleViolation)
                            {
                                new ShopHelper().AddSyncLog(new UX_SD_SyncLogs
                                {
                                    Key1 = "SHOP",
                                    Key2 = SyncGUID.ToString(),
                                    Entity = "Family",
                                    EntityID = f.FamilyID.ToString(),
                                    Value = String.Format("A família {0} - {1} não será enviada para a loja online", f.FamilyID.ToString(), f.Description)
                                });
                            }
                            else
                            {
                                new ShopHelper().AddSyncLog(new UX_SD_SyncLogs
                                {
                                    Key1 = "SHOP",
                                    Key2 = SyncGUID.ToString(),
                                    Entity = "Family",
                                    EntityID = f.FamilyID.ToString(),
                                    Value = String.Format("A criar a família {0} - {1} invisível na loja online", f.FamilyID.ToString(), f.Description)
                                });

                                eCommerce.Store.PostFamily(f, true, false);
                            }
                        }
                        else
                        {
                            new ShopHelper().AddSyncLog(new UX_SD_SyncLogs
                            {
                                Key1 = "SHOP",
                                Key2 = SyncGUID.ToString(),
                                Entity = "Family",
                                EntityID = f.FamilyID.ToString(),
                                Value = String.Format("A criar a família {0} - {1} visível na loja online", f.FamilyID.ToString(), f.Description)
                            });

                            eCommerce.Store.PostFamily(f, true, true);
                        }
                    }
                }
            }

            //Syncronize the extradata only when enabled
            if (eCommerce.Settings.Sync.SyncExtraData)
            {
                new ShopHelper().AddSyncLog(new UX_SD_SyncLogs
                {
                    Key1 = "SHOP",
                    Key2 = SyncGUID.ToString(),
                    Entity = "ExtraData",
                    EntityID = String.Empty,
                    Value = "A inicializar a sincronização da extra data"
                });

                //Syncronize the extradata configured that should be loaded only once
                foreach (var ed in eCommerce.Settings.ExtraData.Where(w => w.RunAtMainExtraDataExecution))
                {
                    // Only extra data definitions flagged RunAtMainExtraDataExecution are sent
                    // here. A null result is skipped, and so is a list made only of blank strings;
                    // for example, "", " " and null send nothing. A list with one non-blank value
                    // is sent whole, blanks included.
                    var values = new SageController().GetExtraDataValues(ed);
                    if (values != null)
                    {
                        //Prevent processing extradata that does not contain any data
                        if (values.Any(v => !string.IsNullOrWhiteSpace(v)))
                        {
                            eCommerce.Store.PostExtraData(ed, values);
                        }
                    }
                }

                // The time is saved after the loop, unlike the family pass, so it marks when the
                // extra data pass finished.
                eCommerce.Settings.Sync.ExtraDataSyncTime = DateTime.Now;
                eCommerce.SmartApp.Settings.SetLocalSetttings<List<SmartShop.Core.Models.Settings>>(eCommerce.SettingsList);
            }

            // SyncItems also saves ItemsSyncTime, because saveSettings is passed as true.
            if (eCommerce.Settings.Sync.SyncItems)
                SyncItems(Items, true);

            // local sales to store are copied to store
            if (eCommerce.Settings.Sync.SyncDocuments)
            {
                new ShopHelper().AddSyncLog(new UX_SD_SyncLogs
                {
                    Key1 = "SHOP",
                    Key2 = SyncGUID.ToString(),
                    Entity = "Document",
                    EntityID = String.Empty,
                    Value = "A inicializar a sincronização dos documentos"
                });

                // Before the older document import, the code makes sure a LoadUnloadPlace row with
                // AddressType 4 exists. When none does, it creates one of type _luatFree with a
                // fresh ID from the provider and the description Livre.
                if (eCommerce.SmartApp.DTO.ExecuteScalar<int>("SELECT CASE WHEN EXISTS (SELECT 1 FROM LoadUnloadPlace WHERE AddressType = 4) THEN 1 ELSE 0 END", null, 30) == 0)
                {
                    S50cBO22.LoadUnloadPlace loadUnloadPlace = new S50cBO22.LoadUnloadPlaceClass();
                    loadUnloadPlace.LoadUnloadPlaceID = eCommerce.SmartApp.Engine.DSOCache.LoadUnloadPlaceProvider.GetNewID();
                    loadUnloadPlace.AddressType = S50cBO22.LoadUnloadAddressTypes._luatFree;
                    loadUnloadPlace.Description = "Livre";
                    eCommerce.SmartApp.Engine.DSOCache.LoadUnloadPlaceProvider.Save(loadUnloadPlace, loadUnloadPlace.LoadUnloadPlaceID, true);
                }

                eCommerce.Store.PostDocuments();
            }

            // The newer document import runs after the older one when both flags are on. Start
            // does not use the list it returns.
            if (eCommerce.Settings.Sync.SyncDocumentsV2)
            {
                SyncDocuments();
            }

            // sage stock synchronization to shop, save stocks to xml
            SyncStocks(null, true, true, true);

            // Stocks and prices run on every Start with itemIDs null and saveSettings true. Start
            // discards the lists they return.
            SyncPrices(null, true, true, true);
        }

        /// <summary>
        /// Import documents.
        /// </summary>
        public static List<Tuple<string, bool>> SyncDocuments(List<string> orderIds = null)
        {
            // Collects one (contract reference, imported) pair per shop transaction, in the order
            // they were fetched, and returns it to the caller.
            List<Tuple<string, bool>> documentNumbers = new List<Tuple<string, bool>>();

            new ShopHelper().AddSyncLog(new UX_SD_SyncLogs
            {
                Key1 = "SHOP",
                Key2 = SyncGUID.ToString(),
                Entity = "Document",
                EntityID = String.Empty,
                Value = "A inicializar a sincronização dos documentos"
            });


            // When RecalculateStock is on, the items of successfully imported documents are
            // gathered here, each ItemID once, and recalculated together after the loop.
            List<RecalculateStockItem> recalcItems = new List<RecalculateStockItem>();

            //Get the transactions
            var transactionsbyId = eCommerce.Store.GetDocumentsV2(orderIds);

            //For each one of them, import them to sage...
            foreach (ItemTransactionGroup transaction in transactionsbyId)
            {
                //Prepare the imported document tag
                bool hasImportedSuccessfully = false;
                // saveDocumentAsImported becomes false only when an exception is caught, which is
                // what makes the finally block tag the document Error.
                bool saveDocumentAsImported = true;
                // documentTag stays empty unless Post returned OK.
                string documentTag = String.Empty;

                try
                {
                    // PostPrepare turns the shop transaction into a Sage document payload, and its
                    // status decides the next step. OK goes on to Post. Found counts as already
                    // imported. Anything else is logged and the document is left untagged.
                    var preparationResponse = eCommerce.SmartApp.SageControllers.ItemTransaction.PostPrepare(
                        transaction.ItemTransaction,

                        transaction.Supplier,
                        transaction.Customer,
                        transaction.PartyOrganizationName,
                        transaction.PartyAddressLine1,
                        transaction.PartyAddressLine2,
                        transaction.PartyPostalCode,
                        transaction.PartyFederalTaxID,
                        transaction.PaymentDiscountPercent1,
                        transaction.TotalAmount,

                        eCommerce.SmartApp.Engine.SystemSettings.SystemInfo.ItemDefaultsSettings.DefaultTaxableGroupID,

                        eCommerce.Settings.Import.Sage.UseForeignTaxRate,
                        true,

                        //ReplaceSKUByItemIDViaPOSIdentity - default valor para não quebrar pedidos que já existem nas lojas (ao alterar o default no config)... #27948
                        eCommerce.Settings.Import.Sage.ReplaceSKUByItemIDViaPOSIdentity,
                        eCommerce.Settings.Import.Sage.CreateNonExistingItems,
                        eCommerce.Settings.Import.Sage.PatchCustomer,
                        eCommerce.Settings.Import.Sage.PatchSupplier,
                        eCommerce.Settings.Import.Sage.ActionPrint,
                        eCommerce.Settings.Import.Sage.DoNotUseForeignTaxRateAndIgnoreVAT,
                        eCommerce.Settings.Import.Sage.CreateDocIgnoringParty,
                        eCommerce.Settings.Import.Sage.ForceLoadPlace);

                    if (preparationResponse.Status == HttpStatusCode.OK)
                    {
                        new ShopHelper().AddSyncLog(
                            new UX_SD_SyncLogs
                            {
                                Key1 = "SHOP",
                                Key2 = SyncGUID.ToString(),
                                Entity = "Document",
                                EntityID = transaction.ItemTransaction.ContractReferenceNumber,
                                Value = "Preparation ok " + transaction.ItemTransaction.ContractReferenceNumber + "."
                            });

                        // The prepared JSON text is parsed and posted to Sage.
                        // LogTransactionBeforeSaving is passed through from the import settings.
                        var importedDocument = eCommerce.SmartApp.SageControllers.ItemTransaction.Post(JObject.Parse(preparationResponse.Data), logTransactionBeforeSaving: eCommerce.Settings.Import.Sage.LogTransactionBeforeSaving);

                        // r describes the result. On OK it holds document type, serial and number,
                        // for example FT A/12. Otherwise Data is taken as the error text.
                        var r = importedDocument.Status == HttpStatusCode.OK ? importedDocument.Data.TransDocument + " " + importedDocument.Data.TransSerial + "/" + importedDocument.Data.TransDocNumber : (string)importedDocument.Data;

                        new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = "SHOP", Key2 = SyncGUID.ToString(), Entity = "Document", EntityID = transaction.ItemTransaction.ContractReferenceNumber, Value = String.Format("Import {0}ok. {1}. {2}", importedDocument.Status == HttpStatusCode.OK ? String.Empty : "not ", transaction.ItemTransaction.ContractReferenceNumber, r) }); ;

                        if (importedDocument.Status == HttpStatusCode.OK)
                        {
                            // After a successful import, a non-empty text from CheckEvents is
                            // logged as an ActionPrint error. It does not change the import
                            // outcome.
                            var ed = eCommerce.SmartApp.Engine.CheckEvents();

                            if (!String.IsNullOrEmpty(ed))
                            {
                                new ShopHelper().AddSyncLog(new UX_SD_SyncLogs { Key1 = "SHOP", Key2 = SyncGUID.ToString(), Entity = "Document", EntityID = transaction.ItemTransaction.ContractReferenceNumber, Value = "ActionPrint error. " + ed }); ;
                            }

                            // With store 3 and r equal to FT A/12, the tag becomes #3 FT A/12,
                            // which finally adds next to OnSage.
                            documentTag = string.Format("#{0} {1}", eCommerce.Settings.StoreID, r);
                        }

                        if (importedDocument.Status == HttpStatusCode.OK && eCommerce.Settings.Import.Sage.RecalculateStock)
                        {
                            foreach (var item in transaction.ItemTransaction.Details)
                            {
                                // The Where/Count test keeps each ItemID once across all documents
                                // of this call. For example, two orders that both contain item A1
                                // add A1 a single time.
                                if (recalcItems.Where(x => x.ItemID == item.ItemID).Count() == 0)
                                {
                                    recalcItems.Add(new RecalculateStockItem { ItemID = item.ItemID });
                                }
                            }
                        }

                        // Found from Post also counts as success. Such a document is tagged OnSage
                        // but gets no document tag, because documentTag is set only on OK.
                        hasImportedSuccessfully = importedDocument.Status == HttpStatusCode.OK || importedDocument.Status == HttpStatusCode.Found;
                    }
                    else
                    {
                        new ShopHelper().AddSyncLog(new UX_SD_SyncLogs
                        {
                            Key1 = "SHOP",
                            Key2 = SyncGUID.ToString(),
                            Entity = "Document",
                            EntityID = transaction.ItemTransaction.ContractReferenceNumber,
                            Value = "Preparation not ok " + transaction.ItemTransaction.ContractReferenceNumber + ". " + (string)preparationResponse.Data
                        });

                        // A Found status from preparation likewise counts as imported and gets the
                        // OnSage tag alone.
                        if (preparationResponse.Status == System.Net.HttpStatusCode.Found)
                        {
                            hasImportedSuccessfully = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    var innerException = ex.InnerException != null ? ex.InnerException.Message : String.Empty;
                    // Any exception from preparation or import lands here. Clearing the flag makes
                    // finally tag the document Error instead of leaving it untagged.
                    saveDocumentAsImported = false;
                    new ShopHelper().AddSyncLog(new UX_SD_SyncLogs
                    {
                        Key1 = "SHOP",
                        Key2 = string.Empty,
                        Entity = string.Empty,
                        EntityID = string.Empty,
                        Value = $"SyncDocumentsV2 error. Error: {ex.Message}. InnerException: {innerException}."
                    });
                }
                finally
                {
                    //Mark the document as imported on the used integration...
                    if (hasImportedSuccessfully || !saveDocumentAsImported)
                    {
                        // Tagging happens on success or after an exception. A failed preparation
                        // or import that threw nothing leaves the document untagged. Success sends
                        // OnSage plus the document tag when there is one. The exception case sends
                        // Error alone. SyncDocumentsDisableTagging is passed on to TagDocument.
                        var documentTags = new List<string> { "OnSage" };
                        if (!string.IsNullOrEmpty(documentTag))
                        {
                            documentTags.Add(documentTag);
                        }

                        //Mark the document as imported or error
                        eCommerce.Store.TagDocument(transaction.ExternalID, hasImportedSuccessfully ? documentTags : new List<string> { "Error" }, transaction.ExternalObject, disableTagging: eCommerce.Settings.Sync.SyncDocumentsDisableTagging);
                    }

                    //...and keep track that it has been imported
                    documentNumbers.Add(new Tuple<string, bool>(transaction.ItemTransaction.ContractReferenceNumber, hasImportedSuccessfully));
                }
            }

            // Recalculation runs once per call with every collected item, serialised to JSON as
            // RecalculateStockItems. It runs even when the list is empty.
            if (eCommerce.Settings.Import.Sage.RecalculateStock)
            {
                new StockTransactionController(eCommerce.SmartApp).RecalculateItem(JObject.Parse(JsonConvert.SerializeObject(new RecalculateStockItems { Items = recalcItems })));
            }

            return documentNumbers;
        }

        /// <summary>
        /// Wraps VerifyItemRules in a three-valued result: true or false from the rules, and null
        /// when checking throws. Callers act only on true or false, so null leaves the item
        /// unchanged in the shop. The error goes to the app logger and then to the sync log. A
        /// failure of that sync log write is swallowed, so it cannot replace the original error.
        /// </summary>
        static bool? TryVerifyItemRules(Item item)
        {
            try
            {
                return new SageController().VerifyItemRules(item);
            }
            catch (Exception ex)
            {
                eCommerce.SmartApp.Logger.Error($"SyncItems: the rules of item {item?.ItemID} could not be checked; the item is skipped and not changed or deleted in the shop. Error: {ex.Message}");
                try
                {
                    new ShopHelper().AddSyncLog(new UX_SD_SyncLogs
                    {
                        Key1 = "SHOP",
                        Key2 = SyncGUID.ToString(),
                        Entity = "Item",
                        EntityID = item?.ItemID,
                        Value = $"Não foi possível verificar os requisitos do artigo {item?.ItemID}; o artigo não foi alterado nem eliminado na loja online. Erro: {ex.Message}"
                    });
                }
                catch
                {
                }

                return null;
            }
        }

        /// <summary>
        /// Synchronize the items
        /// </summary>
        public static List<Tuple<string, bool>> SyncItems(IEnumerable<Item> Items, bool saveSettings = true)
        {
            // Returns one (ItemID, posted) pair per item. posted is the result of PostItem, and it
            // is false when the item was deleted, skipped or not handled.
            List<Tuple<string, bool>> itemResult = new List<Tuple<string, bool>>();

            // k counts items across all batches, for the progress text.
            int k = 0;

            // An empty Items sequence means all items from Sage.
            if (!Items.Any())
                Items = new SageController().GetItems();

            // This log object is reused for the progress lines, and only EntityID and Value change
            // per item. Every progress AddSyncLog call therefore receives the same instance.
            var uxSyncLog = new UX_SD_SyncLogs
            {
                Key1 = "SHOP",
                Key2 = SyncGUID.ToString(),
                Entity = "Item",
                EntityID = String.Empty
            };

            // Counting enumerates the sequence once, and the batching below enumerates it again.
            int itemsCount = Items.Count();

            new ShopHelper().AddSyncLog(new UX_SD_SyncLogs
            {
                Key1 = "SHOP",
                Key2 = SyncGUID.ToString(),
                Entity = "Item",
                EntityID = String.Empty,
                Value = String.Format("A inicializar a sincronização de {0} artigos", itemsCount)
            }); ;

            // update sync time
            if (saveSettings)
            {
                eCommerce.Settings.Sync.ItemsSyncTime = DateTime.Now;
                eCommerce.SmartApp.Settings.SetLocalSetttings<List<SmartShop.Core.Models.Settings>>(eCommerce.SettingsList);
            }

            // MoreLinq's Batch(100) groups the items into chunks of up to 100. With 250 items the
            // chunks hold 100, 100 and 50, while k still runs from 1 to 250, so a progress line
            // reads, for example, (137/250).
            foreach (var iBatch in Items.Batch(100))
            {
                foreach (var i in iBatch)
                {
                    k++;

                    uxSyncLog.EntityID = i.ItemID.ToString();
                    uxSyncLog.Value = String.Format("Processing item {0} ({1}/{2})", i.ItemID.ToString(), k, itemsCount);

                    new ShopHelper().AddSyncLog(uxSyncLog);

                    bool create = false;

                    // ExistItem gets an empty shop id here, unlike the duplicate handler, which
                    // passes the stored Value. When Item1 is false, neither branch below runs, and
                    // the item is recorded as false with no shop change.
                    var ex = eCommerce.Store.ExistItem(i, string.Empty);

                    // Same decision as for families. Found and passing: PostItem(i, false, true,
                    // false, false). Found and failing: deleted, or posted with (false, false).
                    // Not found and passing: (true, true). Not found and failing: skipped, or
                    // posted with (true, false). This method always passes false for the last two
                    // arguments.
                    if (ex.Item1 && ex.Item2)
                    {
                        new ShopHelper().AddSyncLog(new UX_SD_SyncLogs
                        {
                            Key1 = "SHOP",
                            Key2 = SyncGUID.ToString(),
                            Entity = "Item",
                            EntityID = i.ItemID.ToString(),
                            Value = String.Format("O artigo {0} foi encontrado na loja online", i.ItemID.ToString())
                        });

                        // "is false" and "is true" both exclude null, so an item whose rule check
                        // failed falls through both tests untouched.
                        var itemCanBeProcessed = TryVerifyItemRules(i);

                        if (itemCanBeProcessed is false)
                        {
                            new ShopHelper().AddSyncLog(new UX_SD_SyncLogs
                            {
                                Key1 = "SHOP",
                                Key2 = SyncGUID.ToString(),
                                Entity = "Item",
                                EntityID = i.ItemID.ToString(),
                                Value = String.Format("O artigo {0} não cumpre com os requisitos", i.ItemID.ToString())
                            });

                            if (eCommerce.Settings.Export.Item.DeleteUponRuleViolation)
                            {
                                new ShopHelper().AddSyncLog(new UX_SD_SyncLogs
                                {
                                    Key1 = "SHOP",
                                    Key2 = SyncGUID.ToString(),
                                    Entity = "Item",
                                    EntityID = i.ItemID.ToString(),
                                    Value = String.Format("A eliminar o artigo {0} da loja online", i.ItemID.ToString())
                                });

                                // Deleting leaves create false, so the item is reported as not
                                // posted.
                                eCommerce.Store.DeleteItem(i, string.Empty);
                            }
                            else
                            {
                                new ShopHelper().AddSyncLog(new UX_SD_SyncLogs
                                {
                                    Key1 = "SHOP",
                                    Key2 = SyncGUID.ToString(),
                                    Entity = "Item",
                                    EntityID = i.ItemID.ToString(),
                                    Value = String.Format("A colocar o artigo {0} invisível na loja online", i.ItemID.ToString())
                                });

                                create = eCommerce.Store.PostItem(i, false, false, false, false);
                            }
                        }
                        else if (itemCanBeProcessed is true)
                        {
                            new ShopHelper().AddSyncLog(new UX_SD_SyncLogs
                            {
                                Key1 = "SHOP",
                                Key2 = SyncGUID.ToString(),
                                Entity = "Item",
                                EntityID = i.ItemID.ToString(),
                                Value = String.Format("A colocar o artigo {0} visível na loja online", i.ItemID.ToString())
                            });
                            create = eCommerce.Store.PostItem(i, false, true, false, false);
                        }
                    }
                    else if (ex.Item1 && !ex.Item2)
                    {
                        new ShopHelper().AddSyncLog(new UX_SD_SyncLogs
                        {
                            Key1 = "SHOP",
                            Key2 = SyncGUID.ToString(),
                            Entity = "Item",
                            EntityID = i?.ItemID.ToString(),
                            Value = String.Format("O artigo {0} não foi encontrado na loja online", i.ItemID.ToString())
                        });

                        var itemCanBeProcessed = TryVerifyItemRules(i);

                        if (itemCanBeProcessed is false)
                        {
                            new ShopHelper().AddSyncLog(new UX_SD_SyncLogs
                            {
                                Key1 = "SHOP",
                                Key2 = SyncGUID.ToString(),
                                Entity = "Item",
                                EntityID = i.ItemID.ToString(),
                                Value = String.Format("O artigo {0} não cumpre com os requisitos", i.ItemID.ToString())
                            });

                            // A failing item that is not in the shop is simply not sent when
                            // DeleteUponRuleViolation is set.
                            if (eCommerce.Settings.Export.Item.DeleteUponRuleViolation)
                            {
                                new ShopHelper().AddSyncLog(new UX_SD_SyncLogs
                                {
                                    Key1 = "SHOP",
                                    Key2 = SyncGUID.ToString(),
                                    Entity = "Item",
                                    EntityID = i.ItemID.ToString(),
                                    Value = String.Format("O artigo {0} não será enviado para a loja online", i.ItemID.ToString())
                                });
                            }
                            else
                            {
                                new ShopHelper().AddSyncLog(new UX_SD_SyncLogs
                                {
                                    Key1 = "SHOP",
                                    Key2 = SyncGUID.ToString(),
                                    Entity = "Item",
                                    EntityID = i.ItemID.ToString(),
                                    Value = String.Format("A criar o artigo {0} invisível na loja online", i.ItemID.ToString())
                                });

                                create = eCommerce.Store.PostItem(i, true, false, false, false);
                            }
                        }
                        else if (itemCanBeProcessed is true)
                        {
                            new ShopHelper().AddSyncLog(new UX_SD_SyncLogs
                            {
                                Key1 = "SHOP",
                                Key2 = SyncGUID.ToString(),
                                Entity = "Item",
                                EntityID = i.ItemID.ToString(),
                                Value = String.Format("A criar o artigo {0} visível na loja online", i.ItemID.ToString())
                            });

                            create = eCommerce.Store.PostItem(i, true, true, false, false);
                        }
                    }

                    itemResult.Add(new Tuple<string, bool>(i.ItemID, create));

                    // The reused log object is sent again, now with the finishing text.
                    uxSyncLog.Value = String.Format("Finished processing item {0}", i.ItemID.ToString());
                    new ShopHelper().AddSyncLog(uxSyncLog);
                }
            }

            return itemResult;
        }

        /// <summary>
        /// Bind Sage items with shop items
        /// </summary>
        public static List<Tuple<string, bool>> SyncBindItems(bool saveSettings = true)
        {
            // Binds Sage items to shop items when BindItems is on. Whether BindItemsSyncTime is
            // saved depends on saveSettings. When the method returns, the result is always a
            // single (empty, true) pair.
            if (eCommerce.Settings.Sync.BindItems)
            {
                // bind items only once
                eCommerce.Store.BindItems();

                if (saveSettings)
                {
                    eCommerce.Settings.Sync.BindItemsSyncTime = DateTime.Now;
                    eCommerce.SmartApp.Settings.SetLocalSetttings<List<SmartShop.Core.Models.Settings>>(eCommerce.SettingsList);
                }
            }

            List<Tuple<string, bool>> itemResult = new List<Tuple<string, bool>>();
            itemResult.Add(new Tuple<string, bool>(string.Empty, true));

            return itemResult;
        }

        /// <summary>
        /// Sync the stocks
        /// </summary>
        public static List<Tuple<string, bool>> SyncStocks(List<string> itemIDs = null, bool saveSettings = true, bool updateDocumentsLocalQuantity = true, bool updateStocksOld = true)
        {
            List<Tuple<string, bool>> result = new List<Tuple<string, bool>>();

            // Nothing runs unless one of the stock flags is on. The document quantity update
            // inside StocksCheck therefore also needs a stock flag.
            if (eCommerce.Settings.Sync.SyncStocks || eCommerce.Settings.Sync.SyncStocksV2)
            {
                StocksCheck(itemIDs, updateDocumentsLocalQuantity, updateStocksOld);

                // full stock is only done once at a certain time
                if (eCommerce.Settings.Sync.SyncStocksFull)
                {
                    // SyncStocksFull is cleared after the stock check, so a full stock sync
                    // happens once. The cleared flag is written to the local settings only when
                    // saveSettings is true.
                    eCommerce.Settings.Sync.SyncStocksFull = false;

                    if (saveSettings)
                    {
                        eCommerce.SmartApp.Settings.SetLocalSetttings<List<SmartShop.Core.Models.Settings>>(eCommerce.SettingsList);
                    }
                }
            }

            // Every requested ID is reported as true, whether or not stocks were updated. With
            // itemIDs null the list is empty.
            itemIDs?.ForEach(fe => { result.Add(new Tuple<string, bool>(fe, true)); });

            return result;
        }

        public static List<Tuple<string, bool>> SyncPrices(List<string> itemIDs = null, bool saveSettings = true, bool updateDocumentsLocalQuantity = true, bool updateStocksOld = true)
        {
            List<Tuple<string, bool>> result = new List<Tuple<string, bool>>();

            // Prices run when either price flag is on. The result reports each requested ID as
            // true, and a null itemIDs gives an empty list.
            if (eCommerce.Settings.Sync.SyncPrices || eCommerce.Settings.Sync.SyncPricesV2)
            {
                UpdatePrices(itemIDs);
            }

            itemIDs?.ForEach(fe => { result.Add(new Tuple<string, bool>(fe, true)); });

            return result;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Main method to check the existence of the created folders for photo copying and file saving
        /// </summary>
        public static void FolderExistenceCheck()
        {
            // The three paths come from settings: item images, family images and sync files.
            List<string> folders = new List<string>();
            folders.Add(eCommerce.Settings.Export.Item.ImagesFolderPath);
            folders.Add(eCommerce.Settings.Export.Family.ImagesFolderPath);
            folders.Add(eCommerce.Settings.Sync.FilesFolderPath);

            folders.ForEach(fe =>
            {
                // CreateDirectory also creates any missing parent folders. A null or empty path
                // fails the Exists test and makes CreateDirectory throw, which stops the remaining
                // folders and propagates to the caller.
                if (!Directory.Exists(fe))
                {
                    Directory.CreateDirectory(fe);
                }
            });

            return;
        }
    }
}
