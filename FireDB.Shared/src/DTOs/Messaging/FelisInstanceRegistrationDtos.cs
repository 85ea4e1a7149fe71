namespace FireDB.Shared.DTOs.Messaging;

/// <summary>
/// Registers one FELIS workstation instance as a messaging participant.
/// </summary>
public sealed record FelisInstanceRegistrationDto
{
    public string InstanceId { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string WorkstationId { get; init; } = string.Empty;
    public string ClientId { get; init; } = string.Empty;
}

/// <summary>
/// The server's view of a registered FELIS instance; ParticipantId is the id messages address.
/// </summary>
public sealed record FelisInstanceRegistrationReadDto
{
    public string InstanceId { get; init; } = string.Empty;
    public string ParticipantId { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public DateTimeOffset? LastSeenAtUtc { get; init; }
}
