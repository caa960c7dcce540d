namespace SmartShop.Core.Constants
{
    /// <summary>
    /// The type of a product attribute that an extra data entry creates in the shop; the member
    /// name is the value sent (e.g. "select").
    /// </summary>
    public enum SmartShopStoreExtraDataProductTypes
    {
        select
    }

    /// <summary>
    /// The order in which the shop lists the terms of such an attribute; the member name is the
    /// value sent (e.g. "menu_order").
    /// </summary>
    public enum SmartShopStoreExtraDataProductOrderBy
    {
        menu_order
    }
}
