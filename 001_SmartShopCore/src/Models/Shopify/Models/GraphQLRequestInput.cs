using System.Collections.Generic;
using System.Dynamic;
using Newtonsoft.Json;

namespace SmartShop.Core.Models.Shopify.Models
{
    /// <summary>
    /// Variables of a GraphQL request. Only the keys a request sets are written, except "input",
    /// which is always sent (an empty object when nothing is set on it).
    /// </summary>
    public class GraphQLRequestInput
    {
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)] public string ID { get; set; }

        /// <summary>
        /// Same value as ID, for callers that write the variable name in lower case.
        /// </summary>
        [JsonIgnore]
        public string id { get => ID; set => ID = value; }

        /// <summary>
        /// Filled member by member by the callers, e.g. Input.title or Input.image.src.
        /// </summary>
        [JsonProperty("input")] public dynamic Input { get; set; } = new ExpandoObject();

        [JsonProperty("productId", NullValueHandling = NullValueHandling.Ignore)] public string productId { get; set; }

        [JsonProperty("mediaIds", NullValueHandling = NullValueHandling.Ignore)] public List<string> mediaIds { get; set; }

        [JsonProperty("media", NullValueHandling = NullValueHandling.Ignore)] public List<object> media { get; set; }

        [JsonProperty("variantMedia", NullValueHandling = NullValueHandling.Ignore)] public List<object> variantMedia { get; set; }

        [JsonProperty("tags", NullValueHandling = NullValueHandling.Ignore)] public List<string> Tags { get; set; }
    }

    public class GraphQLRequestInputInvetoryDeactivate
    {
        [JsonProperty("inventoryLevelId")] public string inventoryLevelId { get; set; }
    }

    /// <summary>
    /// Holds no variables: the activation request names its inventory item and location in the
    /// query text.
    /// </summary>
    public class GraphQLRequestInputInvetoryActivate
    {
    }
}
