/*
 * Helpers for the shop sync. They keep the ux_sd_extradata rows that pair Sage entities with shop
 * ids in step, and they write logs to ux_sd_synclogs while raising SyncLogAdded. They also hold
 * SQL templates and map tenders and stock-selling flags. Further helpers build GTIN check digits,
 * Magento date filters and cleaned strings. Failures in UpdateUXSDExtraDataRecord end up as sync
 * logs through AddSyncLog.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VelvaTo.XD.Utilities;
using MoreLinq;

namespace SmartShop.Core.HelpersNew
{
    public partial class ShopHelper
    {
        #region Events

        /// <summary>
        /// Raised by AddSyncLog for every log it receives, with a null sender, after the write was
        /// attempted, whether it succeeded or not.
        /// </summary>
        public delegate void SyncLogAddedEventHandler(object sender, Models.SyncLogEventArgs e);

        public static event SyncLogAddedEventHandler SyncLogAdded;

        #endregion Events

        #region Selects Queries

        /// <summary>
        /// {0} is the lower bound for SyncStamp, written as a quoted literal; rows with GroupId 0
        /// are left out and each item appears once.
        /// </summary>
        public const string _SelectItems = @"
            select
                distinct KeyId ItemID
            from items
            where GroupId <> 0 and SyncStamp >= '{0}'";

        /// <summary>
        /// Resolved by entity name from the Sage UX tables when ShopHelper's static members are
        /// first used; AddSyncLog writes through it.
        /// </summary>
        private static VelvaTo.Core.Interfaces.IUXBaseController ControllerUX_SD_SyncLogs { get; set; } = eCommerce.SmartApp.SageControllers.UXTables.FirstOrDefault(w => w.EntityName == "ux_sd_synclogs");

        /// <summary>
        /// Finds items linked to the shop, with {1} and {2} as Key1 and Key2, whose stock in the
        /// warehouses listed in {0} had an entrance or exit after the stored DtAltStock. {3} to {5}
        /// take extra conditions.
        /// </summary>
        public const string _UpdateStockQuery = @"
            select
                distinct itemStock.ItemKeyId ItemID, extraData.Value idShop
            from ux_Sd_extradata extraData
            inner join ItemStock itemStock on itemStock.ItemKeyId = extraData.EntityID
            where
                extraData.Entity='Item' and extraData.Key1 = '{1}' and extraData.Key2 = '{2}'
                and itemStock.WarehouseId in  ({0})
                and (itemStock.LastEntrance > extraData.DtAltStock or itemStock.LastExit > extraData.DtAltStock)
                {3}
                {4}
                {5}
        ";

        /// <summary>
        /// Lists stored variation links for Key1 {0} and Key2 {1} whose EntityID starts with {2},
        /// with their Reserves.
        /// </summary>
        public const string _UpdateStockQueryVariants = @"
            select
            EntityID, Value idShop, Reserves
            from ux_Sd_extradata extraData
            where
                extraData.Entity='Variation' and extraData.Key1 = '{0}' and extraData.Key2 = '{1}' and extraData.EntityID like '{2}%'
        ";

        /// <summary>
        /// Finds linked items whose SyncStamp is later than the stored DtAltItemSellingPrices, that
        /// is, items changed since their prices were last stamped.
        /// </summary>
        public const string _UpdatePriceQuery = @"
            select
                distinct items.KeyID ItemID, extraData.Value idShop
            from ux_Sd_extradata extraData
            inner join Items items on items.KeyID = extraData.EntityID
            where
                extraData.Entity='Item' and extraData.Key1 = '{0}' and extraData.Key2 = '{1}'
                and (items.SyncStamp > extraData.DtAltItemSellingPrices)
        ";

        /// <summary>
        /// Every insert, patch and delete of extra-data rows below goes through this controller.
        /// </summary>
        private static VelvaTo.Core.Interfaces.IUXBaseController ControllerUX_SD_ExtraData { get; set; } = eCommerce.SmartApp.SageControllers.UXTables.FirstOrDefault(w => w.EntityName == "ux_sd_extradata");

        #endregion Selects Queries

        /// <summary>
        /// Cria um log a partir de um objecto UX_SD_SyncLogs
        /// </summary>
        /// <param name="UX_SD_SyncLog"></param>
        public static void AddSyncLog(VelvaTo.Core.Models.UX_SD_SyncLogsModel UX_SD_SyncLog)
        {
            // The stored copy always gets Key1 SHOP and a fresh DtAlt. Its EntityID is cut to the
            // first 50 characters and single quotes in Value are doubled; the caller's Key1 and
            // DtAlt are ignored.
            VelvaTo.Core.Models.UX_SD_SyncLogsModel log = null;
            try
            {
                log = new VelvaTo.Core.Models.UX_SD_SyncLogsModel
                {
                    Key1 = "SHOP",
                    Key2 = UX_SD_SyncLog.Key2,
                    Entity = UX_SD_SyncLog.Entity,
                    EntityID = new string(UX_SD_SyncLog.EntityID.Take(50).ToArray()),
                    Value = UX_SD_SyncLog.Value.Replace("'", "''"),
                    DtAlt = DateTime.Now
                };
                // The caller's object is trimmed too, so SyncLogAdded subscribers see the stored
                // EntityID, though their Value keeps undoubled quotes.
                UX_SD_SyncLog.EntityID = new string(UX_SD_SyncLog.EntityID.Take(50).ToArray());
                ControllerUX_SD_SyncLogs.Post(log);
            }
            catch (Exception ex)
            {
                // A failed write is only logged; the finally block still raises SyncLogAdded.
                eCommerce.SmartApp.Logger.Error(ex);
            }
            finally
            {
                SyncLogAdded?.Invoke(null, new Models.SyncLogEventArgs(UX_SD_SyncLog));
            }
        }

        /// <summary>
        /// Inserts, patches or deletes the extra-data row for one entity under Key1 SHOP and the
        /// current store id. It then reloads SyncController.UXSDExtraData so later lookups see the
        /// change.
        /// </summary>
        public static bool UpdateUXSDExtraDataRecord(VelvaTo.Core.Models.UX_SD_ExtraDataModel UX_SD_ExtraData, bool delete = false, bool updateDtAlt = true, bool compareWithOtherValues = true, bool updateAllFoundRecords = false, bool ignoreCompareValue = false)
        {
            VelvaTo.Core.Models.UX_SD_ExtraDataModel dbObj = null;
            var result = true;
            try
            {
                // Each call reads the whole table and looks for the row in memory.
                List<VelvaTo.Core.Models.UX_SD_ExtraDataModel> uxsdExtraData = ControllersNew.SageController.GetUXSDExtraData();

                dbObj = new VelvaTo.Core.Models.UX_SD_ExtraDataModel
                {
                    Key1 = "SHOP",
                    Key2 = eCommerce.Settings.StoreID.ToString(),
                    Entity = UX_SD_ExtraData.Entity,
                    EntityID = UX_SD_ExtraData.EntityID.Replace("'", "''"),
                    Value = UX_SD_ExtraData.Value,
                    DtAltItemSellingPrices = UX_SD_ExtraData.DtAltItemSellingPrices,
                    DtAltStock = UX_SD_ExtraData.DtAltStock,
                    OtherValue = UX_SD_ExtraData.OtherValue
                };

                if (updateDtAlt)
                {
                    dbObj.DtAlt = DateTime.Now;
                }

                // Because | binds tighter than &&, ignoreCompareValue lifts only the
                // Value/OtherValue test; Entity, EntityID and both keys must always match. With
                // compareWithOtherValues, a row with another Value but the same OtherValue also
                // counts. When several rows qualify, only the first is used.
                var dbObjFound = uxsdExtraData.FirstOrDefault(w =>
                        w.Entity == dbObj.Entity &&
                        w.EntityID == dbObj.EntityID &&
                        w.Key1 == dbObj.Key1 &&
                        w.Key2 == dbObj.Key2 &&
                        (w.Value == dbObj.Value || (compareWithOtherValues && w.OtherValue == dbObj.OtherValue)) |
                        ignoreCompareValue);

                if (!delete)
                {
                    // If record was not found, add new record
                    if (dbObjFound == null)
                    {
                        // A new row always gets all three stamps set to now, whatever dates or
                        // updateDtAlt were passed, so later stock and price queries compare
                        // against the insertion time.
                        dbObj.DtAlt = DateTime.Now;
                        dbObj.DtAltItemSellingPrices = DateTime.Now;
                        dbObj.DtAltStock = DateTime.Now;

                        var uxsdEDResponse = ControllerUX_SD_ExtraData.Post(dbObj);
                        if (uxsdEDResponse.Status != HttpStatusCode.OK)
                        {
                            eCommerce.SmartApp.Logger.Error(uxsdEDResponse.Data?.ToString());
                        }
                        // Else, update the record
                    }
                    else
                    {
                        // The patch sends the found row, not the caller's values. Only the two
                        // dates (when not DateTime.MinValue) and DtAlt change; Value and
                        // OtherValue stay as stored.
                        if (UX_SD_ExtraData.DtAltItemSellingPrices != DateTime.MinValue)
                        {
                            dbObjFound.DtAltItemSellingPrices = UX_SD_ExtraData.DtAltItemSellingPrices;
                        }
                        if (UX_SD_ExtraData.DtAltStock != DateTime.MinValue)
                        {
                            dbObjFound.DtAltStock = UX_SD_ExtraData.DtAltStock;
                        }
                        if (updateDtAlt)
                        {
                            dbObjFound.DtAlt = DateTime.Now;
                        }

                        var uxsdEDResponse = ControllerUX_SD_ExtraData.Patch(dbObjFound);
                        if (uxsdEDResponse.Status != HttpStatusCode.OK)
                        {
                            eCommerce.SmartApp.Logger.Error(uxsdEDResponse.Data?.ToString());
                        }
                    }
                }
                else
                {
                    if (dbObjFound != null)
                    {
                        // Se o delete for um item, remove tambem as filhas
                        if (dbObjFound.Entity.ToLower() == "item")
                        {
                            // Children have the item's EntityID, or it followed by "-", with the
                            // same keys, so deleting item "A1" leaves the rows of "A10".
                            var extraDataLines = uxsdExtraData.Where(w => (w.Entity.ToLower() == "variation" || w.Entity.ToLower() == "image") && (w.EntityID == dbObjFound.EntityID || w.EntityID.StartsWith(dbObjFound.EntityID + "-")) && w.Key1 == dbObjFound.Key1 && w.Key2 == dbObjFound.Key2).ToList();
                            extraDataLines?.ForEach(fe =>
                            {
                                ControllerUX_SD_ExtraData.Delete(fe.ID);
                            });
                        }
                        ControllerUX_SD_ExtraData.Delete(dbObjFound.ID);
                    }
                }

                // Reloaded after every path, including a failed web response, which is only
                // logged.
                SmartShop.Core.ControllersNew.SyncController.UXSDExtraData = ControllersNew.SageController.GetUXSDExtraData();
                // Result becomes false only when an exception is thrown; errors are also reported through the sync log.
                result = true;
            }
            catch (Exception ex)
            {
                result = false;
                // Up to two levels of inner exception go into the log text; deeper ones are
                // dropped.
                var innerMessage = ex.InnerException != null ? ex.InnerException.Message  : string.Empty;
                var innerInnerMessage = ex.InnerException != null && ex.InnerException.InnerException != null ? ex.InnerException.InnerException.Message : string.Empty;

                VelvaTo.Core.Models.UX_SD_SyncLogsModel UX_SD_SyncLog = new VelvaTo.Core.Models.UX_SD_SyncLogsModel()
                {
                    Key1 = "SHOP",
                    Key2 = ControllersNew.SyncController.SyncGUID.ToString(),
                    Entity = UX_SD_ExtraData.Entity,
                    EntityID = UX_SD_ExtraData.EntityID,
                    Value = ($"Error UpdateUXSDExtraDataRecord." +
                            $" Message: {ex.Message}." +
                            $" InnerException: {innerMessage} {innerInnerMessage}")
                };
                AddSyncLog(UX_SD_SyncLog);
            }

            return result;
        }

        /// <summary>
        /// Adiciona um log do documento
        /// </summary>
        /// <param name="message"></param>
        /// <param name="contractRefNumber"></param>
        public void PostDocumentError(string message, string innerExceptionMessage, string contractRefNumber)
        {
            // Records the failure both as a Document sync log tied to the current sync run's GUID
            // and in the application log. Any error while doing so is only logged, so the caller
            // never gets an exception from here.
            try
            {
                VelvaTo.Core.Models.UX_SD_SyncLogsModel UX_SD_SyncLog = new VelvaTo.Core.Models.UX_SD_SyncLogsModel()
                {
                    Key1 = "SHOP",
                    Key2 = ControllersNew.SyncController.SyncGUID.ToString(),
                    Entity = "Document",
                    EntityID = contractRefNumber,
                    Value = $"Ocorreu um erro ao sincronizar o documento {contractRefNumber}. Erro: {message}. InnerException: {innerExceptionMessage}"
                };
                AddSyncLog(UX_SD_SyncLog);
               
                eCommerce.SmartApp.Logger.Error(message);
            }
            catch (Exception ex)
            {
                eCommerce.SmartApp.Logger.Error(ex);
            }
        }

        /// <summary>
        /// Computes a GS1 check digit for a code given without one. Digits are read from the right
        /// with weights 3, 1, 3, and so on, and the result raises the sum to a multiple of 10. For
        /// 400638133393 the weighted sum is 89, giving (10 - 9) % 10 = 1; an empty code gives 0.
        /// </summary>
        public int GetGTINCheckDigitUsingRange(string code)
        {
            var reversed = code.Reverse().ToArray();
            var sum = Enumerable.Range(0, reversed.Count()).Sum(i => ((int)char.GetNumericValue(reversed[i])) * ((i % 2 == 0) ? 3 : 1));
            return (10 - (sum % 10)) % 10;
        }

        /// <summary>
        /// Atualizar a data de filtro para magento
        /// </summary>
        /// <param name="documentsSyncFilterDate"></param>
        /// <param name="filterGroupIndex"></param>
        /// <returns></returns>
        public string MagentoOrderDocumentsSyncFilterDate(DateTime? documentsSyncFilterDate, DateTimeUtility.DateFilterType dateFilterType, int filterGroupIndex)
        {
            string filter = string.Empty;
            string sqlFilter = string.Empty;
            // Se a data de filtro não for nula
            if (documentsSyncFilterDate != null)
            {
                // With no date the result is an empty string, so no filter group is added;
                // otherwise the date is adjusted for the filter type and written as yyyy-MM-dd
                // HH:mm:ss.
                documentsSyncFilterDate = DateTimeUtility.ChangeTimeByFilterType(documentsSyncFilterDate, dateFilterType);
                // New-document syncs ask for orders created from the date on, and every other
                // filter type asks for orders up to it. The trailing & lets further parameters
                // follow.
                sqlFilter = dateFilterType == DateTimeUtility.DateFilterType.DocumentsToSyncNew ? "from" : "to";
                // Adiciona parametro de data para sincronizar apenas recentes
                filter = $"searchCriteria[filter_groups][{filterGroupIndex}][filters][0][field]=created_at&" +
                         $"searchCriteria[filter_groups][{filterGroupIndex}][filters][0][value]={documentsSyncFilterDate.Value.ToString("yyyy-MM-dd HH:mm:ss")}&" +
                         $"searchCriteria[filter_groups][{filterGroupIndex}][filters][0][condition_type]={sqlFilter}&";
            }

            return filter;
        }

        /// <summary>
        /// Maps the gateway name to a Sage tender through the TenderMappingToObject entry and adds
        /// a line for the amount, with 0 used for a null amount. If the lookup throws, no line is
        /// added and a Document sync log names the order.
        /// </summary>
        public static void ProcessTender(string gateway, decimal? amount, object orderNumber, List<VelvaTo.Core.Models.TenderLineItem> tenderLineItems)
        {
            try
            {
                var tender = ControllersNew.SageController.GetExtraDataPlaceHolderValueToObject<VelvaTo.Core.Models.Tender>(eCommerce.Settings.ExtraData.FirstOrDefault(x => x.StoreType.Equals("TenderMappingToObject", StringComparison.InvariantCultureIgnoreCase)), "{tenderName}", gateway);
                tenderLineItems.Add(new VelvaTo.Core.Models.TenderLineItem() { Amount = (double)(amount ?? 0), Tender = tender });
            }
            catch (Exception Ex)
            {
                AddSyncLog(new VelvaTo.Core.Models.UX_SD_SyncLogsModel
                {
                    Key1 = "SHOP",
                    Key2 = ControllersNew.SyncController.SyncGUID.ToString(),
                    Entity = "Document",
                    EntityID = orderNumber.ToString(),
                    Value = $"Erro na sincronização do documento {orderNumber}. Error: Tender parsing failed. {Ex.Message}"
                });
            }
        }

        /// <summary>
        /// Returns null, meaning no override, unless a CONTINUESELLINGWHENOUTOFSTOCK entry exists
        /// and its first value for the item parses as a boolean. bool.TryParse accepts only true or
        /// false, in any case, so values like 1 or yes also give null.
        /// </summary>
        public static Nullable<bool> ContinueSellingWhenOutOfStock(VelvaTo.Core.Models.Item item)
        {
            Nullable<bool> ContinueSelling = null;

            var extraData = eCommerce.Settings.ExtraData.FirstOrDefault(x => x.StoreType.Equals("CONTINUESELLINGWHENOUTOFSTOCK", StringComparison.InvariantCultureIgnoreCase));
            if (extraData != null)
            {
                var values = new ControllersNew.SageController().GetExtraDataItemValues(extraData, item);
                if (values != null)
                {
                    string value = values.FirstOrDefault();
                    if (!string.IsNullOrEmpty(value) && bool.TryParse(value, out bool boolValue))
                    {
                        ContinueSelling = boolValue;
                    }
                }
            }

            return ContinueSelling;
        }

        /// <summary>
        /// Reads one value from any object by serializing it to JSON and querying jsonPath; the
        /// object must serialize to a JSON object. A missing path or an empty jsonPath gives an
        /// empty string.
        /// </summary>
        public static string ExtractProperty(object doc, string jsonPath, string regexMask)
        {
            if (doc == null)
            {
                return string.Empty;
            }

            var document = Newtonsoft.Json.Linq.JObject.Parse(JsonConvert.SerializeObject(doc));
            string value = string.IsNullOrEmpty(jsonPath)
                ? string.Empty
                : document.SelectToken(jsonPath)?.Value<string>() ?? string.Empty;

            // The mask narrows the value to its first match and is ignored when nothing matches:
            // REF-A-77 with mask \d+$ yields 77.
            if (!string.IsNullOrWhiteSpace(regexMask))
            {
                System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(value, regexMask);
                if (match.Success)
                {
                    value = match.Value;
                }
            }

            return value ?? string.Empty;
        }

        /// <summary>
        /// Strips accents and turns spaces into underscores. FormD splits each accented letter into
        /// a base letter plus a combining mark, the marks are skipped, and FormC recombines the
        /// rest, so Ação final becomes Acao_final. Null or whitespace-only text is returned
        /// unchanged, so a lone space stays a space.
        /// </summary>
        public static string NormalizeString(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return text;

            string normalizedString = text.Normalize(System.Text.NormalizationForm.FormD);
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();

            foreach (char c in normalizedString)
            {
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                    stringBuilder.Append(c);
            }

            return stringBuilder
                .ToString()
                .Replace(" ","_")
                .Normalize(System.Text.NormalizationForm.FormC);
        }
    }

    /// <summary>
    /// The extension form of ShopHelper.AddSyncLog: log.AddSyncLog() writes the log the same way.
    /// </summary>
    public static class SyncLogExtensions
    {
        public static void AddSyncLog(this VelvaTo.Core.Models.UX_SD_SyncLogsModel UX_SD_SyncLog)
        {
            ShopHelper.AddSyncLog(UX_SD_SyncLog);
        }
    }
}
