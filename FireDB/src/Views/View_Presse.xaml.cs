/*
 * Shows a searchable list of press reports from the media portal store, with a detail pane for the
 * selected one. A load can start when the view is loaded, on search, on reload, or after typing
 * pauses. Each load cancels the one before it through the shared `_loadCts`, refills `_items`,
 * then fetches previews up to four at a time. Selecting a card fetches its full record and fills
 * the detail controls.
 */
namespace FireDB.Views;

using System.Collections.ObjectModel;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using FireDB.Models;
using FireDB.Services;

public partial class View_Presse : ContentView
{
    private readonly MainPage _mainPage;
    private readonly MediaPortalStore _store;
    /// <summary>
    /// Shared by every list load and by the typing delay, so that a newer request can stop an older
    /// one before stale results land in `_items`.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    private readonly ObservableCollection<MediaPortalPublicationCard> _items = new();

    public View_Presse(MainPage mainPage, MediaPortalStore store)
    {
        InitializeComponent();
        _mainPage = mainPage;
        _store = store;
        PublicationList.ItemsSource = _items;
        Loaded += async (_, _) => await LoadAsync(SearchBox.Text);
    }

    protected override void OnParentSet()
    {
        base.OnParentSet();
        // A null parent means the view left the visual tree, so any running search or preview
        // downloads are stopped.
        if (Parent is null)
            _loadCts?.Cancel();
    }

    private async Task LoadAsync(string? query)
    {
        // The earlier load's pending awaits then throw `OperationCanceledException`, which that
        // call swallows silently.
        _loadCts?.Cancel();
        _loadCts = new CancellationTokenSource();
        var token = _loadCts.Token;

        try
        {
            StatusLabel.Text = "Presseberichte werden geladen …";
            var publications = await _store.SearchAsync(query, token);
            _items.Clear();
            foreach (var publication in publications)
                _items.Add(new MediaPortalPublicationCard(publication));

            // A count of 1 gives "1 Pressebericht gefunden"; 3 gives "3 Presseberichte gefunden".
            StatusLabel.Text = $"{_items.Count} Pressebericht{(_items.Count == 1 ? "" : "e")} gefunden.";

            // Runs at most four preview downloads at once. Callbacks may run off the UI thread, so
            // `SetThumbnail` is posted to the main thread. A null or empty result leaves the card
            // without an image.
            await Parallel.ForEachAsync(
                _items,
                new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = token },
                async (card, ct) =>
                {
                    var bytes = await _store.GetPreviewAsync(card.PreviewMediaId, ct);
                    if (bytes is { Length: > 0 })
                        MainThread.BeginInvokeOnMainThread(() => card.SetThumbnail(bytes));
                });
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Any other failure is shown in the status label; cancellation is not reported.
            StatusLabel.Text = ex.Message;
        }
    }

    private async void SearchBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        // Stops the current load immediately, then waits 450 ms and loads only if the text is
        // still unchanged. As a result, only the last keystroke in a quick burst triggers a
        // search.
        _loadCts?.Cancel();
        var query = e.NewTextValue;
        await Task.Delay(TimeSpan.FromMilliseconds(450));
        if (string.Equals(query, SearchBox.Text, StringComparison.Ordinal))
            await LoadAsync(query);
    }

    private async void SearchBox_SearchButtonPressed(object? sender, EventArgs e)
        => await LoadAsync(SearchBox.Text);

    private async void ReloadButton_Clicked(object? sender, EventArgs e)
        => await LoadAsync(SearchBox.Text);

    private async void BackButton_Clicked(object? sender, EventArgs e)
        => await _mainPage.NavigateBackAsync();

    private async void PublicationList_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (e.CurrentSelection.FirstOrDefault() is not MediaPortalPublicationCard selected)
            return;

        try
        {
            StatusLabel.Text = $"Lade „{selected.Title}“ …";
            // Runs without a token, so a new list load does not cancel this detail fetch.
            var detail = await _store.GetAsync(selected.Id);
            // Fetches the preview here only if the parallel pass has not already set one for this
            // card.
            if (!selected.HasThumbnail && !string.IsNullOrWhiteSpace(selected.PreviewMediaId))
            {
                var bytes = await _store.GetPreviewAsync(selected.PreviewMediaId);
                if (bytes is { Length: > 0 })
                    selected.SetThumbnail(bytes);
            }

            DetailEmptyLabel.IsVisible = false;
            DetailTitle.Text = detail.Title;
            DetailMeta.Text = BuildMeta(detail);
            DetailBody.Text = detail.Body;
            DetailContact.Text = string.IsNullOrWhiteSpace(detail.Contact) ? string.Empty : $"Pressekontakt: {detail.Contact}";
            DetailRule.IsVisible = DetailTitle.IsVisible = DetailMeta.IsVisible = DetailBody.IsVisible = true;
            DetailContact.IsVisible = !string.IsNullOrWhiteSpace(DetailContact.Text);
            DetailImage.Source = selected.ThumbnailSource;
            DetailImage.IsVisible = selected.HasThumbnail;
            StatusLabel.Text = $"Pressebericht „{detail.Title}“ geöffnet.";
        }
        catch (Exception ex)
        {
            StatusLabel.Text = ex.Message;
        }
    }

    /// <summary>
    /// The author is always listed. The event date and release time are added only when present,
    /// joined by a bullet.
    /// </summary>
    private static string BuildMeta(MediaPortalPublicationDto item)
    {
        var parts = new List<string> { $"Autor: {item.Author}" };
        if (item.EventDate.HasValue)
            parts.Add($"Ereignis: {item.EventDate:dd.MM.yyyy}");
        if (item.ReleaseAt.HasValue)
            parts.Add($"Veröffentlicht: {item.ReleaseAt:dd.MM.yyyy HH:mm}");
        return string.Join("  •  ", parts);
    }

}
