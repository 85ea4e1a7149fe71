using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FireDB.Shared.ShiftPlanning;

/// <summary>Non-secret administrator view of one import source.  Credentials are present/absent only.</summary>
public sealed record ShiftIntegrationSource(
    [property: JsonPropertyName("source_id")] Guid SourceId,
    [property: JsonPropertyName("display_name")] string DisplayName,
    [property: JsonPropertyName("station_id")] int StationId,
    [property: JsonPropertyName("adapter_key")] string AdapterKey,
    [property: JsonPropertyName("adapter_version")] string AdapterVersion,
    [property: JsonPropertyName("is_active")] bool IsActive,
    [property: JsonPropertyName("allowed_event_types")] IReadOnlyList<string> AllowedEventTypes,
    [property: JsonPropertyName("freshness_seconds")] int FreshnessSeconds,
    int Priority,
    int Version,
    [property: JsonPropertyName("credential_present")] bool CredentialPresent,
    [property: JsonPropertyName("last_success_at")] DateTimeOffset? LastSuccessAt,
    [property: JsonPropertyName("last_error_code")] string? LastErrorCode)
{
    /// <summary>Convert the administrative read view to its canonical write form.</summary>
    public ShiftIntegrationSourceWrite Write() => new(
        SourceId,
        DisplayName,
        StationId,
        AdapterKey,
        AdapterVersion,
        IsActive,
        AllowedEventTypes,
        FreshnessSeconds,
        Priority);
}

/// <summary>Write contract for an integration source.  Secret material is not representable here.</summary>
public sealed record ShiftIntegrationSourceWrite(
    [property: JsonPropertyName("source_id")] Guid SourceId,
    [property: JsonPropertyName("display_name")] string DisplayName,
    [property: JsonPropertyName("station_id")] int StationId,
    [property: JsonPropertyName("adapter_key")] string AdapterKey,
    [property: JsonPropertyName("adapter_version")] string AdapterVersion,
    [property: JsonPropertyName("is_active")] bool IsActive,
    [property: JsonPropertyName("allowed_event_types")] IReadOnlyList<string> AllowedEventTypes,
    [property: JsonPropertyName("freshness_seconds")] int FreshnessSeconds,
    int Priority);

/// <summary>A mapping from an external subject identifier to a member.</summary>
public sealed record ShiftIntegrationMapping(
    [property: JsonPropertyName("mapping_id")] Guid MappingId,
    [property: JsonPropertyName("source_id")] Guid SourceId,
    [property: JsonPropertyName("external_subject_id")] string ExternalSubjectId,
    [property: JsonPropertyName("member_id")] Guid MemberId,
    [property: JsonPropertyName("is_active")] bool IsActive,
    int Version);
