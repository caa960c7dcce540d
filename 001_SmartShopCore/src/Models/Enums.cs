/*
 * Numbers sync entity kinds from 1, so a default value of 0 names none.
 */
namespace SmartShop.Core.Models
{
    public class Enums
    {
        public enum SyncEntity
        {
            BindItems = 1,
            Item = 2,
            Order = 3,
            Stock = 4,
            Price = 5,
        }

        public Enums()
        {
        }
    }
}
