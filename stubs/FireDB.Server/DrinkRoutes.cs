// Stand-in for the FireDB server: the drinks routes that compute from what was stored: the stock per
// article (from its movements: receipts of booked invoices, sales, consumption), consumption and the
// cash-desk checkout, the accounts (cash box, one per member) with their bookings, balances and
// journals, invoices (kept with their supplier's display), their booking and cancellation, article icons and the
// maintenance reset.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace FireDB.Server;

public static class DrinkRoutes
{
    private const string Artikel = "getraenke/artikel", Bewegungen = "getraenke/lager/bewegungen",
        Konten = "getraenke/buchhaltung/konten", Buchungen = "getraenke/buchhaltung/buchungen";

    public static void MapDrinks(this IEndpointRouteBuilder api, ServerState state)
    {
        // The stock list: each article with the sum of its movements; q searches name and maker.
        api.MapGet("/getraenke/lager/artikel", (string? q, bool? below_minimum_only) =>
        {
            lock (state.Gate)
                return Results.Json(state.Collection(Artikel).Select(a => StockRow(state, a))
                    .Where(r => string.IsNullOrWhiteSpace(q) || $"{r["name"]} {r["hersteller"]}".Contains(q, StringComparison.OrdinalIgnoreCase))
                    .Where(r => below_minimum_only != true || Dec(r["bestand"]) < Dec(r["minimum_bestand"])).ToList());
        });

        api.MapPost("/getraenke/verbrauch", async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            var lines = (body["positionen"] as JsonArray ?? []).OfType<JsonObject>().Select(p => (Id: Json.Text(p["artikelId"]), Menge: Dec(p["menge"]))).ToList();
            lock (state.Gate)
            {
                if (Refusal(state, lines) is { } refused) return refused;
                body["verbrauch_id"] = Guid.NewGuid().ToString("D");
                state.Collection("getraenke/verbrauch").Add(body);
                foreach (var (id, menge) in lines) Move(state, id!, -menge, "verbrauch:" + Json.Text(body["verbrauchTyp"]), new JsonObject { ["bemerkung"] = Json.Text(body["quelleLabel"]) ?? Json.Text(body["bemerkung"]) });
                return Results.Json(body.DeepClone(), statusCode: 201);
            }
        });

