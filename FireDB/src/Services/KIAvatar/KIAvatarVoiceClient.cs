namespace FireDB.Services.KIAvatar;

/// <summary>
/// Zentrale HTTP-Abstraktion für die lokalen Python-Services.
/// Diese Klasse sammelt alle Voice-Endpunkte, damit UI, Avatar und Services
/// nicht mehrfach im Code herumwerkeln.
/// </summary>
public sealed class KIAvatarVoiceClient
{
    /// <summary>
    /// Every call passes its own timeout: 10 s for reads, 15 s for saving the config, 20 s for
    /// wakeword start/stop, and 60 s for the test turns and speech, which cover a whole round trip.
    /// </summary>
    private readonly KIAvatarAssistantHttpClient _http;

    public KIAvatarVoiceClient(KIAvatarAssistantHttpClient http)
    {
        _http = http;
    }

    /// <summary>
    /// Liest den Python-Statusendpunkt.
    /// </summary>
    public Task<T?> GetStatusAsync<T>(
        string baseUrl,
        CancellationToken cancellationToken = default)
    {
        // T is whatever shape the caller wants the status deserialized into; the nullable return
        // allows a missing or empty result.
        return _http.GetJsonAsync<T>(
            baseUrl,
            "/status",
            TimeSpan.FromSeconds(10),
            cancellationToken);
    }

    /// <summary>
    /// Liest die aktuell gespeicherte Voice-Runtime-Konfiguration aus Python.
    /// </summary>
    public Task<T?> GetRuntimeConfigAsync<T>(
        string baseUrl,
        CancellationToken cancellationToken = default)
    {
        return _http.GetJsonAsync<T>(
            baseUrl,
            "/voice/runtime-config",
            TimeSpan.FromSeconds(10),
            cancellationToken);
    }

    /// <summary>
    /// Übergibt ein Runtime-Config-Objekt an Python.
    /// Das Objekt wird bewusst als object übergeben, damit das Frontend nicht
    /// hart gekoppelt wird.
    /// </summary>
    public Task<T?> SaveRuntimeConfigAsync<T>(
        string baseUrl,
        object payload,
        CancellationToken cancellationToken = default)
    {
        // The payload is passed through untouched; its shape is defined only by the caller and the
        // Python side.
        return _http.PostJsonAsync<T>(
            baseUrl,
            "/voice/runtime-config",
            payload,
            TimeSpan.FromSeconds(15),
            cancellationToken);
    }

    /// <summary>
    /// Manueller Textturn ohne Mikrofon über Python testen.
    /// </summary>
    public Task<T?> ManualTurnAsync<T>(
        string baseUrl,
        string text,
        CancellationToken cancellationToken = default)
    {
        // The anonymous object yields a body with a single property named text.
        return _http.PostJsonAsync<T>(
            baseUrl,
            "/voice/test/manual-turn",
            new
            {
                text
            },
            TimeSpan.FromSeconds(60),
            cancellationToken);
    }

    /// <summary>
    /// Testturn mit Mikrofonaufnahme über Python ausführen.
    /// Diese Route bleibt bewusst manuell: Aufnahmestart bedeutet echtes Mikrofonaudio.
    /// </summary>
    public Task<T?> RecordedTurnAsync<T>(
        string baseUrl,
        CancellationToken cancellationToken = default)
    {
        // No body is sent; the route records from the microphone itself.
        return _http.PostJsonAsync<T>(
            baseUrl,
            "/voice/test/record-turn",
            null,
            TimeSpan.FromSeconds(60),
            cancellationToken);
    }

    /// <summary>
    /// TTS-Test über Python starten.
    /// </summary>
    public Task<T?> SpeakAsync<T>(
        string baseUrl,
        string text,
        CancellationToken cancellationToken = default)
    {
        return _http.PostJsonAsync<T>(
            baseUrl,
            "/voice/test/speak",
            new
            {
                text
            },
            TimeSpan.FromSeconds(60),
            cancellationToken);
    }

    /// <summary>
    /// Wakeword-Listener starten.
    /// Start ist bewusst getrennt, damit nicht versehentlich automatisch aufgenommen wird.
    /// </summary>
    public Task StartWakewordAsync(
        string baseUrl,
        CancellationToken cancellationToken = default)
    {
        // PostRawAsync parses no response, so callers learn only completion or failure through the
        // task.
        return _http.PostRawAsync(
            baseUrl,
            "/voice/wakeword/start",
            null,
            TimeSpan.FromSeconds(20),
            cancellationToken);
    }

    /// <summary>
    /// Wakeword-Listener stoppen.
    /// </summary>
    public Task StopWakewordAsync(
        string baseUrl,
        CancellationToken cancellationToken = default)
    {
        return _http.PostRawAsync(
            baseUrl,
            "/voice/wakeword/stop",
            null,
            TimeSpan.FromSeconds(20),
            cancellationToken);
    }
}
