// Stand-in for the FireDB server: the rfid/ws WebSocket the app listens on, and the card reader's
// stand-in, POST rfid/reader/scan {"uid": "...", "workstation": optional}, which passes the scan
// on to the open sockets (of that workstation, when one is named) as {"type":"rfid.scan","uid":...}.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace FireDB.Server;

public static class RfidRoutes
{
    public static void MapRfid(this IEndpointRouteBuilder api)
    {
        var sockets = new ConcurrentDictionary<WebSocket, string>();

        api.Map("/rfid/ws", async (HttpContext context, IHostApplicationLifetime lifetime) =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            sockets[socket] = context.Request.Query["workstation"].ToString();
            var buffer = new byte[1024];
            // The socket ends with the client or with the server's stop.
            using var ended = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, lifetime.ApplicationStopping);
            try
            {
                while (socket.State == WebSocketState.Open)
                    if ((await socket.ReceiveAsync(buffer, ended.Token)).MessageType == WebSocketMessageType.Close)
                        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
            finally { sockets.TryRemove(socket, out _); }
        });

        api.MapPost("/rfid/reader/scan", async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            var uid = Json.Text(body["uid"]);
            if (string.IsNullOrWhiteSpace(uid)) return Results.Json(new { detail = "uid fehlt." }, statusCode: 422);
            var workstation = Json.Text(body["workstation"]);
            var frame = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { type = "rfid.scan", uid }));
            var delivered = 0;
            foreach (var (socket, ws) in sockets)
            {
                if (!string.IsNullOrEmpty(workstation) && !string.Equals(ws, workstation, StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    lock (socket) socket.SendAsync(frame, WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
                    delivered++;
                }
                catch (WebSocketException) { sockets.TryRemove(socket, out _); }
            }
            return Results.Json(new { delivered });
        });
    }
}
