/*
 * Builds a page for managing the shift types of one shift calendar, with a calendar picker and
 * type list on the left and an edit form on the right. When the page is loaded, it checks the
 * manage permission, loads the active calendars, and fetches the types and assignment roles of the
 * selected calendar. It then re-renders both panels from the fields `types`, `roles`, `selected`
 * and `creating`, which every handler changes before it re-renders. Button clicks and calendar
 * changes go through `RunAsync`, which blocks re-entry while a call is running and turns
 * exceptions into an alert. Losing the permission, or leaving the modal stack, closes the page or
 * stops its pending work.
 */
using FireDB.Client.Api;
using FireDB.Services;
using FireDB.Services.ShiftPlanning;
using FireDB.Shared.ShiftPlanning;

namespace FireDB.Views;

public sealed class ShiftTypeCatalogPage : ContentPage
{
    private readonly IShiftPlanningApiClient api;
    private readonly IAccessContextService access;
    private readonly FahrzeugApiClient vehicleApi;
    /// <summary>
    /// Its token goes to every API call. `OnDisappearing` cancels it only once the page has left
    /// the modal stack.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly Picker calendarPicker = new()
    {
        Title = "Kalender auswählen",
        AutomationId = "ShiftTypes_Calendar",
        HeightRequest = 48,
        MinimumHeightRequest = 48,
        HorizontalOptions = LayoutOptions.Fill
    };
    private readonly VerticalStackLayout typeList = new() { Spacing = 8 };
    private readonly VerticalStackLayout editor = new() { Spacing = 12 };
    private readonly Label message = new() { FontSize = 13 };
    private readonly Label typeCountLabel = new()
    {
        FontSize = 18,
        FontAttributes = FontAttributes.Bold
    };
    /// <summary>
    /// These lists hold the last server results. They are replaced as a whole on each load, never
    /// changed in place.
    /// </summary>
    private IReadOnlyList<ShiftCalendarSummary> calendars = [];
    private IReadOnlyList<ShiftTypeSummary> types = [];
    private IReadOnlyList<ShiftAssignmentRoleSummary> roles = [];
    /// <summary>
    /// `creating` takes priority in the editor (`current = creating ? null : selected`), so while
    /// it is true the form is empty even if `selected` were set.
    /// </summary>
    private ShiftTypeSummary? selected;
    private bool creating;
    /// <summary>
    /// Set and cleared only by `RunAsync`. While it is true, any other routed action is ignored
    /// without notice.
    /// </summary>
    private bool busy;

    public ShiftTypeCatalogPage(IShiftPlanningApiClient api,
        IAccessContextService access,
        FahrzeugApiClient vehicleApi)
    {
        this.api = api;
        this.access = access;
        this.vehicleApi = vehicleApi;
        Title = "Schichttypen";
        SetDynamicResource(BackgroundColorProperty, "ShiftCatalogWorkspace");
        typeCountLabel.SetDynamicResource(Microsoft.Maui.Controls.Label.TextColorProperty, "ShiftCatalogText");
        calendarPicker.SetDynamicResource(BackgroundColorProperty, "ShiftCatalogInput");
        // When `LoadAsync` sets `SelectedIndex` from -1 to 0, this handler fires inside
        // `LoadAsync`'s own `RunAsync`. Because `busy` is true, it returns at once, and
        // `LoadAsync` calls `LoadTypesCoreAsync` itself.
        calendarPicker.SelectedIndexChanged += async (_, _) => await LoadTypesAsync();
        // Removed again in `OnDisappearing` once the page leaves the modal stack.
        access.Changed += AccessChanged;
        Loaded += async (_, _) => await LoadAsync();
        // With no calendar selected yet, both panels show only their placeholder texts until
        // `LoadAsync` has finished.
        Render();
    }

    /// <summary>
    /// Binds by resource key instead of copying a color value, so the control follows later changes
    /// to that resource.
    /// </summary>
    private static void Dynamic(Element target, BindableProperty property, string key)
    {
        target.SetDynamicResource(property, key);
    }

