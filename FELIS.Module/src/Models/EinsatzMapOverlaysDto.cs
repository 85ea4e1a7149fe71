/*
 * Map overlay payload: a list that starts empty, each entry a point placed by lat and lon.
 */
namespace FELIS.Module.Models;

public sealed class EinsatzMapOverlaysDto
{
    public List<MapOverlayDto> overlays { get; set; } = new();
}

public sealed class MapOverlayDto
{
    /// <summary>
    /// Every field but the coordinates may be null; lat and lon read 0 when not set.
    /// </summary>
    public string? id { get; set; }
    public string? kind { get; set; }
    public string? iconKey { get; set; }
    public string? text { get; set; }
    public double lat { get; set; }
    public double lon { get; set; }
}
