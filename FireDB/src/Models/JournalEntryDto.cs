/*
 * Models audit journal entries: a create payload with actor, action, HTTP method, endpoint, client
 * and correlation ids and a free-form details dictionary, and a read form adding an id, creation
 * time and display helpers. The helpers are JsonIgnore, so they never appear in serialized JSON.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace FireDB.Models;

public class JournalEntryCreateDto
{
    public string? actor_mitglied_id { get; set; }
    public string? actor_display_name { get; set; }

    public string action { get; set; } = "Update";

    public string? entity_area { get; set; }
    public string? entity_id { get; set; }

    public string http_method { get; set; } = "POST";
    public string endpoint { get; set; } = "";

    public string? client_id { get; set; }
    public string? workstation_id { get; set; }
    public string? correlation_id { get; set; }

    public Dictionary<string, object?> details_json { get; set; } = new();
}

/// <summary>
/// Describes an extra column by header text, a details key and a width that defaults to 1.
/// </summary>
public sealed class JournalCustomColumn
{
    public string Header { get; init; } = "";
    public string DetailKey { get; init; } = "";
    public double Width { get; init; } = 1;
}

public sealed class JournalEntryReadDto : JournalEntryCreateDto
{
    public string journal_id { get; set; } = "";
    public DateTime created_at { get; set; }

    [JsonIgnore]
    public string datum_text
    {
        get
        {
            // ToLocalTime treats a created_at of unspecified kind as UTC before converting, so the
            // shown day can differ from the stored one.
            return created_at.ToLocalTime().ToString("dd.MM.yyyy");
        }
    }

    [JsonIgnore]
    public string uhrzeit_text
    {
        get
        {
            return created_at.ToLocalTime().ToString("HH:mm:ss");
        }
    }

    [JsonIgnore]
    public string mitglied_text
    {
        get
        {
            // Falls back to "Unbekannt" for a null or blank name; actor_mitglied_id is not
            // consulted.
            if (!string.IsNullOrWhiteSpace(actor_display_name))
            {
                return actor_display_name!;
            }

            return "Unbekannt";
        }
    }
    public string? GetDetailText(string key)
    {
        // Returns "" for a null dictionary, blank key, absent key or null value.
        if (details_json == null ||
            string.IsNullOrWhiteSpace(key) ||
            !details_json.TryGetValue(key, out var value) ||
            value == null)
        {
            return "";
        }

        // Values System.Text.Json reads into object arrive as JsonElement; strings lose their
        // quotes, true and false become "Ja" and "Nein", and numbers, objects and arrays keep
        // their raw JSON text.
        if (value is JsonElement element)
        {
            return element.ValueKind switch
            {
                JsonValueKind.String => element.GetString() ?? "",
                JsonValueKind.Number => element.ToString(),
                JsonValueKind.True => "Ja",
                JsonValueKind.False => "Nein",
                _ => element.ToString()
            };
        }

        return value.ToString() ?? "";
    }
}
