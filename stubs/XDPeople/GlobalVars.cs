// Stand-in for the XD host SDK (the point-of-sale program that hosts the add-on), written from the
// add-on's calls; not the real SDK. The in-memory copies of the XD tables.
using System.Collections.Generic;
using System.Linq;
using XDPeople.Data;
using XDPeople.Entities;

namespace XDPeople.Utils
{
    /// <summary>
    /// The XD tables as loaded from Db.CurrentDatabase. DataOperationsManager keeps them in step
    /// with the saves and deletes it makes.
    /// </summary>
    public static class GlobalVars
    {
        public static List<ItemBE> GlobalListItemBE { get; set; } = new List<ItemBE>();
        public static List<ItemGroupBE> GlobalListItemGroups { get; set; } = new List<ItemGroupBE>();
        public static List<ItemUnitBE> GlobalListItemUnit { get; set; } = new List<ItemUnitBE>();
        public static List<XConfigRegionBE> GlobalListRegions { get; set; } = new List<XConfigRegionBE>();
        public static List<XConfigCountryBE> GlobalListCountries { get; set; } = new List<XConfigCountryBE>();
        public static List<XConfigTaxesBE> GlobalListTaxes { get; set; } = new List<XConfigTaxesBE>();
        public static List<XConfigTaxGroupBE> GlobalListTaxesGroups { get; set; } = new List<XConfigTaxGroupBE>();
        public static List<PaymentModeBE> GlobalListPaymentMode { get; set; } = new List<PaymentModeBE>();
        public static List<PaymentTypeBE> GlobalListPaymentType { get; set; } = new List<PaymentTypeBE>();
        public static List<UserBE> GlobalListEmployee { get; set; } = new List<UserBE>();
        public static List<DocumentCurrencyBE> GlobalCurrencyList { get; set; } = new List<DocumentCurrencyBE>();
        public static List<Entity> GlobalListEntity { get; set; } = new List<Entity>();
        /// <summary>
        /// The customers and suppliers by KeyId.
        /// </summary>
        public static Dictionary<string, Entity> GlobalDictionaryEntities { get; set; } = new Dictionary<string, Entity>();
        public static XConfigBE GlobalXConfigBE { get; set; } = new XConfigBE();
        public static List<WarehouseBE> GlobalListWarehouses { get; set; } = new List<WarehouseBE>();
        public static List<XConfigDocumentTypeBE> GlobalListXConfigDocumentsTypes { get; set; } = new List<XConfigDocumentTypeBE>();
        public static List<XConfigDocumentSeriesBE> GlobalListXConfigDocumentsSeries { get; set; } = new List<XConfigDocumentSeriesBE>();

        private static List<T> Read<T>(string table) where T : new()
        {
            return RowMapper.Read<T>(Db.CurrentDatabase.GetDataTable($"SELECT * FROM {table} ORDER BY Id"));
        }

        /// <summary>
        /// The terminal's configuration: the general settings and the warehouses.
        /// </summary>
        public static void LoadTerminalConfig()
        {
            GlobalXConfigBE = Read<XConfigBE>("xconfig").FirstOrDefault() ?? new XConfigBE();
            GlobalListWarehouses = Read<WarehouseBE>("warehouses");
        }

        public static void LoadCurrency()
        {
            GlobalCurrencyList = new CurrencyProvider(Db.CurrentDatabase).Load();
        }

        public static void LoadListEntities()
        {
            GlobalListEntity = new EntityProvider(Db.CurrentDatabase).Load();
            GlobalDictionaryEntities = GlobalListEntity.ToDictionary(e => e.KeyId);
        }

        /// <summary>
        /// Loads every other list; the two flags do not change what is loaded here.
        /// </summary>
        public static void LoadInitialConfigurations(bool reload, bool loadItems)
        {
            var db = Db.CurrentDatabase;
            GlobalListItemBE = new ItemProvider(db).Load();
            GlobalListItemGroups = new ItemGroupProvider(db).Load();
            GlobalListItemUnit = new ItemUnitProvider(db).Load();
            GlobalListRegions = new TaxRegionProvider(db).Load();
            GlobalListCountries = new TaxCountryProvider(db).Load();
            GlobalListTaxes = new TaxProvider(db).Load();
            GlobalListTaxesGroups = new TaxGroupProvider(db).Load();
            GlobalListPaymentMode = new PaymentModeProvider(db).Load();
            GlobalListEmployee = new UserProvider(db).Load();
            GlobalListPaymentType = Read<PaymentTypeBE>("payment_types");
            GlobalListXConfigDocumentsTypes = Read<XConfigDocumentTypeBE>("document_types");
            GlobalListXConfigDocumentsSeries = Read<XConfigDocumentSeriesBE>("document_series");
        }
    }
}
