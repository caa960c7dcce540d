/*
 * Shape of a GraphQL request: an ID, query text and variables of type T.
 */
namespace SmartShop.Core.Models.Shopify.Models
{
    public interface IGraphQLRequest<T>
    {
        string ID { get; set; }
        string Query { get; set; }
        T Variables { get; set; }
    }
}
