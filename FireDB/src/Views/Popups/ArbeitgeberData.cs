/*
 * Immutable record of four optional fields, with the postal code as an integer.
 */
namespace FireDB.Views.Popups
{
    public sealed record ArbeitgeberData(
        string? Name,
        string? Strasse,
        int? Plz,
        string? Ort
    );
}
