namespace VelvaTo.Core.Interfaces.API
{
    // The contracts of the Web API controllers, one per controller. The routes are declared on the
    // controllers themselves, so the contracts have no members.

    public interface ICurrencyController
    {
    }

    public interface ICustomerController
    {
    }

    public interface IFamilyController
    {
    }

    public interface IItemController
    {
    }

    public interface IItemTransactionController
    {
    }

    public interface IItemTransactionPrinterController
    {
    }

    public interface IPaymentController
    {
    }

    public interface IQueryController
    {
    }

    public interface ISalesmanController
    {
    }

    public interface IStockTransactionController
    {
    }

    public interface ISupplierController
    {
    }

    public interface ISystemManagerController
    {
    }

    public interface ITaxGroupController
    {
    }

    public interface ITaxTableController
    {
    }

    public interface ITaxableGroupController
    {
    }

    public interface IUnitOfMeasureController
    {
    }

    public interface IUXTablesController
    {
    }

    public interface IUXViewsController
    {
    }
}
