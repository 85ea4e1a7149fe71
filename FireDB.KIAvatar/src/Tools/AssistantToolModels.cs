/*
 * Defines the request and result shapes for an assistant tool call. A new request gets a fresh
 * Guid, the current UTC time and the source "KIAvatar" unless the caller overrides them. A result
 * carries the same RequestId back, so the caller can match the result to its request. The Ok and
 * Fail factories stamp the completion time when they are called.
 */
namespace FireDB.KIAvatar.Tools;

public sealed class AssistantToolCallRequest
{
    public Guid RequestId { get; set; } = Guid.NewGuid();

    public string ToolName { get; set; } = string.Empty;

    public Dictionary<string, object?> Arguments { get; set; } = new();

    public string Source { get; set; } = "KIAvatar";

    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}

public sealed class AssistantToolCallResult
{
    public Guid RequestId { get; set; }

    public bool Success { get; set; }

    public string Message { get; set; } = string.Empty;

    public Dictionary<string, object?> Data { get; set; } = new();

    public DateTimeOffset CompletedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>
    /// A null data argument becomes an empty dictionary, so Data is never null on success.
    /// </summary>
    public static AssistantToolCallResult Ok(Guid requestId, string message, Dictionary<string, object?>? data = null)
        => new()
        {
            RequestId = requestId,
            Success = true,
            Message = message,
            Data = data ?? new Dictionary<string, object?>(),
            CompletedAtUtc = DateTimeOffset.UtcNow
        };

    /// <summary>
    /// Data stays as the empty dictionary from the property initializer.
    /// </summary>
    public static AssistantToolCallResult Fail(Guid requestId, string message)
        => new()
        {
            RequestId = requestId,
            Success = false,
            Message = message,
            CompletedAtUtc = DateTimeOffset.UtcNow
        };
}
