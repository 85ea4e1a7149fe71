// Stand-in for CommunityToolkit.Maui (not served here): with no save dialog, the file saver writes
// the file under its suggested name into the user's documents folder.
namespace CommunityToolkit.Maui.Storage;

public interface IFileSaver
{
    Task<FileSaverResult> SaveAsync(string fileName, Stream stream, CancellationToken cancellationToken = default);
}

public sealed class FileSaver : IFileSaver
{
    public static IFileSaver Default { get; } = new FileSaver();

    public async Task<FileSaverResult> SaveAsync(string fileName, Stream stream, CancellationToken cancellationToken = default)
    {
        try
        {
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create);

            var path = Path.Combine(folder, Path.GetFileName(fileName));
            await using (var target = File.Create(path))
                await stream.CopyToAsync(target, cancellationToken);
            return new FileSaverResult(path, null);
        }
        catch (Exception ex)
        {
            return new FileSaverResult(null, ex);
        }
    }
}

public sealed record FileSaverResult(string? FilePath, Exception? Exception)
{
    public bool IsSuccessful => Exception is null;

    public void EnsureSuccess()
    {
        if (!IsSuccessful)
            throw Exception!;
    }
}
