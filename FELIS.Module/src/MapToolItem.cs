namespace FELIS.Module;

/// <summary>
/// One entry of the map tool palette: a fixed symbol, a DV 102 sign or an active vehicle. The
/// vehicle fields stay null for symbols.
/// </summary>
public sealed class MapToolItem
{
    public FelisMainPage.ToolCategory Category { get; init; }
    public string Title { get; init; } = "";
    public string IconKey { get; init; } = "";
    public string IconSource { get; init; } = "";
    public double Size { get; init; } = 1.0;
    public string? FahrzeugId { get; init; }
    public string? FahrzeugKennung { get; init; }
    public string? FahrzeugTyp { get; init; }
}
