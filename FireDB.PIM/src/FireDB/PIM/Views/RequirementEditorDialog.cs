/*
 * A modal MAUI page that collects a procurement requirement and either creates a new one or
 * updates an existing one through the view model. The requirement covers title, reason, positions,
 * legal entity, station, contact, approval responsibility, estimated gross value and documents.
 * ShowAsync pushes the page and awaits a TaskCompletionSource that FinishAsync completes after
 * popping it. OnAppearing loads the operational catalog once and, in edit mode, LoadExisting fills
 * the controls from the resource's JSON fields by looking up catalog items by id. Handlers share a
 * dirty flag that CloseAsync checks before discarding. SaveAsync validates, creates or updates,
 * reconciles positions call by call while passing each returned RowVersion on, then uploads
 * documents.
 */
using System.Globalization;
using System.Text.Json;
using FireDB.Client.Procurement.Errors;
using FireDB.Client.Procurement.Repositories;
using FireDB.Client.Procurement.ViewModels;
using FireDB.PIM.Controls;
using FireDB.PIM.Navigation;
using FireDB.Shared.DTOs.Procurement;
using Microsoft.Maui.Controls.Shapes;

namespace FireDB.PIM.Views;

/// <summary>
/// Holds every draft value only in controls and fields; nothing reaches the server until SaveAsync
/// runs.
/// </summary>
internal sealed class RequirementEditorDialog : ContentPage
{
    /// <summary>
    /// Built per dialog over the operations repository and also set as BindingContext; all catalog,
    /// create, update and line calls go through it.
    /// </summary>
    private readonly ProcurementRequirementEditorViewModel viewModel;
    private readonly IProcurementDocumentWorkspaceRepository documents;
    private readonly IPimNavigationService navigation;
    /// <summary>
    /// Completed only by FinishAsync, always with true, so a caller of ShowAsync resumes after the
    /// modal is popped whether the user saved or cancelled.
    /// </summary>
    private readonly TaskCompletionSource<bool> completion = new();
    private readonly Entry title = new() { Placeholder = "Kurze Bezeichnung", BackgroundColor = Colors.White };
    private readonly Editor reason = new() { Placeholder = "Warum wird die Beschaffung benötigt?", HeightRequest = 90, BackgroundColor = Colors.White };
    private readonly DatePicker desiredDate = new() { Format = "dd.MM.yyyy", BackgroundColor = Colors.White };
    private readonly CheckBox useDesiredDate = new();
    private readonly Entry amount = new() { Placeholder = "0,00", Keyboard = Keyboard.Numeric, BackgroundColor = Colors.White };
    private readonly Label entityLabel = new() { Text = "Noch nicht ausgewählt" };
    private readonly Label stationLabel = new() { Text = "Nicht festgelegt" };
    private readonly Label contactLabel = new() { Text = "Nicht festgelegt" };
    private readonly Label approvalLabel = new() { Text = "Automatisch gemäß Regelwerk" };
    private readonly VerticalStackLayout lineHost = new() { Spacing = 6 };
    private readonly VerticalStackLayout attachmentHost = new() { Spacing = 4 };
    /// <summary>
    /// Draft positions in display order; SaveAsync attaches the estimated gross value to index 0
    /// only, so reordering would move the value.
    /// </summary>
    private readonly List<DraftLine> lines = [];
    /// <summary>
    /// Picked files are kept as FileResult handles and only read and uploaded after the requirement
    /// itself has been saved.
    /// </summary>
    private readonly List<FileResult> attachments = [];
    /// <summary>
    /// Null selects create mode; a value switches the header, button text, LoadExisting and the
    /// update path in SaveAsync.
    /// </summary>
    private readonly ProcurementResourceDto? existing;
    /// <summary>
    /// The legal entity is mandatory for saving and is also the precondition for choosing an
    /// approval role.
    /// </summary>
    private ProcurementCatalogItemDto? entity;
    private ProcurementStationCatalogItemDto? station;
    private ProcurementMemberCatalogItemDto? contactMember;
    private ProcurementMemberCatalogItemDto? approvalMember;
    private ProcurementRoleCatalogItemDto? approvalRole;
    /// <summary>
    /// Set to "Automatic", "Role" or "Member" by SelectApprovalAsync, or taken as stored by
    /// LoadExisting; any other string shows as automatic in UpdateApprovalLabel but is sent
    /// unchanged.
    /// </summary>
    private string approvalMode = "Automatic";
    /// <summary>
    /// Null until OnAppearing loads it; the selection methods load it on demand with ??= if that
    /// first load failed.
    /// </summary>
    private ProcurementOperationalCatalogDto? catalog;
    private ProcurementArticleCatalogItemDto? selectedArticle;
    /// <summary>
    /// When set, SaveLineAsync overwrites this existing DraftLine in place instead of appending a
    /// new one.
    /// </summary>
    private DraftLine? editingLine;
    private readonly Label selectedArticleLabel = new() { Text = "Ohne Artikelstamm-Bezug", TextColor = Color.FromArgb("#4B5563") };
    private readonly Entry lineTitle = new() { Placeholder = "Bezeichnung der Position", BackgroundColor = Colors.White };
    private readonly Editor lineDescription = new() { Placeholder = "Fachliche Beschreibung dieser Position", HeightRequest = 72, BackgroundColor = Colors.White };
    private readonly Entry lineQuantity = new() { Placeholder = "Menge", Keyboard = Keyboard.Numeric, BackgroundColor = Colors.White };
    private readonly Entry lineUnit = new() { Placeholder = "Einheit, z. B. Stück", Text = "Stück", BackgroundColor = Colors.White };
    /// <summary>
    /// Assigned in the constructor because its handler is the instance method SaveLineAsync; its
    /// caption switches between adding and applying a change.
    /// </summary>
    private readonly Button saveLine;
    /// <summary>
    /// saving blocks a second SaveAsync, dirty tracks unsaved edits, closing makes FinishAsync run
    /// once, and initializing mutes Changed while LoadExisting writes the controls.
    /// </summary>
    private bool saving, dirty, closing, initializing;

