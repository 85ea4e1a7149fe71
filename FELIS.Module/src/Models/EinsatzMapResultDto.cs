/*
 * Map lookup result: found flag, lat and lon, display name, the address query sent and a reason
 * text.
 */
namespace FELIS.Module.Models;

public sealed class EinsatzMapResultDto
{
    public bool found { get; set; }
    public double lat { get; set; }
    public double lon { get; set; }
    public string? display_name { get; set; }
    public string? address_query { get; set; }
    public string? reason { get; set; }
}
