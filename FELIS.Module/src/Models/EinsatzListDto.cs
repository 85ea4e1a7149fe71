/*
 * Row model for an Einsatz list: id and number, start date, start time, address parts, and three
 * action flags that share their names with the action fields of FelisEinsatzReadDto.
 */
namespace FELIS.Module.Models;

public sealed class EinsatzListDto
{
    public string? EinsatzId { get; set; }
    public string? Einsatznummer { get; set; }

    public DateTime? Einsatzstartdatum { get; set; }
    /// <summary>
    /// The start time is a plain string kept apart from the date, so nothing here parses it.
    /// </summary>
    public string? Einsatzstartuhrzeit { get; set; }

    public string? Einsatzschadenart { get; set; }
    public string? Einsatzstrasse { get; set; }
    public string? Einsatzpostleitzahl { get; set; }
    public string? Einsatzort { get; set; }

    public bool ActionAStarted
    {
        get;
        set;
    }

    public bool ActionBStatus4Seen
    {
        get;
        set;
    }

    public bool ActionCCompleted
    {
        get;
        set;
    }
}
