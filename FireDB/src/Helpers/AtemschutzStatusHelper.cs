/*
 * Treats a blank assignment value as 'pool' and maps component ids to the pageraet_id of the PA
 * record that references them.
 */
using FireDB.Models.AtemschutzModels;

namespace FireDB.Helpers;

public static class AtemschutzStatusHelper
{
    public static string NormalizeAssignment(string? value)
    {
        var v = (value ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(v) ? "pool" : v;
    }

    /// <summary>
    /// Compares without regard to case, so null, whitespace and 'Pool' all count as pool.
    /// </summary>
    public static bool IsPool(string? value)
        => string.Equals(NormalizeAssignment(value), "pool", StringComparison.OrdinalIgnoreCase);

    public static Dictionary<string, string> BuildComponentToPaMap(
        IEnumerable<PAGeraeteReadDto> paList,
        Func<PAGeraeteReadDto, string?> componentIdSelector)
    {
        // Records with a blank pageraet_id or a blank component id are skipped. Ids are trimmed
        // and keys compare without regard to case, so if two records name 'F1' and 'f1' the first
        // in list order wins instead of ToDictionary throwing.
        return paList
            .Where(p => !string.IsNullOrWhiteSpace(p.pageraet_id))
            .Select(p => new
            {
                ComponentId = (componentIdSelector(p) ?? string.Empty).Trim(),
                PaId = (p.pageraet_id ?? string.Empty).Trim()
            })
            .Where(x => !string.IsNullOrWhiteSpace(x.ComponentId) && !string.IsNullOrWhiteSpace(x.PaId))
            .GroupBy(x => x.ComponentId, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().PaId, StringComparer.OrdinalIgnoreCase);
    }
}
