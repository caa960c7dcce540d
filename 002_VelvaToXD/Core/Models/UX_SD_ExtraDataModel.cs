using System;
using Newtonsoft.Json;

namespace VelvaTo.Core.Models
{
    /// <summary>
    /// A row of UX_SD_ExtraData: links a back-office record (Entity, EntityID) to a value of
    /// another system, e.g. the id of an item in a shop (Key1 "SHOP", Key2 the store id).
    /// Null columns are skipped when a row is read from JSON, so the property keeps its default.
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class UX_SD_ExtraDataModel
    {
        public long ID { get; set; }

        public string Key1 { get; set; }

        public string Key2 { get; set; }

        public string Entity { get; set; }

        public string EntityID { get; set; }

        public string Value { get; set; }

        public string OtherValue { get; set; }

        /// <summary>
        /// Date of the last change.
        /// </summary>
        public DateTime DtAlt { get; set; }

        /// <summary>
        /// When the selling prices were last sent.
        /// </summary>
        public DateTime DtAltItemSellingPrices { get; set; }

        /// <summary>
        /// When the stock was last sent.
        /// </summary>
        public DateTime DtAltStock { get; set; }

        /// <summary>
        /// Quantity reserved in the shop.
        /// </summary>
        public int Reserves { get; set; }

        /// <summary>
        /// The stock last sent.
        /// </summary>
        public double CurrentValue { get; set; }

        /// <summary>
        /// JSON of the number of zero-stock rows per day.
        /// </summary>
        public string DictVarRowsVeZeroPerDay { get; set; }
    }
}
