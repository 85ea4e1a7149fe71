// Part of the host stand-in: counts the HTTP requests in flight in this process (from the
// HttpClient diagnostics), so the host can wait until the app's pending requests have ended.
// Long-lived connections (WebSocket upgrades) and the requests of periodic timers are not waited for.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;

namespace FireDB.Host;

internal sealed class HttpWatch : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object?>>
{
    private const string RequestEvent = "System.Net.Http.Request", ResponseEvent = "System.Net.Http.Response";
    private static readonly ConcurrentDictionary<Guid, byte> s_inFlight = new();
    private static long s_lastActivity;
    private static readonly HttpWatch s_instance = new();
    private static IDisposable? s_subscription;

    public static int InFlight => s_inFlight.Count;

    public static long LastActivity => Interlocked.Read(ref s_lastActivity);

    public static void Start() => s_subscription ??= DiagnosticListener.AllListeners.Subscribe(s_instance);

    public void OnNext(DiagnosticListener listener)
    {
        if (listener.Name == "HttpHandlerDiagnosticListener")
            listener.Subscribe(this, name => name is RequestEvent or ResponseEvent);
    }

    public void OnNext(KeyValuePair<string, object?> e)
    {
        if (Property(e.Value, "LoggingRequestId") is not Guid id) return;
        if (e.Key == RequestEvent)
        {
            if (PeriodicWork.Current || Property(e.Value, "Request") is HttpRequestMessage { Headers.Upgrade.Count: > 0 }) return;
            s_inFlight.TryAdd(id, 0);
        }
        else if (e.Key != ResponseEvent || !s_inFlight.TryRemove(id, out _)) return;
        Interlocked.Exchange(ref s_lastActivity, Environment.TickCount64);
    }

    private static object? Property(object? payload, string name) => payload?.GetType().GetProperty(name)?.GetValue(payload);

    public void OnCompleted() { }

    public void OnError(Exception error) { }
}
