/*
 * Immutable record of a channel with an optional reference and an optional comment.
 */
namespace FireDB.Shared.DTOs.Procurement;

public sealed record SolicitationPublicationEvidenceDto(
    string Channel,
    string? Reference,
    string? Comment);
