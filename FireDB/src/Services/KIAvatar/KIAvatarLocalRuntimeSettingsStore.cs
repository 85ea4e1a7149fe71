using System.Text.Json;

namespace FireDB.Services.KIAvatar;

/// <summary>
/// Where the local assistant service lives on this workstation and how it is started. The service
/// itself is not part of this program.
/// </summary>
public sealed class KIAvatarLocalRuntimeSettings
{
    /// <summary>The assistant service's folder (holds assistant.settings.json and its .venv).</summary>
    public string? AssistantServiceRootPath { get; set; }
    /// <summary>Empty: the .venv's Python in the service folder.</summary>
    public string? PythonExecutablePath { get; set; }
    /// <summary>What Python is started with to run the service; empty: it is not started from here.</summary>
    public string? AssistantStartArguments { get; set; }
    public string AssistantBaseUrl { get; set; } = "http://127.0.0.1:8765";
    public string OllamaBaseUrl { get; set; } = "http://127.0.0.1:11434";
    /// <summary>How long a start waits for the service to answer.</summary>
    public int StartTimeoutSeconds { get; set; } = 30;
}

/// <summary>The local runtime settings as a JSON file in the local application data.</summary>
public sealed class KIAvatarLocalRuntimeSettingsStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FireDB", "KIAvatar", "local-runtime.json");

    public string GetFilePath() => _path;

    /// <summary>The saved settings, or the defaults while no file exists.</summary>
    public async Task<KIAvatarLocalRuntimeSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_path))
            return new KIAvatarLocalRuntimeSettings();
        await using var stream = File.OpenRead(_path);
        return await JsonSerializer.DeserializeAsync<KIAvatarLocalRuntimeSettings>(stream, Json, cancellationToken) ?? new KIAvatarLocalRuntimeSettings();
    }

    public async Task SaveAsync(KIAvatarLocalRuntimeSettings settings, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        await using var stream = File.Create(_path);
        await JsonSerializer.SerializeAsync(stream, settings, Json, cancellationToken);
    }
}
