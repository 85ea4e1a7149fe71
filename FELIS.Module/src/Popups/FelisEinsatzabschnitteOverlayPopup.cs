/*
 * A full-screen overlay for viewing and editing the incident sections ("Einsatzabschnitte") of the
 * incident whose number the injected provider returns. LoadAsync fetches the board through the API
 * client and copies its DTOs into mutable SectionModel and VehicleModel objects held in two
 * collections: the sections and the pool of unassigned vehicles. Every edit handler changes those
 * models and then calls RebuildSections, which throws away and recreates all card views, so the
 * views are never updated in place. Nothing reaches the server until SaveAsync sends the whole
 * board, tagged with the version last loaded, and then reloads. All dialogs go through HostPage;
 * when no page can be found, prompts yield null and the edit is silently skipped.
 */
using System.Collections.ObjectModel;
using FireDB.Client.Api;
using FireDB.Shared.DTOs.Platform.IncidentSections;
using Microsoft.Maui.Controls.Shapes;

namespace FELIS.Module.Popups;

public sealed class FelisEinsatzabschnitteOverlayPopup : ContentView
{
    private readonly IncidentSectionsApiClient apiClient;
    /// <summary>
    /// Called on every load and save rather than once, so the overlay always works on whichever
    /// incident is current at that moment.
    /// </summary>
    private readonly Func<string> einsatznummerProvider;
    private readonly Func<string?> incidentCommanderProvider;
    /// <summary>
    /// Local working copy of the sections; edits live here until SaveAsync and are overwritten by
    /// the next LoadAsync.
    /// </summary>
    private readonly ObservableCollection<SectionModel> sections = new();
    /// <summary>
    /// Vehicles not assigned to any section; a vehicle moves between this list and a section's
    /// Vehicles list, never being in both.
    /// </summary>
    private readonly ObservableCollection<VehicleModel> unassignedVehicles = new();
    private readonly Label statusLabel = new();
    private readonly HorizontalStackLayout sectionsHost = new() { Spacing = 12 };
    private readonly VerticalStackLayout unassignedHost = new() { Spacing = 8 };
    /// <summary>
    /// Last board returned by the server (load or save); its Version becomes ExpectedVersion on
    /// save, and it is null when nothing was loaded or the server returned none.
    /// </summary>
    private IncidentSectionBoardDto? board;

    public FelisEinsatzabschnitteOverlayPopup(
        IncidentSectionsApiClient apiClient,
        Func<string> einsatznummerProvider,
        Func<string?>? incidentCommanderProvider = null)
    {
        this.apiClient = apiClient;
        this.einsatznummerProvider = einsatznummerProvider;
        // A missing provider is replaced by one returning null, so CurrentIncidentCommander can
        // call it without a null check.
        this.incidentCommanderProvider = incidentCommanderProvider ?? (() => null);

        // The layout must exist before loading, because LoadAsync writes into statusLabel and the
        // two host layouts.
        BuildLayout();
        // The load runs fire-and-forget; failures inside its try block end up as status text
        // rather than reaching the constructor.
        _ = LoadAsync();
    }

    public event EventHandler? CloseRequested;

    public async Task LoadAsync()
    {
        // A null incident number is treated like an empty one, and surrounding whitespace is
        // ignored.
        var einsatznummer = (einsatznummerProvider() ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(einsatznummer))
        {
            statusLabel.Text = "Kein aktiver Einsatz.";
            // Clearing and rebuilding here removes cards left over from a previously active
            // incident.
            sections.Clear();
            unassignedVehicles.Clear();
            RebuildSections();
            return;
        }

        try
        {
            statusLabel.Text = "Lade Einsatzabschnitte...";
            // The board is replaced even when the server returns null, so a later save then sends
            // ExpectedVersion 0.
            board = await apiClient.GetByEinsatznummerAsync(einsatznummer);

            // The collections are cleared only after the fetch succeeded; if the call throws, the
            // catch leaves the previous cards on screen.
            sections.Clear();
            unassignedVehicles.Clear();

            if (board is not null)
            {
                // Null entries are dropped and sections are sorted by DisplayOrder before being
                // wrapped in models.
                foreach (var section in (board.Sections ?? Array.Empty<IncidentSectionDto>())
                    .Where(x => x is not null)
                    .OrderBy(x => x.DisplayOrder))
                {
                    sections.Add(new SectionModel(section));
                }

                foreach (var vehicle in (board.UnassignedVehicles ?? Array.Empty<IncidentSectionVehicleDto>())
                    .Where(x => x is not null))
                {
                    unassignedVehicles.Add(new VehicleModel(vehicle));
                }

                // A non-blank commander from the local provider wins over the name stored on the
                // board.
                var commander = CurrentIncidentCommander() ?? board.IncidentCommanderDisplayName;
                // For example board number 123, version 4 and no commander gives "Einsatz 123 |
                // Version 4 | Leitung: -".
                statusLabel.Text = $"Einsatz {board.Einsatznummer} | Version {board.Version} | Leitung: {commander ?? "-"}";
            }
            else
            {
                statusLabel.Text = "Noch keine Einsatzabschnitte angelegt.";
            }

            // Rebuilds both the section cards and, through RebuildSections, the unassigned list.
            RebuildSections();
        }
        catch (Exception ex)
        {
            statusLabel.Text = "Fehler beim Laden: " + ex.Message;
        }
    }

