/*
 * Journal shapes: one read model for events tied to an einsatznummer, plus create bodies for a
 * manual note, an ELW entry and a Rueckmeldung. The note and Rueckmeldung bodies carry only a
 * message.
 */
using System;
using System.Collections.Generic;

namespace FELIS.Module.Models;

public sealed class FelisJournalEventReadDto
{
    public string id { get; set; } = "";
    public string einsatznummer { get; set; } = "";

    public DateTime event_utc { get; set; }

    public string kind { get; set; } = "";
    public string message { get; set; } = "";

    /// <summary>
    /// Metadata arrives as a dictionary whose values stay untyped objects, and the whole field may
    /// be null.
    /// </summary>
    public Dictionary<string, object?>? meta_json { get; set; }

    public string? source { get; set; }
}

public sealed class FelisJournalManualNoteCreateDto
{
    public string message { get; set; } = "";
}

public sealed class FelisJournalElwCreateDto
{
    /// <summary>
    /// The two ELW role strings start empty, while funker, melder and standort_elw may stay null.
    /// </summary>
    public string elw_fuehrungsassistent { get; set; } = "";
    public string elw_maschinist { get; set; } = "";

    public string? funker { get; set; }
    public string? melder { get; set; }
    public string? standort_elw { get; set; }
}

public sealed class FelisJournalRueckmeldungCreateDto
{
    public string message { get; set; } = "";
}
