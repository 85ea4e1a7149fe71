using System.Diagnostics;

namespace FireDB.Services.KIAvatar;

/// <summary>The local assistant runtime as last checked.</summary>
public sealed record KIAvatarLocalRuntimeState(
    string StatusText,
    bool IsAssistantReachable,
    bool IsOllamaReachable,
    bool IsProcessRunning,
    bool IsManagedProcess,
    int? ProcessId,
    string? LastError);

/// <summary>
/// Starts and stops the local assistant service where the local runtime settings say how (its
/// folder and start arguments), and reports whether it and Ollama answer. A service that already
/// answers counts as running (started elsewhere); only a process started here is stopped here.
/// </summary>
public sealed class KIAvatarLocalRuntimeManager
{
    private readonly KIAvatarLocalRuntimeSettingsStore _settingsStore;
    private readonly KIAvatarRuntimeProbe _probe;
    private KIAvatarLocalRuntimeSettings _settings = new();
    private Process? _process;
    private string? _lastError;

    public KIAvatarLocalRuntimeManager(KIAvatarLocalRuntimeSettingsStore settingsStore, KIAvatarRuntimeProbe probe)
    {
        _settingsStore = settingsStore;
        _probe = probe;
    }

    /// <summary>Reads the settings; writes the defaults first when there is no settings file yet.</summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        _settings = await _settingsStore.LoadAsync(cancellationToken);
        if (!File.Exists(_settingsStore.GetFilePath()))
            await _settingsStore.SaveAsync(_settings, cancellationToken);
    }

    public async Task<KIAvatarLocalRuntimeState> RefreshStatusAsync(CancellationToken cancellationToken = default)
    {
        var (assistantOk, assistantMessage) = await _probe.ProbeAssistantAsync(_settings.AssistantBaseUrl, cancellationToken);
        var (ollamaOk, _) = await _probe.ProbeOllamaAsync(_settings.OllamaBaseUrl, cancellationToken);
        var managed = _process is { HasExited: false };
        var status = assistantOk
            ? (ollamaOk ? "Assistant und Ollama erreichbar." : "Assistant erreichbar, Ollama nicht erreichbar.")
            : managed ? "Assistant-Prozess läuft, antwortet aber nicht." : "Assistant nicht erreichbar.";
        if (!assistantOk && !managed)
            _lastError ??= assistantMessage;
        return new KIAvatarLocalRuntimeState(status, assistantOk, ollamaOk, managed || assistantOk, managed,
            managed ? _process!.Id : null, _lastError);
    }

    /// <summary>
    /// Starts the service when it does not answer and the settings say how to start it, then waits
    /// (up to the start timeout) until it answers.
    /// </summary>
    public async Task<KIAvatarLocalRuntimeState> TryAutoStartAsync(CancellationToken cancellationToken = default)
    {
        _settings = await _settingsStore.LoadAsync(cancellationToken);
        var state = await RefreshStatusAsync(cancellationToken);
        if (state.IsAssistantReachable || state.IsManagedProcess)
            return state;

        var root = _settings.AssistantServiceRootPath?.Trim();
        if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(_settings.AssistantStartArguments))
            return state with { StatusText = $"Kein Start eingerichtet (Assistant-Ordner und Startargumente in {_settingsStore.GetFilePath()})." };

        try
        {
            _process = Process.Start(new ProcessStartInfo(
                KIAvatarLocalProcessService.ResolvePythonExecutablePath(_settings, root), _settings.AssistantStartArguments)
            {
                WorkingDirectory = root,
                UseShellExecute = false,
                CreateNoWindow = true
            });
            _lastError = null;
        }
        catch (Exception ex)
        {
            _lastError = "Start fehlgeschlagen: " + ex.Message;
            return await RefreshStatusAsync(cancellationToken);
        }

        var deadline = DateTime.UtcNow.AddSeconds(Math.Max(1, _settings.StartTimeoutSeconds));
        while (DateTime.UtcNow < deadline && _process is { HasExited: false })
        {
            state = await RefreshStatusAsync(cancellationToken);
            if (state.IsAssistantReachable)
                return state;
            await Task.Delay(500, cancellationToken);
        }
        if (_process is { HasExited: true } exited)
            _lastError = $"Assistant-Prozess beendet (ExitCode {exited.ExitCode}).";
        return await RefreshStatusAsync(cancellationToken);
    }

    /// <summary>Ends the process started here (with its children); a service started elsewhere keeps running.</summary>
    public async Task<KIAvatarLocalRuntimeState> StopAsync(CancellationToken cancellationToken = default)
    {
        if (_process is { HasExited: false } running)
        {
            running.Kill(entireProcessTree: true);
            await running.WaitForExitAsync(cancellationToken);
        }
        _process = null;
        return await RefreshStatusAsync(cancellationToken);
    }
}
