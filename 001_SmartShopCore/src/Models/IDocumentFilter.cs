namespace SmartShop.Core.Models
{
    /// <summary>
    /// Marks the document filters the shop connectors take in GetDocuments (each connector has its
    /// own status filter class).
    /// </summary>
    public interface IDocumentFilter
    {
    }
}
