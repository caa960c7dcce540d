/*
 * Shapes the payloads of the collection create, update and delete mutations. Create and update
 * return the collection's id and a list of user errors, while delete returns the removed
 * collection's ID, the shop and user errors.
 */
using System.Collections.Generic;

namespace SmartShop.Core.Models.Shopify.Models
{
    public class Collection
    {
        public string id { get; set; }
    }

    public class CollectionCreate
    {
        public Collection collection { get; set; }
        public List<UserError> userErrors { get; set; }
    }

    public class CollectionUpdate
    {
        public Collection collection { get; set; }
        public List<UserError> userErrors { get; set; }
    }

    public class CollectionDelete
    {
        public string deletedCollectionId { get; set; }
        public Shop shop { get; set; }
        public List<UserError> userErrors { get; set; }
    }
}
