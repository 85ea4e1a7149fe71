using System.Text.Json.Serialization;

namespace FireDB.Shared.ShiftPlanning;

/// <summary>
/// One row from the source diagnostics response. <see cref="CredentialPresent"/> is presence,
/// not a token.
/// </summary>
public sealed record ShiftIntegrationHealth(
    [property: JsonPropertyName("source_id")] Guid SourceId,
    [property: JsonPropertyName("is_active")] bool IsActive,
    [property: JsonPropertyName("adapter_health")] string AdapterHealth,
    [property: JsonPropertyName("last_success_at")] DateTimeOffset? LastSuccessAt,
    [property: JsonPropertyName("last_error_code")] string? LastErrorCode,
    [property: JsonPropertyName("credential_present")] bool CredentialPresent);
