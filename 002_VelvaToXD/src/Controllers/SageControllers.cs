using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using VelvaTo.Core.Interfaces;
using VelvaTo.XD.Controllers.Sage;
using VelvaTo.XD.Utilities;
using ISmartApp = VelvaTo.XD.Interfaces.ISmartApp;

namespace VelvaTo.XD.Controllers
{
    /// <summary>
    /// The ERP controllers of the XD add-on. Each controller is built on first use and then kept,
    /// so every call through this object shares one instance; the double names (Currency and
    /// CurrencyController, Customer and CustomerController, Country and CountryController,
    /// UnitOfMeasure and UnitOfMeasureController) return the same instance.
    /// </summary>
    public class SageControllers : Interfaces.ISageControllers
    {
        private readonly ISmartApp SmartApp;

        private CountryController _country;
        private CurrencyController _currency;
        private CustomerController _customer;
        private ItemController _item;
        private ItemTransactionController _itemTransaction;
        private LocalityCodeController _localityCode;
        private PaymentController _payment;
        private ProvinceCodeController _provinceCode;
        private QueryController _query;
        private RepositoriesMappingProfileController _repositoriesMappingProfile;
        private VelvaTo.Core.Controllers.RestartController _restart;
        private SalesmanController _salesman;
        private SupplierController _supplier;
        private TaxableGroupController _taxableGroup;
        private TaxGroupController _taxGroup;
        private TaxTableController _taxTable;
        private UnitOfMeasureController _unitOfMeasure;
        private UserController _user;
        private WarehouseController _warehouse;
        private ZoneController _zone;
        private ColorController _color;
        private FamiliesController _family;
        private SizeController _size;
        private List<IUXBaseController> _uxTables;
        private List<IUXBaseController> _uxViews;

        public SageControllers(ISmartApp smartApp)
        {
            SmartApp = smartApp;
        }

        #region Controllers
        #region New

        public CountryController CountryController => _country ??= new CountryController(SmartApp);
        public CurrencyController Currency => _currency ??= new CurrencyController(SmartApp);
        public CurrencyController CurrencyController => Currency;
        public CustomerController Customer => _customer ??= new CustomerController(SmartApp);
        public CustomerController CustomerController => Customer;
        public ItemController Item => _item ??= new ItemController(SmartApp);
        public ItemTransactionController ItemTransaction => _itemTransaction ??= new ItemTransactionController(SmartApp);
        public LocalityCodeController LocalityCode => _localityCode ??= new LocalityCodeController(SmartApp);
        public PaymentController Payment => _payment ??= new PaymentController(SmartApp);
        public ProvinceCodeController ProvinceCode => _provinceCode ??= new ProvinceCodeController(SmartApp);
        public QueryController Query => _query ??= new QueryController(SmartApp);
        public RepositoriesMappingProfileController RepositoriesMappingProfile => _repositoriesMappingProfile ??= new RepositoriesMappingProfileController();
        public VelvaTo.Core.Controllers.RestartController Restart => _restart ??= new VelvaTo.Core.Controllers.RestartController();
        public SalesmanController Salesman => _salesman ??= new SalesmanController(SmartApp);
        public SupplierController Supplier => _supplier ??= new SupplierController(SmartApp);
        public TaxableGroupController TaxableGroup => _taxableGroup ??= new TaxableGroupController(SmartApp);
        public TaxGroupController TaxGroup => _taxGroup ??= new TaxGroupController(SmartApp);
        public TaxTableController TaxTable => _taxTable ??= new TaxTableController(SmartApp);
        public UnitOfMeasureController UnitOfMeasure => _unitOfMeasure ??= new UnitOfMeasureController(SmartApp);
        public UnitOfMeasureController UnitOfMeasureController => UnitOfMeasure;
        /// <summary>
        /// UserController is built without arguments, so the application object is handed to it
        /// here.
        /// </summary>
        public UserController User => _user ??= new UserController { SmartApp = SmartApp };
        public WarehouseController Warehouse => _warehouse ??= new WarehouseController(SmartApp);
        public ZoneController Zone => _zone ??= new ZoneController(SmartApp);

        #endregion

        #region Old

        public ColorController Color => _color ??= new ColorController(SmartApp);
        public CountryController Country => CountryController;
        public FamiliesController Family => _family ??= new FamiliesController(SmartApp);
        public SizeController Size => _size ??= new SizeController(SmartApp);

        #endregion
        #endregion

        #region UX tables and views

        /// <summary>
        /// One controller per add-on table found by SQLUtility._queryToSearchUXTables, read on first
        /// use. When the search fails the error is logged, an empty list is returned and the search
        /// is tried again on the next use.
        /// </summary>
        public IEnumerable<IUXBaseController> UXTables => (_uxTables ??= SearchUXControllers(SQLUtility._queryToSearchUXTables)) ?? new List<IUXBaseController>();

        /// <summary>
        /// One controller per add-on view found by SQLUtility._queryToSearchUXViews, read on first
        /// use, as for UXTables.
        /// </summary>
        public IEnumerable<IUXBaseController> UXViews => (_uxViews ??= SearchUXControllers(SQLUtility._queryToSearchUXViews)) ?? new List<IUXBaseController>();

        private List<IUXBaseController> SearchUXControllers(string query)
        {
            try
            {
                using (DataTable names = SQLUtility.GetDataTable(query))
                {
                    return names.Rows.Cast<DataRow>()
                        .Select(row => (IUXBaseController)new UXBaseController(SmartApp, row[0].ToString()))
                        .ToList();
                }
            }
            catch (Exception ex)
            {
                SmartApp.Logger.Error(ex, $"Error searching the UX tables or views. Message: {ex.Message}.");
                return null;
            }
        }

        #endregion
    }
}
