/*
 * Turns raw text from AAO editor forms into typed payload dictionaries. AaoEditorDefinitions holds
 * one AaoEditorDefinition per resource key, and each one lists its fields with a label, kind,
 * required flag and options. CreatePayload walks those fields in order, rejects blank required
 * inputs and converts every value by its kind. When an existing entity is passed, it also adds
 * that entity's updated_at string as expected_updated_at. Input errors surface as
 * InvalidOperationException with a German message built from the field label.
 */
using System.Collections.Generic;
using System;
using System.Text.Json;

namespace FireDB.ViewModels.Aao;

/// <summary>
/// IdKey is carried for callers; CreatePayload reads only Fields and never adds IdKey to the
/// payload.
/// </summary>
public sealed record AaoEditorDefinition(
    string Resource,
    string Title,
    string IdKey,
    IReadOnlyList<AaoEditorField> Fields)
{
    public Dictionary<string, object?> CreatePayload(
        IReadOnlyDictionary<string, string?> input,
        FireDB.Shared.DTOs.Aao.AaoEntityDto? source = null)
    {
        var payload = new Dictionary<string, object?>();
        foreach (var field in Fields)
        {
            // A missing key leaves raw null, which counts as blank, so every field still gets an
            // entry: null for Text, Number and Reference, and false for Boolean.
            input.TryGetValue(field.Key, out var raw);
            // Required is checked before conversion, so a blank required Number fails here, and
            // only non-blank text reaches the integer check.
            if (field.Required && string.IsNullOrWhiteSpace(raw))
                throw new InvalidOperationException($"{field.Label} ist erforderlich.");
            payload[field.Key] = Convert(field, raw);
        }

        // Only a string-valued updated_at is copied. With no source, no such key or another JSON
        // kind, the payload has no expected_updated_at entry.
        if (source?.Values.TryGetValue("updated_at", out var updatedAt) == true &&
            updatedAt.ValueKind == JsonValueKind.String)
        {
            payload["expected_updated_at"] = updatedAt.GetString();
        }

        return payload;
    }

    /// <summary>
    /// Boolean is true only for text that bool.TryParse reads as true, such as "true" or "TRUE";
    /// anything else, null included, gives false. Number accepts only int text: "42" becomes 42,
    /// blank becomes null and "4.5" throws. An unparsable Reference becomes null without error.
    /// Text and Choice share the default arm, so a chosen value passes through as its text and the
    /// option list is not consulted here.
    /// </summary>
    private static object? Convert(AaoEditorField field, string? value) => field.Kind switch
    {
        AaoFieldKind.Boolean => bool.TryParse(value, out var parsed) && parsed,
        AaoFieldKind.Number => string.IsNullOrWhiteSpace(value) ? null :
            int.TryParse(value, out var number) ? number :
            throw new InvalidOperationException($"{field.Label} muss eine ganze Zahl sein."),
        AaoFieldKind.Reference => Guid.TryParse(value, out var guid) ? guid : null,
        _ => string.IsNullOrWhiteSpace(value) ? null : value
    };
}

public static class AaoEditorDefinitions
{
    /// <summary>
    /// Shorthand for building field entries: kind defaults to Text, required defaults to false, and
    /// any trailing strings become the option list.
    /// </summary>
    private static AaoEditorField F(string key, string label, AaoFieldKind kind = AaoFieldKind.Text,
        bool required = false, params string[] options) => new(key, label, kind, required, options);

    /// <summary>
    /// Each key equals the Resource of its definition, so a lookup by resource name returns the
    /// matching editor.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, AaoEditorDefinition> All =
        new Dictionary<string, AaoEditorDefinition>
        {
            ["schadenarten"] = new("schadenarten", "Schadenart", "schadenart_id",
                [F("code", "Code", required: true),
                 F("display_name", "Bezeichnung", required: true),
                 F("category", "Kategorie", AaoFieldKind.Choice, true,
                    "Brandbekämpfung", "Technische Hilfe", "Rettungsdienst",
                    "Gefahrgut", "Amtshilfe", "Wasserrettung", "Höhenrettung")]),
            ["zeitraeume"] = new("zeitraeume", "Zeitraum", "aao_zeitraum_id",
                [F("name", "Bezeichnung", required: true)]),
            ["staerken"] = new("staerken", "Stärke", "aao_staerke_id",
                [F("name", "Name", required: true), F("unit_type", "Einheitentyp"),
                 F("leader_count", "Führungsanteil", AaoFieldKind.Number),
                 F("subleader_count", "Unterführungsanteil", AaoFieldKind.Number),
                 F("crew_count", "Mannschaft", AaoFieldKind.Number),
                 F("display_mode", "Anzeigeformat", AaoFieldKind.Choice, true,
                    "LeaderSubleader", "LeaderCrew", "LeaderSubleaderCrew", "LeaderCrewTotal"),
                 F("display_override", "Abweichende Anzeige"),
                 F("description", "Beschreibung")]),
            ["qualifikationsprofile"] = new("qualifikationsprofile", "Qualifikationsprofile", "aao_quali_id",
                [F("name", "Profil", required: true), F("description", "Beschreibung")]),
            ["einsatzorte"] = new("einsatzorte", "Besondere Einsatzorte", "aao_einsatzort_id",
                [F("name", "Name", required: true), F("location_type", "Typ", required: true),
                 F("building_plan_id", "Building Plan", AaoFieldKind.Reference),
                 F("street", "Straße"), F("house_number", "Hausnummer"),
                 F("postal_code", "PLZ"), F("city", "Ort"), F("district", "Ortsteil"),
                 F("ortswehr_id", "Ortswehr", AaoFieldKind.Number),
                 F("description", "Beschreibung")]),
            ["geltungsbereiche"] = new("geltungsbereiche", "Geltungsbereiche", "aao_geltungsbereich_id",
                [F("name", "Name", required: true),
                 F("scope_type", "Typ", AaoFieldKind.Choice, true,
                    "Default", "Organization", "SpecificLocation", "Area", "Infrastructure"),
                 F("ortswehr_id", "Ortswehr", AaoFieldKind.Number),
                 F("aao_einsatzort_id", "Einsatzort", AaoFieldKind.Reference),
                 F("external_area_reference", "Gebiets-/Infrastrukturreferenz"),
                 F("description", "Beschreibung")])
        };
}
