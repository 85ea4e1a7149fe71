using System.Net;
using FireDB.Shared.Constants;
using FireDB.Shared.DTOs.Messaging;
using FireDB.Shared.Enums;
using Microsoft.AspNetCore.SignalR.Client;

namespace FireDB.Client.Api;

/// <summary>
/// SignalR connection to the platform messaging hub. Each hub event arrives as a
/// PlatformMessagingRealtimeEventDto; connection changes are reported through
/// ConnectionStateChanged. When the hub cannot be reached the state is PollingFallback and callers
/// keep polling.
/// </summary>
public sealed class PlatformMessagingRealtimeClient : IAsyncDisposable
{
    /// <summary>
    /// The leading slash is trimmed where the hub URI is built. With Uri combination a rooted path
    /// would replace the base address path instead of extending it.
    /// </summary>
    private const string HubRoute = ApiRoutes.PlatformMessaging + "/hub";
    /// <summary>
    /// Hub method name that RealtimeEventReceived is bound to.
    /// </summary>
    private const string EventMethod = "RealtimeEvent";

    private readonly HttpClient httpClient;
    private readonly Func<CancellationToken, Task<IReadOnlyDictionary<string, string>>> headersProvider;
    /// <summary>
    /// Serializes StartAsync and StopAsync so only one connection is built or torn down at a time.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private HubConnection? connection;

    public PlatformMessagingRealtimeClient(
        HttpClient httpClient,
        Func<CancellationToken, Task<IReadOnlyDictionary<string, string>>> headersProvider)
    {
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        this.headersProvider = headersProvider ?? throw new ArgumentNullException(nameof(headersProvider));
    }

    public event EventHandler<PlatformMessagingRealtimeEventDto>? RealtimeEventReceived;

    public event EventHandler<PlatformMessagingRealtimeConnectionState>? ConnectionStateChanged;

    /// <summary>
    /// Offline until the first start.
    /// </summary>
    public PlatformMessagingRealtimeConnectionState State { get; private set; } = PlatformMessagingRealtimeConnectionState.Offline;

    /// <summary>
    /// Starting while connected does nothing. Failures are not thrown: they set the state.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Connecting, Connected and Reconnecting all return here without touching State.
            if (connection is { State: not HubConnectionState.Disconnected })
                return;

            // A disconnected connection is disposed and replaced, so handlers are never attached
            // twice.
            if (connection is not null)
                await connection.DisposeAsync().ConfigureAwait(false);

            // Headers are read once per start and captured in the URL options. Automatic
            // reconnects reuse them until the next StartAsync.
            var headers = await headersProvider(cancellationToken).ConfigureAwait(false);
            // A missing base address, like a failing headersProvider, throws to the caller. Both
            // sit outside the try below and never become a state.
            var hubUri = new Uri(httpClient.BaseAddress ?? throw new InvalidOperationException("No API base address is configured."), HubRoute.TrimStart('/'));
            connection = new HubConnectionBuilder()
                .WithUrl(hubUri, options =>
                {
                    foreach (var header in headers)
                        options.Headers[header.Key] = header.Value;
                })
                .WithAutomaticReconnect()
                .Build();
            connection.On<PlatformMessagingRealtimeEventDto>(EventMethod, e => RealtimeEventReceived?.Invoke(this, e));
            connection.Reconnecting += _ => SetStateAsync(PlatformMessagingRealtimeConnectionState.Reconnecting);
            connection.Reconnected += _ => SetStateAsync(PlatformMessagingRealtimeConnectionState.Connected);
            // Closed fires once automatic reconnection gives up, and the state then tells callers
            // to poll.
            connection.Closed += _ => SetStateAsync(PlatformMessagingRealtimeConnectionState.PollingFallback);

            await SetStateAsync(PlatformMessagingRealtimeConnectionState.Connecting).ConfigureAwait(false);
            try
            {
                await connection.StartAsync(cancellationToken).ConfigureAwait(false);
                await SetStateAsync(PlatformMessagingRealtimeConnectionState.Connected).ConfigureAwait(false);
            }
            catch (HttpRequestException ex) when (ex.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                await SetStateAsync(PlatformMessagingRealtimeConnectionState.AuthenticationRequired).ConfigureAwait(false);
            }
            catch (Exception) when (!cancellationToken.IsCancellationRequested)
            {
                await SetStateAsync(PlatformMessagingRealtimeConnectionState.PollingFallback).ConfigureAwait(false);
            }
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task StopAsync()
    {
        // Takes no token, so a stop waits for a running start to finish.
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (connection is not null)
            {
                await connection.DisposeAsync().ConfigureAwait(false);
                connection = null;
            }

            // Always ends Offline; if State is already Offline, no event is raised.
            await SetStateAsync(PlatformMessagingRealtimeConnectionState.Offline).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Does not take the gate and leaves State unchanged, so no ConnectionStateChanged is raised.
    /// </summary>
    public ValueTask DisposeAsync() => connection?.DisposeAsync() ?? ValueTask.CompletedTask;

    /// <summary>
    /// Returns a Task so it fits the HubConnection event delegates. Handlers run synchronously, and
    /// during StartAsync or StopAsync that is while the gate is held.
    /// </summary>
    private Task SetStateAsync(PlatformMessagingRealtimeConnectionState state)
    {
        if (State != state)
        {
            State = state;
            ConnectionStateChanged?.Invoke(this, state);
        }

        return Task.CompletedTask;
    }
}
