/*
 * Connects the AAO matrix screen's buttons, pickers and dialogs to an AaoMatrixViewModel. The
 * constructor builds both API clients from one MainPage client and sets the view model as binding
 * context. On Loaded, it applies the theme and loads the data. Most handlers run their async work
 * through RunAsync, which turns any exception into a dialog and may offer a reload. Editing is
 * allowed only on a version whose Status is "Draft" and is checked against CanManage or
 * CanPublish. After each change the handler reloads the plan matrix, the version list or the whole
 * view model.
 */
using FireDB.Client.Api;
using FireDB.Helpers;
using FireDB.Services.Platform;
using FireDB.ViewModels.Aao;
using FireDB.Views.Controls;
using System.Net.Http.Json;
using System.Linq;
using FireDB.Shared.DTOs.Aao;

namespace FireDB.Views;

public partial class View_AAO : ContentView
{
    /// <summary>
    /// Set as BindingContext in the constructor and shared by every handler, so a handler sees the
    /// Mode, selection and results left by the one before it.
    /// </summary>
    private readonly AaoMatrixViewModel viewModel;
    private readonly FahrzeugApiClient vehicleApi;
    /// <summary>
    /// Kept as a field so Print_Clicked can pass the same client to the print preview page.
    /// </summary>
    private readonly AaoApiClient aaoApi;
    private readonly MainPage mainPage;

    public View_AAO(MainPage mainPage)
    {
        this.mainPage = mainPage;
        // The theme key is applied synchronously here, before InitializeComponent, and applied
        // again asynchronously once the view has loaded.
        var themeProvider = ServiceHelper.GetRequiredService<IFullscreenThemeProvider>();
        themeProvider.Apply("fullscreen.aao");
        InitializeComponent();
        // One API client instance backs both the AAO and the vehicle wrappers.
        var api = mainPage.CreateApiClient();
        aaoApi = new AaoApiClient(api);
        vehicleApi = new FahrzeugApiClient(api);
        viewModel = new AaoMatrixViewModel(aaoApi, vehicleApi, mainPage.CanAccessTarget);
        BindingContext = viewModel;
        Loaded += async (_, _) =>
        {
            // If the async theme call throws, the synchronous Apply is used instead and the
            // exception is dropped, so loading still goes ahead.
            try { await themeProvider.ApplyAsync("fullscreen.aao"); }
            catch { themeProvider.Apply("fullscreen.aao"); }
            await RunAsync(() => viewModel.LoadAsync());
        };
    }

