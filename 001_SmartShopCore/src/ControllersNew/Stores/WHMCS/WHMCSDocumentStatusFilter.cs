/*
 * Empty document filter for WHMCS; it carries no criteria.
 */
using SmartShop.Core.Models;

namespace SmartShop.Core.ControllersNew.Stores.WHMCS
{
    public class WHMCSDocumentStatusFilter : IDocumentFilter
    {
    }
}
