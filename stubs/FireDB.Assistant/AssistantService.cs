// Stand-in for the local assistant service (127.0.0.1:8765), which is an outside program: the routes
// the app calls, on loopback, with what it is sent kept in memory. No language model is behind it: a
// text turn is answered by a matching fast-path rule or by a stand-in's line made from the text and
// the context the app last published; a knowledge query finds the query's words in the uploaded
// documents. Tests start it in their own process through StartAsync; Program.cs is its start command.
using System.Net;
using System.Text.Json.Nodes;

namespace FireDB.Assistant;

public sealed class AssistantService : IAsyncDisposable
{
    private AssistantService(WebApplication app, int port) { App = app; Port = port; }

    public WebApplication App { get; }
    public int Port { get; }

    /// <summary>The client context last published (knowledge/context).</summary>
    public JsonObject? Context { get; private set; }
    public JsonObject? ProjectManifest { get; private set; }
    /// <summary>The fast-path rules document ({version, rules}) as last saved.</summary>
    public JsonObject FastPathRules { get; private set; } = new() { ["version"] = 1, ["rules"] = new JsonArray() };
    public int FastPathReloads { get; private set; }
    public JsonObject VoiceConfig { get; private set; } = new();
    public bool WakewordRunning { get; private set; }
    public List<JsonObject> Documents { get; } = [];
    /// <summary>The action builder's rules, one per rule_id (saving under the same id replaces it).</summary>
    public List<JsonObject> ActionRules { get; } = [];
    /// <summary>Each text turn: the text and the answer.</summary>
    public List<(string Text, string Answer)> Turns { get; } = [];

    private string _voiceState = "idle";
    private string? _lastRoute, _lastRouteDetail;
    private readonly DateTime _startedUtc = DateTime.UtcNow;

