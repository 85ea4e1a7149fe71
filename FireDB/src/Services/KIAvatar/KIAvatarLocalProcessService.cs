using System.Diagnostics;

namespace FireDB.Services.KIAvatar;

/// <summary>What a finished command printed and how it ended.</summary>
public sealed record KIAvatarProcessResult(int ExitCode, string StandardOutput, string StandardError)
{
    public bool Success => ExitCode == 0;
}

/// <summary>
/// Runs the local programs the assistant needs (the assistant service's Python, Ollama) as
/// commands on this workstation, located through the local runtime settings and the PATH.
/// </summary>
public sealed class KIAvatarLocalProcessService
{
    private readonly KIAvatarLocalRuntimeSettingsStore _settings;

    public KIAvatarLocalProcessService(KIAvatarLocalRuntimeSettingsStore settings) => _settings = settings;

    /// <summary>Ollama's program from the PATH (or its Windows install folder); null when there is none.</summary>
    public static string? ResolveOllamaExecutablePath()
    {
        var name = OperatingSystem.IsWindows() ? "ollama.exe" : "ollama";
        var folders = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries).ToList();
        if (OperatingSystem.IsWindows())
            folders.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Ollama"));
        return folders.Select(folder => Path.Combine(folder.Trim('"'), name)).FirstOrDefault(File.Exists);
    }

    /// <summary>Pulls the model into Ollama; false when Ollama is missing or the pull fails.</summary>
    public async Task<bool> InstallOllamaModelAsync(string model, CancellationToken cancellationToken = default)
    {
        var ollama = ResolveOllamaExecutablePath();
        if (ollama is null)
            return false;
        var result = await RunAsync(ollama, "pull " + model, null, cancellationToken);
        return result.Success;
    }

    public async Task<string?> GetAssistantServiceRootPathAsync(CancellationToken cancellationToken = default)
    {
        var root = (await _settings.LoadAsync(cancellationToken)).AssistantServiceRootPath;
        return string.IsNullOrWhiteSpace(root) ? null : root.Trim();
    }

    /// <summary>The assistant service's settings file (assistant.settings.json in its folder).</summary>
    public async Task<string?> GetAssistantSettingsJsonPathAsync(CancellationToken cancellationToken = default)
        => Path.Combine(await RequireRootAsync(cancellationToken), "assistant.settings.json");

    /// <summary>Runs the assistant service's Python with the arguments (in its folder unless another is given).</summary>
    public async Task<KIAvatarProcessResult> RunAssistantPythonAsync(string arguments, string? workingDirectory = null, CancellationToken cancellationToken = default)
    {
        var root = await RequireRootAsync(cancellationToken);
        var python = ResolvePythonExecutablePath(await _settings.LoadAsync(cancellationToken), root);
        return await RunAsync(python, arguments, workingDirectory ?? root, cancellationToken);
    }

    /// <summary>The configured Python, else the one in the service folder's .venv.</summary>
    public static string ResolvePythonExecutablePath(KIAvatarLocalRuntimeSettings settings, string root)
        => !string.IsNullOrWhiteSpace(settings.PythonExecutablePath)
            ? settings.PythonExecutablePath.Trim()
            : OperatingSystem.IsWindows()
                ? Path.Combine(root, ".venv", "Scripts", "python.exe")
                : Path.Combine(root, ".venv", "bin", "python");

    private async Task<string> RequireRootAsync(CancellationToken cancellationToken)
        => await GetAssistantServiceRootPathAsync(cancellationToken)
           ?? throw new InvalidOperationException($"Der Assistant-Service-Ordner ist nicht eingetragen ({_settings.GetFilePath()}).");

    private static async Task<KIAvatarProcessResult> RunAsync(string fileName, string arguments, string? workingDirectory, CancellationToken cancellationToken)
    {
        using var process = Process.Start(new ProcessStartInfo(fileName, arguments)
        {
            WorkingDirectory = workingDirectory ?? "",
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        }) ?? throw new InvalidOperationException("Prozess konnte nicht gestartet werden: " + fileName);
        var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var error = process.StandardError.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken);
        return new KIAvatarProcessResult(process.ExitCode, await output, await error);
    }
}
