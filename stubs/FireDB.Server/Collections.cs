// Stand-in for the FireDB server: the table of plain collections the app's stores and API clients
// call (route, id field, id kind; one line each) and the one generic set of handlers serving them
// on JSON objects in memory: list (query fields filter), get, create with a new id, update, patch, delete.
using System.Text.Json.Nodes;

namespace FireDB.Server;

public enum IdKind { Text, Int, Uuid }

public sealed record CollectionInfo(string Route, string IdField, IdKind Kind);

public static class Collections
{
    public static readonly CollectionInfo[] Table =
    [
        new("einsatz", "einsatz_id", IdKind.Uuid),
        new("dienst", "dienst_id", IdKind.Uuid),
        new("fahrzeug", "fahrzeug_id", IdKind.Uuid),
        new("einsatzbericht", "einsatzbericht_id", IdKind.Uuid),
        new("einsatzberichttext", "einsatzberichttext_id", IdKind.Uuid),
        new("mitglied-quavivel", "mitglied_id", IdKind.Uuid),
        new("mitglied_gruppen", "gruppe_id", IdKind.Text),
        new("ortswehr", "ortswehr_id", IdKind.Text),
        new("flasche", "flasche_id", IdKind.Text),
        new("pa_geraet", "pageraet_id", IdKind.Text),
        new("pamaske", "pa_maske_id", IdKind.Text),
        new("lungenautomat", "lungenautomat_id", IdKind.Text),
        new("grundgeraet", "grundgeraet_id", IdKind.Text),
        new("nutzung_pa_geraet", "nutzung_pa_geraet_id", IdKind.Int),
        new("koatex_doku", "koatex_id", IdKind.Text),
        new("funkmelder", "funkmelder_id", IdKind.Text),
        new("beladung/items", "beladung_id", IdKind.Uuid),
        new("waschmaschine", "waesche_id", IdKind.Text),
        new("taktikzeichen", "taktik_zeichen_id", IdKind.Uuid),
        new("telefonie/devices", "device_id", IdKind.Uuid),
        new("items", "item_id", IdKind.Text),
        new("ausruestung", "ausruestung_id", IdKind.Text),
        new("ausruestung/katalog", "katalog_id", IdKind.Int),
        new("schutz/katalog", "katalog_id", IdKind.Int),
        new("schutz/helm", "schutz_id", IdKind.Text),
        new("schutz/jacke", "schutz_id", IdKind.Text),
        new("schutz/hose", "schutz_id", IdKind.Text),
        new("schutz/stiefel", "schutz_id", IdKind.Text),
        new("schutz/handschuhe_th", "schutz_id", IdKind.Text),
        new("schutz/handschuhe_pa", "schutz_id", IdKind.Text),
        new("uniform/muetze", "uniform_id", IdKind.Text),
        new("uniform/dienstgrad", "uniform_id", IdKind.Text),
        new("uniform/jacke", "uniform_id", IdKind.Text),
        new("uniform/hemd", "uniform_id", IdKind.Text),
        new("uniform/hose", "uniform_id", IdKind.Text),
        new("uniform/handschuhe", "uniform_id", IdKind.Text),
        new("uniform/schuhe", "uniform_id", IdKind.Text),
        new("dienstkleidung/muetze", "dienstkleidung_id", IdKind.Text),
        new("dienstkleidung/dienstgrad", "dienstkleidung_id", IdKind.Text),
        new("dienstkleidung/jacke", "dienstkleidung_id", IdKind.Text),
        new("dienstkleidung/hemd", "dienstkleidung_id", IdKind.Text),
        new("dienstkleidung/hose", "dienstkleidung_id", IdKind.Text),
        new("dienstkleidung/handschuhe", "dienstkleidung_id", IdKind.Text),
        new("dienstkleidung/schuhe", "dienstkleidung_id", IdKind.Text),
        new("getraenke/artikel", "getraenke_artikel_id", IdKind.Text),
        new("getraenke/lieferanten", "getraenke_lieferid", IdKind.Text),
        new("getraenke/bestellungen", "bestellung_id", IdKind.Text),
        new("getraenke/rechnungen", "rechnung_id", IdKind.Text),
        new("dokumente", "dokument_id", IdKind.Text),
        new("dokumente/typen", "typ_id", IdKind.Text),
        new("dokumente/vorlagen", "vorlage_id", IdKind.Text),
        new("jf-dienst/dienste", "dienst_id", IdKind.Text),
        new("jf-dienst/lehrgaenge", "lehrgang_id", IdKind.Text),
        new("jf-dienst/veranstaltungen", "veranstaltung_id", IdKind.Text),
        new("material-verleih/gegenstaende", "gegenstand_id", IdKind.Text),
        new("material-verleih/ausleihen", "ausleihe_id", IdKind.Text),
        new("abteilunginfo/rules", "id", IdKind.Int),
        new("journal/entries", "journal_id", IdKind.Uuid),
        new("rote-seiten/bereiche", "bereich_id", IdKind.Uuid),
        new("rote-seiten/kontakte", "kontakt_id", IdKind.Uuid),
        new("brandschutzerziehung/erzieher", "mitglied_id", IdKind.Uuid),
        new("brandschutzerziehung/veranstaltungen", "veranstaltung_id", IdKind.Uuid),
        new("brandschutzerziehung/unterlagen", "unterlage_id", IdKind.Uuid),
        new("brandschutzerziehung/unterlagen-bewegungen", "bewegung_id", IdKind.Uuid),
        new("brandschutzerziehung/fahrzeug-reservierungen", "reservierung_id", IdKind.Uuid),
        new("api/v1/mobile/firebuddy/device/pending", "deviceId", IdKind.Text),
        new("api/v1/media-portal/publications", "id", IdKind.Uuid),
        new("api/v1/platform/building-plans", "buildingPlanId", IdKind.Uuid),
        new("api/v1/access/roles", "roleId", IdKind.Text),
        new("api/v1/access/policies", "targetId", IdKind.Text),
        new("api/v1/access/audit", "eventId", IdKind.Uuid),
        new("api/v1/access/function-area/catalog", "navigationId", IdKind.Text),
        new("api/v1/access/function-area/roles", "roleId", IdKind.Text),
        new("api/v1/access/role-assignments", "assignmentId", IdKind.Uuid),
        new("funkmelder-gruppen", "gruppe_id", IdKind.Uuid),
        new("jf-dienst/material-ausleihen", "ausleihe_id", IdKind.Uuid),
        new("jf-dienst/dienst-material-ausleihen", "ausleihe_id", IdKind.Uuid),
        new("jf-dienst/lehrgang-material-ausleihen", "ausleihe_id", IdKind.Uuid),
        new("jf-dienst/fahrzeug-reservierungen", "reservierung_id", IdKind.Uuid),
        new("jf-dienst/dienst-fahrzeug-reservierungen", "reservierung_id", IdKind.Uuid),
        new("jf-dienst/lehrgang-fahrzeug-reservierungen", "reservierung_id", IdKind.Uuid),
        new("api/v1/access/role-permissions", "grantId", IdKind.Uuid),
        new("mitglied-quavivel/catalog/qualifications", "id", IdKind.Uuid),
        new("mitglied-quavivel/catalog/functions", "id", IdKind.Uuid),
    ];

