// Stand-in for the FireDB server: the e-mail service (port 8021). email/send keeps each mail it is
// handed (nothing leaves this machine). The monitor's mailbox is played by email-monitor/mailbox
// (POST {sender, subject, body}: a mail arrives, as no real mailbox can be reached from here);
// run-once takes the arrived mails in and parses the alarm mails (depesche) by the settings' rules,
// import turns parsed mails into incidents (einsatz).
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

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
        mail.MapPost("/email-monitor/mailbox", async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            lock (state.Gate) state.Collection("mailbox").Add(body);
            return Results.Json(new { status = "delivered" });
        });
        mail.MapPost("/email-monitor/run-once", () =>
        {
            lock (state.Gate)
            {
                var arrived = state.Collection("mailbox").ToList();
                state.Collection("mailbox").Clear();
                foreach (var m in arrived)
                    state.IngestedMails.Add(Ingest(state.MailIngestSettings, m, state.IngestedMails.Count + 1));
                return Results.Json(new { processed = arrived.Count });
            }
        });
        mail.MapPost("/email-monitor/import", (string? status, int? limit) =>
        {
            lock (state.Gate)
            {
                var mails = state.IngestedMails.Where(m => Json.Text(m["status"]) == (status ?? "parsed")).Take(limit ?? int.MaxValue).ToList();
                foreach (var m in mails)
                {
                    state.Collection("einsatz").Add(new JsonObject
                    {
                        ["einsatz_id"] = Guid.NewGuid().ToString("D"),
                        ["einsatznummer"] = Json.Text(m["einsatznummer"]),
                        ["einsatzstartdatum"] = m["einsatzstartdatum"]?.DeepClone(),
                        ["einsatzstartuhrzeit"] = m["einsatzstartuhrzeit"]?.DeepClone(),
                        ["einsatzstrasse"] = Json.Text(m["einsatzstrasse"]) ?? Json.Text(m["einsatzadresse"]),
                        ["einsatzpostleitzahl"] = m["einsatzpostleitzahl"]?.DeepClone(),
                        ["einsatzort"] = Json.Text(m["einsatzort"]),
                        ["einsatzschadenart"] = Json.Text(m["einsatzschadenart"]),
                        ["einsatzalarmart"] = Json.Text(m["einsatzalarmierungsart"]),
                    });
                    m["status"] = "imported";
                }
                return Results.Json(new { imported = mails.Count });
            }
        });
        mail.MapGet("/email-monitor/settings", () => { lock (state.Gate) return Results.Json(state.MailIngestSettings?.DeepClone() ?? new JsonObject()); });
        mail.MapPut("/email-monitor/settings", async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            body["updated_at"] = DateTime.UtcNow;
            lock (state.Gate) state.MailIngestSettings = body;
            return Results.Json(body.DeepClone());
        });
    }

    /// <summary>
    /// A mail taken in: "received" unless it matches every depesche rule that is set; a depesche gets
    /// each enabled parser field's first capture group, "parsed" with an incident number, else "failed".
    /// </summary>
    private static JsonObject Ingest(JsonObject? settings, JsonObject arrived, int id)
    {
        string sender = Json.Text(arrived["sender"]) ?? "", subject = Json.Text(arrived["subject"]) ?? "", text = Json.Text(arrived["body"]) ?? "";
        var mail = new JsonObject { ["id"] = id, ["received_at"] = DateTime.UtcNow, ["sender"] = sender, ["subject"] = subject, ["status"] = "received" };
        bool Has(string value, string rule) => Json.Text(settings?[rule]) is not { } part || value.Contains(part, StringComparison.OrdinalIgnoreCase);
        if (settings is null || !Has(sender, "depesche_sender") || !Has(subject, "depesche_subject_contains") || !Has(text, "depesche_body_contains"))
            return mail;
        foreach (var field in settings["parser_fields"]?.AsArray().OfType<JsonObject>() ?? [])
        {
            if (Json.Text(field["enabled"]) == "false" || Json.Text(field["key"]) is not { } key || Json.Text(field["pattern"]) is not { } pattern) continue;
            var value = Regex.Match(text, pattern, RegexOptions.IgnoreCase) is { Success: true } hit ? hit.Groups[1].Value.Trim() : null;
            mail[key] = value is null ? null : key switch
            {
                "einsatzstartdatum" => DateTime.TryParseExact(value, "d.M.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null,
                "einsatzstartuhrzeit" => TimeSpan.TryParse(value.Replace('.', ':'), CultureInfo.InvariantCulture, out var t) ? t.ToString("c") : null,
                "einsatzpostleitzahl" => int.Parse(value),
                _ => value,
            };
        }
        mail["status"] = Json.Text(mail["einsatznummer"]) is null ? "failed" : "parsed";
        if (Json.Text(mail["status"]) == "failed") mail["last_error"] = "Keine Einsatznummer erkannt.";
        return mail;
    }
}
