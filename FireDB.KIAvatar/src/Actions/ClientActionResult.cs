/*
 * Outcome of a client action, tied to its request id, with factory methods for success and
 * failure.
 */
namespace FireDB.KIAvatar.Actions;

public sealed class ClientActionResult
{
    public Guid RequestId { get; set; }
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public Dictionary<string, object?> Data { get; set; } = [];
    /// <summary>
    /// Set when the object is constructed, so the factories stamp the moment the result is built.
    /// </summary>
    public DateTimeOffset CompletedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    public static ClientActionResult Ok(
        Guid requestId,
        string message,
        Dictionary<string, object?>? data = null)
    {
        return new ClientActionResult
        {
            RequestId = requestId,
            Success = true,
            Message = message,
            Data = data ?? []
        };
    }

    /// <summary>
    /// A failure result keeps the empty Data dictionary from the property initializer.
    /// </summary>
    public static ClientActionResult Fail(
        Guid requestId,
        string message)
    {
        return new ClientActionResult
        {
            RequestId = requestId,
            Success = false,
            Message = message
        };
    }
}