    /// <summary>Query fields that page a list instead of filtering it; active_only=true keeps the objects not archived; own (the caller's own shift calendars) keeps all here; q keeps the objects holding each of its words.</summary>
    private static readonly HashSet<string> PagingFields = new(StringComparer.OrdinalIgnoreCase) { "limit", "offset", "active_only", "own", "q" };

    public static void MapCollections(this IEndpointRouteBuilder api, ServerState state)
    {
        foreach (var c in Table)
        {
            var route = "/" + c.Route;
            api.MapGet(route, (HttpRequest r) => Results.Json(List(state, c, r.Query)));
            api.MapGet(route + "/{id}", (string id) => Find(state, c, id) is { } o ? Results.Json(o) : Results.NotFound());
            api.MapPost(route, async (HttpRequest r) => Results.Json(Create(state, c, await Json.ReadObjectAsync(r)), statusCode: 201));
            api.MapPut(route + "/{id}", async (string id, HttpRequest r) => Update(state, c, id, await Json.ReadObjectAsync(r), replace: true));
            api.MapPatch(route + "/{id}", async (string id, HttpRequest r) => Update(state, c, id, await Json.ReadObjectAsync(r), replace: false));
            api.MapDelete(route + "/{id}", (string id) => Delete(state, c, id) ? Results.NoContent() : Results.NotFound());
        }
    }

