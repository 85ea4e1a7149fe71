/*
 * Immutable record describing one access audit event: its type, actor role, target, reason code,
 * correlation id and creation time.
 */
namespace FireDB.Shared.DTOs.Platform;

public sealed record AccessAuditDto(
    string EventId,
    string EventType,
    string ActorRole,
    string TargetId,
    string ReasonCode,
    string CorrelationId,
    DateTimeOffset CreatedAtUtc);