    /// <summary>
    /// Private so that dialogs are only created through ShowAsync, which also awaits completion.
    /// </summary>
    private RequirementEditorDialog(IProcurementOperationalRepository operations, IProcurementDocumentWorkspaceRepository documents, IPimNavigationService navigation, ProcurementResourceDto? existing = null)
    {
        viewModel = new ProcurementRequirementEditorViewModel(operations);
        this.documents = documents;
        this.navigation = navigation;
        this.existing = existing;
        BindingContext = viewModel;
        Title = existing is null ? "Neuen Bedarf erfassen" : "Bedarf bearbeiten";
        BackgroundColor = Color.FromArgb("#66000000");
        // Text edits go through Changed so that programmatic filling during LoadExisting does not
        // count as a user change.
        title.TextChanged += Changed;
        lineDescription.TextChanged += Changed;
        reason.TextChanged += Changed;
        amount.TextChanged += Changed;
        // This handler bypasses the initializing check, which is harmless because LoadExisting
        // resets dirty at its end.
        useDesiredDate.CheckedChanged += (_, _) => dirty = true;
        saveLine = Action("Position hinzufügen", SaveLineAsync);

        var content = new VerticalStackLayout { Padding = 18, Spacing = 14 };
        content.Children.Add(WorkPair("Grunddaten", Section("Eingaben", Field("Bezeichnung", title)), "Beschreiben Sie kurz und eindeutig, was benötigt wird. Die Bezeichnung hilft, Bedarf, Vorgang und Dokumente wiederzufinden."));
        Button searchArticle = Action("Artikel suchen", SelectArticleAsync);
        // Only clears the article chosen for the line editor; positions already added keep their
        // article.
        Button clearArticle = Action("Artikelbezug entfernen", () =>
        {
            selectedArticle = null;
            selectedArticleLabel.Text = "Ohne Artikelstamm-Bezug";
            dirty = true;
            return Task.CompletedTask;
        });
        content.Children.Add(WorkPair("Positionen", Section("Eingaben",
            // Makes the article choice an additive alternative to free-text lines.
            new HorizontalStackLayout { Spacing = 8, Children = { searchArticle, clearArticle } }, selectedArticleLabel,
            new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(130), new ColumnDefinition(130) },
                ColumnSpacing = 8,
                Children = { lineTitle, lineQuantity, lineUnit }
            }.Columns(),
            Field("Beschreibung", lineDescription), saveLine, lineHost), "Eine Position beschreibt einen einzelnen Artikel oder eine frei beschriebene Sache beziehungsweise Leistung."));
        Button searchEntity = Action("Rechtsträger suchen", SelectEntityAsync);
        Button searchStation = Action("Ortswehr suchen", SelectStationAsync);
        content.Children.Add(WorkPair("Zuständigkeit", Section("Eingaben", Row("Rechtsträger", entityLabel, searchEntity), Row("Ortswehr / Organisation", stationLabel, searchStation)), "Der Rechtsträger beschafft rechtlich und wirtschaftlich. Die Ortswehr bezeichnet die Organisation, für die der Bedarf bestimmt ist."));
        Button searchContact = Action("Anforderer auswählen", SelectContactAsync);
        Button removeContact = Action("Anforderer entfernen", () =>
        {
            contactMember = null;
            contactLabel.Text = "Nicht festgelegt";
            dirty = true;
            return Task.CompletedTask;
        });
        content.Children.Add(WorkPair("Ansprechpartner", Section("Eingaben", contactLabel, new HorizontalStackLayout { Spacing = 8, Children = { searchContact, removeContact } }), "Der optionale Anforderer ist der fachliche Ansprechpartner. Er muss nicht mit der Person identisch sein, die den Bedarf in FireDB erfasst."));
        content.Children.Add(WorkPair("Begründung & Termin", Section("Eingaben", Field("Begründung", reason), new HorizontalStackLayout { Spacing = 8, Children = { useDesiredDate, new Label { Text = "Gewünschten Termin festlegen", VerticalTextAlignment = TextAlignment.Center }, desiredDate } }), "Die Begründung bleibt Teil des Vorgangs. Der gewünschte Termin ist noch kein verbindlicher Liefertermin."));
        content.Children.Add(WorkPair("Geschätzter Wert", Section("Eingaben", Field("Bruttobetrag", amount), new Label { Text = "Währung: € – Euro   ·   Wertbasis: Brutto" }), "Der geschätzte Beschaffungswert wird für Freigabe- und Verfahrensregeln verwendet; der spätere Bestellwert kann abweichen."));
        Button searchApproval = Action("Freigabe festlegen", SelectApprovalAsync);
        content.Children.Add(WorkPair("Freigabe", Section("Eingaben", approvalLabel, searchApproval), "FireDB ermittelt Pflichtfreigaben aus Regelwerk und Workflow. Eine gewählte Rolle oder Person ist eine zusätzliche Verantwortung und hebt zwingende Vorgaben nicht auf."));
        Button addDocument = Action("Dokument hinzufügen", AddAttachmentAsync);
        content.Children.Add(WorkPair("Dokumente", Section("Eingaben", attachmentHost, addDocument), "Fügen Sie bei Bedarf technische Unterlagen, Fotos oder Nachweise hinzu. Dokumente bleiben versioniert mit dem Bedarf verbunden."));

        // Cancelling takes the same path as the hardware back button, including the discard
        // confirmation when dirty.
        Button cancel = Action("Abbrechen", CloseAsync);
        // The save button gets the primary style; the AutomationId gives UI automation a stable
        // handle for it.
        Button save = Action(existing is null ? "Bedarf speichern" : "Änderungen speichern", SaveAsync, true);
        save.AutomationId = "RequirementEditor_Save";
        string headerTitle = existing is null ? "Neuen Bedarf erfassen" : "Bedarf bearbeiten";
        // In edit mode the subtitle shows the requirement number and its status formatted by
        // ProcurementUi.DisplayValue.
        string headerSubtitle = existing is null ? "Alle Angaben werden erst mit „Bedarf speichern“ übernommen." : existing.Number + " · " + ProcurementUi.DisplayValue(existing.Status);
        // Three rows: a fixed header, a star-sized scrolling body and a fixed footer for the
        // buttons.
        var workArea = new Grid
        {
            RowDefinitions = { new RowDefinition(64), new RowDefinition(GridLength.Star), new RowDefinition(70) },
            MaximumWidthRequest = 1380,
            MaximumHeightRequest = 960,
            MinimumWidthRequest = 320,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            BackgroundColor = Color.FromArgb("#FFE0AA"),
            Children =
            {
                new Border
                {
                    BackgroundColor = Color.FromArgb("#FFE0AA"),
                    Padding = new Thickness(18, 10),
                    Content = new VerticalStackLayout
                    {
                        Children =
                        {
                            new Label { Text = headerTitle, FontSize = 22, FontAttributes = FontAttributes.Bold },
                            new Label { Text = headerSubtitle }
                        }
                    }
                }
            }
        };
        // The form body sits in the star row so only the inputs scroll while header and buttons
        // stay visible.
        workArea.Children.Add(new ScrollView { Content = content, Orientation = ScrollOrientation.Vertical, VerticalScrollBarVisibility = ScrollBarVisibility.Always, HorizontalScrollBarVisibility = ScrollBarVisibility.Never }.AtRow(1));
        workArea.Children.Add(new Border
        {
            BackgroundColor = Colors.White,
            Padding = 10,
            Content = new HorizontalStackLayout { HorizontalOptions = LayoutOptions.End, Spacing = 10, Children = { cancel, save } }
        }.AtRow(2));
        var overlay = new Grid { Padding = 24, BackgroundColor = Color.FromArgb("#66000000"), Children = { workArea } };
        // Keeps the work area inside the overlay minus its 24 padding on each side, clamped to
        // 320–1380 wide and 420–960 high. For example, an overlay of 1000 by 700 gives 952 by 652,
        // and one 2000 wide gives 1380.
        overlay.SizeChanged += (_, _) =>
        {
            workArea.WidthRequest = Math.Min(1380, Math.Max(320, overlay.Width - 48));
            workArea.HeightRequest = Math.Min(960, Math.Max(420, overlay.Height - 48));
        };
        workArea.AutomationId = "PimLargeWorkDialog";
        Content = overlay;
    }

    /// <summary>
    /// Opens the dialog in create mode and returns only after it has closed.
    /// </summary>
    public static async Task ShowAsync(Page owner, IProcurementOperationalRepository operations, IProcurementDocumentWorkspaceRepository documents, IPimNavigationService navigation)
    {
        var dialog = new RequirementEditorDialog(operations, documents, navigation);
        // Push completes as soon as the page is shown; the following await is what holds the
        // caller until FinishAsync runs.
        await owner.Navigation.PushModalAsync(new NavigationPage(dialog));
        await dialog.completion.Task;
    }

    /// <summary>
    /// Opens the dialog in edit mode; the given resource supplies the initial values, the
    /// RowVersion and the server line ids.
    /// </summary>
    public static async Task ShowAsync(Page owner, IProcurementOperationalRepository operations, IProcurementDocumentWorkspaceRepository documents, IPimNavigationService navigation, ProcurementResourceDto existing)
    {
        var dialog = new RequirementEditorDialog(operations, documents, navigation, existing);
        await owner.Navigation.PushModalAsync(new NavigationPage(dialog));
        await dialog.completion.Task;
    }

    /// <summary>
    /// Returning true cancels the default pop, so the dirty check in CloseAsync decides whether the
    /// dialog closes.
    /// </summary>
    protected override bool OnBackButtonPressed()
    {
        _ = CloseAsync();
        return true;
    }

    /// <summary>
    /// async void override, so every failure is caught here and shown as an alert rather than
    /// escaping.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // The page can reappear after a nested selection page closes; skipping here keeps
        // LoadExisting from overwriting the user's edits.
        if (catalog is not null) return;
        // LoadExisting needs the catalog to resolve ids, so it runs only after the load succeeded.
        try { catalog = await viewModel.CatalogAsync(); if (existing is not null) LoadExisting(); }
        catch (Exception ex) { await DisplayAlert("Auswahldaten nicht verfügbar", ex is ProcurementClientException failure ? failure.Error.ReasonCode ?? "Die Auswahldaten konnten nicht geladen werden." : ex.Message, "OK"); }
    }

    /// <summary>
    /// Shared by the four wired text inputs; ignores events raised while LoadExisting fills values.
    /// </summary>
    private void Changed(object? sender, TextChangedEventArgs e) { if (!initializing) dirty = true; }

    /// <summary>
    /// Requires both existing and catalog to be non-null. Ids that are not found in the catalog
    /// leave the selection null and show a placeholder, so the user must reselect before saving.
    /// </summary>
    private void LoadExisting()
    {
        initializing = true;
        var resource = existing!;
        // The title prefers the string field "beneficiary" and falls back to the resource title.
        title.Text = FieldString("beneficiary") ?? resource.Title;
        reason.Text = FieldString("reason") ?? "";
        // The legal entity comes from the resource property, whereas the station id is read from
        // the JSON fields.
        if (resource.LegalEntityId is { } entityId)
        {
            entity = catalog!.LegalEntities.FirstOrDefault(x => x.Id == entityId);
            entityLabel.Text = entity?.Name ?? "Bezeichnung konnte nicht geladen werden";
        }
        if (FieldInt("requesting_ortswehr_id") is { } stationId)
        {
            station = catalog!.Stations.FirstOrDefault(x => x.Id == stationId);
            stationLabel.Text = station?.Name ?? "Bezeichnung konnte nicht geladen werden";
        }
        // The stored date is parsed with the current culture; missing or unparseable values leave
        // the date option unchecked.
        if (resource.Fields.TryGetValue("desired_date", out var value) && value.ValueKind == JsonValueKind.String && DateTime.TryParse(value.GetString(), out var date)) { useDesiredDate.IsChecked = true; desiredDate.Date = date; }
        // Formatted with grouping in the current culture, e.g. 1234.5 becomes "1.234,50" under
        // German settings; SaveAsync parses it back with NumberStyles.Number, which accepts the
        // separators.
        if (FieldDecimal("estimated_gross_value") is { } numericAmount) amount.Text = numericAmount.ToString("N2", CultureInfo.CurrentCulture);
        var contactId = FieldGuid("contact_member_id");
        contactMember = contactId is null ? null : catalog!.Members.FirstOrDefault(x => x.Id == contactId);
        contactLabel.Text = contactMember?.Name ?? "Nicht festgelegt";
        // Without an approval_responsibility object the mode stays "Automatic" and the label keeps
        // its initial text.
        if (resource.Fields.TryGetValue("approval_responsibility", out var responsibility) && responsibility.ValueKind == JsonValueKind.Object)
        {
            approvalMode = Property(responsibility, "mode") ?? "Automatic";
            var roleId = Property(responsibility, "roleId");
            approvalRole = roleId is null ? null : catalog!.Roles.FirstOrDefault(x => x.Id == roleId);
            var memberId = GuidField(responsibility, "memberId");
            approvalMember = memberId is null ? null : catalog!.Members.FirstOrDefault(x => x.Id == memberId);
            UpdateApprovalLabel();
        }
        // A position without a usable quantity makes DecimalField throw, which ends loading and
        // surfaces in the alert in OnAppearing.
        if (resource.Fields.TryGetValue("lines", out var linesValue) && linesValue.ValueKind == JsonValueKind.Array)
            foreach (var item in linesValue.EnumerateArray())
            {
                var id = GuidField(item, "articleId");
                var article = id is null ? null : catalog!.Articles.FirstOrDefault(x => x.Id == id);
                // ExistingId keeps the server line id so SaveAsync can update this line, and can
                // detect ids that disappeared as removals. Description falls back to title, then
                // to "Position".
                lines.Add(new DraftLine { ExistingId = GuidField(item, "requirementLineId"), Article = article, Title = Property(item, "title") ?? "Position", Description = Property(item, "description") ?? Property(item, "title") ?? "Position", Quantity = DecimalField(item, "quantity"), Unit = Property(item, "unit") ?? "Stück" });
            }
        RenderLines();
        // Cleared after all programmatic writes, including the checkbox handler that sets dirty
        // directly.
        dirty = false;
        initializing = false;
    }

    /// <summary>
    /// The Field* helpers read from existing.Fields and return null when the key is missing or has
    /// the wrong JSON kind.
    /// </summary>
    private string? FieldString(string key) => existing!.Fields.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    private int? FieldInt(string key) => existing!.Fields.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var result) ? result : null;
    private Guid? FieldGuid(string key) => existing!.Fields.TryGetValue(key, out var value) && value.ValueKind == JsonValueKind.String && Guid.TryParse(value.GetString(), out var result) ? result : null;
    /// <summary>
    /// Unlike its siblings this can throw, because ParseDecimal rejects unsupported formats instead
    /// of returning null.
    /// </summary>
    private decimal? FieldDecimal(string key) => existing!.Fields.TryGetValue(key, out var value) ? ParseDecimal(value, key) : null;
    /// <summary>
    /// Property and GuidField read from a nested JSON object and likewise return null for a missing
    /// key or wrong kind.
    /// </summary>
    private static string? Property(JsonElement item, string key) => item.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    private static Guid? GuidField(JsonElement item, string key) => item.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String && Guid.TryParse(value.GetString(), out var result) ? result : null;
    /// <summary>
    /// Used for mandatory numbers: a missing key and a JSON null both end in FormatException.
    /// </summary>
    private static decimal DecimalField(JsonElement item, string key) { if (!item.TryGetProperty(key, out var value)) throw new FormatException($"Der Zahlenwert '{key}' fehlt."); return ParseDecimal(value, key) ?? throw new FormatException($"Der Zahlenwert '{key}' fehlt."); }
    /// <summary>
    /// Tries, in order, JSON null, JSON number, an invariant string, then a current-culture string
    /// with grouping; other kinds such as booleans throw. Because the invariant step comes first,
    /// "1.234" yields 1.234 even under German settings, while "1.234,5" only parses in the
    /// current-culture step.
    /// </summary>
    private static decimal? ParseDecimal(JsonElement value, string key)
    {
        if (value.ValueKind == JsonValueKind.Null) return null;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number)) return number;
        if (value.ValueKind == JsonValueKind.String && decimal.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return number;
        if (value.ValueKind == JsonValueKind.String && decimal.TryParse(value.GetString(), NumberStyles.Number, CultureInfo.CurrentCulture, out number)) return number;
        throw new FormatException($"Der Zahlenwert '{key}' besitzt ein nicht unterstütztes Format.");
    }
    /// <summary>
    /// Wraps a bold heading and the given views in a rounded white bordered card; used both for
    /// inputs and for help text.
    /// </summary>
    private static Border Section(string heading, params View[] content)
    {
        var stack = new VerticalStackLayout { Spacing = 8 };
        stack.Add(new Label { Text = heading, FontSize = 18, FontAttributes = FontAttributes.Bold });
        foreach (var item in content) stack.Add(item);
        return new Border { BackgroundColor = Colors.White, Stroke = Color.FromArgb("#D1D5DB"), StrokeShape = new RoundRectangle { CornerRadius = 8 }, Padding = 12, Content = stack };
    }

    /// <summary>
    /// Lays out a titled input block beside its help card in a 55/45 split. Below 900 units of
    /// width it switches to one column with the help card in a second row.
    /// </summary>
    private static View WorkPair(string heading, View input, string help)
    {
        var grid = new Grid { ColumnDefinitions = { new ColumnDefinition(new GridLength(55, GridUnitType.Star)), new ColumnDefinition(new GridLength(45, GridUnitType.Star)) }, ColumnSpacing = 14 };
        grid.Add(new VerticalStackLayout { Spacing = 6, Children = { new Label { Text = heading, FontSize = 18, FontAttributes = FontAttributes.Bold }, input } });
        var right = Section("Hinweise", new Label { Text = help, TextColor = Color.FromArgb("#374151") });
        grid.Add(right, 1); // Column is reapplied to one column in the compact layout.
        grid.SizeChanged += (_, _) =>
        {
            // Width is not positive before the first layout pass, so that case keeps the
            // two-column layout instead of collapsing.
            var narrow = grid.Width > 0 && grid.Width < 900;
            grid.ColumnDefinitions = !narrow ? new ColumnDefinitionCollection { new(new GridLength(55, GridUnitType.Star)), new(new GridLength(45, GridUnitType.Star)) } : new ColumnDefinitionCollection { new(GridLength.Star) };
            Grid.SetColumn(right, narrow ? 0 : 1);
            Grid.SetRow(right, narrow ? 1 : 0);
            grid.RowDefinitions = !narrow ? new RowDefinitionCollection() : new RowDefinitionCollection { new(GridLength.Auto), new(GridLength.Auto) };
        };
        return grid;
    }

    /// <summary>
    /// Stacks a bold caption above the given control.
    /// </summary>
    private static View Field(string label, View value) => new VerticalStackLayout { Spacing = 3, Children = { new Label { Text = label, FontAttributes = FontAttributes.Bold }, value } };
    /// <summary>
    /// Places label, value and button in a 180/star/180 grid; the label stays in column 0 while Tap
    /// moves the value and the button into columns 1 and 2.
    /// </summary>
    private static View Row(string label, Label value, Button action)
    {
        var row = new Grid { ColumnDefinitions = { new ColumnDefinition(180), new ColumnDefinition(GridLength.Star), new ColumnDefinition(180) }, Children = { new Label { Text = label, FontAttributes = FontAttributes.Bold, VerticalTextAlignment = TextAlignment.Center } } };
        row.Children.Add(value); row.Children.Add(action);
        return row.Tap(static grid => { Grid.SetColumn((View)grid.Children[1], 1); Grid.SetColumn((View)grid.Children[2], 2); });
    }

    /// <summary>
    /// Wraps a task in a button click. Any exception is shown on the nearest ancestor Page found by
    /// walking Parent, using the ReasonCode of a ProcurementClientException when present. A button
    /// not yet attached to a page fails silently.
    /// </summary>
    private static Button Action(string text, Func<Task> run, bool primary = false)
    {
        var button = InventoryVisual.Action(text, primary);
        button.Clicked += async (_, _) =>
        {
            try { await run(); }
            catch (Exception ex)
            {
                Element? owner = button;
                while (owner is not null and not Page) owner = owner.Parent;
                if (owner is Page page) await page.DisplayAlert("Aktion fehlgeschlagen", ex is ProcurementClientException failure ? failure.Error.ReasonCode ?? "Die Aktion konnte nicht ausgeführt werden." : ex.Message, "OK");
            }
        };
        return button;
    }

    /// <summary>
    /// A cancelled search changes nothing; a completed search with no article clears the reference,
    /// and an article prefills the line title and unit.
    /// </summary>
    private async Task SelectArticleAsync()
    {
        var result = await SearchSelectionPage.SelectArticleAsync(this, viewModel);
        if (result.Cancelled) return;
        selectedArticle = result.Value;
        selectedArticleLabel.Text = result.Value is null ? "Ohne Artikelstamm-Bezug" : $"{result.Value.Number} · {result.Value.Name}";
        if (result.Value is not null) { lineTitle.Text = result.Value.Name; lineUnit.Text = result.Value.Unit; }
        dirty = true;
    }

    private async Task SaveLineAsync()
    {
        // Each position remains independently removable and traceable.
        if (string.IsNullOrWhiteSpace(lineTitle.Text)) { await DisplayAlert("Bezeichnung fehlt", "Bitte geben Sie eine Bezeichnung für die Position ein.", "OK"); return; }
        // The quantity must parse in the current culture or with a decimal point, without
        // thousands separators, and be greater than zero. Zero and negative values are rejected.
        if (!ProcurementUi.TryParseDecimal(lineQuantity.Text, out var quantity) || quantity <= 0) { await DisplayAlert("Ungültige Menge", "Bitte geben Sie eine Menge größer als null ein.", "OK"); return; }
        // The unit field starts as "Stück" but must still be non-blank.
        if (string.IsNullOrWhiteSpace(lineUnit.Text)) { await DisplayAlert("Einheit fehlt", "Bitte geben Sie eine Einheit ein.", "OK"); return; }
        // Without an editingLine a new position is appended without ExistingId, so SaveAsync will
        // add it on the server.
        if (editingLine is null)
            lines.Add(new DraftLine { Article = selectedArticle, Title = lineTitle.Text.Trim(), Description = string.IsNullOrWhiteSpace(lineDescription.Text) ? lineTitle.Text.Trim() : lineDescription.Text.Trim(), Quantity = quantity, Unit = lineUnit.Text.Trim() });
        else
        {
            editingLine.Article = selectedArticle;
            editingLine.Title = lineTitle.Text.Trim();
            // A blank description falls back to the title, the same rule applied to new positions.
            editingLine.Description = string.IsNullOrWhiteSpace(lineDescription.Text) ? lineTitle.Text.Trim() : lineDescription.Text.Trim();
            editingLine.Quantity = quantity;
            editingLine.Unit = lineUnit.Text.Trim();
        }
        dirty = true;
        // Clearing resets editingLine, so the next save appends again, and the caption returns to
        // adding.
        ClearLineEditor();
        RenderLines();
    }

    /// <summary>
    /// Also drops the selected article, so a new position starts without an article reference.
    /// </summary>
    private void ClearLineEditor()
    {
        editingLine = null;
        selectedArticle = null;
        selectedArticleLabel.Text = "Ohne Artikelstamm-Bezug";
        lineTitle.Text = lineDescription.Text = lineQuantity.Text = "";
        lineUnit.Text = "Stück";
        saveLine.Text = "Position hinzufügen";
    }

    /// <summary>
    /// Rebuilds the whole list on every change. The snapshot lets the remove handlers change the
    /// list, and each row's handlers capture their DraftLine by reference.
    /// </summary>
    private void RenderLines()
    {
        lineHost.Clear();
        // An empty list shows only a hint, no header row.
        if (lines.Count == 0) { lineHost.Add(new Label { Text = "Noch keine Position erfasst.", TextColor = Color.FromArgb("#6B7280") }); return; }
        lineHost.Add(new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(110), new ColumnDefinition(110), new ColumnDefinition(100) }, Children = { new Label { Text = "Artikel / Bezeichnung", FontAttributes = FontAttributes.Bold }, new Label { Text = "Menge", FontAttributes = FontAttributes.Bold }, new Label { Text = "Einheit", FontAttributes = FontAttributes.Bold }, new Label { Text = "Aktionen", FontAttributes = FontAttributes.Bold } } }.Columns());
        foreach (var line in lines.ToArray())
        {
            // Loads the position into the editor and sets editingLine; the quantity is written
            // with the current culture so that ProcurementUi.TryParseDecimal accepts it again.
            var edit = Action("Bearbeiten", () => { editingLine = line; selectedArticle = line.Article; selectedArticleLabel.Text = line.Article is null ? "Ohne Artikelstamm-Bezug" : $"{line.Article.Number} · {line.Article.Name}"; lineTitle.Text = line.Title; lineDescription.Text = line.Description; lineQuantity.Text = line.Quantity.ToString(CultureInfo.CurrentCulture); lineUnit.Text = line.Unit; saveLine.Text = "Änderung übernehmen"; return Task.CompletedTask; });
            // Removes by object reference and redraws, which renumbers nothing else because
            // positions carry no index.
            var remove = Action("Entfernen", () => { lines.Remove(line); dirty = true; RenderLines(); return Task.CompletedTask; });
            var actions = new HorizontalStackLayout { Spacing = 4, Children = { edit, remove } };
            var row = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(110), new ColumnDefinition(110), new ColumnDefinition(210) } };
            row.Add(new Label { Text = line.Article is null ? line.Title : $"{line.Article.Number} · {line.Title}" });
            // N2 in the current culture, e.g. 3 shows as "3,00" under German settings.
            row.Add(new Label { Text = line.Quantity.ToString("N2") }, 1);
            row.Add(new Label { Text = line.Unit }, 2);
            row.Add(actions, 3);
            lineHost.Add(row);
        }
    }

    /// <summary>
    /// A null result is treated as cancel and keeps the previous legal entity.
    /// </summary>
    private async Task SelectEntityAsync()
    {
        catalog ??= await viewModel.CatalogAsync();
        var selected = await SearchSelectionPage<ProcurementCatalogItemDto>.SelectAsync(this, "Rechtsträger auswählen", catalog.LegalEntities, static item => item.Name);
        if (selected is null) return;
        entity = selected; entityLabel.Text = selected.Name; dirty = true;
    }

    /// <summary>
    /// Unlike the legal entity, a null result here clears the station and marks the form dirty.
    /// </summary>
    private async Task SelectStationAsync()
    {
        catalog ??= await viewModel.CatalogAsync();
        var selected = await SearchSelectionPage<ProcurementStationCatalogItemDto>.SelectAsync(this, "Ortswehr auswählen", catalog.Stations, static item => item.Name, true);
        station = selected; stationLabel.Text = selected?.Name ?? "Nicht festgelegt"; dirty = true;
    }

    /// <summary>
    /// A null result clears the contact, the same as the remove button.
    /// </summary>
    private async Task SelectContactAsync()
    {
        catalog ??= await viewModel.CatalogAsync();
        var selected = await SearchSelectionPage<ProcurementMemberCatalogItemDto>.SelectAsync(this, "Anforderer auswählen", catalog.Members, static item => item.PickerLabel, true);
        contactMember = selected; contactLabel.Text = selected?.Name ?? "Nicht festgelegt"; dirty = true;
    }

    /// <summary>
    /// Offers three approval modes; choosing a role or person that is then cancelled leaves the
    /// previous mode untouched.
    /// </summary>
    private async Task SelectApprovalAsync()
    {
        catalog ??= await viewModel.CatalogAsync();
        var action = await DisplayActionSheet("Freigabeverantwortung", "Abbrechen", null, ["Automatisch gemäß Regelwerk", "Bestimmte Rolle", "Bestimmte Person"]);
        // A dismissed sheet returns null and the cancel button returns its own text; both leave
        // everything unchanged.
        if (action is null or "Abbrechen") return;
        if (action == "Automatisch gemäß Regelwerk")
        {
            approvalMode = "Automatic";
            approvalRole = null;
            approvalMember = null;
        }
        else if (action == "Bestimmte Rolle")
        {
            // Role filtering depends on the legal entity and station, so a role cannot be chosen
            // before the legal entity is set.
            if (entity is null) { await DisplayAlert("Rechtsträger fehlt", "Bitte wählen Sie zuerst den Rechtsträger und gegebenenfalls die Ortswehr. Nur so können passende Freigaberollen ermittelt werden.", "OK"); return; }
            // The catalog's roles are filtered to the current legal entity and station scope
            // before the search page shows them.
            var roles = catalog.Roles.Where(RoleAppliesToCurrentScope).ToArray();
            if (roles.Length == 0) { await DisplayAlert("Keine passende Freigaberolle", "Für den gewählten Rechtsträger beziehungsweise die gewählte Ortswehr ist aktuell keine aktive Rolle mit der Berechtigung „Bedarf freigeben“ konfiguriert.", "OK"); return; }
            var selected = await SearchSelectionPage<ProcurementRoleCatalogItemDto>.SelectAsync(this, "Zusätzliche Freigaberolle", roles, static item => item.PickerLabel, true);
            if (selected is null) return;
            approvalMode = "Role";
            approvalRole = selected;
            approvalMember = null;
        }
        else
        {
            // Any member from the catalog can be chosen; no scope filter applies to persons.
            var selected = await SearchSelectionPage<ProcurementMemberCatalogItemDto>.SelectAsync(this, "Zusätzliche freigebende Person", catalog.Members, static item => item.PickerLabel, true);
            if (selected is null) return;
            approvalMode = "Member";
            approvalMember = selected;
            approvalRole = null;
        }
        // Runs only after a mode was actually chosen; every cancel path returned earlier.
        UpdateApprovalLabel();
        dirty = true;
    }

    /// <summary>
    /// Renders the chosen mode; a missing role or member name shows as a dash.
    /// </summary>
    private void UpdateApprovalLabel() => approvalLabel.Text = approvalMode switch
    {
        "Role" => $"Zusätzliche Freigabe durch Rolle: {approvalRole?.Name ?? "–"}",
        "Member" => $"Zusätzliche Freigabe durch Person: {approvalMember?.Name ?? "–"}",
        _ => "Automatisch gemäß Regelwerk"
    };

    /// <summary>
    /// Global scopes always match. With a station, any City scope or a Station scope with that id
    /// matches; without a station, only a LegalEntity scope with the entity's id matches. For
    /// example, with station 7 a scope Station "7" matches and LegalEntity scopes are ignored. Null
    /// scopes count as empty.
    /// </summary>
    private bool RoleAppliesToCurrentScope(ProcurementRoleCatalogItemDto role) =>
        (role.ApprovalScopes ?? []).Any(x => x.Type == "Global" ||
            (station is not null && (x.Type == "City" || (x.Type == "Station" && x.Reference == station.Id.ToString(CultureInfo.InvariantCulture)))) ||
            (station is null && entity is not null && x.Type == "LegalEntity" && x.Reference == entity.Id.ToString()));

    /// <summary>
    /// Picks one file at a time; a cancelled picker returns null and adds nothing.
    /// </summary>
    private async Task AddAttachmentAsync()
    {
        var picked = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = "Dokument auswählen" });
        if (picked is null) return;
        attachments.Add(picked);
        dirty = true;
        RenderAttachments();
    }

    /// <summary>
    /// Rebuilds the list of file names with a remove button each, capturing each FileResult by
    /// reference.
    /// </summary>
    private void RenderAttachments()
    {
        attachmentHost.Clear();
        foreach (var item in attachments.ToArray())
        {
            var remove = Action("Entfernen", () => { attachments.Remove(item); dirty = true; RenderAttachments(); return Task.CompletedTask; });
            var row = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(100) } };
            row.Add(new Label { Text = item.FileName });
            row.Add(remove, 1);
            attachmentHost.Add(row);
        }
    }

    /// <summary>
    /// Validates, then creates or updates the requirement and uploads documents. On any failure an
    /// alert is shown and the dialog stays open; calls made before the failure have already taken
    /// effect on the server.
    /// </summary>
    private async Task SaveAsync()
    {
        if (saving) return;
        // Title, reason, legal entity and at least one position are required; station, contact,
        // date and value are optional.
        if (string.IsNullOrWhiteSpace(title.Text) || string.IsNullOrWhiteSpace(reason.Text) || entity is null || lines.Count == 0) { await DisplayAlert("Angaben unvollständig", "Bezeichnung, mindestens eine Position, Rechtsträger und Begründung sind erforderlich.", "OK"); return; }
        // An empty amount is allowed; otherwise it must parse in the current culture and not be
        // negative, e.g. "1.234,50" gives 1234.50 under German settings.
        if (!string.IsNullOrWhiteSpace(amount.Text) && (!decimal.TryParse(amount.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var parsed) || parsed < 0)) { await DisplayAlert("Ungültiger Wert", "Bitte geben Sie einen gültigen Bruttobetrag ein.", "OK"); return; }
        // Set only after validation so early returns cannot leave saving stuck.
        saving = true;
        try
        {
            // Parses again to get the value; an empty field yields null.
            decimal? estimated = decimal.TryParse(amount.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var value) ? value : null;
            // The estimated value travels on the first position only, e.g. three positions send
            // the value, null, null.
            var requestedLines = lines.Select((x, i) => new OperationalRequirementLineDto(x.Article?.Id, x.Title, x.Description, x.Quantity, x.Unit, i == 0 ? estimated : null)).ToArray();
            ProcurementResourceDto saved;
            // Each server call gets a fresh Guid.
            if (existing is null)
                saved = await viewModel.CreateAsync(new OperationalRequirementCreateDto(entity.Id, station?.Id, title.Text.Trim(), reason.Text.Trim(), useDesiredDate.IsChecked ? DateOnly.FromDateTime(desiredDate.Date.Value) : null, requestedLines, contactMember?.Id, approvalMode, approvalRole?.Id, approvalMember?.Id), Guid.NewGuid());
            else
            {
                // An update needs the version the dialog was loaded with.
                var version = existing.RowVersion ?? throw new InvalidOperationException("Die Version des Bedarfs fehlt.");
                saved = await viewModel.UpdateAsync(existing.ResourceId, new OperationalRequirementUpdateDto(entity.Id, station?.Id, title.Text.Trim(), reason.Text.Trim(), useDesiredDate.IsChecked ? DateOnly.FromDateTime(desiredDate.Date.Value) : null, requestedLines, version, contactMember?.Id, approvalMode, approvalRole?.Id, approvalMember?.Id), Guid.NewGuid());
                // Server line ids come from the originally loaded resource, not from the response,
                // so the comparison is against what the user saw.
                var existingLines = existing.Fields.TryGetValue("lines", out var oldLines) && oldLines.ValueKind == JsonValueKind.Array ? oldLines.EnumerateArray().Select(x => GuidField(x, "requirementLineId")).Where(x => x != null).Select(x => x!.Value).ToHashSet() : new HashSet<Guid>();
                // Removals run first, one call each, and every call passes the RowVersion returned
                // by the previous one.
                foreach (var removedId in existingLines.Except(lines.Where(x => x.ExistingId != null).Select(x => x.ExistingId!.Value)))
                    saved = await viewModel.RemoveLineAsync(existing.ResourceId, removedId, new OperationalRequirementLineRemoveDto(saved.RowVersion!.Value), Guid.NewGuid());
                foreach (var line in lines)
                {
                    // The request is built with the latest RowVersion. Lines with an ExistingId
                    // are updated and the rest added; the first position keeps the estimated value
                    // here too.
                    var request = new OperationalRequirementLineMutationDto(line.Article?.Id, line.Title, line.Description, line.Quantity, line.Unit, line == lines[0] ? estimated : null, saved.RowVersion!.Value);
                    saved = line.ExistingId is { } lineId ? await viewModel.UpdateLineAsync(existing.ResourceId, lineId, request, Guid.NewGuid()) : await viewModel.AddLineAsync(existing.ResourceId, request, Guid.NewGuid());
                }
            }
            // Document uploads run after the requirement exists so they can refer to
            // saved.ResourceId; a failing file is recorded and does not stop the others.
            var failed = new List<string>();
            foreach (var file in attachments)
            {
                try
                {
                    using var stream = await file.OpenReadAsync();
                    using var memory = new MemoryStream();
                    await stream.CopyToAsync(memory);
                    // Each file is read fully into memory and its MIME type is derived from the
                    // file extension.
                    await documents.UploadAsync(new ProcurementDocumentUploadDto(file.FileName, reason.Text, "Other", "Requirement", saved.ResourceId, entity.Id, file.FileName, Mime(file.FileName), memory.ToArray(), null, null, null, "Internal", null), Guid.NewGuid());
                }
                catch { failed.Add(file.FileName); }
            }
            // Cleared before closing so FinishAsync is not blocked by the discard prompt and the
            // save counts as complete.
            dirty = false;
            var message = failed.Count == 0 ? $"Bedarf wurde gespeichert. {attachments.Count} Dokument(e) wurden hochgeladen." : $"Bedarf wurde gespeichert, {failed.Count} von {attachments.Count} Dokumenten konnten nicht hochgeladen werden. Diese können im Dokumente-Tab erneut hinzugefügt werden.";
            await DisplayAlert("Bedarf gespeichert", message, "Bedarf öffnen");
            // Opens the saved requirement's detail view before this modal is popped.
            navigation.OpenProcurementDetail("requirements", saved.ResourceId, null);
            await FinishAsync();
        }
        catch (Exception ex) { await DisplayAlert("Bedarf konnte nicht gespeichert werden", ex is ProcurementClientException failure ? failure.Error.ReasonCode ?? "Serverseitige Prüfung fehlgeschlagen." : ex.Message, "OK"); }
        finally { saving = false; }
    }

    /// <summary>
    /// Asks for confirmation only when dirty; choosing to keep editing leaves the dialog open.
    /// </summary>
    private async Task CloseAsync()
    {
        if (closing) return;
        if (dirty && !await DisplayAlert("Ungespeicherte Änderungen", "Änderungen wurden noch nicht gespeichert. Möchten Sie sie verwerfen?", "Verwerfen", "Weiter bearbeiten")) return;
        await FinishAsync();
    }

    /// <summary>
    /// closing is set before popping so overlapping save and cancel paths pop the modal only once;
    /// TrySetResult tolerates repeated completion.
    /// </summary>
    private async Task FinishAsync()
    {
        if (closing) return;
        closing = true;
        await Navigation.PopModalAsync();
        completion.TrySetResult(true);
    }

    /// <summary>
    /// Matches the lowercased extension, e.g. "Foto.JPG" gives image/jpeg; unknown or missing
    /// extensions fall back to application/octet-stream.
    /// </summary>
    private static string Mime(string name) => System.IO.Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".pdf" => "application/pdf",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        _ => "application/octet-stream"
    };

    /// <summary>
    /// Mutable draft of one position; edits change the instance in place, which is why rows and
    /// editingLine can refer to it directly.
    /// </summary>
    private sealed class DraftLine
    {
        /// <summary>
        /// Null for positions created in this dialog, which SaveAsync then adds rather than
        /// updates.
        /// </summary>
        public Guid? ExistingId { get; set; }
        public ProcurementArticleCatalogItemDto? Article { get; set; }
        public required string Title { get; set; }
        public required string Description { get; set; }
        /// <summary>
        /// Positions entered through SaveLineAsync are always greater than zero; loaded positions
        /// take the stored value as it is.
        /// </summary>
        public decimal Quantity { get; set; }
        public required string Unit { get; set; }
    }
}