        // A sale at the cash desk: the stock goes down, the member's account is charged the sum of the sale prices, the cash box takes it in.
        api.MapPost("/getraenke/checkout", async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            var lines = (body["positionen"] as JsonArray ?? []).OfType<JsonObject>().Select(p => (Id: Json.Text(p["artikel_id"]), Menge: Dec(p["menge"]))).ToList();
            var mitgliedId = Json.Text(body["mitglied_id"]);
            lock (state.Gate)
            {
                if (string.IsNullOrWhiteSpace(mitgliedId)) return Detail(400, "mitglied_id fehlt.");
                if (Refusal(state, lines) is { } refused) return refused;
                decimal total = lines.Sum(l => l.Menge * Dec(Find(state, Artikel, "getraenke_artikel_id", l.Id)!["getraenke_vkpreis"]));
                foreach (var (id, menge) in lines) Move(state, id!, -menge, "verkauf", new JsonObject { ["kaeufer_name"] = Json.Text(body["mitglied_name"]) });
                var meta = new JsonObject { ["kind"] = "verbrauch", ["mitglied_id"] = mitgliedId, ["mitglied_name"] = Json.Text(body["mitglied_name"]) };
                var konto = EnsureKonto(state, "mitglied", mitgliedId, Json.Text(body["mitglied_name"]));
                var journalId = Book(state, Json.Text(body["beschreibung"]) ?? "Verkauf", meta, (konto, -total, "verbrauch"), (EnsureKonto(state, "kasse", null, "Kasse"), total, "verbrauch"));
                return Results.Json(new { verkauf_id = Guid.NewGuid().ToString("D"), journal_id = journalId, total_eur = total });
            }
        });

        api.MapGet("/getraenke/buchhaltung/kasse", () => { lock (state.Gate) return Results.Json(new { konto_id = EnsureKonto(state, "kasse", null, "Kasse") }); });
        IResult EnsureMember(string mitgliedId, string? name) { lock (state.Gate) return Results.Json(new { konto_id = EnsureKonto(state, "mitglied", mitgliedId, name) }); }
        api.MapPost("/getraenke/buchhaltung/konten/ensure_mitglied/{mitgliedId}", (string mitgliedId, string? name) => EnsureMember(mitgliedId, name));
        api.MapGet("/getraenke/buchhaltung/konten/ensure_mitglied/{mitgliedId}", (string mitgliedId, string? name) => EnsureMember(mitgliedId, name));
        api.MapGet("/getraenke/buchhaltung/konten/{kontoId}/saldo", (string kontoId) =>
        {
            lock (state.Gate)
                return Find(state, Konten, "konto_id", kontoId) is null ? Detail(404, "Konto nicht gefunden.")
                    : Results.Json(new { saldo_eur = Rows(state, kontoId).Sum(b => Dec(b["amount_eur"])) });
        });
        api.MapGet("/getraenke/buchhaltung/konten/{kontoId}/journal", (string kontoId, DateTime? date_from, DateTime? date_to, string? typ) =>
        {
            lock (state.Gate)
                return Results.Json(Rows(state, kontoId)
                    .Where(b => (date_from is null || Date(b) >= date_from) && (date_to is null || Date(b) <= date_to) && (typ is null || Json.Text(b["typ"]) == typ))
                    .OrderByDescending(Date).Select(b => b.DeepClone()).ToList());
        });
        api.MapGet("/getraenke/buchhaltung/journal/{journalId}", (string journalId) =>
        {
            lock (state.Gate)
            {
                var rows = state.Collection(Buchungen).Where(b => Json.Text(b["journal_id"]) == journalId).Select(b => b.DeepClone()).ToList();
                return rows.Count == 0 ? Detail(404, "Buchung nicht gefunden.") : Results.Json(new JsonObject { ["journal"] = new JsonObject { ["journal_id"] = journalId }, ["zeilen"] = new JsonArray([.. rows]) });
            }
        });

        // Cash box bookings: deposit and withdrawal of the cash box alone; a member's payment onto its account and a paid-out credit move both.
        MapCash(api, state, "einzahlung", "kasse_einzahlung", +1, member: false);
        MapCash(api, state, "entnahme", "kasse_entnahme", -1, member: false);
        MapCash(api, state, "einzahlung_mitglied", "einzahlung_mitglied", +1, member: true);
        MapCash(api, state, "guthaben_an_mitglied", "guthaben_an_mitglied", -1, member: true);

        // Booking an invoice pays it from the cash box and takes its positions into stock; once only.
        api.MapPost("/getraenke/buchhaltung/rechnung_buchen/{rechnungId}", (string rechnungId) =>
        {
            lock (state.Gate)
            {
                var rechnung = state.Collection("getraenke/rechnungen").FirstOrDefault(x => Json.Text(x["rechnung_id"]) == rechnungId);
                if (rechnung is null) return Detail(404, "Rechnung nicht gefunden.");
                if (!string.IsNullOrEmpty(Json.Text(rechnung["journal_id"]))) return Detail(409, "Rechnung ist bereits gebucht.");
                foreach (var p in (rechnung["positionen"] as JsonArray ?? []).OfType<JsonObject>().Where(p => Json.Text(p["getraenke_artikel_id"]) is { Length: > 0 }))
                    Move(state, Json.Text(p["getraenke_artikel_id"])!, Dec(p["menge"]), "zugang", new JsonObject { ["rechnungsnummer"] = Json.Text(rechnung["rechnungsnummer"]), ["rechnung_position"] = p["pos_nr"]?.DeepClone() });
                var meta = new JsonObject { ["kind"] = "rechnung", ["rechnung_id"] = rechnungId, ["beschreibung"] = Json.Text(rechnung["rechnungsnummer"]) };
                var journalId = Book(state, "Rechnung " + Json.Text(rechnung["rechnungsnummer"]), meta, (EnsureKonto(state, "kasse", null, "Kasse"), -Dec(rechnung["rechnungsbetrag_cent"]) / 100m, "rechnung"));
                rechnung["journal_id"] = journalId;
                return Results.Json(new JsonObject { ["journal"] = new JsonObject { ["journal_id"] = journalId } });
            }
        });
        api.MapPost("/getraenke/rechnungen/{rechnungId}/storno", async (string rechnungId, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            lock (state.Gate)
            {
                var rechnung = state.Collection("getraenke/rechnungen").FirstOrDefault(x => Json.Text(x["rechnung_id"]) == rechnungId);
                if (rechnung is null) return Detail(404, "Rechnung nicht gefunden.");
                if (Json.Text(rechnung["is_storniert"]) == "true") return Detail(409, "Rechnung ist bereits storniert.");
                if (string.IsNullOrEmpty(Json.Text(rechnung["journal_id"]))) return Detail(409, "Nur gebuchte Rechnungen können storniert werden.");
                (rechnung["is_storniert"], rechnung["storno_datum"], rechnung["storno_bemerkung"]) = (true, DateTime.UtcNow, Json.Text(body["bemerkung"]));
                // The cancellation takes the invoice's receipt back out of stock.
                foreach (var p in (rechnung["positionen"] as JsonArray ?? []).OfType<JsonObject>().Where(p => Json.Text(p["getraenke_artikel_id"]) is { Length: > 0 }))
                    Move(state, Json.Text(p["getraenke_artikel_id"])!, -Dec(p["menge"]), "storno", new JsonObject { ["rechnungsnummer"] = Json.Text(rechnung["rechnungsnummer"]), ["bemerkung"] = Json.Text(body["bemerkung"]) });
                return Results.NoContent();
            }
        });

        api.MapPost("/getraenke/artikel/{id}/icon", async (string id, HttpRequest r) =>
        {
            var file = r.HasFormContentType ? (await r.ReadFormAsync()).Files.GetFile("file") : null;
            if (file is null) return Detail(400, "Keine Datei.");
            using var bytes = new MemoryStream();
            await file.CopyToAsync(bytes);
            return SetIcon(state, id, new JsonObject { ["icon_dateiname"] = file.FileName, ["icon_png"] = Convert.ToBase64String(bytes.ToArray()) });
        });
        api.MapDelete("/getraenke/artikel/{id}/icon", (string id) => SetIcon(state, id, new JsonObject { ["icon_dateiname"] = null, ["icon_png"] = null }));

        // Orders: the document templates are the active ones held under dokumente/vorlagen; the next number counts the orders of that day.
        api.MapGet("/getraenke/bestellungen/template_types", () =>
        {
            lock (state.Gate)
                return Results.Json(state.Collection("dokumente/vorlagen").Where(v => Json.Text(v["active"]) == "true")
                    .Select(v => new { typ = Json.Text(v["typ"]), version = Dec(v["version"]), active = true, filename = Json.Text(v["filename"]), path = Json.Text(v["path"]) }).ToList());
        });
        api.MapGet("/getraenke/bestellungen/next_bestellnummer", (DateTime bestell_datum) => { lock (state.Gate) return Results.Json(new { bestellnummer = NextBestellnummer(state, bestell_datum) }); });
        // A new order gets the next number and its document, filled from the template of the chosen type.
        api.MapPost("/getraenke/bestellungen", async (string? template_typ, HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            if (body["positionen"] is not JsonArray { Count: > 0 } positionen) return Detail(400, "Die Bestellung hat keine Positionen.");
            lock (state.Gate)
            {
                var vorlage = state.Collection("dokumente/vorlagen").FirstOrDefault(v => Json.Text(v["active"]) == "true" && string.Equals(Json.Text(v["typ"]), template_typ, StringComparison.OrdinalIgnoreCase));
                if (vorlage is null) return Detail(404, $"Keine aktive Vorlage für den Typ '{template_typ}'.");
                var datum = DateTime.TryParse(Json.Text(body["bestell_datum"]), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : DateTime.Today;
                var nummer = NextBestellnummer(state, datum);
                int pos = 0;
                foreach (var p in positionen.OfType<JsonObject>()) p["pos_id"] = ++pos;
                var dokument = $"{Json.Text(vorlage["filename"])}: Bestellung {nummer} vom {datum:dd.MM.yyyy}, Besteller {Json.Text(body["besteller_name"])}\n"
                    + string.Join("\n", positionen.OfType<JsonObject>().Select(p => $"{Json.Text(p["menge"])} x {Json.Text(p["getraenke_marke"])} {Json.Text(p["getraenke_name"])} {Json.Text(p["getraenke_groesse"])}"));
                (body["bestellnummer"], body["bestell_datum"], body["status"], body["pdf_path"], body["dokument"]) = (nummer, datum.ToString("yyyy-MM-dd"), "bestellt", $"getraenke/bestellungen/{nummer}.pdf", dokument);
                var created = Collections.Create(state, Collections.Info("getraenke/bestellungen"), body);
                return Results.Json(new { bestellung_id = Json.Text(created["bestellung_id"]), bestellnummer = nummer, pdf_ok = true });
            }
        }).WithOrder(-1);
        // An invoice's positions prefilled from its order, at the articles' purchase prices.
        api.MapGet("/getraenke/rechnungen/prefill/{bestellungId}", (string bestellungId) =>
        {
            lock (state.Gate)
            {
                var bestellung = Find(state, "getraenke/bestellungen", "bestellung_id", bestellungId);
                if (bestellung is null) return Detail(404, "Bestellung nicht gefunden.");
                int pos = 0;
                return Results.Json(new JsonObject
                {
                    ["getraenke_lieferid"] = Json.Text(bestellung["getraenke_lieferid"]),
                    ["positionen"] = new JsonArray([.. (bestellung["positionen"] as JsonArray ?? []).OfType<JsonObject>().Select(p => new JsonObject
                    {
                        ["pos_nr"] = ++pos, ["getraenke_artikel_id"] = Json.Text(p["getraenke_artikel_id"]), ["menge"] = Dec(p["menge"]),
                        ["ek_preis_cent"] = (int)(Dec(Find(state, Artikel, "getraenke_artikel_id", Json.Text(p["getraenke_artikel_id"]))?["getraenke_ekpreis"]) * 100),
                    })]),
                });
            }
        });
        // A new invoice keeps its supplier as the preview's header shows it (name • street • postcode town), so it outlives the supplier.
        api.MapPost("/getraenke/rechnungen", async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            lock (state.Gate)
            {
                if (Find(state, "getraenke/lieferanten", "getraenke_lieferid", Json.Text(body["getraenke_lieferid"])) is { } l)
                    body["snapshot_json"] = new JsonObject { ["lieferant_display"] = string.Join(" • ", new[] { Json.Text(l["getraenke_liefername"]), Json.Text(l["getraenke_lieferstrasse"]),
                        $"{Json.Text(l["getraenke_lieferplz"])} {Json.Text(l["getraenke_lieferort"])}".Trim() }.Where(x => !string.IsNullOrWhiteSpace(x))) };
                return Results.Json(Collections.Create(state, Collections.Info("getraenke/rechnungen"), body), statusCode: 201);
            }
        }).WithOrder(-1);

        // The balance sheet: stock movements of a period, the stock at a day, the cash box's or the members' journal, the top outflows/inflows; and as PDF.
        api.MapPost("/getraenke/buchhaltung/bilanz", async (HttpRequest r) => Results.Json(new { rows = Bilanz(state, await Json.ReadObjectAsync(r)) }));
        api.MapPost("/getraenke/buchhaltung/bilanz/pdf", async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            var lines = Bilanz(state, body).Select(row => string.Join("  ", new[] { "created_at", "bewegung_typ", "getraenke_marke", "getraenke_name", "getraenke_groesse", "beschreibung", "menge", "amount_eur" }
                .Select(f => Json.Text(row[f])).Where(v => !string.IsNullOrWhiteSpace(v))));
            return Results.File(IncidentRoutes.Pdf([Json.Text(body["title"]) ?? "Bilanz", .. lines]), "application/pdf");
        });

        api.MapPost("/getraenke/wartung/reset_bestellungen_rechnungen", () =>
        {
            lock (state.Gate) { state.Collection("getraenke/bestellungen").Clear(); state.Collection("getraenke/rechnungen").Clear(); }
            return Results.NoContent();
        });
    }

    private static void MapCash(IEndpointRouteBuilder api, ServerState state, string route, string kind, int sign, bool member) =>
        api.MapPost("/getraenke/buchhaltung/kasse/" + route, async (HttpRequest r) =>
        {
            var body = await Json.ReadObjectAsync(r);
            var amount = Dec(body[member ? "betrag_eur" : "amount_eur"]);
            var text = Json.Text(body[member ? "betreff" : "beschreibung"]);
            var mitgliedId = Json.Text(body["mitglied_id"]);
            if (amount <= 0) return Detail(400, "Der Betrag muss größer als 0 sein.");
            lock (state.Gate)
            {
                if (member && state.FindUserById(mitgliedId) is null) return Detail(404, "Mitglied nicht gefunden.");
                var meta = new JsonObject { ["kind"] = kind, ["beschreibung"] = text, ["mitglied_id"] = mitgliedId };
                var kasse = (EnsureKonto(state, "kasse", null, "Kasse"), sign * amount, kind);
                var journalId = member
                    ? Book(state, text ?? kind, meta, kasse, (EnsureKonto(state, "mitglied", mitgliedId, null), sign * amount, kind))
                    : Book(state, text ?? kind, meta, kasse);
                return Results.Json(new JsonObject { ["journal"] = new JsonObject { ["journal_id"] = journalId } });
            }
        });

    /// <summary>Refuses an empty sale or consumption, a quantity not above 0 and an article not held.</summary>
    private static IResult? Refusal(ServerState state, List<(string? Id, decimal Menge)> lines)
    {
        if (lines.Count == 0) return Detail(400, "Positionen ist leer.");
        if (lines.Any(l => l.Menge <= 0)) return Detail(400, "Die Menge muss größer als 0 sein.");
        var missing = lines.Where(l => Find(state, Artikel, "getraenke_artikel_id", l.Id) is null).Select(l => l.Id ?? "").FirstOrDefault();
        return missing is null ? null : Detail(404, $"Artikel {missing} nicht gefunden.");
    }

    private static string NextBestellnummer(ServerState state, DateTime datum) =>
        $"{datum:yyyyMMdd}-{state.Collection("getraenke/bestellungen").Count(b => Json.Text(b["bestellnummer"])?.StartsWith($"{datum:yyyyMMdd}-") == true) + 1:00}";

    private static JsonObject StockRow(ServerState state, JsonObject a)
    {
        var id = Json.Text(a["getraenke_artikel_id"]);
        var name = string.Join(" ", new[] { a["getraenke_name"], a["getraenke_variante"], a["getraenke_groesse"] }.Select(Json.Text).Where(s => !string.IsNullOrWhiteSpace(s)));
        return new JsonObject
        {
            ["getraenke_artikel_id"] = id,
            ["name"] = name,
            ["hersteller"] = Json.Text(a["getraenke_marke"]),
            ["bestand"] = state.Collection(Bewegungen).Where(b => Json.Text(b["getraenke_artikel_id"]) == id).Sum(b => Dec(b["menge"])),
            ["minimum_bestand"] = Dec(a["minimum_bestand"]),
            ["no_sale"] = Json.Text(a["no_sale"]) == "true",
            ["vk_preis_effektiv"] = Dec(a["getraenke_vkpreis"]),
        };
    }

    private static void Move(ServerState state, string artikelId, decimal menge, string typ, JsonObject? details = null)
    {
        var move = details ?? new JsonObject();
        (move["getraenke_artikel_id"], move["menge"], move["bewegung_typ"], move["created_at"]) = (artikelId, menge, typ, DateTime.Now.ToString("s"));
        state.Collection(Bewegungen).Add(move);
    }

    private static List<JsonObject> Bilanz(ServerState state, JsonObject req)
    {
        // The PDF request may carry its fields under their C# names (reportType, dateFrom, dateTo) only.
        var typ = Json.Text(req["report_type"]) ?? Json.Text(req["reportType"]) ?? "lager_zeitraum";
        DateTime from = DateTime.TryParse(Json.Text(req["date_from"]) ?? Json.Text(req["dateFrom"]), out var f) ? f : DateTime.MinValue;
        DateTime to = (DateTime.TryParse(Json.Text(req["stichtag"]) ?? Json.Text(req["date_to"]) ?? Json.Text(req["dateTo"]), out var t) ? t : DateTime.Today).AddDays(1);
        var artikelId = Json.Text(req["artikel_id"]);
        lock (state.Gate)
        {
            JsonObject WithArtikel(JsonObject row, string? id)
            {
                var a = Find(state, Artikel, "getraenke_artikel_id", id);
                foreach (var field in new[] { "getraenke_marke", "getraenke_name", "getraenke_variante", "getraenke_groesse", "no_sale" }) row[field] = a?[field]?.DeepClone();
                return row;
            }
            if (typ is "kasse_journal" or "mitglied_journal")
            {
                var konten = state.Collection(Konten).Where(k => Json.Text(k["typ"]) == (typ == "kasse_journal" ? "kasse" : "mitglied")).Select(k => Json.Text(k["konto_id"])).ToHashSet();
                return state.Collection(Buchungen).Where(b => konten.Contains(Json.Text(b["konto_id"])) && Date(b) >= from && Date(b) < to).OrderBy(Date)
                    .Select(b => new JsonObject { ["created_at"] = Json.Text(b["created_at"]), ["bewegung_typ"] = Json.Text(b["typ"]), ["beschreibung"] = Json.Text(b["beschreibung"]), ["amount_eur"] = Dec(b["amount_eur"]) }).ToList();
            }
            var moves = state.Collection(Bewegungen).Where(b => (artikelId is null || Json.Text(b["getraenke_artikel_id"]) == artikelId) && Date(b) < to).ToList();
            if (typ == "lager_stichtag")
                return state.Collection(Artikel).Where(a => artikelId is null || Json.Text(a["getraenke_artikel_id"]) == artikelId).Select(a => WithArtikel(new JsonObject
                    { ["menge"] = moves.Where(b => Json.Text(b["getraenke_artikel_id"]) == Json.Text(a["getraenke_artikel_id"])).Sum(b => Dec(b["menge"])) }, Json.Text(a["getraenke_artikel_id"]))).ToList();
            moves = moves.Where(b => Date(b) >= from).ToList();
            if (typ is "lager_top_abgaenge" or "lager_top_zugaenge")
                return moves.Where(b => typ == "lager_top_zugaenge" ? Dec(b["menge"]) > 0 : Dec(b["menge"]) < 0).GroupBy(b => Json.Text(b["getraenke_artikel_id"]))
                    .Select(g => WithArtikel(new JsonObject { ["menge"] = Math.Abs(g.Sum(b => Dec(b["menge"]))) }, g.Key)).OrderByDescending(row => Dec(row["menge"])).ToList();
            return moves.OrderBy(Date).Select(b => WithArtikel((JsonObject)b.DeepClone(), Json.Text(b["getraenke_artikel_id"]))).ToList();
        }
    }


    /// <summary>The account of the cash box, or of one member, made on first use.</summary>
    private static string EnsureKonto(ServerState state, string typ, string? mitgliedId, string? name)
    {
        var konto = state.Collection(Konten).FirstOrDefault(k => Json.Text(k["typ"]) == typ && Json.Text(k["mitglied_id"]) == mitgliedId);
        if (konto is null)
            state.Collection(Konten).Add(konto = new JsonObject { ["konto_id"] = Guid.NewGuid().ToString("D"), ["typ"] = typ, ["mitglied_id"] = mitgliedId, ["name"] = name });
        return Json.Text(konto["konto_id"])!;
    }

    /// <summary>One journal entry: a row per account it moves, all under one journal id.</summary>
    private static string Book(ServerState state, string beschreibung, JsonObject meta, params (string Konto, decimal Amount, string Typ)[] rows)
    {
        var journalId = Guid.NewGuid().ToString("D");
        foreach (var (konto, amount, typ) in rows)
            state.Collection(Buchungen).Add(new JsonObject
            {
                ["journal_id"] = journalId, ["konto_id"] = konto, ["amount_eur"] = amount, ["typ"] = typ,
                ["beschreibung"] = beschreibung, ["created_at"] = DateTime.Now.ToString("s"), ["meta_json"] = meta.DeepClone(),
            });
        return journalId;
    }

    private static IEnumerable<JsonObject> Rows(ServerState state, string kontoId) => state.Collection(Buchungen).Where(b => Json.Text(b["konto_id"]) == kontoId);

    private static IResult SetIcon(ServerState state, string id, JsonObject fields)
    {
        lock (state.Gate)
        {
            var artikel = state.Collection(Artikel).FirstOrDefault(a => Json.Text(a["getraenke_artikel_id"]) == id);
            if (artikel is null) return Detail(404, "Artikel nicht gefunden.");
            foreach (var (key, value) in fields.ToList()) artikel[key] = value?.DeepClone();
            return Results.Json(artikel.DeepClone());
        }
    }

    private static JsonObject? Find(ServerState state, string route, string idField, string? id) =>
        state.Collection(route).FirstOrDefault(o => Json.Text(o[idField]) == id);

    private static DateTime Date(JsonObject b) => DateTime.TryParse(Json.Text(b["created_at"]), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : DateTime.MinValue;

    public static decimal Dec(JsonNode? node) => decimal.TryParse(Json.Text(node), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0m;

    private static IResult Detail(int status, string detail) => Results.Json(new { detail }, statusCode: status);
}
