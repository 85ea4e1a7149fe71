/*
 * Shows one inventory asset as a tabbed detail workspace and runs its change workflows through
 * dialogs. Render clears the body, shows the category tree and hands off to
 * RenderConsolidatedWorkspace, which sets the workspace header, draws the tab strip and renders
 * the section for selectedTab. Most actions await a view model call and then call Render again, so
 * the screen is rebuilt from view model state rather than patched in place. The selected tab and
 * the metadata sections in edit mode are kept in fields so they survive those redraws. LoadAsync
 * reads id, so SetAssetId has to be called before loading.
 */
namespace FireDB.PIM.Views;

using System.Text.Json;
using FireDB.Client.Inventory.ViewModels;
using FireDB.PIM.Controls;
using FireDB.PIM.Navigation;
using FireDB.PIM.Workspace;
using FireDB.Shared.DTOs.Inventory;

public sealed class InventoryAssetDetailView : InventoryViewBase<AssetDetailViewModel>
{
    /// <summary>
    /// Slot keys of the metadata sections currently shown with editors, built as
    /// "SectionKey:SchemaVersion:RecordIndex", for example "pump:2:0". Because this is a field, a
    /// section stays in edit mode across Render calls until its cancel or a successful save removes
    /// the key.
    /// </summary>
    private readonly HashSet<string> editingMetadata = [];
    /// <summary>
    /// Asset to load, set through SetAssetId and read by LoadAsync.
    /// </summary>
    private Guid id;
    /// <summary>
    /// Name of the active tab. It must match one of the DetailTabs strings, because the switch in
    /// RenderConsolidatedWorkspace compares against these exact texts. Any other value falls
    /// through to the overview.
    /// </summary>
    private string selectedTab = "Übersicht";
    public InventoryAssetDetailView(AssetDetailViewModel vm, IPimNavigationService nav) : base(vm, nav, "Inventardetails") { }
    public void SetAssetId(Guid assetId) => id = assetId;
    /// <summary>
    /// Loads whatever id holds at call time, so the asset id must already be set.
    /// </summary>
    protected override Task LoadAsync(CancellationToken ct) => ViewModel.LoadAsync(id, ct);

    /// <summary>
    /// Tab captions are also the keys the renderer switches on. Renaming one here without changing
    /// the matching case sends that tab to the overview.
    /// </summary>
    private static readonly string[] DetailTabs =
    [
        "Übersicht", "Identifier", "Zuordnung", "Metadaten", "Historie"
    ];

    protected override void Render()
    {
        // The whole body is cleared on every render, so each call rebuilds all controls and event
        // handlers from scratch. Handlers from earlier renders are left on controls that are no
        // longer shown.
        InventoryVisual.Clear(Body);
        InventoryAssetDetailDto? d = ViewModel.Asset;

        // If the asset has not loaded yet, the cleared body stays empty.
        if (d is null)
            return;

        // Highlights the asset's category in the tree. Picking any category navigates back to the
        // asset list, and the chosen value is ignored.
        this.ShowCategoryTree("Assets", ViewModel.Categories, d.CategoryId, _ => this.Navigation.OpenAssets());

        if (this.RenderConsolidatedWorkspace(d))
            return;

        this.Body.Add(new InventoryTabHeader(DetailTabs, this.selectedTab, tab =>
        {
            this.selectedTab = tab;
            this.Render();
        }));

        if (this.selectedTab == "Identifier")
        {
            this.RenderIdentifierTab(d);
            return;
        }

        if (this.selectedTab == "Zuordnung")
        {
            this.RenderAssignmentTab(d);
            return;
        }

        if (this.selectedTab == "Metadaten")
        {
            this.Body.Add(Text("Metadaten", true));
            this.Body.Add(Text("Der Editor folgt in einer späteren Phase."));
            foreach (InventoryMetadataRecordDto row in d.Metadata)
                this.Body.Add(Text($"{row.SectionKey} [{row.RecordIndex}]: {string.Join(", ", row.Data.Select(p => $"{p.Key}={p.Value}"))}"));
            return;
        }

        if (this.selectedTab == "Historie")
        {
            this.RenderTimeline();
            return;
        }

        this.Body.Add(Card(new VerticalStackLayout
        {
            Children =
            {
                Text(d.InventoryNumber, true),
                Text($"Asset-ID: {d.AssetId}"),
                Text("Artikel (nicht änderbar): " + d.ArticleName + " | " + d.CategoryName),
                Text("Status: " + d.Status),
                Text("Owner (eigener Workflow): " + d.OwnerName),
                Text("Ortswehr (eigener Workflow): " + (d.OrtswehrName ?? "-")),
                Text("Standort (eigener Workflow): " + (d.LocationPath ?? d.LocationName ?? "-")),
                Text($"Erstellt: {d.CreatedAt.LocalDateTime:g}")
            }
        }));

        if (ViewModel.IsEditing)
        {
            Entry condition = new()
            {
                Placeholder = "Zustand",
                Text = ViewModel.Condition,
                MaxLength = 80,
                BackgroundColor = Microsoft.Maui.Graphics.Colors.White
            };
            Editor note = new()
            {
                Placeholder = "Bemerkung",
                Text = ViewModel.Note,
                MaxLength = 1000,
                AutoSize = EditorAutoSizeOption.TextChanges,
                BackgroundColor = Microsoft.Maui.Graphics.Colors.White
            };
            Button save = new()
            {
                Text = "Speichern",
                IsEnabled = ViewModel.HasChanges && !ViewModel.IsBusy
            };
            Button cancel = new()
            {
                Text = "Abbrechen",
                IsEnabled = !ViewModel.IsBusy
            };

            condition.TextChanged += (_, e) =>
            {
                ViewModel.Condition = e.NewTextValue;
                save.IsEnabled = ViewModel.HasChanges && !ViewModel.IsBusy;
            };
            note.TextChanged += (_, e) =>
            {
                ViewModel.Note = e.NewTextValue;
                save.IsEnabled = ViewModel.HasChanges && !ViewModel.IsBusy;
            };

            this.Body.Add(Text("Editierbare Stammdaten", true));
            this.Body.Add(condition);
            this.Body.Add(note);
            HorizontalStackLayout actions = new() { Spacing = 8 };

            save.Clicked += async (_, _) =>
            {
                save.IsEnabled = false;
                cancel.IsEnabled = false;
                await ViewModel.SaveAsync();
                this.Render();
            };
            cancel.Clicked += (_, _) =>
            {
                ViewModel.CancelEdit();
                this.Render();
            };

            actions.Add(save);
            actions.Add(cancel);
            this.Body.Add(actions);
            return;
        }

        this.Body.Add(Text("Zustand: " + (d.Condition ?? "-")));
        this.Body.Add(Text("Bemerkung: " + (d.Note ?? "-")));
        if (ViewModel.CanEdit)
        {
            Button editAction = new()
            {
                Text = "Bearbeiten"
            };
            editAction.Clicked += (_, _) =>
            {
                ViewModel.BeginEdit();
                this.Render();
            };
            this.Body.Add(editAction);
        }
    }

