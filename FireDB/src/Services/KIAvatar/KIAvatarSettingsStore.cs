/*
 * Round-trips AssistantOptions through one indented JSON file: LoadAsync reads it when present,
 * SaveAsync creates the folder and writes the whole file, and DeleteAsync removes the file so the
 * next load returns the defaults again.
 */
using System.Text.Json;
using FireDB.KIAvatar.Config;

namespace FireDB.Services.KIAvatar;

/// <summary>
/// The assistant settings of this workstation as a JSON file in the local application data;
/// without a file the defaults of AssistantOptions apply.
/// </summary>
public sealed class KIAvatarSettingsStore
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    private readonly string _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FireDB", "KIAvatar", "assistant-settings.json");

    public string GetFilePath() => _path;

    public async Task<AssistantOptions> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_path))
            return new AssistantOptions();
        await using var stream = File.OpenRead(_path);
        // A file whose JSON content is the literal null deserializes to null, and then the
        // defaults are returned.
        return await JsonSerializer.DeserializeAsync<AssistantOptions>(stream, Json, cancellationToken) ?? new AssistantOptions();
    }

    public async Task SaveAsync(AssistantOptions options, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // File.Create truncates an existing file, so a shorter new text leaves none of the old
        // content behind.
        await using var stream = File.Create(_path);
        await JsonSerializer.SerializeAsync(stream, options, Json, cancellationToken);
    }

    public Task DeleteAsync()
    {
        File.Delete(_path);
        return Task.CompletedTask;
    }
}
