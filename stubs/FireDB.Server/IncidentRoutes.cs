// Stand-in for the FireDB server: the incident area's routes that compute from what is stored:
// the participations in incidents (einsatzteilnahmen) with the member's name and the vehicle's type,
// kept one per member and incident (upsert), and the incidents a member took part in; the incidents'
// and the duties' participations exported as XLSX, one row a participant; a member's
// KoAtEx records exported (CSV or XLSX, one row each; per incident as a PDF) and deleted; the incidents' documentation
// entries that devices write, listed per incident (filters, order, pages by cursor) and deleted
// (kept with the deletion marked, as an audit trail).
using System.Text;
using System.Text.Json.Nodes;

namespace FireDB.Server;

public static class IncidentRoutes
{
    private const string Teilnahmen = "einsatzteilnahmen";
    private static readonly string[] KoAtExColumns = ["einsatznummer", "mitgliedvorname", "mitgliednachname", "expositionsszenarien", "einsatzarten",
        "expositionsarten", "pa_getragen", "dekontaminiert", "expodauer_minuten", "gefahrstoff", "bemerkung", "created_at"];

    public static void MapIncidents(this IEndpointRouteBuilder api, ServerState state)
    {
        MapDocumentation(api, state);
        api.MapGet("/einsatzteilnahmen", (string? einsatznummer) => Results.Json(Rows(state, einsatznummer)));

        // One participation per member and incident: a new one or a changed one counts 1, the same again 0.
        api.MapPost("/einsatzteilnahmen", async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            lock (state.Gate)
            {
                var list = state.Collection(Teilnahmen);
                var old = list.FirstOrDefault(t => Json.Text(t["einsatznummer"]) == Json.Text(body["einsatznummer"])
                    && string.Equals(Json.Text(t["mitglied_id"]), Json.Text(body["mitglied_id"]), StringComparison.OrdinalIgnoreCase));
                if (old is not null && old.ToJsonString() == body.ToJsonString()) return Results.Json(0);
                if (old is not null) list.Remove(old);
                list.Add(body);
                return Results.Json(1);
            }
        });

        api.MapGet("/einsatzteilnahmen/einsaetze", (string? mitglied_id) =>
        {
            lock (state.Gate)
            {
                var nummern = state.Collection(Teilnahmen).Where(t => string.Equals(Json.Text(t["mitglied_id"]), mitglied_id, StringComparison.OrdinalIgnoreCase))
                    .Select(t => Json.Text(t["einsatznummer"])).ToHashSet();
                return Results.Json(state.Collection("einsatz").Where(e => nummern.Contains(Json.Text(e["einsatznummer"]))).Select(e => e.DeepClone()).ToList());
            }
        });

        api.MapGet("/einsatzteilnahmen/export", (string? einsatznummer) => Export($"Einsatz_{einsatznummer}_Teilnahmen", "xlsx", TeilnahmeColumns,
            Rows(state, einsatznummer).Select(t => TeilnahmeColumns.Select(c => Cell(t[c])).ToArray())));

        api.MapGet("/dienstteilnahmen/export", (string? dienstnummer) => Export($"Dienst_{dienstnummer}_Teilnahmen", "xlsx", DienstColumns,
            DienstRows(state, dienstnummer).Select(t => DienstColumns.Select(c => Cell(t[c])).ToArray())));

