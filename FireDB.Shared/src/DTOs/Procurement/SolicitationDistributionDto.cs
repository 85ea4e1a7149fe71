/*
 * Immutable record pairing a participant id with a channel, an optional reference and an optional
 * comment.
 */
using System;

namespace FireDB.Shared.DTOs.Procurement;

public sealed record SolicitationDistributionDto(
    Guid ParticipantId,
    string Channel,
    string? Reference,
    string? Comment);
