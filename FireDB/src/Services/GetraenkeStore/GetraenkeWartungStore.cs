namespace FireDB.Services.GetraenkeStore;

/// <summary>
/// Maintenance of the drinks data: the hard reset of orders and invoices (tables and sequences).
/// </summary>
public sealed class GetraenkeWartungStore
{
    private readonly HttpClient _api;

    private const string ResetPath = "getraenke/wartung/reset_bestellungen_rechnungen";

    public GetraenkeWartungStore(HttpClient api)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
    }

    public async Task ResetBestellungenUndRechnungenAsync()
    {
        // The reset takes no body. Success is judged by the status alone, and nothing is read
        // back.
        using var resp = await _api.PostAsync(ResetPath, content: null);
        if (!resp.IsSuccessStatusCode)
        {
            string body = "";
            // The body is added to the message only when it could be read and is not blank.
            try { body = await resp.Content.ReadAsStringAsync(); } catch { }
            throw new HttpRequestException(
                $"POST {ResetPath} -> {(int)resp.StatusCode} {resp.ReasonPhrase}" +
                (string.IsNullOrWhiteSpace(body) ? "" : $" | Body: {body}"));
        }
    }
}
