// Stand-in for the FireDB server: the duties' routes that compute from the plain collections:
// who took part in a duty (dienstteilnahmen: one row per duty and member, by number or id, with the
// member's names), and the youth brigade's (jf-dienst): its members, the calendar of a month over its
// events, duties and courses with their material loans and vehicles, the vehicles' conflicting
// reservations, and who is assigned to which duty; fire-safety education's events of a month and its
// document movements (stock kept, more than held refused); the training library (ausbildung):
// a folder's content with its path, new folders, uploaded files kept in memory and their download;
// the document types (key made from the name, a second of the same key refused, one with templates kept)
// and their uploaded .docx templates (the newest version of a type active); a type's field mapping, the
// member data it previews, and a member's document request: the active template's {{placeholders}} filled
// from the mapping (member fields, typed values), kept for download and mailed to the member.
using System.Text.Json.Nodes;

namespace FireDB.Server;

/// <summary>
/// Routes answer from ServerState's named collections of JsonObject rows, mostly under the lock on
/// state.Gate, and mostly return deep clones rather than the stored nodes. File bytes live apart,
/// in in-memory concurrent dictionaries: uploaded templates (found through the active row's
/// vorlage_id), rendered documents and library uploads. So a row whose bytes this process lacks
/// gives 422 or 404. The Kinds table drives the calendar (its first three entries), the conflict
/// check (all four) and the event joins, with Reservations and Loans adding vehicle and item
/// details. A reservation conflicts when it starts before the asked end and ends after the asked
/// start.
/// </summary>
public static class DutyRoutes
{
    public static void MapDuties(this IEndpointRouteBuilder api, ServerState state)
    {
        api.MapTrainingLibrary(state);
        var templates = new System.Collections.Concurrent.ConcurrentDictionary<string, byte[]>();
        api.MapDocuments(state, templates);
        // Adds the member to the duty with that number; answers how many rows were added (0: already there).
        api.MapPost("/dienstteilnahmen", async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            string? nummer = Json.Text(body["dienstnummer"]), mitglied = Json.Text(body["mitglied_id"]);
            lock (state.Gate)
            {
                var dienst = state.Collection("dienst").FirstOrDefault(d => Json.Text(d["dienstnummer"]) == nummer);
                if (dienst is null || string.IsNullOrWhiteSpace(mitglied))
                    return Results.Json(new { detail = $"Dienst {nummer} nicht gefunden." }, statusCode: 404);
                var rows = state.Collection("dienstteilnahmen");
                var dienstId = Json.Text(dienst["dienst_id"]);
                if (rows.Any(t => Json.Text(t["dienst_id"]) == dienstId && Json.Text(t["mitglied_id"]) == mitglied))
                    return Results.Json(0);
                rows.Add(new JsonObject { ["dienst_id"] = dienstId, ["dienstnummer"] = nummer, ["mitglied_id"] = mitglied });
                return Results.Json(1);
            }
        });

        api.MapGet("/dienstteilnahmen", (string? dienstnummer, string? dienst_id) =>
        {
            List<JsonObject> rows;
            lock (state.Gate)
                rows = state.Collection("dienstteilnahmen")
                    .Where(t => (dienstnummer is null || Json.Text(t["dienstnummer"]) == dienstnummer) && (dienst_id is null || Json.Text(t["dienst_id"]) == dienst_id))
                    .ToList();
            return Results.Json(rows.Select(t =>
            {
                var user = state.FindUserById(Json.Text(t["mitglied_id"]));
                return new
                {
                    dienst_id = Json.Text(t["dienst_id"]),
                    mitglied_id = Json.Text(t["mitglied_id"]),
                    mitgliedvorname = user is null ? "" : Json.Field(user, "VORNAME") ?? Json.Field(user, "vorname") ?? ShellRoutes.DisplayName(user),
                    mitgliednachname = user is null ? "" : Json.Field(user, "NACHNAME") ?? Json.Field(user, "nachname") ?? "",
                };
            }).ToList());
        });

