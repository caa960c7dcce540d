/*
 * Shared routines for syncing shop data with the back-office database. They write sync log rows,
 * maintain UX_SD_ExtraData mapping rows, resolve tax zones, addresses, provinces and localities,
 * and build color/size barcodes with a mod-10 check digit. They also build Magento order date
 * filters, tender lines and small string helpers. Most methods go through eCommerce.SmartApp.DTO
 * with Dapper parameter objects and take workstation, session and user from the engine's system
 * settings. Failures are mostly recorded through AddSyncLog, which inserts a UX_SD_SyncLogs row
 * and then raises the static SyncLogAdded event. UpdateUXSDExtraDataRecord finds matching rows,
 * delegates each write to UpdateUXSDExtraDataRecordInternal inside a transaction, then reloads
 * SyncController.UXSDExtraData.
 */
using ADODB;
using Dapper;
using eCommerce;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ShopifySharp;
using VelvaTo.Core.Extensions;
using VelvaTo.Core.Models;
using VelvaTo.Sage50c.EF;
using VelvaTo.Sage50c.Helpers;
using VelvaTo.Sage50c.Interfaces;
using VelvaTo.Sage50c.Utilities;
using SmartShop.Core.Controllers;
using SmartShop.Core.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SmartShop.Core.Helpers
{
    public class ShopHelper
    {
        public delegate void SyncLogAddedEventHandler(object sender, SyncLogEventArgs e);
        /// <summary>
        /// The event is static, so a subscriber receives entries logged by every ShopHelper
        /// instance, not only the one it subscribed through.
        /// </summary>
        public static event SyncLogAddedEventHandler SyncLogAdded;

        /// <summary>
        /// Persists one sync log entry and reports it to listeners. On success the caller's object
        /// is updated in place with the truncated EntityID and the new identity ID, so the event
        /// payload carries the stored ID.
        /// </summary>
        public void AddSyncLog(UX_SD_SyncLogs UX_SD_SyncLog)
        {
            try
            {
                // A copy is inserted rather than the caller's object: Key1 is forced to "SHOP" and
                // workstation, session and user come from the current engine settings, whatever
                // the caller set.
                UX_SD_SyncLogs UX_SD_NewSyncLog = new UX_SD_SyncLogs()
                {
                    Key1 = "SHOP",
                    Key2 = UX_SD_SyncLog.Key2,
                    Entity = UX_SD_SyncLog.Entity,
                    EntityID = new string(UX_SD_SyncLog.EntityID.Take(50).ToArray()),
                    Value = UX_SD_SyncLog.Value,
                    WorkstationID = eCommerce.SmartApp.Engine.SystemSettings.WorkstationInfo.WorkstationID,
                    SessionID = eCommerce.SmartApp.Engine.SystemSettings.TillSession.SessionID,
                    UserAlt = eCommerce.SmartApp.Engine.SystemSettings.User.UserID
                };
                // The caller's object gets the same 50-character cut, so what listeners see
                // matches what was inserted; for example, a 60-character ID keeps its first 50
                // characters.
                UX_SD_SyncLog.EntityID = new string(UX_SD_SyncLog.EntityID.Take(50).ToArray());
                // SCOPE_IDENTITY returns the identity produced by this INSERT, which becomes the
                // entry's ID.
                UX_SD_SyncLog.ID = eCommerce.SmartApp.DTO.ExecuteScalar<long>(@"
                    INSERT INTO UX_SD_SyncLogs (Entity, EntityID, Key1, Key2, Value, WorkstationID, SessionID, UserAlt)
                    VALUES (@Entity, @EntityID, @Key1, @Key2, @Value, @WorkstationID, @SessionID, @UserAlt);
                    SELECT CAST(SCOPE_IDENTITY() AS bigint);", UX_SD_NewSyncLog);
            }
            catch (Exception ex)
            {
                string message = "new ShopHelper().AddSyncLog Error: " + ex.Message + ". InnerException: " + (ex.InnerException != null ? ex.InnerException.Message : string.Empty)
                    + ". StackTrace: " + ex.StackTrace + ".";
                eCommerce.SmartApp.Logger.Error(ex);
            }
            finally
            {
                // Runs in finally, so listeners are notified even when the insert failed. In that
                // case the object still holds its incoming ID.
                SyncLogAdded?.Invoke(this, new SyncLogEventArgs(UX_SD_SyncLog));
            }
        }

        /// <summary>
        /// Inserts, updates or deletes UX_SD_ExtraData rows for one entity, returning false on
        /// failure instead of throwing. A row matches when Entity, EntityID, Key1 and Key2 are
        /// equal and either Value is equal or, if compareWithOtherValues is true, OtherValue is
        /// equal. Both comparisons treat two NULLs as equal. With updateAllFoundRecords every match
        /// is processed; otherwise only the first match is processed, or an insert happens when
        /// none is found.
        /// </summary>
        public bool UpdateUXSDExtraDataRecord(UX_SD_ExtraData UX_SD_ExtraData, bool delete = false, bool updateDtAlt = true,
            bool compareWithOtherValues = true, bool updateAllFoundRecords = false)
        {
            var dbObj = default(UX_SD_ExtraData);
            bool success = true;

            try
            {
                // Key2 is always the configured StoreID here, so the lookup and any insert use the
                // store, not a Key2 given by the caller.
                dbObj = new UX_SD_ExtraData
                {
                    Key1 = "SHOP",
                    Key2 = eCommerce.Settings.StoreID.ToString(),
                    Entity = UX_SD_ExtraData.Entity,
                    EntityID = UX_SD_ExtraData.EntityID,
                    Value = UX_SD_ExtraData.Value,
                    WorkstationID = eCommerce.SmartApp.Engine.SystemSettings.WorkstationInfo.WorkstationID,
                    SessionID = eCommerce.SmartApp.Engine.SystemSettings.TillSession.SessionID,
                    UserAlt = eCommerce.SmartApp.Engine.SystemSettings.User.UserID,
                    DtAltItemSellingPrices = UX_SD_ExtraData.DtAltItemSellingPrices,
                    DtAltStock = UX_SD_ExtraData.DtAltStock,
                    OtherValue = UX_SD_ExtraData.OtherValue,
                    UpdateStockExtraData = UX_SD_ExtraData.UpdateStockExtraData,
                    UpdatePriceExtraData = UX_SD_ExtraData.UpdatePriceExtraData
                };
                if (updateDtAlt)
                {
                    dbObj.DtAlt = DateTime.Now;
                }

                // {0} is filled with "TOP 1" or an empty string, so one template serves both the
                // single-row and the all-rows path.
                const string sqlTemplate = @"
                        SELECT {0} * FROM UX_SD_ExtraData
                        WHERE Entity = @Entity AND EntityID = @EntityID AND Key1 = @Key1 AND Key2 = @Key2
                          AND ((Value = @Value OR (Value IS NULL AND @Value IS NULL))
                               OR (@CompareWithOtherValues = 1 AND (OtherValue = @OtherValue OR (OtherValue IS NULL AND @OtherValue IS NULL))))";

                var parameters = new
                {
                    dbObj.Entity,
                    dbObj.EntityID,
                    dbObj.Key1,
                    dbObj.Key2,
                    dbObj.Value,
                    dbObj.OtherValue,
                    CompareWithOtherValues = compareWithOtherValues
                };

                // When nothing matches, the loop has nothing to process, so this path never
                // inserts a row.
                if (updateAllFoundRecords)
                {
                    // Fetch all matching records
                    var dbObjsFound = eCommerce.SmartApp.DTO.Query<UX_SD_ExtraData>(string.Format(sqlTemplate, ""), parameters);

                    eCommerce.SmartApp.DTO.ExecuteInTransaction((connection, transaction) =>
                    {
                        foreach (var found in dbObjsFound)
                        {
                            UpdateUXSDExtraDataRecordInternal(UX_SD_ExtraData, delete, updateDtAlt, dbObj, connection, transaction, found);
                        }
                    });
                }
                else
                {
                    // Fetch only the top 1
                    var dbObjFound = eCommerce.SmartApp.DTO.QueryFirstOrDefault<UX_SD_ExtraData>(string.Format(sqlTemplate, "TOP 1"), parameters);

                    // An insert needs a non-blank Value. Without one, the missing record is logged
                    // and the method returns false before any transaction starts.
                    if (!delete && dbObjFound == null && string.IsNullOrWhiteSpace(dbObj.Value))
                    {
                        var UX_SD_NewSyncLog = new UX_SD_SyncLogs
                        {
                            Key1 = "SHOP",
                            Key2 = SyncController.SyncGUID.ToString(),
                            Entity = dbObj.Entity,
                            EntityID = dbObj.EntityID,
                            Value = "Error UpdateUXSDExtraDataRecord. Record not found and no Value (store id) to insert. Entity: "
                                + dbObj.Entity + ". EntityID: " + dbObj.EntityID + ". StackTrace: " + System.Environment.StackTrace
                        };

                        AddSyncLog(UX_SD_NewSyncLog);
                        return false;
                    }

                    // dbObjFound may be null here. The internal method then inserts when not
                    // deleting, or only logs a warning when deleting.
                    eCommerce.SmartApp.DTO.ExecuteInTransaction((connection, transaction) =>
                    {
                        UpdateUXSDExtraDataRecordInternal(UX_SD_ExtraData, delete, updateDtAlt, dbObj, connection, transaction, dbObjFound);
                    });

                }

                // Reloads the shared in-memory copy of the table so later lookups see this write.
                // It runs only when no exception occurred.
                SyncController.UXSDExtraData = new SageController().GetUXSDExtraData();
                success = true;
            }
            catch (Exception ex)
            {
                // exception1 stays empty. The sync log value gathers the message plus up to two
                // levels of inner exception messages.
                string exception1 = "";
                string exception2 = ex.InnerException?.Message ?? string.Empty;
                string exception3 = ex.InnerException?.InnerException?.Message ?? string.Empty;

                var UX_SD_NewSyncLog = new UX_SD_SyncLogs
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = UX_SD_ExtraData.Entity,
                    EntityID = UX_SD_ExtraData.EntityID,
                    Value = "Error UpdateUXSDExtraDataRecord. Message: " + ex.Message + ". InnerException: "
                        + exception2 + " " + exception3 + exception1
                };

                AddSyncLog(UX_SD_NewSyncLog);
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Performs the actual write on the given connection and transaction. dbObjFound is the
        /// existing row, or null for an insert. dbObj supplies the values for a new row and the
        /// current session and user. UX_SD_ExtraData carries the caller's original dates and flags.
        /// </summary>
        private static void UpdateUXSDExtraDataRecordInternal(UX_SD_ExtraData UX_SD_ExtraData, bool delete, bool updateDtAlt, UX_SD_ExtraData dbObj, System.Data.IDbConnection connection, System.Data.IDbTransaction transaction, UX_SD_ExtraData dbObjFound)
        {
            try
            {
                if (!delete)
                {
                    if (dbObjFound == null)
                    {
                        // A new row always gets all three timestamps set to now, regardless of the
                        // dates or the updateDtAlt flag passed by the caller.
                        dbObj.DtAlt = DateTime.Now;
                        dbObj.DtAltItemSellingPrices = DateTime.Now;
                        dbObj.DtAltStock = DateTime.Now;

                        connection.Execute(@"
                            INSERT INTO UX_SD_ExtraData (Entity, EntityID, Key1, Key2, Value, WorkstationID, SessionID, UserAlt, DtAlt,
                                                         DtAltItemSellingPrices, DtAltStock, Reserves, OtherValue, UpdateStockExtraData, UpdatePriceExtraData)
                            VALUES (@Entity, @EntityID, @Key1, @Key2, @Value, @WorkstationID, @SessionID, @UserAlt, @DtAlt,
                                    @DtAltItemSellingPrices, @DtAltStock, @Reserves, @OtherValue, @UpdateStockExtraData, @UpdatePriceExtraData)", dbObj, transaction);

                        eCommerce.SmartApp.Logger.Info("[ExtraData] Inserted new record: Entity=" + dbObj.Entity +
                            ", EntityID=" + dbObj.EntityID + ", Key1=" + dbObj.Key1 + ", Key2=" + dbObj.Key2);
                    }
                    else
                    {
                        // Updates touch only SessionID, UserAlt, UpdateStockExtraData and,
                        // conditionally, the date columns. Value and OtherValue of an existing row
                        // are never changed here.
                        dbObjFound.SessionID = dbObj.SessionID;
                        dbObjFound.UserAlt = dbObj.UserAlt;
                        dbObjFound.UpdateStockExtraData = UX_SD_ExtraData.UpdateStockExtraData;
                        string updateFields = "SessionID = @SessionID, UserAlt = @UserAlt, UpdateStockExtraData = @UpdateStockExtraData";

                        // DateTime.MinValue means the caller set no date, so the column is left
                        // out of the SET list and keeps its stored value.
                        if (UX_SD_ExtraData.DtAltItemSellingPrices != DateTime.MinValue)
                        {
                            dbObjFound.DtAltItemSellingPrices = UX_SD_ExtraData.DtAltItemSellingPrices;
                            updateFields += ", DtAltItemSellingPrices = @DtAltItemSellingPrices";
                            eCommerce.SmartApp.Logger.Debug("[ExtraData] Updated DtAltItemSellingPrices for Entity=" + dbObjFound.Entity + ", ID=" + dbObjFound.EntityID);
                        }

                        if (UX_SD_ExtraData.DtAltStock != DateTime.MinValue)
                        {
                            dbObjFound.DtAltStock = UX_SD_ExtraData.DtAltStock;
                            updateFields += ", DtAltStock = @DtAltStock";
                            eCommerce.SmartApp.Logger.Debug("[ExtraData] Updated DtAltStock for Entity=" + dbObjFound.Entity + ", ID=" + dbObjFound.EntityID);
                        }

                        if (updateDtAlt)
                        {
                            dbObjFound.DtAlt = DateTime.Now;
                            updateFields += ", DtAlt = @DtAlt";
                            eCommerce.SmartApp.Logger.Debug("[ExtraData] Updated DtAlt for Entity=" + dbObjFound.Entity + ", ID=" + dbObjFound.EntityID);
                        }

                        // The found row object is the parameter source, so @ID and every @field in
                        // updateFields bind to its current, partly overwritten values.
                        connection.Execute("UPDATE UX_SD_ExtraData SET " + updateFields + " WHERE ID = @ID", dbObjFound, transaction);

                        eCommerce.SmartApp.Logger.Info("[ExtraData] Updated record: Entity=" + dbObjFound.Entity + ", EntityID=" + dbObjFound.EntityID);
                    }
                }
                else if (dbObjFound != null)
                {
                    // Deleting an item also deletes its variation rows with the same Key1/Key2.
                    // Those rows are found by an EntityID that starts with the item's EntityID
                    // followed by '-'.
                    if (dbObjFound.Entity.ToLower() == "item")
                    {
                        int removed = connection.Execute(@"
                                DELETE FROM UX_SD_ExtraData
                                WHERE LOWER(Entity) = 'variation' AND EntityID LIKE @EntityIDPrefix ESCAPE '~'
                                  AND Key1 = @Key1 AND Key2 = @Key2",
                            new
                            {
                                EntityIDPrefix = dbObjFound.EntityID
                                    .Replace("~", "~~")
                                    .Replace("%", "~%")
                                    .Replace("_", "~_")
                                    .Replace("[", "~[") + "-%",
                                Key1 = dbObjFound.Key1,
                                Key2 = dbObjFound.Key2
                            }, transaction);

                        if (removed > 0)
                        {
                            eCommerce.SmartApp.Logger.Warn($"[ExtraData] Removed {removed} variation(s) for Item={dbObjFound.EntityID}");
                        }
                    }
                    // The item or other entity row itself is removed by its primary key after any
                    // variations.
                    connection.Execute("DELETE FROM UX_SD_ExtraData WHERE ID = @ID", new { ID = dbObjFound.ID }, transaction);

                    eCommerce.SmartApp.Logger.Info("[ExtraData] Deleted record: Entity=" + dbObjFound.Entity + ", EntityID=" + dbObjFound.EntityID);
                }
                else
                {
                    eCommerce.SmartApp.Logger.Warn("[ExtraData] Delete requested but record not found.");
                }
            }
            catch (Exception ex)
            {
                eCommerce.SmartApp.Logger.Error(ex, "[ExtraData] Error in UpdateUXSDExtraDataRecordInternal: " + ex.Message, ex);
                // Rethrown so the failure reaches the transaction wrapper and then the catch in
                // UpdateUXSDExtraDataRecord, which logs it and returns false.
                throw;
            }
        }


        /// <summary>
        /// Records a document sync failure as a "Document" sync log entry keyed by the contract
        /// reference number, and also writes the message to the application logger. Errors while
        /// logging are only sent to the logger.
        /// </summary>
        public void PostDocumentError(string message, string innerExceptionMessage, string contractRefNumber)
        {
            try
            {
                ShopHelper helper = new ShopHelper();
                UX_SD_SyncLogs newLog = new UX_SD_SyncLogs();
                newLog.Key1 = "SHOP";
                newLog.Key2 = SyncController.SyncGUID.ToString();
                newLog.Entity = "Document";
                newLog.EntityID = contractRefNumber;
                newLog.Value = "Ocorreu um erro ao sincronizar o documento " + contractRefNumber + ". Erro: " + message + ". InnerException: " + innerExceptionMessage;
                helper.AddSyncLog(newLog);
                eCommerce.SmartApp.Logger.Error(message);
            }
            catch (Exception errorMessage)
            {
                eCommerce.SmartApp.Logger.Error(errorMessage);
            }
        }

        /// <summary>
        /// Chooses the tax zone ID for a customer. The country falls back to the billing country
        /// when blank. A blank country, "PRT" (any case) or the foreign tax rate setting being off
        /// all resolve to the ZoneType 0 zone of PRT. Otherwise an EU country gets its ZoneType 4
        /// zone and a non-EU country gets 3.
        /// </summary>
        public short GetCustomerZone(string countryID, string BillToPartyCountryID)
        {
            short zoneId = 0;
            if (string.IsNullOrWhiteSpace(countryID))
                countryID = BillToPartyCountryID;

            if (string.IsNullOrWhiteSpace(countryID) || countryID.ToLower() == "prt" || !eCommerce.Settings.Import.Sage.UseForeignTaxRate)
            {
                // Forcing countryID to "PRT" makes the foreign-rate block below skip, so the
                // ZoneType 0 result stands.
                countryID = "PRT";
                // This relies on a ZoneType 0 row existing for PRT; a missing row makes the ZoneID
                // access throw.
                zoneId = (short)eCommerce.SmartApp.DTO.QueryFirstOrDefault<Zone>("SELECT TOP 1 * FROM Zone WHERE ZoneType = 0 AND CountryID = @CountryID", new { CountryID = countryID }).ZoneID;
            }

            if (eCommerce.Settings.Import.Sage.UseForeignTaxRate && !countryID.ToLower().Equals("prt"))
            {
                // An empty result from the EU lookup is treated as a country outside the EU.
                var countryIDUE = new PartyHelper(eCommerce.SmartApp).GetCountryIDInUE(countryID);
                if (string.IsNullOrEmpty(countryIDUE))
                {
                    zoneId = 3;
                }
                else
                {
                    zoneId = (short)eCommerce.SmartApp.DTO.QueryFirstOrDefault<Zone>("SELECT TOP 1 * FROM Zone WHERE ZoneType = 4 AND CountryID = @CountryID", new { CountryID = countryID }).ZoneID;
                }
            }

            return zoneId;
        }

        /// <summary>
        /// Builds a party address from a shop address. The ISO country code is mapped to the
        /// back-office country, then the province is matched by name and the locality by country,
        /// province and city name. Both of those matches treat two NULLs as equal.
        /// </summary>
        public S50cSys22.PartyAddress NewPartyAddress(Address docAddress, S50cSys22.AddressTypeEnum addressType, int addressId)
        {
            S50cSys22.PartyAddress newAddress = new S50cSys22.PartyAddressClass
            {
                AddressID = addressId,
                AddressLine1 = docAddress.Address1,
                AddressLine2 = docAddress.Address2,
                AddressType = addressType,
                CountryID = eCommerce.SmartApp.DTO.QueryFirstOrDefault<CountryCode>("SELECT TOP 1 * FROM CountryCodes WHERE ISOCountryID = @ISOCountryID", new { ISOCountryID = docAddress.CountryCode }).CountryID
            };
            var provinceID = eCommerce.SmartApp.DTO.QueryFirstOrDefault<ProvinceCode>("SELECT TOP 1 * FROM ProvinceCodes WHERE CountryID = @CountryID AND (ProvinceName = @ProvinceName OR (ProvinceName IS NULL AND @ProvinceName IS NULL))", new
            {
                CountryID = newAddress.CountryID,
                ProvinceName = docAddress.Province
            })?.ProvinceID;
            newAddress.ProvinceID = provinceID;
            long? localityID = eCommerce.SmartApp.DTO.QueryFirstOrDefault<LocalityCode>("SELECT TOP 1 * FROM LocalityCodes WHERE CountryID = @CountryID AND (ProvinceID = @ProvinceID OR (ProvinceID IS NULL AND @ProvinceID IS NULL)) AND (LocalityName = @LocalityName OR (LocalityName IS NULL AND @LocalityName IS NULL))", new
            {
                CountryID = newAddress.CountryID,
                ProvinceID = newAddress.ProvinceID,
                LocalityName = docAddress.City
            })?.LocalityID;
            // A missing or non-positive locality leaves LocalityID as 0.
            newAddress.LocalityID = localityID > 0 ? (int)localityID.Value : 0;
            // The postal code field combines zip and province name; for example, Zip "1000-001"
            // and Province "Lisboa" give "1000-001 Lisboa".
            newAddress.PostalCode = docAddress.Zip + " " + docAddress.Province;

            return newAddress;
        }

        /// <summary>
        /// Returns the store family ID stored as the Value of the single "Family" extra-data row
        /// for FamilyID. No row, several rows or a non-numeric Value all end in the catch and
        /// return 1.
        /// </summary>
        public int GetStoreFamilyID(string FamilyID)
        {
            try
            {
                return Convert.ToInt32(eCommerce.SmartApp.DTO.Query<UX_SD_ExtraData>(@"SELECT * FROM UX_SD_ExtraData WHERE Entity = 'Family' AND EntityID = @EntityID", new { EntityID = FamilyID })
                    .Single().Value);
            }
            catch (Exception)
            {
                return 1;
            }
        }

        /// <summary>
        /// valueToGet selects the lookup: 1 returns the province ID for a province name, 2 returns
        /// the locality ID, and any other value returns an empty string. A failed province or
        /// locality lookup returns null rather than empty.
        /// </summary>
        public string GetProvinceLocality(int valueToGet, string countryID, string province, string locality)
        {
            string valueToReturn = string.Empty;

            // The input may be either a back-office CountryID or an ISO code; both are resolved to
            // the CountryID. A country that matches neither makes this line throw.
            countryID = eCommerce.SmartApp.DTO.QueryFirstOrDefault<CountryCode>("SELECT TOP 1 * FROM CountryCodes WHERE CountryID = @CountryID OR ISOCountryID = @CountryID", new { CountryID = countryID }).CountryID;

            switch (valueToGet)
            {
                case 1: // GetProvinceID
                    valueToReturn = eCommerce.SmartApp.DTO.QueryFirstOrDefault<ProvinceCode>("SELECT TOP 1 * FROM ProvinceCodes WHERE CountryID = @CountryID AND ProvinceName = @ProvinceName", new { CountryID = countryID, ProvinceName = province })?.ProvinceID.ToString();
                    break;
                case 2: // GetLocalityID
                    // In this case the province argument is compared with ProvinceID, so callers
                    // pass an ID here rather than a name.
                    valueToReturn = eCommerce.SmartApp.DTO.QueryFirstOrDefault<LocalityCode>("SELECT TOP 1 * FROM LocalityCodes WHERE CountryID = @CountryID AND ProvinceID = @ProvinceID AND LocalityName = @LocalityName", new { CountryID = countryID, ProvinceID = province, LocalityName = locality })?.LocalityID.ToString();
                    break;
                default:
                    valueToReturn = string.Empty;
                    break;
            }

            return valueToReturn;
        }

        /// <summary>
        /// Finds the barcode for an item color/size. It starts from POSIdentity, but any item whose
        /// BarCodeType is not 4 uses the item's own barcode instead. When the result is empty, it
        /// is built from the ConfSystem template. Any exception yields an empty string.
        /// </summary>
        public string GetColorSizeBarcode(Item item, int colorID, int sizeID)
        {
            string color_Size_ItemBarCode = string.Empty;
            string templateColorSizeBarCode = string.Empty;

            try
            {
                color_Size_ItemBarCode = eCommerce.SmartApp.DTO.QueryFirstOrDefault<POSIdentity>("SELECT TOP 1 * FROM POSIdentity WHERE ItemID = @ItemID AND ColorID = @ColorID AND SizeID = @SizeID", new { ItemID = item.ItemID, ColorID = colorID, SizeID = sizeID })?.POSItemID;
                if (item.BarCodeType != 4)
                {
                    color_Size_ItemBarCode = item.BarCode;
                }

                if (string.IsNullOrEmpty(color_Size_ItemBarCode))
                {
                    templateColorSizeBarCode = eCommerce.SmartApp.DTO.QueryFirstOrDefault<ConfSystem>("SELECT TOP 1 * FROM ConfSystem WHERE NOT (ColorSizeItemBarCode IS NULL OR LEN(ColorSizeItemBarCode) = 0)").ColorSizeItemBarCode;
                    if (!string.IsNullOrEmpty(templateColorSizeBarCode))
                    {
                        // The template decides padding widths: the number of 'C' characters pads
                        // the color and the number of 'S' characters pads the size. For example, 2
                        // C's and 3 S's with barcode "560123", color 7 and size 42 give
                        // "56012307042".
                        color_Size_ItemBarCode = item.BarCode +
                            colorID.ToString().PadLeft(templateColorSizeBarCode.Count(c => c == 'C'), '0') +
                            sizeID.ToString().PadLeft(templateColorSizeBarCode.Count(s => s == 'S'), '0');
                        // The check digit covers the whole built code; "56012307042" gets 2,
                        // giving "560123070422".
                        color_Size_ItemBarCode += GetGTINCheckDigitUsingRange(color_Size_ItemBarCode).ToString();
                    }
                    else
                    {
                        color_Size_ItemBarCode = string.Empty;
                    }
                }

            }
            catch (Exception ex)
            {
                color_Size_ItemBarCode = string.Empty;
                eCommerce.SmartApp.Logger.Error(ex);
            }

            return color_Size_ItemBarCode;
        }


        /// <summary>
        /// Computes a mod-10 check digit. Walking from the rightmost character, digits are weighted
        /// 3, 1, 3, ... and summed, and the digit is what brings the sum up to a multiple of 10.
        /// For example, "12" reversed is "21": 2×3 + 1×1 = 7, and (10 − 7) % 10 = 3. The outer % 10
        /// turns a sum that is already a multiple of 10 into 0 rather than 10.
        /// </summary>
        public int GetGTINCheckDigitUsingRange(string code)
        {
            char[] reversed = code.Reverse().ToArray();
            int sum = Enumerable.Range(0, reversed.Length)
                .Sum(i => (int)char.GetNumericValue(reversed[i]) * (i % 2 == 0 ? 3 : 1));
            return (10 - sum % 10) % 10;
        }

        /// <summary>
        /// Builds one Magento searchCriteria filter group on created_at, or an empty string when no
        /// date is given. With index 0 and From, it yields field=created_at, value=&lt;date&gt; and
        /// condition_type=from entries under filter_groups[0]. Each part ends with '&amp;' so
        /// further query parts can be appended directly.
        /// </summary>
        public string MagentoOrderDocumentsSyncFilterDate(DateTime? documentsSyncFilterDate, DateTimeUtility.DateFilterType dateFilterType, int filterGroupIndex)
        {
            // Date filter options
            string orderDateFilterString = string.Empty;
            if (documentsSyncFilterDate.HasValue)
            {
                // The date is first adjusted by DateTimeUtility for the filter direction, then
                // formatted as "yyyy-MM-dd HH:mm:ss".
                documentsSyncFilterDate = DateTimeUtility.ChangeTimeByFilterType(documentsSyncFilterDate,
                    dateFilterType);
                string condition = dateFilterType == DateTimeUtility.DateFilterType.From ? "from" : "to";
                orderDateFilterString =
                    string.Format("searchCriteria[filter_groups][{0}][filters][0][field]=created_at&", filterGroupIndex) +
                    string.Format("searchCriteria[filter_groups][{0}][filters][0][value]={1}&", filterGroupIndex,
                        documentsSyncFilterDate.Value.ToString("yyyy-MM-dd HH:mm:ss")) +
                    string.Format("searchCriteria[filter_groups][{0}][filters][0][condition_type]={1}&", filterGroupIndex,
                        condition);
            }

            return orderDateFilterString;
        }


        /// <summary>
        /// Maps the payment gateway name to a Tender through the "TenderMappingToObject" extra-data
        /// setting, substituting the gateway for "{tenderName}", and adds a tender line. A null
        /// amount becomes 0. Mapping failures are written to the sync log against the order number
        /// and add no line.
        /// </summary>
        public static void ProcessTender(string gateway, decimal? amount, object orderNumber, List<TenderLineItem> tenderLineItems)
        {
            try
            {
                var getTenderMapping = new SageController().GetExtraDataPlaceHolderValueToObject<Tender>(
                            eCommerce.Settings.ExtraData.FirstOrDefault(x => x.StoreType.Equals("TenderMappingToObject", StringComparison.InvariantCultureIgnoreCase)),
                            "{tenderName}",
                            gateway);

                tenderLineItems.Add(new TenderLineItem() { Amount = (double)( amount ?? 0m), Tender = getTenderMapping});
            }
            catch (Exception exTender)
            {
                new ShopHelper().AddSyncLog(new UX_SD_SyncLogs()
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = "Document",
                    EntityID = orderNumber.ToString(),
                    Value = string.Format("Erro na sincronização do documento {0}. Error: Tender parsing failed. {1}", orderNumber, exTender.Message)
                });
            }
        }

        /// <summary>
        /// Adds a POS function row only when its ID is not already in FuncPOS, and returns the
        /// provider's recordset. Single quotes in both values are doubled so each value stays
        /// inside its SQL string literal. The function ID also serves as the localized name, and
        /// the description fills both long and short descriptions.
        /// </summary>
        public Recordset InsertFuncPos(ISmartApp smartApp, string func, string description)
        {
            string safeFunc = (func ?? string.Empty).Replace("'", "''");
            string safeDescription = (description ?? string.Empty).Replace("'", "''");
            string sqlInjection = "IF NOT EXISTS(SELECT * FROM [FuncPOS] WHERE POSFunctionID='" + safeFunc + "')" +
                "  BEGIN" +
                "  INSERT INTO [FuncPOS] ([POSFunctionID],[LocalizedFunction],[LanguageID],[LongDescription],[ShortDescription],[ApliesTo],[CanBeUsedOffLine],[UserAlt],[DtAlt] ,[HrAlt]) VALUES ('" + safeFunc + "','" + safeFunc + "','PTG','" + safeDescription + "','" + safeDescription + "','0','1','1','2018-06-04 00:00:00.000','0')" +
                " END";
            int records = 0, options = -1;
            Recordset rs = smartApp.Engine.DataManager.MainProvider.Execute(sqlInjection, ref records, ref options);
            return rs;
        }

        /// <summary>
        /// Returns the item's "continue selling when out of stock" flag from the
        /// CONTINUESELLINGWHENOUTOFSTOCK extra-data setting. Only the first value is used. It
        /// returns null when the setting is absent, no values come back, or the value is empty or
        /// not "true"/"false" (case-insensitive).
        /// </summary>
        public static bool? ContinueSellingWhenOutOfStock(Item item)
        {
            bool? continueSelling = null;
            var storeTypeContinueSelling = eCommerce.Settings.ExtraData.FirstOrDefault(x => x.StoreType.Equals("CONTINUESELLINGWHENOUTOFSTOCK", StringComparison.InvariantCultureIgnoreCase));
            if (storeTypeContinueSelling != null)
            {
                List<string> getContinueSellingValue = new SageController().GetExtraDataItemValues(storeTypeContinueSelling, item, false);
                if (getContinueSellingValue != null)
                {
                    string continueSellingValue = getContinueSellingValue.FirstOrDefault();
                    bool result;
                    if (!string.IsNullOrEmpty(continueSellingValue) && bool.TryParse(continueSellingValue, out result))
                    {
                        continueSelling = result;
                    }
                }
            }

            return continueSelling;
        }

        /// <summary>
        /// Reads one string from any object. The object is serialized to JSON and the token at
        /// jsonPath is read; a missing path or token gives an empty string. When regexMask is given
        /// and matches, only the first match is kept; a non-matching mask leaves the value whole.
        /// For example, "ORDER-1234" with mask \d+ gives "1234".
        /// </summary>
        public static string ExtractProperty(object doc, string jsonPath, string regexMask)
        {
            if (doc == null)
                return string.Empty;

            JObject jObj = JObject.Parse(JsonConvert.SerializeObject(doc));
            string value = !string.IsNullOrEmpty(jsonPath)
                ? jObj.SelectToken(jsonPath)?.Value<string>() ?? string.Empty
                : string.Empty;

            if (!string.IsNullOrWhiteSpace(regexMask))
            {
                var match = Regex.Match(value, regexMask);
                if (match.Success)
                {
                    value = match.Value;
                }
            }

            return value ?? string.Empty;
        }

        /// <summary>
        /// Strips diacritics and replaces spaces with underscores. It decomposes to FormD, drops
        /// non-spacing marks, then recomposes to FormC; for example, "São Paulo" becomes
        /// "Sao_Paulo". Null, empty or whitespace-only input is returned unchanged.
        /// </summary>
        public static string NormalizeString(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return text;

            var normalized = text.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();

            foreach (char c in normalized)
            {
                var uc = CharUnicodeInfo.GetUnicodeCategory(c);
                if (uc != UnicodeCategory.NonSpacingMark)
                    sb.Append(c);
            }

            return sb.ToString().Replace(" ", "_").Normalize(NormalizationForm.FormC);
        }
    }

    public static class SubstringExtensions
    {
        /// <summary>
        /// Returns the text between the first occurrence of a and the last occurrence of b, or an
        /// empty string when either is missing or they overlap. For example, "x[a]b[c]y" with "["
        /// and "]" gives "a]b[c".
        /// </summary>
        public static string Between(this string value, string a, string b)
        {
            int posA = value.IndexOf(a);
            int posB = value.LastIndexOf(b);
            if (posA == -1)
            {
                return "";
            }
            if (posB == -1)
            {
                return "";
            }
            int adjustedPosA = posA + a.Length;
            // Covers b occurring before or right after a, which would otherwise give a negative or
            // zero length.
            if (adjustedPosA >= posB)
            {
                return "";
            }
            return value.Substring(adjustedPosA, posB - adjustedPosA);
        }

        /// <summary>
        /// Returns everything before the first occurrence of a, or an empty string when a is
        /// absent.
        /// </summary>
        public static string Before(this string value, string a)
        {
            int posA = value.IndexOf(a);
            if (posA == -1)
            {
                return "";
            }
            return value.Substring(0, posA);
        }

        /// <summary>
        /// Returns everything after the last occurrence of a. It returns an empty string when a is
        /// absent or ends the string; for example, "a/b/c" with "/" gives "c".
        /// </summary>
        public static string After(this string value, string a)
        {
            int posA = value.LastIndexOf(a);
            if (posA == -1)
            {
                return "";
            }
            int adjustedPosA = posA + a.Length;
            if (adjustedPosA >= value.Length)
            {
                return "";
            }
            return value.Substring(adjustedPosA);
        }
    }
}
