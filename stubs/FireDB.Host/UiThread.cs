// Stand-in for the Windows host's UI thread (WinUI's DispatcherQueue): one thread with a
// SynchronizationContext, the MAUI dispatcher and timers on it, and the bookkeeping the host needs
// to tell when the UI has nothing left to do.
using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.Maui.Dispatching;

namespace FireDB.Host;

public sealed class UiThread : SynchronizationContext, IDisposable
{
    private readonly BlockingCollection<(SendOrPostCallback Callback, object? State, bool Counted)> _queue = new();
    private readonly Thread _thread;
    private int _pending;          // posted callbacks not yet finished, plus short delayed dispatches
    private long _lastActivity = Environment.TickCount64;

    public UiThread()
    {
        Dispatcher = new UiDispatcher(this);
        _thread = new Thread(Loop) { IsBackground = true, Name = "UI" };
        _thread.Start();
    }

    public IDispatcher Dispatcher { get; }

    /// <summary>Called with each exception a UI callback leaves unhandled (WinUI would end the app).</summary>
    public Action<Exception>? Unhandled { get; set; }

    public bool IsCurrent => Thread.CurrentThread == _thread;

    /// <summary>True when nothing is queued or running on the UI thread.</summary>
    public bool IsIdle => Volatile.Read(ref _pending) == 0;

    public long LastActivity => Interlocked.Read(ref _lastActivity);

    public override void Post(SendOrPostCallback d, object? state) => Enqueue(d, state, counted: true);

    public override void Send(SendOrPostCallback d, object? state)
    {
        if (IsCurrent) { d(state); return; }
        Invoke<object?>(() => { d(state); return null; });
    }

    public override SynchronizationContext CreateCopy() => this;

    /// <summary>Runs <paramref name="func"/> on the UI thread and returns its result (rethrowing its exception).</summary>
    public T Invoke<T>(Func<T> func, TimeSpan? timeout = null)
    {
        if (IsCurrent) return func();
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Enqueue(_ => { try { done.SetResult(func()); } catch (Exception e) { done.SetException(e); } }, null, counted: true);
        if (!((IAsyncResult)done.Task).AsyncWaitHandle.WaitOne(timeout ?? TimeSpan.FromSeconds(60)))
            throw new HostException("the UI thread does not respond");
        return done.Task.GetAwaiter().GetResult();
    }

    internal void Enqueue(SendOrPostCallback d, object? state, bool counted)
    {
        if (counted) Interlocked.Increment(ref _pending);
        try { _queue.Add((d, state, counted)); }
        catch (InvalidOperationException) { if (counted) Interlocked.Decrement(ref _pending); }   // ended
    }

    internal void Hold() => Interlocked.Increment(ref _pending);

    internal void Release(bool active = true)
    {
        if (active) Interlocked.Exchange(ref _lastActivity, Environment.TickCount64);
        Interlocked.Decrement(ref _pending);
    }

    private void Loop()
    {
        SetSynchronizationContext(this);
        // The app is written for German Windows workstations: it runs under de-DE, as there (the culture
        // flows with the execution context into the work the UI thread starts).
        CultureInfo.CurrentCulture = CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo("de-DE");
        UiDispatcherProvider.SetForCurrentThread(Dispatcher);
        foreach (var (callback, state, counted) in _queue.GetConsumingEnumerable())
        {
            if (!counted) Interlocked.Increment(ref _pending);
            PeriodicWork.TakeRan();
            try { callback(state); }
            catch (Exception e) { Unhandled?.Invoke(e); }
            finally { Release(active: !PeriodicWork.TakeRan()); }   // a timer's work leaves the UI quiet
        }
    }

    public void Dispose() => _queue.CompleteAdding();
}

/// <summary>The MAUI dispatcher of the host's UI thread.</summary>
internal sealed class UiDispatcher(UiThread ui) : IDispatcher
{
    // Delayed work due within this time counts as pending UI work (the host waits for it).
    private static readonly TimeSpan ShortDelay = TimeSpan.FromSeconds(2);

    public bool IsDispatchRequired => !ui.IsCurrent;

    public bool Dispatch(Action action)
    {
        ui.Post(_ => action(), null);
        return true;
    }

    public bool DispatchDelayed(TimeSpan delay, Action action)
    {
        bool counted = delay <= ShortDelay;
        if (counted) ui.Hold();
        Timer? timer = null;
        timer = new Timer(_ =>
        {
            timer!.Dispose();
            ui.Enqueue(_ => action(), null, counted: !counted);
            if (counted) ui.Release();
        }, null, delay, Timeout.InfiniteTimeSpan);
        return true;
    }

    public IDispatcherTimer CreateTimer() => new UiTimer(ui);
}

/// <summary>A dispatcher timer whose ticks run on the UI thread; ticks and their work don't count as pending work.</summary>
internal sealed class UiTimer(UiThread ui) : IDispatcherTimer
{
    private Timer? _timer;

    public TimeSpan Interval { get; set; }
    public bool IsRepeating { get; set; } = true;
    public bool IsRunning => _timer != null;
    public event EventHandler? Tick;

    public void Start()
    {
        Stop();
        var period = Interval <= TimeSpan.Zero ? TimeSpan.FromMilliseconds(1) : Interval;
        _timer = new Timer(_ => ui.Enqueue(_ => OnTick(), null, counted: false), null, period,
            IsRepeating ? period : Timeout.InfiniteTimeSpan);
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    private void OnTick()
    {
        if (_timer == null) return;
        if (!IsRepeating) Stop();
        PeriodicWork.Run(() => Tick?.Invoke(this, EventArgs.Empty));
    }
}

/// <summary>
/// Marks the work a dispatcher timer starts: its tick and, through the execution context, what the tick
/// awaits and the requests it sends. Such periodic work (a clock, a status poll, a pulse animation)
/// never ends, so the host doesn't wait for it.
/// </summary>
internal static class PeriodicWork
{
    private static readonly AsyncLocal<bool> s_current = new(e => { if (e.CurrentValue) t_ran = true; });
    [ThreadStatic] private static bool t_ran;

    /// <summary>True in code that a timer's tick started.</summary>
    public static bool Current => s_current.Value;

    public static void Run(Action tick)
    {
        var context = ExecutionContext.Capture();
        if (context == null) { tick(); return; }
        ExecutionContext.Run(context, _ => { s_current.Value = true; tick(); }, null);
    }

    /// <summary>True when periodic work ran on this thread since the last call.</summary>
    public static bool TakeRan()
    {
        bool ran = t_ran;
        t_ran = false;
        return ran;
    }
}

/// <summary>Hands MAUI the dispatcher of the UI thread it asks from (none on other threads).</summary>
internal sealed class UiDispatcherProvider : IDispatcherProvider
{
    public static readonly UiDispatcherProvider Instance = new();

    [ThreadStatic] private static IDispatcher? t_dispatcher;

    public static void SetForCurrentThread(IDispatcher dispatcher) => t_dispatcher = dispatcher;

    public IDispatcher? GetForCurrentThread() => t_dispatcher;
}
