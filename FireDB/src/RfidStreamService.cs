/*
 * Keeps a WebSocket connection to a fixed URI, reads JSON messages from it and turns them into
 * scan, login and enroll events. StartAsync runs a connect, read and reconnect loop until the
 * token in _cts is cancelled. StopAsync cancels that token and closes the current socket, and
 * DisposeAsync also releases the token source. Each complete message goes to HandleMessage, which
 * picks the event by its type field; CreateSessionUser and ReadString read the optional user
 * object under alternative key names. Handlers run on the loop's thread, not necessarily the UI
 * thread.
 */
using System;
using System.Buffers;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

using FireDB;

public sealed class RfidStreamService : IAsyncDisposable
{
    private readonly Uri _wsUri;
    private ClientWebSocket? _ws;
    private CancellationTokenSource? _cts;

    public event EventHandler<RfidLoginEvent>? LoginReceived;
    public event EventHandler<RfidEnrollEvent>? EnrollReceived;
    public event EventHandler<RfidScanEvent>? ScanReceived;

    public RfidStreamService(Uri wsUri)
    {
        _wsUri = wsUri ?? throw new ArgumentNullException(nameof(wsUri));
    }

    /// <summary>
    /// This is also false while the loop waits between attempts, because _ws is null then.
    /// </summary>
    public bool IsRunning =>
        _ws != null && (_ws.State == WebSocketState.Open || _ws.State == WebSocketState.Connecting);

    /// <summary>
    /// The returned task completes only when the loop ends after cancellation; a second call while
    /// a loop runs returns at once, since its token is not yet cancelled.
    /// </summary>
    public async Task StartAsync()
    {
        // Idempotent: existiert bereits ein lebender Loop, nicht neu starten
        if (_cts != null && !_cts.IsCancellationRequested)
            return;

        // After StopAsync the cancelled source stays in _cts; it is replaced here so the new loop
        // gets a fresh token.
        if (_cts != null && _cts.IsCancellationRequested)
        {
            // alten Token wegwerfen, damit StopAsync nicht nochmal cancelt
            try { _cts.Dispose(); } catch { }
            _cts = null;
        }

        _cts = new CancellationTokenSource();
        var token = _cts.Token;

        // Haupt-Loop: verbindet, liest bis Abbruch/Close, verbindet danach neu
        while (!token.IsCancellationRequested)
        {
            try
            {
                _ws = new ClientWebSocket();
                _ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);

                await _ws.ConnectAsync(_wsUri, token).ConfigureAwait(false);

                // One 8 KiB buffer is reused for every receive, and fragments collect in ms until
                // EndOfMessage, so a larger message still arrives as one string.
                var buf = new byte[8 * 1024];
                while (_ws.State == WebSocketState.Open && !token.IsCancellationRequested)
                {
                    using var ms = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), token).ConfigureAwait(false);
                        // A Close frame ends this loop without writing anything; the check below
                        // then leaves the read loop, and the outer loop reconnects unless
                        // cancelled.
                        if (result.MessageType == WebSocketMessageType.Close)
                            break;
                        if (result.Count > 0)
                            ms.Write(buf, 0, result.Count);
                    }
                    while (!result.EndOfMessage && !token.IsCancellationRequested);

                    if (result.MessageType == WebSocketMessageType.Close || token.IsCancellationRequested)
                        break;

