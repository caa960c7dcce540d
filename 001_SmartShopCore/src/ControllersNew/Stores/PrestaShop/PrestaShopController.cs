/*
 * Reads orders from a PrestaShop store through the PrestaSharp OrderFactory, which is built each
 * time from the store URL and the two access fields in eCommerce.Settings. GetDocuments asks the
 * store for the ids of orders whose current_state matches the first configured document status,
 * then loads each order with its own request. ChangeStatus writes the second configured status
 * back to one order. The remaining interface members return false or null, or do nothing.
 */
using Bukimedia.PrestaSharp.Entities;
using Bukimedia.PrestaSharp.Factories;
using VelvaTo.Core.Models;
using SmartShop.Core.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SmartShop.Core.ControllersNew.Stores.PrestaShop
{
    public class PrestaShopController : IStore<IDocumentFilter>
    {
        /// <summary>
        /// Only the first entry of the list is used: it becomes CurrentState, or the empty string
        /// when it is null or empty. For ["2", "5"] the filter gets "2". An empty list leaves
        /// CurrentState null.
        /// </summary>
        private PrestaShopDocumentStatusFilter LoadSaleFilter(List<string> filterToUse)
        {
            PrestaShopDocumentStatusFilter sFilter = new PrestaShopDocumentStatusFilter();
            for (int i = 0; i < filterToUse.Count(); i++)
            {
                if (i == 0)
                {
                    sFilter.CurrentState = !string.IsNullOrEmpty(filterToUse[i]) ? filterToUse[i] : string.Empty;
                }
            }
            return sFilter;
        }

        public object BindItems()
        {
            return null;
        }

        public bool DeleteFamily(Family family, string idShop)
        {
            return false;
        }

        public bool DeleteItem(Item item, string idShop)
        {
            return false;
        }

        public bool DeleteItemShop(string idShop)
        {
            return false;
        }

        public bool ExistFamily(Family family, string idShop)
        {
            return false;
        }

        public Tuple<bool, bool> ExistItem(Item item, string idShop)
        {
            return null;
        }

        public bool ExistVariation(string idStore)
        {
            return false;
        }

        public object GetDocuments(IDocumentFilter docFilters)
        {
            OrderFactory factory = new OrderFactory(eCommerce.Settings.Store.URL, eCommerce.Settings.Store.AccessField1, eCommerce.Settings.Store.AccessField2);
            var filters = new Dictionary<string, string>();
            // The argument must be a PrestaShopDocumentStatusFilter or null, or this cast throws
            // InvalidCastException.
            var filter = (PrestaShopDocumentStatusFilter)docFilters;
            // The state to match is the first entry of the configured DocumentStatus list, so that
            // list needs at least one entry.
            filters.Add("current_state", eCommerce.Settings.Import.Store.DocumentStatus[0]);
            // "id_DESC" sorts the ids from highest to lowest. The list of orders returned below
            // keeps that order.
            List<long> ids = factory.GetIdsByFilter(filters, "id_DESC", null);
            List<order> orders = new List<order>();
            // Each id costs one extra request to the store, so the number of calls grows with the
            // number of matching orders.
            foreach (long id in ids)
            {
                orders.Add(factory.Get(id));
            }
            return orders;
        }

        public object GetFamily(Family family)
        {
            return null;
        }
        public object GetItem(Item item)
        {
            return null;
        }
        public List<string> GetItems()
        {
            return null;
        }
        public List<string> GetLocations()
        {
            return null;
        }

        public bool PostDocuments()
        {
            return false;
        }

        public bool PostExtraData(ExtraData extraData, IEnumerable<string> values)
        {
            return false;
        }

        public bool PostFamily(Family family, bool post, bool visible)
        {
            return false;
        }

        public bool PostItem(Item item, bool post, bool visible, bool updateOnlyPrices, bool updateStockOnly)
        {
            return false;
        }

        public bool UpdateDocumentsLocalQuantity()
        {
            return false;
        }
        public bool UpdateItemPrice(string entityId, string idShop, double price, double compareAtPrice, string idShopParent = "")
        {
            return false;
        }

        public bool UpdatePrices()
        {
            return false;
        }
        public bool UpdateStocks()
        {
            return false;
        }

        /// <summary>
        /// Moves an order to the second configured status. DocumentStatus therefore needs at least
        /// two entries, and that entry must be numeric or Convert.ToInt64 throws.
        /// </summary>
        private void ChangeStatus(order Order)
        {
            OrderFactory factory = new OrderFactory(eCommerce.Settings.Store.URL, eCommerce.Settings.Store.AccessField1, eCommerce.Settings.Store.AccessField2);
            Order.current_state = Convert.ToInt64(eCommerce.Settings.Import.Store.DocumentStatus[1]);
            // Sends the changed order back to the store. The factory is created here rather than
            // shared with GetDocuments.
            factory.Update(Order);
        }
        public List<VelvaTo.Core.Models.ItemTransactionGroup> GetDocumentsV2(List<string> orderIds)
        {
            return null;
        }

        public void TagDocument(string id, string tag, object externalObject = null, bool disableTagging = false)
        {
        }

        public bool PostItemStock(Item item, object shopItem, bool post)
        {
            return false;
        }

        public bool PostItemPrice(Item item, object shopItem)
        {
            return false;
        }

        public bool UpdateStocksV2(bool forceUpdateStock = false, List<string> ids = null, List<string> itemIDs = null)
        {
            return false;
        }

        public bool UpdatePricesV2()
        {
            return false;
        }

        public void LoadData() { }
    }

    /// <summary>
    /// Carries the one order state value that LoadSaleFilter reads from its list.
    /// </summary>
    public class PrestaShopDocumentStatusFilter : IDocumentFilter
    {
        public string CurrentState { get; set; }
    }
}
