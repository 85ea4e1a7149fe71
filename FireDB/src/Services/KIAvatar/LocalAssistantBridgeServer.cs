/*
 * Runs a loopback HTTP listener so the local Python assistant can read the client context and
 * invoke client tools. StartAsync starts the listener once and runs an accept loop on a background
 * task, which hands each request to its own task. GET /health and GET /context answer directly
 * from this class. POST /tools/invoke is forwarded to the MainPage given to AttachMainPage; until
 * that call it answers 503. StopAsync cancels the loop, stops the listener, waits for the loop and
 * resets all state so StartAsync can run again. Responses are JSON written with the web serializer
 * defaults.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using FireDB.KIAvatar.Abstractions;
using FireDB.KIAvatar.Tools;

namespace FireDB.Services.KIAvatar;

/// <summary>
/// Lokale HTTP-Bridge, über die der Python-Assistent den Client-Kontext liest und Client-Tools aufruft.
/// </summary>
public sealed class LocalAssistantBridgeServer : IAsyncDisposable
{
    /// <summary>
    /// Fixed loopback address and port. If another process already holds the port, StartAsync
    /// returns without listening.
    /// </summary>
    private const string Prefix = "http://127.0.0.1:5005/";

    private readonly IAssistantContextStore _contextStore;
    /// <summary>
    /// Web defaults write camelCase property names and match property names case-insensitively when
    /// reading, so "toolName" binds to ToolName.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false
    };

    private HttpListener? _listener;
    private CancellationTokenSource? _cts;
    private Task? _serverTask;
    /// <summary>
    /// Becomes true only after the listener has actually started, so a failed start leaves it false
    /// and a later StartAsync tries again.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Stays null until AttachMainPage is called. It is read by concurrent request tasks.
    /// </summary>
    private MainPage? _mainPage;

    public LocalAssistantBridgeServer(IAssistantContextStore contextStore)
    {
        _contextStore = contextStore;
    }

    /// <summary>
    /// Verbindet die lebende MainPage-Instanz mit der lokalen HTTP-Bridge.
    /// Die Bridge selbst bleibt aber bewusst getrennt, damit MainPage kein HTTP-Host werden muss.
    /// </summary>
    /// <param name="mainPage">Die lebende MainPage-Instanz.</param>
    public void AttachMainPage(MainPage mainPage)
    {
        _mainPage = mainPage;
    }

    /// <summary>
    /// Startet den lokalen HTTP-Listener nur einmal.
    /// </summary>
    /// <param name="cancellationToken">Äußeres Abbruchtoken.</param>
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        if (_started)
        {
            return Task.CompletedTask;
        }

        var listener = new HttpListener();
        listener.Prefixes.Add(Prefix);

        try
        {
            // If the start fails with HttpListenerException, the listener is closed and the method
            // returns as if it had succeeded; no error reaches the caller.
            listener.Start();
        }
        catch (HttpListenerException)
        {
            // Port bereits belegt (z.B. Live-Reload) – Bridge still überspringen.
            listener.Close();
            return Task.CompletedTask;
        }

        _listener = listener;
        // Linked token: the loop ends when either the caller's token or StopAsync cancels it.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

        _serverTask = Task.Run(() => RunAsync(_cts.Token), _cts.Token);
        _started = true;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Stoppt den Server sauber.
    /// </summary>
    public async Task StopAsync()
    {
        if (!_started)
        {
            return;
        }

        try
        {
            // Cancel comes first so the loop sees cancellation. Stop and Close then make the
            // pending GetContextAsync throw, which ends the loop. Each step swallows its own
            // errors so shutdown continues.
            _cts?.Cancel();
        }
        catch
        {
        }

        try
        {
            _listener?.Stop();
            _listener?.Close();
        }
        catch
        {
        }

        if (_serverTask is not null)
        {
            try
            {
                // Only the accept loop is awaited here; the per-request tasks it started are not
                // tracked.
                await _serverTask;
            }
            catch
            {
            }
        }

        // Clearing the fields and _started lets a later StartAsync build a fresh listener and
        // token source.
        _listener = null;
        _cts?.Dispose();
        _cts = null;
        _serverTask = null;
        _started = false;
    }

    /// <summary>
    /// Hauptloop des Servers.
    /// </summary>
    private async Task RunAsync(CancellationToken cancellationToken)
    {
        if (_listener is null)
        {
            return;
        }

        // The token is checked only between accepts; GetContextAsync takes no token, so a blocked
        // wait ends only when the listener is stopped.
        while (!cancellationToken.IsCancellationRequested)
        {
            HttpListenerContext? context = null;

            try
            {
                context = await _listener.GetContextAsync();
                // Handling runs as a separate task so a slow tool call does not block the next
                // accept. As a result, several requests can reach MainPage at the same time.
                _ = Task.Run(() => HandleRequestSafeAsync(context!), cancellationToken);
            }
            catch (HttpListenerException)
            {
                // Nach dem Stop ist das normal.
                break;
            }
            catch (ObjectDisposedException)
            {
                // Ebenfalls beim Herunterfahren möglich.
                break;
            }
            catch
            {
                // Bewusst still, damit ein einzelner Request den Listener nicht tötet.
            }
        }
    }

    /// <summary>
    /// Kapselt Fehler pro Request sicher.
    /// </summary>
    private async Task HandleRequestSafeAsync(HttpListenerContext context)
    {
        try
        {
            await HandleRequestAsync(context);
        }
        catch (Exception ex)
        {
            // Any exception from request handling becomes a 500 with success=false and the
            // exception message.
            await WriteJsonAsync(context.Response, 500, new
            {
                success = false,
                error = $"Bridge-Fehler: {ex.Message}"
            });
        }
        finally
        {
            try
            {
                // Closing the output stream ends the response on every path, including the early
                // returns and the error path.
                context.Response.OutputStream.Close();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Verarbeitet einen einzelnen HTTP-Request.
    /// </summary>
    private async Task HandleRequestAsync(HttpListenerContext context)
    {
        var request = context.Request;
        // The trailing slash is trimmed so "/health/" matches "/health". Path matching stays
        // case-sensitive, so "/Health" gets a 404.
        var path = request.Url?.AbsolutePath?.TrimEnd('/') ?? string.Empty;
        // The method is upper-cased so "get" also matches.
        var method = request.HttpMethod?.ToUpperInvariant() ?? "GET";

        if (method == "GET" && path == "/health")
        {
            await WriteJsonAsync(context.Response, 200, new
            {
                status = "ok",
                service = "FireDB.Assistant.ClientBridge",
                app = "FireDB",
                utcNow = DateTimeOffset.UtcNow
            });
            return;
        }

        if (method == "GET" && path == "/context")
        {
            var snapshot = _contextStore.GetCurrent();
            await WriteJsonAsync(context.Response, 200, snapshot);
            return;
        }

        if (method == "POST" && path == "/tools/invoke")
        {
            // Any request that carries an Origin header is refused with 403 before the body is
            // read; non-browser clients such as the Python assistant normally send none.
            if (!string.IsNullOrEmpty(request.Headers["Origin"]))
            {
                await WriteJsonAsync(context.Response, 403, new
                {
                    success = false,
                    error = "Browser-Anfragen sind an diesem Endpunkt nicht erlaubt."
                });
                return;
            }

            if (_mainPage is null)
            {
                await WriteJsonAsync(context.Response, 503, new
                {
                    success = false,
                    error = "MainPage ist noch nicht an die lokale Bridge gebunden."
                });
                return;
            }

            // An empty body or the JSON literal null yields null and a 400. Malformed JSON throws
            // and ends up as a 500 through HandleRequestSafeAsync.
            var body = await ReadJsonAsync<LocalAssistantBridgeToolInvokeRequest>(request);
            if (body is null)
            {
                await WriteJsonAsync(context.Response, 400, new
                {
                    success = false,
                    error = "Ungültiger Request."
                });
                return;
            }

            // A missing tool name becomes an empty string, the source defaults to
            // "PythonAssistant", and missing arguments become an empty dictionary. Argument values
            // deserialized into object arrive as JsonElement values.
            var toolRequest = new AssistantToolCallRequest
            {
                ToolName = body.ToolName ?? string.Empty,
                Source = body.Source ?? "PythonAssistant",
                Arguments = body.Arguments ?? new Dictionary<string, object?>()
            };

            // No cancellation token is passed. The HTTP status is 200 whenever a tool result comes
            // back; the tool's outcome is only in the Success field of the body.
            var toolResult = await _mainPage.ExecuteAssistantToolAsync(toolRequest);

            await WriteJsonAsync(context.Response, 200, new LocalAssistantBridgeToolInvokeResponse
            {
                Success = toolResult.Success,
                Message = toolResult.Message,
                Data = toolResult.Data
            });
            return;
        }

        // Any other method and path pair, including a wrong method on a known path, gets a 404.
        await WriteJsonAsync(context.Response, 404, new
        {
            success = false,
            error = $"Unbekannter Endpunkt: {method} {path}"
        });
    }

    /// <summary>
    /// Liest den JSON-Body eines Requests.
    /// </summary>
    private async Task<T?> ReadJsonAsync<T>(HttpListenerRequest request)
    {
        // Falls back to UTF-8 when the request declares no content encoding.
        using var reader = new StreamReader(
            request.InputStream,
            request.ContentEncoding ?? Encoding.UTF8);

        var body = await reader.ReadToEndAsync();
        if (string.IsNullOrWhiteSpace(body))
        {
            return default;
        }

        return JsonSerializer.Deserialize<T>(body, _jsonOptions);
    }

    /// <summary>
    /// Schreibt JSON in die HTTP-Antwort.
    /// </summary>
    private async Task WriteJsonAsync(
        HttpListenerResponse response,
        int statusCode,
        object payload)
    {
        response.StatusCode = statusCode;
        response.ContentType = "application/json; charset=utf-8";

        var json = JsonSerializer.Serialize(payload, _jsonOptions);
        var bytes = Encoding.UTF8.GetBytes(json);

        // The length is the UTF-8 byte count, not the character count; "ä" counts as two bytes.
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
    }

    public async ValueTask DisposeAsync()
    {
        // Does nothing when the server was never started, because StopAsync returns early.
        await StopAsync();
    }
}

/// <summary>
/// Request-DTO für /tools/invoke.
/// </summary>
public sealed class LocalAssistantBridgeToolInvokeRequest
{
    public string? ToolName { get; set; }
    public Dictionary<string, object?>? Arguments { get; set; }
    public string? Source { get; set; }
}

/// <summary>
/// Response-DTO für /tools/invoke.
/// </summary>
public sealed class LocalAssistantBridgeToolInvokeResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// Data starts as an empty dictionary so the serialized response always has an object rather
    /// than null.
    /// </summary>
    public Dictionary<string, object?> Data { get; set; } = new();
}
