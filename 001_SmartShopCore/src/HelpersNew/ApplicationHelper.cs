using VelvaTo.XD;
using SmartShop.Core.Models;

namespace SmartShop.Core.HelpersNew
{
    /// <summary>
    /// The application's settings and SmartApp under the name the Shopify item export uses; both
    /// are those of eCommerce.
    /// </summary>
    public static class ApplicationHelper
    {
        public static Settings Settings => eCommerce.Settings;

        public static SmartApp SmartApp => eCommerce.SmartApp;
    }
}
