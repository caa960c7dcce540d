using System.Collections.Generic;
using Newtonsoft.Json;

namespace SmartShop.Core.Models.Shopify.Models
{
    /// <summary>
    /// A product option with its values, as sent in productOptions on create.
    /// </summary>
    public class ProductOption
    {
        [JsonProperty("name")] public string Option { get; set; }

        /// <summary>
        /// Tells the colour option from the size option; it is not sent.
        /// </summary>
        [JsonIgnore] public OptionType OptionType { get; set; }

        [JsonProperty("values")] public List<ProductOptionValue> Values { get; set; } = new List<ProductOptionValue>();
    }

    public class ProductOptionValue
    {
        [JsonProperty("name")] public string Name { get; set; }
    }
}
