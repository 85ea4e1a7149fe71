using FireDB.Client;
using FireDB.Models;
using FireDB.Views.Popups;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using System.Net.Http.Json;
using System.Text.Json;

namespace FireDB.Views;

public partial class View_DokumenteOrga : ContentView
{
#if SECOND_COPY // a second set of this view's handlers on another product's server API (Server.*, PopUp_Handler, PimOrderTemplate*); the view uses those in View_DokumenteOrga.cs/.xaml.cs
    private List<PimOrderTemplateFolder> _activeTemplateFolders = new();
    private List<PimOrderTemplateFolder> _serverTemplateFolders = new();
    private List<PimOrderTemplateFolder> _folderOverviewTemplates = new();
    private PimLegalEntity? _activeLegalEntity;
    private List<PimLegalEntity> _legalEntities = new();
    private PimOrderTemplateFolder? _selectedServerTemplate;
    private bool _isOverviewVisible;
    private List<PimOrderTemplateMapping> _mappingRules = new();
    private List<string> _mappingSources = new();
    private Dictionary<string, List<string>?> _mappingDbFields = new();
    private bool _isMappingSaving;

    public View_DokumenteOrga()
    {
        InitializeComponent();
        _ = LoadPimOverviewAsync();
    }

    private async void BtnSuchen_Clicked(object sender, EventArgs e)
    {
        string category = PickerTyp.SelectedItem as string ?? "Alle";

        if (category == "Alle")
        {
            await Server.Load_Orga_Doc_List(true);
            return;
        }

        await Server.Load_Orga_Doc_Zentral(category, true);
    }

    private async void BtnUpload_Clicked(object? sender, EventArgs e)
    {
        try
        {
            FileResult? fileResult = await FilePicker.PickAsync(new PickOptions
            {
                PickerTitle = "DOCX-Vorlage auswählen",
                FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    [DevicePlatform.WinUI] = new[] { ".docx" },
                    [DevicePlatform.MacCatalyst] = new[] { ".docx" }
                })
            });

            if (fileResult is null)
                return;

            // The file is copied to the cache directory under its own name, because the upload
            // takes a file path and not a stream.
            string tempPath = "";

            using Stream sourceStream = await fileResult.OpenReadAsync();
            tempPath = Path.Combine(FileSystem.CacheDirectory, fileResult.FileName);

