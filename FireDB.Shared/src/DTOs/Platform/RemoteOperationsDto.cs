/*
 * Describes remote operations as JSON: an availability flag, a read-only list of supported system
 * names, and nested RemoteOperationsEndpointDto values for monitoring and backup.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace FireDB.Shared.DTOs.Platform;

public sealed record RemoteOperationsDto(
    [property: JsonPropertyName("implementationAvailable")] bool ImplementationAvailable,
    [property: JsonPropertyName("supportedSystems")] IReadOnlyList<string> SupportedSystems,
    [property: JsonPropertyName("monitoring")] RemoteOperationsEndpointDto Monitoring,
    [property: JsonPropertyName("backup")] RemoteOperationsEndpointDto Backup);
