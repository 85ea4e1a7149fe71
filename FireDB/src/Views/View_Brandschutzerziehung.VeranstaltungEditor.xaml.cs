/*
 * Builds and shows a popup form that either creates a new event or edits an existing one,
 * depending on whether a record is passed in. The form controls are filled from the record when
 * editing and laid out in one of two grid shapes. In edit mode, side columns list material loans,
 * documents and vehicle reservations, each with a delete button that writes to a store at once and
 * reloads the events. The save button turns the controls into one update object and either creates
 * or updates through the store, then closes the overlay and reloads. The instance field
 * _selectedErzieherIds is shared state: it is cleared and seeded here, handed to the selectable
 * list, and read back when saving.
 */
using System.Collections.ObjectModel;
using FireDB.Models;
using FireDB.Services;
using Microsoft.Maui.Controls;

namespace FireDB.Views;

public partial class View_Brandschutzerziehung : ContentView
{
    /// <summary>
    /// A null argument gives the create form; a non-null record gives the edit form with its values
    /// filled in, plus resource columns and a delete button.
    /// </summary>
    private void ShowVeranstaltungEditor(BrandschutzerziehungVeranstaltungReadDto? existing)
    {
        // The set lives on the instance and outlives any one popup, so it must be emptied first or
        // ids picked in an earlier popup would carry over into this one.
        _selectedErzieherIds.Clear();

        var betreff = EntryField();
        var gruppenart = EntryField();
        var anzahl = EntryField();
        // This only changes the on-screen keyboard, so any text can still be typed; the save
        // handler's int.TryParse turns non-numeric or empty input into null.
        anzahl.Keyboard = Microsoft.Maui.Keyboard.Numeric;

        var datum = new DatePicker { Date = DateTime.Today, Format = "dd.MM.yy" };
        // New events default to 00:01–23:59. When editing, these values are replaced only if the
        // stored strings parse.
        var startZeit = new TimePicker { Time = new TimeSpan(0, 1, 0), Format = "HH:mm" };
        var endZeit = new TimePicker { Time = new TimeSpan(23, 59, 0), Format = "HH:mm" };

        var ortPicker = new Picker
        {
            ItemsSource = new[] { "Wache", "Extern" },
            SelectedIndex = 0
        };
        var adresse = EntryField();
        // This is a provisional state; the enabled flag is worked out again after the picker's
        // initial index is final.
        adresse.IsEnabled = false;

        var isEdit = existing is not null;
        if (existing is not null)
        {
            betreff.Text = existing.betreff;
            gruppenart.Text = existing.gruppenart;
            // A null participant count leaves the entry empty rather than showing "0".
            anzahl.Text = existing.anzahl_teilnehmer?.ToString();
            // If the stored date does not parse, the picker keeps today's date, and saving would
            // then write today's date.
            if (TryParseDate(existing.datum, out var parsedDatum))
            {
                datum.Date = parsedDatum;
            }

            // TimeSpan.TryParse accepts both "14:30" and "14:30:00"; an unparsable value keeps the
            // 00:01 default.
            if (TimeSpan.TryParse(existing.start_time, out var parsedStart))
            {
                startZeit.Time = parsedStart;
            }

            if (TimeSpan.TryParse(existing.end_time, out var parsedEnd))
            {
                endZeit.Time = parsedEnd;
            }

            // Only "Extern", in any letter case, selects index 1; any other stored value,
            // including null, falls back to "Wache".
            ortPicker.SelectedIndex = string.Equals(existing.ort, "Extern", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            // The address is copied even for a "Wache" event; it stays visible but disabled, and
            // saving drops it because the location is "Wache".
            adresse.Text = existing.adresse;
            foreach (var erzieher in existing.erzieher)
            {
                // Seeds the shared set with the event's current educators, so an edit keeps them
                // unless they are deselected.
                _selectedErzieherIds.Add(erzieher.mitglied_id);
            }
        }

        // Choosing "Wache" disables the address and wipes its text. Choosing "Extern" only
        // re-enables the field, so a cleared address does not come back.
        ortPicker.SelectedIndexChanged += (_, _) =>
        {
            var isWache = string.Equals(ortPicker.SelectedItem?.ToString(), "Wache", StringComparison.OrdinalIgnoreCase);
            adresse.IsEnabled = !isWache;
            if (isWache)
            {
                adresse.Text = string.Empty;
            }
        };
        // The handler is attached after the edit branch set SelectedIndex, so the initial enabled
        // state has to be computed here; a stored ort of "extern" gives index 1 and an enabled
        // field.
        adresse.IsEnabled = !string.Equals(ortPicker.SelectedItem?.ToString(), "Wache", StringComparison.OrdinalIgnoreCase);

        View formContent;
        // The edit layout has fixed column widths: 236 + 190 + 120 + 120 plus three 8-pixel gaps
        // gives 690. That matches leftColumn's edit width and leaves room for the resource columns
        // beside it.
        if (isEdit)
        {
            anzahl.WidthRequest = 60;
            ortPicker.WidthRequest = 120;
            ortPicker.HorizontalOptions = LayoutOptions.Start;
            betreff.WidthRequest = 236;
            gruppenart.WidthRequest = 236;
            adresse.WidthRequest = 236;
            datum.WidthRequest = 132;
            startZeit.WidthRequest = 190;
            // A smaller font helps the time pickers fit the 190-pixel column.
            startZeit.FontSize = 13;
            endZeit.WidthRequest = 190;
            endZeit.FontSize = 13;

            var mobileGrid = new Grid();
            mobileGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(236) });
            mobileGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
            mobileGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            mobileGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });
            mobileGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mobileGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mobileGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            mobileGrid.ColumnSpacing = 8;
            mobileGrid.RowSpacing = 8;
            mobileGrid.HorizontalOptions = LayoutOptions.Start;

            AddFormField(mobileGrid, "Betreff", betreff, 0, 0);
            AddFormField(mobileGrid, "Datum", datum, 0, 1);
            AddFormField(mobileGrid, "Anzahl Teilnehmer", anzahl, 0, 2);
            AddFormField(mobileGrid, "Ort", ortPicker, 0, 3);

            AddFormField(mobileGrid, "Gruppenart", gruppenart, 1, 0);
            AddFormField(mobileGrid, "Start-Zeit", startZeit, 1, 1);
            AddFormField(mobileGrid, "Adresse", adresse, 2, 0);
            AddFormField(mobileGrid, "End-Zeit", endZeit, 2, 1);
            formContent = mobileGrid;
        }
        else
        {
            // In create mode the four star columns split leftColumn's 1180 width evenly. With the
            // 12-pixel gaps, each column is about 286 wide.
            var formGrid = new Grid
            {
                ColumnSpacing = 12,
                RowSpacing = 8
            };
            for (var index = 0; index < 4; index++)
            {
                formGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
            }

            formGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            formGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            AddFormField(formGrid, "Betreff", betreff, 0, 0);
            AddFormField(formGrid, "Datum", datum, 0, 1);
            AddFormField(formGrid, "Start-Zeit", startZeit, 0, 2);
            AddFormField(formGrid, "End-Zeit", endZeit, 0, 3);

            AddFormField(formGrid, "Gruppenart", gruppenart, 1, 0);
            AddFormField(formGrid, "Anzahl Teilnehmer", anzahl, 1, 1);
            AddFormField(formGrid, "Ort", ortPicker, 1, 2);
            AddFormField(formGrid, "Adresse", adresse, 1, 3);
            formContent = formGrid;
        }

        var leftColumn = new VerticalStackLayout { Spacing = 10, HorizontalOptions = LayoutOptions.Start };
        // 690 is the exact width of the fixed edit grid; 1180 gives the create form the full
        // overlay content width.
        leftColumn.WidthRequest = isEdit ? 690 : 1180;
        leftColumn.Children.Add(formContent);

        // These locals are captured by the selection and delete handlers below and track each
        // list's current selection separately.
        BrandschutzerziehungMaterialAusleiheDto? selectedMaterial = null;
        BrandschutzerziehungUnterlageVeranstaltungDto? selectedUnterlage = null;
        BrandschutzerziehungFahrzeugReservierungDto? selectedFahrzeug = null;
        // The ObservableCollection constructor copies the record's items, so removing entries here
        // updates the CollectionView without changing the record's own lists. In create mode all
        // three collections start empty.
        ObservableCollection<BrandschutzerziehungMaterialAusleiheDto> materialLoans =
            new(existing?.material_ausleihen ?? new List<BrandschutzerziehungMaterialAusleiheDto>());
        ObservableCollection<BrandschutzerziehungUnterlageVeranstaltungDto> unterlagen =
            new(existing?.unterlagen ?? new List<BrandschutzerziehungUnterlageVeranstaltungDto>());
        ObservableCollection<BrandschutzerziehungFahrzeugReservierungDto> fahrzeugReservierungen =
            new(existing?.fahrzeug_reservierungen ?? new List<BrandschutzerziehungFahrzeugReservierungDto>());

        var materialList = new CollectionView
        {
            ItemsSource = materialLoans,
            SelectionMode = SelectionMode.Single,
            HeightRequest = 110,
            EmptyView = EmptyLabel("Keine ausgeliehenen Gegenstände zugeordnet."),
            ItemTemplate = new DataTemplate(() => BuildEventMaterialLoanCard())
        };

        var unterlagenList = new CollectionView
        {
            ItemsSource = unterlagen,
            SelectionMode = SelectionMode.Single,
            HeightRequest = 110,
            EmptyView = EmptyLabel("Keine Unterlagen zugeordnet."),
            ItemTemplate = new DataTemplate(() => BuildEventUnterlageCard())
        };

        var fahrzeugList = new CollectionView
        {
            ItemsSource = fahrzeugReservierungen,
            SelectionMode = SelectionMode.Single,
            HeightRequest = 110,
            EmptyView = EmptyLabel("Keine Fahrzeuge reserviert."),
            ItemTemplate = new DataTemplate(() => BuildEventFahrzeugReservationCard())
        };

        // All three delete buttons start disabled. They can only become enabled in edit mode, and
        // in create mode their columns are never added to the layout.
        var deleteMaterial = new Button
        {
            Text = "Ausleihe löschen",
            Style = TryGetStyle(StylePopupSecondary),
            BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#B91C1C"),
            IsEnabled = false,
            HorizontalOptions = LayoutOptions.Start
        };
        var deleteUnterlage = new Button
        {
            Text = "Unterlage löschen",
            Style = TryGetStyle(StylePopupSecondary),
            BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#B91C1C"),
            IsEnabled = false,
            HorizontalOptions = LayoutOptions.Start
        };
        var deleteFahrzeug = new Button
        {
            Text = "Fahrzeug löschen",
            Style = TryGetStyle(StylePopupSecondary),
            BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#B91C1C"),
            IsEnabled = false,
            HorizontalOptions = LayoutOptions.Start
        };

        // CurrentSelection is empty after deselection, so FirstOrDefault yields null and the
        // button is disabled again.
        materialList.SelectionChanged += (_, e) =>
        {
            selectedMaterial = e.CurrentSelection.OfType<BrandschutzerziehungMaterialAusleiheDto>().FirstOrDefault();
            deleteMaterial.IsEnabled = isEdit && selectedMaterial is not null;
        };

        unterlagenList.SelectionChanged += (_, e) =>
        {
            selectedUnterlage = e.CurrentSelection.OfType<BrandschutzerziehungUnterlageVeranstaltungDto>().FirstOrDefault();
            deleteUnterlage.IsEnabled = isEdit && selectedUnterlage is not null;
        };

        fahrzeugList.SelectionChanged += (_, e) =>
        {
            selectedFahrzeug = e.CurrentSelection.OfType<BrandschutzerziehungFahrzeugReservierungDto>().FirstOrDefault();
            deleteFahrzeug.IsEnabled = isEdit && selectedFahrzeug is not null;
        };

        // The deletion reaches the store as soon as it is confirmed, separately from "Speichern",
        // so closing the popup without saving does not undo it.
        deleteMaterial.Clicked += async (_, _) =>
        {
            if (selectedMaterial is null)
            {
                return;
            }

            if (!await _mainPage.DisplayAlert("Material", $"Ausleihe '{selectedMaterial.AnzeigeText}' löschen?", "Löschen", "Abbrechen"))
            {
                return;
            }

            // Material loans are deleted through _materialStore, while documents and vehicle
            // reservations go through _store.
            await _materialStore.DeleteAusleiheAsync(selectedMaterial.ausleihe_id);
            // Removal happens only after the awaited store call, so an exception there leaves the
            // entry in the list.
            materialLoans.Remove(selectedMaterial);
            selectedMaterial = null;
            // Clearing SelectedItem raises SelectionChanged, which sets the captured selection to
            // null again and keeps the button state in step.
            materialList.SelectedItem = null;
            deleteMaterial.IsEnabled = false;
            // The reload refreshes the event data behind the overlay; the popup stays open and
            // keeps showing its own local collections.
            await LoadVeranstaltungenAsync();
        };

        deleteUnterlage.Clicked += async (_, _) =>
        {
            if (selectedUnterlage is null)
            {
                return;
            }

            if (!await _mainPage.DisplayAlert("Unterlagen", $"Zuordnung '{selectedUnterlage.AnzeigeText}' löschen?", "Löschen", "Abbrechen"))
            {
                return;
            }

            await _store.DeleteUnterlageBewegungAsync(selectedUnterlage.bewegung_id);
            unterlagen.Remove(selectedUnterlage);
            selectedUnterlage = null;
            unterlagenList.SelectedItem = null;
            deleteUnterlage.IsEnabled = false;
            await LoadVeranstaltungenAsync();
        };

        deleteFahrzeug.Clicked += async (_, _) =>
        {
            if (selectedFahrzeug is null)
            {
                return;
            }

            if (!await _mainPage.DisplayAlert("Fahrzeuge", $"Reservierung '{selectedFahrzeug.AnzeigeText}' löschen?", "Löschen", "Abbrechen"))
            {
                return;
            }

            await _store.DeleteFahrzeugReservierungAsync(selectedFahrzeug.reservierung_id);
            fahrzeugReservierungen.Remove(selectedFahrzeug);
            selectedFahrzeug = null;
            fahrzeugList.SelectedItem = null;
            deleteFahrzeug.IsEnabled = false;
            await LoadVeranstaltungenAsync();
        };

        var materialColumn = new VerticalStackLayout { Spacing = 8, WidthRequest = 180, HorizontalOptions = LayoutOptions.Start };
        materialColumn.Children.Add(SectionTitle("Material"));
        materialColumn.Children.Add(materialList);
        materialColumn.Children.Add(deleteMaterial);

        var unterlagenColumn = new VerticalStackLayout { Spacing = 8, WidthRequest = 180, HorizontalOptions = LayoutOptions.Start };
        unterlagenColumn.Children.Add(SectionTitle("Unterlagen"));
        unterlagenColumn.Children.Add(unterlagenList);
        unterlagenColumn.Children.Add(deleteUnterlage);

        var fahrzeugColumn = new VerticalStackLayout { Spacing = 8, WidthRequest = 180, HorizontalOptions = LayoutOptions.Start };
        fahrzeugColumn.Children.Add(SectionTitle("Fahrzeuge"));
        fahrzeugColumn.Children.Add(fahrzeugList);
        fahrzeugColumn.Children.Add(deleteFahrzeug);

        var resourceGrid = new Grid
        {
            ColumnSpacing = 12,
            HorizontalOptions = LayoutOptions.Start
        };
        // Each column is Auto, so it takes the 180-pixel width of its stack layout; with the
        // 12-pixel gaps the resource block is 564 wide.
        resourceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        resourceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        resourceGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        resourceGrid.Children.Add(materialColumn);
        resourceGrid.Children.Add(unterlagenColumn);
        resourceGrid.Children.Add(fahrzeugColumn);

        // Grid children default to column 0, so only the second and third columns need an explicit
        // column.
        Grid.SetColumn(unterlagenColumn, 1);
        Grid.SetColumn(fahrzeugColumn, 2);

        var splitGrid = new Grid
        {
            ColumnSpacing = 24,
            HorizontalOptions = LayoutOptions.Start
        };
        splitGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        splitGrid.Children.Add(leftColumn);

        // Only edit mode adds a second column with the resources. In create mode the split grid
        // holds just the form, and the resource controls built above are never displayed.
        if (isEdit)
        {
            splitGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(resourceGrid, 1);
            splitGrid.Children.Add(resourceGrid);
        }

        var erzieherSection = new VerticalStackLayout { Spacing = 8, HorizontalOptions = LayoutOptions.Fill };
        erzieherSection.Children.Add(SectionTitle("Erzieher"));
        // The same id set is passed in that the save handler later reads, so whatever this list
        // leaves in the set becomes erzieher_ids. Its height is 340 in edit mode and 470 in create
        // mode.
        erzieherSection.Children.Add(BuildSelectableErzieherList(_selectedErzieherIds, isEdit ? 340 : 470));

        // The first row sizes to the form and resources; the star row lets the educator section
        // take the remaining height.
        var overlayContent = new Grid
        {
            RowDefinitions = new RowDefinitionCollection
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Star }
            },
            RowSpacing = 14,
            WidthRequest = isEdit ? 1280 : 1180,
            HorizontalOptions = LayoutOptions.Fill
        };
        overlayContent.Children.Add(splitGrid);
        Grid.SetRow(erzieherSection, 1);
        overlayContent.Children.Add(erzieherSection);

        var save = new Button { Text = "Speichern", Style = TryGetStyle(StylePopupPrimary) };
        save.Clicked += async (_, _) =>
        {
            // Betreff is the only required field. Everything else falls back to null or to the
            // picker's current value.
            if (string.IsNullOrWhiteSpace(betreff.Text))
            {
                await _mainPage.DisplayAlert("Brandschutzerziehung", "Bitte einen Betreff eingeben.", "OK");
                return;
            }

            // If nothing is selected, the location is treated as "Wache", which also forces the
            // address to null below.
            var ort = ortPicker.SelectedItem?.ToString() ?? "Wache";
            var update = new BrandschutzerziehungVeranstaltungUpdateDto
            {
                betreff = betreff.Text.Trim(),
                gruppenart = string.IsNullOrWhiteSpace(gruppenart.Text) ? null : gruppenart.Text.Trim(),
                datum = datum.Date!.Value.ToString("yyyy-MM-dd"),
                start_time = startZeit.Time!.Value.ToString(@"hh\:mm\:ss"),
                end_time = endZeit.Time!.Value.ToString(@"hh\:mm\:ss"),
                anzahl_teilnehmer = int.TryParse(anzahl.Text, out var count) ? count : null,
                ort = ort,
                adresse = string.Equals(ort, "Wache", StringComparison.OrdinalIgnoreCase) ? null : (string.IsNullOrWhiteSpace(adresse.Text) ? null : adresse.Text.Trim()),
                erzieher_ids = _selectedErzieherIds.ToList()
            };

            // The same update object serves both paths; only editing also supplies the existing
            // event id.
            if (existing is null)
            {
                await _store.CreateVeranstaltungAsync(update);
            }
            else
            {
                await _store.UpdateVeranstaltungAsync(existing.veranstaltung_id, update);
            }

            CloseOverlay();
            // The displayed month jumps to the first day of the saved event's month before
            // reloading, so an event dated the 17th shows up in the month view that is loaded
            // next.
            _currentMonth = new DateTime(datum.Date!.Value.Year, datum.Date.Value.Month, 1);
            await LoadVeranstaltungenAsync();
        };

        Button? delete = null;
        if (isEdit)
        {
            delete = new Button { Text = "Löschen", Style = TryGetStyle(StylePopupSecondary), BackgroundColor = Microsoft.Maui.Graphics.Color.FromArgb("#B91C1C") };
            delete.Clicked += async (_, _) =>
            {
                // Because of short-circuiting, cancelling the confirmation returns before existing
                // is checked and before anything is deleted.
                if (!await _mainPage.DisplayAlert("Brandschutzerziehung", "Diese Veranstaltung löschen?", "Löschen", "Abbrechen") || existing is null)
                {
                    return;
                }

                // Deleting the event closes the popup at once, while the resource delete handlers
                // leave it open.
                await _store.DeleteVeranstaltungAsync(existing.veranstaltung_id);
                CloseOverlay();
                await LoadVeranstaltungenAsync();
            };
        }

        // In create mode delete stays null, so the overlay gets no delete button. The width grows
        // from 1240 to 1364 to fit the resource columns, and the height is 8% more than
        // GetOverlayHeight returns.
        ShowOverlay(
            isEdit ? "Veranstaltung bearbeiten" : "Veranstaltung anlegen",
            overlayContent,
            save,
            delete,
            isEdit ? 1364 : 1240,
            GetOverlayHeight() * 1.08);
    }
}