        api.MapGet("/koatex_doku/export", (string? format, string? mitglied_id) =>
        {
            lock (state.Gate)
                return Export("KoAtEx_Dokumentation", format, KoAtExColumns, OfMember(state, mitglied_id).Select(d => KoAtExColumns.Select(c => Cell(d[c])).ToArray()).ToList());
        });
        api.MapGet("/koatex_doku/export/pdf/by_einsatz", (string? einsatz_id) =>
        {
            lock (state.Gate)
            {
                var einsatz = state.Collection("einsatz").FirstOrDefault(e => Json.Text(e["einsatz_id"]) == einsatz_id);
                if (einsatz is null) return Results.NotFound();
                var lines = new[] { $"KoAtEx Einsatz {Cell(einsatz["einsatznummer"])} - {Cell(einsatz["einsatzschadenart"])}", "" }
                    .Concat(state.Collection("koatex_doku").Where(d => Json.Text(d["einsatz_id"]) == einsatz_id)
                        .Select(d => string.Join(" | ", KoAtExColumns.Skip(1).Select(c => Cell(d[c]))))).ToList();
                return Results.File(Pdf(lines), "application/pdf", $"KoAtEx_Einsatz_{Cell(einsatz["einsatznummer"])}.pdf");
            }
        });
        api.MapDelete("/koatex_doku/by_member/{mitgliedId}", (string mitgliedId) =>
        {
            lock (state.Gate)
            {
                var mine = OfMember(state, mitgliedId).ToHashSet();
                return Results.Json(state.Collection("koatex_doku").RemoveAll(mine.Contains));
            }
        });
    }

    private static IEnumerable<JsonObject> OfMember(ServerState state, string? mitgliedId) =>
        state.Collection("koatex_doku").Where(d => mitgliedId is null || string.Equals(Json.Text(d["mitglied_id"]), mitgliedId, StringComparison.OrdinalIgnoreCase));

    private static readonly string[] TeilnahmeColumns = ["einsatznummer", "mitglied_vorname", "mitglied_nachname", "fahrzeug_kennung", "fahrzeug_typ", "funktion", "pa_getragen"];
    private static readonly string[] DienstColumns = ["dienstnummer", "mitgliedvorname", "mitgliednachname"];

    /// <summary>The participations of one duty (kept by the duties' routes), each with the member's names.</summary>
    private static List<JsonObject> DienstRows(ServerState state, string? dienstnummer)
    {
        lock (state.Gate)
            return state.Collection("dienstteilnahmen").Where(t => Json.Text(t["dienstnummer"]) == dienstnummer).Select(t =>
            {
                var member = state.FindUserById(Json.Text(t["mitglied_id"]));
                var row = (JsonObject)t.DeepClone();
                row["mitgliedvorname"] = Json.Field(member, "VORNAME") ?? Json.Field(member, "display_name");
                row["mitgliednachname"] = Json.Field(member, "NACHNAME") ?? "";
                return row;
            }).ToList();
    }

    private static readonly string[] DocumentationFilters = ["event_type", "event_category", "source_app", "vehicle_id", "member_id"];

    private static void MapDocumentation(IEndpointRouteBuilder api, ServerState state)
    {
        const string Route = "/api/v1/incidents/{incidentId}/documentation", Docs = "incident-documentation";
        api.MapPost(Route, async (string incidentId, HttpRequest r) =>
        {
            var entry = await Json.ReadObjectAsync(r);
            entry["id"] = Guid.NewGuid().ToString("D");
            entry["incident_id"] = incidentId;
            var now = DateTime.UtcNow.ToString("O");
            entry["server_received_at_utc"] = now;
            entry["created_at"] = now;
            lock (state.Gate)
            {
                entry["incident_number_snapshot"] = Json.Text(state.Collection("einsatz").FirstOrDefault(e => Json.Text(e["einsatz_id"]) == incidentId)?["einsatznummer"]);
                state.Collection(Docs).Add(entry);
            }
            return Results.Json(new JsonObject { ["created"] = true, ["entry"] = entry.DeepClone() }, statusCode: 201);
        });
        api.MapGet(Route, (string incidentId, HttpRequest r) =>
        {
            var q = r.Query;
            List<JsonObject> items;
            lock (state.Gate)
                items = state.Collection(Docs).Where(d => Json.Text(d["incident_id"]) == incidentId && (q["include_deleted"] == "true" || d["deleted_at_utc"] is null)
                    && DocumentationFilters.All(f => string.IsNullOrEmpty(q[f]) || string.Equals(Json.Text(d[f]), q[f], StringComparison.OrdinalIgnoreCase))
                    && (q["has_media"] != "true" || d["media_refs_json"] is JsonArray { Count: > 0 })).Select(d => (JsonObject)d.DeepClone()).ToList();
            items = [.. items.OrderBy(d => Json.Text(d["occurred_at_utc"]), StringComparer.Ordinal)];
            if (q["sort"] == "desc") items.Reverse();
            int.TryParse(q["cursor"], out var offset);
            var limit = int.TryParse(q["limit"], out var l) ? l : 100;
            var page = items.Skip(offset).Take(limit).ToList();
            return Results.Json(new JsonObject
            {
                ["items"] = new JsonArray([.. page]), ["count"] = page.Count,
                ["next_cursor"] = offset + limit < items.Count ? (offset + limit).ToString() : null,
            });
        });
        api.MapDelete(Route + "/{entryId}", (string incidentId, string entryId, string? reason) =>
        {
            lock (state.Gate)
            {
                var entry = state.Collection(Docs).FirstOrDefault(d => Json.Text(d["incident_id"]) == incidentId && Json.Text(d["id"]) == entryId && d["deleted_at_utc"] is null);
                if (entry is null) return Results.NotFound();
                entry["deleted_at_utc"] = DateTime.UtcNow.ToString("O");
                entry["delete_reason"] = reason;
                return Results.Json(new JsonObject { ["deleted"] = true, ["entry"] = entry.DeepClone() });
            }
        });
    }

    /// <summary>A cell's text: lists joined with commas, other values as text (a time the server set as its JSON text).</summary>
    private static string Cell(JsonNode? node) => node switch
    {
        JsonArray a => string.Join(", ", a.Select(Cell)),
        JsonValue v => v.TryGetValue<string>(out var text) ? text : v.ToJsonString().Trim('"'),
        _ => "",
    };

    /// <summary>The rows as a file: XLSX for "xlsx", else CSV (semicolons, quoted where needed).</summary>
    public static IResult Export(string name, string? format, string[] columns, IEnumerable<string[]> rows)
    {
        if (format == "xlsx")
            return Results.File(Xlsx.Write([columns, .. rows]), "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", name + ".xlsx");
        static string Quote(string v) => v.IndexOfAny([';', '"', '\n']) < 0 ? v : "\"" + v.Replace("\"", "\"\"") + "\"";
        var csv = string.Join("\n", new[] { columns }.Concat(rows).Select(r => string.Join(";", r.Select(Quote))));
        return Results.File(Encoding.UTF8.GetBytes(csv), "text/csv", name + ".csv");
    }

    /// <summary>A one-page PDF with one line of text (Helvetica, Latin-1) each.</summary>
    public static byte[] Pdf(IEnumerable<string> lines)
    {
        static string Escape(string s) => s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        var text = "BT /F1 10 Tf 40 800 Td 14 TL " + string.Concat(lines.Select(l => $"({Escape(l)}) Tj T* ")) + "ET";
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            $"<< /Length {text.Length} >>\nstream\n{text}\nendstream",
        ];
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);   // Latin-1: one byte a character
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets) pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(pdf.ToString());
    }

    /// <summary>The participations of one incident, each with the member's names and the vehicle's type.</summary>
    public static List<JsonObject> Rows(ServerState state, string? einsatznummer)
    {
        lock (state.Gate)
            return state.Collection(Teilnahmen).Where(t => Json.Text(t["einsatznummer"]) == einsatznummer).Select(t =>
            {
                var member = state.FindUserById(Json.Text(t["mitglied_id"]));
                var fahrzeug = state.Collection("fahrzeug").FirstOrDefault(f => Json.Text(f["fahrzeug_kennung"]) is { } k && k == Json.Text(t["fahrzeug_kennung"]));
                var row = (JsonObject)t.DeepClone();
                row["mitglied_vorname"] = Json.Field(member, "VORNAME") ?? Json.Field(member, "display_name");
                row["mitglied_nachname"] = Json.Field(member, "NACHNAME") ?? "";
                row["fahrzeug_typ"] = Json.Text(fahrzeug?["fahrzeug_typ"]) ?? "";
                row["fahrzeug_kennung"] ??= "";
                return row;
            }).ToList();
    }
}