        // Fire-safety education: the events (of a month, when asked), each with its educators, material loans, documents and vehicles; before the plain collection's list.
        api.MapGet("/brandschutzerziehung/veranstaltungen", (int? jahr, int? monat) =>
        {
            var month = jahr is null || monat is null ? "" : $"{jahr:D4}-{monat:D2}";
            lock (state.Gate)
                return Results.Json(state.Collection(Kinds[3].Route).Where(o => (Json.Text(o["datum"]) ?? "").StartsWith(month)).Select(o =>
                {
                    var entry = (JsonObject)o.DeepClone();
                    var ids = (o["erzieher_ids"] as JsonArray ?? []).Select(Json.Text).ToHashSet();
                    entry["erzieher"] = new JsonArray(state.Collection("brandschutzerziehung/erzieher").Where(e => ids.Contains(Json.Text(e["mitglied_id"]))).Select(e => e.DeepClone()).ToArray());
                    entry["material_ausleihen"] = Loans(state, "material-verleih/ausleihen", "brandschutzerziehung_veranstaltung_id", Json.Text(o["veranstaltung_id"]));
                    entry["unterlagen"] = new JsonArray(state.Collection("brandschutzerziehung/unterlagen-bewegungen")
                        .Where(m => Json.Text(m["bewegung_typ"]) == "Veranstaltung" && Json.Text(m["veranstaltung_id"]) == Json.Text(o["veranstaltung_id"])).Select(m =>
                        {
                            var doc = state.Collection("brandschutzerziehung/unterlagen").FirstOrDefault(u => Json.Text(u["unterlage_id"]) == Json.Text(m["unterlage_id"]));
                            var row = (JsonObject)m.DeepClone();
                            (row["typ"], row["name"], row["hersteller"]) = (doc?["typ"]?.DeepClone(), doc?["name"]?.DeepClone(), doc?["hersteller"]?.DeepClone());
                            return (JsonNode)row;
                        }).ToArray());
                    entry["fahrzeug_reservierungen"] = new JsonArray(Reservations(state, Kinds[3]).Where(r => Json.Text(r["veranstaltung_id"]) == Json.Text(o["veranstaltung_id"])).Select(r => (JsonNode)r).ToArray());
                    return entry;
                }).ToList());
        }).WithOrder(-1);

