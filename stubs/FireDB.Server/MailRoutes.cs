// Stand-in for the FireDB server: the e-mail service (port 8021). email/send keeps each mail it is
// handed (nothing leaves this machine); the e-mail monitor's routes answer from its settings and
// from the mails it took in, which stay none, as no mailbox can be reached from here.
using System.Text.Json.Nodes;

namespace FireDB.Server;

public static class MailRoutes
{
    public static void MapMail(this IEndpointRouteBuilder mail, ServerState state)
    {
        mail.MapPost("/email/send", async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            if (body.Count == 0)
                return Results.Json(new { detail = "Keine E-Mail übermittelt." }, statusCode: 422);
            body["received_at"] = DateTime.UtcNow;
            lock (state.Gate) state.SentMails.Add(body);
            return Results.Json(new { status = "sent" });
        });

        mail.MapGet("/email-monitor/emails", (string? status, int? limit) =>
        {
            lock (state.Gate)
                return Results.Json(state.IngestedMails
                    .Where(m => status is null || string.Equals(Json.Text(m["status"]), status, StringComparison.OrdinalIgnoreCase))
                    .Take(limit ?? int.MaxValue).Select(m => m.DeepClone()).ToList());
        });
        mail.MapDelete("/email-monitor/emails", () =>
        {
            lock (state.Gate)
            {
                var deleted = state.IngestedMails.Count;
                state.IngestedMails.Clear();
                return Results.Json(new { deleted });
            }
        });
        mail.MapPost("/email-monitor/run-once", () => Results.Json(new { processed = 0 }));
        mail.MapPost("/email-monitor/import", () => Results.Json(new { imported = 0 }));
        mail.MapGet("/email-monitor/settings", () => { lock (state.Gate) return Json.Body(state.MailIngestSettings?.DeepClone()); });
        mail.MapPut("/email-monitor/settings", async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            body["updated_at"] = DateTime.UtcNow;
            lock (state.Gate) state.MailIngestSettings = body;
            return Results.Json(body.DeepClone());
        });
    }
}
