/*
 * Loads a TypeScript data file shipped in the app package and pulls its id/label pairs out as
 * TaktikOptionItem entries. LoadIdLabelListAsync normalizes the stored path, gets alternative
 * spellings of it from BuildCandidates, and tries each in order until one yields non-blank text.
 * That text is scanned with ItemRegex rather than parsed, so only flat object literals are
 * understood.
 */
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using FireDB.Models;

namespace FireDB.Services;

public static class TaktikRepoOptionsLoader
{
    /// <summary>
    /// Each match runs from a { to the first } after it, and two lookaheads require a quoted id and
    /// a quoted label before that brace, in either order; { label: 'Pumpe', id: "P1" } gives Id P1
    /// and Label Pumpe.
    /// </summary>
    private static readonly Regex ItemRegex = new(
        // nimmt irgendeinen Block {...} und prüft auf id + label Felder
        @"\{(?=[^}]*\bid\s*:\s*[""'](?<id>[^""']+)[""'])(?=[^}]*\blabel\s*:\s*[""'](?<label>[^""']+)[""'])[^}]*\}",
        RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.Compiled
    );


    public static async Task<List<TaktikOptionItem>> LoadIdLabelListAsync(string rawPath)
    {
        // Blank input returns an empty list instead of throwing.
        if (string.IsNullOrWhiteSpace(rawPath))
            return new List<TaktikOptionItem>();

        // 1) normalisieren
        var normalized = rawPath.Trim().Replace("\\", "/").TrimStart('/');

        // 2) falls nur "data/..." gespeichert ist: automatisch Prefix reparieren
        if (normalized.StartsWith("data/", StringComparison.OrdinalIgnoreCase))
            normalized = "taktik/" + normalized;

        // 3) falls nur der Dateiname "*.ts" gespeichert ist (ohne Ordner):
        if (!normalized.Contains("/") && normalized.EndsWith(".ts", StringComparison.OrdinalIgnoreCase))
            normalized = "taktik/data/" + normalized;

        // For a stored "P1.ts" the steps above give "taktik/data/P1.ts", whose candidates are that
        // path, "Taktik/data/P1.ts", "Resources/Raw/taktik/data/P1.ts" and "data/P1.ts".
        var candidates = BuildCandidates(normalized);

        string? ts = null;
        Exception? last = null;

        foreach (var candidate in candidates)
        {
            try
            {
                using var s = await FileSystem.OpenAppPackageFileAsync(candidate);
                using var r = new StreamReader(s, System.Text.Encoding.UTF8);
                ts = await r.ReadToEndAsync();
                // A file that opens but reads as blank does not end the search; the next candidate
                // is tried.
                if (!string.IsNullOrWhiteSpace(ts))
                    break;
            }
            catch (Exception ex)
            {
                last = ex;
                // weiter zum nächsten Kandidaten
            }
        }

        if (string.IsNullOrWhiteSpace(ts))
        {
            // The message lists every path tried, and the inner exception is the last open error,
            // or null if the files only read as blank.
            throw new FileNotFoundException(
                "TaktikRepoOptionsLoader: Konnte TS-Datei nicht laden. Kandidaten:\n- " + string.Join("\n- ", candidates),
                rawPath,
                last
            );
        }

        var list = new List<TaktikOptionItem>();

        foreach (Match m in ItemRegex.Matches(ts))
        {
            var id = m.Groups["id"].Value.Trim();
            var label = m.Groups["label"].Value.Trim();

            // The groups cannot capture quotes but can capture only whitespace, which the trim
            // empties and this check drops.
            if (!string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(label))
                list.Add(new TaktikOptionItem { Id = id, Label = label });
        }

        return list;
    }

    private static List<string> BuildCandidates(string normalized)
    {
        // wir wollen echte P- oder C-Listen finden: typischerweise taktik/data/...
        var list = new List<string>();

        // Add strips leading slashes, unifies separators and skips repeats, so candidates stay
        // unique in insertion order.
        void Add(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return;
            s = s.Replace("\\", "/").TrimStart('/');

            if (!list.Contains(s))
                list.Add(s);
        }

        // 1) wie übergeben (best case)
        Add(normalized);

        // 2) Case-Varianten
        Add(normalized.Replace("taktik/", "Taktik/"));
        Add(normalized.Replace("taktik/", "taktik/"));

        // 3) falls es als Resource/Raw liegt
        Add("Resources/Raw/" + normalized);

        // 4) falls die Datei ohne "taktik/" Prefix liegt (z.B. data/P1.ts)
        if (normalized.StartsWith("taktik/data/", StringComparison.OrdinalIgnoreCase))
            Add(normalized.Substring("taktik/".Length));

        return list;
    }
}
