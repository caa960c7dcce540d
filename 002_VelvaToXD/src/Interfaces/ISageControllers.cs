/*
 * Declares the Sage controller set as read-only properties on an interface that extends the core
 * library's ISageControllers. Each property returns one controller per business entity: currency,
 * customer, item, tax, warehouse and similar. Members are grouped under regions labelled New and
 * Old. Several controller types are reachable under two names: Currency and CurrencyController,
 * Customer and CustomerController, UnitOfMeasure and UnitOfMeasureController, and Country (Old)
 * and CountryController (New). Whether the two names return the same instance is left to the
 * implementing class.
 */
using VelvaTo.XD.Controllers.Sage;

namespace VelvaTo.XD.Interfaces;

public interface ISageControllers : VelvaTo.Core.Interfaces.ISageControllers
{
    #region Controllers
    #region New

    CountryController                  CountryController       { get; }
    CurrencyController                 Currency                { get; }
    CurrencyController                 CurrencyController      { get; }
    CustomerController                 Customer                { get; }
    CustomerController                 CustomerController      { get; }
    ItemController                     Item                    { get; }
    ItemTransactionController          ItemTransaction         { get; }
    LocalityCodeController             LocalityCode            { get; }
    PaymentController                  Payment                 { get; }
    ProvinceCodeController             ProvinceCode            { get; }
    QueryController                    Query                   { get; }
    /// <summary>
    /// Written fully qualified because this type lives in VelvaTo.XD.Controllers, not in the Sage
    /// namespace imported above.
    /// </summary>
    VelvaTo.XD.Controllers.RepositoriesMappingProfileController RepositoriesMappingProfile { get; }
    /// <summary>
    /// The restart controller type comes from the core library rather than from this project.
    /// </summary>
    VelvaTo.Core.Controllers.RestartController Restart  { get; }
    SalesmanController                 Salesman                { get; }
    SupplierController                 Supplier                { get; }
    TaxableGroupController            TaxableGroup            { get; }
    TaxGroupController                TaxGroup                { get; }
    TaxTableController                TaxTable                { get; }
    UnitOfMeasureController           UnitOfMeasure          { get; }
    UnitOfMeasureController           UnitOfMeasureController { get; }
    UserController                    User                    { get; }
    WarehouseController               Warehouse               { get; }
    ZoneController                     Zone                    { get; }

    #endregion

    #region Old

    ColorController                    Color                   { get; }
    CountryController                  Country                 { get; }
    FamiliesController                 Family                  { get; }
    SizeController                     Size                    { get; }

    #endregion
    #endregion
}
