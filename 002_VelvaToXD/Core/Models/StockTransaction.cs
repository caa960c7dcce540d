namespace VelvaTo.Core.Models
{
    /// <summary>
    /// A stock document, identified by type, series and number.
    /// </summary>
    public class StockTransaction
    {
        public string TransDocument { get; set; }

        public string TransSerial { get; set; }

        public double TransDocNumber { get; set; }

        /// <summary>
        /// The customer's or supplier's id, as text.
        /// </summary>
        public string PartyID { get; set; }
    }
}
