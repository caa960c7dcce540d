using Newtonsoft.Json;

namespace VelvaTo.Core.Models.ViewModels
{
    /// <summary>
    /// A printed document: the PDF file's name and its content in base64.
    /// </summary>
    public class ItemTransactionPrint
    {
        [JsonProperty("fileName")]
        public string FileName { get; set; }

        [JsonProperty("base64")]
        public string Base64 { get; set; }
    }
}