    /// <summary>
    /// The first entry is the fallback when a type's color is not in this list and when saving
    /// without a picker selection. "Neutral" uses the same value as the list's stripe fallback for
    /// blank colors.
    /// </summary>
    private static readonly IReadOnlyList<ColorOption> Colors =
    [
        new("Grün", "#DCFCE7"), new("Blau", "#DBEAFE"), new("Gelb", "#FEF3C7"), new("Rot", "#FFE4E6"),
        new("Violett", "#F3E8FF"), new("Neutral", "#F1F5F9")
    ];

    /// <summary>
    /// Inside this class, the method name `Label` hides the type name in expressions, which is why
    /// property references spell out the full namespace.
    /// </summary>
    private static Label Label(string text, double size = 13, bool bold = false, string color = "ShiftCatalogText")
    {
        var result = new Label { Text = text, FontSize = size, FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None };
        Dynamic(result, Microsoft.Maui.Controls.Label.TextColorProperty, color);
        return result;
    }

    /// <summary>
    /// `tone` "primary" and "danger" get their own colors, and any other value gets the secondary
    /// look. Each click runs through `RunAsync`, so a click during a running action does nothing.
    /// </summary>
    private Button Action(string text, string id, Func<Task> action, string tone = "secondary")
    {
        var button = new Button
        {
            Text = text,
            AutomationId = id,
            HeightRequest = 40,
            MinimumHeightRequest = 40,
            Padding = new Thickness(14, 5),
            CornerRadius = 8,
            BorderWidth = 1,
            FontAttributes = FontAttributes.Bold
        };
        if (tone == "primary")
        {
            Dynamic(button, Button.BackgroundColorProperty, "ShiftCatalogPrimary");
            Dynamic(button, Button.BorderColorProperty, "ShiftCatalogPrimary");
            button.TextColor = Microsoft.Maui.Graphics.Colors.White;
        }
        else if (tone == "danger")
        {
            Dynamic(button, Button.BackgroundColorProperty, "ShiftCatalogSelection");
            Dynamic(button, Button.BorderColorProperty, "ShiftCatalogPrimary");
            Dynamic(button, Button.TextColorProperty, "ShiftCatalogPrimary");
        }
        else
        {
            Dynamic(button, Button.BackgroundColorProperty, "ShiftCatalogCard");
            Dynamic(button, Button.BorderColorProperty, "ShiftCatalogBorder");
            Dynamic(button, Button.TextColorProperty, "ShiftCatalogText");
        }

        SemanticProperties.SetDescription(button, text);
        button.Clicked += async (_, _) => await RunAsync(action);
        return button;
    }

    /// <summary>
    /// `selectedCard` wins over `panel` for the background, and it alone raises the stroke from 1
    /// to 2.
    /// </summary>
    private Border Card(View content, bool selectedCard = false, bool panel = false)
    {
        var border = new Border
        {
            Content = content,
            Padding = 14,
            StrokeThickness = selectedCard ? 2 : 1
        };
        Dynamic(border, Border.BackgroundColorProperty, selectedCard ? "ShiftCatalogSelection" : panel ? "ShiftCatalogCard" : "ShiftCatalogInput");
        Dynamic(border, Border.StrokeProperty, selectedCard ? "ShiftCatalogPrimary" : "ShiftCatalogBorder");
        return border;
    }

    /// <summary>
    /// Builds the page frame once. The header, a 36/64 two-column workspace and a message row sit
    /// inside the shared chrome. The picker, list, editor and labels are fields, so later renders
    /// refill them without rebuilding this frame.
    /// </summary>
    private void Render()
    {
        var header = new Grid
        {
            Padding = new Thickness(24, 18, 24, 12),
            ColumnSpacing = 12,
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }
        };
        header.Add(new VerticalStackLayout
        {
            Spacing = 2,
            Children =
            {
                Label("Schichttypen", 26, true, "ShiftCatalogText"),
                Label("Schichtarten, Standarddauer, Farbe und Mindestfunktionen verwalten.", 14, false, "ShiftCatalogTextSecondary")
            }
        }, 0);
        header.Add(Action("＋  Neuer Schichttyp", "ShiftTypes_Create", StartCreateAsync, "primary"), 1);