            await using (FileStream destinationStream = File.Create(tempPath))
            {
                await sourceStream.CopyToAsync(destinationStream);
            }
            try
            {
                await Server.Upload_DOCX_Vorlage_To_PimTemplates(tempPath);
                await LoadPimOverviewAsync();
                PopUp_Handler.SuccessMSG("Vorlage erfolgreich hochgeladen.", "Dokumente - PIM");
            }
            finally
            {
                // The temporary copy is deleted whether the upload succeeds or fails; an error
                // while copying is caught by the outer handler.
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
        }
        catch (Exception ex)
        {
            PopUp_Handler.ErrorMSG($"Fehler beim Upload:\n{ex.Message}", "Dokumente - PIM");
        }
    }

    private async void BtnVorlagenverwaltung_Clicked(object? sender, EventArgs e)
    {
        _isOverviewVisible = !_isOverviewVisible;
        OvVorlagen.IsVisible = _isOverviewVisible;

        if (_isOverviewVisible)
            await LoadPimOverviewAsync();
    }

    private async void BtnVorlageBearbeiten_Clicked(object? sender, EventArgs e)
    {
        if (CvVorlagenOv.SelectedItem is not PimOrderTemplateFolder selectedFolder)
        {
            PopUp_Handler.ErrorMSG("Keine Vorlage ausgewählt.", "Dokumente - PIM");
            return;
        }

        _selectedServerTemplate = selectedFolder;
        await OpenMappingEditor(selectedFolder);
    }

    private async void PimTemplateRefresh_Clicked(object? sender, EventArgs e)
    {
        if (PimLegalEntityPicker.SelectedItem is PimLegalEntity pickedEntity)
            _activeLegalEntity = pickedEntity;

        // Without a resolved legal entity there is nothing to check, so a full reload is run
        // instead.
        if (_activeLegalEntity?.Id is null)
        {
            await LoadPimOverviewAsync();
            return;
        }

        try
        {
            List<PimOrderTemplateFolder> folders = await FireDB.Client.Server.Load_Orga_Doc_LegalEntity(_activeLegalEntity.Id, false);
            SetActiveTemplateStatus(folders, _activeLegalEntity);

            if (_isOverviewVisible)
            {
                // The selection is cleared because the overview list has been replaced and the old
                // item may no longer be in it.
                _folderOverviewTemplates = BuildFolderServerOverview(folders);
                CvVorlagenOv.ItemsSource = _folderOverviewTemplates;
                _selectedServerTemplate = null;
            }

            PopUp_Handler.SuccessMSG($"Bestellvorlage für {_activeLegalEntity.Name} wurde geprüft.", "Dokumente - PIM");
        }
        catch (Exception ex)
        {
            PopUp_Handler.ErrorMSG($"Fehler beim Prüfen:\n{ex.Message}", "Dokumente - PIM");
        }
    }

    private async void OvVorlagen_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        _selectedServerTemplate = e.CurrentSelection.FirstOrDefault() as PimOrderTemplateFolder;
        if (_selectedServerTemplate is null)
        {
            PkDokTyp.SelectedItem = null;
            return;
        }

        // The category is taken over only when the template has one, so a template without a
        // category keeps the previous picker value.
        if (_selectedServerTemplate.KategorieId is not null)
            PkDokTyp.SelectedItem = _selectedServerTemplate.KategorieBezeichnung;

        await OpenMappingEditor(_selectedServerTemplate);
    }

    private void OnDokTypChanged(object? sender, EventArgs e)
    {
        BtnTypLoeschen.IsEnabled = PkDokTyp.SelectedItem is string s && s != "Alle";
    }

    private async void OnTypLoeschenClicked(object? sender, EventArgs e)
    {
        // Deleting "Alle" is refused because it is the synthetic "all categories" entry, not a
        // stored type.
        if (PkDokTyp.SelectedItem is not string typ || typ == "Alle" || string.IsNullOrWhiteSpace(typ))
        {
            PopUp_Handler.ErrorMSG("Kein Dokumenttyp ausgewählt.", "Dokumente - PIM");
            return;
        }

        bool confirm = await Popups.PopUp_Handler.YesOrNoMSG(
            $"Dokumenttyp '{typ}' wirklich löschen?",
            "Dokumenttyp löschen");

        if (!confirm)
            return;

        // The busy flag is set around the server call only; an exception from the call resets it
        // and is reported.
        _isTypBusy = true;

        bool success;
        try
        {
            success = await Server.Delete_Orga_Doc_Kategorie(typ);
        }
        catch (Exception ex)
        {
            _isTypBusy = false;
            PopUp_Handler.ErrorMSG($"Fehler beim Löschen:\n{ex.Message}", "Dokumente - PIM");
            return;
        }

        _isTypBusy = false;

        if (success)
        {
            PkDokTyp.SelectedItem = null;
            await LoadPimOverviewAsync();
            PopUp_Handler.SuccessMSG("Dokumenttyp gelöscht.", "Dokumente - PIM");
        }
        else
        {
            PopUp_Handler.ErrorMSG("Dokumenttyp konnte nicht gelöscht werden.", "Dokumente - PIM");
        }
    }

    private async void OnNeuerDokTypClicked(object sender, EventArgs e)
    {
        FrmNeuerDokTyp.IsVisible = !FrmNeuerDokTyp.IsVisible;

        if (FrmNeuerDokTyp.IsVisible)
        {
            EntNeuerTyp.Text = "";
            EntNeuerTyp.Focus();
        }
    }

    private async void OnTypAnlegenClicked(object? sender, EventArgs e)
    {
        string name = EntNeuerTyp.Text?.Trim() ?? "";
        if (string.IsNullOrEmpty(name))
        {
            PopUp_Handler.ErrorMSG("Bitte einen Bezeichnung eingeben.", "Dokumente - PIM");
            return;
        }

        _isTypBusy = true;
        bool success = await Server.Post_Orga_Doc_Kategorie(new Models.NeuerDokTyp { Bezeichnung = name });
        _isTypBusy = false;

        if (success)
        {
            EntNeuerTyp.Text = "";
            FrmNeuerDokTyp.IsVisible = false;
            await LoadPimOverviewAsync();
            // The new type is selected only after the reload, because the reload replaces the
            // picker items and would discard an earlier selection.
            PkDokTyp.SelectedItem = name;
            PopUp_Handler.SuccessMSG($"Dokumenttyp '{name}' angelegt.", "Dokumente - PIM");
        }
        else
        {
            PopUp_Handler.ErrorMSG("Dokumenttyp konnte nicht angelegt werden.", "Dokumente - PIM");
        }
    }

    private void OnNeuerDokTypAbbrechenClicked(object sender, EventArgs e)
    {
        FrmNeuerDokTyp.IsVisible = false;
        EntNeuerTyp.Text = "";
    }

    private void OnVorlagenAbbrechenClicked(object? sender, EventArgs e)
    {
        OvVorlagen.IsVisible = false;
        _isOverviewVisible = false;
        _selectedServerTemplate = null;
        PkDokTyp.SelectedItem = null;
    }

    private async Task OpenMappingEditor(PimOrderTemplateFolder template)
    {
        // These controls stay disabled while the mapping and the sources load, so a second
        // template cannot be opened in between. They are re-enabled afterwards, also when loading
        // fails.
        CvVorlagenOv.IsEnabled = false;
        PkDokTyp.IsEnabled = false;
        BtnTypLoeschen.IsEnabled = false;

        // Templates of type "moved" live in the Moved subfolder; the same path rule is used when
        // saving, so loading and saving always address the same file.
        string path = $"{(template.Type == "moved" ? "PIM/Vorlagen/Moved" : "PIM/Vorlagen")}/{template.Filename}";

        try
        {
            _mappingRules = await Server.Load_PIM_Template_Mapping(path);

            _mappingSources = await Server.Load_Server_Orderdb_Mapping();
        }
        catch (Exception ex)
        {
            PopUp_Handler.ErrorMSG($"Fehler beim Laden der Vorlage:\n{ex.Message}", "Dokumente - PIM");
            CvVorlagenOv.IsEnabled = true;
            PkDokTyp.IsEnabled = true;
            OnDokTypChanged(null, EventArgs.Empty);
            return;
        }
        // The field cache is cleared on every open so a reopened editor reflects the current
        // database columns.
        _mappingDbFields.Clear();

        PkMappingSource.ItemsSource = _mappingSources;

        LblMappingTyp.Text = $"Typ: {template.KategorieBezeichnung ?? "-"}";

        PkMappingSource.SelectedItem = null;
        PkMappingField.ItemsSource = null;
        PkMappingField.SelectedItem = null;

        EntPlaceholder.Text = "";
        EntManualPlaceholder.Text = "";

        RenderMappingRules();

        OvMapping.IsVisible = true;

        CvVorlagenOv.IsEnabled = true;
        PkDokTyp.IsEnabled = true;
        // Recomputes the delete button state from the picker instead of re-enabling it blindly, so
        // "Alle" or an empty selection keeps it disabled.
        OnDokTypChanged(null, EventArgs.Empty);
    }

    private async Task LoadPimOverviewAsync()
    {
        try
        {
            // The order matters: folders and legal entities must be loaded before the active
            // entity is resolved, and the overview filter reads _legalEntities.
            _activeTemplateFolders = await Server.Load_PIM_Template_Folders("PIM/Vorlagen");
            _serverTemplateFolders = await Server.Load_PIM_Template_Folders("PIM/Vorlagen/Moved");
            _legalEntities = await FireDB.Client.Server.Load_Legal_Entity();

            _activeLegalEntity = await ResolveActiveLegalEntity();

            SetActiveTemplateStatus(_activeTemplateFolders, _activeLegalEntity);

            _folderOverviewTemplates = BuildFolderServerOverview(_activeTemplateFolders);
            CvVorlagenOv.ItemsSource = _folderOverviewTemplates;

            List<Models.NeuerDokTyp> kategorien = await Server.Load_Orga_Doc_Kategorien();
            // Categories are keyed by their name, so two categories with the same Bezeichnung
            // collapse into one entry; "Alle" is seeded first and is overwritten, not duplicated,
            // if the server also returns it.
            Dictionary<string, string> dict = new() { { "Alle", "Alle" } };
            foreach (var k in kategorien)
                dict[k.Bezeichnung] = k.Bezeichnung;

            SetPicker(PickerTyp, dict, "Alle");
            // PkDokTyp gets its own copy of the dictionary so the two pickers never share one item
            // source.
            SetPicker(PkDokTyp, new Dictionary<string, string>(dict), "Alle");
        }
        catch (Exception ex)
        {
            PopUp_Handler.ErrorMSG($"Fehler beim Laden der Vorlagen:\n{ex.Message}", "Dokumente - PIM");
        }
    }

    /// <summary>
    /// Keeps only folders whose BuchungsKreis matches a known legal entity name after
    /// normalization, ignoring case. Folders with an unknown booking area are left out of the
    /// overview.
    /// </summary>
    private List<PimOrderTemplateFolder> BuildFolderServerOverview(List<PimOrderTemplateFolder> folders)
    {
        return folders
            .Where(f => _legalEntities.Any(e =>
                string.Equals(NormalizeLegalEntityKey(e.Name), NormalizeLegalEntityKey(f.BuchungsKreis), StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    /// <summary>
    /// The server's closed-org-unit setting wins when it matches a legal entity by name, short
    /// code, or by containing the short code. Otherwise the entity is guessed from the active
    /// templates.
    /// </summary>
    private async Task<PimLegalEntity?> ResolveActiveLegalEntity()
    {
        string? closedOrgUnit = await FireDB.Client.Server.Application_Orga_Load_Closed_Org_Untis();
        string? normalizedClosedOrgUnit = NormalizeLegalEntityKey(closedOrgUnit);

        if (!string.IsNullOrWhiteSpace(normalizedClosedOrgUnit))
        {
            // The Contains test runs only when no entity matches exactly by name or short code,
            // and entities with an empty short code are skipped for it.
            PimLegalEntity? mappedByServerSetting = _legalEntities.FirstOrDefault(e =>
                string.Equals(normalizedClosedOrgUnit, NormalizeLegalEntityKey(e.Name), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalizedClosedOrgUnit, NormalizeLegalEntityKey(e.ShortCode), StringComparison.OrdinalIgnoreCase))
                ?? _legalEntities.FirstOrDefault(e =>
                !string.IsNullOrWhiteSpace(NormalizeLegalEntityKey(e.ShortCode)) &&
                normalizedClosedOrgUnit.Contains(NormalizeLegalEntityKey(e.ShortCode)!, StringComparison.OrdinalIgnoreCase));

            if (mappedByServerSetting is not null)
                return mappedByServerSetting;
        }

        // The fallback relies on _activeTemplateFolders having been loaded before this call, which
        // LoadPimOverviewAsync ensures by ordering its steps.
        return ResolveActiveLegalEntity(_activeTemplateFolders);
    }

    /// <summary>
    /// Returns the entity of the first template whose booking area, file name and description,
    /// joined by spaces, can be mapped. Null means no template could be assigned.
    /// </summary>
    private PimLegalEntity? ResolveActiveLegalEntity(List<PimOrderTemplateFolder> templates)
    {
        if (templates.Count == 0)
            return null;

        foreach (PimOrderTemplateFolder template in templates)
        {
            string combinedSignal = string.Join(
                " ",
                template.BuchungsKreis,
                template.Filename,
                template.DateiBezeichnung);

            PimLegalEntity? mappedEntity = MapLegalEntity(combinedSignal);
            if (mappedEntity is not null)
                return mappedEntity;
        }

        return null;
    }

    /// <summary>
    /// Replaces the picker's items with the entities sorted by name on every call, then selects the
    /// given entity. Null shows the "no assignment" status in orange-red.
    /// </summary>
    private void SetActiveTemplateStatus(List<PimOrderTemplateFolder>? templates, PimLegalEntity? legalEntity)
    {
        string status = legalEntity?.Name ?? "(keine Zuordnung)";
        PimTemplateStatus.Text = $"Aktiver Rechtsträger: {status}";
        PimTemplateStatus.TextColor = legalEntity is null ? Colors.OrangeRed : Color.Parse("#2e7d32");

        PimLegalEntityPicker.ItemsSource = _legalEntities
            .OrderBy(e => e.Name)
            .ToList();

        PimLegalEntityPicker.SelectedItem = legalEntity;
    }

    private async void PkDokTyp_SelectedIndexChanged(object sender, EventArgs e)
    {
        string category = PkDokTyp.SelectedItem as string ?? "Alle";

        var query = new Dictionary<string, string>
        {
            { "category", category }
        };

        await Server.Load_Orga_Doc_List(true, query);
    }

    private void CvVorlagen_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var selectedDoc = e.CurrentSelection.FirstOrDefault() as OrgaDoc;
    }

    private bool _isTypBusy = false;

    private void RenderMappingRules()
    {
        var items = (_mappingRules ?? new List<PimOrderTemplateMapping>())
            .OrderBy(r => r.Order)
            .ToList();

        CvMappingRules.ItemsSource = items;
    }

    private async void PkMappingSource_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (PkMappingSource.SelectedItem is not string source || string.IsNullOrWhiteSpace(source))
        {
            PkMappingField.ItemsSource = null;
            PkMappingField.SelectedItem = null;
            return;
        }

        // Fields are fetched once per source and cached until the next editor opens, when the
        // cache is cleared. An entry that holds null is fetched again.
        if (!_mappingDbFields.TryGetValue(source, out List<string>? fields) || fields is null)
        {
            fields = await Server.Load_Server_Orderdb_Fields(source);
            _mappingDbFields[source] = fields;
        }

        PkMappingField.ItemsSource = fields;
        PkMappingField.SelectedItem = null;
    }

    private void BtnMappingAdd_Clicked(object? sender, EventArgs e)
    {
        string source = PkMappingSource.SelectedItem as string ?? "";
        string field = PkMappingField.SelectedItem as string ?? "";

        if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(field))
        {
            PopUp_Handler.ErrorMSG("Bitte Quelle und Feld auswählen.", "Dokumente - PIM");
            return;
        }

        string placeholder = NormalizePlaceholder(EntPlaceholder.Text);
        if (string.IsNullOrWhiteSpace(placeholder))
        {
            PopUp_Handler.ErrorMSG("Bitte einen Platzhalter eingeben.", "Dokumente - PIM");
            return;
        }

        // Order continues from the current maximum, not from the count, so deleting rules in
        // between never produces a repeated number. Example: orders 1, 2 and 5 give 6 as the next
        // order.
        int nextOrder = _mappingRules.Count == 0 ? 1 : _mappingRules.Max(r => r.Order) + 1;

        _mappingRules.Add(new PimOrderTemplateMapping
        {
            Placeholder = placeholder,
            DbSource = source,
            DbField = field,
            Order = nextOrder
        });

        EntPlaceholder.Text = "";
        RenderMappingRules();
    }

    private void BtnManualMappingAdd_Clicked(object? sender, EventArgs e)
    {
        string placeholder = NormalizePlaceholder(EntManualPlaceholder.Text);
        if (string.IsNullOrWhiteSpace(placeholder))
        {
            PopUp_Handler.ErrorMSG("Bitte einen Platzhalter eingeben.", "Dokumente - PIM");
            return;
        }

        int nextOrder = _mappingRules.Count == 0 ? 1 : _mappingRules.Max(r => r.Order) + 1;

        _mappingRules.Add(new PimOrderTemplateMapping
        {
            Placeholder = placeholder,
            DbSource = "manual",
            DbField = "manual",
            Order = nextOrder
        });

        EntManualPlaceholder.Text = "";
        RenderMappingRules();
    }

    private async void BtnMappingSave_Clicked(object? sender, EventArgs e)
    {
        if (_mappingRules.Count == 0)
        {
            PopUp_Handler.ErrorMSG("Keine Platzhalter zum Speichern vorhanden.", "Dokumente - PIM");
            return;
        }

        // Guards against a second save starting while the first is still awaiting the server; the
        // flag is reset in finally, so a failing save does not block later saves.
        if (_isMappingSaving)
            return;

        if (_selectedServerTemplate is null)
        {
            PopUp_Handler.ErrorMSG("Keine Vorlage ausgewählt.", "Dokumente - PIM");
            return;
        }

        _isMappingSaving = true;

        try
        {
            // Must build the path exactly as OpenMappingEditor does, or the mapping is written to
            // a different template than the one that was loaded.
            string path = $"{(_selectedServerTemplate.Type == "moved" ? "PIM/Vorlagen/Moved" : "PIM/Vorlagen")}/{_selectedServerTemplate.Filename}";
            List<PimOrderTemplateMapping> success = await Server.Update_PIM_Template_Mapping(path, _mappingRules);

            // A null or empty list returned by the server counts as a failed save, even when no
            // exception was thrown.
            if (success is null || (success.Capacity == 0 || success.Count == 0))
            {
                PopUp_Handler.ErrorMSG($"Fehler beim Speichern", "Dokumente - PIM");
                return;
            }

            PopUp_Handler.SuccessMSG("Vorlage erfolgreich bearbeitet!", "Dokumente - PIM");
        }
        catch (Exception ex)
        {
            PopUp_Handler.ErrorMSG($"Fehler beim Speichern:\n{ex.Message}", "Dokumente - PIM");
        }
        finally
        {
            _isMappingSaving = false;
        }
    }

    private async void BtnMappingCancel_Clicked(object? sender, EventArgs e)
    {
        // The current template is kept across closing the overlay, so a later save still targets
        // the same file.
        var tmp = _selectedServerTemplate;
        OvMapping.IsVisible = false;
        _selectedServerTemplate = tmp;
        PkDokTyp.SelectedItem = tmp.KategorieBezeichnung;
    }

    private string NormalizePlaceholder(string? raw)
    {
        string value = (raw ?? "").Trim();
        // Empty or whitespace-only input yields "", which the callers treat as "no placeholder
        // entered".
        if (string.IsNullOrWhiteSpace(value)) return "";

        // Braces the user typed are stripped before the pair is added again, so "{{name}}",
        // "{name}" and "name" all become "{{name}}". Braces inside the text are removed as well.
        value = value.Replace("{", "").Replace("}", "");
        return "{{" + value + "}}";
    }

#endif
    private Picker PickerTyp;
    private Button BtnSuchen;
    private CollectionView CvVorlagen;
    private Button BtnUpload;
    private Button BtnVorlagenverwaltung;
    private Button BtnVorlageBearbeiten;
    private Picker PimLegalEntityPicker;
    private Label PimTemplateStatus;
    private Grid OvVorlagen;
    private Picker PkDokTyp;
    private Button BtnTypLoeschen;
    private Border FrmNeuerDokTyp;
    private Entry EntNeuerTyp;
    private CollectionView CvVorlagenOv;
    private Grid OvMapping;
    private Label LblMappingTyp;
    private Picker PkMappingSource;
    private Picker PkMappingField;
    private Entry EntPlaceholder;
    private Entry EntManualPlaceholder;
    private CollectionView CvMappingRules;

    private void InitializeComponent()
    {
        var rootGrid = new Grid
        {
            Padding = new Thickness(16),
            RowSpacing = 16,
            ColumnSpacing = 16,
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)
            }
        };

        // Suchleiste
        var searchGrid = new Grid
        {
            ColumnSpacing = 8,
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)
            },
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            }
        };

        searchGrid.Add(new Label { Text = "Dokumenttyp auswählen", FontSize = 12, TextColor = Colors.Black }, 0, 0);

        PickerTyp = new Picker { BackgroundColor = Colors.White, HeightRequest = 20 };
        searchGrid.Add(PickerTyp, 0, 1);

        BtnSuchen = new Button { Text = "Suchen" };
        BtnSuchen.Clicked += BtnSuchen_Clicked;
        searchGrid.Add(BtnSuchen, 1, 1);

        rootGrid.Add(searchGrid);

        // Inhalt: Vorlagenliste und Aktionen
        var contentGrid = new Grid
        {
            ColumnSpacing = 16,
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(2, GridUnitType.Star)),
                new ColumnDefinition(GridLength.Star)
            }
        };
        Grid.SetRow(contentGrid, 2);

        var templatesBorder = new Border { Padding = new Thickness(12) };
        templatesBorder.SetDynamicResource(VisualElement.BackgroundColorProperty, "Gray50");
        templatesBorder.SetDynamicResource(Border.StrokeProperty, "Gray200");

        var templatesGrid = new Grid
        {
            RowSpacing = 8,
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)
            }
        };

        templatesGrid.Add(new Label { Text = "Vorlagen im Server-Ordner", FontAttributes = FontAttributes.Bold, FontSize = 16 }, 0, 0);

        CvVorlagen = new CollectionView
        {
            SelectionMode = SelectionMode.Single,
            EmptyView = new VerticalStackLayout
            {
                Spacing = 8,
                Padding = new Thickness(8),
                Children =
                {
                    new Label { Text = "Keine Vorlagen gefunden.", TextColor = Colors.Gray },
                    CreateHintLabel("Nutze rechts den Upload-Button, um eine neue Vorlage hochzuladen.")
                }
            }
        };
        CvVorlagen.SelectionChanged += CvVorlagen_SelectionChanged;
        templatesGrid.Add(CvVorlagen, 0, 1);

        templatesBorder.Content = templatesGrid;
        contentGrid.Add(templatesBorder, 0, 0);

        var actionsBorder = new Border { Padding = new Thickness(12) };
        actionsBorder.SetDynamicResource(VisualElement.BackgroundColorProperty, "Gray50");
        actionsBorder.SetDynamicResource(Border.StrokeProperty, "Gray200");

        var actionsStack = new VerticalStackLayout { Spacing = 12 };
        actionsStack.Add(new Label { Text = "Aktionen", FontAttributes = FontAttributes.Bold, FontSize = 16 });

        BtnUpload = CreateCardButton("Upload", BtnUpload_Clicked);
        actionsStack.Add(BtnUpload);
        actionsStack.Add(CreateHintLabel("Hinweis: Der Upload aktiviert die hochgeladene Vorlage automatisch."));

        BtnVorlagenverwaltung = CreateCardButton("Vorlagenverwaltung", BtnVorlagenverwaltung_Clicked);
        actionsStack.Add(BtnVorlagenverwaltung);
        actionsStack.Add(CreateHintLabel("Hinweis: Neu erstelle Dokument-Typen stehen in DOKUMENTE zur Verfügung"));

        BtnVorlageBearbeiten = CreateCardButton("Vorlage bearbeiten", BtnVorlageBearbeiten_Clicked);
        actionsStack.Add(BtnVorlageBearbeiten);
        actionsStack.Add(CreateHintLabel("Hinweis: Hier legst du Platzhalter-Felder (Mapping) für die .docx Vorlage fest."));

        actionsStack.Add(new BoxView { HeightRequest = 1, BackgroundColor = Colors.LightGray });
        actionsStack.Add(new Label { Text = "PIM-Bestellvorlagen", FontAttributes = FontAttributes.Bold, FontSize = 16 });

        PimLegalEntityPicker = new Picker
        {
            Title = "Rechtsträger auswählen",
            BackgroundColor = Colors.White,
            MinimumHeightRequest = 44
        };
        actionsStack.Add(PimLegalEntityPicker);

        PimTemplateStatus = CreateHintLabel("Rechtsträger wählen, um die aktive Bestellvorlage zu prüfen.");
        actionsStack.Add(PimTemplateStatus);

        actionsStack.Add(CreateCardButton("Bestellvorlage prüfen", PimTemplateRefresh_Clicked));
        actionsStack.Add(CreateCardButton("Neue DOCX-Version hochladen", PimTemplateUpload_Clicked));

        actionsBorder.Content = actionsStack;
        contentGrid.Add(actionsBorder, 1, 0);

        rootGrid.Add(contentGrid);

        // Overlay: Vorlagenverwaltung
        OvVorlagen = new Grid
        {
            IsVisible = false,
            BackgroundColor = Color.FromArgb("#80000000"),
            Padding = new Thickness(20),
            ZIndex = 999
        };
        Grid.SetRowSpan(OvVorlagen, 2);

        var overviewBorder = new Border
        {
            Padding = new Thickness(16),
            StrokeShape = new RoundRectangle { CornerRadius = 16 },
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center,
            WidthRequest = 520
        };
        overviewBorder.SetAppThemeColor(VisualElement.BackgroundColorProperty, Colors.White, Color.FromArgb("#1E1E1E"));

        var overviewStack = new VerticalStackLayout { Spacing = 12 };
        overviewStack.Add(new Label { Text = "Vorlagenverwaltung", FontAttributes = FontAttributes.Bold, FontSize = 18 });

        PkDokTyp = new Picker { Title = "Dokumenttyp auswählen" };
        PkDokTyp.SelectedIndexChanged += OnDokTypChanged;
        overviewStack.Add(PkDokTyp);

        var typeButtons = new HorizontalStackLayout { Spacing = 10 };

        var btnNeuerDokTyp = new Button { Text = "Neuer Dokumenttyp" };
        btnNeuerDokTyp.Clicked += OnNeuerDokTypClicked;
        typeButtons.Add(btnNeuerDokTyp);

        BtnTypLoeschen = new Button { Text = "Löschen", IsEnabled = false };
        BtnTypLoeschen.Clicked += OnTypLoeschenClicked;
        typeButtons.Add(BtnTypLoeschen);

        var btnVorlagenAbbrechen = new Button { Text = "Abbrechen" };
        btnVorlagenAbbrechen.Clicked += OnVorlagenAbbrechenClicked;
        typeButtons.Add(btnVorlagenAbbrechen);

        overviewStack.Add(typeButtons);

        FrmNeuerDokTyp = new Border
        {
            IsVisible = false,
            Padding = new Thickness(12),
            StrokeShape = new RoundRectangle { CornerRadius = 12 }
        };
        FrmNeuerDokTyp.SetAppThemeColor(VisualElement.BackgroundColorProperty, Color.FromArgb("#F7F7F7"), Color.FromArgb("#2A2A2A"));
        FrmNeuerDokTyp.SetAppTheme<Brush>(Border.StrokeProperty,
            new SolidColorBrush(Color.FromArgb("#DDDDDD")),
            new SolidColorBrush(Color.FromArgb("#3A3A3A")));

        var newTypeStack = new VerticalStackLayout { Spacing = 8 };
        newTypeStack.Add(new Label { Text = "Neuen Dokumenttyp anlegen", FontAttributes = FontAttributes.Bold });

        EntNeuerTyp = new Entry { Placeholder = "z.B. Lehrgangsbescheinigung" };
        newTypeStack.Add(EntNeuerTyp);

        var newTypeButtons = new HorizontalStackLayout { Spacing = 10 };

        var btnTypAnlegen = new Button { Text = "Speichern" };
        btnTypAnlegen.Clicked += OnTypAnlegenClicked;
        newTypeButtons.Add(btnTypAnlegen);

        var btnNeuerDokTypAbbrechen = new Button { Text = "Abbrechen" };
        btnNeuerDokTypAbbrechen.Clicked += OnNeuerDokTypAbbrechenClicked;
        newTypeButtons.Add(btnNeuerDokTypAbbrechen);

        newTypeStack.Add(newTypeButtons);
        FrmNeuerDokTyp.Content = newTypeStack;
        overviewStack.Add(FrmNeuerDokTyp);

        overviewStack.Add(new Label { Text = "Vorlagen", FontAttributes = FontAttributes.Bold });

        CvVorlagenOv = new CollectionView { HeightRequest = 240 };
        overviewStack.Add(CvVorlagenOv);

        overviewBorder.Content = overviewStack;
        OvVorlagen.Add(overviewBorder);
        rootGrid.Add(OvVorlagen);

        // Overlay: Platzhalter-Mapping
        OvMapping = new Grid
        {
            IsVisible = false,
            BackgroundColor = Color.FromArgb("#80000000"),
            Padding = new Thickness(20),
            ZIndex = 1000
        };
        Grid.SetRowSpan(OvMapping, 2);

        var mappingBorder = new Border
        {
            Padding = new Thickness(16),
            StrokeShape = new RoundRectangle { CornerRadius = 16 },
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.Center,
            WidthRequest = 600,
            HeightRequest = 600
        };
        mappingBorder.SetAppThemeColor(VisualElement.BackgroundColorProperty, Colors.White, Color.FromArgb("#1E1E1E"));

        var mappingStack = new VerticalStackLayout { Spacing = 12 };
        mappingStack.Add(new Label { Text = "Vorlage bearbeiten", FontAttributes = FontAttributes.Bold, FontSize = 18 });

        LblMappingTyp = CreateHintLabel("Typ: -");
        mappingStack.Add(LblMappingTyp);

        var mappingGrid = new Grid
        {
            ColumnSpacing = 10,
            RowSpacing = 8,
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(new GridLength(120))
            },
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)
            }
        };

        PkMappingSource = new Picker { Title = "Quelle (Tabelle)" };
        PkMappingSource.SelectedIndexChanged += PkMappingSource_SelectedIndexChanged;
        mappingGrid.Add(PkMappingSource, 0, 0);

        PkMappingField = new Picker { Title = "Feld (Spalte)" };
        mappingGrid.Add(PkMappingField, 1, 0);

        EntPlaceholder = new Entry { Placeholder = "DB-Platzhalter (z.B. {{mitglied_vorname}} oder mitglied_vorname)" };
        EntPlaceholder.TextChanged += EntPlaceholder_TextChanged;
        Grid.SetColumnSpan(EntPlaceholder, 2);
        mappingGrid.Add(EntPlaceholder, 0, 1);

        var btnMappingAdd = new Button { Text = "Hinzufügen" };
        btnMappingAdd.Clicked += BtnMappingAdd_Clicked;
        mappingGrid.Add(btnMappingAdd, 2, 1);

        EntManualPlaceholder = new Entry { Placeholder = "Freier Platzhalter (z.B. {{begruendung}} oder begruendung)" };
        Grid.SetColumnSpan(EntManualPlaceholder, 2);
        mappingGrid.Add(EntManualPlaceholder, 0, 2);

        var btnManualMappingAdd = new Button { Text = "Hinzufügen" };
        btnManualMappingAdd.Clicked += BtnManualMappingAdd_Clicked;
        mappingGrid.Add(btnManualMappingAdd, 2, 2);

        var manualHint = CreateHintLabel("Freie Platzhalter werden nicht aus der Datenbank befüllt, sondern später in DOKUMENTE vom Benutzer eingegeben.");
        Grid.SetColumnSpan(manualHint, 3);
        mappingGrid.Add(manualHint, 0, 3);

        mappingStack.Add(mappingGrid);
        mappingStack.Add(new Label { Text = "Aktuelle Platzhalter", FontAttributes = FontAttributes.Bold });

        CvMappingRules = new CollectionView
        {
            HeightRequest = 260,
            SelectionMode = SelectionMode.Single,
            EmptyView = CreateHintLabel("Noch keine Platzhalter definiert.")
        };
        CvMappingRules.SelectionChanged += CvMappingRules_SelectionChanged;
        mappingStack.Add(CvMappingRules);

        var mappingButtons = new HorizontalStackLayout { Spacing = 10, HorizontalOptions = LayoutOptions.End };

        var btnMappingSave = new Button { Text = "Speichern" };
        btnMappingSave.Clicked += BtnMappingSave_Clicked;
        mappingButtons.Add(btnMappingSave);

        var btnMappingCancel = new Button { Text = "Abbrechen" };
        btnMappingCancel.Clicked += BtnMappingCancel_Clicked;
        mappingButtons.Add(btnMappingCancel);

        mappingStack.Add(mappingButtons);

        mappingBorder.Content = mappingStack;
        OvMapping.Add(mappingBorder);
        rootGrid.Add(OvMapping);

        Content = rootGrid;
    }

    private static Button CreateCardButton(string text, EventHandler clicked)
    {
        var button = new Button
        {
            Style = FindStyle("CardButtonSmall"),
            Text = text,
            BackgroundColor = Colors.Orange
        };
        button.Clicked += clicked;
        return button;
    }

    private static Label CreateHintLabel(string text)
    {
        return new Label
        {
            Text = text,
            TextColor = Colors.Gray,
            FontSize = 12
        };
    }

    /// <summary>
    /// Returns null when no application is running or the key is missing, so the button falls back
    /// to the default style.
    /// </summary>
    private static Style? FindStyle(string key)
    {
        if (Application.Current?.Resources.TryGetValue(key, out object? value) == true)
            return value as Style;

        return null;
    }
}