    private void BuildLayout()
    {
        BackgroundColor = Color.FromArgb("#AA000000");

        var title = new Label
        {
            Text = "Einsatzabschnitte",
            TextColor = Colors.White,
            FontSize = 26,
            FontAttributes = FontAttributes.Bold,
            VerticalTextAlignment = TextAlignment.Center
        };

        // Each button's handler awaits the matching method; Close only raises CloseRequested and
        // leaves removal of the overlay to the subscriber.
        var closeButton = CreateButton("Schließen", "#374151", (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty));
        var reloadButton = CreateButton("Neu laden", "#374151", async (_, _) => await LoadAsync());
        var addButton = CreateButton("Einsatzabschnitt hinzufügen", "#2563EB", async (_, _) => await AddSectionAsync());
        var saveButton = CreateButton("Overlay speichern", "#15803D", async (_, _) => await SaveAsync());

        // The title fills the star column, and the four auto-sized buttons line up to its right in
        // the order add, save, reload, close.
        var headerGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 10
        };

        headerGrid.Children.Add(title);
        Grid.SetColumn(addButton, 1);
        headerGrid.Children.Add(addButton);
        Grid.SetColumn(saveButton, 2);
        headerGrid.Children.Add(saveButton);
        Grid.SetColumn(reloadButton, 3);
        headerGrid.Children.Add(reloadButton);
        Grid.SetColumn(closeButton, 4);
        headerGrid.Children.Add(closeButton);

        statusLabel.TextColor = Color.FromArgb("#D1D5DB");
        statusLabel.FontSize = 14;

