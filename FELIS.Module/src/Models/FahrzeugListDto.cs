/*
 * Fahrzeug list row whose strings start empty and whose FahrzeugAktiv starts true; FmsStatus stays
 * null when no value is given.
 */
namespace FELIS.Module.Models;

public sealed class FahrzeugListDto
{
    public string FahrzeugId { get; set; } = "";
    public string FahrzeugKennung { get; set; } = "";
    public string FahrzeugTyp { get; set; } = "";
    public bool FahrzeugAktiv { get; set; } = true;
    public int? FmsStatus { get; set; }
}
