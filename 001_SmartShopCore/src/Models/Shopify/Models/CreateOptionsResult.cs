/*
 * Newtonsoft.Json model of a GraphQL response, with the data payload and the extensions block side
 * by side.
 */
using Newtonsoft.Json;

namespace SmartShop.Core.Models.Shopify.Models
{
    public class CreateOptionsResult
    {
        [JsonProperty("data")] public Data Data { get; set; }

        [JsonProperty("extensions")] public Extensions Extensions { get; set; }
    }
}