    public static List<JsonObject> List(ServerState state, CollectionInfo c, IQueryCollection query)
    {
        IEnumerable<JsonObject> items;
        lock (state.Gate) items = state.Collection(c.Route).Select(o => (JsonObject)o.DeepClone()).ToList();
        foreach (var (field, value) in query.Where(q => !PagingFields.Contains(q.Key)))
            items = items.Where(o => string.Equals(Json.Text(o[field]), value.ToString(), StringComparison.OrdinalIgnoreCase));
        if (query["active_only"] == "true") items = items.Where(o => Json.Text(o["isArchived"]) != "true");
        foreach (var word in query["q"].ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries))
            items = items.Where(o => o.Any(p => Json.Text(p.Value)?.Contains(word, StringComparison.OrdinalIgnoreCase) == true));
        if (int.TryParse(query["offset"], out var offset)) items = items.Skip(offset);
        if (int.TryParse(query["limit"], out var limit)) items = items.Take(limit);
        return items.ToList();
    }

    public static JsonObject? Find(ServerState state, CollectionInfo c, string id)
    {
        lock (state.Gate)
            return (JsonObject?)state.Collection(c.Route).FirstOrDefault(o => IdOf(c, o) == id)?.DeepClone();
    }

    /// <summary>Keeps an id the client chose; otherwise gives the next one of the collection's kind.</summary>
    public static JsonObject Create(ServerState state, CollectionInfo c, JsonObject body)
    {
        lock (state.Gate)
        {
            var list = state.Collection(c.Route);
            if (string.IsNullOrWhiteSpace(Json.Text(body[c.IdField])) || Json.Text(body[c.IdField]) == "0")
                body[c.IdField] = c.Kind switch
                {
                    IdKind.Uuid => JsonValue.Create(Guid.NewGuid().ToString("D")),
                    IdKind.Int => JsonValue.Create(NextNumber(c, list)),
                    _ => JsonValue.Create(NextNumber(c, list).ToString()),
                };
            body["created_at"] ??= DateTime.UtcNow;
            list.Add(body);
            return (JsonObject)body.DeepClone();
        }
    }

    /// <summary>PUT replaces the object's fields, PATCH merges the given ones; the id stays.</summary>
    public static IResult Update(ServerState state, CollectionInfo c, string id, JsonObject body, bool replace)
    {
        lock (state.Gate)
        {
            var list = state.Collection(c.Route);
            var index = list.FindIndex(o => IdOf(c, o) == id);
            if (index < 0) return Results.NotFound();
            var target = replace ? new JsonObject { [c.IdField] = list[index][c.IdField]?.DeepClone(), ["created_at"] = list[index]["created_at"]?.DeepClone() } : list[index];
            foreach (var (key, value) in body.ToList())
                if (!string.Equals(key, c.IdField, StringComparison.OrdinalIgnoreCase))
                    target[key] = value?.DeepClone();
            list[index] = target;
            return Results.Json(target.DeepClone());
        }
    }

    public static bool Delete(ServerState state, CollectionInfo c, string id)
    {
        lock (state.Gate) return state.Collection(c.Route).RemoveAll(o => IdOf(c, o) == id) > 0;
    }

    public static int NextNumber(CollectionInfo c, List<JsonObject> list)
        => list.Select(o => int.TryParse(IdOf(c, o), out var n) ? n : 0).DefaultIfEmpty(0).Max() + 1;

    public static CollectionInfo Info(string route) => Table.First(t => t.Route == route);

    private static string? IdOf(CollectionInfo c, JsonObject o) => Json.Text(o[c.IdField]);
}
