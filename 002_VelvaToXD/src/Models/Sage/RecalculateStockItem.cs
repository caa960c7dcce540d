namespace VelvaTo.XD.Models.Sage
{
    /// <summary>
    /// An item whose stock is to be recalculated after documents were imported.
    /// </summary>
    public class RecalculateStockItem
    {
        public string ItemID { get; set; }
    }
}
