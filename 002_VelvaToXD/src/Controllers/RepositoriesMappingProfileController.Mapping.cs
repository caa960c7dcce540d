/*
 * Builds the AutoMapper configuration that converts XD entities to Core models and back, for
 * lookups, parties, items and documents. CreateMapping registers every map in one
 * MapperConfiguration, and it calls CreateDocumentMaps once for each of the three document types.
 * The static helpers below run only while a map executes: they resolve ids against the cached
 * lists and dictionaries in GlobalVars and fall back to 0, null or bare placeholder objects when
 * nothing matches. Two AfterMap hooks finish work that member mapping cannot do.
 * KeepStoredEntityValues merges a saved party with its stored copy, and CompleteLines gives
 * document lines their tax and warehouse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using AutoMapper;
using VelvaTo.Core.Models;
using XDPeople.Entities;
using XDPeople.Utils;
using XDAddress = XDPeople.Entities.Address;

namespace VelvaTo.XD.Controllers
{
    public partial class RepositoriesMappingProfileController
    {
        /// <summary>
        /// Builds Configuration with the maps between the XD entities and the Core models, both ways
        /// where the controllers write as well as read. Lookups in GlobalVars (taxes, regions,
        /// entities...) and the ItemSkipStock/ItemSkipPrice flags are read when a map runs, not here,
        /// so flags set after construction still apply.
        /// </summary>
        private void CreateMapping()
        {
            // Destination members that are not listed are filled by AutoMapper's name matching. An
            // Ignore entry leaves that member at whatever value the destination already holds, or
            // at its default for a new object.
            Configuration = new MapperConfiguration(cfg =>
            {
                #region Lookups

                // Colours and sizes are item attribute values: the value's Id is the colour or size id.
                cfg.CreateMap<ItemAttributeValue, Color>()
                    .ForMember(d => d.ColorID, o => o.MapFrom(s => s.Id))
                    .ForMember(d => d.Description, o => o.MapFrom(s => s.Value));
                // Works the same way as the colour map: the attribute value's Id becomes the size
                // id and its text becomes the description.
                cfg.CreateMap<ItemAttributeValue, Size>()
                    .ForMember(d => d.SizeID, o => o.MapFrom(s => s.Id))
                    .ForMember(d => d.Description, o => o.MapFrom(s => s.Value));

                // XD region ids are int and Core zone ids are short, so the maps cast in both
                // directions. This assumes region ids fit in a short.
                cfg.CreateMap<XConfigRegionBE, Zone>()
                    .ForMember(d => d.ZoneID, o => o.MapFrom(s => (short)s.Id));
                // Only the id goes back to XD. A region built from a Zone has no description.
                cfg.CreateMap<Zone, XConfigRegionBE>()
                    .ForMember(d => d.Id, o => o.MapFrom(s => (int)s.ZoneID))
                    .ForMember(d => d.Description, o => o.Ignore());

                // Countries are matched on KeyId, the text code, and not on the numeric Id. The
                // reverse map therefore leaves Id and Name unset.
                cfg.CreateMap<XConfigCountryBE, Country>()
                    .ForMember(d => d.CountryID, o => o.MapFrom(s => s.KeyId));
                cfg.CreateMap<Country, XConfigCountryBE>()
                    .ForMember(d => d.KeyId, o => o.MapFrom(s => s.CountryID))
                    .ForMember(d => d.Id, o => o.Ignore())
                    .ForMember(d => d.Name, o => o.Ignore());

                // A TaxTable keeps only the XD tax's id, narrowed to short, as its sequence id.
                cfg.CreateMap<XConfigTaxesBE, TaxTable>()
                    .ForMember(d => d.TaxSequenceID, o => o.MapFrom(s => (short)s.Id));
                // A tax built from a TaxTable carries only its Id. Its rate, group and region stay
                // at their defaults, so any code that needs a rate must look the tax up by Id.
                cfg.CreateMap<TaxTable, XConfigTaxesBE>()
                    .ForMember(d => d.Id, o => o.MapFrom(s => (int)s.TaxSequenceID))
                    .ForMember(d => d.Description, o => o.Ignore())
                    .ForMember(d => d.Tax, o => o.Ignore())
                    .ForMember(d => d.TaxGroupId, o => o.Ignore())
                    .ForMember(d => d.RegionId, o => o.Ignore());

                // TaxGroup and TaxableGroup are two views of the same XD tax group.
                cfg.CreateMap<XConfigTaxGroupBE, TaxGroup>()
                    .ForMember(d => d.TaxGroupID, o => o.MapFrom(s => (short)s.TaxId));
                // Writing either Core group back gives the same XD group id with no description.
                cfg.CreateMap<TaxGroup, XConfigTaxGroupBE>()
                    .ForMember(d => d.TaxId, o => o.MapFrom(s => (int)s.TaxGroupID))
                    .ForMember(d => d.Description, o => o.Ignore());
                // Uses the same source as the TaxGroup map; only the destination id member
                // differs.
                cfg.CreateMap<XConfigTaxGroupBE, TaxableGroup>()
                    .ForMember(d => d.TaxableGroupID, o => o.MapFrom(s => (short)s.TaxId));
                // Mirrors the TaxGroup reverse map for the TaxableGroup view.
                cfg.CreateMap<TaxableGroup, XConfigTaxGroupBE>()
                    .ForMember(d => d.TaxId, o => o.MapFrom(s => (int)s.TaxableGroupID))
                    .ForMember(d => d.Description, o => o.Ignore());

                // Core unit ids are strings, so the XD int id is written with the invariant
                // culture. For example, 5 becomes "5".
                cfg.CreateMap<ItemUnitBE, UnitOfMeasure>()
                    .ForMember(d => d.UnitOfMeasureID, o => o.MapFrom(s => s.Id.ToString(CultureInfo.InvariantCulture)));
                // Unit ids are parsed back through ToInt, so "5" gives 5, while a non-numeric id
                // such as "UN" gives 0.
                cfg.CreateMap<UnitOfMeasure, ItemUnitBE>()
                    .ForMember(d => d.Id, o => o.MapFrom((s, d) => ToInt(s.UnitOfMeasureID)))
                    .ForMember(d => d.Description, o => o.Ignore())
                    .ForMember(d => d.Symbol, o => o.Ignore());

                // XD keeps no "shown on touch" flag for groups, so every group counts as shown.
                cfg.CreateMap<ItemGroupBE, Family>()
                    .ForMember(d => d.FamilyID, o => o.MapFrom(s => s.Id))
                    .ForMember(d => d.ParentID, o => o.Ignore())
                    .ForMember(d => d.ExportToTouch, o => o.MapFrom(s => true))
                    .ForMember(d => d.FamilyPicturePath, o => o.Ignore())
                    .ForMember(d => d.DtAlt, o => o.MapFrom(s => s.SyncStamp));
                // Groups keep their id across both directions. The XD SyncStamp is never written
                // from a Family.
                cfg.CreateMap<Family, ItemGroupBE>()
                    .ForMember(d => d.Id, o => o.MapFrom(s => s.FamilyID))
                    .ForMember(d => d.SyncStamp, o => o.Ignore());

                // Payment ids are short in Core and int in XD, so the maps cast each way.
                cfg.CreateMap<PaymentModeBE, Payment>()
                    .ForMember(d => d.PaymentID, o => o.MapFrom(s => (short)s.Id));
                // Only the id is written back, and the description stays unset.
                cfg.CreateMap<Payment, PaymentModeBE>()
                    .ForMember(d => d.Id, o => o.MapFrom(s => (int)s.PaymentID))
                    .ForMember(d => d.Description, o => o.Ignore());

                // Mapped by the user Id; the remaining members follow name matching.
                cfg.CreateMap<UserBE, Salesman>()
                    .ForMember(d => d.SalesmanID, o => o.MapFrom(s => s.Id));
                // A user built from a Salesman carries only its Id. Name, Email and Inactive keep
                // their existing values.
                cfg.CreateMap<Salesman, UserBE>()
                    .ForMember(d => d.Id, o => o.MapFrom(s => (int)s.SalesmanID))
                    .ForMember(d => d.Name, o => o.Ignore())
                    .ForMember(d => d.Email, o => o.Ignore())
                    .ForMember(d => d.Inactive, o => o.Ignore());
                // This map only reads: no SystemUser-to-UserBE map is registered.
                cfg.CreateMap<UserBE, SystemUser>()
                    .ForMember(d => d.SystemUserID, o => o.MapFrom(s => s.Id));

                // Currencies are keyed by their text code (KeyId) in both directions.
                cfg.CreateMap<DocumentCurrencyBE, Currency>()
                    .ForMember(d => d.CurrencyID, o => o.MapFrom(s => s.KeyId));
                cfg.CreateMap<Currency, DocumentCurrencyBE>()
                    .ForMember(d => d.KeyId, o => o.MapFrom(s => s.CurrencyID))
                    .ForMember(d => d.Description, o => o.Ignore())
                    .ForMember(d => d.Symbol, o => o.Ignore());

                #endregion

                #region Parties

                // A customer and a supplier are the same XD entity; KeyId is the id as text.
                cfg.CreateMap<Entity, Customer>()
                    .ForMember(d => d.CustomerID, o => o.MapFrom((s, d) => ToDouble(s.KeyId)))
                    .ForMember(d => d.OrganizationName, o => o.MapFrom(s => s.Name))
                    .ForMember(d => d.FederalTaxId, o => o.MapFrom(s => s.TaxNumber))
                    .ForMember(d => d.AddressLine1, o => o.MapFrom(s => s.Address))
                    .ForMember(d => d.CountryID, o => o.MapFrom(s => s.Country))
                    .ForMember(d => d.Telephone1, o => o.MapFrom(s => s.Phone))
                    .ForMember(d => d.MobileTelephone1, o => o.MapFrom(s => s.Mobile))
                    .ForMember(d => d.SalesmanId, o => o.MapFrom(s => s.EmployeeId))
                    .ForMember(d => d.ZoneID, o => o.MapFrom(s => (short)s.RegionId))
                    .ForMember(d => d.PaymentID, o => o.MapFrom(s => (short)s.PaymentModeId))
                    .ForMember(d => d.PriceLineID, o => o.MapFrom(s => (short)s.PriceLine))
                    .ForMember(d => d.BillingAddress, o => o.Ignore())
                    .ForMember(d => d.ShippingAddress, o => o.Ignore());
                cfg.CreateMap<Customer, Entity>()
                    .ForMember(d => d.KeyId, o => o.MapFrom(s => s.CustomerID.ToString(CultureInfo.InvariantCulture)))
                    .ForMember(d => d.Guid, o => o.Ignore())
                    .ForMember(d => d.Name, o => o.MapFrom(s => s.OrganizationName))
                    .ForMember(d => d.TaxNumber, o => o.MapFrom(s => s.FederalTaxId))
                    .ForMember(d => d.Address, o => o.MapFrom(s => s.AddressLine1))
                    .ForMember(d => d.Country, o => o.MapFrom(s => s.CountryID))
                    .ForMember(d => d.Phone, o => o.MapFrom(s => s.Telephone1))
                    .ForMember(d => d.Mobile, o => o.MapFrom(s => s.MobileTelephone1))
                    .ForMember(d => d.IsCustomer, o => o.MapFrom(s => true))
                    .ForMember(d => d.IsSuplier, o => o.Ignore())
                    .ForMember(d => d.RegionId, o => o.MapFrom(s => (int)s.ZoneID))
                    .ForMember(d => d.PaymentModeId, o => o.MapFrom(s => (int)s.PaymentID))
                    .ForMember(d => d.EmployeeId, o => o.MapFrom(s => s.SalesmanId))
                    .ForMember(d => d.PriceLine, o => o.MapFrom(s => (int)s.PriceLineID))
                    .ForMember(d => d.Inactive, o => o.Ignore())
                    .ForMember(d => d.SyncStamp, o => o.Ignore())
                    .AfterMap((s, d) => KeepStoredEntityValues(d, false));

                // Supplier reads take no salesman or price line from the entity. Supplier saves
                // get those values back from the stored copy in KeepStoredEntityValues.
                cfg.CreateMap<Entity, Supplier>()
                    .ForMember(d => d.SupplierID, o => o.MapFrom((s, d) => ToDouble(s.KeyId)))
                    .ForMember(d => d.OrganizationName, o => o.MapFrom(s => s.Name))
                    .ForMember(d => d.FederalTaxId, o => o.MapFrom(s => s.TaxNumber))
                    .ForMember(d => d.AddressLine1, o => o.MapFrom(s => s.Address))
                    .ForMember(d => d.CountryID, o => o.MapFrom(s => s.Country))
                    .ForMember(d => d.Telephone1, o => o.MapFrom(s => s.Phone))
                    .ForMember(d => d.MobileTelephone1, o => o.MapFrom(s => s.Mobile))
                    .ForMember(d => d.ZoneID, o => o.MapFrom(s => (short)s.RegionId))
                    .ForMember(d => d.PaymentID, o => o.MapFrom(s => (short)s.PaymentModeId))
                    .ForMember(d => d.BillingAddress, o => o.Ignore())
                    .ForMember(d => d.ShippingAddress, o => o.Ignore())
                    .ForMember(d => d.BankAccounts, o => o.Ignore())
                    .ForMember(d => d.PartyInfo, o => o.Ignore());
                // City, EmployeeId and PriceLine are ignored because the Supplier model has no
                // field for them. Passing true to KeepStoredEntityValues restores them from the
                // stored entity, so saving a supplier does not clear them.
                cfg.CreateMap<Supplier, Entity>()
                    .ForMember(d => d.KeyId, o => o.MapFrom(s => s.SupplierID.ToString(CultureInfo.InvariantCulture)))
                    .ForMember(d => d.Guid, o => o.Ignore())
                    .ForMember(d => d.Name, o => o.MapFrom(s => s.OrganizationName))
                    .ForMember(d => d.TaxNumber, o => o.MapFrom(s => s.FederalTaxId))
                    .ForMember(d => d.Address, o => o.MapFrom(s => s.AddressLine1))
                    .ForMember(d => d.City, o => o.Ignore())
                    .ForMember(d => d.Country, o => o.MapFrom(s => s.CountryID))
                    .ForMember(d => d.Phone, o => o.MapFrom(s => s.Telephone1))
                    .ForMember(d => d.Mobile, o => o.MapFrom(s => s.MobileTelephone1))
                    .ForMember(d => d.IsCustomer, o => o.Ignore())
                    .ForMember(d => d.IsSuplier, o => o.MapFrom(s => true))
                    .ForMember(d => d.RegionId, o => o.MapFrom(s => (int)s.ZoneID))
                    .ForMember(d => d.PaymentModeId, o => o.MapFrom(s => (int)s.PaymentID))
                    .ForMember(d => d.EmployeeId, o => o.Ignore())
                    .ForMember(d => d.PriceLine, o => o.Ignore())
                    .ForMember(d => d.Inactive, o => o.Ignore())
                    .ForMember(d => d.SyncStamp, o => o.Ignore())
                    .AfterMap((s, d) => KeepStoredEntityValues(d, true));

                #endregion

                #region Items

                // XD keeps one retail price, with tax; the price without tax is worked out from the
                // rate of the item's tax group in the configured region. XD stock is per item and
                // warehouse only, so ColorID and SizeID stay 0 and the physical quantity is also the
                // available one.
                cfg.CreateMap<ItemBE, Item>()
                    .ForMember(d => d.ItemID, o => o.MapFrom(s => s.KeyId))
                    .ForMember(d => d.TaxableGroupID, o => o.MapFrom(s => (short)s.TaxGroupId))
                    .ForMember(d => d.FamilyID, o => o.MapFrom(s => (int?)s.GroupId))
                    .ForMember(d => d.Family, o => o.MapFrom((s, d) => GlobalVars.GlobalListItemGroups.Find(f => f.Id == s.GroupId)))
                    .ForMember(d => d.ItemFirstGroupID, o => o.Ignore())
                    .ForMember(d => d.ItemSecondGroupID, o => o.Ignore())
                    .ForMember(d => d.ItemThirdGroupID, o => o.Ignore())
                    .ForMember(d => d.ExportToTouch, o => o.MapFrom(s => !s.Inactive))
                    .ForMember(d => d.StockManagement, o => o.Ignore())
                    .ForMember(d => d.UnitPrice, o =>
                    {
                        // With ItemSkipPrice set, UnitPrice is not mapped at all and keeps the
                        // destination's current value.
                        o.PreCondition((ItemBE s) => !ItemSkipPrice);
                        // Divides in decimal, then rounds to 4 places. For example, a RetailPrice
                        // of 12.30 with a 23 rate gives 12.30 / 1.23 = 10.0000. An item whose tax
                        // group has no tax gets rate 0, so UnitPrice equals RetailPrice.
                        o.MapFrom((s, d) => (double)Math.Round(s.RetailPrice / (1 + TaxRateOf(s.TaxGroupId, RegionOf(0)) / 100), 4));
                    })
                    .ForMember(d => d.TaxIncludedPrice, o =>
                    {
                        // Controlled by the same flag as UnitPrice, so both prices are either
                        // mapped together or skipped together.
                        o.PreCondition((ItemBE s) => !ItemSkipPrice);
                        // The XD retail price already includes tax, so it is copied as it stands.
                        o.MapFrom(s => (double)s.RetailPrice);
                    })
                    .ForMember(d => d.DtAlt, o => o.MapFrom(s => s.SyncStamp))
                    .ForMember(d => d.ItemNames, o => o.Ignore())
                    .ForMember(d => d.ItemColors, o => o.MapFrom((s, d) => AttributeValues(s, Global.Vars.ColorKeywords)
                        .Select((v, i) => new ItemColor { ColorID = v.Id, Color = new Color { ColorID = v.Id, Description = v.Value }, SequenceNumber = i + 1 }).ToList()))
                    .ForMember(d => d.ItemSizes, o => o.MapFrom((s, d) => AttributeValues(s, Global.Vars.SizeKeywords)
                        .Select((v, i) => new ItemSize { SizeID = v.Id, Size = new Size { SizeID = v.Id, Description = v.Value }, SequenceNumber = i + 1 }).ToList()))
                    .ForMember(d => d.Stock, o =>
                    {
                        // With ItemSkipStock set, Stock keeps its existing value and the stock
                        // rows are not mapped.
                        o.PreCondition((ItemBE s) => !ItemSkipStock);
                        // Each XD stock row becomes one ItemWarehouseStock through the ItemStockBE
                        // map below.
                        o.MapFrom(s => s.Stock);
                    });
                // Both quantities take the same XD Quantity. ColorID and SizeID are ignored, so
                // new rows keep the default 0.
                cfg.CreateMap<ItemStockBE, ItemWarehouseStock>()
                    .ForMember(d => d.ItemID, o => o.MapFrom(s => s.ItemKeyId))
                    .ForMember(d => d.ColorID, o => o.Ignore())
                    .ForMember(d => d.SizeID, o => o.Ignore())
                    .ForMember(d => d.WarehouseID, o => o.MapFrom(s => s.WarehouseId))
                    .ForMember(d => d.PhysicalQty, o => o.MapFrom(s => (double)s.Quantity))
                    .ForMember(d => d.AvailableQty, o => o.MapFrom(s => (double)s.Quantity));

                // The retail price is the price with tax when one is given, else the price without
                // tax plus the rate of the tax group in the configured region.
                cfg.CreateMap<Item, ItemBE>()
                    .ForMember(d => d.Id, o => o.Ignore())
                    .ForMember(d => d.KeyId, o => o.MapFrom(s => s.ItemID))
                    .ForMember(d => d.GroupId, o => o.MapFrom(s => s.FamilyID ?? 0))
                    .ForMember(d => d.UnitId, o => o.Ignore())
                    .ForMember(d => d.TaxGroupId, o => o.MapFrom(s => (int)s.TaxableGroupID))
                    .ForMember(d => d.RetailPrice, o => o.MapFrom((s, d) => s.TaxIncludedPrice != 0
                        ? (decimal)s.TaxIncludedPrice
                        : Math.Round((decimal)s.UnitPrice * (1 + TaxRateOf(s.TaxableGroupID, RegionOf(0)) / 100), 4)))
                    .ForMember(d => d.Inactive, o => o.Ignore())
                    .ForMember(d => d.SyncStamp, o => o.Ignore())
                    .ForMember(d => d.AttributeInfo, o => o.Ignore())
                    .ForMember(d => d.Stock, o => o.Ignore());

                #endregion

                #region Documents

                // The doubles become decimals, and a cast to decimal throws OverflowException for
                // NaN or values out of decimal's range. The line's tax fields and IsTaxIncluded
                // are ignored here because CompleteLines sets them once the whole document is
                // mapped.
                cfg.CreateMap<ItemTransactionDetail, DocumentLine>()
                    .ForMember(d => d.Guid, o => o.Ignore())
                    .ForMember(d => d.LineNumber, o => o.Ignore())
                    .ForMember(d => d.ItemKeyId, o => o.MapFrom(s => s.ItemID))
                    .ForMember(d => d.Quantity, o => o.MapFrom(s => (decimal)s.Quantity))
                    .ForMember(d => d.UnitPrice, o => o.MapFrom(s => (decimal)s.UnitPrice))
                    .ForMember(d => d.DiscountPercent, o => o.MapFrom(s => (decimal)s.DiscountPercent))
                    .ForMember(d => d.Price, o => o.Ignore())
                    .ForMember(d => d.TaxValue, o => o.Ignore())
                    .ForMember(d => d.DefaultTaxId, o => o.Ignore())
                    .ForMember(d => d.IsTaxIncluded, o => o.Ignore())
                    .ForMember(d => d.OriginWarehouse, o => o.MapFrom(s => (int)s.WarehouseID))
                    .ForMember(d => d.NetTotal, o => o.Ignore())
                    .ForMember(d => d.TaxTotal, o => o.Ignore());

                // TaxRate is the line tax's rate, or 0 when it has none. TaxableGroupID is the
                // group of the XD tax with the same Id. For example, TaxValue {Id 3, Tax 23},
                // where tax 3 belongs to group 2, gives TaxRate 23 and TaxableGroupID 2. A line
                // with no tax, or with a tax missing from the list, gives group 0.
                cfg.CreateMap<DocumentLine, ItemTransactionDetail>()
                    .ForMember(d => d.ItemID, o => o.MapFrom(s => s.ItemKeyId))
                    .ForMember(d => d.Quantity, o => o.MapFrom(s => (double)s.Quantity))
                    .ForMember(d => d.UnitPrice, o => o.MapFrom(s => (double)s.UnitPrice))
                    .ForMember(d => d.DiscountPercent, o => o.MapFrom(s => (double)s.DiscountPercent))
                    .ForMember(d => d.WarehouseID, o => o.MapFrom(s => (short)s.OriginWarehouse))
                    .ForMember(d => d.TaxRate, o => o.MapFrom((s, d) => (double)(s.TaxValue != null ? s.TaxValue.Tax : 0)))
                    .ForMember(d => d.TaxableGroupID, o => o.MapFrom((s, d) => (short)(GlobalVars.GlobalListTaxes.Find(f => f.Id == (s.TaxValue?.Id ?? 0))?.TaxGroupId ?? 0)))
                    .ForMember(d => d.ColorID, o => o.Ignore())
                    .ForMember(d => d.SizeID, o => o.Ignore())
                    .ForMember(d => d.SupplierID, o => o.Ignore())
                    .ForMember(d => d.StockUnits, o => o.Ignore())
                    .ForMember(d => d.PackQuantity, o => o.Ignore())
                    .ForMember(d => d.UnitOfSaleID, o => o.Ignore())
                    .ForMember(d => d.DiscountValue, o => o.Ignore())
                    .ForMember(d => d.TaxExemptionReasonCode, o => o.Ignore());

                // Each call registers four maps for one document type, so these three calls add
                // twelve maps in all.
                CreateDocumentMaps<SalesDocument>(cfg);
                CreateDocumentMaps<PurchaseDocument>(cfg);
                CreateDocumentMaps<StockDocument>(cfg);

                #endregion
            });
        }

        /// <summary>
        /// The maps of one kind of XD document, to and from ItemTransaction and StockTransaction.
        /// The caller sets Guid, Type, TypeEntity and IsNew after mapping; the entity, currency,
        /// salesman, payment and region are the cached XD instances where they are known.
        /// </summary>
        private void CreateDocumentMaps<TDocument>(IMapperConfigurationExpression cfg) where TDocument : ItemTransactionDocument
        {
            // Series goes through ToInt, so a series that is not numeric becomes 0. Number uses
            // Convert.ToInt32, which throws, rather than falling back, on a value it cannot
            // convert. EntityId is null for a party that is not stored, while Entity is then a new
            // placeholder that keeps the party's KeyId and name.
            cfg.CreateMap<ItemTransaction, TDocument>()
                .ForMember(d => d.Guid, o => o.Ignore())
                .ForMember(d => d.Type, o => o.Ignore())
                .ForMember(d => d.TypeEntity, o => o.Ignore())
                .ForMember(d => d.Series, o => o.MapFrom((s, d) => ToInt(s.TransSerial)))
                .ForMember(d => d.SeriesEntity, o => o.Ignore())
                .ForMember(d => d.Number, o => o.MapFrom(s => Convert.ToInt32(s.TransDocNumber)))
                .ForMember(d => d.IsNew, o => o.Ignore())
                .ForMember(d => d.IsVoid, o => o.Ignore())
                .ForMember(d => d.EntityId, o => o.MapFrom((s, d) => StoredEntity(s.PartyID)?.KeyId))
                .ForMember(d => d.Entity, o => o.MapFrom((s, d) => StoredEntity(s.PartyID) ?? new Entity { KeyId = s.PartyID, Name = s.PartyOrganizationName }))
                .ForMember(d => d.EntityName, o => o.MapFrom(s => s.PartyOrganizationName))
                .ForMember(d => d.Account, o => o.MapFrom(s => new DocumentAccount { Name = s.PartyOrganizationName }))
                .ForMember(d => d.Address, o => o.MapFrom((s, d) => NewAddress(s.PartyAddressLine1, s.PartyAddressLine2, s.PartyPostalCode, s.PartyCountryID)))
                .ForMember(d => d.LoadPlace, o => o.MapFrom((s, d) => s.LoadPlaceAddress != null
                    ? NewAddress(s.LoadPlaceAddress.AddressLine1, s.LoadPlaceAddress.AddressLine2, s.LoadPlaceAddress.PostalCode, s.LoadPlaceAddress.CountryID)
                    : NewAddress(s.LoadPlaceAddressLine1, s.LoadPlaceAddressLine2, s.LoadPlacePostalCode, null)))
                .ForMember(d => d.UnloadPlace, o => o.MapFrom((s, d) => NewAddress(s.UnloadPlaceAddressLine1, s.UnloadPlaceAddressLine2, s.UnloadPlacePostalCode, s.UnloadPlaceCountryID)))
                .ForMember(d => d.PaymentType, o => o.MapFrom((s, d) => s.TenderID != 0 ? GlobalVars.GlobalListPaymentType.Find(f => f.Id == s.TenderID) : null))
                .ForMember(d => d.PaymentMode, o => o.MapFrom((s, d) => GlobalVars.GlobalListPaymentMode.Find(f => f.Id == (StoredEntity(s.PartyID)?.PaymentModeId ?? 0))))
                .ForMember(d => d.Currency, o => o.MapFrom((s, d) => CurrencyOf(string.IsNullOrEmpty(s.CurrencyID) ? s.BaseCurrency?.CurrencyID : s.CurrencyID)))
                .ForMember(d => d.SalesMan, o => o.MapFrom((s, d) => SalesmanOf(s.SalesmanID != 0 ? s.SalesmanID : (s.Salesman?.SalesmanID ?? 0))))
                .ForMember(d => d.TaxRegion, o => o.MapFrom((s, d) => RegionOfParty(s.PartyID)))
                .ForMember(d => d.ExtraDocReference, o => o.MapFrom(s => s.ContractReferenceNumber))
                .ForMember(d => d.NetTotal, o => o.Ignore())
                .ForMember(d => d.TaxTotal, o => o.Ignore())
                .ForMember(d => d.Total, o => o.Ignore())
                .AfterMap((s, d) => CompleteLines(s, d));

            // Stock transactions give only the number, the party and the tax region.
            // ForAllOtherMembers ignores everything else, so lines, addresses and currency stay
            // unset, and no AfterMap completes lines.
            cfg.CreateMap<StockTransaction, TDocument>()
                .ForMember(d => d.Guid, o => o.Ignore())
                .ForMember(d => d.Type, o => o.Ignore())
                .ForMember(d => d.TypeEntity, o => o.Ignore())
                .ForMember(d => d.Series, o => o.MapFrom((s, d) => ToInt(s.TransSerial)))
                .ForMember(d => d.SeriesEntity, o => o.Ignore())
                .ForMember(d => d.Number, o => o.MapFrom(s => Convert.ToInt32(s.TransDocNumber)))
                .ForMember(d => d.IsNew, o => o.Ignore())
                .ForMember(d => d.IsVoid, o => o.Ignore())
                .ForMember(d => d.EntityId, o => o.MapFrom((s, d) => StoredEntity(s.PartyID)?.KeyId))
                .ForMember(d => d.Entity, o => o.MapFrom((s, d) => StoredEntity(s.PartyID) ?? new Entity { KeyId = s.PartyID }))
                .ForMember(d => d.TaxRegion, o => o.MapFrom((s, d) => RegionOfParty(s.PartyID)))
                .ForAllOtherMembers(o => o.Ignore());

            // TransDocument comes from TypeEntity when it is set, else from the document type
            // found by Type, and is null when neither exists. PartyID is EntityId, so a document
            // read for a party that is not stored writes a null party. DefaultWarehouse is the
            // first line's warehouse, or 0 with no lines. TransactionTaxIncluded is true when any
            // line includes tax. Members not listed are ignored.
            cfg.CreateMap<TDocument, ItemTransaction>()
                .ForMember(d => d.TransDocument, o => o.MapFrom((s, d) => (s.TypeEntity ?? GlobalVars.GlobalListXConfigDocumentsTypes.Find(f => f.Id == s.Type))?.KeyId))
                .ForMember(d => d.TransSerial, o => o.MapFrom(s => s.Series.ToString(CultureInfo.InvariantCulture)))
                .ForMember(d => d.TransDocNumber, o => o.MapFrom(s => s.Number))
                .ForMember(d => d.PartyID, o => o.MapFrom(s => s.EntityId))
                .ForMember(d => d.PartyOrganizationName, o => o.MapFrom((s, d) => s.EntityName ?? s.Entity?.Name))
                .ForMember(d => d.PartyAddressLine1, o => o.MapFrom(s => s.Address.Line1))
                .ForMember(d => d.PartyAddressLine2, o => o.MapFrom(s => s.Address.Line2))
                .ForMember(d => d.PartyPostalCode, o => o.MapFrom(s => s.Address.PostalCode))
                .ForMember(d => d.PartyCountryID, o => o.MapFrom(s => s.Address.Country))
                .ForMember(d => d.ContractReferenceNumber, o => o.MapFrom(s => s.ExtraDocReference))
                .ForMember(d => d.DefaultWarehouse, o => o.MapFrom((s, d) => (short)(s.Details.FirstOrDefault()?.OriginWarehouse ?? 0)))
                .ForMember(d => d.TenderID, o => o.MapFrom((s, d) => (short)(s.PaymentType?.Id ?? 0)))
                .ForMember(d => d.TransactionTaxIncluded, o => o.MapFrom((s, d) => s.Details.Any(a => a.IsTaxIncluded)))
                .ForMember(d => d.CurrencyID, o => o.MapFrom(s => s.Currency.KeyId))
                .ForMember(d => d.SalesmanID, o => o.MapFrom((s, d) => (double)(s.SalesMan?.Id ?? 0)))
                .ForMember(d => d.Salesman, o => o.MapFrom(s => s.SalesMan))
                .ForMember(d => d.CreateDate, o => o.MapFrom(s => s.CreateDate))
                .ForMember(d => d.TotalAmount, o => o.MapFrom(s => (double)s.Total))
                .ForMember(d => d.LoadPlaceAddressLine1, o => o.MapFrom(s => s.LoadPlace.Line1))
                .ForMember(d => d.LoadPlaceAddressLine2, o => o.MapFrom(s => s.LoadPlace.Line2))
                .ForMember(d => d.LoadPlacePostalCode, o => o.MapFrom(s => s.LoadPlace.PostalCode))
                .ForMember(d => d.UnloadPlaceAddressLine1, o => o.MapFrom(s => s.UnloadPlace.Line1))
                .ForMember(d => d.UnloadPlaceAddressLine2, o => o.MapFrom(s => s.UnloadPlace.Line2))
                .ForMember(d => d.UnloadPlacePostalCode, o => o.MapFrom(s => s.UnloadPlace.PostalCode))
                .ForMember(d => d.UnloadPlaceCountryID, o => o.MapFrom(s => s.UnloadPlace.Country))
                .ForMember(d => d.Details, o => o.MapFrom(s => s.Details))
                .ForAllOtherMembers(o => o.Ignore());

            // Only four members are listed and there is no ForAllOtherMembers, so any other
            // members with matching names are still mapped by convention.
            cfg.CreateMap<TDocument, StockTransaction>()
                .ForMember(d => d.TransDocument, o => o.MapFrom((s, d) => (s.TypeEntity ?? GlobalVars.GlobalListXConfigDocumentsTypes.Find(f => f.Id == s.Type))?.KeyId))
                .ForMember(d => d.TransSerial, o => o.MapFrom(s => s.Series.ToString(CultureInfo.InvariantCulture)))
                .ForMember(d => d.TransDocNumber, o => o.MapFrom(s => s.Number))
                .ForMember(d => d.PartyID, o => o.MapFrom(s => s.EntityId));
        }

        #region Mapping helpers

        /// <summary>
        /// Parses with the invariant culture and returns 0 for null, empty or unparsable text.
        /// </summary>
        private static int ToInt(string value)
        {
            // NumberStyles.Integer allows surrounding white space and a sign only. For example, "
            // 12" gives 12, while "12.5" gives 0.
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result) ? result : 0;
        }

        /// <summary>
        /// Used for party keys held as text.
        /// </summary>
        private static double ToDouble(string value)
        {
            // NumberStyles.Float allows a decimal point, an exponent, a sign and white space, but
            // no thousands separator. So "1e3" gives 1000, "1,000" gives 0, and "C01" gives 0.
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double result) ? result : 0;
        }

        /// <summary>
        /// The region given, or the region configured in XD when it is 0.
        /// </summary>
        private static int RegionOf(int regionId)
        {
            // Every map that needs a region for items passes 0, so items are always priced in the
            // region configured in XD.
            return regionId != 0 ? regionId : GlobalVars.GlobalXConfigBE.RegionId;
        }

        /// <summary>
        /// The rate (e.g. 23) of the tax group in the region; a group without a tax of that region
        /// takes the group's first tax, and an unknown group gives 0.
        /// </summary>
        private static decimal TaxRateOf(int taxGroupId, int regionId)
        {
            // The rate is a decimal, so the price formulas above stay in decimal until the final
            // cast.
            return TaxOf(taxGroupId, regionId)?.Tax ?? 0;
        }

        /// <summary>
        /// Finds the tax of the group in the region first, then any tax of the group. In each step
        /// the first match in list order wins, and the result is null when the group has no tax.
        /// </summary>
        private static XConfigTaxesBE TaxOf(int taxGroupId, int regionId)
        {
            // For example, with group 2 taxed in regions 1 and 3, asking for region 5 returns
            // whichever of the two comes first in the list.
            return GlobalVars.GlobalListTaxes.Find(f => f.TaxGroupId == taxGroupId && f.RegionId == regionId)
                ?? GlobalVars.GlobalListTaxes.Find(f => f.TaxGroupId == taxGroupId);
        }

        /// <summary>
        /// Returns the cached entity for the key, or null.
        /// </summary>
        private static Entity StoredEntity(string keyId)
        {
            // Null or blank keys return before the dictionary is touched, so a document without a
            // party never reaches TryGetValue with a null key.
            return !string.IsNullOrWhiteSpace(keyId) && GlobalVars.GlobalDictionaryEntities.TryGetValue(keyId, out Entity entity) ? entity : null;
        }

        /// <summary>
        /// The region of the stored party; Id 0 (unset) when the party or its region is not known.
        /// </summary>
        private static XConfigRegionBE RegionOfParty(string partyId)
        {
            // A party that is not stored, or that has no region, gives 0.
            int regionId = StoredEntity(partyId)?.RegionId ?? 0;
            // The regionId != 0 test keeps a listed region with Id 0 from matching. The fallback
            // is a new region with Id 0 rather than null, so CompleteLines reads 0 and RegionOf
            // switches to the configured region.
            return GlobalVars.GlobalListRegions.Find(f => f.Id == regionId && regionId != 0) ?? new XConfigRegionBE { Id = 0 };
        }

        /// <summary>
        /// Returns no currency when no code is given.
        /// </summary>
        private static DocumentCurrencyBE CurrencyOf(string currencyId)
        {
            if (string.IsNullOrEmpty(currencyId))
            {
                return null;
            }
            // Codes are compared ignoring case, so "eur" finds "EUR". An unknown code yields a
            // bare currency that keeps the code.
            return GlobalVars.GlobalCurrencyList.Find(f => string.Equals(f.KeyId, currencyId, StringComparison.InvariantCultureIgnoreCase)) ?? new DocumentCurrencyBE { KeyId = currencyId };
        }

        /// <summary>
        /// Id 0 means no salesman, so the result is null.
        /// </summary>
        private static UserBE SalesmanOf(double salesmanId)
        {
            if (salesmanId == 0)
            {
                return null;
            }
            // An employee that is not cached still yields a user with the given Id cast to int, so
            // the id is not lost.
            return GlobalVars.GlobalListEmployee.Find(f => f.Id == salesmanId) ?? new UserBE { Id = (int)salesmanId };
        }

        /// <summary>
        /// Null when no part of the address is given. City is left null, so a document whose party
        /// is known takes the stored party's address (see ItemTransactionController).
        /// </summary>
        private static XDAddress NewAddress(string line1, string line2, string postalCode, string country)
        {
            // All four parts must be empty for the address to be null; any one filled part
            // produces an address.
            if (string.IsNullOrEmpty(line1) && string.IsNullOrEmpty(line2) && string.IsNullOrEmpty(postalCode) && string.IsNullOrEmpty(country))
            {
                return null;
            }
            // The parts are copied as given, so some of them may be null.
            return new XDAddress { Line1 = line1, Line2 = line2, PostalCode = postalCode, Country = country };
        }

        /// <summary>
        /// Sets what a line takes from its document: tax included or not, the default warehouse
        /// when the line has none, and the XD tax of the line's taxable group (or, for -1 or 0, the
        /// item's tax group; or else the tax with the line's rate) in the document's region. A line
        /// left without a tax gets XD's default tax later.
        /// </summary>
        private static void CompleteLines(ItemTransaction source, ItemTransactionDocument destination)
        {
            // TaxRegion has already been mapped when this AfterMap runs. A region of 0 from
            // RegionOfParty falls back to the configured region.
            int regionId = RegionOf(destination.TaxRegion?.Id ?? 0);

            // Source and destination lines are paired by index. Math.Min stops at the shorter
            // list, so extra lines on either side are left unchanged.
            for (int i = 0; i < Math.Min(source.Details.Count, destination.Details.Count); i++)
            {
                // The XD line supplies the tax group, rate and item.
                ItemTransactionDetail detail = source.Details[i];
                // The document line at the same position receives the completed values.
                DocumentLine line = destination.Details[i];

                // The flag is per document in XD, so every line gets the same value. The reverse
                // map sets the flag back when any line includes tax.
                line.IsTaxIncluded = source.TransactionTaxIncluded;

                // A warehouse of 0 means the line has none, so it takes the document's default
                // warehouse.
                if (line.OriginWarehouse == 0)
                {
                    line.OriginWarehouse = source.DefaultWarehouse;
                }

                // Group ids of 0 or below fall back to the item's XD tax group, found by the item
                // key. An item that cannot be found gives 0, so the line has no group.
                int taxGroupId = detail.TaxableGroupID > 0
                    ? detail.TaxableGroupID
                    : GlobalVars.GlobalListItemBE.Find(f => f.KeyId == detail.ItemID)?.TaxGroupId ?? 0;

                // With no group, the group lookup is skipped and the rate search below is tried.
                XConfigTaxesBE tax = taxGroupId != 0 ? TaxOf(taxGroupId, regionId) : null;
                // The fallback matches by rate, preferring the document's region. For example,
                // TaxRate 23 in region 1 picks the 23 tax of region 1 when one exists, else the
                // first 23 tax in the list.
                if (tax == null && detail.TaxRate != 0)
                {
                    // The decimal rate is cast to double and compared exactly, so a rate stored as
                    // 22.99999 does not match 23.
                    tax = GlobalVars.GlobalListTaxes.Find(f => (double)f.Tax == detail.TaxRate && f.RegionId == regionId)
                        ?? GlobalVars.GlobalListTaxes.Find(f => (double)f.Tax == detail.TaxRate);
                }

                // A line without a match gets an empty LineTax with Id 0 and rate 0, never null.
                // The reverse map then writes TaxRate 0 and TaxableGroupID 0.
                line.TaxValue = tax != null ? new LineTax { Id = tax.Id, Tax = tax.Tax } : new LineTax();
            }
        }

        /// <summary>
        /// The values of the item's attributes whose name is one of the keywords (any case).
        /// </summary>
        private static List<ItemAttributeValue> AttributeValues(ItemBE item, List<string> keywords)
        {
            // A missing AttributeInfo gives an empty list. The values of every matching attribute
            // are joined in attribute order, and the item maps number colours and sizes from 1 in
            // that order.
            return (item.AttributeInfo?.Attributes ?? new List<ItemAttribute>())
                .Where(w => keywords.Any(keyword => string.Equals(w.Name, keyword, StringComparison.OrdinalIgnoreCase)))
                .SelectMany(s => s.Values)
                .ToList();
        }

        /// <summary>
        /// A customer or supplier mapped for a save carries only the fields of its model. Where
        /// the entity is already stored, the rest is kept from it: the Guid, the other role
        /// (customer or supplier), Inactive and, for a supplier, the city, salesman and price line
        /// that the Supplier model has no field for.
        /// </summary>
        private static void KeepStoredEntityValues(Entity destination, bool fromSupplier)
        {
            // Only stored entities are merged, so a new party keeps exactly what its model gave
            // it.
            Entity stored = StoredEntity(destination.KeyId);
            // Returning early leaves Guid, the other role and Inactive at their mapped or default
            // values.
            if (stored == null)
            {
                // Nothing is stored under this key, so there is nothing to merge.
                return;
            }

            // Keeping the stored Guid lets the save refer to the existing XD entity.
            destination.Guid = stored.Guid;
            // The OR keeps a role the entity already has. For example, saving as a customer an
            // entity stored as a supplier leaves both flags true.
            destination.IsCustomer |= stored.IsCustomer;
            // The supplier flag is merged in the same way, so saving either role never clears the
            // other.
            destination.IsSuplier |= stored.IsSuplier;
            // Both party maps ignore Inactive, so it is always taken from the stored entity.
            destination.Inactive = stored.Inactive;

            // Only a supplier save lacks these fields. A customer save keeps the customer's own
            // salesman and price line.
            if (fromSupplier)
            {
                // City, salesman and price line come from the stored entity because Supplier has
                // no fields for them.
                destination.City = stored.City;
                destination.EmployeeId = stored.EmployeeId;
                destination.PriceLine = stored.PriceLine;
            }
        }

        #endregion
    }
}
