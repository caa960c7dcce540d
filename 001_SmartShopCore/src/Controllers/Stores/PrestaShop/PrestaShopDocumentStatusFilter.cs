/*
 * Holds one settable state string as an IDocumentFilter implementation.
 */
using SmartShop.Core.Models;

namespace SmartShop.Core.Controllers.Stores.PrestaShop
{
    public class PrestaShopDocumentStatusFilter : IDocumentFilter
    {
        /// <summary>
        /// Defaults to null until assigned; nothing validates it.
        /// </summary>
        public string CurrentState { get; set; }
    }
}
