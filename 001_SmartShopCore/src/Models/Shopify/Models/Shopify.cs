/*
 * Request bodies for GraphQL calls serialized with Newtonsoft.Json. A generic base holds the query
 * text, an id and a typed variables object, and each subclass fixes the variables type.
 */
using Newtonsoft.Json;

namespace SmartShop.Core.Models.Shopify.Models
{
    //GraphQL request body
    public abstract class GraphQLRequestBase<T> : IGraphQLRequest<T> where T : new()
    {
        [JsonProperty("query")] public string Query { get; set; }


        [JsonProperty("id")] public string ID { get; set; }

        /// <summary>
        /// The new() constraint lets Variables start as a fresh instance, so callers can set its
        /// members at once.
        /// </summary>
        [JsonProperty("variables")] public T Variables { get; set; } = new T();
    }

    public class GraphQLRequest : GraphQLRequestBase<GraphQLRequestInput>
    {
    }

    public class GraphQLRequest<T> : GraphQLRequestBase<T> where T : new()
    {
    }

    public class GraphQLRequestInvetoryDeactivate : GraphQLRequestBase<GraphQLRequestInputInvetoryDeactivate>
    {
    }

    public class GraphQLRequestInvetoryActivate : GraphQLRequestBase<GraphQLRequestInputInvetoryActivate>
    {
    }
}
