/*
 * Runs a modal article search in which typing triggers a delayed lookup through the editor view
 * model. The user taps a catalog article, chooses to record without one, or cancels. Each button
 * pops the page and then resolves a shared TaskCompletionSource with an ArticleResult. A common
 * closing flag lets only the first tap count.
 */
using FireDB.Client.Procurement.ViewModels;
using FireDB.PIM.Controls;
using FireDB.Shared.DTOs.Procurement;

namespace FireDB.PIM.Views;

internal static class SearchSelectionPage
{
    /// <summary>Eine Artikelentscheidung: gespeicherter Katalogartikel oder freier Text.</summary>
    internal readonly record struct ArticleResult(
        ProcurementArticleCatalogItemDto? Value,
        bool FreeText,
        bool Cancelled);

    /// <summary>
    /// Vollbild-Artikelsuche mit Debounce. Auswahl per Antippen,
    /// freier Text jederzeit möglich.
    /// </summary>
    public static async Task<ArticleResult> SelectArticleAsync(
        Page owner, ProcurementRequirementEditorViewModel viewModel)
    {
        var page = new ContentPage { Title = "Artikel auswählen" };
        var search = new Entry
        {
            Placeholder = "Artikelnummer, Bezeichnung oder Hersteller",
            BackgroundColor = Colors.White
        };
        var results = new VerticalStackLayout { Spacing = 4 };
        var done = new TaskCompletionSource<ArticleResult>();
        // Holds the newest run's token, and each run cancels the previous one. A search therefore
        // starts only if no further text change arrives within 300 ms.
        CancellationTokenSource? debounce = null;
        var closing = false;

        var run = async () =>
        {
            debounce?.Cancel();
            debounce = new CancellationTokenSource();
            try
            {
                // If a newer keystroke cancels the token during this delay, the
                // OperationCanceledException is swallowed below and the superseded run leaves the
                // list untouched.
                await Task.Delay(300, debounce.Token);
                var matches = await viewModel.SearchArticlesAsync(
                    search.Text?.Trim() ?? "", debounce.Token);
                // The list is cleared only once new matches have arrived, so the previous results
                // stay visible while a search is pending.
                results.Clear();
                foreach (var item in matches)
                {
                    // The label joins number and name, adding manufacturer and model when the
                    // manufacturer is not blank. Number "A1" and Name "Hose" with no manufacturer
                    // give "A1 · Hose".
                    var button = InventoryVisual.Action(
                        $"{item.Number} · {item.Name}" +
                        (string.IsNullOrWhiteSpace(item.Manufacturer)
                            ? "" : $" · {item.Manufacturer} {item.Model}"),
                        false, false);
                    button.Clicked += async (_, _) =>
                    {
                        // This flag is shared with both footer buttons, so a tap while another
                        // handler is already popping the page is ignored.
                        if (closing) return;
                        closing = true;
                        await page.Navigation.PopModalAsync();
                        done.TrySetResult(new ArticleResult(item, false, false));
                    };
                    results.Add(button);
                }
            }
            catch (OperationCanceledException) { }
        };

        search.TextChanged += async (_, _) => await run();

        var freeText = InventoryVisual.Action("Ohne Artikel erfassen", false, false);
        freeText.Clicked += async (_, _) =>
        {
            if (closing) return;
            closing = true;
            await page.Navigation.PopModalAsync();
            done.TrySetResult(new ArticleResult(null, true, false));
        };
        var cancel = InventoryVisual.Action("Abbrechen", false, false);
        cancel.Clicked += async (_, _) =>
        {
            if (closing) return;
            closing = true;
            await page.Navigation.PopModalAsync();
            done.TrySetResult(new ArticleResult(null, false, true));
        };

        page.Content = new Grid
        {
            Padding = 16,
            RowDefinitions =
            {
                new RowDefinition(64),
                new RowDefinition(GridLength.Star),
                new RowDefinition(60)
            },
            Children =
            {
                search,
                new ScrollView { Content = results }.AtRow(1),
                new HorizontalStackLayout
                {
                    Spacing = 8,
                    Children = { freeText, cancel }
                }.AtRow(2)
            }
        };

        await owner.Navigation.PushModalAsync(new NavigationPage(page));
        // The initial search runs on the empty text after the 300 ms delay. Typing before it
        // finishes cancels it.
        await run();
        return await done.Task;
    }
}

/// <summary>
/// Ergebnis aus Antwortfrist und gewähltem Kontakt.
/// </summary>
internal sealed record SolicitationDeadlineContactResult(
    DateTimeOffset Deadline,
    ProcurementMemberCatalogItemDto Contact);
