/*
 * Request sent to an action bus; each instance gets a new id and UTC creation time, and its
 * parameter keys are case-sensitive.
 */
namespace FireDB.KIAvatar.Actions;

public sealed class ClientActionRequest
{
    public Guid RequestId { get; set; } = Guid.NewGuid();

    public string ActionName { get; set; } = string.Empty;

    public Dictionary<string, object?> Parameters { get; set; } = [];

    public string Source { get; set; } = "KIAvatar";

    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}
