/*
 * Data shape pairing a numeric group id with an optional group name.
 */
namespace FireDB.Models;

public sealed record FunkmelderGruppeReadDto
{
    public int gruppe_id { get; set; }
    public string? gruppe_name { get; set; }
}
