using System.Text.Json.Serialization;

namespace FireDB.Models.GetraenkeModels;

/// <summary>
/// An account of the drinks bookkeeping: the cash box (pseudo account) or a member's account.
/// </summary>
public sealed class GetraenkeKontoReadDto
{
    [JsonPropertyName("konto_id")]
    public string KontoId { get; set; } = "";
}

public sealed class GetraenkeSaldoReadDto
{
    [JsonPropertyName("saldo_eur")]
    public decimal SaldoEur { get; set; }
}

/// <summary>
/// One line of an account's journal; meta_json carries kind, rechnung_id, mitglied_id/name,
/// beschreibung and the booking date.
/// </summary>
public sealed class GetraenkeJournalZeileReadDto
{
    [JsonPropertyName("amount_eur")]
    public decimal AmountEur { get; set; }

    [JsonPropertyName("typ")]
    public string? Typ { get; set; }

    [JsonPropertyName("beschreibung")]
    public string? Beschreibung { get; set; }

    [JsonPropertyName("created_at")]
    public DateTime? CreatedAt { get; set; }

    [JsonPropertyName("meta_json")]
    public Dictionary<string, object?>? MetaJson { get; set; }
}

/// <summary>
/// Journal head of a booking.
/// </summary>
public sealed class GetraenkeJournalReadDto
{
    [JsonPropertyName("journal_id")]
    public string JournalId { get; set; } = "";
}

/// <summary>
/// What a booking returns: the journal written for it.
/// </summary>
public sealed class GetraenkeJournalDetailReadDto
{
    [JsonPropertyName("journal")]
    public GetraenkeJournalReadDto? Journal { get; set; }
}

public sealed class GetraenkeKasseInitRequestDto
{
    [JsonPropertyName("opening_balance_eur")]
    public decimal OpeningBalanceEur { get; set; }
}

/// <summary>
/// Cash deposit or withdrawal; the route decides the direction.
/// </summary>
public sealed class GetraenkeKasseBuchungCreateDto
{
    [JsonPropertyName("amount_eur")]
    public decimal AmountEur { get; set; }

    [JsonPropertyName("beschreibung")]
    public string? Beschreibung { get; set; }
}

/// <summary>
/// A member's consumption booked against the cash box (member debit, cash credit).
/// </summary>
public sealed class GetraenkeVerbrauchBuchungCreateDto
{
    public string MitgliedId { get; set; } = "";
    public string GetraenkeArtikelId { get; set; } = "";
    public decimal Menge { get; set; }
    public decimal VkPreisEur { get; set; }
    public DateTime VerbrauchDatum { get; set; }
    public string? Beschreibung { get; set; }
}

/// <summary>
/// A deposit onto a member's account.
/// </summary>
public sealed class GetraenkeEinzahlungCreateDto
{
    [JsonPropertyName("mitglied_id")]
    public string MitgliedId { get; set; } = "";

    [JsonPropertyName("betrag_eur")]
    public decimal BetragEur { get; set; }

    [JsonPropertyName("beschreibung")]
    public string? Beschreibung { get; set; }
}

/// <summary>
/// A sale to one member in one request.
/// </summary>
public sealed class GetraenkeCheckoutCreateDto
{
    [JsonPropertyName("mitglied_id")]
    public string MitgliedId { get; set; } = "";

    [JsonPropertyName("mitglied_name")]
    public string? MitgliedName { get; set; }

    [JsonPropertyName("beschreibung")]
    public string? Beschreibung { get; set; }

    [JsonPropertyName("verkauf_datum")]
    public DateOnly? VerkaufDatum { get; set; }

    [JsonPropertyName("positionen")]
    public List<GetraenkeCheckoutPosCreateDto> Positionen { get; set; } = new();
}

public sealed class GetraenkeCheckoutPosCreateDto
{
    [JsonPropertyName("artikel_id")]
    public string ArtikelId { get; set; } = "";

    [JsonPropertyName("menge")]
    public int Menge { get; set; }
}

public sealed class GetraenkeCheckoutResultDto
{
    [JsonPropertyName("verkauf_id")]
    public string VerkaufId { get; set; } = "";

    [JsonPropertyName("journal_id")]
    public string? JournalId { get; set; }

    [JsonPropertyName("total_eur")]
    public decimal TotalEur { get; set; }
}
