/*
 * Plain data holder that pairs an item id with a quantity.
 */
namespace SmartShop.Core.ControllersNew.Stores.Shopify
{
    public class ItemsToCative {
        public long ItemID { get; set; }
        public double Quantity { get; set; }
    }
}
