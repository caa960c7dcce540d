/*
 * Contract for a shop connection: loading data, checking, reading, posting and deleting families
 * and items, pushing stock and prices, reading and posting documents, and tagging them. The type
 * parameter, named IDocumentFilter, serves only as the filter argument of GetDocuments.
 */
using System;
using System.Collections.Generic;
using VelvaTo.Core.Models;

namespace SmartShop.Core.Models
{
    public interface IStore<IDocumentFilter>
    {
        void LoadData();
        object BindItems();
        List<string> GetItems();
        List<string> GetLocations();
        bool ExistFamily(Family family, string idShop = "");
        object GetFamily(Family family);
        bool PostFamily(Family family, bool post, bool visible);
        bool DeleteFamily(Family family, string idShop = "");
        Tuple<bool, bool> ExistItem(Item item, string idShop = "");
        object GetItem(Item item);
        /// <summary>
        /// updateOnlyPrices and updateStockOnly default to false, so a call that leaves them out
        /// has both switched off.
        /// </summary>
        bool PostItem(Item item, bool post, bool visible, bool updateOnlyPrices = false, bool updateStockOnly = false);
        bool PostItemStock(Item item, dynamic shopItem, bool post);
        bool PostItemPrice(Item item, dynamic shopItem);
        bool DeleteItem(Item item, string idShop = "");
        bool DeleteItemShop(string idShop);
        bool PostExtraData(ExtraData extraData, IEnumerable<string> values);
        dynamic GetDocuments(IDocumentFilter docFilter);
        List<ItemTransactionGroup> GetDocumentsV2(List<string> orderIds);
        bool PostDocuments();
        bool ExistVariation(string idStore);
        bool UpdateDocumentsLocalQuantity();
        bool UpdateStocks();
        /// <summary>
        /// All three parameters are optional, defaulting to false and null lists.
        /// </summary>
        bool UpdateStocksV2(bool forceUpdateStock = false, List<string> ids = null, List<string> itemIDs = null);
        bool UpdatePrices();
        bool UpdatePricesV2();
        /// <summary>
        /// idShopParent defaults to an empty string so variation-only calls can leave it out.
        /// </summary>
        bool UpdateItemPrice(string entityId, string idShop, double price, double compareAtPrice, string idShopParent = "");
        void TagDocument(string id, string tag, dynamic externalObject = null, bool disableTagging = false);
    }

}
