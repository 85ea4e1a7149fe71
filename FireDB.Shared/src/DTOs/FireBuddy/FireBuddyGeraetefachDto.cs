/*
 * Immutable carriers for one equipment compartment of a vehicle and the items inside it; without
 * attributes, JSON names follow the serializer options.
 */
namespace FireDB.Shared.DTOs.FireBuddy;

public sealed class FireBuddyGeraetefachDto
{
    public string GeraetefachId { get; init; } = string.Empty;
    public string FahrzeugId { get; init; } = string.Empty;
    public string? Fachnummer { get; init; }
    public string? Fachname { get; init; }
    public string? Position { get; init; }
    public string? Beschreibung { get; init; }
    /// <summary>
    /// Starts as an empty array, so a compartment with no items can be enumerated without a null
    /// check unless null is set explicitly.
    /// </summary>
    public IReadOnlyList<FireBuddyGeraetefachItemDto> Items { get; init; } = Array.Empty<FireBuddyGeraetefachItemDto>();
}

public sealed class FireBuddyGeraetefachItemDto
{
    public string ItemId { get; init; } = string.Empty;
    public string Bezeichnung { get; init; } = string.Empty;
    public int Anzahl { get; init; }
    /// <summary>
    /// Nullable, so a missing target quantity stays distinct from a target of 0, unlike Anzahl.
    /// </summary>
    public int? Sollmenge { get; init; }
    public string? Status { get; init; }
    public string? Hinweis { get; init; }
    public string? Freitext { get; init; }
}
