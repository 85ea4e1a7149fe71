/*
 * Shows one procurement bid on a tabbed page whose content depends on whether the bid is sealed or
 * opened. The constructor builds a view model from the facade and keeps the facade's bid and
 * document repositories. LoadAsync fills the view model and, only while the history tab is active,
 * the first 50 timeline entries. Render rebuilds the whole body from this state. The tab header's
 * callback stores the chosen tab, refetches history when needed and calls Render again. For opened
 * bids, each document button downloads a file into the cache directory and passes it to the
 * platform launcher.
 */
using FireDB.Client.Procurement.Repositories;
using FireDB.Client.Procurement.ViewModels;
using FireDB.PIM.Controls;
using FireDB.PIM.Navigation;
using FireDB.Shared.DTOs.Procurement;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace FireDB.PIM.Views;

public sealed class ProcurementBidDetailView : ProcurementViewBase
{
    private readonly Guid id;
    private readonly ProcurementBidDetailViewModel vm;
    private readonly IProcurementResourceRepository repository;
    private readonly IProcurementDocumentWorkspaceRepository documents;
    /// <summary>
    /// Null until history is first fetched; a failed fetch leaves the previous value, so Render may
    /// show stale entries or the empty state.
    /// </summary>
    private ProcurementPageDto<ProcurementTimelineEntryDto>? timeline;
    /// <summary>
    /// Compared literally against the tab labels built in Render, so the strings must match
    /// exactly.
    /// </summary>
    private string tab = "Übersicht";

    public ProcurementBidDetailView(IProcurementClientFacade facade, IPimNavigationService nav, Guid resourceId) : base(nav)
    {
        id = resourceId;
        vm = new ProcurementBidDetailViewModel(facade);
        repository = facade.Bids;
        documents = facade.DocumentWorkspace;
        BindingContext = vm;
    }

    protected override async Task LoadAsync(CancellationToken ct)
    {
        await vm.LoadAsync(id, ct);
        // History is only fetched here when that tab is already active; switching to it later
        // fetches through the tab callback instead.
        if (tab == "Historie")
        {
            timeline = await repository.TimelineAsync(id, 0, 50, ct);
        }
    }

