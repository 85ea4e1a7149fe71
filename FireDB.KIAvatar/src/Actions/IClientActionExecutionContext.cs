/*
 * View handed to a handler for one execution: the request, a cancellation token, and helpers for
 * looking up parameters.
 */
namespace FireDB.KIAvatar.Actions;

public interface IClientActionExecutionContext
{
    ClientActionRequest Request { get; }

    CancellationToken CancellationToken { get; }

    string? GetString(string key);

    bool HasParameter(string key);

    IReadOnlyDictionary<string, object?> Parameters { get; }
}
