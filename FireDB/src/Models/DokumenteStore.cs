/*
 * Holds the JSON shapes for document requests. DokumentTypInfo describes a document type and its
 * required fields. DokumentAnfrageCreate asks for a document. DokumentAnfrageRead reports the
 * request's status and result.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json.Serialization;

namespace FireDB.Models
{
    public class DokumentTypInfo
    {
        [JsonPropertyName("typ")] public string typ { get; set; } = "";
        [JsonPropertyName("label")] public string label { get; set; } = "";
        /// <summary>
        /// Each required field is a loosely typed dictionary, so its keys and values are not
        /// checked at compile time.
        /// </summary>
        [JsonPropertyName("required_fields")] public List<Dictionary<string, object>> required_fields { get; set; } = new();
    }

    public class DokumentAnfrageCreate
    {
        /// <summary>
        /// If the caller sets no typ, this default string is sent.
        /// </summary>
        [JsonPropertyName("typ")] public string typ { get; set; } = "einsatzbescheinigung";
        /// <summary>
        /// Values may be null, and a null value is serialized as JSON null under its key.
        /// </summary>
        [JsonPropertyName("overrides")] public Dictionary<string, object?> overrides { get; set; } = new();
    }

    public class DokumentAnfrageRead
    {
        [JsonPropertyName("id")] public string id { get; set; } = "";
        [JsonPropertyName("typ")] public string typ { get; set; } = "";
        [JsonPropertyName("status")] public string status { get; set; } = "";
        /// <summary>
        /// Both are nullable, so a request without a PDF or without an error deserializes cleanly.
        /// </summary>
        [JsonPropertyName("pdf_url")] public string? pdf_url { get; set; }
        [JsonPropertyName("error")] public string? error { get; set; }
    }
}
