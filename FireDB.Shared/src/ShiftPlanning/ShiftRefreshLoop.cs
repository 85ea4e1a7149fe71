/*
 * Runs a repeating background refresh that can be switched on and off, and allows an extra refresh
 * on demand. SetActiveAsync starts or stops Run under one lock. Run calls RefreshAsync and then
 * waits with backoff. RefreshAsync lets one refresh run at a time and records freshness and a
 * capped failure count, which sets the backoff.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace FireDB.Shared.ShiftPlanning
{
    public sealed class ShiftRefreshLoop : IAsyncDisposable
    {
        /// <summary>
        /// Serializes SetActiveAsync so that a start and a stop never interleave.
        /// </summary>
        private readonly SemaphoreSlim lifecycle = new(1, 1);
        /// <summary>
        /// Admits one refresh at a time, whether the loop or RetryAsync started it.
        /// </summary>
        private readonly SemaphoreSlim refreshGate = new(1, 1);
        private readonly Func<CancellationToken, Task> refresh;
        private readonly Action<Exception> failed;
        private readonly Func<TimeSpan, CancellationToken, Task> delay;
        private CancellationTokenSource? cancellation;
        private Task? running;

        public TimeSpan Interval { get; init; } = TimeSpan.FromSeconds(15);
        public TimeSpan MaximumBackoff { get; init; } = TimeSpan.FromSeconds(120);
        public bool IsFresh { get; private set; }
        public int FailureCount { get; private set; }

        public ShiftRefreshLoop(
            Func<CancellationToken, Task> refresh,
            Action<Exception> failed,
            Func<TimeSpan, CancellationToken, Task>? delay = null)
        {
            this.refresh = refresh;
            this.failed = failed;
            // Defaults to Task.Delay. A replacement controls how the loop's waits behave.
            this.delay = delay ?? ((time, ct) => Task.Delay(time, ct));
        }

        public async Task SetActiveAsync(bool active)
        {
            await lifecycle.WaitAsync().ConfigureAwait(false);
            try
            {
                // Activating a loop that is still running does nothing. Any other call cancels and
                // awaits the current loop before resetting state and, if active, starting a new
                // one, so at most one loop runs.
                if (active && running is { IsCompleted: false })
                    return;
                cancellation?.Cancel();
                if (running is not null)
                {
                    try { await running.ConfigureAwait(false); }
                    catch (OperationCanceledException) { }
                }
                cancellation?.Dispose();
                cancellation = null;
                running = null;
                IsFresh = false;
                if (active)
                {
                    cancellation = new CancellationTokenSource();
                    running = Run(cancellation.Token);
                }
            }
            finally
            {
                lifecycle.Release();
            }
        }

        public Task RetryAsync()
        {
            var source = cancellation;
            // Returns at once when the loop is inactive or a refresh holds the gate, instead of
            // queuing. The loop's token is used, so stopping the loop cancels this refresh too.
            if (source is null || source.IsCancellationRequested || refreshGate.CurrentCount <= 0)
                return Task.CompletedTask;
            return RefreshAsync(source.Token);
        }

        public async Task RefreshAsync(CancellationToken ct)
        {
            var entered = false;
            try
            {
                await refreshGate.WaitAsync(ct).ConfigureAwait(false);
                // The gate is released in finally only if it was acquired, because WaitAsync can
                // throw on cancellation before entering.
                entered = true;
                if (ct.IsCancellationRequested)
                    return;
                await refresh(ct).ConfigureAwait(false);
                // A refresh that completes after cancellation does not mark the data fresh.
                if (ct.IsCancellationRequested)
                    return;
                IsFresh = true;
                FailureCount = 0;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                IsFresh = false;
            }
            catch (Exception error)
            {
                IsFresh = false;
                // Consecutive failures are capped at 8 for the backoff exponent, reported through
                // the callback and then rethrown.
                FailureCount = Math.Min(FailureCount + 1, 8);
                failed(error);
                throw;
            }
            finally
            {
                if (entered)
                    refreshGate.Release();
            }
        }

        private async Task Run(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    try
                    {
                        await RefreshAsync(ct).ConfigureAwait(false);
                    }
                    catch (Exception error) when (error is not OperationCanceledException || !ct.IsCancellationRequested)
                    {
                        // RefreshAsync has already exposed the failure; the wait below backs off.
                    }
                    if (ct.IsCancellationRequested)
                        break;
                    // With the defaults, FailureCount 0 waits about 15 s, 2 waits about 60 s
                    // (54–66 s after the ±10% jitter), and 3 or more reaches the 120 s cap, which
                    // is applied again after jitter, giving 108–120 s.
                    var exponential = Math.Min(
                        MaximumBackoff.TotalSeconds,
                        Interval.TotalSeconds * Math.Pow(2, FailureCount));
                    await delay(
                        TimeSpan.FromSeconds(Math.Min(
                            MaximumBackoff.TotalSeconds,
                            exponential * (0.9 + Random.Shared.NextDouble() * 0.2))),
                        ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Cancellation during the wait ends the loop. Any other error skips the wait
                    // and refreshes again at once.
                    break;
                }
                catch
                {
                    // RefreshAsync has already exposed the failure.
                }
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Stopping waits for any in-flight refresh to finish or cancel before returning.
            await SetActiveAsync(false).ConfigureAwait(false);
        }
    }
}