    /// <summary>
    /// Fills the workspace header with inventory number, article and category, plus two chips:
    /// status, and condition or "Zustand offen" when condition is null. It then adds the tab strip
    /// and dispatches on selectedTab. A tab click only stores the caption and re-renders; the
    /// default branch covers "Übersicht" and any unknown value.
    /// </summary>
    private bool RenderConsolidatedWorkspace(InventoryAssetDetailDto x)
    {
        InventoryWorkspaceHeader header = new(x.InventoryNumber, $"{x.ArticleName} · {x.CategoryName}");
        header.Set(x.InventoryNumber, $"{x.ArticleName} · {x.CategoryName}", [x.Status, x.Condition ?? "Zustand offen"]);
        this.Workspace.SetHeader(header);
        this.Body.Add(new InventoryTabHeader(DetailTabs, this.selectedTab, tab =>
        {
            this.selectedTab = tab;
            this.Render();
        }));

        switch (this.selectedTab)
        {
            case "Identifier":
                this.RenderConsolidatedIdentifiers(x);
                break;
            case "Zuordnung":
                this.RenderConsolidatedAssignment(x);
                break;
            case "Metadaten":
                this.RenderMetadata();
                break;
            case "Historie":
                this.RenderTimeline();
                break;
            default:
                this.RenderConsolidatedOverview(x);
                break;
        }

        return true;
    }

    /// <summary>
    /// Renders one card per metadata section. A section whose slot is not in editingMetadata shows
    /// read-only values. One whose slot is in the set shows editors that write into a fresh values
    /// dictionary. An absent metadata object and an empty section list both show the same empty
    /// state.
    /// </summary>
    private void RenderMetadata()
    {
        InventoryAssetMetadataDto? metadata = this.ViewModel.Metadata;
        if (metadata is null || metadata.Sections.Count == 0)
        {
            this.Body.Add(new InventoryEmptyState("Keine Metadaten", "Für die Artikelkategorie ist kein Metadatenschema zugeordnet."));
            return;
        }

        foreach (InventoryMetadataSectionDto section in metadata.Sections)
        {
            // SchemaVersion is part of the key, so two records of the same section under different
            // schema versions are edited independently.
            string slot = $"{section.SectionKey}:{section.SchemaVersion}:{section.RecordIndex}";
            // Sections flagged as not editable belong to an older schema version and are labelled
            // read-only. The Bearbeiten button below is offered only when the user, the metadata
            // object and the section all allow editing.
            InventorySection view = new(section.Label,
                section.Editable ? $"Schema-Version {section.SchemaVersion}" : $"Historische Schema-Version {section.SchemaVersion} · nur lesbar");
            if (!this.editingMetadata.Contains(slot))
            {
                foreach (InventoryMetadataFieldDto field in section.Fields)
                    view.Fields.Add(new InventoryFieldDisplay(FieldLabel(field), DisplayMetadataValue(field.Value)));
                if (this.ViewModel.CanEdit && metadata.CanEdit && section.Editable)
                {
                    Button edit = InventoryVisual.Action("Bearbeiten");
                    edit.Clicked += (_, _) => { this.editingMetadata.Add(slot); Render(); };
                    view.Actions.Add(edit);
                }
                this.Body.Add(view);
                continue;
            }

            // Each editor puts its starting value into this dictionary when it is created, so
            // fields the user never touches are still sent on save. The dictionary is rebuilt on
            // every render, which means a redraw resets the editors to the stored values.
            Dictionary<string, object?> values = [];
            foreach (InventoryMetadataFieldDto field in section.Fields)
            {
                view.Fields.Add(new Label { Text = FieldLabel(field), FontAttributes = FontAttributes.Bold });
                view.Fields.Add(CreateMetadataEditor(field, values));
                if (!string.IsNullOrWhiteSpace(field.HelpText))
                    view.Fields.Add(new Label { Text = field.HelpText, FontSize = 12 });
            }

            Button cancel = InventoryVisual.Action("Abbrechen");
            Button save = InventoryVisual.Action("Speichern", primary: true);
            cancel.Clicked += (_, _) => { this.editingMetadata.Remove(slot); Render(); };
            // The button is disabled to stop a second submit while saving. The slot leaves edit
            // mode only when the save reports success. On failure the section stays as it is,
            // keeping the user's edits, and the button is enabled again.
            save.Clicked += async (_, _) =>
            {
                save.IsEnabled = false;
                if (await this.ViewModel.SaveMetadataAsync(section, values))
                {
                    this.editingMetadata.Remove(slot);
                    Render();
                }
                else
                    save.IsEnabled = true;
            };
            view.Actions.Add(cancel);
            view.Actions.Add(save);
            this.Body.Add(view);
        }
    }