                    var json = Encoding.UTF8.GetString(ms.ToArray());
                    // Malformed JSON, unexpected value kinds and exceptions from event handlers
                    // are swallowed here, so a bad message drops only itself and the connection
                    // stays up.
                    try { HandleMessage(json); } catch { }
                }
            }
            catch (OperationCanceledException)
            {
                break; // normal beim Abbruch/Stopp
            }
            catch
            {
                // Bei Fehlern eine kurze Verzögerung, dann erneut versuchen
                try { await Task.Delay(1000).ConfigureAwait(false); } catch { break; }
            }
            finally
            {
                try
                {
                    if (_ws?.State == WebSocketState.Open)
                        await _ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None).ConfigureAwait(false);
                }
                catch { }

                try { _ws?.Abort(); } catch { }
                try { _ws?.Dispose(); } catch { }
                _ws = null;
            }

            // Wenn wir nicht gecancelt wurden, nach kurzer Pause neu verbinden
            if (!_cts.IsCancellationRequested)
            {
                // Together with the wait in the general catch, a failed attempt waits about two
                // seconds before reconnecting, while a close from the server waits one.
                try { await Task.Delay(1000).ConfigureAwait(false); } catch { break; }
            }
        }
    }

    public async Task StopAsync()
    {
        // Local copies are taken because the loop's finally also disposes and clears _ws; each
        // step is wrapped, so closing a socket the loop already handled is ignored. _cts stays set
        // and cancelled.
        var cts = _cts;
        if (cts is null) return;

        // Loop beenden
        try { cts.Cancel(); } catch { }

        // Offene Verbindung schließen
        var ws = _ws;
        if (ws is not null)
        {
            try
            {
                if (ws.State == WebSocketState.Open)
                    await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "client closing", CancellationToken.None).ConfigureAwait(false);
            }
            catch { }

            try { ws.Abort(); } catch { }
            try { ws.Dispose(); } catch { }
            _ws = null;
        }
    }

    private void HandleMessage(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;

        if (!root.TryGetProperty("type", out var typeProp))
            return;

        var type = typeProp.GetString() ?? string.Empty;

        // Both the prefixed and the short type names are accepted; a missing uid becomes an empty
        // string rather than null.
        if (type is "rfid.scan" or "scan")
        {
            var uid = root.TryGetProperty("uid", out var uidProp) ? (uidProp.GetString() ?? "") : "";
            ScanReceived?.Invoke(this, new RfidScanEvent { Uid = uid });
            return;
        }

        if (type is "rfid.login" or "login")
        {
            var status = root.TryGetProperty("status", out var s) ? (s.GetString() ?? "") : "";
            var uid = root.TryGetProperty("uid", out var u) ? (u.GetString() ?? "") : "";
            SessionUser? user = null;

            // A user is read only for status "ok" with a user property; a failure or an unusable
            // object leaves User null, and the event is still raised.
            if (status == "ok" && root.TryGetProperty("user", out var userElement))
            {
                try { user = CreateSessionUser(userElement); }
                catch { /* Nutzerobjekt optional */ }
            }

            LoginReceived?.Invoke(this, new RfidLoginEvent(status, uid, user));
            return;
        }

        if (type is "rfid.enroll" or "enroll")
        {
            var status = root.TryGetProperty("status", out var s) ? (s.GetString() ?? "") : "";
            var uid = root.TryGetProperty("uid", out var u) ? (u.GetString() ?? "") : "";
            // A numeric id keeps its raw JSON text, e.g. 42 gives "42", and a JSON null gives
            // null; an object or array throws, and the caller drops the message.
            var memberId = root.TryGetProperty("mitglied_id", out var m) ? (m.ValueKind == JsonValueKind.Number ? m.GetRawText() : m.GetString()) : null;

            EnrollReceived?.Invoke(this, new RfidEnrollEvent(status, uid, memberId));
            return;
        }
    }

    private static SessionUser? CreateSessionUser(JsonElement userElement)
    {
        var memberId = ReadString(userElement, "mitglied_id", "member_id", "id");
        if (string.IsNullOrWhiteSpace(memberId))
            return null;

        var vorname = ReadString(userElement, "vorname", "VORNAME", "mitgliedvorname");
        var nachname = ReadString(userElement, "nachname", "NACHNAME", "mitgliednachname");
        var displayName = ReadString(userElement, "display_name", "displayName", "name");

        // The display name falls back to first and last name, then to the member id: vorname "A"
        // with no nachname gives "A" after Trim, and neither gives the id.
        if (string.IsNullOrWhiteSpace(displayName))
            displayName = $"{vorname} {nachname}".Trim();

        if (string.IsNullOrWhiteSpace(displayName))
            displayName = memberId;

        return new SessionUser
        {
            MitgliedId = memberId,
            DisplayName = displayName,
            Vorname = vorname,
            Nachname = nachname,
            Role = ReadString(userElement, "role", "rolle", "mitgliedrolle"),
            OrtskommandoFunktion = ReadString(userElement, "ortskommando_funktion", "ortskommandoFunktion", "mitgliedortskommandofunktion"),
            Sonderfunktion = ReadString(userElement, "sonderfunktion", "mitgliedsonderfunktion"),
            Dienstgrad = ReadString(userElement, "dienstgrad", "DNST_GR", "mitglieddienstgrad"),
            Abteilung = ReadString(userElement, "abteilung", "ABTEILUNG", "mitgliedabteilung")
        };
    }

    private static string? ReadString(JsonElement element, params string[] names)
    {
        // Keys are tried in the order given, and the first holding a non-blank string, a number or
        // a boolean wins; numbers keep their JSON text, e.g. 7 gives "7".
        if (element.ValueKind != JsonValueKind.Object)
            return null;

        foreach (var name in names)
        {
            if (!element.TryGetProperty(name, out var value))
                continue;

            if (value.ValueKind == JsonValueKind.String)
            {
                var text = value.GetString();
                if (!string.IsNullOrWhiteSpace(text))
                    return text;
            }
            else if (value.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False)
            {
                var text = value.ToString();
                if (!string.IsNullOrWhiteSpace(text))
                    return text;
            }
        }

        return null;
    }

    public async ValueTask DisposeAsync()
    {
        // StopAsync leaves the cancelled token source in place, so it is disposed here.
        try { await StopAsync().ConfigureAwait(false); } catch { }

        try { _cts?.Dispose(); } catch { }
        _cts = null;
    }
}

public record RfidLoginEvent(string Status, string Uid, SessionUser? User);
public record RfidEnrollEvent(string Status, string Uid, string? MitgliedId);

public sealed class RfidScanEvent
{
    public string Uid { get; init; } = "";
}
