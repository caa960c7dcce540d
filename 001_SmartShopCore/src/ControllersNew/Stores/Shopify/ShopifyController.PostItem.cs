/*
 * Builds one Shopify product from a local item and sends it through Shopify's GraphQL API: a
 * productCreate for a new product, or a productUpdate of the product already mapped to the item.
 * PostItem fills a dynamic GraphQLRequest with product fields and turns each size and colour pair
 * into a variant object with its price, per-location stock, image and option values. It then adds
 * any fields that come from the configured extra-data mappings. After the product call it saves
 * the product id in the shared SyncController.UXSDExtraData mapping. It then deletes, updates,
 * creates and reorders variants, uploads and attaches media, waits for that media to be ready,
 * stores each variant's mapping and appends the variant images. Failures in the main steps are
 * written to the sync log under the current SyncGUID and end the method with false.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VelvaTo.Core.Extensions;
using VelvaTo.Core.Models;
using SmartShop.Core.HelpersNew;
using SmartShop.Core.Models;
using SmartShop.Core.Models.Shopify.Models;
using Formatting = Newtonsoft.Json.Formatting;
using eCommerce = SmartShop.Core.HelpersNew.ApplicationHelper;
using File = System.IO.File;

namespace SmartShop.Core.ControllersNew.Stores.Shopify
{
    public partial class ShopifyController : IStore<IDocumentFilter>
    {
        /// <summary>
        /// exportOnlyRecordsAddedOrModified picks the mode: true sends productCreate, false updates
        /// the product already mapped to the item. addOrUpdateProduct sets the status to ACTIVE or
        /// ARCHIVED and sets the published flag. When updateOnlyRecordsNotDeleted or
        /// updateOnlyStock is true, the method skips the media and metafield deletion and the
        /// variant sync that follows the product call. updateOnlyRecordsNotDeleted also logs each
        /// variant's prices. Stock quantities are built unless updateOnlyRecordsNotDeleted is set
        /// alone. Returns true when no step failed, and also when the product call returns an empty
        /// product id.
        /// </summary>
        public bool PostItem(Item item, bool exportOnlyRecordsAddedOrModified, bool addOrUpdateProduct, bool updateOnlyRecordsNotDeleted, bool updateOnlyStock)
        {
            try
            {
                // Passed by ref to every FTPController.UploadImages call in this method, so one
                // list is shared by the variant, product and variant-append uploads of this item.
                var uploadImagesList = new List<string>();

                // The request starts as a productCreate mutation. In update mode the query is
                // replaced below, but the same Variables.Input object is still filled for both
                // mutations.
                var query = new GraphQLRequest();
                // Both mutations ask for the product id, its first 250 media and its first 100
                // variants with their selected options. The variant edges are read back after the
                // call.
                query.Query = @"mutation ProductCreate($input: ProductInput!) { productCreate(input: $input) { product { id, media(first: 250)  { edges {node { ... on MediaImage { id alt image { originalSrc } } } } }, variants(first: 100) { edges { node { id, selectedOptions { name, value }}}}} userErrors { field message }}}";
                
                if (!exportOnlyRecordsAddedOrModified)
                {
                    // Looks up the Shopify product id stored for this item under Key1 "SHOP", Key2
                    // the store id and Entity "Item". The result is null when the item was never
                    // mapped, and that null becomes the input id.
                    var existingProductId = SyncController.UXSDExtraData.FirstOrDefault(x => x.Key1 == "SHOP" && x.Key2 == ApplicationHelper.Settings.StoreID.ToString() && x.Entity == "Item" && x.EntityID == item.ItemID.ToString())?.Value;

                    // The update mutation also returns the product options with their value ids,
                    // which the create mutation does not ask for.
                    query.Query = @"mutation ProductUpdate($input: ProductInput!) {  productUpdate(input: $input) { product { id options { id name optionValues { id name } } media(first: 250)  { edges {node { ... on MediaImage { id alt image { originalSrc } } } } },  variants(first: 100) { edges { node { id, selectedOptions { name, value }}}}} userErrors { field message }}}";
                    query.Variables.Input.id = existingProductId;

                    // A full update, meaning neither restricted flag is set, removes the existing
                    // metafields (only when the setting asks for it) and all existing media first.
                    // The media and metafields sent later in this method then take their place
                    // instead of adding to the old ones.
                    if (!updateOnlyRecordsNotDeleted && !updateOnlyStock)
                    {
                        if (ApplicationHelper.Settings.Export.Item.DeleteProductMetafieldsOnUpdate)
                        {
                            DeleteProductMetafields(query.Variables.Input.id, item.ItemID.ToString());
                        }
                        DeleteProductMedia(query.Variables.Input.id, item.ItemID.ToString());
                    }
                }

                // Joins the product to the collection mapped to the item's family. The list always
                // has one entry, and that entry is null when the family has no mapping. A
                // COLLECTIONSTOJOIN extra-data entry later replaces the whole list.
                query.Variables.Input.collectionsToJoin = new List<string>() { SyncController.UXSDExtraData.ToList().FirstOrDefault(x => x.Key1 == "SHOP" && x.Key2 == ApplicationHelper.Settings.StoreID.ToString() && x.Entity == "Family" && x.EntityID == item.Family.FamilyID.ToString())?.Value };
                query.Variables.Input.giftCard = false;
                query.Variables.Input.giftCardTemplateSuffix = string.Empty;
                // The handle is the item id with every character removed except ASCII letters,
                // digits, spaces and hyphens. For example, "AB/12.3" becomes "AB123". A HANDLE
                // extra-data value can override it later.
                query.Variables.Input.handle = new Regex("[^a-zA-Z0-9 -]").Replace(item.ItemID, "");
                // Both the description and the title start as the Description of the item name in
                // the configured export language. They are null when no name matches. TITLE and
                // DESCRIPTION extra-data entries can override them.
                query.Variables.Input.descriptionHtml = item.ItemNames?.FirstOrDefault(x => x.LanguageID == ApplicationHelper.Settings.Export.Item.LanguageID)?.Description;
                if (!updateOnlyRecordsNotDeleted && !updateOnlyStock)
                {
                    query.Variables.media = new List<object>();
                }
                // Stays null unless a METAFIELD extra-data entry creates the list later on.
                query.Variables.Input.metafields = null;
                query.Variables.Input.redirectNewHandle = true;
                // Archives the product when addOrUpdateProduct is false. The published flag set
                // near the end follows the same argument.
                query.Variables.Input.status = addOrUpdateProduct ? "ACTIVE" : "ARCHIVED";
                query.Variables.Input.templateSuffix = string.Empty;
                query.Variables.Input.title = item.ItemNames?.FirstOrDefault(x => x.LanguageID == ApplicationHelper.Settings.Export.Item.LanguageID)?.Description;

                // An extra-data entry with StoreType templateSuffix (matched ignoring case)
                // supplies the theme template suffix from its first value. An empty value keeps
                // the empty default.
                var templateSuffixExtraData = ApplicationHelper.Settings.ExtraData.FirstOrDefault(x => x.StoreType.Equals(("templateSuffix"), StringComparison.InvariantCultureIgnoreCase));
                if (templateSuffixExtraData != null)
                {
                    var extraDataItemValues = new SageController().GetExtraDataItemValues(templateSuffixExtraData, item)?.FirstOrDefault();
                    if (!string.IsNullOrEmpty(extraDataItemValues))
                    {
                        query.Variables.Input.templateSuffix = extraDataItemValues;
                    }
                }

                // listMedias collects the variant objects built below. They are later sent to the
                // variant mutations and walked to store mappings and attach images.
                // listOptionsValuesName keeps the option names in colour-then-size order.
                // productOptions collects the distinct option values that productCreate needs.
                var listMedias = new List<object>();
                var listOptionsValuesName = new List<string>();
                var productOptions = new List<ProductOption>();
                // All variant building depends on SyncVariants. When it is off, listMedias stays
                // empty, so the product goes out without variants from this item and the later
                // per-variant loops do nothing.
                if (ApplicationHelper.Settings.Sync.SyncVariants)
                {
                    // A Colour option is declared only when a Color mapping exists and the item
                    // has real colours. The check runs before the placeholder colour is added
                    // below, so an item without colours gets no Colour option.
                    if (ApplicationHelper.Settings.ExtraData.Any(x => x.SageType.Equals(("Color"), StringComparison.InvariantCultureIgnoreCase)))
                    {
                        if (item.ItemColors?.Count > 0)
                        {
                            string optionValuesName = ApplicationHelper.Settings.ExtraData.FirstOrDefault(x => x.SageType == "Color").StoreTypeName;

                            listOptionsValuesName.Add(optionValuesName);

                            productOptions.Add(new ProductOption()
                            {
                                Option = optionValuesName,
                                OptionType = OptionType.Color
                            });
                        }
                    }

                    // The same rule applies to the Size option. Its name comes from the
                    // StoreTypeName of the Size mapping, and it is added after the colour name,
                    // which keeps the colour-then-size order.
                    if (ApplicationHelper.Settings.ExtraData.Any(x => x.SageType.Equals(("Size"), StringComparison.InvariantCultureIgnoreCase)))
                    {
                        if (item.ItemSizes?.Count > 0)
                        {
                            string optionValuesName = ApplicationHelper.Settings.ExtraData.FirstOrDefault(x => x.SageType == "Size").StoreTypeName;
                            listOptionsValuesName.Add(optionValuesName);

                            productOptions.Add(new ProductOption()
                            {
                                Option = optionValuesName,
                                OptionType = OptionType.Size
                            });
                        }
                    }

                    // An empty colour list gets a placeholder with ColorID 0, and the size list
                    // below is handled the same way. This lets the nested size and colour loop
                    // still produce one variant. For example, sizes S and M with no colours give
                    // the variants item-0-S and item-0-M. A null list gets no placeholder.
                    if (item.ItemColors != null && !item.ItemColors.Any())
                    {
                        item.ItemColors.Add(new ItemColor()
                        {
                            ColorID = 0
                        });
                    }

                    if (item.ItemSizes != null && !item.ItemSizes.Any())
                    {
                        item.ItemSizes.Add(new ItemSize()
                        {
                            SizeID = 0
                        });
                    }

                    // Used as the variant position value.
                    var count = 1;

                    // COLORFILTER and SIZEFILTER extra-data entries list the ids to exclude from
                    // the variants. Only the first value is read, split on ';'. For example, "3;7"
                    // skips colours 3 and 7.
                    var colorFilterExtraData = ApplicationHelper.Settings.ExtraData.FirstOrDefault(x => x.StoreType.Equals(("COLORFILTER"), StringComparison.InvariantCultureIgnoreCase));
                    var colorfilterValue = new List<string>();

                    if (colorFilterExtraData != null)
                    {
                        colorfilterValue = new SageController().GetExtraDataItemValues(colorFilterExtraData, item);
                    }

                    var sizeFilterExtraData = ApplicationHelper.Settings.ExtraData.FirstOrDefault(x => x.StoreType.Equals(("SIZEFILTER"), StringComparison.InvariantCultureIgnoreCase));
                    var sizefilterValue = new List<string>();
                    if (sizeFilterExtraData != null)
                    {
                        sizefilterValue = new SageController().GetExtraDataItemValues(sizeFilterExtraData, item);
                    }

                    var colorFilterList = new List<string>();
                    // When the values list is null the filter keeps its empty list. When the first
                    // value is missing, the null from Split falls back to an empty list. Either
                    // way, Contains below never runs on null.
                    if (colorfilterValue != null)
                    {
                        colorFilterList = colorfilterValue.FirstOrDefault()?.Split(';').ToList();

                        if (colorFilterList == null)
                        {
                            colorFilterList = new List<string>(){};
                        }
                    }

                    var sizeFilterList = new List<string>();
                    if (sizefilterValue != null)
                    {
                        sizeFilterList = sizefilterValue.FirstOrDefault()?.Split(';').ToList();

                        if (sizeFilterList == null)
                        {
                            sizeFilterList = new List<string>(){};
                        }
                    }

                    IEnumerable<ItemSize> orderedSizeList = new List<ItemSize>();
                    // With UseCustomWindowsOrder and more than one size, the sizes are ordered by
                    // OrderByNatural on their description. Otherwise they follow SequenceNumber. A
                    // null ItemSizes leaves orderedSizeList null, and then no variants are built.
                    if (item.ItemSizes?.Count > 1 && ApplicationHelper.Settings.Export.Item.UseCustomWindowsOrder) {
                        orderedSizeList = item.ItemSizes?.OrderByNatural(x => x.Size.Description);
                    }
                    else {
                        orderedSizeList = item.ItemSizes?.OrderBy(x => x.SequenceNumber);
                    }

                    IEnumerable<ItemColor> orderedColorList = new List<ItemColor>();
                    // Colours follow the same ordering rule as sizes. A null colour list turns
                    // into an empty sequence in the loop below, which also yields no variants.
                    if (item.ItemColors?.Count > 1 && ApplicationHelper.Settings.Export.Item.UseCustomWindowsOrder) {
                        orderedColorList = item.ItemColors?.OrderByNatural(x => x.Color.Description);
                    }
                    else {
                        orderedColorList = item.ItemColors?.OrderBy(x => x.SequenceNumber);
                    }

                    // Evaluated once per item, and it applies to every variant. Only an explicit
                    // true sets the CONTINUE policy below. False or null leaves inventoryPolicy
                    // unset.
                    var continueSellingWhenOutOfStock = HelpersNew.ShopHelper.ContinueSellingWhenOutOfStock(item);
                    if (orderedSizeList != null)
                    {
                        // Sizes form the outer loop and colours the inner one. With sizes S, M and
                        // colours Red, Blue, the order is S-Red, S-Blue, M-Red, M-Blue. Filtered
                        // ids are skipped at either level.
                        foreach (var sizeVariant in orderedSizeList)
                        {
                            if (!sizeFilterList.Contains(sizeVariant.SizeID.ToString()))
                            {
                                foreach (var colorVariant in orderedColorList ?? Enumerable.Empty<ItemColor>())
                                {
                                    if (!colorFilterList.Contains(colorVariant.ColorID.ToString()))
                                    {
                                        dynamic variant = new ExpandoObject();
                                        // This key, item-colour-size, is the EntityID of the
                                        // variant's mapping record. It is read here to reuse a
                                        // known Shopify variant id and written back after the
                                        // variant sync.
                                        var variationId = $"{item.ItemID}-{colorVariant.ColorID}-{sizeVariant.SizeID}";

                                        // Identiticadores comuns a todas as variantes.
                                        variant.id = SyncController.UXSDExtraData.FirstOrDefault(x => x.Key1 == "SHOP" && x.Key2 == ApplicationHelper.Settings.StoreID.ToString() && x.Entity == "Variation" && x.EntityID == variationId)?.Value;
                                        // The barcode is looked up per colour and size pair, so
                                        // each variant can carry its own code.
                                        variant.barcode = new ShopHelper().GetColorSizeBarcode(item, colorVariant.ColorID, sizeVariant.SizeID);
                                        variant.inventoryItem = new ExpandoObject();
                                        variant.inventoryItem.cost = 0.00;
                                        variant.inventoryItem.tracked = true;
                                        variant.inventoryItem.inventoryManagement = "SHOPIFY";
                                        variant.metafields = null;
                                        variant.position = count;
                                        variant.privateMetafields = null;

                                        // colorId and sizeId are kept on the variant object next
                                        // to the Shopify fields, together with the local ids of
                                        // the pair.
                                        variant.colorId = colorVariant.ColorID;
                                        variant.sizeId = sizeVariant.SizeID;
                                        variant.requiresShipping = true;

                                        // The placeholder pair 0-0 uses the plain item id as SKU.
                                        // Any other pair uses item-colour-size, for example
                                        // "A100-3-5".
                                        if (colorVariant.ColorID == 0 && sizeVariant.SizeID == 0)
                                        {
                                            variant.sku = item.ItemID.ToString() ?? "";
                                        }
                                        else
                                        {
                                            variant.sku = $"{item.ItemID}-{colorVariant.ColorID}-{sizeVariant.SizeID}";
                                        }

                                        variant.taxCode = string.Empty;
                                        variant.taxable = true;
                                        // The variant title copies the product title at this
                                        // point. That is the language-name title, set before any
                                        // TITLE extra-data override further down.
                                        variant.title = query.Variables.Input.title;

                                        // Prices are set only when price sync is enabled.
                                        // TaxIncludedPrice picks between the item's tax-included
                                        // price and its unit price.
                                        if (ApplicationHelper.Settings.Sync.SyncPrices || ApplicationHelper.Settings.Sync.SyncPricesV2)
                                        {
                                            variant.price = ApplicationHelper.Settings.Export.Item.TaxIncludedPrice ? item.TaxIncludedPrice : item.UnitPrice;

                                            if (variant.price == 0) //0.0
                                            {
                                                variant.price = ApplicationHelper.Settings.Export.Item.TaxIncludedPrice ? item.TaxIncludedPrice : item.UnitPrice;
                                            }

                                            variant.compareAtPrice = ApplicationHelper.Settings.Export.Item.TaxIncludedPrice ? item.TaxIncludedPrice : item.UnitPrice;

                                            if (variant.compareAtPrice == 0) //0.0
                                            {
                                                variant.price = ApplicationHelper.Settings.Export.Item.TaxIncludedPrice ? item.TaxIncludedPrice : item.UnitPrice;

                                                variant.compareAtPrice = null;
                                            }

                                            // When price is at or below compareAtPrice, the
                                            // compare price is dropped. When it is higher and
                                            // compareAtPrice is positive, the two values swap so
                                            // compareAtPrice holds the larger one.
                                            if (variant.price <= variant.compareAtPrice)
                                            {
                                                variant.compareAtPrice = null;
                                            }
                                            else if (variant.compareAtPrice > 0)
                                            {
                                                var previousPrice = variant.price;
                                                variant.price = variant.compareAtPrice;
                                                variant.compareAtPrice = previousPrice;
                                            }

                                            // In the price-only run, each variant's final price
                                            // pair is logged under its item-colour-size key.
                                            if (updateOnlyRecordsNotDeleted)
                                            {
                                                var logItem = new UX_SD_SyncLogsModel()
                                                {
                                                    Key1 = "SHOP",
                                                    Key2 = SyncController.SyncGUID.ToString(),
                                                    Entity = "Variation",
                                                    EntityID = variationId,
                                                    Value = string.Format("Update price price: {0}. compareAtPrice: {1}", variant.price, variant.compareAtPrice)
                                                };

                                                ShopHelper.AddSyncLog(logItem);
                                            }
                                        }

                                        if (ApplicationHelper.Settings.Sync.SyncStocks || ApplicationHelper.Settings.Sync.SyncStocksV2)
                                        {
                                            // The non-short-circuit OR is true unless only
                                            // updateOnlyRecordsNotDeleted is set. Stock is
                                            // therefore sent in full runs and stock-only runs, but
                                            // not in the price-only run.
                                            if (!updateOnlyRecordsNotDeleted | updateOnlyStock)
                                            {
                                                variant.inventoryQuantities = new List<dynamic>();

                                                // Reserves come from the item's mapping record, and
                                                // are 0 when the item has none.
                                                var extraDataItemReserves = SyncController.UXSDExtraData.Where(x => x.Key1 == "SHOP" && x.Key2 ==
                                                    ApplicationHelper.Settings.StoreID.ToString() && x.Entity == "Item" && x.EntityID == item.ItemID.ToString()).Count() > 0
                                                    ? SyncController.UXSDExtraData.Where(x => x.Key1 == "SHOP" && x.Key2 == ApplicationHelper.Settings.StoreID.ToString()
                                                    && x.Entity == "Item" && x.EntityID == item.ItemID.ToString()).FirstOrDefault().Reserves : 0;

                                                var firstWarehouseRelation = true;

                                                // Each relation gives the stock of its warehouses
                                                // at its shop location. The item's reserves are
                                                // taken off the first relation only, and no
                                                // quantity goes below zero.
                                                ApplicationHelper.Settings.Export.Item.WarehouseRelation.ForEach(warehouseRelation =>
                                                {
                                                    // Example: reserves 3 with relations holding 10 and
                                                    // 4 units gives 7 at the first location and 4 at the
                                                    // second. With reserves 12, the first location gets
                                                    // 0 instead of -2.
                                                    var qtySyncLine = GetVariationStock(item, colorVariant.ColorID, sizeVariant.SizeID, warehouseRelation.WarehouseIDs);
                                                    if (firstWarehouseRelation)
                                                    {
                                                        qtySyncLine -= extraDataItemReserves;
                                                        firstWarehouseRelation = false;
                                                    }

                                                    variant.inventoryQuantities.Add(new { availableQuantity = qtySyncLine < 0 ? 0 : (int)qtySyncLine, locationId = warehouseRelation.location });
                                                });
                                            }
                                        }

                                        // The weight is always sent in kilograms.
                                        variant.weight = (decimal)item.GrossWeight;
                                        variant.weightUnit = "KILOGRAMS";

                                        if (continueSellingWhenOutOfStock.HasValue && continueSellingWhenOutOfStock.Value)
                                        {
                                            variant.inventoryPolicy = "CONTINUE";
                                        }

                                        // The variant image is skipped in price-only and
                                        // stock-only runs. The files come from the variant image
                                        // mask for this colour, and after a successful upload only
                                        // the first file's name is joined to the FTP URL.
                                        if (ApplicationHelper.Settings.Sync.SyncImages && !updateOnlyRecordsNotDeleted)
                                        {
                                            if (!updateOnlyStock)
                                            {
                                                var imagesFileName = new ImagesController().GetFileNamesFromVariantsImageFileNameMask(item, colorVariant.ColorID);

                                                if (imagesFileName.Count > 0)
                                                {
                                                    if (FTPController.UploadImages(imagesFileName, ref uploadImagesList, item.ItemID))
                                                    {
                                                        variant.imageSrc = ApplicationHelper.Settings.FTP.URL.TrimEnd('/') + "/" + Path.GetFileName(imagesFileName.FirstOrDefault());
                                                    }
                                                }
                                            }
                                        }

                                        // The option values are filled colour first and size
                                        // second, each trimmed. The mapping loop below depends on
                                        // this order when it reads options[0] and options[1] to
                                        // recover the colour and size ids.
                                        var options = new List<string>();

                                        // A colour value is added only when the item has at least
                                        // one real colour (id above 0). This means items with only
                                        // the placeholder colour send the size alone.
                                        if (item.ItemColors.Any(x => x.ColorID > 0))
                                        {
                                            var optionValue = colorVariant.Color.Description.ToString().Trim();
                                            options.Add(optionValue);
                                            var productOption = productOptions.FirstOrDefault(fod => fod.OptionType == OptionType.Color);
                                            if (productOption != null)
                                            {
                                                // Each distinct colour description is added once to
                                                // the declared Colour option, so several variants
                                                // with the same colour share one option value.
                                                if (productOption.Values.FirstOrDefault(fod => fod.Name == optionValue) == null)
                                                {
                                                    productOption?.Values.Add(new ProductOptionValue
                                                    {
                                                        Name = optionValue
                                                    });
                                                }
                                            }
                                        }

                                        // The size value follows the same rules as the colour:
                                        // only for items with a real size, trimmed, and added once
                                        // to the declared Size option.
                                        if (item.ItemSizes.Any(x => x.SizeID > 0))
                                        {
                                            var optionValue = sizeVariant.Size.Description.ToString().Trim();
                                            options.Add(optionValue);

                                            var productOption = productOptions.FirstOrDefault(fod => fod.OptionType == OptionType.Size);

                                            if (productOption != null)
                                            {
                                                if (productOption.Values.FirstOrDefault(fod => fod.Name == optionValue) == null)
                                                {
                                                    productOption?.Values.Add(new ProductOptionValue()
                                                    {
                                                        Name = optionValue
                                                    });
                                                }
                                            }
                                        }

                                        // options is assigned only when non-empty. The mapping
                                        // loop uses that absence to tell that a variant has no
                                        // option values.
                                        if (options.Count > 0)
                                        {
                                            variant.options = options;
                                        }

                                        // Every variant that passes the filters is added,
                                        // including the 0-0 placeholder variant.
                                        listMedias.Add(variant);
                                    }
                                }
                            }
                        }
                    }
                }


                // Only productCreate receives the declared options. In an update the existing
                // product keeps its options.
                if (exportOnlyRecordsAddedOrModified)
                {
                    query.Variables.Input.productOptions = productOptions;
                }


                // Every configured extra-data entry is evaluated for the item and routed by its
                // StoreType in upper case. Types without a case here, such as templateSuffix or
                // COLORFILTER, are read but ignore their values. A null values list skips the
                // entry.
                if (ApplicationHelper.Settings.Sync.SyncExtraData)
                {
                    var tags = new List<string>();

                    // The SEO title and description default to empty strings unless SEOTITLE or
                    // SEODESCRIPTION supplies a value.
                    query.Variables.Input.seo = new ExpandoObject();

                    query.Variables.Input.seo.title = string.Empty;
                    query.Variables.Input.seo.description = string.Empty;

                    foreach (var extraData in ApplicationHelper.Settings.ExtraData)
                    {
                        var extraDataItemValues = new SageController().GetExtraDataItemValues(extraData, item);
                        if (extraDataItemValues != null)
                        {
                            switch (extraData.StoreType.ToUpper())
                            {
                                case "COLLECTIONSTOJOIN":
                                    // Each value is a family id and is mapped to its collection
                                    // id. Unmapped families add null entries, and the result
                                    // replaces the default collection list set earlier.
                                    var collectonsToJoin = new List<string>();
                                    foreach (var value in extraDataItemValues)
                                    {
                                        collectonsToJoin.Add(SyncController.UXSDExtraData.ToList().Where(x => x.Key1 == "SHOP" && x.Key2 == ApplicationHelper.Settings.StoreID.ToString() && x.Entity == "Family" && x.EntityID == value)?.FirstOrDefault()?.Value);
                                    }

                                    query.Variables.Input.collectionsToJoin = collectonsToJoin;
                                    break;

                                case "TITLE":
                                    var title = extraDataItemValues.FirstOrDefault();
                                    // An empty TITLE value falls back to the item's Description,
                                    // not to the language-name title.
                                    query.Variables.Input.title = string.IsNullOrEmpty(title) ? item.Description : title;
                                    break;

                                case "DESCRIPTION":
                                    query.Variables.Input.descriptionHtml = extraDataItemValues.FirstOrDefault();
                                    break;

                                case "SEOTITLE":
                                    query.Variables.Input.seo.title = extraDataItemValues.FirstOrDefault();
                                    break;

                                case "SEODESCRIPTION":
                                    query.Variables.Input.seo.description = extraDataItemValues.FirstOrDefault();
                                    break;

                                case "TYPE":
                                    query.Variables.Input.productType = extraDataItemValues.FirstOrDefault();
                                    break;

                                case "VENDOR":
                                    query.Variables.Input.vendor = extraDataItemValues.FirstOrDefault();
                                    break;

                                case "TAG":
                                    foreach (var value in extraDataItemValues)
                                    {
                                        tags.Add(value);
                                    }

                                    break;

                                case "HANDLE":
                                    var handle = extraDataItemValues.FirstOrDefault();
                                    // An empty HANDLE value continues the foreach to the next
                                    // extra-data entry, so the handle built from the item id stays
                                    // in place.
                                    if (string.IsNullOrEmpty(handle)) continue;
                                    query.Variables.Input.handle = handle;
                                    break;

                                case "METAFIELD":
                                    if (query.Variables.Input.metafields == null)
                                    {
                                        query.Variables.Input.metafields = new List<ProductMetaField>();
                                    }

                                    var productMetaField = new ProductMetaField();
                                    // StoreTypeName holds namespace.key, so "custom.material"
                                    // gives namespace "custom" and key "material". A name without
                                    // a dot throws in the second Split, and the outer catch then
                                    // logs it and returns false. Only the first value becomes the
                                    // metafield value.
                                    productMetaField.Namespace = extraData.StoreTypeName.Split('.')[0];
                                    productMetaField.Key = extraData.StoreTypeName.Split('.')[1];
                                    productMetaField.Value = extraDataItemValues.FirstOrDefault();
                                    // The metafield value type is set only when StoreTypeType is
                                    // given.
                                    if (!string.IsNullOrEmpty(extraData.StoreTypeType))
                                    {
                                        productMetaField.ValueType = extraData.StoreTypeType;
                                    }


                                    query.Variables.Input.metafields.Add(productMetaField);
                                    break;
                            }
                        }
                    }
                    // All TAG values from every TAG entry are joined with commas. With no tags, an
                    // empty string is sent.
                    query.Variables.Input.tags = string.Join(",", tags);
                }

                query.Variables.Input.published = addOrUpdateProduct;
                // CreateDate is formatted with the T and Z copied as literal characters. The
                // DateTime value is written as it is, with no time-zone conversion.
                query.Variables.Input.publishDate = item.CreateDate.ToString("yyyy-MM-ddTHH:mm:ssZ");
                query.Variables.Input.publishOn = item.CreateDate.ToString("yyyy-MM-ddTHH:mm:ssZ");
                query.Variables.Input.publishedAt = item.CreateDate.ToString("yyyy-MM-ddTHH:mm:ssZ");

                string productId = string.Empty;
                // The request is serialized with Newtonsoft and sent through client.Execute.
                // Top-level GraphQL errors stop the method before any mapping is saved.
                var response = ((JObject)client.Execute(Endpoint, JsonConvert.SerializeObject(query), ApplicationHelper.Settings.Store.SecurityProtocol, ApplicationHelper.Settings.Store.LogRequests)).ToObject<Response>();
                if (response?.errors?.Count > 0)
                {
                    HelpersNew.ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                    {
                        Key1 = "SHOP",
                        Key2 = SyncController.SyncGUID.ToString(),
                        Entity = "Item",
                        EntityID = item.ItemID.ToString(),
                        Value = $"Erro: {string.Join(Environment.NewLine + "-", response.errors?.Select(x => x.message))}"
                    });
                    return false;
                }

                var variants = new List<Edge>();

                if (exportOnlyRecordsAddedOrModified)
                {
                    // userErrors from productCreate are logged as message: fields, one per line,
                    // and end the method.
                    if (response?.data?.productCreate?.userErrors?.Count > 0)
                    {
                        HelpersNew.ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                        {
                            Key1 = "SHOP",
                            Key2 = SyncController.SyncGUID.ToString(),
                            Entity = "Item",
                            EntityID = item.ItemID.ToString(),
                            Value = "Erro productCreate: " + string.Join(($"{Environment.NewLine}-"), response?.data?.productCreate?.userErrors?.Select(s => s?.message + ": " + string.Join(",", s?.field)))
                        });
                        return false;
                    }

                    productId = response.data.productCreate.product.id;
                    variants = response.data.productCreate.product.variants.edges;

                    // Shopify creates a first variant along with the product. Giving the first
                    // built variant that variant's id sends it through the bulk update below,
                    // where it takes over that variant instead of being created next to it.
                    dynamic firstVariant = listMedias.FirstOrDefault();
                    if (firstVariant != null)
                    {
                        firstVariant.id = variants.FirstOrDefault()?.node?.id;
                    }
                }
                else
                {
                    // In update mode the product's own userErrors end the method in the same way
                    // as in create mode.
                    if (response?.data?.productUpdate?.userErrors?.Count > 0)
                    {
                        HelpersNew.ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                        {
                            Key1 = "SHOP",
                            Key2 = SyncController.SyncGUID.ToString(),
                            Entity = "Item",
                            EntityID = item.ItemID.ToString(),
                            Value = "Erro productUpdate: " + string.Join(($"{Environment.NewLine}-"), response?.data?.productUpdate?.userErrors?.Select(s => s?.message + ": " + string.Join(",", s?.field)))
                        });
                        return false;
                    }

                    productId = response.data.productUpdate.product.id;
                    variants = response.data.productUpdate.product.variants.edges;
                }

                // An empty product id skips all later work, and the method still returns true.
                if (!string.IsNullOrWhiteSpace(productId))
                {
                    // The product id is saved as the item's mapping. CanContinueWithSync is shared
                    // state: a false result here skips the variant, media and publish steps, yet
                    // the method still returns true.
                    CanContinueWithSync = HelpersNew.ShopHelper.UpdateUXSDExtraDataRecord(new UX_SD_ExtraDataModel()
                    {
                        Entity = "Item",
                        EntityID = item.ItemID.ToString(),
                        Value = productId.ToString()
                    }, false, true, true, false, false);

                    if (CanContinueWithSync && !updateOnlyRecordsNotDeleted && !updateOnlyStock)
                    {
                        // Variants are processed in this order: first VariantsDelete, then a bulk
                        // update for the variant objects that already hold an id, then a bulk
                        // create for those without one, then VariantsReorder.
                        VariantsDelete(item, listMedias, productOptions, productId, response);

                        // This set holds the variants with a stored mapping id, plus the first
                        // variant on create.
                        VariantsCreateOrUpdate(item, listMedias.Where(x => !string.IsNullOrEmpty(((dynamic)x).id)).ToList(), listOptionsValuesName, productId, @"mutation ProductVariantsUpdate($productId: ID!, $variants: [ProductVariantsBulkInput!]!) {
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

                        // This set holds the variants without an id, sent to
                        // productVariantsBulkCreate.
                        VariantsCreateOrUpdate(item, listMedias.Where(x => string.IsNullOrEmpty(((dynamic)x).id)).ToList(), listOptionsValuesName, productId, @"mutation ProductVariantsCreate($productId: ID!, $variants: [ProductVariantsBulkInput!]!) {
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

                        VariantsReorder(item, productOptions, productId);

                        if (ApplicationHelper.Settings.Sync.SyncImages)
                        {
                            var productCreateMediaVars = new ProductCreateMediaVars()
                            {
                                ProductId = productId,
                            };
                            var productCreateMediaQuery = new GraphQLRequest<ProductCreateMediaVars>()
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

                            var images = new ImagesController();

                            var imagesPaths = new List<string>();
                            // Product images are collected from both the primary and the other
                            // image masks, in upper case, with the primary files first.
                            var primaryImages = images.GetFileNamesFromPrimaryImageFileNameMask(item, eCommerce.Settings.Export.Item.PrimaryImageFileNameMask.ToUpper());
                            var otherImages = images.GetFileNamesFromPrimaryImageFileNameMask(item, eCommerce.Settings.Export.Item.OtherImageFileNameMask.ToUpper());

                            if (primaryImages != null)
                                imagesPaths.AddRange(primaryImages);

                            if (otherImages != null)
                                imagesPaths.AddRange(otherImages);

                            // Example with copy-number character "_": for A100_1.jpg the base is
                            // A100, and because another name starts with "A100#", A100_1.jpg is
                            // dropped. For A100#RED.jpg the base is A100#RED, no name starts with
                            // "A100#RED#", and it is kept.
                            if (eCommerce.Settings.Export.Item.PrimaryImageFileNameMaskRemoveFromVariants)
                            {
                                var listImagesToRemove = new List<string>();
                                imagesPaths?.ForEach(copyPath =>
                                {
                                    var copyNameList = imagesPaths.Select(Path.GetFileNameWithoutExtension).ToList();
                                    var copyName = Path.GetFileNameWithoutExtension(copyPath);
                                    var baseName = copyName.Split(new string[] { eCommerce.Settings.Export.Item.PrimaryImageFileNameMaskCopyNumberChar }, StringSplitOptions.None).First();
                                    var baseNamePrep = baseName + "#";
                                    if (copyNameList.Any(x => x.StartsWith(baseNamePrep)))
                                    {
                                        listImagesToRemove.Add(copyPath);
                                    }
                                });

                                // The removal runs after the ForEach, because changing a List
                                // while its ForEach runs throws.
                                listImagesToRemove.ForEach(x => imagesPaths.Remove(x));
                            }


                            // The media list is filled only after every image path uploads. Each
                            // file is referenced at the FTP URL with its escaped name, so "my
                            // pic.jpg" becomes "my%20pic.jpg".
                            if (FTPController.UploadImages(imagesPaths, ref uploadImagesList, item.ItemID.ToString()))
                            {
                                foreach (var imagePath in imagesPaths)
                                {
                                    List<string> alt = null;
                                    // When an IMAGENAME QUERY mapping exists, its first value is
                                    // the alt text of every image. Otherwise each image uses its
                                    // own file name.
                                    var extraDataItemImageName = ApplicationHelper.Settings.ExtraData.Where(x => x.StoreType.ToUpper() == "IMAGENAME" && x.SageType.ToUpper() == "QUERY").FirstOrDefault();
                                    if (extraDataItemImageName != null)
                                    {
                                        alt = new SageController().GetExtraDataItemValues(extraDataItemImageName, item);
                                    }

                                    productCreateMediaVars.Media.Add(new Medium()
                                    {
                                        Alt = alt != null ? alt.FirstOrDefault() : Path.GetFileName(imagePath),
                                        OriginalSource = ApplicationHelper.Settings.FTP.URL.TrimEnd('/') + "/" + Uri.EscapeDataString(Path.GetFileName(imagePath))
                                    });
                                }

                                List<Medium> mediaList = null;
                                try
                                {
                                    // The ItemMedia entry, with {itemID} filled in, supplies more
                                    // media items. A failure is logged and leaves mediaList null,
                                    // so only the uploaded images are sent.
                                    mediaList = SageController.GetExtraDataPlaceHolderValueToObject<List<Medium>>(ApplicationHelper.Settings.ExtraData.FirstOrDefault(x => x.StoreType.Equals(("ItemMedia"), StringComparison.InvariantCultureIgnoreCase)), ("{itemID}"), item.ItemID);
                                }
                                catch (Exception ex)
                                {
                                    HelpersNew.ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                                        {
                                            Key1 = "SHOP",
                                            Key2 = SyncController.SyncGUID.ToString(),
                                            Entity = "Item",
                                            EntityID = item.ItemID.ToString(),
                                            Value = "Error ItemMedia. Message: " + ex.Message
                                        });
                                }

                                if (mediaList != null && mediaList.Count > 0)
                                {
                                    productCreateMediaVars.Media.AddRange(mediaList);
                                }

                                // The media mutation is sent only when there is at least one
                                // medium. Each media user error is logged by its field alone, and
                                // the sync goes on.
                                if (productCreateMediaVars.Media.Count > 0)
                                {
                                    productCreateMediaQuery.Variables = productCreateMediaVars;
                                    ((JObject)client.Execute(Endpoint, JsonConvert.SerializeObject(productCreateMediaQuery), ApplicationHelper.Settings.Store.SecurityProtocol, ApplicationHelper.Settings.Store.LogRequests)).ToObject<ProductCreateMediaResponse>()?.Data?.ProductCreateMedia?.MediaUserErrors?.ForEach(imgMediaUserError=>
                                        {
                                            HelpersNew.ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                                            {
                                                Key1 = "SHOP",
                                                Key2 = SyncController.SyncGUID.ToString(),
                                                Entity = "Item",
                                                EntityID = item.ItemID.ToString(),
                                                Value = string.Format("Error MediaUserError image sync field: {0}", imgMediaUserError.Field)
                                            });
                                        });
                                }
                            }
                        }


                        // Polls the product's media until every edge has an image or an embedded
                        // video URL. It makes at most five calls, sleeping 2 seconds after each
                        // one, so the wait is 10 seconds at most. The result is used to find the
                        // media id for each variant image.
                        int getImagesRetryCount = 0;
                        var imagesQuery = new GraphQLRequest
                        {
                            Query = @"{  product(id:""" + productId + @""") { media(first:250) { edges { node { ... fieldsForMediaTypes } } } }}fragment fieldsForMediaTypes on Media { alt ... on MediaImage { id image { originalSrc } } ... on ExternalVideo { id embeddedUrl }}"
                        };

                        Response imagesResult = null;
                        while
                        (
                            (
                                imagesResult == null
                                ||
                                (
                                    imagesResult?.data?.product?.media?.edges?.Any(a => (a?.node?.image == null && string.IsNullOrEmpty(a?.node?.embeddedUrl))) == true
                                )
                            ) 
                            && getImagesRetryCount < 5
                        )
                        {
                            imagesResult = ((JObject)client.Execute(Endpoint, JsonConvert.SerializeObject(imagesQuery), ApplicationHelper.Settings.Store.SecurityProtocol, ApplicationHelper.Settings.Store.LogRequests)).ToObject<Response>();
                            Thread.Sleep(2000);
                            getImagesRetryCount++;
                        }

                        // The count reaches 5 whenever all five calls run, including when the
                        // fifth call returns ready media. The log then holds the last serialized
                        // result.
                        if (getImagesRetryCount == 5) {
                             HelpersNew.ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                                {
                                    Key1 = "SHOP",
                                    Key2 = SyncController.SyncGUID.ToString(),
                                    Entity = "Item",
                                    EntityID = item.ItemID.ToString(),
                                    Value = $"Erro 'Get Images'. RetryCount: {getImagesRetryCount} of {5}. imagesResult: {JsonConvert.SerializeObject(imagesResult)}"
                                });
                        }

                        // Faz upload das imagens de cada variante.
                        var vmiVars = new GraphQLRequest();
                        // The product id is written into the mutation text itself. Only the
                        // variant media pairs travel as variables.
                        vmiVars.Query = "mutation ($variantMedia: [ProductVariantAppendMediaInput!]!) { productVariantAppendMedia(productId: \"" + productId + "\", variantMedia: $variantMedia) { product { id } productVariants { media(first: 10) {  edges {  node { mediaContentType preview { image { originalSrc } } } } } }  userErrors { code field message } } } ";

                        vmiVars.Variables.variantMedia = new List<object>();

                        // For each variant object, the colour and size ids are recovered from its
                        // option values. The object's id is then saved as the Variation mapping
                        // under item-colour-size.
                        foreach (dynamic variant in listMedias)
                        {
                            string colorDescription = string.Empty;
                            string sizeDescription = string.Empty;
                            int getColorID = 0;
                            int getSizeID = 0;

                            try
                            {
                                if (ApplicationHelper.Settings.ExtraData.Any())
                                {
                                    if (ApplicationHelper.Settings.ExtraData.FirstOrDefault(xx => xx.SageType == "Color") != null)
                                    {
                                        // ExpandoObject implements IDictionary, so TryGetValue can
                                        // check for options. Reading a missing member through
                                        // dynamic would throw.
                                        IDictionary<string, Object> tmp = variant;
                                        Object objOptions;

                                        if (tmp.TryGetValue(("options"), out objOptions))
                                        {
                                            // Takes options[0] as the colour, but only when the
                                            // item has a real colour. Otherwise options holds only
                                            // the size, and the colour id stays 0.
                                            if (item.ItemColors?.Any(x => x.ColorID > 0) == true)
                                            {
                                                colorDescription = variant.options[0];
                                            }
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
                                    // Colours are matched by trimmed description. When two colours
                                    // share a description, the first one's id is used. No match
                                    // gives 0.
                                    getColorID = (int)(item.ItemColors?.FirstOrDefault(x => x.Color.Description.Trim() == colorDescription.Trim())?.ColorID ?? 0);

                                }
                            }
                            catch (Exception)
                            {
                                getColorID = 0;
                            }

                            try
                            {
                                if (ApplicationHelper.Settings.ExtraData.Any())
                                {
                                    if (ApplicationHelper.Settings.ExtraData.FirstOrDefault(xx => xx.SageType == "Size") != null)
                                    {
                                        IDictionary<string, Object> tmp = variant;
                                        Object objOptions;

                                        if (tmp.TryGetValue(("options"), out objOptions))
                                        {
                                            // Takes the value after the colour as the size, or
                                            // options[0] when the item has no real colour. With no
                                            // size present, this throws, and the empty catch leaves
                                            // the size description empty and the size id 0.
                                            sizeDescription = variant.options[item.ItemColors?.Any(x => x.ColorID > 0) == true ? 1 : 0];
                                        }
                                    }
                                }
                            }
                            catch (Exception)
                            {
                            }

                            try
                            {
                                // The size description was trimmed when the option was built, so
                                // it is compared with the trimmed size description. No match
                                // leaves the id at 0.
                                if (!string.IsNullOrEmpty(sizeDescription) && item.ItemSizes != null)
                                {
                                    var there = item.ItemSizes.FirstOrDefault(x => x.Size?.Description?.Trim() == sizeDescription);
                                    if (there != null)
                                    {
                                        getSizeID = there.SizeID;
                                    }
                                }
                            }
                            catch (Exception)
                            {
                                getSizeID = 0;
                            }

                            // The key repeats the item-colour-size format, so with no real colour
                            // or size a variant is stored under item-0-0.
                            VelvaTo.Core.Models.UX_SD_ExtraDataModel EDATA = new VelvaTo.Core.Models.UX_SD_ExtraDataModel();
                            EDATA.Entity = "Variation";
                            EDATA.EntityID = $"{item.ItemID.ToString()}-{getColorID}-{getSizeID}";
                            EDATA.Value = variant.id;

                            CanContinueWithSync = HelpersNew.ShopHelper.UpdateUXSDExtraDataRecord(EDATA, false, true, true, false, false);
                            // A failed mapping update ends the method with false, skipping the
                            // variant media append and the publish calls.
                            if (!CanContinueWithSync)
                            {
                                return false;
                            }


                            // Upload images:
                            if (ApplicationHelper.Settings.Sync.SyncImages && (getColorID > 0 || getSizeID > 0))
                            {
                                var variationImagesPath = new ImagesController().GetFileNamesFromVariantsImageFileNameMask(item, getColorID);

                                // Upload da imagem da variante.
                                if (variationImagesPath.Count > 0)
                                {
                                    if (FTPController.UploadImages(variationImagesPath, ref uploadImagesList, item.ItemID.ToString()))
                                    {
                                        string imageFilename = Path.GetFileName(variationImagesPath[0]);
                                        string imageFileNameWithoutExtension = Path.GetFileNameWithoutExtension(imageFilename);
                                        // Takes the first ready media edge whose source URL or alt
                                        // text contains the first file's name without its
                                        // extension. When none matches, a log entry is written
                                        // instead.
                                        var img = imagesResult.data.product.media.edges.FirstOrDefault(w =>
                                            !string.IsNullOrEmpty(w.node?.image?.originalSrc) && w.node.image.originalSrc.Contains(imageFileNameWithoutExtension)
                                            || !string.IsNullOrEmpty(w.node?.alt) && w.node.alt.Contains(imageFileNameWithoutExtension)
                                        );

                                        if (img != null)
                                        {
                                            // One pair is added per variant: the variant id and
                                            // the single media id found.
                                            vmiVars.Variables.variantMedia.Add(new { variantId = variant.id, mediaIds = new List<string> { img.node.id } });
                                        }
                                        else
                                        {
                                            HelpersNew.ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                                            {
                                                Key1 = "SHOP",
                                                Key2 = SyncController.SyncGUID.ToString(),
                                                Entity = "Item",
                                                EntityID = item.ItemID.ToString(),
                                                Value = "Image " + imageFilename + " was not found in shopify item image list."
                                            });
                                        }
                                    }
                                }
                            }
                        }

                        // Envia request updatando imagens das variantes.
                        var appendImagesResult = ((JObject)client.Execute(Endpoint, JsonConvert.SerializeObject(vmiVars), ApplicationHelper.Settings.Store.SecurityProtocol, ApplicationHelper.Settings.Store.LogRequests)).ToObject<Response>();

                        // After the variant media, the product is published, its inventory levels
                        // are activated, and its inventory item receives the origin country and
                        // the IntraStatCN code.
                        PublishToChannels(productId, item.ItemID);
                        ActivateInventoryLevel(productId, item.ItemID);

                        PublishToInventoryItem(productId, item.ItemID, item.OriginCountryID, item.IntraStatCN);
                    }
                }

            }
            catch (Exception e)
            {
                // Any exception in the method is logged with its message and stack trace, also
                // passed to the application logger, and reported as false.
                var n = string.IsNullOrEmpty(e.StackTrace) ? string.Empty : e.StackTrace;
                HelpersNew.ShopHelper.AddSyncLog(new UX_SD_SyncLogsModel()
                {
                    Key1 = "SHOP",
                    Key2 = SyncController.SyncGUID.ToString(),
                    Entity = "Item",
                    EntityID = item.ItemID.ToString(),
                    Value = "Erro exception: " + e.Message + ". StackTrace: " + n
                });
                ApplicationHelper.SmartApp.Logger.Error(e);
                return false;
            }

            return true;
        }
    }
}