    /// <summary>
    /// Picks an editor by field.Type and seeds values[field.Key] with the current value before
    /// wiring change handlers. Boolean, MultiEnum, Enum and Date get dedicated controls. MultiEnum
    /// and Enum need an array under the "values" option; otherwise they fall through to a plain
    /// text entry.
    /// </summary>
    private static View CreateMetadataEditor(InventoryMetadataFieldDto field, IDictionary<string, object?> values)
    {
        string display = DisplayMetadataValue(field.Value);
        if (field.Type is "Boolean")
        {
            // Only a JSON true counts as on. False, null, a missing value or a string such as
            // "true" all start the switch off.
            bool on = field.Value is { ValueKind: JsonValueKind.True };
            values[field.Key] = on;
            Switch editor = new() { IsToggled = on };
            editor.Toggled += (_, e) => values[field.Key] = e.Value;
            return editor;
        }

        if (field.Type is "MultiEnum" && field.Options.TryGetValue("values", out JsonElement multiOptions) && multiOptions.ValueKind == JsonValueKind.Array)
        {
            // Holds the currently ticked options. A non-array stored value starts with nothing
            // selected, and null array items become "".
            HashSet<string> selected = field.Value is { ValueKind: JsonValueKind.Array } value
                ? value.EnumerateArray().Select(x => x.GetString() ?? "").ToHashSet()
                : [];
            // A new array is stored on each change rather than the set itself, so the saved value
            // is a snapshot of the ticks at that moment.
            values[field.Key] = selected.ToArray();
            VerticalStackLayout panel = new() { Spacing = 4 };
            foreach (string option in multiOptions.EnumerateArray().Select(x => x.GetString() ?? ""))
            {
                CheckBox checkbox = new() { IsChecked = selected.Contains(option) };
                checkbox.CheckedChanged += (_, e) =>
                {
                    if (e.Value) selected.Add(option); else selected.Remove(option);
                    values[field.Key] = selected.ToArray();
                };
                panel.Add(new HorizontalStackLayout
                {
                    Spacing = 6,
                    Children = { checkbox, new Label { Text = option, VerticalOptions = LayoutOptions.Center } }
                });
            }
            return panel;
        }

        if (field.Type is "Enum" && field.Options.TryGetValue("values", out JsonElement options) && options.ValueKind == JsonValueKind.Array)
        {
            Picker picker = new()
            {
                Title = field.Label,
                ItemsSource = options.EnumerateArray().Select(x => x.GetString() ?? "").ToList(),
                BackgroundColor = Microsoft.Maui.Graphics.Colors.White
            };
            // The initial value comes from the stored text even if it is not one of the options.
            // It stays in values until the user picks something else.
            picker.SelectedItem = display;
            values[field.Key] = display;
            picker.SelectedIndexChanged += (_, _) => values[field.Key] = picker.SelectedItem?.ToString();
            return picker;
        }

        if (field.Type is "Date")
        {
            // Stored dates are parsed with the invariant culture. If parsing fails or the field is
            // empty, the picker starts at today. That date is also seeded into values, so saving
            // without touching the field writes today, for example "2024-03-01"-style yyyy-MM-dd
            // text.
            DateTime parsed = DateTime.TryParse(display, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime value)
                ? value
                : DateTime.Today;
            values[field.Key] = parsed.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            DatePicker picker = new()
            {
                Date = parsed,
                BackgroundColor = Microsoft.Maui.Graphics.Colors.White
            };
            picker.DateSelected += (_, e) => values[field.Key] = e.NewDate?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            return picker;
        }

        // Multiline fields get an auto-growing Editor. Every other type uses a single-line Entry,
        // with a numeric keyboard for Integer and Decimal.
        InputView input = field.Type is "Multiline"
            ? new Editor { Text = display, AutoSize = EditorAutoSizeOption.TextChanges, BackgroundColor = Microsoft.Maui.Graphics.Colors.White }
            : new Entry
            {
                Text = display,
                BackgroundColor = Microsoft.Maui.Graphics.Colors.White,
                Keyboard = field.Type is "Integer" or "Decimal" ? Keyboard.Numeric : Keyboard.Default
            };
        // The starting text is converted the same way as typed text, so an untouched empty field
        // is sent as null rather than "".
        values[field.Key] = ConvertMetadataInput(field.Type, display);
        input.TextChanged += (_, e) => values[field.Key] = ConvertMetadataInput(field.Type, e.NewTextValue);
        return input;
    }

