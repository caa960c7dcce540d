using System;

namespace VelvaTo.Sage50c.EF
{
    /// <summary>
    /// A row of the SaleTransaction table, as the dashboard reads it.
    /// </summary>
    public class SaleTransaction
    {
        public DateTime CreateDate { get; set; }

        public double TotalNetAmount { get; set; }

        public int LineItemsCount { get; set; }
    }
}
