using FireDB.Shared.Enums;

namespace FireDB.Shared.DTOs.Messaging;

/// <summary>
/// A participant of the messaging platform as listed by the server: a FireBuddy device, a FELIS
/// instance or another client. FahrzeugKennung is null for participants without a vehicle.
/// </summary>
public sealed record PlatformMessageParticipantDto
{
    public string ParticipantId { get; init; } = string.Empty;
    public PlatformParticipantType ParticipantType { get; init; }
    public string DisplayName { get; init; } = string.Empty;
    public string? FahrzeugKennung { get; init; }
    public bool IsOnline { get; init; }
}
