// Stand-in for Bukimedia.PrestaSharp (the PrestaShop web-service client), written from the calls of
// the PrestaShop connector; not the real library. The order entity of the web service.
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace Bukimedia.PrestaSharp.Entities
{
    /// <summary>
    /// An order as the web service sends it. Only the fields the connector uses are named; the
    /// others are kept as read, so an update sends the whole order back.
    /// </summary>
    [XmlRoot("order")]
    public class order
    {
        public long? id { get; set; }

        public long? current_state { get; set; }

        [XmlAnyElement]
        public List<XmlElement> OtherFields { get; set; } = new List<XmlElement>();
    }
}
