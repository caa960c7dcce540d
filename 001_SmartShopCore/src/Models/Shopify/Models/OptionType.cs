/*
 * Two option kinds as a plain enum: Color is 0, Size is 1.
 */
namespace SmartShop.Core.Models.Shopify.Models
{
    public enum OptionType
    {
        Color,
        Size
    }
}
