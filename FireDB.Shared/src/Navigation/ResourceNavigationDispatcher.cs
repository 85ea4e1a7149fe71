/*
 * Routes navigation requests to the handler registered for the request's module, one request at a
 * time. A session is captured before waiting. The checks then run in order: the session is still
 * current, the user is authenticated, the module is known, and the handler's access target is
 * permitted. The session is checked again just before the handler runs. A failed check returns a
 * rejection status rather than throwing.
 */
namespace FireDB.Shared.Navigation;

public sealed class ResourceNavigationDispatcher : IResourceNavigationDispatcher, IDisposable
{
    private readonly IReadOnlyDictionary<string, IResourceNavigationHandler> handlers;
    private readonly IResourceNavigationAuthorization authorization;
    private readonly SemaphoreSlim dispatchGate = new(1, 1);
    private bool disposed;

    public ResourceNavigationDispatcher(
        IEnumerable<IResourceNavigationHandler> handlers,
        IResourceNavigationAuthorization authorization)
    {
        ArgumentNullException.ThrowIfNull(handlers);
        this.authorization = authorization ?? throw new ArgumentNullException(nameof(authorization));
        // Keys are trimmed and lower-cased so lookups ignore case and padding; ToDictionary throws
        // if two handlers normalize alike, e.g. "PIM" and " pim".
        this.handlers = handlers.ToDictionary(
            x => Normalize(x.Module),
            StringComparer.Ordinal);
    }

    public async Task<ResourceNavigationResult> OpenAsync(
        ResourceNavigationRequest request,
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        ArgumentNullException.ThrowIfNull(request);

        // Capture before the gate so a navigation/logout wins without racing the handler.
        var capturedSession = authorization.CaptureSession();
        // The one-slot semaphore makes later requests wait for the current handler; cancellation
        // while waiting throws before the try, so nothing is released.
        await dispatchGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!authorization.IsCurrent(capturedSession))
                return new ResourceNavigationResult(ResourceNavigationStatus.RejectedStaleSession);
            if (!authorization.IsAuthenticated(capturedSession))
                return new ResourceNavigationResult(ResourceNavigationStatus.RejectedUnauthenticated);
            if (!handlers.TryGetValue(Normalize(request.Module), out var handler))
                return new ResourceNavigationResult(ResourceNavigationStatus.RejectedUnknownModule);
            if (!authorization.CanAccess(handler.RequiredAccessTarget))
                return new ResourceNavigationResult(ResourceNavigationStatus.RejectedMissingCapability);

            cancellationToken.ThrowIfCancellationRequested();
            // Checked again because the session may have changed since the first check.
            if (!authorization.IsCurrent(capturedSession))
                return new ResourceNavigationResult(ResourceNavigationStatus.RejectedStaleSession);
            return await handler.OpenAsync(request, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            dispatchGate.Release();
        }
    }

    /// <summary>
    /// Null becomes empty, so a null module looks up the empty key.
    /// </summary>
    private static string Normalize(string value) => (value ?? string.Empty).Trim().ToLowerInvariant();

    /// <summary>
    /// Repeated calls do nothing; afterwards OpenAsync throws ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
            return;
        disposed = true;
        dispatchGate.Dispose();
    }
}
