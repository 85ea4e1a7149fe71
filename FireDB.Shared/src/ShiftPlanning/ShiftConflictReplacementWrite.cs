/*
 * Holds a replacement request naming an availability and an assignment by Guid, with an optional
 * target member, serialized under snake_case JSON names.
 */
using System;
using System.Text.Json.Serialization;

namespace FireDB.Shared.ShiftPlanning;

public sealed record ShiftConflictReplacementWrite(
    [property: JsonPropertyName("request_id")]
    Guid RequestId,
    [property: JsonPropertyName("availability_id")]
    Guid AvailabilityId,
    [property: JsonPropertyName("assignment_id")]
    Guid AssignmentId,
    [property: JsonPropertyName("target_member_id")]
    Guid? TargetMemberId);