    /// <summary>
    /// Awaits the action and catches any exception. AaoErrorProjector turns it into a code, a
    /// message and an OfferReload flag. With OfferReload, the user can choose "Neu laden", which
    /// always runs LoadAsync, whatever action failed. Choosing "Schließen" ends it with no further
    /// dialog. Without OfferReload, a plain OK alert is shown.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        try { await action(); }
        catch (Exception ex)
        {
            var error = AaoErrorProjector.Project(ex);
            if (error.OfferReload && await AaoDialogHost.Current.DisplayAlert(
                error.Code,
                error.Message + "\nNeu laden?",
                "Neu laden",
                "Schließen"))
            {
                // This reload goes through RunAsync again, so a second failure here is
                // projected and handled the same way.
                await RunAsync(() => viewModel.LoadAsync());
            }
            else if (!error.OfferReload)
            {
                await AaoDialogHost.Current.DisplayAlert(error.Code, error.Message, "OK");
            }
        }
    }

    /// <summary>
    /// Resolves using whatever Mode and timestamp the view model holds, so callers set those first.
    /// </summary>
    private Task ResolveAsync() => RunAsync(() => viewModel.ResolveAsync());

    /// <summary>
    /// Mode is set before ResolveAsync because the resolve reads it.
    /// </summary>
    private async void Plan_Clicked(object sender, EventArgs e)
    {
        viewModel.Mode = AaoViewMode.Plan;
        await ResolveAsync();
    }

    private async void Current_Clicked(object sender, EventArgs e)
    {
        viewModel.Mode = AaoViewMode.CurrentEffective;
        await ResolveAsync();
    }

    private async void Historical_Clicked(object sender, EventArgs e)
    {
        // The prompt is prefilled with the current historical timestamp in round-trip "O" format,
        // so it can be edited and parsed back.
        var input = await AaoDialogHost.Current.DisplayPromptAsync("Historischer Zeitpunkt", "ISO-Zeitpunkt mit Zeitzone", "OK", "Cancel",
            initialValue: viewModel.HistoricalTimestamp.ToString("O"));
        // A cancelled prompt (null) or unparsable text makes TryParse return false, so the
        // timestamp, Mode and resolution stay unchanged.
        if (DateTimeOffset.TryParse(input, out var timestamp))
        {
            viewModel.HistoricalTimestamp = timestamp;
            viewModel.Mode = AaoViewMode.Historical;
            await ResolveAsync();
        }
    }

    /// <summary>
    /// Resolves first, then reads LastResolution. A null result ends the handler silently, which
    /// covers a resolve whose error RunAsync already showed, if it left LastResolution null.
    /// </summary>
    private async void Search_Clicked(object sender, EventArgs e)
    {
        await ResolveAsync();
        var result = viewModel.LastResolution;
        if (result is null) return;
        // The summary holds the damage type name, the version number, the resolution status and
        // one line per position's vehicle text.
        var summary = $"{viewModel.SelectedDamageType?.Name}\nVersion {result.VersionNumber}\n{result.ResolutionStatus}\n" +
            string.Join("\n", viewModel.Positions.Select(x => x.VehicleText));
        if (await AaoDialogHost.Current.DisplayAlert("AAO-Suchergebnis", summary, "Regel anzeigen", "OK"))
        {
            // Takes the first matrix row with the selected damage type's id. With no match, row is
            // null and the scope line shows empty text.
            var row = viewModel.MatrixRows.FirstOrDefault(x => x.SchadenartId == viewModel.SelectedDamageType?.Id);
            await AaoDialogHost.Current.DisplayAlert("Regelnachweis", $"Scope: {row?.ScopeText}\n" +
                string.Join("\n", result.Positions.Select(x => $"{x.SourceRuleId} · {x.SourceScopeId}")), "OK");
        }
    }

    /// <summary>
    /// A non-Draft version only re-resolves. A Draft needs CanManage. It then switches to Plan and
    /// reloads the plan matrix before the action sheet, so the rule and position pickers use
    /// current rows.
    /// </summary>
    private async void Matrix_Clicked(object sender, EventArgs e)
    {
        if (viewModel.SelectedVersion?.Status != "Draft")
        {
            await ResolveAsync();
            return;
        }
        if (!viewModel.CanManage)
        {
            await AaoDialogHost.Current.DisplayAlert("Readonly", "Für Draft-Änderungen fehlt firedb.aao.manage.", "OK");
            return;
        }
        viewModel.Mode = AaoViewMode.Plan;
        await RunAsync(() => viewModel.LoadPlanMatrixAsync());
        var action = await AaoDialogHost.Current.DisplayActionSheet("Draft-Matrix", "Schließen", null,
            "Regel hinzufügen", "Regel bearbeiten", "Regel löschen", "Position hinzufügen",
            "Position bearbeiten", "Position löschen", "Position hoch", "Position runter");
        // "Schließen" or a dismissed sheet matches no case. The plan matrix is still reloaded
        // after the switch, and a failure in any step is handled by RunAsync.
        await RunAsync(async () =>
        {
            switch (action)
            {
                case "Regel hinzufügen": await AddRuleAsync(); break;
                case "Regel bearbeiten": await EditRuleAsync(); break;
                case "Regel löschen": await DeleteRuleAsync(); break;
                case "Position hinzufügen": await AddPositionAsync(); break;
                case "Position bearbeiten": await EditPositionAsync(); break;
                case "Position löschen": await DeletePositionAsync(); break;
                // -1 moves the chosen position up one place and 1 moves it down.
                case "Position hoch": await MovePositionAsync(-1); break;
                case "Position runter": await MovePositionAsync(1); break;
            }
            await viewModel.LoadPlanMatrixAsync();
        });
    }

    private async void Overview_Clicked(object sender, EventArgs e)
    {
        // A Draft gets the plan matrix. Any other status, or no selected version, gets the current
        // effective resolution.
        viewModel.Mode = viewModel.SelectedVersion?.Status == "Draft" ? AaoViewMode.Plan : AaoViewMode.CurrentEffective;
        if (viewModel.Mode == AaoViewMode.Plan) await RunAsync(() => viewModel.LoadPlanMatrixAsync());
        else await ResolveAsync();
    }
    private async void Refresh_Clicked(object sender, EventArgs e) => await RunAsync(() => viewModel.LoadAsync());

    private async void AaoPicker_Changed(object sender, EventArgs e)
    {
        // Runs only when the picker's item is an AaoSummaryDto whose id differs from
        // SelectedAaoId, so picking the AAO already selected triggers no reload.
        if (sender is Picker { SelectedItem: AaoSummaryDto selected } && selected.AaoId != viewModel.SelectedAaoId)
            await RunAsync(() => viewModel.SelectAaoAsync(selected.AaoId));
    }

    private async void ManageAao_Clicked(object sender, EventArgs e)
    {
        var action = await AaoDialogHost.Current.DisplayActionSheet("AAO verwalten", "Schließen", null,
            "Neue AAO", "Neue Version", "Entwurf verwerfen", "Deaktivieren", "Versionsverlauf / Vergleich");
        // CreateAao_Clicked and Versions_Clicked are async void and are called without await.
        // Cancelling or an unknown choice does nothing.
        if (action == "Neue AAO") CreateAao_Clicked(sender, e);
        else if (action == "Neue Version") await CreateVersionAsync();
        else if (action == "Entwurf verwerfen") await DiscardDraftAsync();
        else if (action == "Versionsverlauf / Vergleich") Versions_Clicked(sender, e);
        else if (action == "Deaktivieren") await DeactivateSelectedAaoAsync();
    }

    private async Task DiscardDraftAsync()
    {
        var version = viewModel.SelectedVersion;
        // Only the selected version can be discarded, and only when it is a Draft and the user has
        // manage rights. Otherwise the user gets a notice and nothing is sent.
        if (!viewModel.CanManage || version?.Status != "Draft")
        {
            await AaoDialogHost.Current.DisplayAlert("Entwurf verwerfen", "Nur die aktuell ausgewählte Draft-Version kann verworfen werden.", "OK");
            return;
        }
        if (!await AaoDialogHost.Current.DisplayAlert("Entwurf verwerfen",
            $"{viewModel.SelectedAaoText} · V{version.VersionNumber}\n\nDieser Entwurf wird revisionssicher archiviert. Veröffentlichte Versionen und Historie bleiben erhalten.",
            "Entwurf verwerfen", "Abbrechen"))
            return;
        // Uses the version captured before the confirmation, then refreshes the version list.
        await RunAsync(async () =>
        {
            await viewModel.DiscardDraftAsync(version.AaoVersionId);
            await viewModel.LoadVersionsAsync();
        });
    }

    private async void NewVersion_Clicked(object sender, EventArgs e) =>
        await CreateVersionAsync();

    private async Task CreateVersionAsync()
    {
        // Needs manage rights and a selected AAO.
        if (!viewModel.CanManage || viewModel.SelectedAao is null)
        {
            await AaoDialogHost.Current.DisplayAlert("Neue Version", "Keine verwaltbare AAO ausgewählt.", "OK");
            return;
        }
        await RunAsync(async () =>
        {
            // Versions are reloaded first. The source is the selected version, or else the first
            // listed one. An empty list returns silently.
            await viewModel.LoadVersionsAsync();
            var source = viewModel.SelectedVersion ?? viewModel.Versions.FirstOrDefault();
            if (source is null) return;
            var reason = await AaoDialogHost.Current.DisplayPromptAsync("Neue Draft-Version",
                $"Quelle: {viewModel.SelectedAao.Name} · V{source.VersionNumber} · {source.Status}\nÄnderungsgrund", "OK", "Cancel", initialValue: "");
            // A blank or cancelled change reason stops the clone. The summary may be empty, or
            // null if that prompt is cancelled.
            if (string.IsNullOrWhiteSpace(reason)) return;
            var summary = await AaoDialogHost.Current.DisplayPromptAsync("Neue Draft-Version", "Änderungszusammenfassung", "OK", "Cancel", initialValue: "");
            // The clone request carries the source AAO and version ids, the current local time,
            // the reason, the summary and "View_AAO".
            await viewModel.CloneVersionAsync(new AaoDraftVersionCreateDto(
                source.AaoId, source.AaoVersionId, DateTimeOffset.Now, null, reason, summary, "View_AAO"));
            await viewModel.LoadVersionsAsync();
        });
    }

    private async Task DeactivateSelectedAaoAsync()
    {
        var aao = viewModel.SelectedAao;
        if (!viewModel.CanManage || aao is null) return;
        // Falls back to Aktiv/Inaktiv from IsActive when ContextStatus is null, to "–" without a
        // version number, and to "global" without an organization id.
        var details = $"{aao.Name}\nStatus: {aao.ContextStatus ?? (aao.IsActive ? "Aktiv" : "Inaktiv")}\nVersion: {aao.ContextVersionNumber?.ToString() ?? "–"}\nOrganisation: {aao.OrganizationId?.ToString() ?? "global"}";
        // An already inactive AAO only gets an information dialog, and no API call is made.
        if (!aao.IsActive)
        {
            await AaoDialogHost.Current.DisplayAlert("AAO deaktivieren", details + "\n\nDiese AAO ist bereits deaktiviert.", "OK");
            return;
        }
        if (!await AaoDialogHost.Current.DisplayAlert("AAO sicher deaktivieren",
            details + "\n\nDie AAO bleibt einschließlich veröffentlichter Versionen und Historie erhalten. Sie wird nicht gelöscht.",
            "AAO deaktivieren", "Abbrechen")) return;
        await RunAsync(async () =>
        {
            // After deactivating, the whole view model is reloaded. The success message uses the
            // name captured before the reload.
            await viewModel.DeactivateAaoAsync(aao.AaoId);
            await viewModel.LoadAsync();
            await AaoDialogHost.Current.DisplayAlert("AAO deaktiviert", $"{aao.Name} wurde deaktiviert und nicht gelöscht.", "OK");
        });
    }

    private async void Validate_Clicked(object sender, EventArgs e)
    {
        var version = viewModel.SelectedVersion;
        if (version is null) return;
        // Versions that are not Draft get a status message instead of a validation call.
        if (version.Status != "Draft")
        {
            await AaoDialogHost.Current.DisplayAlert("AAO-Prüfung",
                $"{viewModel.SelectedAaoText} · V{version.VersionNumber}\n\nStatus: {version.Status}\n" +
                "Diese Version ist bereits veröffentlicht und unveränderlich. Die Veröffentlichungsprüfung ist ausschließlich für Entwürfe erforderlich.",
                "OK");
            return;
        }
        await RunAsync(async () =>
        {
            // Shows the error and warning counts, then every entry as "Code: Message", errors
            // first.
            var r = await viewModel.ValidateVersionAsync(version.AaoVersionId);
            await AaoDialogHost.Current.DisplayAlert("AAO-Prüfung",
                $"{viewModel.SelectedAaoText} · V{version.VersionNumber}\nFehler: {r.Errors.Count}\nWarnungen: {r.Warnings.Count}\n" +
                string.Join("\n", r.Errors.Concat(r.Warnings).Select(x => $"{x.Code}: {x.Message}")), "OK");
        });
    }

    private async void Publish_Clicked(object sender, EventArgs e)
    {
        var version = viewModel.SelectedVersion;
        if (version is null) return;
        // The permission check comes before the status check, so a user without publish rights
        // sees the access message even on a non-Draft version.
        if (!viewModel.CanPublish) { await AaoDialogHost.Current.DisplayAlert("Zugriff verweigert", "Für Publish fehlt firedb.aao.publish.", "OK"); return; }
        if (version.Status != "Draft") { await AaoDialogHost.Current.DisplayAlert("Readonly", "Nur Entwürfe können veröffentlicht werden.", "OK"); return; }
        await RunAsync(async () =>
        {
            var result = await viewModel.ValidateVersionAsync(version.AaoVersionId);
            // Any validation error blocks publishing. Warnings only need confirmation, and a final
            // confirmation showing ValidFrom in short "g" format comes before the publish call and
            // the version reload.
            if (result.Errors.Count > 0)
            {
                await AaoDialogHost.Current.DisplayAlert("Publish blockiert", string.Join("\n", result.Errors.Select(x => $"{x.Code}: {x.Message}")), "OK");
                return;
            }
            if (result.Warnings.Count > 0 && !await AaoDialogHost.Current.DisplayAlert("Warnungen bestätigen", string.Join("\n", result.Warnings.Select(x => $"{x.Code}: {x.Message}")), "Trotzdem fortfahren", "Abbrechen")) return;
            if (await AaoDialogHost.Current.DisplayAlert("AAO veröffentlichen", $"{viewModel.SelectedAaoText} · V{version.VersionNumber}\nGültig ab: {version.ValidFrom:g}\nDieser Schritt erzeugt eine unveränderliche Veröffentlichung.", "Veröffentlichen", "Abbrechen"))
            {
                await viewModel.PublishVersionAsync(version.AaoVersionId);
                await viewModel.LoadVersionsAsync();
            }
        });
    }

    /// <summary>
    /// AddRuleAsync already reloads the matrix before configuring the sequence. It is loaded once
    /// more afterwards, so the view shows the state after the whole add step.
    /// </summary>
    private async void AddRule_Clicked(object sender, EventArgs e) =>
        await RunAsync(async () => { await AddRuleAsync(); await viewModel.LoadPlanMatrixAsync(); });

    private async void AddPosition_Clicked(object sender, EventArgs e) =>
        await RunAsync(async () => { await AddPositionAsync(); await viewModel.LoadPlanMatrixAsync(); });

    private async void Print_Clicked(object sender, EventArgs e)
    {
        // SelectedAaoId is nullable, and the pattern binds aaoId only when it has a value.
        if (viewModel.SelectedAaoId is not { } aaoId)
        {
            await AaoDialogHost.Current.DisplayAlert("Druckvorschau", "Bitte zuerst eine AAO auswählen.", "OK");
            return;
        }
        // The version id is optional and is null when no version is selected. The page is shown
        // modally inside its own NavigationPage.
        var page = new AaoPrintPreviewPage(aaoApi, aaoId, viewModel.SelectedVersion?.AaoVersionId);
        await Navigation.PushModalAsync(new NavigationPage(page));
    }

    private async void CreateAao_Clicked(object sender, EventArgs e)
    {
        if (!viewModel.CanManage)
        {
            await AaoDialogHost.Current.DisplayAlert("Zugriff verweigert", "Für das Anlegen fehlt firedb.aao.manage.", "OK");
            return;
        }
        var name = await AaoDialogHost.Current.DisplayPromptAsync("AAO anlegen", "Eindeutiger Name", "OK", "Cancel", initialValue: "");
        // The name must not be blank and is trimmed when sent. The description may be empty or
        // null.
        if (string.IsNullOrWhiteSpace(name)) return;
        var description = await AaoDialogHost.Current.DisplayPromptAsync("AAO anlegen", "Beschreibung", "OK", "Cancel", initialValue: "");
        // The change reason is prefilled with "Initialer Aufbau" and must not be blank.
        var reason = await AaoDialogHost.Current.DisplayPromptAsync("Erste Draft-Version", "Änderungsgrund", "OK", "Cancel", initialValue: "Initialer Aufbau");
        if (string.IsNullOrWhiteSpace(reason)) return;
        await RunAsync(async () =>
        {
            var created = await viewModel.CreateAaoAsync(new AaoCreateDto(
                name.Trim(), description, DateTimeOffset.Now, reason, "Über View_AAO angelegt"));
            await viewModel.LoadAsync();
            // After the reload, the new AAO is selected by the id the server returned. If the list
            // does not contain it, SelectedAao becomes null before LoadVersionsAsync runs.
            viewModel.SelectedAao = viewModel.Aaos.FirstOrDefault(x => x.AaoId == created.AaoId);
            await viewModel.LoadVersionsAsync();
        });
    }

    /// <summary>
    /// Each label is built from the damage, time and scope texts, and the choice is mapped back by
    /// rebuilding the same label. Duplicate labels pick the first row. Cancel or dismissal matches
    /// no row and returns null.
    /// </summary>
    private async Task<FireDB.ViewModels.Aao.AaoMatrixRowPresentation?> PickRuleAsync(string title)
    {
        var label = await AaoDialogHost.Current.DisplayActionSheet(title, "Abbrechen", null,
            viewModel.MatrixRows.Select(x => $"{x.DamageText} · {x.TimeText} · {x.ScopeText}").ToArray());
        return viewModel.MatrixRows.FirstOrDefault(x => $"{x.DamageText} · {x.TimeText} · {x.ScopeText}" == label);
    }

    /// <summary>
    /// Matches the choice back by VehicleText, so the first cell wins when vehicle texts repeat.
    /// Cancel returns null.
    /// </summary>
    private async Task<FireDB.ViewModels.Aao.AaoMatrixCellPresentation?> PickPositionAsync(FireDB.ViewModels.Aao.AaoMatrixRowPresentation row, string title)
    {
        var label = await AaoDialogHost.Current.DisplayActionSheet(title, "Abbrechen", null,
            row.Cells.Select(x => x.VehicleText).ToArray());
        return row.Cells.FirstOrDefault(x => x.VehicleText == label);
    }

    private async Task AddRuleAsync()
    {
        // All three catalog pickers are shown even if an earlier one was cancelled. A null from
        // any of them ends the method before anything is created.
        var damage = await PickCatalogAsync(viewModel.DamageTypes, "Schadenart", false);
        var time = await PickCatalogAsync(viewModel.TimeProfiles, "Zeitraum", false);
        var scope = await PickCatalogAsync(viewModel.Scopes, "Geltungsbereich", false);
        if (damage is null || time is null || scope is null) return;
        // The recommendation is "Base" for a scope of type "Default" and "Supplement" otherwise.
        // It is listed first, followed by the other strategies. For a non-Default scope the sheet
        // offers Supplement, Base, Replace.
        var defaultStrategy = scope.Type == "Default" ? "Base" : "Supplement";
        var actions = new[] { defaultStrategy }.Concat(new[] { "Base", "Supplement", "Replace" }.Where(x => x != defaultStrategy)).ToArray();
        var strategy = await AaoDialogHost.Current.DisplayActionSheet("Regeltyp · Empfehlung: " + defaultStrategy, "Abbrechen", null, actions);
        // A sheet dismissed without the cancel button may return null, which aborts like the
        // cancel button.
        if (strategy is null || strategy == "Abbrechen") return;
        // Relies on a selected version being present.
        var created = await viewModel.CreateRuleAsync(viewModel.SelectedVersion!.AaoVersionId, new AaoRuleCreateDto(
            damage.Id, time.Id, scope.Id, strategy, 0, null));
        await viewModel.LoadPlanMatrixAsync();
        var id = created.Id;
        // When the server returns an id, the row is found by RuleId. Otherwise the last row with
        // the same damage, time and scope ids is used. If no row is found, the sequence step is
        // skipped.
        var row = id.HasValue ? viewModel.MatrixRows.FirstOrDefault(x => x.RuleId == id) : viewModel.MatrixRows.LastOrDefault(x => x.SchadenartId == damage.Id && x.ZeitraumId == time.Id && x.ScopeId == scope.Id);
        if (row is not null)
            await ConfigureSequenceAsync(row);
    }
}
