/*
 * Holds the program-wide static state shared by the store controllers and helpers: the SmartApp
 * instance, the active settings and their list, the current sync log entry and its time, the store
 * ID, and the selected store controller. Settings must be assigned before SetStore or any
 * ImagesController lookup reads it, since both dereference it directly.
 */
using VelvaTo.Core.Models;
using SmartShop.Core.ControllersNew.Stores.Magento;
using SmartShop.Core.ControllersNew.Stores.PrestaShop;
using SmartShop.Core.ControllersNew.Stores.Shopify;
using SmartShop.Core.ControllersNew.Stores.Wordpress;
using SmartShop.Core.ControllersNew.Stores.WHMCS;
using SmartShop.Core.Models;
using System;
using System.Collections.Generic;

namespace SmartShop.Core
{
    public class eCommerce
    {
        public static VelvaTo.XD.SmartApp SmartApp = new VelvaTo.XD.SmartApp();

        public static IStore<IDocumentFilter> Store { get; set; }

        public static Settings Settings { get; set; } = null;

        public static List<Settings> SettingsList { get; set; } = new List<Settings>();

        public static UX_SD_SyncLogsModel UX_SD_SyncLogs { get; set; } = null;

        public static DateTime UX_SD_SyncLogsDateTime { get; set; } = DateTime.Now;

        public static int StoreID { get; set; } = 1;

        /// <summary>
        /// Chooses the controller from Settings.Store.Type, ignoring case; after a call with an
        /// unrecognised type, Store is null.
        /// </summary>
        public static void SetStore()
        {
            switch (eCommerce.Settings.Store.Type.ToUpper())
            {
                case "SHOPIFY":
                    eCommerce.Store = new ShopifyController();
                    break;

                case "WOOCOMMERCE":
                    eCommerce.Store = new WooCommerceController();
                    break;

                case "PRESTASHOP":
                    eCommerce.Store = new PrestaShopController();
                    break;

                case "MAGENTO":
                    eCommerce.Store = new MagentoController();
                    break;

                case "WHMCS":
                    eCommerce.Store = new WHMCSController();
                    break;

                default:
                    eCommerce.Store = null;
                    break;
            }
        }
    }
}
