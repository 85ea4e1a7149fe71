using System.Text.Json.Serialization;

namespace FireDB.Shared.ShiftPlanning;

/// <summary>
/// Only DisplayName carries an explicit JSON name ("display_name"); Code serializes under the
/// serializer's default naming, so renaming a positional parameter changes the wire format.
/// </summary>
#if SECOND_COPY // second copy: callers use the Guid Id of ShiftQualificationRequirement.cs
public sealed record ShiftQualificationCatalogItem(string Code, [property: JsonPropertyName("display_name")] string DisplayName);
#endif
public sealed record ShiftCapabilityCatalogItem(string Code, [property: JsonPropertyName("display_name")] string DisplayName);
/// <summary>
/// Functions reuse the qualification item type, so both lists share one JSON shape.
/// </summary>
public sealed record ShiftQualificationCatalog(IReadOnlyList<ShiftQualificationCatalogItem> Qualifications, IReadOnlyList<ShiftQualificationCatalogItem> Functions, IReadOnlyList<ShiftCapabilityCatalogItem> Capabilities);
/// <summary>
/// ValidUntil is nullable and serialized as "valid_until"; null means no date is sent.
/// </summary>
public sealed record ShiftQualificationEvidence(string Kind, [property: JsonPropertyName("assignment_id")] Guid AssignmentId, [property: JsonPropertyName("display_name")] string DisplayName, [property: JsonPropertyName("valid_until")] DateTimeOffset? ValidUntil, string Status, string? Reason, [property: JsonPropertyName("expires_during_shift")] bool ExpiresDuringShift);
public sealed record ShiftQualificationAlternative([property: JsonPropertyName("requirement_id")] Guid RequirementId, string Status, string? Reason, IReadOnlyList<ShiftQualificationEvidence> Evidence);
public sealed record ShiftQualificationGroup([property: JsonPropertyName("group_id")] Guid GroupId, string Status, IReadOnlyList<ShiftQualificationAlternative> Alternatives);
