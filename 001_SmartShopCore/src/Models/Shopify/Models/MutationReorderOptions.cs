/*
 * Request variables and response shapes for productOptionsReorder. MutationReorderOptionsVars is
 * serialised as the variables, each option holding its named values, and the answer is read down
 * through data to the payload's user errors.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SmartShop.Core.Models.Shopify.Models
{
    // Variables of productOptionsReorder
    public class MutationReorderOptionsVars
    {
        [JsonProperty("productId")] public string ProductId { get; set; }

        /// <summary>
        /// Options in the order wanted; starts empty so callers can add to it.
        /// </summary>
        [JsonProperty("options")] public List<MutationReorderOptionsVarsOption> Options { get; set; } = new List<MutationReorderOptionsVarsOption>();
    }

    public class MutationReorderOptionsVarsOption
    {
        [JsonProperty("name")] public string Name { get; set; }

        /// <summary>
        /// Starts empty, so values can be added without a null check; it is sent as [] when none
        /// are added.
        /// </summary>
        [JsonProperty("values")] public List<MutationReorderOptionsVarsOptionValue> Values { get; set; } = new List<MutationReorderOptionsVarsOptionValue>();
    }

    public class MutationReorderOptionsVarsOptionValue
    {
        [JsonProperty("name")] public string Name { get; set; }
    }

    // Response of productOptionsReorder; only the user errors are read.
    public class MutationReorderOptionsVarsResult
    {
        [JsonProperty("data")] public MutationReorderOptionsVarsResultData Data { get; set; }
    }

    public class MutationReorderOptionsVarsResultData
    {
        [JsonProperty("productOptionsReorder")] public MutationReorderOptionsVarsResultPayload ProductOptionsReorder { get; set; }
    }

    public class MutationReorderOptionsVarsResultPayload
    {
        /// <summary>
        /// Null when the answer has no userErrors key, because, unlike the request lists, no
        /// default list is created here.
        /// </summary>
        [JsonProperty("userErrors")] public List<UserError> UserErrors { get; set; }
    }
}
