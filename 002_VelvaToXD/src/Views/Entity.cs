/*
 * Internal list of data entities: items, customers, account, buy, sale, stock and tender
 * transactions, and system info.
 */
namespace VelvaTo.XD.Views;

internal enum Entity
{
    Item,
    Customer,
    CustomerAccountTransaction,
    SupplierAccountTransaction,
    BuyTransaction,
    BuyTransactionDetail,
    SaleTransaction,
    SaleTransactionDetail,
    StockTransaction,
    StockTransactionDetail,
    TenderTransaction,
    SystemInfo
}
