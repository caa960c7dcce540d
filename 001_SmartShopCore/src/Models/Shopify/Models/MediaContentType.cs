/*
 * Media kinds, which Json.NET reads and writes by member name rather than by number.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace SmartShop.Core.Models.Shopify.Models
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum MediaContentType
    {
        EXTERNAL_VIDEO,
        IMAGE,
        MODEL_3D,
        VIDEO
    }
}