        // Document types, before the plain collection's routes.
        api.MapGet("/dokumente/typen", () =>
        {
            lock (state.Gate) return Results.Json(state.Collection("dokumente/typen").Select(t => t.DeepClone()).ToList());
        }).WithOrder(-1);
        api.MapPost("/dokumente/typen", async (HttpRequest r) =>
        {
            var name = (Json.Text((await Json.ReadObjectAsync(r))["name"]) ?? "").Trim();
            var typ = string.Concat(name.ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '_'));
            lock (state.Gate)
            {
                var typen = state.Collection("dokumente/typen");
                if (typ.Length == 0 || typen.Any(t => Json.Text(t["typ"]) == typ))
                    return Results.Json(new { detail = $"Dokumenttyp '{typ}' existiert bereits." }, statusCode: 409);
                typen.Add(new JsonObject { ["typ"] = typ, ["label"] = name, ["required_fields"] = new JsonArray() });
            }
            return Results.Json(new { success = true, typ });
        }).WithOrder(-1);
        api.MapDelete("/dokumente/typen/{typ}", (string typ) =>
        {
            lock (state.Gate)
            {
                if (state.Collection("dokumente/vorlagen").Any(v => Json.Text(v["typ"]) == typ))
                    return Results.Json(new { detail = "Für diesen Typ gibt es noch Vorlagen." }, statusCode: 409);
                return state.Collection("dokumente/typen").RemoveAll(t => Json.Text(t["typ"]) == typ) > 0 ? Results.Json(new { success = true }) : Results.NotFound();
            }
        }).WithOrder(-1);

        api.MapPost("/dokumente/vorlagen/upload", async (HttpRequest r) =>
        {
            var form = await r.ReadFormAsync();
            if (form.Files["file"] is not { } file) return Results.BadRequest(new { detail = "Keine Datei." });
            string typ = form["typ"].ToString(), id = Guid.NewGuid().ToString("D");
            using var content = new MemoryStream();
            await file.CopyToAsync(content);
            templates[id] = content.ToArray();
            lock (state.Gate)
            {
                var vorlagen = state.Collection("dokumente/vorlagen");
                var own = vorlagen.Where(v => Json.Text(v["typ"]) == typ).ToList();
                var version = int.TryParse(form["version"], out var given) ? given : own.Select(v => v["version"]?.GetValue<int>() ?? 0).DefaultIfEmpty(0).Max() + 1;
                vorlagen.RemoveAll(v => Json.Text(v["typ"]) == typ && v["version"]?.GetValue<int>() == version);
                foreach (var v in own) v["active"] = false;
                vorlagen.Add(new JsonObject
                {
                    ["vorlage_id"] = id, ["id"] = id, ["typ"] = typ, ["version"] = version, ["active"] = true, ["filename"] = file.FileName,
                    ["path"] = $"vorlagen/{typ}/{file.FileName}", ["exists"] = true, ["size_bytes"] = content.Length,
                });
            }
            return Results.Json(new { success = true, id }, statusCode: 201);
        });

        // A document movement changes the document's stock (Auffuellen adds, Eigenverbrauch and Veranstaltung take); more than the stock is refused.
        api.MapPost("/brandschutzerziehung/unterlagen-bewegungen", async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            int count = int.TryParse(Json.Text(body["anzahl"]), out var n) ? n : 0;
            lock (state.Gate)
            {
                var unterlage = state.Collection("brandschutzerziehung/unterlagen").FirstOrDefault(u => Json.Text(u["unterlage_id"]) == Json.Text(body["unterlage_id"]));
                if (unterlage is null) return Results.Json(new { detail = "Unterlage nicht gefunden." }, statusCode: 404);
                int stock = int.TryParse(Json.Text(unterlage["anzahl"]), out var b) ? b : 0, after = Json.Text(body["bewegung_typ"]) == "Auffuellen" ? stock + count : stock - count;
                if (after < 0) return Results.Json(new { detail = $"Nicht genug Bestand ({stock})." }, statusCode: 409);
                unterlage["anzahl"] = after;
                return Results.Json(Collections.Create(state, Collections.Info("brandschutzerziehung/unterlagen-bewegungen"), body), statusCode: 201);
            }
        }).WithOrder(-1);

        api.MapGet("/jf-dienst/mitglieder", () => Results.Json(Members(state).Select(m => JfMember(m, m)).ToList()));

        // The events, duties and courses whose date lies in the month, each with its kind, material loans and vehicles.
        api.MapGet("/jf-dienst/kalender", (int jahr, int monat) =>
        {
            var month = $"{jahr:D4}-{monat:D2}";
            lock (state.Gate)
                return Results.Json(Kinds[..3].SelectMany(k => state.Collection(k.Route).Where(o => (Json.Text(o["datum"]) ?? "").StartsWith(month)).Select(o =>
                {
                    var entry = (JsonObject)o.DeepClone();
                    var id = entry["eintrag_id"] = Json.Text(o[k.IdField]);
                    entry["eintrag_typ"] = k.Name;
                    entry["material"] = Loans(state, k.Loans, k.IdField, Json.Text(id));
                    entry["fahrzeuge"] = new JsonArray(Reservations(state, k).Where(r => Json.Text(r[k.IdField]) == Json.Text(id)).Select(r => (JsonNode)r).ToArray());
                    return entry;
                })).ToList());
        });

        // The youth brigade's and fire-safety education's vehicle reservations that overlap the given time, with what they are for.
        api.MapGet("/fahrzeug-reservierungen/konflikte", (string start_date, string start_time, string end_date, string end_time) =>
        {
            var (from, to) = (At(start_date, start_time), At(end_date, end_time));
            lock (state.Gate)
                return Results.Json(Kinds.SelectMany(k => Reservations(state, k)
                    .Where(r => At(Json.Text(r["start_date"]), Json.Text(r["start_time"])) < to && from < At(Json.Text(r["end_date"]), Json.Text(r["end_time"])))
                    .Select(r => new
                    {
                        fahrzeug_id = Json.Text(r["fahrzeug_id"]), bereich = k.Name, referenz_id = Json.Text(r[k.IdField]),
                        betreff = Json.Text(state.Collection(k.Route).FirstOrDefault(o => Json.Text(o[k.IdField]) == Json.Text(r[k.IdField]))?["betreff"]),
                        start_date = Json.Text(r["start_date"]), start_time = Json.Text(r["start_time"]), end_date = Json.Text(r["end_date"]), end_time = Json.Text(r["end_time"]),
                    })).ToList());
        });

        // Each duty with its assigned supervisors and youth members.
        api.MapGet("/jf-dienst/dienstteilnahmen", () =>
        {
            List<JsonObject> duties, rows;
            lock (state.Gate) (duties, rows) = (state.Collection("jf-dienst/dienste").ToList(), state.Collection("jf-dienst/teilnahmen").ToList());
            return Results.Json(duties.Select(d =>
            {
                var entry = (JsonObject)d.DeepClone();
                var own = rows.Where(t => Json.Text(t["dienst_id"]) == Json.Text(d["dienst_id"])).ToList();
                entry["betreuer"] = new JsonArray(own.Where(t => Json.Text(t["rolle"]) == "Betreuer").Select(t => (JsonNode)JfMember(state.FindUserById(Json.Text(t["mitglied_id"])), t)).ToArray());
                entry["jf_mitglieder"] = new JsonArray(own.Where(t => Json.Text(t["rolle"]) != "Betreuer").Select(t => (JsonNode)JfMember(state.FindUserById(Json.Text(t["mitglied_id"])), t)).ToArray());
                return entry;
            }).ToList());
        });
        api.MapGet("/jf-dienst/dienstteilnahmen/mitglied/{id}", (string id) =>
        {
            lock (state.Gate)
                return Results.Json(state.Collection("jf-dienst/teilnahmen").Where(t => Json.Text(t["mitglied_id"]) == id).Select(t => Json.Text(t["dienst_id"])).ToList());
        });
        // Replaces the member's duties; a duty the member is responsible for names the member as its supervisor.
        api.MapPut("/jf-dienst/dienstteilnahmen/mitglied/{id}", async (string id, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            var responsible = (body["verantwortlicher_dienst_ids"] as JsonArray ?? []).Select(Json.Text).ToHashSet();
            lock (state.Gate)
            {
                var rows = state.Collection("jf-dienst/teilnahmen");
                rows.RemoveAll(t => Json.Text(t["mitglied_id"]) == id);
                foreach (var dienstId in (body["dienst_ids"] as JsonArray ?? []).Select(Json.Text))
                    rows.Add(new JsonObject
                    {
                        ["teilnahme_id"] = Guid.NewGuid().ToString("D"), ["dienst_id"] = dienstId, ["mitglied_id"] = id,
                        ["rolle"] = body["rolle"]?.DeepClone(), ["status"] = body["status"]?.DeepClone(), ["ist_verantwortlich"] = responsible.Contains(dienstId),
                    });
                foreach (var dienst in state.Collection("jf-dienst/dienste"))
                    dienst["betreuer_zuordnungen"] = new JsonArray(rows
                        .Where(t => Json.Text(t["dienst_id"]) == Json.Text(dienst["dienst_id"]) && Json.Text(t["ist_verantwortlich"]) == "true")
                        .Select(t => (JsonNode)JfMember(state.FindUserById(Json.Text(t["mitglied_id"])), t)).ToArray());
            }
            return Results.NoContent();
        });
    }

    private static void MapDocuments(this IEndpointRouteBuilder api, ServerState state, System.Collections.Concurrent.ConcurrentDictionary<string, byte[]> templates)
    {
        var rendered = new System.Collections.Concurrent.ConcurrentDictionary<string, byte[]>();
        JsonObject? User(HttpRequest r) => state.FindUserById(r.Headers["X-User-UUID"].ToString());
        JsonObject? Typ(string typ) => state.Collection("dokumente/typen").FirstOrDefault(t => Json.Text(t["typ"]) == typ);
        // The placeholders' values: a typed value first, else the member's field the rule names (manual ones stay empty).
        Dictionary<string, string> Context(JsonObject? user, string typ, JsonObject? overrides)
        {
            lock (state.Gate)
                return (Typ(typ)?["rules"] as JsonArray ?? []).OfType<JsonObject>().ToDictionary(rule => Json.Text(rule["placeholder"]) ?? "", rule =>
                    Json.Text(overrides?[Json.Text(rule["placeholder"]) ?? ""]) ?? (Json.Text(rule["source"]) == "mitglied" ? Json.Field(user, Json.Text(rule["field"]) ?? "") : null) ?? "");
        }

        // The catalogue's one source is the member: the fields its stored records hold.
        api.MapGet("/dokumente/attribute_catalog", () => Results.Json(new
        {
            sources = new[] { new { name = "mitglied", label = "Mitglied", fields = state.Users().SelectMany(u => u.Where(p => p.Value is JsonValue).Select(p => p.Key))
                .Distinct(StringComparer.OrdinalIgnoreCase).Select(f => new { name = f, label = f }).ToList() } },
        }));
        api.MapGet("/dokumente/typen/{typ}/mapping", (string typ) =>
        {
            lock (state.Gate) return Typ(typ) is { } t ? Results.Json(new JsonObject { ["typ"] = typ, ["rules"] = (t["rules"] ?? new JsonArray()).DeepClone() }) : Results.NotFound();
        });
        api.MapPut("/dokumente/typen/{typ}/mapping", async (string typ, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            lock (state.Gate)
            {
                if (Typ(typ) is not { } t) return Results.NotFound();
                t["rules"] = (body["rules"] ?? new JsonArray()).DeepClone();
                return Results.Json(new { success = true });
            }
        });
        api.MapPost("/dokumente/preview/{typ}", async (string typ, HttpRequest r) =>
            Results.Json(new { ctx = Context(User(r), typ, (await Json.ReadObjectAsync(r))["overrides"] as JsonObject) }));

        // A request is rendered at once: the type's active template filled, kept for download, and mailed to the member.
        api.MapPost("/dokumente/anfragen", async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            string typ = Json.Text(body["typ"]) ?? "", id = Guid.NewGuid().ToString("D");
            if (User(r) is not { } user) return Results.Unauthorized();
            JsonObject? vorlage;
            lock (state.Gate) vorlage = state.Collection("dokumente/vorlagen").FirstOrDefault(v => Json.Text(v["typ"]) == typ && Json.Text(v["active"]) == "true");
            if (vorlage is null || !templates.TryGetValue(Json.Text(vorlage["vorlage_id"])!, out var template))
                return Results.Json(new { detail = $"Keine aktive Vorlage für '{typ}'." }, statusCode: 422);
            using var docx = new MemoryStream();
            docx.Write(template);
            docx.Position = 0;
            using (var zip = new System.IO.Compression.ZipArchive(docx, System.IO.Compression.ZipArchiveMode.Update, true))
            {
                var xml = "";
                if (zip.GetEntry("word/document.xml") is { } part)
                {
                    using (var reader = new StreamReader(part.Open())) xml = reader.ReadToEnd();
                    part.Delete();
                }
                foreach (var (placeholder, value) in Context(user, typ, body["overrides"] as JsonObject))
                    xml = xml.Replace("{{" + placeholder + "}}", System.Security.SecurityElement.Escape(value));
                using var writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open());
                writer.Write(xml);
            }
            rendered[id] = docx.ToArray();
            var anfrage = new JsonObject { ["id"] = id, ["typ"] = typ, ["status"] = "sent", ["pdf_url"] = $"dokumente/download/{id}", ["mitglied_id"] = Json.Field(user, "mitglied_id") };
            lock (state.Gate)
            {
                state.Collection("dokumente/anfragen").Add(anfrage);
                state.SentMails.Add(new JsonObject { ["to"] = Json.Field(user, "email") ?? Json.Field(user, "username"), ["subject"] = Json.Text(Typ(typ)?["label"]), ["attachment"] = $"{typ}.docx", ["anfrage_id"] = id });
            }
            return Results.Json(anfrage.DeepClone(), statusCode: 201);
        });
        // A request and its file, for the member who made it only.
        api.MapGet("/dokumente/anfragen/{id}", (string id, HttpRequest r) =>
        {
            lock (state.Gate)
                return state.Collection("dokumente/anfragen").FirstOrDefault(a => Json.Text(a["id"]) == id && Json.Text(a["mitglied_id"]) == Json.Field(User(r), "mitglied_id")) is { } a
                    ? Results.Json(a.DeepClone()) : Results.NotFound();
        });
        api.MapGet("/dokumente/download/{id}", (string id, HttpRequest r) =>
            rendered.TryGetValue(id, out var bytes) && state.Collection("dokumente/anfragen").Any(a => Json.Text(a["id"]) == id && Json.Text(a["mitglied_id"]) == Json.Field(User(r), "mitglied_id"))
                ? Results.File(bytes, "application/vnd.openxmlformats-officedocument.wordprocessingml.document", "dokument.docx") : Results.NotFound());
    }

    private static void MapTrainingLibrary(this IEndpointRouteBuilder api, ServerState state)
    {
        var files = new System.Collections.Concurrent.ConcurrentDictionary<string, byte[]>();
        api.MapGet("/ausbildung/inhalt", (string? ordner_id) =>
        {
            lock (state.Gate)
            {
                List<JsonObject> folders = state.Collection("ausbildung/ordner"), dateien = state.Collection("ausbildung/dateien");
                var current = folders.FirstOrDefault(o => Json.Text(o["ordner_id"]) == ordner_id);
                var path = new List<JsonNode>();
                for (var f = current; f is not null; f = folders.FirstOrDefault(o => Json.Text(o["ordner_id"]) == Json.Text(f["parent_id"])))
                    path.Insert(0, f.DeepClone());
                var id = Json.Text(current?["ordner_id"]);
                return Results.Json(new JsonObject
                {
                    ["current_ordner"] = current?.DeepClone(),
                    ["breadcrumbs"] = new JsonArray(path.ToArray()),
                    ["ordner"] = new JsonArray(folders.Where(o => Json.Text(o["parent_id"]) == id).Select(o =>
                    {
                        var entry = (JsonObject)o.DeepClone();
                        entry["ordner_count"] = folders.Count(c => Json.Text(c["parent_id"]) == Json.Text(o["ordner_id"]));
                        entry["datei_count"] = dateien.Count(c => Json.Text(c["ordner_id"]) == Json.Text(o["ordner_id"]));
                        return (JsonNode)entry;
                    }).ToArray()),
                    ["dateien"] = new JsonArray(dateien.Where(o => Json.Text(o["ordner_id"]) == id).Select(o => o.DeepClone()).ToArray()),
                });
            }
        });
        api.MapPost("/ausbildung/ordner", async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            body["ordner_id"] = Guid.NewGuid().ToString("D");
            lock (state.Gate) state.Collection("ausbildung/ordner").Add(body);
            return Results.Json(body.DeepClone(), statusCode: 201);
        });
        api.MapPost("/ausbildung/dateien", async (HttpRequest r) =>
        {
            var form = await r.ReadFormAsync();
            if (form.Files["file"] is not { } file) return Results.BadRequest(new { detail = "Keine Datei." });
            using var content = new MemoryStream();
            await file.CopyToAsync(content);
            var id = Guid.NewGuid().ToString("D");
            files[id] = content.ToArray();
            var datei = new JsonObject
            {
                ["datei_id"] = id, ["name"] = Path.GetFileNameWithoutExtension(file.FileName), ["original_filename"] = file.FileName,
                ["ordner_id"] = string.IsNullOrEmpty(form["ordner_id"]) ? null : form["ordner_id"].ToString(),
                ["content_type"] = file.ContentType, ["size_bytes"] = content.Length, ["created_at"] = DateTime.UtcNow,
            };
            lock (state.Gate) state.Collection("ausbildung/dateien").Add(datei);
            return Results.Json(datei.DeepClone(), statusCode: 201);
        });
        api.MapGet("/ausbildung/dateien/{id}/download", (string id) =>
            files.TryGetValue(id, out var bytes) ? Results.File(bytes, "application/octet-stream") : Results.NotFound());
    }

    private sealed record Kind(string Route, string IdField, string Name, string Loans, string Reservations);

    private static readonly Kind[] Kinds =
    [
        new("jf-dienst/veranstaltungen", "veranstaltung_id", "Veranstaltung", "jf-dienst/material-ausleihen", "jf-dienst/fahrzeug-reservierungen"),
        new("jf-dienst/dienste", "dienst_id", "Dienst", "jf-dienst/dienst-material-ausleihen", "jf-dienst/dienst-fahrzeug-reservierungen"),
        new("jf-dienst/lehrgaenge", "lehrgang_id", "Lehrgang", "jf-dienst/lehrgang-material-ausleihen", "jf-dienst/lehrgang-fahrzeug-reservierungen"),
        new("brandschutzerziehung/veranstaltungen", "veranstaltung_id", "Brandschutzerziehung", "", "brandschutzerziehung/fahrzeug-reservierungen"),
    ];

    /// <summary>The kind's vehicle reservations, each with the vehicle's type and call sign.</summary>
    private static IEnumerable<JsonObject> Reservations(ServerState state, Kind kind) =>
        state.Collection(kind.Reservations).Select(r =>
        {
            var entry = (JsonObject)r.DeepClone();
            var vehicle = state.Collection("fahrzeug").FirstOrDefault(f => Json.Text(f["fahrzeug_id"]) == Json.Text(r["fahrzeug_id"]));
            entry["fahrzeug_typ"] = vehicle?["fahrzeug_typ"]?.DeepClone();
            entry["fahrzeug_kennung"] = vehicle?["fahrzeug_kennung"]?.DeepClone();
            return entry;
        });

    /// <summary>The loans of <paramref name="route"/> for the given event, each with the item's name and number.</summary>
    private static JsonArray Loans(ServerState state, string route, string idField, string? id) =>
        new(state.Collection(route).Where(a => Json.Text(a[idField]) == id).Select(a =>
        {
            var loan = (JsonObject)a.DeepClone();
            var item = state.Collection("material-verleih/gegenstaende").FirstOrDefault(g => Json.Text(g["gegenstand_id"]) == Json.Text(a["gegenstand_id"]));
            loan["bezeichnung"] = item?["bezeichnung"]?.DeepClone();
            loan["artikelnummer"] = item?["artikelnummer"]?.DeepClone();
            return (JsonNode)loan;
        }).ToArray());

    private static DateTime At(string? date, string? time) =>
        DateTime.TryParse(date, out var day) ? day.Date + (TimeSpan.TryParse(time, out var t) ? t : TimeSpan.Zero) : DateTime.MinValue;

    private static List<JsonObject> Members(ServerState state)
    {
        lock (state.Gate) return state.Collection("mitglied-quavivel").ToList();
    }

    /// <summary>The member's fields under the youth brigade's names, with the fields of <paramref name="row"/> (an assignment) beside them.</summary>
    private static JsonObject JfMember(JsonObject? member, JsonObject row)
    {
        var entry = (JsonObject)row.DeepClone();
        foreach (var name in new[] { "mitglied_id", "vorname", "nachname", "geburt", "abteilung", "funktion" })
            entry[name] ??= member is null ? null : Json.Field(member, name);
        return entry;
    }
}