        // Set here for the first layout. `RenderTypeList` refreshes it with every list change.
        typeCountLabel.Text = $"Verfügbare Schichttypen · {types.Count}";
        var selector = new VerticalStackLayout
        {
            Spacing = 12,
            Padding = 16,
            Children =
            {
                Label("Kalender", 12, true, "ShiftCatalogTextSecondary"),
                calendarPicker,
                typeCountLabel,
                typeList
            }
        };
        var left = Card(new ScrollView { Content = selector }, panel: true);
        var right = Card(new ScrollView { Content = editor }, panel: true);
        var workspace = new Grid
        {
            Padding = new Thickness(24, 0, 24, 24),
            ColumnSpacing = 16,
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(0.36, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0.64, GridUnitType.Star))
            }
        };
        workspace.Add(left, 0);
        workspace.Add(right, 1);

        var grid = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) }
        };
        grid.Add(header, 0, 0);
        grid.Add(workspace, 0, 1);
        message.Margin = new Thickness(24, 0, 24, 12);
        grid.Add(message, 0, 2);
        Content = ShiftPlanningChrome.Wrap(grid, ShiftPlanningChrome.Section.ShiftTypes,
            new ShiftPlanningChrome.NavigationActions(ReturnToPlannerAsync, OpenManagementAsync));
        RenderTypeList();
        RenderEditor();
    }

    /// <summary>
    /// Rebuilds the list from `types` on every call, sorted by name. The placeholder texts
    /// distinguish "no calendar" from "calendar without types".
    /// </summary>
    private void RenderTypeList()
    {
        typeCountLabel.Text = $"Verfügbare Schichttypen · {types.Count}";
        typeList.Clear();
        if (calendarPicker.SelectedItem is null)
        {
            typeList.Add(Label("Bitte einen Kalender auswählen.", 13, false, "ShiftCatalogTextSecondary"));
            return;
        }
        if (types.Count == 0)
        {
            typeList.Add(Label("Für diesen Kalender sind noch keine Schichttypen angelegt.", 13, false, "ShiftCatalogTextSecondary"));
            return;
        }
        foreach (var item in types.OrderBy(x => x.Name))
        {
            var row = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(new GridLength(8)), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                ColumnSpacing = 10
            };
            row.Add(new BoxView
            {
                Color = Color.FromArgb(string.IsNullOrWhiteSpace(item.Color) ? "#F1F5F9" : item.Color),
                WidthRequest = 8
            }, 0, 0);
            row.Add(new VerticalStackLayout
            {
                Spacing = 1,
                Children =
                {
                    Label(item.Name, 14, true, "ShiftCatalogText"),
                    Label($"{item.Code} · {item.ShortName ?? "ohne Kurzname"} · {item.DefaultDurationMinutes?.ToString() ?? "–"} Minuten", 11, false, "ShiftCatalogTextSecondary")
                }
            }, 1, 0);
            row.Add(Label("›", 20, true, "ShiftCatalogTextSecondary"), 2, 0);
            // A card is highlighted only when its id matches the selection outside create mode, so
            // no card is highlighted while a new type is being created.
            var card = Card(row, selected?.ShiftTypeId == item.ShiftTypeId && !creating);
            var gesture = new TapGestureRecognizer();
            // A tap selects locally without a server call. Because `RenderEditor` rebuilds every
            // entry, unsaved input in the form is lost.
            gesture.Tapped += (_, _) =>
            {
                creating = false;
                selected = item;
                RenderTypeList();
                RenderEditor();
            };
            card.GestureRecognizers.Add(gesture);
            SemanticProperties.SetDescription(card, $"Schichttyp {item.Name} bearbeiten");
            typeList.Add(card);
        }
    }

    /// <summary>
    /// Shows one of three states: no calendar, nothing selected, or a form for a new or existing
    /// type. The entries are locals captured by the save lambda, so each re-render (tap, discard,
    /// reload) replaces them and drops unsaved edits.
    /// </summary>
    private void RenderEditor()
    {
        editor.Clear();
        editor.Padding = 18;
        if (calendarPicker.SelectedItem is null)
        {
            editor.Add(Label("Schichttyp bearbeiten", 21, true, "ShiftCatalogText"));
            editor.Add(Label("Wählen Sie zuerst einen Kalender aus.", 13, false, "ShiftCatalogTextSecondary"));
            return;
        }
        if (selected is null && !creating)
        {
            editor.Add(Label("Schichttyp bearbeiten", 21, true, "ShiftCatalogText"));
            editor.Add(Label("Wählen Sie links einen Schichttyp aus oder legen Sie einen neuen an.", 13, false, "ShiftCatalogTextSecondary"));
            return;
        }
        var current = creating ? null : selected;
        editor.Add(Label(current is null ? "Neuen Schichttyp anlegen" : "Schichttyp bearbeiten", 21, true, "ShiftCatalogText"));
        var name = Field("Bezeichnung *", "ShiftTypes_Name", current?.Name ?? "");
        var code = Field("Eindeutiger Code *", "ShiftTypes_Code", current?.Code ?? "");
        var shortName = Field("Kurzbezeichnung", "ShiftTypes_ShortName", current?.ShortName ?? "");
        // A new type, or one without a default duration, starts at 480 minutes.
        var duration = Field("Standarddauer in Minuten *", "ShiftTypes_Duration", (current?.DefaultDurationMinutes ?? 480).ToString(), numeric: true);
        var color = new Picker
        {
            Title = "Farbe auswählen",
            ItemsSource = Colors.ToList(),
            AutomationId = "ShiftTypes_Color",
            HeightRequest = 56,
            MinimumHeightRequest = 56,
            VerticalOptions = LayoutOptions.Fill
        };
        color.SetDynamicResource(BackgroundColorProperty, "ShiftCatalogInput");
        // `FindIndex` yields -1 for a null or unknown color, and `Math.Max` turns that into 0
        // ("Grün"). The match ignores case, so "#dcfce7" also selects "Grün".
        color.SelectedIndex = Math.Max(0, Colors.ToList().FindIndex(x => string.Equals(x.Value, current?.Color, StringComparison.OrdinalIgnoreCase)));

        editor.Add(Label("Farbe", 12, true, "ShiftCatalogText"));
        editor.Add(color);
        editor.Add(Label("Mindestfunktionen", 17, true, "ShiftCatalogText"));
        editor.Add(Label("Legen Sie die erforderliche Anzahl je Funktion fest. 0 entfernt die Funktion aus der Mindestbesetzung.",
            12, false, "ShiftCatalogTextSecondary"));
        // Duplicate `AssignmentRoleId` values in `Requirements` would make `ToDictionary` throw.
        var existingRequirements = (current?.Requirements ?? [])
            .ToDictionary(x => x.AssignmentRoleId, x => x.RequiredCount);
        var requirementInputs = new Dictionary<Guid, Entry>();
        // Only active roles get a row, ordered by `SortOrder` and then by name. Requirements of
        // inactive roles are neither shown nor collected on save.
        foreach (var role in roles.Where(x => x.IsActive).OrderBy(x => x.SortOrder).ThenBy(x => x.DisplayName))
        {
            // Roles without an existing requirement start at "0" through `GetValueOrDefault`.
            var requiredCount = new Entry
            {
                Text = existingRequirements.GetValueOrDefault(role.AssignmentRoleId).ToString(),
                Keyboard = Keyboard.Numeric,
                WidthRequest = 80,
                HeightRequest = 40,
                AutomationId = $"ShiftTypes_Requirement_{role.AssignmentRoleId}"
            };
            requiredCount.SetDynamicResource(BackgroundColorProperty, "ShiftCatalogInput");
            requirementInputs[role.AssignmentRoleId] = requiredCount;
            var row = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                ColumnSpacing = 12
            };
            row.Add(Label(role.DisplayName, 13, true, "ShiftCatalogText"), 0, 0);
            row.Add(requiredCount, 1, 0);
            editor.Add(Card(row));
        }
        if (roles.Count == 0)
        {
            editor.Add(Label("Für diesen Kalender sind noch keine Besetzungsfunktionen verfügbar.",
                12, false, "ShiftCatalogTextSecondary"));
        }
        var buttons = new HorizontalStackLayout { Spacing = 10, HorizontalOptions = LayoutOptions.End };
        // Only an existing type can be deleted, so create mode shows no delete button.
        if (current is not null)
        {
            buttons.Add(Action("Schichttyp löschen", "ShiftTypes_Delete", () => DeleteAsync(current), "danger"));
        }
        buttons.Add(Action("Verwerfen", "ShiftTypes_Discard", DiscardAsync));
        buttons.Add(Action(current is null ? "Schichttyp anlegen" : "Änderungen speichern", "ShiftTypes_Save", async () =>
        {
            // The checks run in order: calendar, required text fields, duration, per-role counts,
            // then the total. The first failure shows an alert and stops without a server call.
            if (calendarPicker.SelectedItem is not ShiftCalendarSummary calendar)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(name.Text) || string.IsNullOrWhiteSpace(code.Text))
            {
                await DisplayAlert("Schichttyp", "Bezeichnung und eindeutiger Code sind erforderlich.", "OK");
                return;
            }
            // Text that does not parse as an integer fails the same way as an out-of-range value,
            // for example "8h" or "0".
            if (!int.TryParse(duration.Text, out var parsedDuration) || parsedDuration is < 1 or > 10080)
            {
                await DisplayAlert("Schichttyp", "Die Standarddauer muss zwischen 1 und 10080 Minuten liegen.", "OK");
                return;
            }
            var requirements = new List<ShiftTypeRequirementWrite>();
            // The dictionary lookup cannot miss: it applies the same `IsActive` filter to the same
            // `roles` list used while rendering, and any reload of `roles` re-renders the editor
            // with new inputs.
            foreach (var role in roles.Where(x => x.IsActive))
            {
                if (!int.TryParse(requirementInputs[role.AssignmentRoleId].Text, out var requiredCount) || requiredCount is < 0 or > 200)
                {
                    await DisplayAlert("Mindestfunktionen",
                        "Für " + role.DisplayName + " ist eine Anzahl zwischen 0 und 200 erforderlich.", "OK");
                    return;
                }
                // A count of 0 leaves the role out of the written list. Each kept requirement
                // carries the role's `SortOrder`.
                if (requiredCount > 0)
                {
                    requirements.Add(new ShiftTypeRequirementWrite(role.AssignmentRoleId, requiredCount, role.SortOrder));
                }
            }
            // Each count may be up to 200, but the sum is capped too. For example, three roles at
            // 80 each pass one by one, yet 240 is rejected.
            if (requirements.Sum(x => x.RequiredCount) > 200)
            {
                await DisplayAlert("Mindestfunktionen", "Insgesamt sind höchstens 200 Pflichtplätze zulässig.", "OK");
                return;
            }
            // A missing picker selection falls back to the first palette value.
            var selectedColor = (color.SelectedItem as ColorOption)?.Value ?? Colors[0].Value;
            var write = new ShiftTypeWrite(code.Text.Trim(), name.Text.Trim(),
                string.IsNullOrWhiteSpace(shortName.Text) ? null : shortName.Text.Trim(),
                null, selectedColor, parsedDuration, null, requirements);
            // The returned summary becomes the selection. The update also sends the `Version` read
            // with the type being edited.
            selected = current is null
                ? await api.CreateTypeAsync(calendar.CalendarId, write, lifetime.Token)
                : await api.UpdateTypeAsync(calendar.CalendarId, current.ShiftTypeId, write, current.Version, lifetime.Token);
            creating = false;
            // Reloads types and roles so the list and form show server state. If the id is not
            // found, `selected` becomes null and the editor shows its placeholder.
            await LoadTypesCoreAsync(selected?.ShiftTypeId);
            // No shown code clears this text; it stays until the next save or delete replaces it.
            message.Text = "Änderungen wurden gespeichert.";
        }, "primary"));
        editor.Add(buttons);
    }

    /// <summary>
    /// Adds the label and entry to the editor right away, so the order of calls sets the order of
    /// the form's fields.
    /// </summary>
    private Entry Field(string label, string id, string value, bool numeric = false)
    {
        editor.Add(Label(label, 12, true, "ShiftCatalogText"));
        var entry = new Entry
        {
            Text = value,
            AutomationId = id,
            Keyboard = numeric ? Keyboard.Numeric : Keyboard.Default,
            HeightRequest = 44,
            MinimumHeightRequest = 44
        };
        entry.SetDynamicResource(BackgroundColorProperty, "ShiftCatalogInput");
        editor.Add(entry);
        return entry;
    }

    /// <summary>
    /// Without the manage permission, the page closes before any data is loaded. Only active
    /// calendars are offered, and the first one is preselected.
    /// </summary>
    private async Task LoadAsync()
    {
        if (!access.CanAccess("firedb.shiftplanning.manage"))
        {
            await ReturnToPlannerAsync();
            return;
        }
        await RunAsync(async () =>
        {
            var result = await api.GetCalendarsAsync(false, lifetime.Token);
            calendars = result.Where(x => x.IsActive).ToList();
            calendarPicker.ItemsSource = calendars.ToList();
            calendarPicker.ItemDisplayBinding = new Binding(nameof(ShiftCalendarSummary.Name));
            calendarPicker.SelectedIndex = calendars.Count == 0 ? -1 : 0;
            // With no calendars, the picker index stays -1 and the panels are cleared directly,
            // since no selection change starts a type load.
            if (calendars.Count == 0)
            {
                types = [];
                roles = [];
                RenderTypeList();
                RenderEditor();
                return;
            }
            await LoadTypesCoreAsync();
        });
    }

    /// <summary>
    /// Handles calendar changes. With no calendar it clears all state without a server call, and
    /// otherwise it loads through `RunAsync`.
    /// </summary>
    private async Task LoadTypesAsync(Guid? selectId = null)
    {
        if (calendarPicker.SelectedItem is not ShiftCalendarSummary)
        {
            types = [];
            roles = [];
            selected = null;
            creating = false;
            RenderTypeList();
            RenderEditor();
            return;
        }
        await RunAsync(() => LoadTypesCoreAsync(selectId));
    }

    /// <summary>
    /// Has no `busy` guard of its own, so callers already inside `RunAsync` (load, save, delete)
    /// can use it. Types and roles are fetched in parallel, and awaiting the finished tasks only
    /// reads their results.
    /// </summary>
    private async Task LoadTypesCoreAsync(Guid? selectId = null)
    {
        if (calendarPicker.SelectedItem is not ShiftCalendarSummary calendar)
        {
            return;
        }
        var typesTask = api.GetTypesAsync(calendar.CalendarId, false, lifetime.Token);
        var rolesTask = api.GetAssignmentRolesAsync(calendar.CalendarId, lifetime.Token);
        await Task.WhenAll(typesTask, rolesTask);
        types = await typesTask;
        roles = await rolesTask;
        // Without `selectId`, it picks the first type in server order. That is not necessarily the
        // first card, because the list is sorted by name.
        selected = selectId is null ? types.FirstOrDefault() : types.FirstOrDefault(x => x.ShiftTypeId == selectId);
        creating = false;
        RenderTypeList();
        RenderEditor();
    }

    /// <summary>
    /// Switches to an empty form and clears the selection. Without a calendar it only shows an
    /// alert.
    /// </summary>
    private Task StartCreateAsync()
    {
        if (calendarPicker.SelectedItem is null)
        {
            return DisplayAlert("Schichttyp", "Wählen Sie zuerst einen Kalender aus.", "OK");
        }
        creating = true;
        selected = null;
        RenderTypeList();
        RenderEditor();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Swaps in the current server copy of the selected type. In create mode `selected` is null, so
    /// it falls back to the first type, or to the placeholder when there are none.
    /// </summary>
    private Task DiscardAsync()
    {
        creating = false;
        selected = types.FirstOrDefault(x => x.ShiftTypeId == selected?.ShiftTypeId) ?? types.FirstOrDefault();
        RenderTypeList();
        RenderEditor();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Asks for confirmation, then deletes with the item's `Version`. The reload without an id
    /// selects the first remaining type.
    /// </summary>
    private async Task DeleteAsync(ShiftTypeSummary item)
    {
        if (calendarPicker.SelectedItem is not ShiftCalendarSummary calendar)
        {
            return;
        }
        if (!await DisplayAlert("Schichttyp löschen", item.Name + " wirklich löschen?", "Löschen", "Abbrechen"))
        {
            return;
        }
        await api.DeleteTypeAsync(calendar.CalendarId, item.ShiftTypeId, item.Version, lifetime.Token);
        selected = null;
        await LoadTypesCoreAsync();
        message.Text = "Der Schichttyp wurde gelöscht.";
    }

    /// <summary>
    /// While an action runs, the calendar picker and message label are disabled. The `finally`
    /// block re-enables them and clears `busy` even when the action throws. The error alert is
    /// awaited inside the `catch`, so `busy` stays set until it is closed.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        if (busy)
        {
            return;
        }
        busy = true;
        foreach (var view in new View[] { calendarPicker, message })
        {
            view.IsEnabled = false;
        }
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            await DisplayAlert("Schichttypen", SafeErrors.Message(ex), "OK");
        }
        finally
        {
            busy = false;
            foreach (var view in new View[] { calendarPicker, message })
            {
                view.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Pops every modal page, this one included, until the modal stack is empty.
    /// </summary>
    private async Task ReturnToPlannerAsync()
    {
        var navigation = Navigation;
        while (navigation.ModalStack.Count > 0)
        {
            await navigation.PopModalAsync();
        }
    }

    /// <summary>
    /// Looks for an open staffing page before popping. The pop runs only when this page is on the
    /// modal stack, and a new staffing page is pushed only when none was found.
    /// </summary>
    private async Task OpenManagementAsync()
    {
        var navigation = Navigation;
        var existing = navigation.ModalStack.OfType<ShiftStaffingCatalogPage>().LastOrDefault();
        if (navigation.ModalStack.Contains(this))
        {
            await navigation.PopModalAsync();
        }
        if (existing is null)
        {
            await navigation.PushModalAsync(new ShiftStaffingCatalogPage(api, access, vehicleApi));
        }
    }

    /// <summary>
    /// Runs on each access change. It does nothing while the permission is still held, and
    /// otherwise it closes the modal pages on the main thread.
    /// </summary>
    private async void AccessChanged(object? sender, EventArgs e)
    {
        if (access.CanAccess("firedb.shiftplanning.manage"))
        {
            return;
        }
        await MainThread.InvokeOnMainThreadAsync(ReturnToPlannerAsync);
    }

    /// <summary>
    /// This also fires when another modal page covers this one. The token is cancelled and the
    /// handler removed only once this page is no longer on the modal stack.
    /// </summary>
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        if (!Navigation.ModalStack.Contains(this))
        {
            lifetime.Cancel();
            access.Changed -= AccessChanged;
        }
    }

    /// <summary>
    /// `ToString` returns `Name`, so the color picker, which has no `ItemDisplayBinding`, shows the
    /// German name instead of the hex value.
    /// </summary>
    private sealed record ColorOption(string Name, string Value)
    {
        public override string ToString() => Name;
    }
}

/// <summary>
/// User-facing error text without internal details: the server's reason code for API errors, a
/// network hint when the server is unreachable, else a generic text.
/// </summary>
internal static class SafeErrors
{
    /// <summary>
    /// The first matching case wins. An `OperationCanceledException`, for example from the
    /// cancelled `lifetime` token, matches neither typed case and gets the generic text.
    /// </summary>
    public static string Message(Exception ex) => ex switch
    {
        ShiftPlanningApiException api => "Fehler: " + api.ReasonCode,
        HttpRequestException => "Netzwerk nicht erreichbar. Erneut versuchen.",
        _ => "Die Aktion konnte nicht ausgeführt werden."
    };
}
