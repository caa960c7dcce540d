/*
 * Holds a long item ID paired with a double quantity value.
 */
namespace SmartShop.Core.Controllers.Stores.Shopify
{
    public class ItemsToCative
    {
        public long ItemID { get; set; }
        public double Quantity { get; set; }
    }
}
