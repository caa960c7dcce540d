/*
 * Holds the filters and mappings for reading store orders into documents. It keeps lists of
 * document statuses and states, two per-document settings blocks, JSON property names with masks
 * for the party's NIF and organisation name, fixed address and postal code values, the strings for
 * imported success and error and their state forms, and a list of tags not to import.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SmartShop.Core.Models
{
    public class StoreImportSettings
    {
        public List<string> DocumentStatus { get; set; } = new List<string>();

        public List<string> DocumentState { get; set; } = new List<string>();

        public StoreImportDocumentSettings DocumentCativeStock { get; set; } = new StoreImportDocumentSettings();

        public StoreImportDocumentSettings DocumentToImport { get; set; } = new StoreImportDocumentSettings();

        // NIF
        public string NIFJsonProperty { get; set; } = string.Empty;

        public string NIFJsonPropertyMask { get; set; } = string.Empty;

        // Name
        public string PartyOrganizationNameJsonProperty { get; set; } = string.Empty;

        public string PartyOrganizationNameJsonPropertyMask { get; set; } = string.Empty;

        // Address
        public string PartyAddressLine1FixedValue { get; set; } = string.Empty;

        // PostalCode and City
        public string PartyPostalCodeFixedValue { get; set; } = string.Empty;

        public string ImportedSuccess { get; set; } = string.Empty;

        public string ImportedError { get; set; } = string.Empty;

        public string StateImportedSuccess { get; set; } = string.Empty;

        public string StateImportedError { get; set; } = string.Empty;

        public List<string> TagsToNotImport { get; set; } = new List<string>();

    }

    /// <summary>
    /// NumberOfDay defaults to -1, a value no count of days takes; the relation list has no
    /// initializer and is null when its key is absent.
    /// </summary>
    public class StoreImportDocumentSettings
    {
        public int NumberOfDay { get; set; } = -1;
        public List<string> DocumentState { get; set; } = new List<string>();
        /// <summary>
        /// The explicit key equals the property name, which keeps it unchanged under a naming
        /// strategy that would otherwise rename it.
        /// </summary>
        [JsonProperty("DocumentToImportRelationLocationChannels")]
        public List<DocumentToImportRelationLocationChannels> DocumentToImportRelationLocationChannels { get; set; }
    }

    /// <summary>
    /// Location is a nullable long, so an entry without a Location key keeps null rather than 0.
    /// </summary>
    public class DocumentToImportRelationLocationChannels
    {
        [JsonProperty("Location")]
        public long? Location { get; set; }

        [JsonProperty("Channels")]
        public List<string> Channels { get; set; }
    }
}
