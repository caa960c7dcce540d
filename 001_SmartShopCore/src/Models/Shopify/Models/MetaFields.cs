/*
 * Models for a GraphQL metafield deletion. Each Metafield is identified by owner id, namespace and
 * key, MetafieldsDeleteVars wraps the list as variables, and the response reuses the shared Data
 * and Extensions types.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SmartShop.Core.Models.Shopify.Models
{
    public class Metafield
    {
        [JsonProperty("ownerId")] public string OwnerId { get; set; }

        [JsonProperty("namespace")] public string Namespace { get; set; }

        [JsonProperty("key")] public string Key { get; set; }
    }

    public class MetafieldsDeleteVars
    {
        [JsonProperty("metafields")] public List<Metafield> Metafields { get; set; } = new List<Metafield>();
    }

    public class MetafieldsDeleteResponse
    {
        [JsonProperty("data")] public Data Data { get; set; }

        [JsonProperty("extensions")] public Extensions Extensions { get; set; }
    }
}
