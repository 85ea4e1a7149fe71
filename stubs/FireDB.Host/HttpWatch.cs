// Part of the host stand-in: counts the HTTP requests in flight in this process (from the
// HttpClient diagnostics), so the host can wait until the app's pending requests have ended.
using System.Diagnostics;

namespace FireDB.Host;

internal sealed class HttpWatch : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object?>>
{
    private const string RequestEvent = "System.Net.Http.Request", ResponseEvent = "System.Net.Http.Response";
    private static int s_inFlight;
    private static long s_lastActivity;
    private static readonly HttpWatch s_instance = new();
    private static IDisposable? s_subscription;

    public static int InFlight => Volatile.Read(ref s_inFlight);

    public static long LastActivity => Interlocked.Read(ref s_lastActivity);

    public static void Start() => s_subscription ??= DiagnosticListener.AllListeners.Subscribe(s_instance);

    public void OnNext(DiagnosticListener listener)
    {
        if (listener.Name == "HttpHandlerDiagnosticListener")
            listener.Subscribe(this, name => name is RequestEvent or ResponseEvent);
    }

    public void OnNext(KeyValuePair<string, object?> e)
    {
        if (e.Key == RequestEvent) Interlocked.Increment(ref s_inFlight);
        else if (e.Key == ResponseEvent && Interlocked.Decrement(ref s_inFlight) < 0) Interlocked.Exchange(ref s_inFlight, 0);
        Interlocked.Exchange(ref s_lastActivity, Environment.TickCount64);
    }

    public void OnCompleted() { }

    public void OnError(Exception error) { }
}