        // Sections get three quarters of the width and the unassigned panel one quarter.
        var contentGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(3, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(1, GridUnitType.Star))
            },
            ColumnSpacing = 14
        };

        // Scrolls both ways because each section card has a fixed width and the horizontal stack
        // grows with every added section.
        var sectionsScroll = new ScrollView
        {
            Orientation = ScrollOrientation.Both,
            Content = sectionsHost
        };

        contentGrid.Children.Add(sectionsScroll);
        var unassignedPanel = BuildUnassignedPanel();
        Grid.SetColumn(unassignedPanel, 1);
        contentGrid.Children.Add(unassignedPanel);

        // The body's inner grid has three rows: header, status label and the section/unassigned
        // content.
        var body = new Border
        {
            Margin = new Thickness(30),
            Padding = new Thickness(18),
            Stroke = Color.FromArgb("#475569"),
            StrokeThickness = 1,
            BackgroundColor = Color.FromArgb("#111827"),
            StrokeShape = new RoundRectangle { CornerRadius = 16 },
            Content = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Star)
                },
                RowSpacing = 12,
                Children =
                {
                    headerGrid
                }
            }
        };

        // The cast holds because Content was set to a Grid just above; the status label and
        // content grid are added afterwards to give them their rows.
        var contentInner = (Grid)body.Content;
        Grid.SetRow(statusLabel, 1);
        contentInner.Children.Add(statusLabel);
        Grid.SetRow(contentGrid, 2);
        contentInner.Children.Add(contentGrid);

        Content = body;
    }

    /// <summary>
    /// Fills the unassigned host once at build time, when the list is still empty and only the
    /// heading appears; later changes come through RebuildSections.
    /// </summary>
    private View BuildUnassignedPanel()
    {
        RebuildUnassignedVehicles();

        return new Border
        {
            Padding = new Thickness(12),
            Stroke = Color.FromArgb("#334155"),
            StrokeThickness = 1,
            BackgroundColor = Color.FromArgb("#1F2937"),
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
            Content = new ScrollView { Content = unassignedHost }
        };
    }

    /// <summary>
    /// Regenerates every section card from the models; called after each edit, so card state must
    /// live in the models and not in the views.
    /// </summary>
    private void RebuildSections()
    {
        sectionsHost.Children.Clear();

        foreach (var section in sections.OrderBy(x => x.DisplayOrder))
        {
            sectionsHost.Children.Add(BuildSectionCard(section));
        }

        // With no sections, a placeholder label takes the place of the cards.
        if (sections.Count == 0)
        {
            sectionsHost.Children.Add(new Label
            {
                Text = "Noch keine Einsatzabschnitte angelegt.",
                TextColor = Color.FromArgb("#D1D5DB"),
                FontSize = 16
            });
        }

        RebuildUnassignedVehicles();
    }

    private void RebuildUnassignedVehicles()
    {
        unassignedHost.Children.Clear();
        unassignedHost.Children.Add(new Label
        {
            Text = "Nicht zugeordnet",
            TextColor = Colors.White,
            FontSize = 18,
            FontAttributes = FontAttributes.Bold
        });

        // Uses the same "Kennung Fahrzeugart" text that AddVehicleAsync offers in its selection
        // list.
        foreach (var vehicle in unassignedVehicles)
        {
            unassignedHost.Children.Add(new Label
            {
                Text = vehicle.Kennung + " " + vehicle.Fahrzeugart,
                TextColor = Color.FromArgb("#D1D5DB"),
                FontSize = 14
            });
        }
    }

    /// <summary>
    /// A card stacks name, leader, radio channel, the optional assignment text, the action buttons
    /// and one card per assigned vehicle.
    /// </summary>
    private View BuildSectionCard(SectionModel section)
    {
        // Built up front but added below only when the assignment text is not blank.
        var assignment = new Border
        {
            Padding = new Thickness(10, 8),
            Stroke = Color.FromArgb("#334155"),
            StrokeThickness = 1,
            BackgroundColor = Color.FromArgb("#111827"),
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            Content = new Label
            {
                Text = section.AssignmentText,
                TextColor = Color.FromArgb("#E5E7EB"),
                FontSize = 14
            }
        };

        var outer = new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                new Label
                {
                    Text = section.Name,
                    TextColor = Colors.White,
                    FontSize = 20,
                    FontAttributes = FontAttributes.Bold
                },
                new Label
                {
                    Text = "Leitung: " + (section.LeaderDisplayName ?? "-"),
                    TextColor = Color.FromArgb("#D1D5DB"),
                    FontSize = 14
                },
                new Label
                {
                    Text = "Funkkanal: " + (section.RadioChannel ?? "-"),
                    TextColor = Color.FromArgb("#D1D5DB"),
                    FontSize = 14
                }
            }
        };

        var actions = new HorizontalStackLayout { Spacing = 8 };
        // Each action button captures this section's model, so the handler edits exactly the
        // section whose card was clicked.
        actions.Children.Add(CreateButton("Leiter wählen", "#4B5563", async (_, _) => await SelectLeaderAsync(section)));
        actions.Children.Add(CreateButton("Funkkanal", "#4B5563", async (_, _) => await EditRadioChannelAsync(section)));
        actions.Children.Add(CreateButton("+ Fahrzeug", "#2563EB", async (_, _) => await AddVehicleAsync(section)));
        actions.Children.Add(CreateButton("Text", "#4B5563", async (_, _) => await EditAssignmentTextAsync(section)));

        if (!string.IsNullOrWhiteSpace(section.AssignmentText))
        {
            outer.Children.Add(assignment);
        }

        outer.Children.Add(actions);

        // Iterates over a copy of the vehicle list.
        foreach (var vehicle in section.Vehicles.ToList())
        {
            outer.Children.Add(CreateAssignedVehicleCard(section, vehicle));
        }

        // Fixed width 320 and minimum height 440 keep all section columns the same size.
        return new Border
        {
            WidthRequest = 320,
            MinimumHeightRequest = 440,
            VerticalOptions = LayoutOptions.Fill,
            Padding = new Thickness(12),
            Stroke = Color.FromArgb("#475569"),
            StrokeThickness = 1,
            BackgroundColor = Color.FromArgb("#1F2937"),
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Content = outer
        };
    }

    /// <summary>
    /// Builds a vehicle tile: a 22-unit yellow header with FMS status badge, vehicle type and
    /// identifier, over a red body with driver, section name, strength and breathing-apparatus
    /// count.
    /// </summary>
    private View CreateAssignedVehicleCard(SectionModel section, VehicleModel vehicle)
    {
        var header = new Grid
        {
            BackgroundColor = Color.FromArgb("#FFF200"),
            Padding = new Thickness(6, 0),
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = 28 },
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star)
            },
            ColumnSpacing = 6
        };

        header.Children.Add(new Border
        {
            BackgroundColor = Colors.Black,
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 4 },
            Margin = new Thickness(0, 3),
            Content = new Label
            {
                Text = vehicle.FmsStatusText,
                TextColor = Colors.White,
                FontSize = 10,
                FontAttributes = FontAttributes.Bold,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center
            }
        });

        var fahrzeugart = CreateHeaderVehicleLabel(vehicle.Fahrzeugart);
        Grid.SetColumn(fahrzeugart, 1);
        header.Children.Add(fahrzeugart);

        var kennung = CreateHeaderVehicleLabel(vehicle.Kennung);
        kennung.HorizontalTextAlignment = TextAlignment.End;
        Grid.SetColumn(kennung, 2);
        header.Children.Add(kennung);

        var body = new Grid
        {
            BackgroundColor = Color.FromArgb("#FF2A2A"),
            Padding = new Thickness(8, 5),
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto }
            },
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            RowSpacing = 1,
            ColumnSpacing = 8
        };

        // Row 0, column 0: the driver, or "-" when blank.
        body.Children.Add(CreateVehicleInfoLabel(
            string.IsNullOrWhiteSpace(vehicle.Fahrzeugfuehrer) ? "Fahrzeugführer: -" : "Fahrzeugführer: " + vehicle.Fahrzeugfuehrer,
            false,
            9));

        // Row 1 spans both columns, so a long section name has the full width before truncation.
        var einsatzabschnittLabel = CreateVehicleInfoLabel("Einsatzabschnitt: " + section.Name, false, 9);
        Grid.SetRow(einsatzabschnittLabel, 1);
        Grid.SetColumnSpan(einsatzabschnittLabel, 2);
        body.Children.Add(einsatzabschnittLabel);

        // Strength and PA text sit right-aligned in column 1 of rows 2 and 3.
        var strengthLabel = CreateVehicleInfoLabel(vehicle.StrengthText, true, 9);
        strengthLabel.HorizontalTextAlignment = TextAlignment.End;
        Grid.SetRow(strengthLabel, 2);
        Grid.SetColumn(strengthLabel, 1);
        body.Children.Add(strengthLabel);

        var paLabel = CreateVehicleInfoLabel(vehicle.PaText, true, 9);
        paLabel.HorizontalTextAlignment = TextAlignment.End;
        Grid.SetRow(paLabel, 3);
        Grid.SetColumn(paLabel, 1);
        body.Children.Add(paLabel);

        var card = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition { Height = 22 },
                new RowDefinition { Height = GridLength.Star }
            }
        };

        card.Children.Add(header);
        Grid.SetRow(body, 1);
        card.Children.Add(body);

        // The fixed height of 90 relies on the labels truncating rather than wrapping.
        var wrapper = new Border
        {
            Padding = new Thickness(0),
            BackgroundColor = Colors.Transparent,
            Stroke = Colors.Transparent,
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
            HeightRequest = 90,
            Content = card
        };

        // Tapping a tile unassigns the vehicle: it goes back to the pool and the views are
        // rebuilt; the server sees this only after saving.
        var tap = new TapGestureRecognizer();
        tap.Tapped += (_, _) =>
        {
            section.Vehicles.Remove(vehicle);
            unassignedVehicles.Add(vehicle);
            RebuildSections();
        };
        wrapper.GestureRecognizers.Add(tap);

        return wrapper;
    }

    /// <summary>
    /// Tail truncation keeps long identifiers from widening the header columns.
    /// </summary>
    private static Label CreateHeaderVehicleLabel(string text)
    {
        return new Label
        {
            Text = text,
            TextColor = Colors.Black,
            FontSize = 11,
            FontAttributes = FontAttributes.Bold,
            VerticalTextAlignment = TextAlignment.Center,
            LineBreakMode = LineBreakMode.TailTruncation
        };
    }

    /// <summary>
    /// Shared label style for the red body; the bold flag and font size are the only variations.
    /// </summary>
    private static Label CreateVehicleInfoLabel(string text, bool bold, double fontSize)
    {
        return new Label
        {
            Text = text,
            TextColor = Colors.White,
            FontAttributes = bold ? FontAttributes.Bold : FontAttributes.None,
            FontSize = fontSize,
            LineBreakMode = LineBreakMode.TailTruncation,
            VerticalTextAlignment = TextAlignment.Center
        };
    }

    /// <summary>
    /// Refuses a fifth section with an alert; the limit of four is checked only here, when adding
    /// locally.
    /// </summary>
    private async Task AddSectionAsync()
    {
        if (sections.Count >= 4)
        {
            await AlertAsync("Einsatzabschnitte", "Maximal vier Einsatzabschnitte sind erlaubt.");
            return;
        }

        // Both cancel (null) and a blank name leave the board unchanged.
        var name = await PromptAsync("Einsatzabschnitt", "Name des Einsatzabschnitts");
        if (string.IsNullOrWhiteSpace(name))
        {
            return;
        }

        // A new section has an empty SectionId, which SaveAsync sends as null; DisplayOrder is the
        // count before adding, e.g. 2 when two sections already exist.
        sections.Add(new SectionModel
        {
            Name = name.Trim(),
            DisplayOrder = sections.Count
        });

        RebuildSections();
    }

    /// <summary>
    /// Searches members by name and lets the user choose a leader from the display names of the
    /// matches.
    /// </summary>
    private async Task SelectLeaderAsync(SectionModel section)
    {
        var query = await PromptAsync("Leiter wählen", "Name suchen");
        // Only cancel aborts; an empty query is still sent to the search.
        if (query is null)
        {
            return;
        }

        try
        {
            var results = await apiClient.SearchMembersAsync(query);
            if (results.Count == 0)
            {
                await AlertAsync("Leiter wählen", "Keine Treffer.");
                return;
            }

            var values = results.Select(x => x.DisplayName).ToArray();
            var choice = await ActionSheetAsync("Leiter wählen", values);
            // The choice is matched by display name, so with duplicate names the first member
            // wins; cancelling yields no match and returns.
            var member = results.FirstOrDefault(x => x.DisplayName == choice);
            if (member is null)
            {
                return;
            }

            // Only the local model changes here; the leader reaches the server on the next save.
            section.LeaderMemberId = member.MemberId;
            section.LeaderDisplayName = member.DisplayName;
            RebuildSections();
        }
        catch (Exception ex)
        {
            await AlertAsync("Leiter wählen", "Fehler bei der Suche: " + ex.Message);
        }
    }

    /// <summary>
    /// Offers the unassigned vehicles as "Kennung Fahrzeugart" strings and maps the chosen string
    /// back to the first vehicle that produces it.
    /// </summary>
    private async Task AddVehicleAsync(SectionModel section)
    {
        if (unassignedVehicles.Count == 0)
        {
            await AlertAsync("Fahrzeug zuordnen", "Keine freien Fahrzeuge.");
            return;
        }

        var values = unassignedVehicles.Select(x => x.Kennung + " " + x.Fahrzeugart).ToArray();
        var choice = await ActionSheetAsync("Fahrzeug zuordnen", values);
        var vehicle = unassignedVehicles.FirstOrDefault(x => (x.Kennung + " " + x.Fahrzeugart) == choice);
        if (vehicle is null)
        {
            return;
        }

        // Removing before adding keeps a vehicle in exactly one place.
        unassignedVehicles.Remove(vehicle);
        section.Vehicles.Add(vehicle);
        RebuildSections();
    }

    private async Task EditRadioChannelAsync(SectionModel section)
    {
        var value = await PromptAsync("Funkkanal", "Funkkanal / Rufgruppe", section.RadioChannel);
        if (value is null)
        {
            return;
        }

        // A blank entry clears the channel to null so the card shows "-"; otherwise the value is
        // trimmed.
        section.RadioChannel = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        RebuildSections();
    }

    private async Task EditAssignmentTextAsync(SectionModel section)
    {
        var value = await PromptAsync("Auftrag / Hinweis", "Text", section.AssignmentText);
        if (value is null)
        {
            return;
        }

        // Stored as entered, without trimming; a blank text hides the assignment box on the card.
        section.AssignmentText = value;
        RebuildSections();
    }

    /// <summary>
    /// Sends the complete local board for the current incident in one request, replaces the board
    /// with the response and then reloads.
    /// </summary>
    private async Task SaveAsync()
    {
        var einsatznummer = (einsatznummerProvider() ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(einsatznummer))
        {
            await AlertAsync("Einsatzabschnitte", "Kein aktiver Einsatz.");
            return;
        }

        // ExpectedVersion carries the version of the board last loaded or saved, or 0 when there
        // is none; UpdatedBy names this machine.
        var request = new IncidentSectionSaveRequestDto
        {
            ExpectedVersion = board?.Version ?? 0,
            IncidentCommanderDisplayName = CurrentIncidentCommander() ?? board?.IncidentCommanderDisplayName,
            UpdatedBy = "FELIS " + Environment.MachineName,
            Sections = sections.OrderBy(x => x.DisplayOrder).Select(section => new IncidentSectionSaveSectionDto
            {
                SectionId = string.IsNullOrWhiteSpace(section.SectionId) ? null : section.SectionId,
                Name = section.Name,
                DisplayOrder = section.DisplayOrder,
                LeaderMemberId = string.IsNullOrWhiteSpace(section.LeaderMemberId) ? null : section.LeaderMemberId,
                LeaderDisplayName = section.LeaderDisplayName,
                RadioChannel = section.RadioChannel,
                AssignmentText = section.AssignmentText,
                VehicleIds = section.Vehicles.Select(v => v.VehicleId).ToList()
            }).ToList()
        };

        // An exception from saving is shown as an alert, LoadAsync is then skipped and the local
        // edits stay in place.
        try
        {
            board = await apiClient.SaveByEinsatznummerAsync(einsatznummer, request);
        }
        catch (Exception ex)
        {
            await AlertAsync("Einsatzabschnitte", "Fehler beim Speichern: " + ex.Message);
            return;
        }
        // Reloading rebuilds the models from the server so that local state matches the saved
        // board before the confirmation alert appears.
        await LoadAsync();
        await AlertAsync("Einsatzabschnitte", "Overlay gespeichert.");
    }

    /// <summary>
    /// Trims the provider's value and turns blank into null, so callers can fall back to the
    /// board's commander with ??.
    /// </summary>
    private string? CurrentIncidentCommander()
    {
        var value = (incidentCommanderProvider() ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// The handler is attached to Clicked; async lambdas passed here run as event handlers that the
    /// caller does not await.
    /// </summary>
    private static Button CreateButton(string text, string color, EventHandler clicked)
    {
        var button = new Button
        {
            Text = text,
            BackgroundColor = Color.FromArgb(color),
            TextColor = Colors.White,
            FontAttributes = FontAttributes.Bold,
            CornerRadius = 10,
            Padding = new Thickness(12, 8)
        };
        button.Clicked += clicked;
        return button;
    }

    private Task<string?> PromptAsync(string title, string message, string? initial = null)
    {
        // Without a host page this yields null, which every caller treats as cancel; input is
        // capped at 180 characters.
        return HostPage()?.DisplayPromptAsync(title, message, "OK", "Cancel", maxLength: 180, initialValue: initial) ?? Task.FromResult<string?>(null);
    }

    private Task AlertAsync(string title, string message)
    {
        // Without a host page the alert is skipped and an already completed task is returned.
        return HostPage()?.DisplayAlert(title, message, "OK") ?? Task.CompletedTask;
    }

    private Task<string?> ActionSheetAsync(string title, string[] options)
    {
        // "Abbrechen" is the cancel button, with no destructive button; without a host page the
        // result is null.
        return HostPage()?.DisplayActionSheet(title, "Abbrechen", null, options) ?? Task.FromResult<string?>(null);
    }

    /// <summary>
    /// Prefers the page of this view's own window; before the overlay is attached, Window is null,
    /// so it falls back to the first application window that has a page.
    /// </summary>
    private Page? HostPage()
    {
        Page? page = Window?.Page;
        if (page is null)
        {
            var app = Application.Current;
            if (app is null)
            {
                return null;
            }

            var window = app.Windows.FirstOrDefault(x => x.Page is not null);
            if (window is null)
            {
                return null;
            }

            page = window.Page;
        }

        return page;
    }

    /// <summary>
    /// Mutable local copy of one section; the parameterless constructor serves sections created in
    /// the overlay, the DTO constructor serves loaded ones.
    /// </summary>
    private sealed class SectionModel
    {
        public string SectionId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public int DisplayOrder { get; set; }
        public string? LeaderMemberId { get; set; }
        public string? LeaderDisplayName { get; set; }
        public string? RadioChannel { get; set; }
        public string? AssignmentText { get; set; }
        public ObservableCollection<VehicleModel> Vehicles { get; } = new();

        public SectionModel()
        {
        }

        public SectionModel(IncidentSectionDto dto)
        {
            SectionId = dto.SectionId ?? string.Empty;
            // A blank name from the server is shown as the generic "Einsatzabschnitt".
            Name = string.IsNullOrWhiteSpace(dto.Name) ? "Einsatzabschnitt" : dto.Name;
            DisplayOrder = dto.DisplayOrder;
            LeaderMemberId = dto.LeaderMemberId;
            LeaderDisplayName = dto.LeaderDisplayName;
            RadioChannel = dto.RadioChannel;
            AssignmentText = dto.AssignmentText;

            // A null vehicle list counts as empty, and null entries are skipped.
            foreach (var vehicle in (dto.Vehicles ?? Array.Empty<IncidentSectionVehicleDto>()).Where(x => x is not null))
            {
                Vehicles.Add(new VehicleModel(vehicle));
            }
        }
    }

    /// <summary>
    /// Read-only snapshot of a vehicle's DTO; null strings become empty so the display
    /// concatenations never see null.
    /// </summary>
    private sealed class VehicleModel
    {
        public VehicleModel(IncidentSectionVehicleDto dto)
        {
            VehicleId = dto.VehicleId ?? string.Empty;
            Kennung = dto.Kennung ?? string.Empty;
            Fahrzeugart = dto.Fahrzeugart ?? string.Empty;
            Standort = dto.Standort ?? string.Empty;
            Staerke = dto.Staerke;
            Fuehrungskraefte = dto.Fuehrungskraefte;
            MannschaftStaerke = dto.MannschaftStaerke;
            PaTraeger = dto.PaTraeger;
            FmsStatus = dto.FmsStatus;
            Fahrzeugfuehrer = dto.Fahrzeugfuehrer ?? string.Empty;
        }

        public string VehicleId { get; }
        public string Kennung { get; }
        public string Fahrzeugart { get; }
        public string Standort { get; }
        public int Staerke { get; }
        public int Fuehrungskraefte { get; }
        public int MannschaftStaerke { get; }
        public int PaTraeger { get; }
        public int FmsStatus { get; }
        public string Fahrzeugfuehrer { get; }

        public string FmsStatusText
        {
            get
            {
                // Zero or negative means no status and shows "-"; otherwise the number is printed
                // culture-independently, e.g. 3 gives "3".
                if (FmsStatus <= 0)
                {
                    return "-";
                }

                return FmsStatus.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        public string StrengthText
        {
            get
            {
                // The split form is used when either part is positive, e.g. 1 leader and 8 crew
                // give "Stärke: 1/8", and 0 and 6 give "Stärke: 0/6"; with both zero, Staerke 9
                // gives "Stärke: 9", and all zero gives "Stärke: -".
                if (Fuehrungskraefte <= 0 && MannschaftStaerke <= 0)
                {
                    return Staerke <= 0 ? "Stärke: -" : $"Stärke: {Staerke}";
                }

                return $"Stärke: {Fuehrungskraefte}/{MannschaftStaerke}";
            }
        }

        public string PaText
        {
            get
            {
                // Zero or negative shows "PA: -"; for example 4 gives "PA: 4".
                return PaTraeger <= 0 ? "PA: -" : $"PA: {PaTraeger}";
            }
        }
    }
}
