/*
 * Init-only row holding an organisation name and three optional group text fields.
 */
namespace FireDB.Models;

public sealed class Set_FunkUndEinsatzRow
{
    public string? org_name { get; init; }
    public string? gruppe_kz { get; init; }
    public string? gruppe { get; init; }
    public string? gruppe_full { get; init; }
}
