/*
 * Runs one synchronisation between the Sage back office and the online store. The constructor
 * makes sure the configured folders exist, then Start loads shared data and runs each step that a
 * flag in eCommerce.Settings.Sync enables, in a fixed order. Two static properties carry state
 * between steps: SyncGUID, written as Key2 of the log entries of a run, and UXSDExtraData, the
 * extra data records that LoadData reads and StoreCheck compares against the store. The public
 * static Sync* methods can also be called on their own and return lists of (id, success) tuples,
 * but they log with SyncGUID, so LoadData or the constructor must have set it first. One-shot
 * flags are cleared and sync times stamped through SetLocalSetttings. StoreCheck, ColumnCheck and
 * SyncDocuments catch and log exceptions; the other steps let them propagate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VelvaTo.Core;
using VelvaTo.Core.Models;
using System.Net;
using VelvaTo.Core.Utilities;
using SmartShop.Core.Models;
using SmartShop.Core.HelpersNew;
using Newtonsoft.Json;
using VelvaTo.XD.Models.Sage;
using VelvaTo.XD.Utilities;
using MoreLinq;

namespace SmartShop.Core.ControllersNew
{
    /// <summary>
    /// Creating an instance runs a whole sync in the constructor, while the static members run
    /// single steps without an instance. Both properties are static, so every instance and every
    /// static caller in the process reads and overwrites the same run text and extra data list.
    /// </summary>
    public class SyncController : IDisposable
    {
        /// <summary>
        /// Extra data records read from Sage by LoadData. It stays null until LoadData has run, and
        /// StoreCheck reads it in both of its passes.
        /// </summary>
        public static List<UX_SD_ExtraDataModel> UXSDExtraData { get; set; }

        /// <summary>
        /// Text of the form "StoreID: &lt;id&gt;. SyncGUID: &lt;new guid&gt;". Most log entries of
        /// a run carry it as Key2, which groups them apart from other runs. The constructor and
        /// each LoadData call replace it with a new GUID.
        /// </summary>
        public static string SyncGUID { get; set; }

        /// <summary>
        /// Runs the entire sync synchronously. When the constructor returns, every enabled step has
        /// finished, or an uncaught exception from a step has escaped through here.
        /// </summary>
        public SyncController(IEnumerable<Family> Families, IEnumerable<Item> Items)
        {
            // Runs before any step, so later steps find the configured paths already present.
            FolderExistenceCheck();

            // Built from the configured store ID plus a freshly generated GUID, so two
            // constructions never share the same text.
            SyncGUID = $"StoreID: {eCommerce.Settings.StoreID.ToString()}. SyncGUID: {Guid.NewGuid()}";

            // Start calls LoadData, which builds another SyncGUID, so the log entries of this run
            // carry that later value.
            Start(Families, Items);
        }

        /// <summary>
        /// Writes one sync log entry that copies the record's Key1, Key2, Entity and EntityID, with
        /// a duplicate-record message. The record itself is not changed.
        /// </summary>
        private static void ExtraDataCheckFamily(UX_SD_ExtraDataModel fe)
        {
            ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
            {
                Key1 = fe.Key1,
                Key2 = fe.Key2,
                Entity = fe.Entity,
                EntityID = fe.EntityID,
                Value = "Extra data record duplicated"
            });
        }

        /// <summary>
        /// Writes the same entry as ExtraDataCheckFamily, with the same duplicate message, for the
        /// record it is given.
        /// </summary>
        private static void ExtraDataCheckItem(UX_SD_ExtraDataModel fe)
        {
            ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
            {
                Key1 = fe.Key1,
                Key2 = fe.Key2,
                Entity = fe.Entity,
                EntityID = fe.EntityID,
                Value = "Extra data record duplicated"
            });
        }

        /// <summary>
        /// Copies the same four keys but logs an empty-value message instead of the duplicate
        /// message.
        /// </summary>
        private static void ExtraDataCheckItemEmptyItem(UX_SD_ExtraDataModel fe)
        {
            ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
            {
                Key1 = fe.Key1,
                Key2 = fe.Key2,
                Entity = fe.Entity,
                EntityID = fe.EntityID,
                Value = "Extra data record value empty"
            });
        }

        /// <summary>
        /// ExtraData checks
        /// </summary>
        private static void ExtraDataCheck()
        {
        }

        /// <summary>
        /// Check if the quantities on store match the ones on Sage
        /// </summary>
        private static void StocksCheck(List<string> itemIDs = null, bool updateDocumentsLocalQuantity = true, bool updateStocksOld = true)
        {
            // Document local quantities are refreshed first whenever either documents flag is set,
            // and only then are stocks sent. With both stock flags on, UpdateStocks and
            // UpdateStocksV2 both run, in that order.
            if (eCommerce.Settings.Sync.SyncDocuments || eCommerce.Settings.Sync.SyncDocumentsV2) eCommerce.Store.UpdateDocumentsLocalQuantity();

            if (eCommerce.Settings.Sync.SyncStocks)
            {
                eCommerce.Store.UpdateStocks();
            }

            if (eCommerce.Settings.Sync.SyncStocksV2)
            {
                eCommerce.Store.UpdateStocksV2(false, null, null);
            }
        }

        /// <summary>
        /// Either or both price routines run, depending on the two flags. With both flags set,
        /// UpdatePrices runs before UpdatePricesV2. Start calls this only when at least one flag is
        /// set.
        /// </summary>
        private void UpdatePrices()
        {
            if (eCommerce.Settings.Sync.SyncPrices) eCommerce.Store.UpdatePrices();


            if (eCommerce.Settings.Sync.SyncPricesV2) eCommerce.Store.UpdatePricesV2();
        }

        /// <summary>
        /// Reconciles the store with the extra data in two passes. The first deletes store items
        /// that have no matching extra data record. The second updates, through ShopHelper, extra
        /// data records for this store whose item the store no longer has. UXSDExtraData must
        /// already be loaded by LoadData. One try block covers both passes, so the first exception
        /// stops every remaining check; it is logged, and the finally block still writes the end
        /// entry.
        /// </summary>
        private void StoreCheck()
        {
            try
            {
                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                {
                    Key1 = "SHOP",
                    Key2 = SyncGUID.ToString(),
                    Entity = String.Empty,
                    EntityID = String.Empty,
                    Value = "StoreCheck start"
                });

                // First pass: each item ID that the store reports is looked up in the extra data.
                foreach (var idStore in eCommerce.Store.GetItems())
                {
                    ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                    {
                        Key1 = "SHOP",
                        Key2 = SyncGUID.ToString(),
                        Entity = String.Empty,
                        EntityID = String.Empty,
                        Value = "Item idStore check in extra data"
                    });

                    // A match needs Entity "item", Key1 "shop" and Value equal to the store ID,
                    // all compared through ToLower. For example, a record with Entity "Item", Key1
                    // "SHOP" and Value "ab12" matches store item "AB12". Key2 is not compared in
                    // this pass.
                    if (UXSDExtraData.Where(w => w.Entity.ToLower() == "item" && w.Key1.ToLower() == "shop" && w.Value.ToLower() == idStore.ToLower()).FirstOrDefault() == null)
                    {
                        ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                        {
                            Key1 = "SHOP",
                            Key2 = SyncGUID.ToString(),
                            Entity = String.Empty,
                            EntityID = String.Empty,
                            Value = "Item " + idStore + " not found in extra data. Delete in shop"
                        });

                        // The boolean result only changes the wording of the next log entry. A
                        // failed delete does not stop the loop.
                        var result = eCommerce.Store.DeleteItemShop(idStore);

                        ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                        {
                            Key1 = "SHOP",
                            Key2 = SyncGUID.ToString(),
                            Entity = String.Empty,
                            EntityID = String.Empty,
                            Value = "Item " + idStore + " " + (result ? String.Empty : "not") + " deleted from shop"
                        });
                    }
                    else
                    {
                        ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                        {
                            Key1 = "SHOP",
                            Key2 = SyncGUID.ToString(),
                            Entity = String.Empty,
                            EntityID = String.Empty,
                            Value = "Item " + idStore + " found in extra data"
                        });
                    }
                }

                // Second pass: only item/shop records whose Key2 exactly equals the configured
                // StoreID as text are checked, so records belonging to other stores are left
                // alone. ForEach here is the MoreLinq extension on the filtered sequence.
                UXSDExtraData.Where(w => w.Entity.ToLower() == "item" && w.Key1.ToLower() == "shop" && w.Key2 == eCommerce.Settings.StoreID.ToString()).ForEach((fe) =>
                {
                    ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                    {
                        Key1 = "SHOP",
                        Key2 = SyncGUID.ToString(),
                        Entity = String.Empty,
                        EntityID = String.Empty,
                        Value = "Item " + fe.EntityID + " check in shop"
                    });

                    // The record's EntityID is first resolved to a Sage item, which is then looked
                    // up in the store. A null answer sends the record down the removal path.
                    if (eCommerce.Store.GetItem(SageController.GetItemById(fe.EntityID)) == null)
                    {
                        ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                        {
                            Key1 = "SHOP",
                            Key2 = SyncGUID.ToString(),
                            Entity = String.Empty,
                            EntityID = String.Empty,
                            Value = "Item " + fe.EntityID + " not found in shop. Delete in extra data"
                        });

                        // Changes the extra data record through ShopHelper with the flags shown.
                        // The meaning of those flags is defined in ShopHelper.
                        ShopHelper.UpdateUXSDExtraDataRecord(fe, true, true, true, false, false);

                        ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                        {
                            Key1 = "SHOP",
                            Key2 = SyncGUID.ToString(),
                            Entity = String.Empty,
                            EntityID = String.Empty,
                            Value = "Item " + fe.EntityID + " deleted from extra data"
                        });
                    }
                    else
                    {
                        ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                        {
                            Key1 = "SHOP",
                            Key2 = SyncGUID.ToString(),
                            Entity = String.Empty,
                            EntityID = String.Empty,
                            Value = "Item " + fe.EntityID + " found in shop"
                        });
                    }
                });
            }
            catch (Exception ex)
            {
                // Only the first inner exception's message is logged. Deeper nested exceptions are
                // not recorded.
                var innerMsg = ex.InnerException != null ? ex.InnerException.Message : String.Empty;

                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                {
                    Key1 = "SHOP",
                    Key2 = SyncGUID.ToString(),
                    Entity = String.Empty,
                    EntityID = String.Empty,
                    Value = "StoreCheck . Message: " + ex.Message + ". InnerException: " + innerMsg
                });
            }
            finally
            {
                // Runs whether the passes finished or were cut short, so each start entry gets a
                // matching end entry.
                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                {
                    Key1 = "SHOP",
                    Key2 = SyncGUID.ToString(),
                    Entity = String.Empty,
                    EntityID = String.Empty,
                    Value = "StoreCheck end"
                });
            }
        }

        /// <summary>
        /// Adds four columns to the UX_SD_ExtraData table when they are missing: Reserves,
        /// DtAltItemSellingPrices, DtAltStock and UpdateStockExtraData. Each statement counts the
        /// column in INFORMATION_SCHEMA for the current database (DATABASE()) and alters the table
        /// only when the count is zero. Each column has its own try block, so a failure on one
        /// column is logged and the next is still attempted.
        /// </summary>
        private static void ColumnCheck()
        {
            try
            {
                // The ALTER is held as text and run through PREPARE/EXECUTE. When the column
                // already exists, the prepared text is just SELECT 1, so the table is not touched.
                // The column is INT NOT NULL DEFAULT 0, so existing rows get 0.
                new SQLUtility(eCommerce.SmartApp)
                    .ExecuteCommand(@"
                    SET @col_exists = (SELECT COUNT(*)
                        FROM INFORMATION_SCHEMA.COLUMNS
                        WHERE TABLE_NAME = 'UX_SD_ExtraData'
                        AND TABLE_SCHEMA = DATABASE()
                        AND COLUMN_NAME = 'Reserves');

                    SET @sql = IF(@col_exists = 0,
                        'ALTER TABLE UX_SD_ExtraData ADD COLUMN Reserves INT NOT NULL DEFAULT 0',
                        'SELECT 1');
                    PREPARE stmt FROM @sql;
                    EXECUTE stmt;
                    DEALLOCATE PREPARE stmt;", 15);
            }
            catch (Exception ex)
            {
                // LoadData assigns SyncGUID before calling this, so the error entry carries the
                // current run's Key2.
                var innerMsg = ex.InnerException != null ? ex.InnerException.Message : String.Empty;

                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                {
                    Key1 = "SHOP",
                    Key2 = SyncGUID.ToString(),
                    Entity = String.Empty,
                    EntityID = String.Empty,
                    Value = "StocksCheckReservesColumn error. Message: " + ex.Message + ". InnerException: " + innerMsg
                });
            }

            #region Prices

            try
            {
                // Adds DtAltItemSellingPrices as DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP, so
                // existing rows receive the time at which the column was added.
                new SQLUtility(eCommerce.SmartApp)
                    .ExecuteCommand(@"
                    SET @col_exists = (SELECT COUNT(*)
                        FROM INFORMATION_SCHEMA.COLUMNS
                        WHERE TABLE_NAME = 'UX_SD_ExtraData'
                        AND TABLE_SCHEMA = DATABASE()
                        AND COLUMN_NAME = 'DtAltItemSellingPrices');

                    IF @col_exists = 0 THEN
                        ALTER TABLE UX_SD_ExtraData
                        ADD COLUMN DtAltItemSellingPrices DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP;
                    END IF;
                ", 15);
            }
            catch (Exception ex)
            {
                var innerMsg = ex.InnerException != null ? ex.InnerException.Message : String.Empty;

                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                {
                    Key1 = "SHOP",
                    Key2 = SyncGUID.ToString(),
                    Entity = String.Empty,
                    EntityID = String.Empty,
                    Value = "UpdatePricesDtAltItemSellingPricesColumn error. Message: " + ex.Message + ". InnerException: " + innerMsg
                });
            }

            #endregion

            #region Stock

            try
            {
                // Follows the same pattern for DtAltStock, using the same type and default.
                new SQLUtility(eCommerce.SmartApp)
                    .ExecuteCommand(@"
                    SET @col_exists = (SELECT COUNT(*)
                        FROM INFORMATION_SCHEMA.COLUMNS
                        WHERE TABLE_NAME = 'UX_SD_ExtraData'
                        AND TABLE_SCHEMA = DATABASE()
                        AND COLUMN_NAME = 'DtAltStock');

                    IF @col_exists = 0 THEN
                        ALTER TABLE UX_SD_ExtraData
                        ADD COLUMN DtAltStock DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP;
                    END IF;
                ", 15);
            }
            catch (Exception ex)
            {
                var innerMsg = ex.InnerException != null ? ex.InnerException.Message : String.Empty;

                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                {
                    Key1 = "SHOP",
                    Key2 = SyncGUID.ToString(),
                    Entity = String.Empty,
                    EntityID = String.Empty,
                    Value = "UpdateStockDtAlTStockColumn error. Message: " + ex.Message + ". InnerException: " + innerMsg
                });
            }

            #endregion

            #region Shared fields

            try
            {
                // UpdateStockExtraData is added as BOOLEAN NOT NULL DEFAULT FALSE, so existing
                // rows start out false.
                new SQLUtility(eCommerce.SmartApp)
                    .ExecuteCommand(@"
                    SET @col_exists = (SELECT COUNT(*)
                        FROM INFORMATION_SCHEMA.COLUMNS
                        WHERE TABLE_NAME = 'UX_SD_ExtraData'
                        AND TABLE_SCHEMA = DATABASE()
                        AND COLUMN_NAME = 'UpdateStockExtraData');

                    IF @col_exists = 0 THEN
                        ALTER TABLE UX_SD_ExtraData
                        ADD COLUMN UpdateStockExtraData BOOLEAN NOT NULL DEFAULT FALSE;
                    END IF;
                ", 15);
            }
            catch (Exception ex)
            {
                var innerMsg = ex.InnerException != null ? ex.InnerException.Message : String.Empty;

                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                {
                    Key1 = "SHOP",
                    Key2 = SyncGUID.ToString(),
                    Entity = String.Empty,
                    EntityID = String.Empty,
                    Value = "UpdateStockDtAlTStockColumn error. Message: " + ex.Message + ". InnerException: " + innerMsg
                });
            }

            #endregion
        }


        /// <summary>
        /// When no document states are configured for import, NumberOfDay is set to -1 and
        /// DocumentState takes the general DocumentStatus value. The change is made on the
        /// in-memory settings and is not saved here.
        /// </summary>
        private static void SettingsCheck()
        {
            //Change settings
            if (eCommerce.Settings.Import.Store.DocumentToImport.DocumentState.Count == 0)
            {
                eCommerce.Settings.Import.Store.DocumentToImport.NumberOfDay = -1;
                eCommerce.Settings.Import.Store.DocumentToImport.DocumentState = eCommerce.Settings.Import.Store.DocumentStatus;
            }
        }

        /// <summary>
        /// Loads initial data
        /// </summary>
        public static void LoadData(bool extraDataCheck = true)
        {
            // Must come first, because ColumnCheck's error entries and all later logging read
            // SyncGUID.
            SyncGUID = $"StoreID: {eCommerce.Settings.StoreID.ToString()}. SyncGUID: {Guid.NewGuid()}";

            // The columns are ensured before the extra data is read further down in this method.
            ColumnCheck();

            //We start by verifying the extra data and optionally changing it
            if (extraDataCheck)
            {
                ExtraDataCheck();
            }

            SettingsCheck();

            // Fills the shared static list that StoreCheck uses. Each LoadData call replaces it
            // with a fresh read.
            UXSDExtraData = SageController.GetUXSDExtraData();

            // The store loads its own data last, after the settings adjustment above.
            eCommerce.Store.LoadData();
        }

        /// <summary>
        /// Runs in this order: load data, store check, item binding, families, extra data, items,
        /// documents, documents V2, stocks and prices. Each flag is read at the moment its step is
        /// reached. An exception from a step without its own catch ends Start at that point, and
        /// the later steps do not run.
        /// </summary>
        public void Start(IEnumerable<Family> Families, IEnumerable<Item> Items)
        {
            // Must run before StoreCheck, which reads UXSDExtraData, a list that stays null until
            // LoadData fills it.
            LoadData();

            if (eCommerce.Settings.Sync.SyncStoreCheck)
            {
                StoreCheck();

                // One-shot flag. It is cleared right after the check, and the save on the next
                // line stores the change, so later runs skip the check until the flag is set
                // again.
                eCommerce.Settings.Sync.SyncStoreCheck = false;

                eCommerce.SmartApp.Settings.SetLocalSetttings(eCommerce.SettingsList);
            }

            //Bind items and combinations
            SyncBindItems(true);

            // Families are handled before extra data and items.
            if (eCommerce.Settings.Sync.SyncFamilies)
            {
                // An empty Families argument makes the step read every family from Sage. A
                // non-empty one limits the step to the families given.
                if (!Families.Any()) Families = new SageController().GetFamilies();

                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                {
                    Key1 = "SHOP",
                    Key2 = SyncGUID.ToString(),
                    Entity = "Family",
                    EntityID = String.Empty,
                    Value = $"A inicializar a sincronização de {Families.Count()} famílias"
                });

                // The time is stamped and saved before the loop, so it records when the step
                // started. It stays saved even if a family later throws.
                eCommerce.Settings.Sync.FamiliesSyncTime = DateTime.Now;

                eCommerce.SmartApp.Settings.SetLocalSetttings(eCommerce.SettingsList);

                // Each family falls into one of four cases. Found and valid: posted visible. Found
                // and invalid: deleted, or posted invisible. Missing and valid: created visible.
                // Missing and invalid: skipped, or created invisible. PostFamily's second argument
                // is true only for families not yet in the store, and its third only for families
                // that pass the rules.
                foreach (var family in Families)
                {
                    // The answer from ExistFamily decides between updating an existing family and
                    // creating a new one.
                    if (eCommerce.Store.ExistFamily(family))
                    {
                        ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                        {
                            Key1 = "SHOP",
                            Key2 = SyncGUID.ToString(),
                            Entity = "Family",
                            EntityID = family.FamilyID.ToString(),
                            Value = $"A família {family.FamilyID} - {family.Description} foi encontrada na loja online"
                        });

                        // The rules are checked in both branches, and their result alone decides
                        // between the visible path and the rule-violation path.
                        if (!SageController.VerifyFamilyRules(family))
                        {
                            ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                            {
                                Key1 = "SHOP",
                                Key2 = SyncGUID.ToString(),
                                Entity = "Family",
                                EntityID = family.FamilyID.ToString(),
                                Value = $"A família {family.FamilyID} - {family.Description} não cumpre com os requisitos"
                            });

                            // DeleteUponRuleViolation chooses between removing the family from the
                            // store and keeping it there as invisible.
                            if (eCommerce.Settings.Export.Family.DeleteUponRuleViolation)
                            {
                                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                                {
                                    Key1 = "SHOP",
                                    Key2 = SyncGUID.ToString(),
                                    Entity = "Family",
                                    EntityID = family.FamilyID.ToString(),
                                    Value = $"A eliminar a família {family.FamilyID} - {family.Description} da loja online"
                                });

                                eCommerce.Store.DeleteFamily(family);
                            }
                            else
                            {
                                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                                {
                                    Key1 = "SHOP",
                                    Key2 = SyncGUID.ToString(),
                                    Entity = "Family",
                                    EntityID = family.FamilyID.ToString(),
                                    Value = $"A colocar a família {family.FamilyID} - {family.Description} invisível na loja online"
                                });

                                eCommerce.Store.PostFamily(family, false, false);
                            }
                        }
                        else
                        {
                            ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                            {
                                Key1 = "SHOP",
                                Key2 = SyncGUID.ToString(),
                                Entity = "Family",
                                EntityID = family.FamilyID.ToString(),
                                Value = $"A colocar a família {family.FamilyID} - {family.Description} visível na loja online"
                            });

                            eCommerce.Store.PostFamily(family, false, true);
                        }
                    }
                    else
                    {
                        ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                        {
                            Key1 = "SHOP",
                            Key2 = SyncGUID.ToString(),
                            Entity = "Family",
                            EntityID = family.FamilyID.ToString(),
                            Value = $"A família {family.FamilyID} - {family.Description} não foi encontrada na loja online"
                        });

                        // For a family not yet in the store, the same rule check decides whether
                        // the family is created at all.
                        if (!SageController.VerifyFamilyRules(family))
                        {
                            ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                            {
                                Key1 = "SHOP",
                                Key2 = SyncGUID.ToString(),
                                Entity = "Family",
                                EntityID = family.FamilyID.ToString(),
                                Value = $"A família {family.FamilyID} - {family.Description} não cumpre com os requisitos"
                            });

                            if (eCommerce.Settings.Export.Family.DeleteUponRuleViolation)
                            {
                                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                                {
                                    Key1 = "SHOP",
                                    Key2 = SyncGUID.ToString(),
                                    Entity = "Family",
                                    EntityID = family.FamilyID.ToString(),
                                    Value = $"A família {family.FamilyID} - {family.Description} não será enviada para a loja online"
                                });
                                // Nothing is sent for this family, and continue moves straight on
                                // to the next one.
                                continue;
                            }
                            else
                            {
                                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                                {
                                    Key1 = "SHOP",
                                    Key2 = SyncGUID.ToString(),
                                    Entity = "Family",
                                    EntityID = family.FamilyID.ToString(),
                                    Value = $"A criar a família {family.FamilyID} - {family.Description} invisível na loja online"
                                });

                                eCommerce.Store.PostFamily(family, true, false);
                            }
                        }
                        else
                        {
                            ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                            {
                                Key1 = "SHOP",
                                Key2 = SyncGUID.ToString(),
                                Entity = "Family",
                                EntityID = family.FamilyID.ToString(),
                                Value = $"A criar a família {family.FamilyID} - {family.Description} visível na loja online"
                            });

                            eCommerce.Store.PostFamily(family, true, true);
                        }
                    }
                }
            }

            // Runs after families and before items.
            if (eCommerce.Settings.Sync.SyncExtraData)
            {
                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                {
                    Key1 = "SHOP",
                    Key2 = SyncGUID.ToString(),
                    Entity = "ExtraData",
                    EntityID = String.Empty,
                    Value = "A inicializar a sincronização da extra data"
                });

                // Only extra data definitions flagged RunAtMainExtraDataExecution are handled in
                // this main run.
                foreach (var ed in eCommerce.Settings.ExtraData.Where(w => w.RunAtMainExtraDataExecution))
                {
                    var values = SageController.GetExtraDataValues(ed);

                    // A definition for which Sage returns no list at all is skipped without a log
                    // entry.
                    if (values == null) continue;

                    // Posted only when at least one value has text. For example, ["", " "] is
                    // skipped, while ["", "x"] is posted with both values.
                    if (!values.Any(v => !String.IsNullOrWhiteSpace(v))) continue;

                    eCommerce.Store.PostExtraData(ed, values);
                }

                // Unlike the family and item times, this stamp is taken after the loop, so it
                // records when the extra data finished.
                eCommerce.Settings.Sync.ExtraDataSyncTime = DateTime.Now;

                eCommerce.SmartApp.Settings.SetLocalSetttings(eCommerce.SettingsList);
            }

            if (eCommerce.Settings.Sync.SyncItems)
            {
                // The default saveSettings of true makes SyncItems stamp and save ItemsSyncTime.
                SyncItems(Items);
            }

            // Both documents routines run in one pass if both flags are set. This one logs and
            // calls PostDocuments, while the V2 routine imports each order into Sage through
            // SyncDocuments.
            if (eCommerce.Settings.Sync.SyncDocuments)
            {
                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                {
                    Key1 = "SHOP",
                    Key2 = SyncGUID.ToString(),
                    Entity = "Document",
                    EntityID = String.Empty,
                    Value = "A inicializar a sincronização dos documentos"
                });

                eCommerce.Store.PostDocuments();
            }

            if (eCommerce.Settings.Sync.SyncDocumentsV2)
            {
                SyncDocuments();
            }

            // Called without a flag check here, because SyncStocks checks SyncStocks and
            // SyncStocksV2 itself and does nothing when both are off.
            SyncStocks();

            // The outer check repeats UpdatePrices' own flags, and either one of them lets the
            // call through.
            if (eCommerce.Settings.Sync.SyncPrices || eCommerce.Settings.Sync.SyncPricesV2) UpdatePrices();
        }

        /// <summary>
        /// Imports store orders into Sage one at a time and tags each order in the store with the
        /// outcome. Returns one (contract reference, success) tuple per document, in the order
        /// GetDocumentsV2 returned them.
        /// </summary>
        public static List<Tuple<string, bool>> SyncDocuments(List<string> orderIds = null)
        {
            var result = new List<Tuple<string, bool>>();

            ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
            {
                Key1 = "SHOP",
                Key2 = SyncGUID.ToString(),
                Entity = "Document",
                EntityID = String.Empty,
                Value = "A inicializar a sincronização dos documentos"
            });

            // Collects the item ID of each line of an imported document once, but only when
            // RecalculateStock is set.
            var recalculateStockItems = new List<RecalculateStockItem>();

            // orderIds is passed on exactly as given, including null.
            var ordersSortedByDate = eCommerce.Store.GetDocumentsV2(orderIds);

            foreach (var doc in ordersSortedByDate)
            {
                // statusOk becomes true only when the document was imported or answered with HTTP
                // Found. tagOk becomes false only when an exception is thrown. Together they
                // choose the tag in the finally block.
                var statusOk = false;
                var tagOk = true;

                try
                {
                    //Prepare transaction
                    var transactionPrepareResult = eCommerce.SmartApp.SageControllers.ItemTransaction.PostPrepare(doc.ItemTransaction, doc.Supplier, doc.Customer, doc.PartyOrganizationName, doc.PartyAddressLine1, doc.PartyAddressLine2, doc.PartyPostalCode, doc.PartyFederalTaxID, doc.PaymentDiscountPercent1, doc.TotalAmount, 1, eCommerce.Settings.Import.Sage.UseForeignTaxRate, true, eCommerce.Settings.Import.Sage.ReplaceSKUByItemIDViaPOSIdentity, eCommerce.Settings.Import.Sage.CreateNonExistingItems, eCommerce.Settings.Import.Sage.PatchCustomer, eCommerce.Settings.Import.Sage.PatchSupplier, eCommerce.Settings.Import.Sage.ActionPrint, eCommerce.Settings.Import.Sage.DoNotUseForeignTaxRateAndIgnoreVAT);

                    // Only a transaction whose preparation answered OK goes on to the import. Its
                    // Data holds the transaction as JSON, which is deserialized back into an
                    // ItemTransaction for PostItemTransaction.
                    if (transactionPrepareResult.Status == HttpStatusCode.OK)
                    {
                        ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                        {
                            Key1 = "SHOP",
                            Key2 = SyncGUID.ToString(),
                            Entity = "Document",
                            EntityID = doc.ItemTransaction.ContractReferenceNumber,
                            Value = $"Preparation ok {doc.ItemTransaction.ContractReferenceNumber}."
                        });

                        var importResponse = eCommerce.SmartApp.SageControllers.ItemTransaction.PostItemTransaction(JsonConvert.DeserializeObject<ItemTransaction>(transactionPrepareResult.Data), true);

                        // On success the log shows TransDocument, TransSerial and TransDocNumber;
                        // for example, "FT", "A" and 125 become "FT A/125". On failure, Data is
                        // cast to string and logged as the reason.
                        var importResult = importResponse.Status == HttpStatusCode.OK
                            ? importResponse.Data.TransDocument + " " + importResponse.Data.TransSerial + "/" + importResponse.Data.TransDocNumber
                            : (string)importResponse.Data;

                        ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                        {
                            Key1 = "SHOP",
                            Key2 = SyncGUID.ToString(),
                            Entity = "Document",
                            EntityID = doc.ItemTransaction.ContractReferenceNumber,
                            Value = $"Import {(importResponse.Status == HttpStatusCode.OK ? String.Empty : "not ")}ok. {doc.ItemTransaction.ContractReferenceNumber}. {importResult}"
                        });

                        // Stock recalculation candidates are gathered only when the import
                        // answered OK and RecalculateStock is on. A Found answer counts as success
                        // below but adds no items here.
                        if (importResponse.Status == HttpStatusCode.OK && eCommerce.Settings.Import.Sage.RecalculateStock)
                        {
                            foreach (var item in doc.ItemTransaction.Details)
                            {
                                // Skips an item already in the list, so an item that appears on
                                // several lines or documents is added only once. For example,
                                // lines A, B, A give the entries A and B.
                                if (!recalculateStockItems.Where(x => x.ItemID == item.ItemID).Count().Equals(0)) continue;
                                recalculateStockItems.Add(new RecalculateStockItem { ItemID = item.ItemID });
                            }
                        }

                        // Set as the last statement of this branch, so an exception anywhere
                        // earlier leaves statusOk false.
                        statusOk = importResponse.Status == HttpStatusCode.OK || importResponse.Status == HttpStatusCode.Found;
                    }
                    else
                    {
                        ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                        {
                            Key1 = "SHOP",
                            Key2 = SyncGUID.ToString(),
                            Entity = "Document",
                            EntityID = doc.ItemTransaction.ContractReferenceNumber,
                            Value = $"Preparation not ok {doc.ItemTransaction.ContractReferenceNumber}. " + (string)transactionPrepareResult.Data
                        });

                        // A Found answer at preparation also counts as success. The document is
                        // then tagged OnSage without PostItemTransaction being called.
                        if (transactionPrepareResult.Status == HttpStatusCode.Found) statusOk = true;
                    }
                }
                catch (Exception ex)
                {
                    var innerMsg = ex.InnerException != null ? ex.InnerException.Message : String.Empty;

                    // Marks the document for an "Error" tag. statusOk is still false here, because
                    // it is only assigned at the end of each branch.
                    tagOk = false;

                    // This entry's Key2 is String.Empty rather than SyncGUID, and it does not name
                    // the document.
                    ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                    {
                        Key1 = "SHOP",
                        Key2 = String.Empty,
                        Entity = String.Empty,
                        EntityID = String.Empty,
                        Value = "SyncDocumentsV2 error. Error: " + ex.Message + ". InnerException: " + innerMsg + "."
                    });
                }
                finally
                {
                    // Tagging works as follows. Imported, or a Found answer: tagged "OnSage".
                    // Exception: tagged "Error". Any other status with no exception: no tag, and
                    // the order is left as it was in the store. SyncDocumentsDisableTagging is
                    // passed through to TagDocument.
                    if (statusOk || !tagOk) eCommerce.Store.TagDocument(doc.ExternalID, statusOk ? "OnSage" : "Error", doc.ExternalObject, eCommerce.Settings.Sync.SyncDocumentsDisableTagging);
                    // Runs for every document, so the result has one entry per fetched document,
                    // even when an exception was thrown.
                    result.Add(new Tuple<string, bool>(doc.ItemTransaction.ContractReferenceNumber, statusOk));
                }
            }

            return result;
        }

        /// <summary>
        /// Sends Sage items to the store one by one and returns one (ItemID, posted) tuple per
        /// item. The flag is PostItem's result, and it stays false whenever nothing was posted,
        /// including when the item was deleted from the store.
        /// </summary>
        public static List<Tuple<string, bool>> SyncItems(IEnumerable<Item> Items, bool saveSettings = true)
        {
            var result = new List<Tuple<string, bool>>();
            // Running position across all batches, used only in the progress text.
            var actualItem = 0;

            // An empty Items argument falls back to every item that Sage returns.
            if (!Items.Any()) Items = new SageController().GetItems();


            // This single log object is reused for the start and finish entries of every item.
            // EntityID and Value are overwritten each time, and AddSyncLog receives the same
            // object on each call.
            var log = new UX_SD_SyncLogsModel
            {
                Key1 = "SHOP",
                Key2 = SyncGUID.ToString(),
                Entity = "Item",
                EntityID = String.Empty
            };

            // Total used in the progress text. For example, the 137th of 250 items is logged as
            // "(137/250)".
            var itemsCount = Items.Count();

            ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
            {
                Key1 = "SHOP",
                Key2 = SyncGUID.ToString(),
                Entity = "Item",
                EntityID = String.Empty,
                Value = $"A inicializar a sincronização de {itemsCount} artigos"
            });

            // saveSettings false lets callers sync items without stamping and saving
            // ItemsSyncTime.
            if (saveSettings)
            {
                eCommerce.Settings.Sync.ItemsSyncTime = DateTime.Now;

                eCommerce.SmartApp.Settings.SetLocalSetttings(eCommerce.SettingsList);
            }

            // MoreLinq's Batch splits the items into groups of 100, so 250 items give groups of
            // 100, 100 and 50. Each item is still handled individually, so the grouping does not
            // change the result.
            foreach (var currItems in Items.Batch(100))
            {
                foreach (var item in currItems)
                {
                    actualItem++;

                    log.EntityID = item.ItemID.ToString();

                    log.Value = $"Processing item {item.ItemID} ({actualItem}/{itemsCount})";

                    ShopHelper.AddSyncLog(log);

                    var postExportResult = false;
                    // ExistItem returns two flags. The update branch needs both to be true, and
                    // the create branch needs Item1 true and Item2 false. With Item1 false neither
                    // branch runs, and the item is recorded as not posted.
                    var foundItemResult = eCommerce.Store.ExistItem(item);

                    // The item is read again from Sage by ID, and that copy, not the incoming
                    // Item, is checked against the rules and posted.
                    var itemSage = SageController.GetItemById(item.ItemID);

                    if (foundItemResult.Item1 && foundItemResult.Item2)
                    {
                        ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                        {
                            Key1 = "SHOP",
                            Key2 = SyncGUID.ToString(),
                            Entity = "Item",
                            EntityID = item.ItemID.ToString(),
                            Value = $"O artigo {item.ItemID} foi encontrado na loja online"
                        });

                        // A new SageController is created for each rule check.
                        if (!new SageController().VerifyItemRules(itemSage))
                        {
                            ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                            {
                                Key1 = "SHOP",
                                Key2 = SyncGUID.ToString(),
                                Entity = "Item",
                                EntityID = item.ItemID.ToString(),
                                Value = $"O artigo {item.ItemID} não cumpre com os requisitos"
                            });

                            // DeleteUponRuleViolation chooses between removing the item from the
                            // store and keeping it as invisible.
                            if (eCommerce.Settings.Export.Item.DeleteUponRuleViolation)
                            {
                                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                                {
                                    Key1 = "SHOP",
                                    Key2 = SyncGUID.ToString(),
                                    Entity = "Item",
                                    EntityID = item.ItemID.ToString(),
                                    Value = $"A eliminar o artigo {item.ItemID} da loja online"
                                });

                                // The delete result is not kept, so postExportResult stays false
                                // for a deleted item.
                                eCommerce.Store.DeleteItem(itemSage);
                            }
                            else
                            {
                                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                                {
                                    Key1 = "SHOP",
                                    Key2 = SyncGUID.ToString(),
                                    Entity = "Item",
                                    EntityID = item.ItemID.ToString(),
                                    Value = $"A colocar o artigo {item.ItemID} invisível na loja online"
                                });

                                // PostItem's second argument is false for items already in the
                                // store and true for new ones. The third is true only when the
                                // rules pass.
                                postExportResult = eCommerce.Store.PostItem(itemSage, false, false);
                            }
                        }
                        else
                        {
                            ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                            {
                                Key1 = "SHOP",
                                Key2 = SyncGUID.ToString(),
                                Entity = "Item",
                                EntityID = item.ItemID.ToString(),
                                Value = $"A colocar o artigo {item.ItemID} visível na loja online"
                            });

                            postExportResult = eCommerce.Store.PostItem(itemSage, false, true);
                        }
                    }
                    else if (foundItemResult.Item1 && !foundItemResult.Item2)
                    {
                        ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                        {
                            Key1 = "SHOP",
                            Key2 = SyncGUID.ToString(),
                            Entity = "Item",
                            EntityID = item.ItemID.ToString(),
                            Value = $"O artigo {item.ItemID} não foi encontrado na loja online"
                        });

                        if (!new SageController().VerifyItemRules(itemSage))
                        {
                            ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                            {
                                Key1 = "SHOP",
                                Key2 = SyncGUID.ToString(),
                                Entity = "Item",
                                EntityID = item.ItemID.ToString(),
                                Value = $"O artigo {item.ItemID} não cumpre com os requisitos"
                            });

                            // With DeleteUponRuleViolation set, a missing item that breaks the
                            // rules is neither created nor deleted, and its result stays false.
                            if (eCommerce.Settings.Export.Item.DeleteUponRuleViolation)
                            {
                                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                                {
                                    Key1 = "SHOP",
                                    Key2 = SyncGUID.ToString(),
                                    Entity = "Item",
                                    EntityID = item.ItemID.ToString(),
                                    Value = $"O artigo {item.ItemID} não será enviado para a loja online"
                                });
                            }
                            else
                            {
                                ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                                {
                                    Key1 = "SHOP",
                                    Key2 = SyncGUID.ToString(),
                                    Entity = "Item",
                                    EntityID = item.ItemID.ToString(),
                                    Value = $"A criar o artigo {item.ItemID} invisível na loja online"
                                });

                                postExportResult = eCommerce.Store.PostItem(itemSage, true, false);
                            }
                        }
                        else
                        {
                            ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel
                            {
                                Key1 = "SHOP",
                                Key2 = SyncGUID.ToString(),
                                Entity = "Item",
                                EntityID = item.ItemID.ToString(),
                                Value = $"A criar o artigo {item.ItemID} visível na loja online"
                            });

                            postExportResult = eCommerce.Store.PostItem(itemSage, true, true);
                        }
                    }

                    // Every item gets a tuple, including items that were skipped or deleted.
                    result.Add(new Tuple<string, bool>(item.ItemID, postExportResult));

                    // The finish entry is written only when the body completes. An exception
                    // earlier in the body ends SyncItems without it.
                    log.Value = $"Finished processing item {item.ItemID}";
                    ShopHelper.AddSyncLog(log);
                }
            }

            return result;
        }

        /// <summary>
        /// Runs the store's item binding when BindItems is set and, if saveSettings is true, then
        /// stamps and saves BindItemsSyncTime. Returns a single (String.Empty, true) tuple whether
        /// or not the binding ran.
        /// </summary>
        public static List<Tuple<string, bool>> SyncBindItems(bool saveSettings = true)
        {
            if (eCommerce.Settings.Sync.BindItems)
            {
                eCommerce.Store.BindItems();

                if (saveSettings)
                {
                    eCommerce.Settings.Sync.BindItemsSyncTime = DateTime.Now;

                    eCommerce.SmartApp.Settings.SetLocalSetttings(eCommerce.SettingsList);
                }
            }

            return new List<Tuple<string, bool>> { new Tuple<string, bool>(String.Empty, true) };
        }

        /// <summary>
        /// Runs the stock check when either stock flag is set, then clears the one-shot
        /// SyncStocksFull flag. The list holds one (ID, true) tuple for each entry of itemIDs,
        /// whatever the stock routines did. With itemIDs null, the list is empty.
        /// </summary>
        public static List<Tuple<string, bool>> SyncStocks(List<string> itemIDs = null, bool saveSettings = true, bool updateDocumentsLocalQuantity = true, bool updateStocksOld = true)
        {
            var result = new List<Tuple<string, bool>>();

            if (eCommerce.Settings.Sync.SyncStocks || eCommerce.Settings.Sync.SyncStocksV2)
            {
                StocksCheck(itemIDs, updateDocumentsLocalQuantity, updateStocksOld);

                if (eCommerce.Settings.Sync.SyncStocksFull)
                {
                    // Cleared in memory whenever the stock check ran, but saved only when
                    // saveSettings is true.
                    eCommerce.Settings.Sync.SyncStocksFull = false;

                    if (saveSettings) eCommerce.SmartApp.Settings.SetLocalSetttings(eCommerce.SettingsList);
                }
            }

            // The ?. operator skips this when itemIDs is null, leaving the result empty.
            itemIDs?.ForEach(fe => result.Add(new Tuple<string, bool>(fe, true)));

            return result;
        }

        /// <summary>
        /// Holds no resources of its own; all the shared state lives in static members.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Check for the existance of the images folders
        /// </summary>
        public static void FolderExistenceCheck()
        {
            // Collects the folders for item images, family images and sync files, and creates each
            // one that is missing. Directory.CreateDirectory also creates any missing parent
            // folders.
            var folders = new List<string>();

            folders.Add(eCommerce.Settings.Export.Item.ImagesFolderPath);
            folders.Add(eCommerce.Settings.Export.Family.ImagesFolderPath);
            folders.Add(eCommerce.Settings.Sync.FilesFolderPath);

            foreach (var f in folders)
            {
                // Folders that already exist are left as they are, so this check can run before
                // every sync.
                if (!System.IO.Directory.Exists(f))
                {
                    System.IO.Directory.CreateDirectory(f);
                }
            }
        }
    }
}
