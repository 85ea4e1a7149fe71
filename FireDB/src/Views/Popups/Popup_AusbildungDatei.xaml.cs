/*
 * Shows a single file record in a popup: its name, original filename and size, plus either an
 * embedded preview or a fallback message. PDFs and videos are loaded into the web view from the
 * store's download URI. Other types are downloaded to a temporary file that the external-open
 * button later reuses. Load and open errors replace the preview with the fallback label showing
 * the exception message.
 */
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using FireDB.Services;

namespace FireDB.Views.Popups;

public partial class Popup_AusbildungDatei : Popup
{
    private readonly AusbildungStore _store;
    private readonly FireDB.Models.AusbildungDateiReadDto _datei;
    /// <summary>
    /// Null until a download has happened; the external-open handler treats null as "download
    /// first".
    /// </summary>
    private string? _tempPath;

    public Popup_AusbildungDatei(AusbildungStore store, FireDB.Models.AusbildungDateiReadDto datei)
    {
        InitializeComponent();
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _datei = datei ?? throw new ArgumentNullException(nameof(datei));

        // Queued on the dispatcher so the async load runs after the constructor returns.
        Dispatcher.Dispatch(async () => await LoadAsync());
    }

    private async Task LoadAsync()
    {
        LblTitel.Text = _datei.name;
        LblInfo.Text = _datei.original_filename + " · " + FormatSize(_datei.size_bytes);

        try
        {
            // Lowercased so ".PDF" or ".Mp4" still count as previewable types.
            var ext = Path.GetExtension(_datei.original_filename).ToLowerInvariant();

            if (ext is ".pdf" or ".mp4" or ".webm" or ".mov")
            {
                // Previewable types are streamed from the URI, so no local copy is made and
                // _tempPath stays null.
                FileWebView.Source = _store.GetDownloadUri(_datei).ToString();
                FileWebView.IsVisible = true;
                FallbackScroll.IsVisible = false;
            }
            else
            {
                _tempPath = await _store.DownloadToTempAsync(_datei);
                FileWebView.IsVisible = false;
                FallbackScroll.IsVisible = true;
                FallbackLabel.Text = "Diese Datei wurde geladen und kann mit der lokal installierten Anwendung geöffnet werden. Für PDF- und Videodateien wird die Vorschau direkt hier angezeigt.";
            }
        }
        catch (Exception ex)
        {
            FileWebView.IsVisible = false;
            FallbackScroll.IsVisible = true;
            FallbackLabel.Text = "Die Datei konnte nicht geladen werden.\n\n" + ex.Message;
        }
    }

    private async void OpenExternal_Clicked(object sender, EventArgs e)
    {
        try
        {
            // Reuses the copy made during loading; downloads only if none exists yet.
            _tempPath ??= await _store.DownloadToTempAsync(_datei);
            await Launcher.OpenAsync(new OpenFileRequest
            {
                File = new ReadOnlyFile(_tempPath)
            });
        }
        catch (Exception ex)
        {
            FallbackScroll.IsVisible = true;
            FileWebView.IsVisible = false;
            FallbackLabel.Text = "Die Datei konnte nicht extern geöffnet werden.\n\n" + ex.Message;
        }
    }

    private async void CloseButton_Clicked(object sender, EventArgs e)
    {
        await CloseAsync();
    }

    /// <summary>
    /// The "0.#" format drops a trailing .0, so 500 gives "500 B", 1536 gives "1.5 KB" and 3145728
    /// gives "3 MB".
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes < 1024) return bytes + " B";
        if (bytes < 1024 * 1024) return (bytes / 1024d).ToString("0.#") + " KB";
        return (bytes / 1024d / 1024d).ToString("0.#") + " MB";
    }
}