    public static async Task<AssistantService> StartAsync(int port = 8765)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
        var app = builder.Build();
        var service = new AssistantService(app, port);
        service.Map(app);
        await app.StartAsync();
        return service;
    }

    private void Map(WebApplication app)
    {
        app.MapGet("/health", () => new { status = "ok", service = "assistant-stand-in" });
        app.MapGet("/status", Status);
        app.MapPost("/knowledge/context", (JsonObject body) => { Context = body; return new { ok = true }; });
        app.MapPost("/knowledge/project-manifest", (JsonObject body) => { ProjectManifest = body; return new { ok = true }; });
        app.MapPost("/knowledge/query", (JsonObject body) => Query(body));

        app.MapGet("/knowledge/status", () => new { internal_document_count = Documents.Count, external_source_count = 0, app_workflow_count = 0 });
        app.MapGet("/knowledge/internal-documents", () => Documents);
        app.MapGet("/knowledge/external-sources", () => Array.Empty<object>());
        app.MapGet("/knowledge/app-workflows", () => Array.Empty<object>());
        app.MapPost("/knowledge/internal-documents", async (IFormFile file) =>
        {
            using var reader = new StreamReader(file.OpenReadStream());
            var document = new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString("N"), ["filename"] = file.FileName, ["size_bytes"] = file.Length,
                ["status"] = "indexiert", ["created_utc"] = DateTime.UtcNow.ToString("O"), ["text"] = (await reader.ReadToEndAsync()).Replace("\r\n", "\n"),
            };
            Documents.Add(document);
            return document;
        }).DisableAntiforgery();
        app.MapDelete("/knowledge/internal-documents/{id}", (string id) =>
            Documents.RemoveAll(d => d["id"]?.ToString() == id) > 0 ? Results.Ok(new { ok = true }) : Results.NotFound(new { detail = "Dokument nicht gefunden." }));
        app.MapPost("/knowledge/internal-documents/reindex", () => new
        {
            ok = true, documents_total = Documents.Count, documents_reindexed = Documents.Count, documents_failed = 0,
            chunks_total = Documents.Sum(d => Chunks(d).Length),
        });

        app.MapPost("/voice/test/manual-turn", (JsonObject body) => Turn(body["text"]?.GetValue<string>()));
        app.MapPost("/voice/wakeword/start", () => SetWakeword(true));
        app.MapPost("/voice/wakeword/stop", () => SetWakeword(false));
        app.MapGet("/voice/runtime-config", () => new { success = true, config_path = "memory", config = VoiceConfig.Count == 0 ? null : VoiceConfig });
        app.MapPost("/voice/runtime-config", (JsonObject body) =>
        {
            VoiceConfig = body["config"] as JsonObject ?? body;
            return new { success = true, message = "Voice-Konfiguration gespeichert.", config_path = "memory", config = VoiceConfig };
        });

        // No speech engines or runtime assets are behind the stand-in.
        app.MapGet("/runtime-assets/status", () => new { all_required_assets_present = false, assets = Array.Empty<object>() });
        app.MapGet("/python-dependencies/status", () => new { all_required_installed = false, dependencies = Array.Empty<object>() });

        app.MapGet("/fast-path/rules", () => new { success = true, config_path = "memory", document = FastPathRules });
        app.MapPost("/fast-path/rules", (JsonObject body) =>
        {
            FastPathRules = body["document"] as JsonObject ?? body;
            return new { success = true, message = $"{Rules().Count()} Regeln gespeichert.", config_path = "memory", document = FastPathRules };
        });
        app.MapPost("/fast-path/reload", () =>
        {
            FastPathReloads++;
            return new { success = true, message = $"{Rules().Count()} Regeln geladen.", config_path = "memory", document = FastPathRules };
        });

        app.MapGet("/action-builder/rules", () => new { success = true, config_path = "memory", rules = ActionRules });
        app.MapPost("/action-builder/rules", (JsonObject rule) =>
        {
            if (string.IsNullOrWhiteSpace(rule["rule_id"]?.ToString()))
                return Results.BadRequest(new { success = false, message = "rule_id fehlt." });
            ActionRules.RemoveAll(r => r["rule_id"]?.ToString() == rule["rule_id"]!.ToString());
            ActionRules.Add(rule);
            return Results.Ok(new { success = true, message = "Regel gespeichert.", rules = ActionRules });
        });
    }

    private object Status() => new
    {
        status = "ok",
        service = "assistant-stand-in",
        assistant_ready = true,
        config_loaded = true,
        started_at_utc = _startedUtc.ToString("O"),
        voice_enabled = WakewordRunning,
        voice_state = _voiceState,
        wakeword_keyword = VoiceConfig["wakeword"]?.ToString(),
        last_transcript = Turns.LastOrDefault().Text,
        last_assistant_text = Turns.LastOrDefault().Answer,
        last_voice_route = _lastRoute,
        last_voice_route_detail = _lastRouteDetail,
    };

    private IEnumerable<JsonObject> Rules() => (FastPathRules["rules"] as JsonArray ?? []).OfType<JsonObject>();

    /// <summary>
    /// A text turn: the first enabled fast-path rule one of whose patterns the text holds names its
    /// tool; otherwise the stand-in answers with the text and the view the app last reported.
    /// </summary>
    private object Turn(string? text)
    {
        text = text?.Trim();
        if (string.IsNullOrEmpty(text))
            return Results.BadRequest(new { success = false, message = "Kein Text." });
        var rule = Rules().FirstOrDefault(r => r["enabled"]?.GetValue<bool>() != false
            && (r["patterns"] as JsonArray ?? []).Any(p => p?.ToString() is { Length: > 0 } pattern && text.Contains(pattern, StringComparison.OrdinalIgnoreCase)));
        string answer;
        if (rule is not null)
        {
            (_lastRoute, _lastRouteDetail) = ("fast_path", rule["id"]?.ToString());
            answer = $"Stand-in: Regel '{rule["display_name"] ?? rule["id"]}' ruft {rule["tool_name"]} auf.";
        }
        else
        {
            (_lastRoute, _lastRouteDetail) = ("llm", "stand-in");
            var view = Context?["currentViewTitle"]?.ToString() ?? "unbekannt";
            answer = $"Stand-in-Antwort auf \"{text}\" (Ansicht: {view}).";
        }
        Turns.Add((text, answer));
        return new { success = true, message = "Turn ausgeführt.", transcript = text, assistant_text = answer, voice_state = _voiceState };
    }

    private object SetWakeword(bool running)
    {
        WakewordRunning = running;
        _voiceState = running ? "wakeword_listening" : "idle";
        return new { success = true, message = running ? "Wakeword gestartet." : "Wakeword gestoppt.", voice_state = _voiceState };
    }

    /// <summary>The documents' paragraphs scored by how many of the query's words they hold.</summary>
    private object Query(JsonObject body)
    {
        var query = body["query"]?.ToString() ?? "";
        var words = query.ToLowerInvariant().Split([' ', '?', '!', '.', ','], StringSplitOptions.RemoveEmptyEntries).Where(w => w.Length > 2).ToArray();
        var max = (int?)body["maxHits"] ?? 3;
        var hits = Documents
            .SelectMany(d => Chunks(d).Select((chunk, index) => (Doc: d, Chunk: chunk, Index: index, Score: words.Count(w => chunk.Contains(w, StringComparison.OrdinalIgnoreCase)))))
            .Where(h => h.Score > 0)
            .OrderByDescending(h => h.Score)
            .Take(max)
            .ToList();
        var best = hits.FirstOrDefault();
        return new
        {
            chosen_space = body["preferred_space"]?.ToString() ?? "project",
            answer_text = best.Doc is null ? $"Stand-in: keine Fundstelle für \"{query}\"." : best.Chunk,
            source_label = best.Doc is null ? null : "internes Dokument",
            source_document = best.Doc?["filename"]?.ToString(),
            source_chunk_index = best.Doc is null ? (int?)null : best.Index,
            hits = hits.Select(h => new { source_id = h.Doc["id"]?.ToString(), title = h.Doc["filename"]?.ToString(), snippet = h.Chunk, score = (double)h.Score }),
        };
    }

    /// <summary>A document's paragraphs (split at blank lines).</summary>
    private static string[] Chunks(JsonObject document)
        => (document["text"]?.ToString() ?? "").Split("\n\n", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    public async ValueTask DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
    }
}
