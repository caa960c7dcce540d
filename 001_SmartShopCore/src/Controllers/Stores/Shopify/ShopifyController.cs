/*
 * Pushes one Sage item to Shopify as a product through the GraphQL Admin API, and reports success
 * as a bool. It loads the full item and builds a productCreate mutation, or a productUpdate
 * mutation when isNew is false. The input holds core fields, one variant per colour and size pair
 * (with price, stock log and option values) and the mapped extra data. After the call it stores
 * the returned product id through ShopHelper. On a full sync it then deletes, updates and creates
 * variants, reorders options and re-uploads media. It waits for the media to process, removes the
 * old media, links variant images, and publishes the product and its inventory. Lookups go through
 * the shared SyncController.UXSDExtraData cache, and the CanContinueWithSync member carries the
 * result of each stored-id write. Each logged failure and each caught exception returns false.
 */
using MoreLinq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SmartCompany22.AppModules.SmartShop;
using VelvaTo.Core;
using VelvaTo.Core.Extensions;
using VelvaTo.Sage50c.EF;
using SmartShop.Core.Controllers.Stores.Multimeios;
using SmartShop.Core.Helpers;
using SmartShop.Core.Models;
using SmartShop.Core.Models.Shopify.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SmartShop.Core.Controllers.Stores.Shopify
{
    public partial class ShopifyController : IStore<IDocumentFilter>
    {

        /// <summary>
        /// Builds and sends the product mutation for the item. isNew picks create or update.
        /// forceUpdate and updateOnlyStock each turn off metafield deletion, media capture, the
        /// image work and the whole follow-up sequence after the id is stored. Stock lines are
        /// built when forceUpdate is off or updateOnlyStock is on, and the price is logged when
        /// forceUpdate is on. active sets both the status and the published flag. Every error path
        /// logs to the sync log before it returns false.
        /// </summary>
        public bool PostItem(VelvaTo.Sage50c.EF.Item item, bool isNew, bool active, bool forceUpdate, bool updateOnlyStock)
        {
            // Passed by ref to every FTPController.UploadImages call in this method, so the
            // variant uploads and the primary-image uploads all work on the same list during one
            // PostItem call.
            List<string> uploadImagesList = new List<string>();

            try
            {
                // Reloads the item with its names, colours and sizes. All variant, option and
                // title data comes from this copy rather than from the item argument.
                VelvaTo.Sage50c.EF.Item CompleteItem = SageController.GetItemWithDetails(item.ItemID);

                // The create mutation is the default. The update branch below replaces the query
                // text, and the response is later read under productCreate or productUpdate to
                // match.
                GraphQLRequest query = new GraphQLRequest()
                {
                    Query = "mutation ProductCreate($input: ProductInput!) { productCreate(input: $input) { product { id, media(first: 250)  { edges {node { ... on MediaImage { id alt image { originalSrc } } } } }, variants(first: 100) { edges { node { id, selectedOptions { name, value }}}}} userErrors { field message }}}"
                };

                // Stays null for a new product and for forced or stock-only updates. Later it
                // controls whether old media get deleted, and which media are skipped when variant
                // images are matched.
                List<string> existingMediaIds = null;

                // Filled from the mutation response. The id is stored and the follow-up steps run
                // only when it is not blank.
                string productId = string.Empty;

                if (!isNew)
                {
                    // The Shopify product id was saved earlier under Key1 "SHOP", Key2 the store
                    // id, Entity "Item" and EntityID the item id. If no record matches, the id is
                    // null and the update is sent without one.
                    string productIdManual = SyncController.UXSDExtraData.FirstOrDefault(x => x.Key1.Equals("SHOP", StringComparison.InvariantCultureIgnoreCase) && x.Key2.Equals(eCommerce.Settings.StoreID.ToString()) && x.Entity.Equals("Item") && x.EntityID.Equals(item.ItemID))?.Value;

                    query.Query = "mutation ProductUpdate($input: ProductInput!) {  productUpdate(input: $input) { product { id options { id name optionValues { id name } } media(first: 250)  { edges {node { ... on MediaImage { id alt image { originalSrc } } } } },  variants(first: 100) { edges { node { id, selectedOptions { name, value }}}}} userErrors { field message }}}";

                    query.Variables.Input.id = productIdManual;

                    // On a full update, optional metafield removal runs and the current media ids
                    // are captured before the mutation. The new media are uploaded first, and
                    // these old ones are deleted afterwards.
                    if (!forceUpdate && !updateOnlyStock)
                    {
                        if (eCommerce.Settings.Export.Item.DeleteProductMetafieldsOnUpdate)
                            DeleteProductMetafields(query.Variables.Input.id, item.ItemID.ToString());
                        existingMediaIds = GetProductMediaIds(query.Variables.Input.id, item.ItemID.ToString());
                    }
                }

                // Starts with one collection taken from the cached extra data. The list can hold a
                // single null entry when nothing matches. A COLLECTIONSTOJOIN mapping further down
                // replaces the list completely.
                query.Variables.Input.collectionsToJoin = new List<string> { SyncController.UXSDExtraData.ToList().FirstOrDefault(x => x.IsCollectionToJoin())?.Value };

                query.Variables.Input.giftCard = false;
                query.Variables.Input.giftCardTemplateSuffix = string.Empty;
                // Keeps only ASCII letters, digits, spaces and hyphens from the item id, so
                // "AB/12.3" becomes "AB123". A HANDLE extra-data mapping can override this later.
                query.Variables.Input.handle = new System.Text.RegularExpressions.Regex("[^a-zA-Z0-9 -]").Replace(item.ItemID, "");
                // Both the description and the title come from the item name whose language is
                // Export.Item.LanguageID. When there is no such name, both are null.
                query.Variables.Input.descriptionHtml = CompleteItem.ItemNames.FirstOrDefault(x => x.LanguageID == eCommerce.Settings.Export.Item.LanguageID)?.Description;

                // A media list is prepared only on full syncs. Forced or stock-only runs leave
                // media untouched.
                if (!forceUpdate && !updateOnlyStock)
                    query.Variables.media = new List<dynamic>();

                query.Variables.Input.metafields = null;
                query.Variables.Input.redirectNewHandle = true;
                // Inactive items are archived rather than deleted or drafted.
                query.Variables.Input.status = active ? "ACTIVE" : "ARCHIVED";
                query.Variables.Input.templateSuffix = string.Empty;

                query.Variables.Input.title = CompleteItem.ItemNames.FirstOrDefault(x => x.LanguageID == eCommerce.Settings.Export.Item.LanguageID)?.Description;

                #region SyncExtraData
                // A "templateSuffix" mapping replaces the empty template suffix only when its
                // first resolved value is not empty.
                ExtraData extraDataTemplateSuffix = eCommerce.Settings.ExtraData.FirstOrDefault(x => x.StoreType.Equals("templateSuffix", StringComparison.InvariantCultureIgnoreCase));
                if (extraDataTemplateSuffix != null)
                {
                    string templateSuffixValue = new SageController().GetExtraDataItemValues(extraDataTemplateSuffix, item, false)?.FirstOrDefault();
                    if (!string.IsNullOrEmpty(templateSuffixValue))
                        query.Variables.Input.templateSuffix = templateSuffixValue;
                }
                #endregion SyncExtraData

                // productOptions collects the dynamic variant inputs sent in the bulk variant
                // calls. optionsName holds the option titles, and productOptionList holds the
                // typed option definitions with their distinct values.
                List<dynamic> productOptions = new List<dynamic>();
                List<string> optionsName = new List<string>();
                List<ProductOption> productOptionList = new List<ProductOption>();

                #region Create Options
                // With variant sync turned off, no options or variants are built, and the product
                // is sent with only its core fields.
                if (eCommerce.Settings.Sync.SyncVariants)
                {
                    // Colour is added before size. Later the first option value is read back as
                    // the colour and the last one as the size, so this order must stay the same.
                    if (eCommerce.Settings.ExtraData.Any(x => x.SageType.Equals("Color", StringComparison.InvariantCultureIgnoreCase)) && CompleteItem.ItemColors.Count() > 0)
                    {
                        string OptionColor = eCommerce.Settings.ExtraData.FirstOrDefault(x => x.SageType == "Color").StoreTypeName;
                        optionsName.Add(OptionColor);
                        productOptionList.Add(new ProductOption() { Option = OptionColor, OptionType = Models.Shopify.Models.OptionType.Color });
                       
                    }

                    if (eCommerce.Settings.ExtraData.Any(x => x.SageType.Equals("Size", StringComparison.InvariantCultureIgnoreCase)) && CompleteItem.ItemSizes.Count() > 0)
                    {
                        string OptionSize = eCommerce.Settings.ExtraData.FirstOrDefault(x => x.SageType == "Size").StoreTypeName;
                        optionsName.Add(OptionSize);
                        productOptionList.Add(new ProductOption() { Option = OptionSize, OptionType = Models.Shopify.Models.OptionType.Size });
                    }

                    //create for color
                    if (!CompleteItem.ItemColors.Any())
                    {
                        // Adds a placeholder colour 0 and size 0 to the in-memory lists so that
                        // the nested loops below always run at least once. For a plain item this
                        // produces one variant with ColorID 0 and SizeID 0.
                        CompleteItem.ItemColors.Add(new VelvaTo.Sage50c.EF.ItemColor() { ColorID = 0 });
                    }

                    if (!CompleteItem.ItemSizes.Any())
                    {
                        CompleteItem.ItemSizes.Add(new VelvaTo.Sage50c.EF.ItemSize() { SizeID = 0 });
                    }
                #endregion Create Options

                    int position = 1;
                    #region Add Variants


                    // COLORFILTER and SIZEFILTER mappings give IDs to exclude. Only the first
                    // resolved value is used, split on ';', so "2;5" skips IDs 2 and 5.
                    ExtraData extraDataColor = eCommerce.Settings.ExtraData.FirstOrDefault(x => x.StoreType.Equals("COLORFILTER", StringComparison.InvariantCultureIgnoreCase));
                    List<string> tmpcolorfiltervalues = new List<string>();
                    if (extraDataColor != null)
                        tmpcolorfiltervalues = new SageController().GetExtraDataItemValues(extraDataColor, item, false);

                    ExtraData extraDataSize = eCommerce.Settings.ExtraData.FirstOrDefault(x => x.StoreType.Equals("SIZEFILTER", StringComparison.InvariantCultureIgnoreCase));
                    List<string> tmpsizefiltervalues = new List<string>();

                    if (extraDataSize != null)
                        tmpsizefiltervalues = new SageController().GetExtraDataItemValues(extraDataSize, item, false);

                    List<string> colorFilter = new List<string>();
                    if (tmpcolorfiltervalues != null)
                    {
                        // A missing or empty value list leaves an empty filter, which means no
                        // colour is excluded.
                        colorFilter = tmpcolorfiltervalues.FirstOrDefault()?.Split(';').ToList();
                        if (colorFilter == null) colorFilter = new List<string>();
                    }

                    List<string> sizeFilter = new List<string>();
                    if (tmpsizefiltervalues != null)
                    {
                        sizeFilter = tmpsizefiltervalues.FirstOrDefault()?.Split(';').ToList();
                        if (sizeFilter == null) sizeFilter = new List<string>();
                    }

                    // Natural ordering by description applies only when there is more than one
                    // size and UseCustomWindowsOrder is set. A lone placeholder size has a count
                    // of 1 and so is sorted by SequenceNumber without touching Size.
                    IEnumerable<VelvaTo.Sage50c.EF.ItemSize> ListItemSizes = new List<VelvaTo.Sage50c.EF.ItemSize>();
                    //pegar no total de variations
                    if (CompleteItem.ItemSizes.Count > 1 && eCommerce.Settings.Export.Item.UseCustomWindowsOrder)
                        ListItemSizes = CompleteItem.ItemSizes.OrderByNatural(x => x.Size.Description);
                    else ListItemSizes = CompleteItem.ItemSizes.OrderBy(x => x.SequenceNumber);

                    // Colours follow the same rule as sizes: natural order by description for more
                    // than one colour with the setting on, otherwise SequenceNumber order.
                    IEnumerable<VelvaTo.Sage50c.EF.ItemColor> ListItemColors = new List<VelvaTo.Sage50c.EF.ItemColor>();
                    //pegar no total de variations
                    if (CompleteItem.ItemColors.Count > 1 && eCommerce.Settings.Export.Item.UseCustomWindowsOrder)
                        ListItemColors = CompleteItem.ItemColors.OrderByNatural(x => x.Color.Description);
                    else ListItemColors = CompleteItem.ItemColors.OrderBy(x => x.SequenceNumber);

                    // Computed once per item. Only an explicit true sets the CONTINUE inventory
                    // policy. False and null leave the policy unset.
                    bool? continueSellingWhenOutOfStock = ShopHelper.ContinueSellingWhenOutOfStock(item);

                    // The outer loop runs over sizes and the inner loop over colours. Excluded IDs
                    // are skipped, so variants are produced in size-major order.
                    foreach (var sizeVariant in ListItemSizes)
                    {
                        if (!sizeFilter.Contains(sizeVariant.SizeID.ToString()))
                        {
                            foreach (var colorVariant in ListItemColors)
                            {
                                if (!colorFilter.Contains(colorVariant.ColorID.ToString()))
                                {

                                    bool hasVariant = true;

                                    dynamic variant = new System.Dynamic.ExpandoObject();

                                    // The variation key is "{ItemID}-{ColorID}-{SizeID}", for
                                    // example "X1-3-0" for colour 3 with no size. The stored
                                    // variant id, the stock log and the price log all use this
                                    // key.
                                    string variationId = string.Format("{0}-{1}-{2}", item.ItemID, colorVariant.ColorID, sizeVariant.SizeID);

                                    // A stored Shopify variant id marks an existing variant, which
                                    // goes to the bulk update. A null id sends the variant to the
                                    // bulk create.
                                    variant.id = SyncController.UXSDExtraData.ToList().FirstOrDefault(x => x.IsVariation() && x.EntityID == variationId)?.Value;
                                    variant.barcode = new ShopHelper().GetColorSizeBarcode(item, colorVariant.ColorID, sizeVariant.SizeID);

                                    variant.inventoryItem = new System.Dynamic.ExpandoObject();
                                    variant.inventoryItem.cost = 0.00;
                                    variant.inventoryItem.tracked = true;
                                    variant.inventoryManagement = "SHOPIFY";

                                    variant.metafields = null;
                                    variant.position = position;
                                    variant.privateMetafields = null;
                                    variant.colorId = colorVariant.ColorID;
                                    variant.sizeId = sizeVariant.SizeID;
                                    variant.requiresShipping = true;

                                    // A variant with no colour and no size uses the plain item id
                                    // as its SKU. All other variants use the variation key.
                                    if (colorVariant.ColorID == 0 && sizeVariant.SizeID == 0)
                                        variant.sku = item.ItemID.ToString() ?? "";
                                    else
                                        variant.sku = string.Format("{0}-{1}-{2}", item.ItemID.ToString(), colorVariant.ColorID, sizeVariant.SizeID);

                                    variant.taxCode = string.Empty;
                                    variant.taxable = true;
                                    variant.title = query.Variables.Input.title;
                                    #region Update PriceLines
                                    if (eCommerce.Settings.Sync.SyncPrices || eCommerce.Settings.Sync.SyncPricesV2)
                                    {
                                        // The price comes from PriceLineID for this size, gross or
                                        // net depending on TaxIncludedPrice. If that price is 0,
                                        // the size-0 (item-level) price of the same line is used
                                        // instead.
                                        variant.price = eCommerce.Settings.Export.Item.TaxIncludedPrice ? (decimal)eCommerce.SmartApp.Engine.DSOCache.ItemProvider.GetItemSalePrice(item.ItemID, (short)eCommerce.Settings.Export.Item.PriceLineID, (short)sizeVariant.SizeID, eCommerce.SmartApp.Engine.SystemSettings.BaseCurrency).TaxIncludedPrice : (decimal)eCommerce.SmartApp.Engine.DSOCache.ItemProvider.GetItemSalePrice(item.ItemID, (short)eCommerce.Settings.Export.Item.PriceLineID, (short)sizeVariant.SizeID, eCommerce.SmartApp.Engine.SystemSettings.BaseCurrency).UnitPrice;
                                        if (variant.price == 0)
                                        {
                                            variant.price = eCommerce.Settings.Export.Item.TaxIncludedPrice ? (decimal)eCommerce.SmartApp.Engine.DSOCache.ItemProvider.GetItemSalePrice(item.ItemID, (short)eCommerce.Settings.Export.Item.PriceLineID, 0, eCommerce.SmartApp.Engine.SystemSettings.BaseCurrency).TaxIncludedPrice : (decimal)eCommerce.SmartApp.Engine.DSOCache.ItemProvider.GetItemSalePrice(item.ItemID, (short)eCommerce.Settings.Export.Item.PriceLineID, 0, eCommerce.SmartApp.Engine.SystemSettings.BaseCurrency).UnitPrice;
                                        }

                                        // The compare-at price comes from SalePriceLineID with the
                                        // same size-then-item fallback. A result of 0 becomes
                                        // null, so no compare-at price is sent.
                                        variant.compareAtPrice = eCommerce.Settings.Export.Item.TaxIncludedPrice ? (decimal)eCommerce.SmartApp.Engine.DSOCache.ItemProvider.GetItemSalePrice(item.ItemID, (short)eCommerce.Settings.Export.Item.SalePriceLineID, (short)sizeVariant.SizeID, eCommerce.SmartApp.Engine.SystemSettings.BaseCurrency).TaxIncludedPrice : (decimal)eCommerce.SmartApp.Engine.DSOCache.ItemProvider.GetItemSalePrice(item.ItemID, (short)eCommerce.Settings.Export.Item.SalePriceLineID, (short)sizeVariant.SizeID, eCommerce.SmartApp.Engine.SystemSettings.BaseCurrency).UnitPrice;
                                        if (variant.compareAtPrice == 0)
                                        {
                                            variant.compareAtPrice = eCommerce.Settings.Export.Item.TaxIncludedPrice ? (decimal)eCommerce.SmartApp.Engine.DSOCache.ItemProvider.GetItemSalePrice(item.ItemID, (short)eCommerce.Settings.Export.Item.SalePriceLineID, 0, eCommerce.SmartApp.Engine.SystemSettings.BaseCurrency).TaxIncludedPrice : (decimal)eCommerce.SmartApp.Engine.DSOCache.ItemProvider.GetItemSalePrice(item.ItemID, (short)eCommerce.Settings.Export.Item.SalePriceLineID, 0, eCommerce.SmartApp.Engine.SystemSettings.BaseCurrency).UnitPrice;
                                        }
                                        if (variant.compareAtPrice == 0)
                                        {
                                            variant.compareAtPrice = null;
                                        }

                                        // When the sale line is lower, the two values are swapped.
                                        // Price 50 with sale 40 becomes price 40 and compare-at
                                        // 50. A sale line at or above the price, for example 60
                                        // against 50, is dropped. A null compare-at price fails
                                        // both tests and stays null.
                                        if (variant.price <= variant.compareAtPrice)
                                        {
                                            variant.compareAtPrice = null;
                                        }
                                        else if (variant.compareAtPrice > 0)
                                        {
                                            var regularPrice = variant.price;
                                            variant.price = variant.compareAtPrice;
                                            variant.compareAtPrice = regularPrice;
                                        }

                                        // Forced updates log the final price pair for each
                                        // variation under the current sync GUID.
                                        if (forceUpdate)
                                        {
                                            new ShopHelper().AddSyncLog(new UX_SD_SyncLogs()
                                            {
                                                Key1 = "SHOP",
                                                Key2 = SyncController.SyncGUID.ToString(),
                                                Entity = "Variation",
                                                EntityID = variationId,
                                                Value = "Update price price: " + variant.price + ". compareAtPrice: " + variant.compareAtPrice,
                                            });
                                        }
                                    }
                                    #endregion Update PriceLines

                                    #region Update StockLines and Warehouse

                                    if (eCommerce.Settings.Sync.SyncStocks || eCommerce.Settings.Sync.SyncStocksV2)
                                    {

                                        // Stock lines are built on normal syncs and on stock-only
                                        // syncs, but not on forced price updates.
                                        if (!forceUpdate || updateOnlyStock)
                                        {
                                            variant.inventoryQuantities = new List<dynamic>();

                                            // Reserves are read from UX_SD_ExtraData for this
                                            // variation key with a parameterized query. A missing
                                            // row counts as 0 reserves.
                                            int? itemStockReserves = DtoExtensions.QueryFirstOrDefault<int?>(eCommerce.SmartApp.DTO, "SELECT TOP 1 Reserves FROM UX_SD_ExtraData WHERE EntityID = @EntityID AND Entity = 'Variation'", new { EntityID = variationId });

                                            itemStockReserves = itemStockReserves ?? 0;
                                            bool firstWarehouseRelation = true;
                                            // Each configured warehouse relation is handled on its
                                            // own. Its quantity is derived from the sync line with
                                            // its fixed quantity, multiplier and divider, then
                                            // adjusted and logged.
                                            eCommerce.Settings.Export.Item.WarehouseRelation.ForEach(warehousRelation =>
                                            {
                                                decimal qtySyncLine = FunctionsHelper.GetQtySyncLine(item.ItemID, (short)colorVariant.ColorID, (short)sizeVariant.SizeID, warehousRelation.SyncLineID, warehousRelation.FixedQty, warehousRelation.QtyLine, warehousRelation.MultiplierLine, warehousRelation.DivisionLine);
                                                bool reservesSubtracted = false;

                                                // Relations without a positive sync line id are
                                                // skipped entirely, and nothing is logged for them.
                                                if (warehousRelation.SyncLineID > 0)
                                                {
                                                    #region Code System AditionalStockAvailable
                                                    // When the helper reports true for the configured
                                                    // zero-check lines, the quantity for this colour and
                                                    // size is forced to 0.
                                                    if (ShopHelper.IsCodeSystemAditionalStockAvailable(eCommerce.Settings.Export.Item.AdditionalStockAvailableSkipIfZeroLinesEnabled, eCommerce.Settings.Export.Item.AdditionalStockAvailableLinesToCheckZero, item, (short)colorVariant.ColorID, (short)sizeVariant.SizeID))
                                                    {
                                                        qtySyncLine = 0;
                                                    }
                                                    #endregion Code System AditionalStockAvailable
                                                    #region Change stock based on completely reserved currentItemsReserves
                                                    // C# binds the else below to the inner if. When
                                                    // reserves are 0, nothing further happens. When
                                                    // reserves cover the whole quantity, for example 3
                                                    // against 3, the quantity becomes 0. Only when
                                                    // reserves are positive and smaller than the
                                                    // quantity does the reserve-mapping block run.
                                                    if (itemStockReserves > 0)
                                                        if ((qtySyncLine - (decimal)itemStockReserves) <= 0)
                                                        {
                                                            qtySyncLine = 0;
                                                        }
                                                    #endregion Change stock based on completely reserved currentItemsReserves
                                                    else
                                                    #region Update Stock with reserves based on mappings
                                                    {
                                                        if (eCommerce.Settings.Export.Item.ReservesEnabled)
                                                        {
                                                            // This quantity comes from the separate
                                                            // ReservesEnabled line settings and is used only in
                                                            // the threshold test below.
                                                            decimal qtySyncLineReserve = FunctionsHelper.GetQtySyncLine(item.ItemID, (short)colorVariant.ColorID, (short)sizeVariant.SizeID, eCommerce.Settings.Export.Item.ReservesEnabledSyncLineID, eCommerce.Settings.Export.Item.ReservesEnabledFixedQty, eCommerce.Settings.Export.Item.ReservesEnabledQtyLine, eCommerce.Settings.Export.Item.ReservesEnabledMultiplierLine, eCommerce.Settings.Export.Item.ReservesEnabledDivisionLine);
                                                            decimal qtyOnStockWithReserves = 0;
                                                            {
                                                                if (eCommerce.Settings.Export.Item.SubtractReservesFromStock)
                                                                {
                                                                    qtyOnStockWithReserves = (qtySyncLine - (decimal)itemStockReserves);
                                                                }
                                                                else
                                                                {
                                                                    // Example with ReservesAlwaysDo off, a fixed
                                                                    // quantity of 2, a reserve-line quantity of 7, a
                                                                    // LessThanOrEqual limit of 10 and a
                                                                    // GreaterThanOrEqual limit of 1: 7 - 2 = 5, 5 <= 10
                                                                    // holds, and ceiling(5) = 5 >= 1 holds, so the
                                                                    // reserves are subtracted.
                                                                    if ((eCommerce.Settings.Export.Item.ReservesAlwaysDo || (!eCommerce.Settings.Export.Item.ReservesAlwaysDo && ((qtySyncLineReserve - eCommerce.Settings.Export.Item.ReservesEnabledFixedQty) <= eCommerce.Settings.Export.Item.ReservesLessThanOrEqual))) && Math.Ceiling((qtySyncLineReserve - eCommerce.Settings.Export.Item.ReservesEnabledFixedQty)) >= eCommerce.Settings.Export.Item.ReservesGreaterThanOrEqual)
                                                                    { qtyOnStockWithReserves = (qtySyncLine - (decimal)itemStockReserves); }
                                                                    else
                                                                    { qtyOnStockWithReserves = (qtySyncLine); }
                                                                }

                                                                // First subtraction case: SubtractReservesFromStock
                                                                // is on, the quantity is positive, and the
                                                                // company-specific mode is on with no portal
                                                                // categories configured, so it applies to every
                                                                // category.
                                                                if (
                                                                      (eCommerce.Settings.Export.Item.SubtractReservesFromStock)
                                                                     && (qtySyncLine > 0)
                                                                     && (
                                                                         (eCommerce.Settings.Export.Item.EnableSubtractReservesSpecificCompany) && (string.IsNullOrEmpty(eCommerce.Settings.Export.Item.SubtractReservesSpecificCompanyPortalCats))
                                                                     )
                                                                 )
                                                                {
                                                                    qtySyncLine = qtySyncLine - (decimal)itemStockReserves;
                                                                    reservesSubtracted = true;
                                                                }
                                                                else if (
                                                                     (
                                                                        (eCommerce.Settings.Export.Item.SubtractReservesFromStock) && (
                                                                         (eCommerce.Settings.Export.Item.EnableSubtractReservesSpecificCompany) && (eCommerce.Settings.Export.Item.SubtractReservesSpecificCompanyPortalCats?.Contains(item.PortalCat.ToString()) ?? false) &&
                                                                         (
                                                                             (eCommerce.Settings.Export.Item.SubtractReservesSpecificCompanyOnlyStoreID?.ToUpper() == owner) ||
                                                                             (string.IsNullOrEmpty(eCommerce.Settings.Export.Item.SubtractReservesSpecificCompanyOnlyStoreID))
                                                                        )
                                                                     )
                                                                       && (qtySyncLine > 0)
                                                                    )
                                                                 )
                                                                {
                                                                    qtySyncLine = qtySyncLine - (decimal)itemStockReserves;
                                                                    reservesSubtracted = true;
                                                                }
                                                            }
                                                        }

                                                        // The remaining-items display applies either when
                                                        // subtraction is on and the company rule matches (or
                                                        // is off), or when subtraction is off or company
                                                        // mode is on. In both cases ShowRemainingItems must
                                                        // be set.
                                                        if (((eCommerce.Settings.Export.Item.SubtractReservesFromStock
                                                                && eCommerce.Settings.Export.Item.ShowRemainingItems)
                                                            && (
                                                                 (!eCommerce.Settings.Export.Item.EnableSubtractReservesSpecificCompany)
                                                                 ||
                                                                 (eCommerce.Settings.Export.Item.EnableSubtractReservesSpecificCompany && eCommerce.Settings.Export.Item.SubtractReservesSpecificCompanyPortalCats?.Contains(item.PortalCat.ToString()) == true
                                                                     && (string.IsNullOrEmpty(eCommerce.Settings.Export.Item.SubtractReservesSpecificCompanyOnlyStoreID) || eCommerce.Settings.Export.Item.SubtractReservesSpecificCompanyOnlyStoreID.ToUpper() == owner)
                                                                 )
                                                            ))
                                                           ||
                                                            (
                                                             (!eCommerce.Settings.Export.Item.SubtractReservesFromStock || eCommerce.Settings.Export.Item.EnableSubtractReservesSpecificCompany)
                                                                 && eCommerce.Settings.Export.Item.ShowRemainingItems
                                                            )
                                                        )
                                                        {
                                                            // With positive reserves the quantity is reduced
                                                            // once. The reservesSubtracted flag prevents a
                                                            // second subtraction when one of the earlier
                                                            // branches already took the reserves off.
                                                            if (((decimal)itemStockReserves > 0))
                                                            {

                                                                string varItemText = SyncController.UXSDExtraData.ToList().FirstOrDefault(x => x.IsVariation() && x.Key3 == warehousRelation.StoreID && x.EntityID == string.Format("{0}-{1}-{2}", item.ItemID.ToString(), colorVariant.ColorID, sizeVariant.SizeID))?.ReservesText;
                                                                ProductHelper productHelper = new ProductHelper();
                                                                productHelper.GetItemTranslationText(item.ItemID, varItemText, "en-en");
                                                                if (!reservesSubtracted)
                                                                    qtySyncLine = qtySyncLine - (decimal)itemStockReserves;
                                                            }
                                                            else
                                                            {
                                                                string varItemText = SyncController.UXSDExtraData.ToList().FirstOrDefault(x => x.IsVariation() && x.Key3 == warehousRelation.StoreID && x.EntityID == string.Format("{0}-{1}-{2}", item.ItemID.ToString(), colorVariant.ColorID, sizeVariant.SizeID))?.ReservesText;
                                                                ProductHelper productHelper = new ProductHelper();
                                                                var itemTranslationsText = productHelper.GetItemTranslationText(item.ItemID, varItemText, "en-en");
                                                            }
                                                        }
                                                    }
                                                    #endregion Update Stock with reserves based on mappings

                                                    ShopHelper shopHelper = new ShopHelper();
                                                    // The quantity is cast to int, which truncates
                                                    // toward zero (3.7 becomes 3). It is logged per
                                                    // warehouse under the sync GUID and the item id with
                                                    // its special characters cleaned.
                                                    shopHelper.AddStockIntoLog(SyncController.SyncGUID.ToString(), "SHOP", syncStore.StoreID.ToString(), Utils.CleanSpecialChars(item.ItemID), (int)qtySyncLine, warehousRelation.StoreID);
                                                }
                                            }
                                            );
                                        }
                                    }
                                    #endregion Update StockLines and Warehouse

                                    // The gross weight is sent as kilograms with no unit
                                    // conversion.
                                    variant.weight = (decimal)item.GrossWeight;
                                    variant.weightUnit = "KILOGRAMS";

                                    if (continueSellingWhenOutOfStock == true)
                                    {
                                        variant.inventoryPolicy = "CONTINUE";
                                    }

                                    #region Image
                                    if (eCommerce.Settings.Sync.SyncImages)
                                    {
                                        if (!forceUpdate && !updateOnlyStock)
                                        {
                                            // The variant image is looked up by colour only, so
                                            // every size of a colour gets the same file. The first
                                            // file becomes imageSrc after the base URL has its
                                            // trailing '/' removed and exactly one '/' added.
                                            List<string> image = new ImagesController().GetFileNamesFromVariantsImageFileNameMask(item, colorVariant.ColorID);
                                            if (image.Count > 0 && FTPController.UploadImages(image, ref uploadImagesList, item.ItemID))
                                            {
                                                variant.imageSrc = eCommerce.Settings.FTP.URL.TrimEnd('/') + "/" + Path.GetFileName(image.FirstOrDefault());
                                            }
                                        }
                                    }
                                    #endregion

                                    // Option values follow the colour-then-size order. The
                                    // placeholder ID 0 does not count, so plain items send no
                                    // options. Each distinct trimmed description is added once to
                                    // the matching ProductOption.
                                    List<string> optionValues = new List<string>();
                                    if (CompleteItem.ItemColors.Any(x => x.ColorID > 0))
                                    {
                                        string optionValue = colorVariant.Color.Description.ToString().Trim();
                                        optionValues.Add(optionValue);
                                        ProductOption colorOption = productOptionList.FirstOrDefault(fod => fod.OptionType == Models.Shopify.Models.OptionType.Color);
                                        if (colorOption != null && colorOption.Values.FirstOrDefault(fod => fod.Name == optionValue) == null)
                                        {
                                            colorOption?.Values.Add(new ProductOptionValue() { Name = optionValue });
                                        }
                                    }

                                    if (CompleteItem.ItemSizes.Any(x => x.SizeID > 0))
                                    {
                                        string optionValue = sizeVariant.Size.Description.ToString().Trim();
                                        optionValues.Add(optionValue);
                                        ProductOption sizeOption = productOptionList.FirstOrDefault(fod => fod.OptionType == Models.Shopify.Models.OptionType.Size);
                                        if (sizeOption != null && sizeOption.Values.FirstOrDefault(fod => fod.Name == optionValue) == null)
                                        {
                                            sizeOption?.Values.Add(new ProductOptionValue() { Name = optionValue });
                                        }
                                    }

                                    if (optionValues.Count > 0)
                                    {
                                        variant.options = optionValues;
                                    }

                                    if (hasVariant)
                                    {
                                        productOptions.Add(variant);
                                    }
                                }
                            }
                        }
                    }
                    #endregion Add Variants
                }


                if (isNew)
                {
                    // The option definitions are sent only on create. Updates rely on the variant
                    // option values and the later reorder step.
                    query.Variables.Input.productOptions = productOptionList;
                }

                #region SyncExtraData

                // Each extra-data mapping is resolved and routed by StoreType. For single-value
                // fields, the first resolved value is used, and a later mapping of the same type
                // overwrites an earlier one. A mapping that resolves to null is skipped.
                if (eCommerce.Settings.Sync.SyncExtraData)
                {
                    List<string> tags = new List<string>();

                    query.Variables.Input.seo = new System.Dynamic.ExpandoObject();
                    query.Variables.Input.seo.title = string.Empty;
                    query.Variables.Input.seo.description = string.Empty;

                    foreach (ExtraData extraData in eCommerce.Settings.ExtraData)
                    {
                        List<string> itemValues = new SageController().GetExtraDataItemValues(extraData, item, false);

                        if (itemValues == null)
                        {
                            continue;
                        }

                        List<string> cols;
                        string itemValue;
                        ProductMetaField metafield;

                        switch (extraData.StoreType.ToUpper())
                        {
                            case "COLLECTIONSTOJOIN":
                                cols = new List<string>();
                                foreach (string value in itemValues)
                                {
                                    // Each family id is turned into the stored collection id for
                                    // this store. Family ids without a stored collection add a
                                    // null entry.
                                    cols.Add(SyncController.UXSDExtraData.ToList()
                                            .Where(x => x.Key1 == "SHOP"
                                            && x.Key2 == eCommerce.Settings.StoreID.ToString()
                                            && x.Entity == "Family"
                                            && x.EntityID == value).FirstOrDefault()?.Value);
                                }
                                query.Variables.Input.collectionsToJoin = cols;
                                break;

                            case "TITLE":
                                query.Variables.Input.title = itemValues.FirstOrDefault();
                                break;
                            case "DESCRIPTION":
                                query.Variables.Input.descriptionHtml = itemValues.FirstOrDefault();
                                break;
                            case "SEOTITLE":
                                query.Variables.Input.seo.title = itemValues.FirstOrDefault();
                                break;
                            case "SEODESCRIPTION":
                                query.Variables.Input.seo.description = itemValues.FirstOrDefault();
                                break;

                            case "TYPE":
                                query.Variables.Input.productType = itemValues.FirstOrDefault();
                                break;

                            case "CATEGORY":
                                query.Variables.Input.category = itemValues.FirstOrDefault();
                                break;
                            case "VENDOR":
                                query.Variables.Input.vendor = itemValues.FirstOrDefault();
                                break;
                            case "TAG":
                                // Every value of every TAG mapping is collected, and they are
                                // joined with commas after the loop.
                                foreach (string itemValue2 in itemValues)
                                {
                                    tags.Add(itemValue2);
                                }
                                break;
                            case "HANDLE":
                                itemValue = itemValues.FirstOrDefault();

                                // Inside the switch, continue moves on to the next mapping, so an
                                // empty HANDLE value keeps the handle computed earlier.
                                if (string.IsNullOrEmpty(itemValue))
                                {
                                    continue;
                                }

                                query.Variables.Input.handle = itemValue;

                                break;
                            case "METAFIELD":

                                if (query.Variables.Input.metafields == null)
                                {
                                    query.Variables.Input.metafields = new List<ProductMetaField>();
                                }

                                metafield = new ProductMetaField();
                                // StoreTypeName must be in "namespace.key" form. "custom.material"
                                // gives namespace "custom" and key "material". A name without a
                                // dot makes the second index fail, and the outer catch then logs
                                // it and returns false.
                                metafield.Namespace = extraData.StoreTypeName.Split('.')[0];
                                metafield.Key = extraData.StoreTypeName.Split('.')[1];
                                metafield.Value = itemValues.FirstOrDefault();

                                // The metafield type is set only when StoreTypeType is given.
                                if (!string.IsNullOrEmpty(extraData.StoreTypeType))
                                {
                                    metafield.ValueType = extraData.StoreTypeType;
                                }

                                query.Variables.Input.metafields.Add(metafield);

                                break;

                        }
                    }

                    // With no TAG mappings the tags become an empty string.
                    query.Variables.Input.tags = string.Join(",", tags);

                }
                #endregion SyncExtraData

                #region General

                query.Variables.Input.published = active;
                // The T and Z in the format string are written as literal characters, and the
                // local time value is not converted. A null CreateDate makes .Value throw, which
                // is handled by the outer catch.
                query.Variables.Input.publishDate = item.CreateDate.Value.ToString("yyyy-MM-ddTHH:mm:ssZ");
                query.Variables.Input.publishOn = item.CreateDate.Value.ToString("yyyy-MM-ddTHH:mm:ssZ");
                query.Variables.Input.publishedAt = item.CreateDate.Value.ToString("yyyy-MM-ddTHH:mm:ssZ");
                #endregion General

                // The request is serialized with Newtonsoft. The response JObject is then mapped
                // to Response, which carries both top-level errors and the per-mutation data.
                JObject result = (JObject)client.Execute(Endpoint, Newtonsoft.Json.JsonConvert.SerializeObject(query), eCommerce.Settings.Store.SecurityProtocol, eCommerce.Settings.Store.LogRequests);

                Response resultErrors = result.ToObject<Response>();

                // Top-level GraphQL errors are logged with each message on its own "-" line, and
                // the method stops before any stored id is written.
                if (resultErrors != null && resultErrors.errors?.Count > 0)
                {
                    new ShopHelper().AddSyncLog(new UX_SD_SyncLogs()
                    {
                        Key1 = "SHOP",
                        Key2 = SyncController.SyncGUID.ToString(),
                        Entity = "Item",
                        EntityID = item.ItemID.ToString(),
                        Value = "Erro: " + string.Join(Environment.NewLine + "-", resultErrors?.errors.Select(x => x.message))
                    });

                    return false;
                }

                List<Edge> edges = new List<Edge>();

                if (isNew)
                {
                    // userErrors on productCreate are logged as "message: fields" pairs and end
                    // the method.
                    if (resultErrors != null && resultErrors.data.productCreate.userErrors?.Count > 0)
                    {
                        new ShopHelper().AddSyncLog(new UX_SD_SyncLogs()
                        {
                            Key1 = "SHOP",
                            Key2 = SyncController.SyncGUID.ToString(),
                            Entity = "Item",
                            EntityID = item.ItemID.ToString(),
                            Value = "Erro productCreate: " + string.Join(Environment.NewLine + "-", resultErrors?.data?.productCreate?.userErrors?.Select(s => s?.message + ": " + string.Join(",", s?.field)))
                        });

                        return false;
                    }

                    productId = resultErrors.data.productCreate.product.id;
                    edges = resultErrors.data.productCreate.product.variants.edges;

                    // productCreate returns a first variant. Giving its id to the first built
                    // variant sends that variant to the bulk update, which fills in the existing
                    // variant instead of creating an extra one.
                    if (isNew && productOptions?.FirstOrDefault() != null)
                        productOptions.FirstOrDefault().id = edges.FirstOrDefault()?.node?.id;
                }
                else
                {
                    // Update-side userErrors are handled the same way as create errors: they are
                    // logged and the method returns false.
                    if (resultErrors != null && resultErrors.data.productUpdate.userErrors?.Count > 0)
                    {
                        new ShopHelper().AddSyncLog(new UX_SD_SyncLogs()
                        {
                            Key1 = "SHOP",
                            Key2 = SyncController.SyncGUID.ToString(),
                            Entity = "Item",
                            EntityID = item.ItemID.ToString(),
                            Value = "Erro productUpdate: " + string.Join(Environment.NewLine + "-", resultErrors?.data?.productUpdate?.userErrors?.Select(s => s?.message + ": " + string.Join(",", s?.field)))
                        });

                        return false;
                    }

                    productId = resultErrors.data.productUpdate.product.id;
                    edges = resultErrors.data.productUpdate.product.variants.edges;
                }

                if (!string.IsNullOrWhiteSpace(productId))
                {
                    // Saves the product id under the item. The result is kept in the shared
                    // CanContinueWithSync member and gates all follow-up work.
                    CanContinueWithSync = new ShopHelper().UpdateUXSDExtraDataRecord(new UX_SD_ExtraData()
                    {
                        Entity = "Item",
                        EntityID = item.ItemID.ToString(),
                        Value = productId.ToString()

                    }, false, true, true, false);


                    // The variant work follows a fixed order. Variants removed from Sage are
                    // deleted first. Variants with ids are then updated, and variants without ids
                    // are created. The deletion needs the response from the mutation.
                    if (CanContinueWithSync && !forceUpdate && !updateOnlyStock)
                    {
                        // delete for product created with removed variant
                        VariantsDelete(item, productOptions, productOptionList, productId, resultErrors);

                        // update existing
                        VariantsCreateOrUpdate(item, productOptions.Where(x => !string.IsNullOrEmpty(x.id)).ToList(), optionsName, productId, @"mutation ProductVariantsUpdate($productId: ID!, $variants: [ProductVariantsBulkInput!]!) {
            productVariantsBulkUpdate(productId: $productId, variants: $variants) {
            productVariants {
                id
                barcode
                taxCode
                taxable
                inventoryItem{
                tracked
                sku
                countryCodeOfOrigin
                }
                selectedOptions {
                name
                value
                }
                inventoryPolicy
            }
            userErrors {
                field
                message
            }
            }
        }");

                        // insert new
                        VariantsCreateOrUpdate(item, productOptions.Where(x => string.IsNullOrEmpty(x.id)).ToList(), optionsName, productId, @"mutation ProductVariantsCreate($productId: ID!, $variants: [ProductVariantsBulkInput!]!) {
            productVariantsBulkCreate(productId: $productId, variants: $variants) {
            productVariants {
                id
                barcode
                taxCode
                taxable
                inventoryItem{
                tracked
                sku
                countryCodeOfOrigin
                }
                selectedOptions {
                name
                value
                }
                inventoryPolicy
            }
            userErrors {
                field
                message
            }
            }
        }");

                        //atualizar posições
                        if (resultErrors?.data?.productUpdate?.product?.options != null)
                        {
                            // Only the productUpdate response asks for options, so reordering runs
                            // only when an existing product was updated.
                            VariantsReorder(item, productOptionList, productId, resultErrors?.data.productUpdate.product.options);
                        }

                        if (eCommerce.Settings.Sync.SyncImages)
                        {
                            #region Images

                            // Collects the primary images and ItemMedia entries into one
                            // productCreateMedia call for the product id.
                            ProductCreateMediaVars productCreateMediasVars = new ProductCreateMediaVars()
                            {
                                ProductId = productId
                            };

                            GraphQLRequest<ProductCreateMediaVars> GraphQlProductCreateMedias = new GraphQLRequest<ProductCreateMediaVars>()
                            {
                                Query = @"
        mutation productCreateMedia($media: [CreateMediaInput!]!, $productId: ID!) {
          productCreateMedia(media: $media, productId: $productId) {
            media {
              alt
              mediaContentType
              status
            }
            mediaUserErrors {
              field
              message
            }
            product {
              id
              title
            }
          }
        }
        "
                            };

                            //re-upload all images, as it was removed
                            List<string> images = new ImagesController().GetFileNamesFromPrimaryImageFileNameMask(item);

                            // For each image, the last character of its base name is dropped, and
                            // other images with that prefix and the same extension are removed.
                            // With "A1.jpg" and "A2.jpg", each marks the other, so both leave the
                            // list. The prefix and the extension live in class-level fields, which
                            // are set only for base names longer than one character.
                            if (eCommerce.Settings.Export.Item.PrimaryImageFileNameMaskRemoveFromVariants)
                            {
                                List<string> listImagesToRemove = new List<string>();
                                images?.ForEach(x =>
                                {
                                    if (System.IO.Path.GetFileNameWithoutExtension(x).Length > 1)
                                    {
                                        imageFileNameStart = StringHelper.Left(System.IO.Path.GetFileNameWithoutExtension(x), System.IO.Path.GetFileNameWithoutExtension(x).Length - 1);
                                        imageFileNameExtension = System.IO.Path.GetExtension(x);
                                    }
                                    (from y in images
                                     where (y != x && y.StartsWith(imageFileNameStart) && y.EndsWith(imageFileNameExtension))
                                     select y)
                                                .ForEach(z => listImagesToRemove.Add(z));
                                });
                                listImagesToRemove.ForEach(x =>
                                    images.Remove(x)
                                );
                            }

                            // Media entries are added only after the FTP upload succeeds. The
                            // source URL is the FTP base URL plus the escaped file name, so "a
                            // b.jpg" becomes "a%20b.jpg".
                            if (FTPController.UploadImages(images, ref uploadImagesList, item.ItemID.ToString()))
                            {
                                foreach (string image in images)
                                {

                                    List<string> imageNames = null;

                                    // An IMAGENAME mapping of SageType QUERY supplies the alt
                                    // text. It is resolved again for every image and its first
                                    // value is used for all of them. Without it, the file name is
                                    // the alt text.
                                    ExtraData extraDataImageName = eCommerce.Settings.ExtraData.Where(x => x.StoreType.ToUpper() == "IMAGENAME" && x.SageType.ToUpper() == "QUERY")?.FirstOrDefault();
                                    if (extraDataImageName != null)
                                    {
                                        imageNames = new SageController().GetExtraDataItemValues(extraDataImageName, item, false);
                                    }

                                    productCreateMediasVars.Media.Add(new Medium
                                    {
                                        Alt = imageNames != null && !string.IsNullOrEmpty(imageNames.FirstOrDefault()) ? imageNames.FirstOrDefault() : Path.GetFileName(image),
                                        OriginalSource = eCommerce.Settings.FTP.URL.TrimEnd('/') + "/" + Uri.EscapeDataString(Path.GetFileName(image))
                                    });
                                }


                                List<Medium> itemMedia = null;
                                try
                                {
                                    // Extra media come from the "ItemMedia" mapping with {itemID}
                                    // replaced. A failure is only logged, and the primary images
                                    // still go out.
                                    itemMedia = new SageController().GetExtraDataPlaceHolderValueToObject<List<Models.Shopify.Models.Medium>>(eCommerce.Settings.ExtraData.FirstOrDefault(x => x.StoreType.Equals("ItemMedia", StringComparison.InvariantCultureIgnoreCase)), "{itemID}", item.ItemID);
                                }

                                catch (Exception ex)
                                {
                                    new ShopHelper().AddSyncLog(new UX_SD_SyncLogs()
                                    {
                                        Key1 = "SHOP",
                                        Key2 = SyncController.SyncGUID.ToString(),
                                        Entity = "Item",
                                        EntityID = item.ItemID.ToString(),
                                        Value = $"Error ItemMedia. Message: {ex.Message}",
                                    });
                                }


                                if (itemMedia != null && itemMedia.Count > 0)
                                {
                                    productCreateMediasVars.Media.AddRange(itemMedia);
                                }

                                if (productCreateMediasVars.Media.Count > 0)
                                {
                                    GraphQlProductCreateMedias.Variables = productCreateMediasVars;

                                    var productCreateMediasResponse = ((JObject)client.Execute(Endpoint, JsonConvert.SerializeObject(GraphQlProductCreateMedias), eCommerce.Settings.Store.SecurityProtocol, eCommerce.Settings.Store.LogRequests)).ToObject<ProductCreateMediaResponse>();

                                    // Media user errors are added to item.Errors and do not make
                                    // the method return false.
                                    if (productCreateMediasResponse?.Data?.ProductCreateMedia?.MediaUserErrors != null && productCreateMediasResponse.Data.ProductCreateMedia.MediaUserErrors.Count > 0)
                                    {
                                        productCreateMediasResponse.Data.ProductCreateMedia.MediaUserErrors.ForEach(x =>
                                        {
                                            item.Errors.Add(new Errors()
                                            {
                                                field = new List<string>() { x.Field },
                                                message = x.Message
                                            });

                                        });
                                    }
                                }
                            }
                            #endregion Images
                        }


                        new ShopHelper().AddSyncLog(new UX_SD_SyncLogs()
                        {
                            Key1 = "SHOP",
                            Key2 = SyncController.SyncGUID.ToString(),
                            Entity = "Item",
                            EntityID = item.ItemID.ToString(),
                            Value = "Get Images started."
                        });

                        // Old media are deleted only after the new uploads have been requested.
                        // This happens only when ids were captured before the update.
                        if (existingMediaIds != null && existingMediaIds.Count > 0)
                        {
                            new ShopHelper().AddSyncLog(new UX_SD_SyncLogs()
                            {
                                Key1 = "SHOP",
                                Key2 = SyncController.SyncGUID.ToString(),
                                Entity = "Item",
                                EntityID = item.ItemID.ToString(),
                                Value = "DeleteProductMedia old.",
                            });
                            DeleteProductMediaByIds(productId, existingMediaIds, item.ItemID.ToString());
                        }

                        // waits for all uploaded images to process
                        const int maxRetries = 5;
                        int retryAttempt = 0;
                        int sleepTimeInMs = 2000;
                        GraphQLRequest graphQLRequest = new GraphQLRequest()
                        {
                            Query = @"{  product(id:""" + productId + @""") { media(first:250) { edges { node { ... fieldsForMediaTypes } } } }}fragment fieldsForMediaTypes on Media { alt ... on MediaImage { id image { originalSrc } } ... on ExternalVideo { id embeddedUrl }}"
                        };
                        
                        Response getMediasResult = null;

                        while (retryAttempt < maxRetries)
                        {
                            getMediasResult = ((JObject)client.Execute(Endpoint, JsonConvert.SerializeObject(graphQLRequest), eCommerce.Settings.Store.SecurityProtocol, eCommerce.Settings.Store.LogRequests)).ToObject<Response>();

                            new ShopHelper().AddSyncLog(new UX_SD_SyncLogs()
                            {
                                Key1 = "SHOP",
                                Key2 = SyncController.SyncGUID.ToString(),
                                Entity = "Item",
                                EntityID = item.ItemID.ToString(),
                                Value = $"Get Images retry {retryAttempt + 1}/{maxRetries}. Pending edges: {getMediasResult?.data?.product?.media?.edges?.Count(a => a?.node?.image == null && string.IsNullOrEmpty(a?.node?.embeddedUrl)) ?? -1}. Sleeping {sleepTimeInMs}ms."
                            });

                            System.Threading.Thread.Sleep(sleepTimeInMs);
                            retryAttempt++;
                            sleepTimeInMs += 1000;

                            // The exit check runs after the sleep and the increment, so even a
                            // first-try success waits 2000 ms.
                            if (getMediasResult != null && !(getMediasResult.data?.product?.media?.edges?.Any(a => a?.node?.image == null && string.IsNullOrEmpty(a?.node?.embeddedUrl)) == true))
                            {
                                break;
                            }
                        }

                        // The message is logged only when the retry count reached its limit. A
                        // missing media list with fewer retries is passed over without a log.
                        if (retryAttempt >= maxRetries || getMediasResult?.data?.product?.media?.edges == null)
                        {
                            if (retryAttempt == maxRetries)
                            {
                                new ShopHelper().AddSyncLog(new UX_SD_SyncLogs()
                                {
                                    Key1 = "SHOP",
                                    Key2 = SyncController.SyncGUID.ToString(),
                                    Entity = "Item",
                                    EntityID = item.ItemID.ToString(),
                                    Value = $"Erro 'Get Images'. RetryCount: {retryAttempt} of {maxRetries}. Images not verified as properly loaded. Old images preserved for safety.",
                                });
                            }
                        }


                        new ShopHelper().AddSyncLog(new UX_SD_SyncLogs()
                        {
                            Key1 = "SHOP",
                            Key2 = SyncController.SyncGUID.ToString(),
                            Entity = "Item",
                            EntityID = item.ItemID.ToString(),
                            Value = "Get Images finished."
                        });

                        //update like in Associate a variant with a media
                        //https://shopify.dev/docs/apps/build/online-store/product-media/add-media

                        GraphQLRequest associateMediaQuery = new GraphQLRequest()
                        {
                            Query = "mutation ($variantMedia: [ProductVariantAppendMediaInput!]!) { productVariantAppendMedia(productId: \"" + productId + "\", variantMedia: $variantMedia) { product { id } productVariants { media(first: 10) {  edges {  node { mediaContentType preview { image { originalSrc } } } } } }  userErrors { code field message } } } "
                        };

                        associateMediaQuery.Variables.variantMedia = new List<object>();
                        // For each sent variant, the colour and size ids are recovered from its
                        // option descriptions. The variant id is then stored under the variation
                        // key, and a matching uploaded image is queued.
                        foreach (dynamic variant in productOptions)
                        {
                            object variantId = variant.id;
                            string colorDescription = string.Empty;
                            string sizeDescription = string.Empty;

                            int colorId = 0;
                            int sizeId = 0;

                            #region get colorId

                            try
                            {
                                if (eCommerce.Settings.ExtraData.Any())
                                {
                                    if (eCommerce.Settings.ExtraData.FirstOrDefault(xx => xx.SageType == "Color") != null && CompleteItem.ItemColors.Any(x => x.ColorID > 0))
                                    {
                                        // options exists only when the variant had colour or size
                                        // values. The first entry is read as the colour because
                                        // colour was added first.
                                        if (((IDictionary<string, object>)variant).TryGetValue("options", out object options))
                                        {
                                            colorDescription = variant.options[0];
                                        }
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }

                            try
                            {
                                if (!string.IsNullOrEmpty(colorDescription))
                                {
                                    // The colour is matched by trimmed description. When no colour
                                    // matches, the id stays 0.
                                    colorId = CompleteItem.ItemColors.FirstOrDefault(x => x.Color.Description.Trim() == colorDescription.Trim())?.ColorID ?? 0;
                                }

                            }
                            catch
                            {
                                colorId = 0;
                            }
                            #endregion get colorId

                            #region get sizeId

                            try
                            {
                                if (eCommerce.Settings.ExtraData.Any())
                                {

                                    if (eCommerce.Settings.ExtraData.FirstOrDefault(xx => xx.SageType == "Size") != null && CompleteItem.ItemSizes.Any(x => x.SizeID > 0))
                                    {
                                        if (((IDictionary<string, object>)variant).TryGetValue("options", out object options))
                                        {
                                            // The last option value is read as size, since size
                                            // was added after colour.
                                            sizeDescription = variant.options[variant.options.Count - 1];
                                        }

                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }


                            try
                            {
                                if (!string.IsNullOrEmpty(sizeDescription))
                                {
                                    // When no size description matches, FirstOrDefault gives null
                                    // and .SizeID throws. The catch then leaves sizeId at 0.
                                    sizeId = (CompleteItem.ItemSizes.FirstOrDefault(x => x.Size.Description.TrimStart().TrimEnd() == sizeDescription)).SizeID;
                                }

                            }
                            catch
                            {
                                sizeId = 0;
                            }
                            #endregion get sizeId
                            // The key is rebuilt from the ids found in the descriptions. Two
                            // colours with the same description would both resolve to the first
                            // one's id.
                            string variationId = string.Format("{0}-{1}-{2}", item.ItemID.ToString(), colorId, sizeId);
                            // Stores the variant's Shopify id under its variation key. A failed
                            // write stops the method with false before media linking and
                            // publishing.
                            CanContinueWithSync = new SmartShop.Core.Helpers.ShopHelper().UpdateUXSDExtraDataRecord(new UX_SD_ExtraData()
                            {
                                Entity = "Variation",
                                EntityID = variationId,
                                Value = (string)variantId
                            }, false, true, true, false);

                            if (CanContinueWithSync)
                            {
                                // Image linking applies only to variants with a real colour or
                                // size. It uses the colour's variant-image files, just as the
                                // build loop did.
                                if (eCommerce.Settings.Sync.SyncImages && (colorId > 0 || sizeId > 0))
                                {
                                    List<string> image = new ImagesController().GetFileNamesFromVariantsImageFileNameMask(item, colorId);
                                    if (image.Count > 0 && FTPController.UploadImages(image, ref uploadImagesList, item.ItemID.ToString()))
                                    {
                                        string imageFileName = Path.GetFileName(image[0]);
                                        string imageFileNameWithoutExtension = Path.GetFileNameWithoutExtension(imageFileName);
                                        // Skips the media captured before the update. It picks the
                                        // first edge whose source URL or alt contains the file's
                                        // base name, so "red.jpg" matches any source containing
                                        // "red".
                                        var images = getMediasResult.data.product.media.edges
                                            .Where(w => existingMediaIds == null || !existingMediaIds.Contains(w.node?.id))
                                            .FirstOrDefault(w => (!string.IsNullOrEmpty(w.node?.image?.originalSrc) && w.node.image.originalSrc.Contains(imageFileNameWithoutExtension)) || (!string.IsNullOrEmpty(w.node?.alt) && w.node.alt.Contains(imageFileNameWithoutExtension)));
                                        if (images != null)
                                        {
                                            associateMediaQuery.Variables.variantMedia.Add(new
                                            {
                                                id = variantId,
                                                mediaIds = new List<string>() {
                                                     images.node.id
                                                }
                                            });
                                        }
                                        else
                                        {
                                            // An image that was uploaded but is missing from the
                                            // media list is logged, and linking goes on for the
                                            // other variants.
                                            new ShopHelper().AddSyncLog(new UX_SD_SyncLogs()
                                            {
                                                Key1 = "SHOP",
                                                Key2 = SyncController.SyncGUID.ToString(),
                                                Entity = "Item",
                                                EntityID = item.ItemID.ToString(),
                                                Value = "Image " + imageFileName + " was not found in shopify item image list."
                                            });
                                        }
                                    }
                                }
                            }
                            else
                            {
                                return false;
                            }
                        }

                        // Sends all the queued variant-media pairs in one request. The two counts
                        // are the retry arguments of AttachMediaToVariantsWithRetry.
                        AttachMediaToVariantsWithRetry(associateMediaQuery, item.ItemID.ToString(), 10, 5);

                        // Publishing, inventory activation and inventory item data (origin country
                        // and the IntraStat code) run last, once the variants and media are in
                        // place.
                        PublishToChannels(productId, item.ItemID);
                        ActivateInventoryLevel(productId, item.ItemID);
                        PublishToInventoryItem(productId, item.ItemID, item.OriginCountryID, item.IntraStatCN);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a null CreateDate or a malformed metafield name, is
                // written to the sync log with its stack trace and to the application logger, and
                // the method returns false.
                string stackTrace = string.IsNullOrEmpty(ex.StackTrace) ? string.Empty : ex.StackTrace;
                new ShopHelper().AddSyncLog(new UX_SD_SyncLogs()
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = "Item",
                    EntityID = item.ItemID.ToString(),
                    Value = "Erro exception: " + ex.Message + ". StackTrace: " + stackTrace
                });

                eCommerce.SmartApp.Logger.Error(ex);
                return false;
            }

            // Also reached when the product id came back blank, or on forced and stock-only runs
            // after the id was stored. In both cases the follow-up steps are skipped.
            return true;

        }

    }
}
