using System.Text.Json.Serialization;

namespace FireDB.Shared.ShiftPlanning;

/// <summary>
/// Write side of the member mapping: pins an external subject id to a FireDB member.
/// </summary>
public sealed record ShiftIntegrationMappingWrite(
    [property: JsonPropertyName("mapping_id")] Guid MappingId,
    [property: JsonPropertyName("external_subject_id")] string ExternalSubjectId,
    [property: JsonPropertyName("member_id")] Guid MemberId);
