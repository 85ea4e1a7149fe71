/*
 * Maps procurement resource kind strings such as "cases" to German labels, list and detail view
 * models, and repositories. It also turns field keys, JSON values and enum-like strings into
 * German display text. ProcurementViewBase gives each procurement screen a scrollable layout with
 * a state label above a body panel. It runs a cancellable reload cycle that awaits the derived
 * LoadAsync and then calls Render, and it offers helpers for error text, commands that report
 * failures in an alert, and styled labels and cards. Each new reload cancels the one before it,
 * and unloading the view cancels pending work.
 */
using System.Globalization;
using System.Text.Json;
using FireDB.Client.Procurement.Repositories;
using FireDB.Client.Procurement.ViewModels;
using FireDB.PIM.Controls;
using FireDB.PIM.Navigation;
using Microsoft.Maui.Controls.Shapes;
using Errors = FireDB.Client.Procurement.Errors;

namespace FireDB.PIM.Views;

/// <summary>
/// Static lookup tables keyed by the kind string; the factory methods below throw
/// ArgumentOutOfRangeException for any kind they do not list, while Label falls back to the raw
/// kind.
/// </summary>
internal static class ProcurementUi {
    /// <summary>
    /// Parsing tries the current culture first and falls back to invariant culture, so both "2,5" on a
    /// German device and "2.5" are accepted; thousands separators are not accepted in either culture.
    /// </summary>
    public static bool TryParseDecimal(string? text, out decimal value) =>
        decimal.TryParse(text, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out value)
        || decimal.TryParse(text, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// Keys are the same kind strings that ListVm, DetailVm and Repository switch on; the default
    /// comparer makes lookups case-sensitive, so "Cases" finds no entry.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Labels =
        new Dictionary<string, string> {
            ["cases"] = "Beschaffungsakten",
            ["requirements"] = "Bedarfe",
            ["specifications"] = "Spezifikationen",
            ["procedures"] = "Vergabeverfahren",
            ["solicitations"] = "Angebotsanfragen",
            ["tenders"] = "Ausschreibungen",
            ["participants"] = "Teilnehmende",
            ["bids"] = "Angebote",
            ["openings"] = "Angebotsöffnungen",
            ["evaluations"] = "Bewertungen",
            ["awards"] = "Zuschläge",
            ["orders"] = "Bestellungen",
            ["receipts"] = "Wareneingänge",
            ["documents"] = "Dokumente",
            ["document-requirements"] = "Dokumentanforderungen",
            ["regulatory"] = "Regelwerke",
            ["jurisdictions"] = "Geltungsbereiche",
            ["regulatory-profile-versions"] = "Freigabe & Veröffentlichung",
            ["regulatory-rules"] = "Regelwerk konfigurieren",
            ["regulatory-rule-versions"] = "Regelversionen",
            ["regulatory-sources"] =
                "Quellen & Nachweise",
            ["regulatory-decisions"] = "Regelwerk testen" };

    /// <summary>
    /// Unknown kinds are returned unchanged, e.g. Label("foo") yields "foo", so a missing entry
    /// shows the raw key instead of failing.
    /// </summary>
    public static string Label(string kind) {
        return Labels.TryGetValue(kind, out var value) ? value : kind;
    }

    /// <summary>
    /// Listed keys get fixed German names. Any other key is split on underscores with empty parts
    /// dropped, each part is title-cased in the current culture, and the parts are joined with
    /// spaces, e.g. "unit_price" becomes "Unit Price" and "__net_total" becomes "Net Total".
    /// </summary>
    public static string FieldLabel(string key) {
        return key switch {
            "stable_key" => "Kennung",
            "display_name" => "Bezeichnung",
            "jurisdiction_type" => "Art",
            "active" => "Status",
            "country_code" => "Land",
            "parent_jurisdiction_id" => "Übergeordneter Geltungsbereich",
            "rule_family" => "Regelbereich",
            "authority_class" => "Art der Grundlage",
            "effective_from" => "Gültig ab",
            "effective_to" => "Gültig bis",
            "source_type" => "Quellenart",
            "publisher" => "Herausgeber",
            "citation_version" => "Fassung",
            "status" => "Status",
            "description" => "Beschreibung",
            _ =>
                string.Join(" ", key.Split('_', StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => 
                       System.Globalization.CultureInfo.CurrentCulture.TextInfo.ToTitleCase(x))) };
    }

    /// <summary>
    /// Undefined also covers a default JsonElement. Strings go through DisplayValue, arrays show
    /// only their length (e.g. three items give "3 Einträge"), and objects get a fixed placeholder.
    /// Numbers fall through to GetRawText, so 12.50 stays "12.50" and is not formatted for the
    /// current culture.
    /// </summary>
    public static string Value(JsonElement value) {
        return value.ValueKind switch {
            JsonValueKind.Undefined or JsonValueKind.Null => "–",
            JsonValueKind.True => "Ja",
            JsonValueKind.False => "Nein",
            JsonValueKind.String =>
                DisplayValue(value.GetString()),
            JsonValueKind.Array => $"{value.GetArrayLength()} Einträge",
            JsonValueKind.Object => "Strukturierte Daten",
            _ => value.GetRawText() };
    }

    /// <summary>
    /// Matching is exact and case-sensitive, and unlisted values are returned unchanged. The
    /// null-or-empty arm catches a null even though the parameter is declared non-nullable, which
    /// matters because Value passes GetString() straight in.
    /// </summary>
    public static string DisplayValue(string value) {
        return value switch {
            "Draft" => "Entwurf",
            "Submitted" =>
                "Zur Freigabe eingereicht",
            "SubmittedForReview" =>
                "Zur Prüfung eingereicht",
            "InReview" => "In Prüfung",
            "Approved" => "Freigegeben",
            "Published" => "Veröffentlicht",
            "Rejected" => "Abgelehnt",
            "Active" => "Aktiv",
            "Inactive" => "Inaktiv",
            "OwnerApproved" =>
                "Durch Verantwortliche freigegeben",
            "ReturnedForRevision" =>
                "Zur Überarbeitung zurückgegeben",
            "Global" => "Gesamte Installation",
            "LegalEntity" => "Rechtsträger",
            "Station" => "Ortswehr",
            "City" => "Stadt/Kommune",
            "Gross" => "Brutto",
            "Net" => "Netto",
            "PurchaseOrder" => "Bestellung",
            "Requirement" => "Bedarf",
            "Award" => "Zuschlag",
            "ProcurementCase" =>
                "Beschaffungsakte",
            "Procedure" => "Vergabeverfahren",
            "Document" => "Dokument",
            "InternalPolicy" =>
                "Interne Organisationsregel",
            "MunicipalPolicy" =>
                "Kommunale Vorgabe",
            "State" =>
                "Landesrechtliche Vorgabe",
            "Federal" =>
                "Bundesrechtliche Vorgabe",
            "EU" =>
                "Europäische Vorgabe",
            "Safety" =>
                "Arbeitsschutz / Sicherheit",
            "gt" => "größer als",
            "gte" => "größer oder gleich",
            "lt" => "kleiner als",
            "lte" => "kleiner oder gleich",
            "equals" => "genau gleich",
            "EUR" => "€ – Euro",
            "ValueBasedApproval" =>
                "Wertabhängige Freigabe",
            "DocumentRequirement" =>
                "Dokumentpflicht",
            "MinimumBids" =>
                "Mindestanzahl Angebote",
            "ProcedureSelection" =>
                "Verfahrenswahl",
            "OpeningQuorum" =>
                "Besetzung der Angebotsöffnung",
            "SafetyRequirement" =>
                "Arbeitsschutz / PSA",
            "Approval" => "Freigabe",
            "Provided" => "Vorhanden",
            "Reviewed" => "Geprüft",
            null or "" => "–",
            _ => value };
    }

    /// <summary>
    /// Builds a new list view model on each call, all sharing the given facade; a kind not listed
    /// here throws ArgumentOutOfRangeException naming the kind parameter.
    /// </summary>
    public static ProcurementListViewModel ListVm(
        IProcurementClientFacade f,
        string kind) {
        return kind switch {
            "cases" =>
                new ProcurementCaseListViewModel(f),
            "requirements" =>
                new ProcurementRequirementListViewModel(f),
            "specifications" =>
                new ProcurementSpecificationListViewModel(f),
            "procedures" =>
                new ProcurementProcedureListViewModel(f),
            "solicitations" =>
                new ProcurementSolicitationListViewModel(f),
            "tenders" =>
                new ProcurementTenderListViewModel(f),
            "participants" =>
                new ProcurementParticipantListViewModel(f),
            "bids" => new ProcurementBidListViewModel(f),
            "openings" =>
                new ProcurementOpeningListViewModel(f),
            "evaluations" =>
                new ProcurementEvaluationListViewModel(f),
            "awards" =>
                new ProcurementAwardListViewModel(f),
            "orders" =>
                new ProcurementOrderListViewModel(f),
            "receipts" =>
                new ProcurementReceiptListViewModel(f),
            "documents" =>
                new ProcurementDocumentListViewModel(f),
            "document-requirements" =>
                new ProcurementDocumentRequirementListViewModel(f),
            "regulatory" =>
                new ProcurementRegulatoryProfileListViewModel(f),
            "regulatory-decisions" =>
                new ProcurementRegulatoryDecisionListViewModel(f),
            "jurisdictions" =>
                new ProcurementJurisdictionListViewModel(f),
            "regulatory-profile-versions" =>
                new ProcurementRegulatoryProfileVersionListViewModel(f),
            "regulatory-rules" =>
                new ProcurementRegulatoryRuleListViewModel(f),
            "regulatory-rule-versions" =>
                new ProcurementRegulatoryRuleVersionListViewModel(f),
            "regulatory-sources" =>
                new ProcurementRegulatorySourceListViewModel(f),
            _ =>
                throw new ArgumentOutOfRangeException(nameof(kind)) };
    }

    /// <summary>
    /// Builds a new detail view model per call from the same facade; kinds not listed in this
    /// switch throw ArgumentOutOfRangeException, so this list must be checked separately from
    /// ListVm when a kind is added.
    /// </summary>
    public static ProcurementDetailViewModel DetailVm(
        IProcurementClientFacade f,
        string kind) {
        return kind switch {
            "cases" =>
                new ProcurementCaseDetailViewModel(f),
            "requirements" =>
                new ProcurementRequirementDetailViewModel(f),
            "specifications" =>
                new ProcurementSpecificationDetailViewModel(f),
            "procedures" =>
                new ProcurementProcedureDetailViewModel(f),
            "solicitations" =>
                new ProcurementSolicitationDetailViewModel(f),
            "tenders" =>
                new ProcurementTenderDetailViewModel(f),
            "participants" =>
                new ProcurementParticipantDetailViewModel(f),
            "openings" =>
                new ProcurementOpeningDetailViewModel(f),
            "evaluations" =>
                new ProcurementEvaluationDetailViewModel(f),
            "awards" =>
                new ProcurementAwardDetailViewModel(f),
            "orders" =>
                new ProcurementOrderDetailViewModel(f),
            "receipts" =>
                new ProcurementReceiptDetailViewModel(f),
            "documents" =>
                new ProcurementDocumentDetailViewModel(f),
            "document-requirements" =>
                new ProcurementDocumentRequirementDetailViewModel(f),
            "regulatory" =>
                new ProcurementRegulatoryProfileDetailViewModel(f),
            "jurisdictions" =>
                new ProcurementJurisdictionDetailViewModel(f),
            "regulatory-profile-versions" =>
                new ProcurementRegulatoryProfileVersionDetailViewModel(f),
            "regulatory-rules" =>
                new ProcurementRegulatoryRuleDetailViewModel(f),
            "regulatory-rule-versions" =>
                new ProcurementRegulatoryRuleVersionDetailViewModel(f),
            "regulatory-sources" =>
                new ProcurementRegulatorySourceDetailViewModel(f),
            "regulatory-decisions" =>
                new ProcurementRegulatoryDecisionViewModel(f),
            _ =>
                throw new ArgumentOutOfRangeException(nameof(kind)) };
    }

    /// <summary>
    /// Returns repositories already exposed by the facade instead of creating new ones, so all
    /// callers for a kind share that repository instance.
    /// </summary>
    public static IProcurementResourceRepository Repository(
        IProcurementClientFacade f,
        string kind) {
        return kind switch {
            "cases" => f.Cases,
            "requirements" => f.Requirements,
            "specifications" => f.Specifications,
            "procedures" => f.Procedures,
            "solicitations" => f.Solicitations,
            "tenders" => f.Tenders,
            "participants" => f.Participants,
            "bids" => f.Bids,
            "openings" => f.Openings,
            "evaluations" => f.Evaluations,
            "awards" => f.Awards,
            "orders" => f.Orders,
            "receipts" => f.Receipts,
            "documents" => f.Documents,
            "document-requirements" =>
                f.DocumentRequirements,
            "regulatory" =>
                f.RegulatoryProfiles,
            "jurisdictions" =>
                f.Jurisdictions,
            "regulatory-profile-versions" =>
                f.RegulatoryProfileVersions,
            "regulatory-rules" =>
                f.RegulatoryRules,
            "regulatory-rule-versions" =>
                f.RegulatoryRuleVersions,
            "regulatory-sources" =>
                f.RegulatorySources,
            "regulatory-decisions" =>
                f.RegulatoryDecisions,
            _ =>
                throw new ArgumentOutOfRangeException(nameof(kind))
        };
    }
}

/// Shared states, error presentation, and intentional command handling keep every
/// procurement screen precise without blocking the user interface.
public abstract class ProcurementViewBase :
    ContentView, InventoryViewLifecycle {
    /// <summary>
    /// Used by Owner to reach the active workspace window when showing dialogs.
    /// </summary>
    protected readonly IPimNavigationService Navigation;
    /// <summary>
    /// Cleared at the start of every reload; derived classes fill it in Render.
    /// </summary>
    protected readonly VerticalStackLayout Body = new() {
        Spacing = 10};
    /// <summary>
    /// Holds loading, error or empty-state text above the body; State hides it when the text is
    /// empty.
    /// </summary>
    protected readonly Label StateLabel = new() {
        FontSize = 13};
    /// <summary>
    /// Belongs to the most recent reload only. Each ReloadAsync replaces it, and
    /// CancelPendingOperations sets it to null.
    /// </summary>
    protected CancellationTokenSource? LoadCts;

    /// <summary>
    /// Places the state label above the body inside one always-visible vertical scroll view, so
    /// both scroll together.
    /// </summary>
    protected ProcurementViewBase(IPimNavigationService navigation) {
        Navigation = navigation;
        StateLabel.TextColor = InventoryVisual.Color(
            "PimTextHint", "#374151");
        Content = new ScrollView {
            VerticalScrollBarVisibility =
                ScrollBarVisibility.Always,
            Content = new VerticalStackLayout {
                Spacing = 12,
                Children = { StateLabel, Body }
            }
        };

        // Leaving the visual tree cancels any running load so it can neither render into a
        // detached view nor keep working.
        Unloaded += (_, _) => CancelPendingOperations();
    }

    protected abstract Task LoadAsync(CancellationToken ct);
    protected abstract void Render();

    /// <summary>
    /// Cancels and disposes the previous load, starts a new token source, shows the loading text,
    /// empties the body and awaits LoadAsync. Only cancellation of its own token is swallowed;
    /// other exceptions reach the caller. If reload A is still loading when the user starts reload
    /// B, A's token is cancelled, and even if A finishes anyway its source no longer equals
    /// LoadCts, so only B renders.
    /// </summary>
    protected async Task ReloadAsync() {
        LoadCts?.Cancel();
        LoadCts?.Dispose();
        var current = new CancellationTokenSource();
        LoadCts = current;
        // The loading text stays visible after a successful load unless Render changes the state
        // label, for example by calling State.
        StateLabel.Text = LoadingText;
        StateLabel.IsVisible = true;
        InventoryVisual.Clear(Body);

        try {
            await LoadAsync(current.Token);
        } catch (OperationCanceledException) when (
            current.IsCancellationRequested) {
            return;
        }

        // The reference check also stops rendering after CancelPendingOperations has set LoadCts
        // to null, or after a newer reload has replaced it.
        if (current.IsCancellationRequested
            || !ReferenceEquals(current, LoadCts)) return;
        Render();
    }

    /// <summary>
    /// Derived screens may override this text; it is only used by ReloadAsync, while State always
    /// shows the fixed loading text.
    /// </summary>
    protected virtual string LoadingText {
        get { return "Daten werden geladen …"; }
    }

    /// <summary>
    /// Checks in priority order: loading or refreshing, then error, then empty, then nothing. A
    /// view model that has both an Error and IsEmpty shows the error text, and the label is hidden
    /// when no text remains.
    /// </summary>
    protected void State(ProcurementViewModelBase vm) {
        StateLabel.Text = vm.IsLoading
            || vm.IsRefreshing
                ? "Daten werden geladen …"
                : vm.Error is not null
                    ? FriendlyError(vm.Error)
                    : vm.IsEmpty
                        ? "Keine Einträge vorhanden."
                        : string.Empty;
        StateLabel.IsVisible = !string.IsNullOrEmpty(
        StateLabel.Text);
    }

    
    /// <summary>
    /// Gives a short label for each error kind, and "Hinweis:" for any kind not listed.
    /// </summary>
    protected static string ErrorPrefix(
        Errors.ProcurementClientError error) {
        return error.Kind switch {
            Errors.ProcurementClientErrorKind.Conflict =>
                "Versionskonflikt:",
            Errors.ProcurementClientErrorKind.Confidentiality =>
                "Vertraulich:",
            Errors.ProcurementClientErrorKind.Authorization =>
                "Keine Berechtigung:",
            Errors.ProcurementClientErrorKind.Transport =>
                "Netzwerk:",
            _ => "Hinweis:"
        };
    }

    /// <summary>
    /// Gives a full German sentence for each listed error kind and a generic retry message for all
    /// others; the Confidentiality text says the content is hidden for the current user.
    /// </summary>
    protected static string FriendlyError(Errors.ProcurementClientError error) {
        return error.Kind switch {
            Errors.ProcurementClientErrorKind.Conflict =>
                "Die Daten wurden zwischenzeitlich von einer anderen Person "
                    + "geändert. Bitte aktualisieren und erneut prüfen.",
            Errors.ProcurementClientErrorKind.Authorization =>
                "Für diese Aktion fehlt die erforderliche Berechtigung.",
            Errors.ProcurementClientErrorKind.Transport =>
                "Der Server ist derzeit nicht erreichbar. Bitte prüfen Sie die "
                    + "Verbindung und versuchen Sie es erneut.",
            Errors.ProcurementClientErrorKind.Confidentiality =>
                "Dieser Inhalt ist vertraulich und für den aktuellen Benutzer "
                    + "nicht sichtbar.",
            _ =>
                "Die Aktion konnte nicht abgeschlossen werden. Bitte "
                    + "aktualisieren und versuchen Sie es erneut."
        };
    }

    /// <summary>
    /// Each click starts a fresh ReloadAsync, so repeated clicks cancel the earlier load instead of
    /// running in parallel. Exceptions other than the load's own cancellation are not caught here.
    /// </summary>
    protected Button RefreshButton() {
        var b = InventoryVisual.HeaderAction(
            "Aktualisieren", false);
        b.Clicked += async (_, _) => await ReloadAsync();
        return b;
    }

    /// <summary>
    /// Returns true only when the command completes. Cancellation returns false without an alert. A
    /// client exception shows its ReasonCode when that is non-null, otherwise the FriendlyError
    /// text, and any other exception shows its Message. If Owner finds no page, its
    /// InvalidOperationException is thrown from inside the catch block and escapes the method.
    /// </summary>
    protected async Task<bool> RunCommandAsync(string title, Func<Task> command) {
        try {
            await command();
            return true;
        } catch (OperationCanceledException) {
            return false;
        } catch (Errors.ProcurementClientException ex) {
            await Owner().DisplayAlert(
                title,
                ex.Error.ReasonCode ?? FriendlyError(ex.Error),
                "OK");
            return false;
        } catch (Exception ex) {
            await Owner().DisplayAlert(
                title,
                ex.Message,
                "OK");
            return false;
        }
    }

    private void OnUnloaded(
        object? sender,
        EventArgs e) {
        CancelPendingOperations();
    }

    /// <summary>
    /// Prefers the page of the navigation workspace's window and falls back to the window this view
    /// is attached to; if neither has a page, no dialog can be shown and an exception is thrown.
    /// </summary>
    protected Page Owner() {
        var page = Navigation.Workspace.Window?.Page
                   ?? Window?.Page
                   ?? throw new InvalidOperationException(
                       "Der Dialog benötigt das aktive PIM-Fenster.");

        return page;
    }

    /// <summary>
    /// Headings use bold 16-point text and body text uses 13-point text; each style passes its own
    /// resource key and hex value to InventoryVisual.Color.
    /// </summary>
    protected static Label Text(string value, bool heading = false) {
        return new Label {
            Text = value,
            FontSize = heading ? 16 : 13,
            FontAttributes = heading
                ? FontAttributes.Bold
                : FontAttributes.None,
            TextColor = InventoryVisual.Color(
                heading ? "PimTextPrimary" : "PimTextHint",
                heading ? "#111827" : "#374151")
        };
    }

    /// <summary>
    /// Wraps content in a white panel with 12 units of padding, a light border and corners rounded
    /// to 8.
    /// </summary>
    protected static Border Card(View content) {
        return new Border {
            BackgroundColor = Microsoft.Maui.Graphics.Colors.White,
            Content = content,
            Padding = 12,
            Stroke = InventoryVisual.Color(
                "PimBorderLight", "#E5E7EB"),
            StrokeShape = new RoundRectangle {
                CornerRadius = 8}
        };
    }

    /// <summary>
    /// An external refresh request goes through the same cancel-and-replace reload path as the
    /// refresh button.
    /// </summary>
    Task InventoryViewLifecycle.RefreshAsync() {
        return ReloadAsync();
    }

    /// <summary>
    /// After this runs LoadCts is null, so a load still in flight fails the reference check in
    /// ReloadAsync and skips Render, and the next ReloadAsync's null-conditional calls do nothing
    /// before it creates a new source.
    /// </summary>
    public void CancelPendingOperations() {
        LoadCts?.Cancel();
        LoadCts?.Dispose(); LoadCts = null;
    }
}