    /// <summary>
    /// Turns typed text into the value sent for the field. Blank text becomes null and Integer text
    /// that parses becomes an int, so "42" gives 42. Decimal text that parses becomes an invariant
    /// string, so "12,5" gives "12.5". Text that fails to parse is returned unchanged. For example,
    /// Decimal "1,234.5" becomes "1.234.5", fails, and is sent as the raw "1,234.5".
    /// </summary>
    private static object? ConvertMetadataInput(string type, string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        if (type == "Integer" && int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int integer))
            return integer;
        // A comma is taken as the decimal separator, so "12,5" and "12.5" both parse as 12.5.
        if (type == "Decimal" && decimal.TryParse(text.Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out decimal number))
            return number.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return text;
    }
    /// <summary>
    /// Marks required fields with " *" and appends a non-blank unit in parentheses. For example,
    /// label "Druck", required, unit "bar" gives "Druck * (bar)".
    /// </summary>
    private static string FieldLabel(InventoryMetadataFieldDto field) =>
        field.Label + (field.Required ? " *" : "") + (string.IsNullOrWhiteSpace(field.Unit) ? "" : " (" + field.Unit + ")");

    /// <summary>
    /// Missing, undefined and JSON null values all show as "". Arrays are joined with ", ", so
    /// ["a","b"] shows as "a, b". Anything else goes through DisplayJson.
    /// </summary>
    private static string DisplayMetadataValue(JsonElement? value)
    {
        if (value is null or { ValueKind: JsonValueKind.Undefined or JsonValueKind.Null })
            return "";
        return value.Value.ValueKind == JsonValueKind.Array
            ? string.Join(", ", value.Value.EnumerateArray().Select(DisplayJson))
            : DisplayJson(value.Value);
    }

    /// <summary>
    /// Strings are shown without JSON quotes. Numbers and other kinds use the element's own text
    /// form, so 12.5 shows as 12.5.
    /// </summary>
    private static string DisplayJson(JsonElement value) =>
        value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : value.ToString();

    /// <summary>
    /// Shows the event-type filter, then either a load button or the loaded timeline with paging.
    /// The dictionary maps the German captions in the picker to the filter codes the view model
    /// uses.
    /// </summary>
    private void RenderTimeline()
    {
        Dictionary<string, string> filters = new()
        {
            ["Alle Ereignisse"] = "All",
            ["Eigentum"] = "Ownership",
            ["Organisation"] = "Organization",
            ["Standort"] = "Location",
            ["Identifier"] = "Identifier",
            ["Lifecycle"] = "Lifecycle"
        };
        Picker picker = new()
        {
            Title = "Ereignistyp",
            ItemsSource = filters.Keys.ToList(),
            BackgroundColor = Microsoft.Maui.Graphics.Colors.White,
            SelectedItem = filters.First(x => x.Value == ViewModel.TimelineFilter).Key
        };
        // Changing the filter reloads from offset 0 instead of keeping the current page, then
        // redraws. A null selection is ignored.
        picker.SelectedIndexChanged += async (_, _) =>
        {
            if (picker.SelectedItem is string label)
            {
                await ViewModel.LoadTimelineAsync(filters[label], offset: 0);
                Render();
            }
        };
        this.Body.Add(picker);

        // No timeline is loaded yet. The button loads it with the view model's default arguments
        // and re-renders.
        if (ViewModel.Timeline is null)
        {
            Button load = InventoryVisual.Action("Historie laden", true);
            load.Clicked += async (_, _) => { await ViewModel.LoadTimelineAsync(); Render(); };
            this.Body.Add(load);
            return;
        }

        AddTimeline(Body, ViewModel.Timeline);

        HorizontalStackLayout pager = new() { Spacing = 8 };
        Button previous = InventoryVisual.Action("Zurück");
        Button next = InventoryVisual.Action("Weiter");
        // Paging buttons follow the view model's flags and stay disabled while it is busy. Each
        // click awaits the page load and then rebuilds the whole view.
        previous.IsEnabled = ViewModel.CanLoadPreviousTimeline && !ViewModel.IsBusy;
        next.IsEnabled = ViewModel.CanLoadNextTimeline && !ViewModel.IsBusy;
        previous.Clicked += async (_, _) => { await ViewModel.LoadPreviousTimelineAsync(); Render(); };
        next.Clicked += async (_, _) => { await ViewModel.LoadNextTimelineAsync(); Render(); };
        pager.Add(previous);
        pager.Add(next);
        this.Body.Add(pager);
    }


    /// <summary>
    /// Renders the overview as four read-only sections: identity, lifecycle, organisation and
    /// additional info. When the view model is in edit mode it adds a fifth section for editing
    /// condition and note. Otherwise, if the user may edit, it adds a button that starts editing.
    /// </summary>
    private void RenderConsolidatedOverview(InventoryAssetDetailDto x)
    {
        InventorySection identity = new("Identität");
        identity.Fields.Add(new InventoryFieldDisplay("Inventarnummer", x.InventoryNumber));
        identity.Fields.Add(new InventoryFieldDisplay("Artikel", x.ArticleName));
        identity.Fields.Add(new InventoryFieldDisplay("Kategorie", x.CategoryName));
        identity.Fields.Add(new InventoryFieldDisplay("Status", x.Status));
        identity.Fields.Add(new InventoryFieldDisplay("Zustand", x.Condition));
        this.Body.Add(identity);

        // Status "Retired" switches the lifecycle hint to the retired wording. Any other status
        // shows the note that retiring does not delete the asset.
        InventorySection lifecycle = new("Lifecycle", x.Status == "Retired"
            ? "Dieses Asset wurde ausgesondert. Es bleibt mit Inventarnummer und Historie erhalten."
            : "Aussonderung beendet die aktive Nutzung, löscht das Asset aber nicht.");
        lifecycle.Fields.Add(new InventoryFieldDisplay("Lifecycle-Status", x.LifecycleStatus));
        lifecycle.Fields.Add(new InventoryFieldDisplay("Letzte Änderung", x.LastChangedAt.LocalDateTime.ToString("g")));
        // The retire button appears only when the view model allows it and is disabled while busy.
        // RetireAsync checks CanRetire again before doing anything.
        if (this.ViewModel.CanRetire)
        {
            Button retire = InventoryVisual.Action("Aussondern", destructive: true);
            retire.IsEnabled = !this.ViewModel.IsBusy;
            retire.Clicked += async (_, _) => await this.RetireAsync();
            lifecycle.Actions.Add(retire);
        }
        this.Body.Add(lifecycle);

        InventorySection organization = new("Organisation", "Änderungen erfolgen in getrennten Workflows im Reiter Zuordnung.");
        organization.Fields.Add(new InventoryFieldDisplay("Eigentümer", x.OwnerName));
        organization.Fields.Add(new InventoryFieldDisplay("Ortswehr", x.OrtswehrName));
        organization.Fields.Add(new InventoryFieldDisplay("Standort", x.LocationPath ?? x.LocationName));
        this.Body.Add(organization);

        InventorySection additional = new("Zusatzinformationen");
        additional.Fields.Add(new InventoryFieldDisplay("Bemerkung", x.Note));
        additional.Fields.Add(new InventoryFieldDisplay("Asset-ID", x.AssetId.ToString()));
        additional.Fields.Add(new InventoryFieldDisplay("Erstellt", x.CreatedAt.LocalDateTime.ToString("g")));
        this.Body.Add(additional);

        // Condition and note are bound to view model properties, not to the DTO, so unsaved text
        // survives a redraw while IsEditing stays true.
        if (this.ViewModel.IsEditing)
        {
            InventorySection editing = new("Stammdaten bearbeiten", "Nur Zustand und Bemerkung werden in diesem Workflow geändert.");
            Entry condition = new() { Style = InventoryVisual.Resource<Style>("PimFieldEntry"), Placeholder = "Zustand", Text = this.ViewModel.Condition, MaxLength = 80, BackgroundColor = Microsoft.Maui.Graphics.Colors.White };
            Editor note = new() { Style = InventoryVisual.Resource<Style>("PimFieldEditor"), Placeholder = "Bemerkung", Text = this.ViewModel.Note, MaxLength = 1000, AutoSize = EditorAutoSizeOption.TextChanges, BackgroundColor = Microsoft.Maui.Graphics.Colors.White };
            Button save = InventoryVisual.Action("Speichern", primary: true);
            Button cancel = InventoryVisual.Action("Abbrechen");
            // Save is enabled only when the view model reports changes and is not busy. This is
            // recomputed on every keystroke, so typing back to the original text disables it
            // again.
            save.IsEnabled = this.ViewModel.HasChanges && !this.ViewModel.IsBusy;
            cancel.IsEnabled = !this.ViewModel.IsBusy;
            condition.TextChanged += (_, e) => { this.ViewModel.Condition = e.NewTextValue; save.IsEnabled = this.ViewModel.HasChanges && !this.ViewModel.IsBusy; };
            note.TextChanged += (_, e) => { this.ViewModel.Note = e.NewTextValue; save.IsEnabled = this.ViewModel.HasChanges && !this.ViewModel.IsBusy; };
            // Both buttons are disabled before awaiting SaveAsync to block a second submit or a
            // cancel during the save. The redraw afterwards rebuilds them from the view model
            // state.
            save.Clicked += async (_, _) => { save.IsEnabled = false; cancel.IsEnabled = false; await this.ViewModel.SaveAsync(); this.Render(); };
            cancel.Clicked += (_, _) => { this.ViewModel.CancelEdit(); this.Render(); };
            editing.Fields.Add(condition);
            editing.Fields.Add(note);
            editing.Actions.Add(cancel);
            editing.Actions.Add(save);
            this.Body.Add(editing);
        }
        else if (this.ViewModel.CanEdit)
        {
            Button edit = InventoryVisual.Action("Stammdaten bearbeiten");
            edit.Clicked += (_, _) => { this.ViewModel.BeginEdit(); this.Render(); };
            // The edit button is added to the additional-information section rather than placed in
            // a section of its own.
            additional.Actions.Add(edit);
        }
    }

    /// <summary>
    /// Renders owner, station (Ortswehr) and location as three separate sections, each with its own
    /// change button. A button is shown only when its permission flag is set and is disabled while
    /// the view model is busy.
    /// </summary>
    private void RenderConsolidatedAssignment(InventoryAssetDetailDto x)
    {
        InventorySection ownership = new("Eigentümer", "Eigentum ist unabhängig von Ortswehr und Standort.");
        ownership.Fields.Add(new InventoryFieldDisplay("Aktuell", x.OwnerName));
        if (this.ViewModel.CanManageOwnership)
        {
            Button owner = InventoryVisual.Action("Eigentümer ändern");
            owner.IsEnabled = !this.ViewModel.IsBusy;
            owner.Clicked += async (_, _) => await this.TransferOwnershipAsync();
            ownership.Actions.Add(owner);
        }
        this.Body.Add(ownership);

        InventorySection organization = new("Organisation", "Die Zuordnung verändert weder Eigentümer noch Standort.");
        organization.Fields.Add(new InventoryFieldDisplay("Ortswehr", x.OrtswehrName));
        if (this.ViewModel.CanManageOrganization)
        {
            Button station = InventoryVisual.Action("Ortswehr ändern");
            station.IsEnabled = !this.ViewModel.IsBusy;
            station.Clicked += async (_, _) => await this.AssignOrganizationAsync();
            organization.Actions.Add(station);
        }
        this.Body.Add(organization);

        InventorySection location = new("Standort", "Der physische Standort ist ein eigenständiger Workflow.");
        location.Fields.Add(new InventoryFieldDisplay("Aktuell", x.LocationPath ?? x.LocationName));
        if (this.ViewModel.CanManageLocation)
        {
            Button move = InventoryVisual.Action("Standort ändern");
            move.IsEnabled = !this.ViewModel.IsBusy;
            move.Clicked += async (_, _) => await this.ChangeLocationAsync();
            location.Actions.Add(move);
        }
        this.Body.Add(location);
    }

    /// <summary>
    /// Shows one card per active identifier, marking the primary one in its subtitle. Replace and
    /// remove buttons appear per card when the user may edit. The empty state appears only when
    /// there are no identifiers, and the add button follows when editing is allowed.
    /// </summary>
    private void RenderConsolidatedIdentifiers(InventoryAssetDetailDto x)
    {
        foreach (InventoryIdentifierDto identifier in x.Identifiers)
        {
            InventorySection card = new(IdentifierLabel(identifier.IdentifierType), identifier.IsPrimary ? "Primärer Identifier" : null);
            card.Fields.Add(new InventoryFieldDisplay("Wert", identifier.Value));
            card.Fields.Add(new InventoryFieldDisplay("Namespace", identifier.Namespace));
            card.Fields.Add(new InventoryFieldDisplay("Issuer", identifier.Issuer));
            if (this.ViewModel.CanEdit)
            {
                Button replace = InventoryVisual.Action("Ersetzen");
                Button remove = InventoryVisual.Action("Entfernen", destructive: true);
                replace.Clicked += async (_, _) => await this.ReplaceIdentifierAsync(identifier);
                remove.Clicked += async (_, _) => await this.RemoveIdentifierAsync(identifier);
                card.Actions.Add(replace);
                card.Actions.Add(remove);
            }
            this.Body.Add(card);
        }
        if (x.Identifiers.Count == 0)
            this.Body.Add(new InventoryEmptyState("Keine aktiven Identifier", "Fügen Sie bei Bedarf Barcode, Seriennummer oder RFID hinzu."));
        if (this.ViewModel.CanEdit)
        {
            Button add = InventoryVisual.Action("Identifier hinzufügen", primary: true);
            add.IsEnabled = !this.ViewModel.IsBusy;
            add.Clicked += async (_, _) => await this.AddIdentifierAsync();
            this.Body.Add(add);
        }
    }

    private void RenderAssignmentTab(InventoryAssetDetailDto x)
    {
        this.Body.Add(Text("Eigentum", true));
        this.Body.Add(Text("Aktueller Eigentümer: " + x.OwnerName));
        if (this.ViewModel.CanManageOwnership)
        {
            Button owner = new()
            {
                Text = "Eigentümer ändern",
                IsEnabled = !this.ViewModel.IsBusy
            };
            owner.Clicked += async (_, _) => await this.TransferOwnershipAsync();
            this.Body.Add(owner);
        }

        this.Body.Add(Text("Organisation", true));
        this.Body.Add(Text("Aktuelle Ortswehr: " + (x.OrtswehrName ?? "nicht zugeordnet")));
        if (this.ViewModel.CanManageOrganization)
        {
            Button station = new()
            {
                Text = "Ortswehr ändern",
                IsEnabled = !this.ViewModel.IsBusy
            };
            station.Clicked += async (_, _) => await this.AssignOrganizationAsync();
            this.Body.Add(station);
        }

        this.Body.Add(Text("Standort", true));
        this.Body.Add(Text("Aktueller Standort: " + (x.LocationPath ?? x.LocationName ?? "nicht zugeordnet")));
        if (this.ViewModel.CanManageLocation)
        {
            Button location = new()
            {
                Text = "Standort ändern",
                IsEnabled = !this.ViewModel.IsBusy
            };
            location.Clicked += async (_, _) => await this.ChangeLocationAsync();
            this.Body.Add(location);
        }
    }

    private void RenderIdentifierTab(InventoryAssetDetailDto x)
    {
        this.Body.Add(Text("Aktive Identifier", true));
        foreach (InventoryIdentifierDto identifier in x.Identifiers)
        {
            VerticalStackLayout content = new()
            {
                Spacing = 5,
                Children =
                {
                    Text(IdentifierLabel(identifier.IdentifierType), true),
                    Text(identifier.Value),
                    Text($"Namespace: {identifier.Namespace}" + (string.IsNullOrWhiteSpace(identifier.Issuer) ? "" : $" | Issuer: {identifier.Issuer}"))
                }
            };

            if (this.ViewModel.CanEdit)
            {
                HorizontalStackLayout actions = new() { Spacing = 8 };
                Button replace = new() { Text = "Ersetzen" };
                Button remove = new() { Text = "Entfernen" };
                replace.Clicked += async (_, _) => await this.ReplaceIdentifierAsync(identifier);
                remove.Clicked += async (_, _) => await this.RemoveIdentifierAsync(identifier);
                actions.Add(replace);
                actions.Add(remove);
                content.Add(actions);
            }

            this.Body.Add(Card(content));
        }

        if (x.Identifiers.Count == 0)
            this.Body.Add(Text("Keine aktiven Identifier vorhanden."));

        if (this.ViewModel.CanEdit)
        {
            Button add = new()
            {
                Text = "Identifier hinzufügen",
                IsEnabled = !this.ViewModel.IsBusy
            };
            add.Clicked += async (_, _) => await this.AddIdentifierAsync();
            this.Body.Add(add);
        }
    }

    /// <summary>
    /// Maps stored identifier types to display captions. Any unknown type shows as "External
    /// Identifier". AddIdentifierAsync maps the same captions back to type codes.
    /// </summary>
    private static string IdentifierLabel(string type) => type switch
    {
        "FireDbBarcode" => "FireDB Barcode",
        "ManufacturerBarcode" => "Herstellerbarcode",
        "SerialNumber" => "Seriennummer",
        "RFID" => "RFID",
        _ => "External Identifier"
    };

    /// <summary>
    /// Page used to host dialogs. It is null when the view is not attached to a window, and every
    /// dialog flow then returns without doing anything.
    /// </summary>
    private Page? DialogPage => this.Window?.Page;

    /// <summary>
    /// Walks the user through type, namespace, optional issuer, value, primary flag and a final
    /// confirmation. A dismissed type sheet, or a blank or cancelled namespace or value, stops the
    /// flow. A cancelled or blank issuer is sent as null, and namespace, value and issuer are
    /// trimmed before sending.
    /// </summary>
    private async Task AddIdentifierAsync()
    {
        Page? page = this.DialogPage;
        if (page is null)
            return;

        string[] choices = ["FireDB Barcode", "Herstellerbarcode", "Seriennummer", "RFID", "External Identifier"];
        string? selected = await page.DisplayActionSheet("Identifier-Typ wählen", "Abbrechen", null, choices);
        if (selected is null or "Abbrechen")
            return;
        // Reverses the captions to type codes. Anything not matched, including "External
        // Identifier", becomes "ExternalIdentifier".
        string type = selected switch { "FireDB Barcode" => "FireDbBarcode", "Herstellerbarcode" => "ManufacturerBarcode", "Seriennummer" => "SerialNumber", "RFID" => "RFID", _ => "ExternalIdentifier" };
        // Proposes a namespace from the type. FireDbBarcode gets "firedb"; others get the
        // lowercase code, so SerialNumber gives "serialnumber".
        string suggestedNamespace = type == "FireDbBarcode" ? "firedb" : type.ToLowerInvariant();
        string? ns = await page.DisplayPromptAsync("Identifier hinzufügen", "Namespace", "OK", "Cancel", initialValue: suggestedNamespace, maxLength: 160);
        if (string.IsNullOrWhiteSpace(ns))
            return;
        string? issuer = await page.DisplayPromptAsync("Identifier hinzufügen", "Issuer (optional)", "OK", "Cancel", maxLength: 240, initialValue: "");
        string? value = await page.DisplayPromptAsync("Identifier hinzufügen", "Wert", "OK", "Cancel", maxLength: 240, initialValue: "");
        if (string.IsNullOrWhiteSpace(value))
            return;
        bool primary = await page.DisplayAlert("Primary-Status", "Soll dieser Identifier primär sein?", "Primär", "Nicht primär");
        if (!await page.DisplayAlert("Identifier hinzufügen", $"Typ: {selected}\nNamespace: {ns.Trim()}\nWert: {value.Trim()}\nPrimary: {(primary ? "ja" : "nein")}", "Speichern", "Abbrechen"))
            return;
        await this.ViewModel.AddIdentifierAsync(new InventoryIdentifierCreateDto(type, ns.Trim(), value.Trim(), string.IsNullOrWhiteSpace(issuer) ? null : issuer.Trim(), primary));
        this.Render();
    }

    /// <summary>
    /// Replaces only namespace, issuer and value. The type is fixed and the primary flag is carried
    /// over from the identifier being replaced. A blank or cancelled namespace or new value stops
    /// the flow, and a blank issuer is sent as null.
    /// </summary>
    private async Task ReplaceIdentifierAsync(InventoryIdentifierDto identifier)
    {
        Page? page = this.DialogPage;
        if (page is null)
            return;
        string? ns = await page.DisplayPromptAsync("Identifier ersetzen", "Namespace", "OK", "Cancel", initialValue: identifier.Namespace, maxLength: 160);
        if (string.IsNullOrWhiteSpace(ns))
            return;
        string? issuer = await page.DisplayPromptAsync("Identifier ersetzen", "Issuer (optional)", "OK", "Cancel", maxLength: 240, initialValue: identifier.Issuer);
        string? value = await page.DisplayPromptAsync("Identifier ersetzen", "Neuer Wert", "OK", "Cancel", maxLength: 240, initialValue: "");
        if (string.IsNullOrWhiteSpace(value))
            return;
        // Each replace call gets a fresh correlation id, which is passed to the view model along
        // with the new values.
        Guid correlation = Guid.NewGuid();
        if (!await page.DisplayAlert("Identifier ersetzen", $"Typ: {IdentifierLabel(identifier.IdentifierType)}\nAlt: {identifier.Value}\nNeu: {value.Trim()}\n\nDer alte Identifier bleibt historisch erhalten.", "Ersetzen", "Abbrechen"))
            return;
        await this.ViewModel.ReplaceIdentifierAsync(identifier.IdentifierId, new InventoryIdentifierReplaceDto(ns.Trim(), value.Trim(), string.IsNullOrWhiteSpace(issuer) ? null : issuer.Trim(), identifier.IsPrimary, correlation));
        this.Render();
    }

    /// <summary>
    /// Asks for confirmation, then removes by identifier id and redraws.
    /// </summary>
    private async Task RemoveIdentifierAsync(InventoryIdentifierDto identifier)
    {
        Page? page = this.DialogPage;
        if (page is null)
            return;
        if (!await page.DisplayAlert("Identifier entfernen", $"{IdentifierLabel(identifier.IdentifierType)}\n{identifier.Value}\n\nDer Identifier wird deaktiviert und historisch erhalten.", "Entfernen", "Abbrechen"))
            return;
        await this.ViewModel.RemoveIdentifierAsync(identifier.IdentifierId);
        this.Render();
    }

    /// <summary>
    /// Offers every owner except the current one in an action sheet. The pick is matched back by
    /// display name, so with duplicate names the first one wins. Cancel or dismissal finds no match
    /// and ends the flow. The reason prompt is optional and is passed as returned, possibly null.
    /// </summary>
    private async Task TransferOwnershipAsync()
    {
        InventoryAssetDetailDto? asset = this.ViewModel.Asset;
        Page? page = this.DialogPage;
        if (asset is null || page is null)
            return;

        InventoryOwnerOptionDto[] options = this.ViewModel.Owners
            .Where(x => x.LegalEntityId != asset.OwnerEntityId)
            .ToArray();
        // When the current owner is the only option, the user gets a notice instead of an empty
        // sheet.
        if (options.Length == 0)
        {
            await page.DisplayAlert("Eigentümer ändern", "Kein weiterer berechtigter Eigentümer verfügbar.", "OK");
            return;
        }

        string[] labels = options.Select(x => x.DisplayName).ToArray();
        string? selected = await page.DisplayActionSheet("Neuen Eigentümer wählen", "Abbrechen", null, labels);
        InventoryOwnerOptionDto? target = options.FirstOrDefault(x => x.DisplayName == selected);
        if (target is null)
            return;

        string? reason = await page.DisplayPromptAsync("Eigentümer ändern", "Optionaler Grund", "OK", "Cancel", maxLength: 500, initialValue: "");
        if (!await page.DisplayAlert("Eigentumsübertragung bestätigen",
            $"Inventarnummer: {asset.InventoryNumber}\nArtikel: {asset.ArticleName}\nAktuell: {asset.OwnerName}\nNeu: {target.DisplayName}\n\nOrtswehr und Standort bleiben unverändert.",
            "Übertragen", "Abbrechen"))
        {
            return;
        }

        await this.ViewModel.TransferOwnershipAsync(target.LegalEntityId, reason);
        this.Render();
    }

    /// <summary>
    /// Lists every station except the current one and adds an entry that clears the assignment.
    /// Picking that entry sends a null station id. Otherwise the id of the first station with the
    /// chosen display name is sent after confirmation.
    /// </summary>
    private async Task AssignOrganizationAsync()
    {
        InventoryAssetDetailDto? asset = this.ViewModel.Asset;
        Page? page = this.DialogPage;
        if (asset is null || page is null)
            return;

        InventoryStationOptionDto[] options = this.ViewModel.Stations
            .Where(x => x.OrtswehrId != asset.OrtswehrId)
            .ToArray();
        string[] labels = options.Select(x => x.DisplayName).Append("Zuordnung aufheben").ToArray();
        string? selected = await page.DisplayActionSheet("Ortswehr wählen", "Abbrechen", null, labels);
        if (selected is null or "Abbrechen")
            return;

        int? stationId = selected == "Zuordnung aufheben"
            ? null
            : options.First(x => x.DisplayName == selected).OrtswehrId;
        string stationName = stationId is null ? "nicht zugeordnet" : selected;
        string? reason = await page.DisplayPromptAsync("Ortswehr ändern", "Optionaler Grund", "OK", "Cancel", maxLength: 500, initialValue: "");
        if (!await page.DisplayAlert("Organisationszuordnung bestätigen",
            $"Inventarnummer: {asset.InventoryNumber}\nArtikel: {asset.ArticleName}\nAktuell: {asset.OrtswehrName ?? "nicht zugeordnet"}\nNeu: {stationName}\n\nEigentümer und Standort bleiben unverändert.",
            "Ändern", "Abbrechen"))
        {
            return;
        }

        await this.ViewModel.AssignOrganizationAsync(stationId, reason);
        this.Render();
    }

    /// <summary>
    /// Opens the modal location tree starting from the current location, then asks for an optional
    /// reason and a confirmation before sending the new location id.
    /// </summary>
    private async Task ChangeLocationAsync()
    {
        InventoryAssetDetailDto? asset = this.ViewModel.Asset;
        Page? page = this.DialogPage;
        if (asset is null || page is null)
            return;

        InventoryLocationTreeNodeDto? target = await SelectLocationAsync(page, this.ViewModel.Locations, asset.LocationId);
        if (target is null)
            return;

        string? reason = await page.DisplayPromptAsync("Standort ändern", "Optionaler Grund", "OK", "Cancel", maxLength: 500, initialValue: "");
        if (!await page.DisplayAlert("Standortwechsel bestätigen",
            $"Inventarnummer: {asset.InventoryNumber}\nArtikel: {asset.ArticleName}\nAktuell: {asset.LocationPath ?? asset.LocationName ?? "nicht zugeordnet"}\nNeu: {target.Path}\n\nEigentümer und Ortswehr bleiben unverändert.",
            "Ändern", "Abbrechen"))
        {
            return;
        }

        await this.ViewModel.ChangeLocationAsync(target.LocationId, reason);
        this.Render();
    }

    /// <summary>
    /// Retiring needs a non-blank reason, unlike the other workflows where the reason is optional.
    /// The confirmation lists everything that stays unchanged, and only its accept button triggers
    /// RetireAsync.
    /// </summary>
    private async Task RetireAsync()
    {
        InventoryAssetDetailDto? asset = this.ViewModel.Asset;
        Page? page = this.DialogPage;
        if (asset is null || page is null || !this.ViewModel.CanRetire)
            return;

        string? reason = await page.DisplayPromptAsync("Asset aussondern", "Grund der Aussonderung", "OK", "Cancel", maxLength: 500, initialValue: "");
        if (string.IsNullOrWhiteSpace(reason))
            return;
        if (!await page.DisplayAlert("Aussonderung bestätigen",
            $"Inventarnummer: {asset.InventoryNumber}\nArtikel: {asset.ArticleName}\nAktueller Status: {asset.Status}\nEigentümer: {asset.OwnerName}\nOrtswehr: {asset.OrtswehrName ?? "nicht zugeordnet"}\nStandort: {asset.LocationPath ?? asset.LocationName ?? "nicht zugeordnet"}\nNeuer Status: Retired\nGrund: {reason.Trim()}\n\nDas Asset wird nicht gelöscht. Inventarnummer, Zuordnungen, Identifier und Historie bleiben erhalten.",
            "Aussondern", "Abbrechen"))
        {
            return;
        }

        await this.ViewModel.RetireAsync(reason);
        this.Render();
    }

    /// <summary>
    /// Shows a modal page with the location tree and completes when the user picks a node, cancels
    /// or leaves the page. The TaskCompletionSource lets the awaiting caller get the chosen node,
    /// or null on cancel or close.
    /// </summary>
    private static async Task<InventoryLocationTreeNodeDto?> SelectLocationAsync(
        Page owner,
        IReadOnlyList<InventoryLocationTreeNodeDto> roots,
        Guid? currentId)
    {
        TaskCompletionSource<InventoryLocationTreeNodeDto?> result = new();
        VerticalStackLayout container = new() { Padding = 20, Spacing = 8 };
        ContentPage page = new()
        {
            Title = "Standort wählen",
            Content = new ScrollView { Content = container }
        };
        Button cancel;

        container.Add(new Label { Text = "Standort wählen", FontSize = 26, FontAttributes = FontAttributes.Bold });

        // Builds a node recursively. A leaf becomes just its select button. A node with children
        // becomes a row with an expand toggle and the select button, followed by an indented child
        // panel. A panel starts expanded only if its subtree holds the current location, so the
        // current node is visible on open.
        View Build(InventoryLocationTreeNodeDto node)
        {
            VerticalStackLayout children = new() { IsVisible = Contains(node, currentId), Padding = new Thickness(20, 0, 0, 0), Spacing = 6 };
            foreach (InventoryLocationTreeNodeDto child in node.Children)
                children.Add(Build(child));

            // The current location is marked with a check mark, for example "✓ Halle 1
            // (Building)".
            Button select = new()
            {
                Text = $"{(node.LocationId == currentId ? "✓ " : "")}{node.Name} ({node.LocationType})",
                HorizontalOptions = LayoutOptions.Fill
            };
            // The result is set before popping so the caller resumes with this node. The later
            // TrySetResult calls from the cancel button or NavigatedFrom then have no effect
            // because only the first result sticks.
            select.Clicked += async (_, _) =>
            {
                result.TrySetResult(node);
                await owner.Navigation.PopModalAsync();
            };

            if (node.Children.Count == 0)
                return select;

            Button toggle = new() { Text = children.IsVisible ? "▾" : "▸", WidthRequest = 48 };
            toggle.Clicked += (_, _) =>
            {
                children.IsVisible = !children.IsVisible;
                toggle.Text = children.IsVisible ? "▾" : "▸";
            };

            return new VerticalStackLayout
            {
                Children =
                {
                    new HorizontalStackLayout { Children = { toggle, select } },
                    children
                }
            };
        }

        foreach (InventoryLocationTreeNodeDto root in roots)
            container.Add(Build(root));

        cancel = new Button { Text = "Abbrechen" };
        cancel.Clicked += async (_, _) =>
        {
            result.TrySetResult(null);
            await owner.Navigation.PopModalAsync();
        };
        container.Add(cancel);
        // Covers leaving the modal by any other route, so the awaiting caller never hangs. After a
        // pick or cancel, this call changes nothing.
        page.NavigatedFrom += (_, _) => result.TrySetResult(null);
        await owner.Navigation.PushModalAsync(new NavigationPage(page));
        return await result.Task;
    }

    /// <summary>
    /// True when the node or any descendant has the given id. With a null id no node matches, so
    /// every branch starts collapsed.
    /// </summary>
    private static bool Contains(InventoryLocationTreeNodeDto node, Guid? id) =>
        node.LocationId == id || node.Children.Any(child => Contains(child, id));
}
