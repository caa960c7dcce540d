/*
 * Declares ShopifyController as an IStore over IDocumentFilter, and defines plain data holders: a
 * Shopify status filter that implements IDocumentFilter, and two classes carrying item IDs.
 */
using SmartShop.Core.Models;


namespace SmartShop.Core.Controllers.Stores.Shopify
{
    /// <summary>
    /// Define All avaliable methods to use in Shopify
    /// </summary>
    public partial class ShopifyController : IStore<IDocumentFilter>
    {
    }

    public class ShopifyDocumentStatusFilter : IDocumentFilter
    {
        public string Status { get; set; }

        public string FinancialStatus { get; set; }

        public string FulfillmentStatus { get; set; }

        /// <summary>
        /// Nothing here checks the range, so zero or negative values are kept as set.
        /// </summary>
        public int FilterDaysBack { get; set; }
    }

    public class ItemsLocationsToRemove
    {
        /// <summary>
        /// This is a string, like every ID in these classes.
        /// </summary>
        public string InventoryLevelID { get; set; }

        public string ItemID { get; set; }
    }

    public class ItemsToVerifyAfterStockChange
    {
        public string ItemID { get; set; }
    }
}
