/*
 * Document filter for WooCommerce, carrying a list of order status names.
 */
using SmartShop.Core.Models;
using System.Collections.Generic;

namespace SmartShop.Core.ControllersNew.Stores.Wordpress
{
    public class WooCommerceDocumentStatusFilter : IDocumentFilter
    {
        public List<string> status { get; set; }
    }
}