    protected override void Render()
    {
        State(vm);
        Navigation.Workspace.SelectProcurement("bids");
        // Render runs again after every tab change, so the body must be emptied first or the
        // sections would pile up.
        InventoryVisual.Clear(Body);
        Navigation.Workspace.SetHeader(new InventoryManagementHeader(vm.Bid?.Title ?? "Angebot", vm.IsSealed ? "Versiegelt" : "Geöffnet", null, RefreshButton()));
        // Without a loaded bid, only the header with its fallback title is shown.
        if (vm.Bid is null)
        {
            return;
        }
        // Sealed bids offer no content tab; the callback re-renders after each selection,
        // including after a failed history load.
        Body.Add(new Workspace.InventoryTabHeader(vm.IsSealed ? ["Übersicht", "Historie"] : ["Übersicht", "Inhalt", "Historie"], tab, async x =>
        {
            tab = x;
            if (x == "Historie")
            {
                try
                {
                    timeline = await repository.TimelineAsync(id, 0, 50);
                }
                catch (Exception ex)
                {
                    await Owner().DisplayAlert("Historie konnte nicht geladen werden", ex.Message, "OK");
                }
            }
            Render();
        }));
        if (tab == "Historie")
        {
            if (timeline is null || timeline.Items.Count == 0)
            {
                Body.Add(new InventoryEmptyState("Keine Ereignisse", "Keine Timeline-Einträge vorhanden."));
                return;
            }
            foreach (ProcurementTimelineEntryDto item in timeline.Items)
            {
                Body.Add(Card(new VerticalStackLayout { Children = { Text(item.EventType, true), Text(item.OccurredAt.LocalDateTime.ToString("g")) } }));
            }
            return;
        }
        // Checked before the tab, so a sealed bid shows this section on every tab except history.
        if (vm.Bid is SealedProcurementBidDetailDto sealedBid)
        {
            InventorySection section = new("Angebot versiegelt", "Inhalte werden erst nach freigegebener Öffnung angezeigt.");
            section.Fields.Add(new InventoryFieldDisplay("Nummer", sealedBid.Number));
            section.Fields.Add(new InventoryFieldDisplay("Anbieter", sealedBid.ParticipantDisplayName ?? "–"));
            section.Fields.Add(new InventoryFieldDisplay("Angebotsanfrage", sealedBid.SolicitationNumber ?? "–"));
            section.Fields.Add(new InventoryFieldDisplay("Eingegangen", sealedBid.ReceivedAt?.LocalDateTime.ToString("g")));
            Body.Add(section);
            return;
        }
        // A bid of any other detail type renders nothing below the tabs.
        if (vm.Bid is not OpenedProcurementBidDetailDto openedBid)
        {
            return;
        }
        if (tab == "Übersicht")
        {
            InventorySection section = new("Angebotsübersicht", $"Geöffnete Version {openedBid.Version.VersionNumber}");
            section.Fields.Add(new InventoryFieldDisplay("Anbieter", openedBid.ParticipantDisplayName ?? "–"));
            section.Fields.Add(new InventoryFieldDisplay("Angebotsanfrage", openedBid.SolicitationNumber + " · " + openedBid.SolicitationTitle));
            section.Fields.Add(new InventoryFieldDisplay("Beschaffungsvorgang", openedBid.CaseNumber + " · " + openedBid.CaseTitle));
            section.Fields.Add(new InventoryFieldDisplay("Eingegangen", openedBid.ReceivedAt?.LocalDateTime.ToString("g") ?? "–"));
            section.Fields.Add(new InventoryFieldDisplay("Externe Referenz", openedBid.ExternalReference ?? "–"));
            // With no gross total, placeholder text is shown; otherwise, for example, 1234.5 with
            // code EUR becomes "1,234.50 EUR" under an English culture, since N2 follows the
            // current culture.
            section.Fields.Add(new InventoryFieldDisplay("Bruttosumme", openedBid.Version.GrossTotal is decimal amount ? $"{amount:N2} {openedBid.Version.CurrencyCode}" : "Noch nicht strukturiert erfasst"));
            section.Fields.Add(new InventoryFieldDisplay("Positionen", openedBid.Version.Lines.Count.ToString()));
            section.Fields.Add(new InventoryFieldDisplay("Dokumente", openedBid.Version.DocumentIds.Count.ToString()));
            Body.Add(section);
            return;
        }
        // Reached for every tab other than the overview and history, which in practice is the
        // content tab.
        Body.Add(new InventorySection("Angebotsinhalt", "Das unveränderliche Angebotsdokument ist die autoritative Quelle."));
        foreach (Guid documentId in openedBid.Version.DocumentIds)
        {
            Button button = InventoryVisual.Action("Angebotsdokument öffnen", true);
            // Each handler captures its own documentId, because a foreach variable is fresh on
            // each iteration.
            button.Clicked += async (_, _) => await OpenDocumentAsync(documentId);
            Body.Add(button);
        }
        if (openedBid.Version.Lines.Count == 0)
        {
            Body.Add(new InventoryEmptyState("Noch keine strukturierte Positionszuordnung", "Preise und Anbieter-Artikelnummern wurden noch nicht aus dem Angebotsdokument erfasst. Das versiegelte Original bleibt unverändert."));
            return;
        }
        foreach (OpenedProcurementBidLineDto line in openedBid.Version.Lines)
        {
            Body.Add(Card(new VerticalStackLayout
            {
                Children = { Text($"{line.LineNumber}. {line.Description}", true), Text($"{line.Quantity:N4} {line.Unit} · {line.GrossUnitPrice:N4} {openedBid.Version.CurrencyCode}") }
            }));
        }
    }

    private async Task OpenDocumentAsync(Guid documentId)
    {
        try
        {
            ProcurementDocumentDownloadDto file = await documents.DownloadAsync(documentId);
            // Replaces every character that is invalid in a file name with an underscore, so
            // "a/b.pdf" becomes "a_b.pdf".
            string safe = string.Concat(file.Filename.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            // The document id in the name keeps different documents with the same file name apart;
            // reopening the same document overwrites its earlier copy.
            string path = Path.Combine(FileSystem.CacheDirectory, $"bid-{documentId:D}-{safe}");
            await File.WriteAllBytesAsync(path, file.Content);
            await Launcher.Default.OpenAsync(new OpenFileRequest("Angebotsdokument öffnen", new ReadOnlyFile(path, file.MimeType)));
        }
        catch (Exception ex)
        {
            await Owner().DisplayAlert("Dokument konnte nicht geöffnet werden", ex.Message, "OK");
        }
    }
}
