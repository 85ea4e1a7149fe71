/*
 * Manages DOCX document templates per document type and DOCX order templates per legal entity.
 * Document types from DokumenteStore fill the main picker, and a type's template versions are
 * listed only after an explicit search. Uploads, replacements and deletions then target the type
 * stored by that search. Changing the picker clears that stored state, so writes cannot reach a
 * type other than the one whose list is shown. A separate flow loads legal entities through the
 * PIM bridge, then checks or uploads the active order template for the chosen one. A right-hand
 * overlay loads its own copy of the types and lists versions for the type picked there.
 */
using FireDB.Models;
using FireDB.Services;
using Microsoft.Maui.Controls;

namespace FireDB.Views;

public partial class View_DokumenteOrga : ContentView
{
    private readonly MainPage _mainPage;
    private readonly DokumenteStore _storeDokumente;

    /// <summary>
    /// Index-aligned with PickerTyp's items: the picker's ItemsSource is projected from this list
    /// in the same order, so SelectedIndex i means _typenMain[i].
    /// </summary>
    private List<DokumentTypInfo> _typenMain = new();
    private List<DokumentVorlageInfo> _vorlagenMain = new();
    // --- TAB: Vorlagen (im rechten Overlay) ---
    private List<DokumentTypInfo> _typenOv = new();

    // --- TAB: Mapping (im rechten Overlay) ---
    private List<MappingRuleDto> _mappingRules = new();
    private string? _mappingTypValue;

    // Remember which type filter was used to load the current template list
    private bool _templatesLoadedForSelection;
    /// <summary>
    /// Set only by a successful search; uploads and deletes use this value rather than reading the
    /// picker again.
    /// </summary>
    private string? _loadedTypValue;

    private readonly FireDB.Services.Pim.PimOrderTemplateAdministrationBridge _pimTemplates;
    /// <summary>
    /// Index-aligned with PimLegalEntityPicker's items; starts empty, so SelectedPimEntity returns
    /// null until the catalog has loaded.
    /// </summary>
    private IReadOnlyList<FireDB.Shared.DTOs.Procurement.ProcurementCatalogItemDto> _pimLegalEntities = Array.Empty<FireDB.Shared.DTOs.Procurement.ProcurementCatalogItemDto>();
    private AttributeCatalogResponseDto? _attrCatalog;

    public View_DokumenteOrga(
        MainPage mainPage,
        DokumenteStore storeDokumente,
        FireDB.Services.Pim.PimOrderTemplateAdministrationBridge pimTemplates) : this()
    {
        _mainPage = mainPage;
        _storeDokumente = storeDokumente;
        _pimTemplates = pimTemplates;
        // Upload stays off until a search has loaded a template list for a type.
        BtnUpload.IsEnabled = false;

        // Both loads run without being awaited, so the constructor returns before they finish;
        // each catches its own exceptions, so the discarded tasks do not fault unobserved.
        _ = LoadAsync();
        _ = LoadPimTemplatesAsync();
    }

    private async Task LoadPimTemplatesAsync()
    {
        try
        {
            // Passes the default cancellation token; on failure the picker stays empty and the
            // reason goes to the status label instead of an alert.
            var admin = await _pimTemplates.CatalogAsync(default);
            _pimLegalEntities = admin.LegalEntities;
            PimLegalEntityPicker.ItemsSource = _pimLegalEntities.Select(x => x.Name).ToList();
            // Preselecting the first entity gives Refresh and Upload a target without a user
            // choice; with no entities, nothing is selected and both handlers stop early.
            if (_pimLegalEntities.Count > 0)
                PimLegalEntityPicker.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            PimTemplateStatus.Text = "PIM-Vorlagenstatus konnte nicht geladen werden: " + ex.Message;
        }
    }

    /// <summary>
    /// The bounds check covers index -1 (no selection) and any index past the loaded list.
    /// </summary>
    private FireDB.Shared.DTOs.Procurement.ProcurementCatalogItemDto? SelectedPimEntity()
        => PimLegalEntityPicker.SelectedIndex >= 0 && PimLegalEntityPicker.SelectedIndex < _pimLegalEntities.Count
            ? _pimLegalEntities[PimLegalEntityPicker.SelectedIndex]
            : null;

    private async void PimTemplateRefresh_Clicked(object sender, EventArgs e)
    {
        var entity = SelectedPimEntity();
        if (entity is null) return;
        try
        {
            var versions = await _pimTemplates.ListAsync(entity.Id);
            // The first version flagged Active is reported; if no version is active, the label
            // says no order template is set up.
            var active = versions.Items.FirstOrDefault(x => x.Active);
            PimTemplateStatus.Text = active is null
                ? "Keine Bestellvorlage eingerichtet."
                : $"Aktiv: Version {active.Version} · Sicherheitsprüfung {active.ScanStatus}";
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Bestellvorlagen", ex.Message, "OK");
        }
    }

    private async void PimTemplateUpload_Clicked(object sender, EventArgs e)
    {
        var entity = SelectedPimEntity();
        if (entity is null)
        {
            await _mainPage.DisplayAlert("Bestellvorlagen", "Bitte einen Rechtsträger auswählen.", "OK");
            return;
        }
        var picked = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = "DOCX-Bestellvorlage auswählen" });
        if (picked is null) return;
        // Only the file extension is checked here; any further validation happens inside
        // UploadAsync, whose exception text is shown as the rejection reason.
        if (!string.Equals(Path.GetExtension(picked.FileName), ".docx", StringComparison.OrdinalIgnoreCase))
        {
            await _mainPage.DisplayAlert("Bestellvorlagen", "Nur DOCX-Dateien ohne Makros sind zulässig.", "OK");
            return;
        }
        try
        {
            // The whole file is buffered in memory because UploadAsync takes a byte array; the
            // source stream is disposed at the end of the try block.
            await using var stream = await picked.OpenReadAsync();
            using var memory = new MemoryStream();
            await stream.CopyToAsync(memory);
            var created = await _pimTemplates.UploadAsync(entity.Id, picked.FileName, memory.ToArray());
            PimTemplateStatus.Text = $"Aktiv: Version {created.Version} · Sicherheitsprüfung {created.ScanStatus}";
            await _mainPage.DisplayAlert("Bestellvorlage gespeichert", $"Die unveränderliche Version {created.Version} ist jetzt aktiv.", "OK");
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Bestellvorlage abgelehnt", ex.Message, "OK");
        }
    }

    // ------------------------------------------------------------
    // LOAD / EVENTS ORGA
    // ------------------------------------------------------------
    private async Task LoadAsync()
    {
        try
        {
            // The handler is detached while ItemsSource and SelectedIndex are set, so the
            // programmatic selection does not run it mid-load; the same reset is then done
            // explicitly below.
            PickerTyp.SelectedIndexChanged -= PickerTyp_SelectedIndexChanged;

            _typenMain = await _storeDokumente.GetTypenAsync();

            PickerTyp.ItemsSource = _typenMain.Select(t => t.label).ToList();
            // Selects the first type, or -1 when the store returns no types.
            PickerTyp.SelectedIndex = PickerTyp.Items.Count > 0 ? 0 : -1;

            PickerTyp.SelectedIndexChanged += PickerTyp_SelectedIndexChanged;

            // Templates invalid
            _templatesLoadedForSelection = false;
            _loadedTypValue = null;
            BtnUpload.IsEnabled = false;
            _vorlagenMain.Clear();
            CvVorlagen.ItemsSource = null;
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Dokumente Orga", "Laden fehlgeschlagen: " + ex.Message, "OK");
        }
    }

    /// <summary>
    /// Any type change invalidates the loaded list and disables upload, so the user must search
    /// again before writing.
    /// </summary>
    private void PickerTyp_SelectedIndexChanged(object? sender, EventArgs e)
    {
        // Changing type invalidates the displayed list
        _templatesLoadedForSelection = false;
        _loadedTypValue = null;
        BtnUpload.IsEnabled = false;
        _vorlagenMain.Clear();
        CvVorlagen.ItemsSource = null;
    }

    private DokumentTypInfo? GetSelectedTypMain()
        => (PickerTyp.SelectedIndex >= 0 && PickerTyp.SelectedIndex < _typenMain.Count)
            ? _typenMain[PickerTyp.SelectedIndex]
            : null;

    private async void BtnSuchen_Clicked(object sender, EventArgs e)
    {
        try
        {
            var typInfo = GetSelectedTypMain();
            if (typInfo is null)
            {
                await _mainPage.DisplayAlert("Dokumente Orga", "Bitte zuerst einen Dokumenttyp wählen.", "OK");
                return;
            }

            // The store is keyed by the typ value; label is only the displayed text.
            var list = await _storeDokumente.GetVorlagenAsync(typInfo.typ);

            // Active templates come first (true sorts before false in descending order), then
            // higher versions first; e.g. versions 1 (active), 2 and 3 are shown as 1, 3, 2.
            _vorlagenMain = list
                .OrderByDescending(v => v.active)
                .ThenByDescending(v => v.version)
                .ToList();

            CvVorlagen.ItemsSource = _vorlagenMain;

            // The search flag and the loaded typ are set only after the list is shown; both are
            // required by DoUpdateAsync, DoCreateNewAsync and DoDeleteAsync.
            _templatesLoadedForSelection = true;
            _loadedTypValue = typInfo.typ;

            BtnUpload.IsEnabled = true;
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Dokumente Orga", ex.Message, "OK");

            // After a failed search, the write actions are blocked until a later search succeeds.
            _templatesLoadedForSelection = false;
            _loadedTypValue = null;

            BtnUpload.IsEnabled = false;
        }
    }

    /// <summary>
    /// The upload button follows the same path as the "Neu" action, creating a new version for the
    /// searched type.
    /// </summary>
    private async void BtnUpload_Clicked(object sender, EventArgs e)
    {
        await DoCreateNewAsync();
    }

    private async void CvVorlagen_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            var selected = e.CurrentSelection?.FirstOrDefault() as DokumentVorlageInfo;
            if (selected == null) return;

            // Clearing the selection lets the same row be tapped again; the handler raised by this
            // clearing sees an empty selection and returns at the null check.
            CvVorlagen.SelectedItem = null;

            // The chosen button's text is returned and compared as a literal below, so these
            // labels must match those comparisons; cancel or dismiss matches none of them.
            var action = await this._mainPage.DisplayActionSheet(
                selected.filename,
                "Abbrechen",
                null,
                "Aktualisieren", "Neu", "Löschen"
            );

            if (action == "Aktualisieren")
            {
                await DoUpdateAsync(selected);
            }
            else if (action == "Neu")
            {
                await DoCreateNewAsync();
            }
            else if (action == "Löschen")
            {
                await DoDeleteAsync(selected);
            }
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Dokumente Orga", ex.Message, "OK");
        }
    }

    /// <summary>
    /// Has no own try/catch; exceptions from the picker or store reach the catch in
    /// CvVorlagen_SelectionChanged.
    /// </summary>
    private async Task DoUpdateAsync(DokumentVorlageInfo current)
    {
        if (!_templatesLoadedForSelection || string.IsNullOrWhiteSpace(_loadedTypValue))
        {
            await _mainPage.DisplayAlert("Vorlagen", "Bitte zuerst einen Dokumenttyp auswählen und auf 'Suchen' klicken.", "OK");
            return;
        }

        var typValue = _loadedTypValue;

        // MAUI picker
        var pickOptions = new PickOptions
        {
            PickerTitle = "Neue .docx Vorlage auswählen",
            FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
            {
                { DevicePlatform.WinUI, new[] { ".docx" } },

                // Android
                { DevicePlatform.Android, new[] {
                    "application/vnd.openxmlformats-officedocument.wordprocessingml.document"
                } },

                // iOS
                { DevicePlatform.iOS, new[] {
                    "org.openxmlformats.wordprocessingml.document"
                } },

                // macOS Catalyst
                { DevicePlatform.MacCatalyst, new[] {
                    "org.openxmlformats.wordprocessingml.document"
                } }
            })
        };

        var pick = await FilePicker.Default.PickAsync(pickOptions);
        if (pick == null) return;

        // The extension is checked again after picking, independently of the picker's per-platform
        // file-type filter.
        if (!pick.FileName.EndsWith(".docx", StringComparison.OrdinalIgnoreCase))
        {
            await _mainPage.DisplayAlert("Upload", "Bitte eine .docx Datei auswählen.", "OK");
            return;
        }

        // Important: update always targets the selected template record
        var version = current.version;

        // Passes the selected record's version, so the store receives an upload for that existing
        // version instead of a new one.
        using var stream = await pick.OpenReadAsync();
        await _storeDokumente.UploadVorlageAsync(typValue, version, stream, pick.FileName);

        await _mainPage.DisplayAlert("Vorlage", "Vorlage wurde hochgeladen und automatisch aktiviert.", "OK");

        // Reload typ-specific templates
        await ReloadTemplatesMainAsync(typValue);
    }

    /// <summary>
    /// Catches its own errors, so both callers (the upload button and the "Neu" action) show
    /// failures prefixed "Neu fehlgeschlagen".
    /// </summary>
    private async Task DoCreateNewAsync()
    {
        try
        {
            // IMPORTANT: select type first, so we know the typ
            if (!_templatesLoadedForSelection || string.IsNullOrWhiteSpace(_loadedTypValue))
            {
                await _mainPage.DisplayAlert("Vorlagen", "Bitte zuerst einen Dokumenttyp auswählen und auf 'Suchen' klicken.", "OK");
                return;
            }

            var typValue = _loadedTypValue;

            var pickOptions = new PickOptions
            {
                PickerTitle = "Neue .docx Vorlage auswählen",
                FileTypes = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
                {
                    { DevicePlatform.WinUI, new[] { ".docx" } },

                    { DevicePlatform.Android, new[] {
                        "application/vnd.openxmlformats-officedocument.wordprocessingml.document"
                    } },

                    { DevicePlatform.iOS, new[] {
                        "org.openxmlformats.wordprocessingml.document"
                    } },

                    { DevicePlatform.MacCatalyst, new[] {
                        "org.openxmlformats.wordprocessingml.document"
                    } }
                })
            };

            var pick = await FilePicker.Default.PickAsync(pickOptions);
            if (pick == null) return;

            if (!pick.FileName.EndsWith(".docx", StringComparison.OrdinalIgnoreCase))
            {
                await _mainPage.DisplayAlert("Upload", "Bitte eine .docx Datei auswählen.", "OK");
                return;
            }

            // Unlike DoUpdateAsync, no version is passed; UploadVorlageAutoAsync receives only the
            // type, stream and filename.
            using var stream = await pick.OpenReadAsync();

            // This uploads and activates the new version
            await _storeDokumente.UploadVorlageAutoAsync(typValue, stream, pick.FileName);

            await _mainPage.DisplayAlert("Vorlagen", "Neue Vorlage hochgeladen und automatisch aktiviert.", "OK");

            // Reload typ-specific templates
            await ReloadTemplatesMainAsync(typValue);
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Vorlagen", "Neu fehlgeschlagen: " + ex.Message, "OK");
        }
    }

    /// <summary>
    /// Like DoUpdateAsync, it relies on the caller's catch for store errors.
    /// </summary>
    private async Task DoDeleteAsync(DokumentVorlageInfo selected)
    {
        if (!_templatesLoadedForSelection || string.IsNullOrWhiteSpace(_loadedTypValue))
        {
            await _mainPage.DisplayAlert("Vorlagen", "Bitte zuerst einen Dokumenttyp auswählen und auf 'Suchen' klicken.", "OK");
            return;
        }

        var confirm = await _mainPage.DisplayAlert(
            "Vorlage löschen",
            "Soll die Vorlage wirklich gelöscht werden?\n\n" + selected.filename,
            "Ja",
            "Abbrechen"
        );
        if (!confirm) return;

        // Deletion is by record id alone; the type is used only to reload the list afterwards.
        await _storeDokumente.DeleteVorlageAsync(selected.id);

        // The reload that follows uses _loadedTypValue with a null-forgiving operator, relying on
        // the guard at the top of this method.
        await _mainPage.DisplayAlert("Vorlage", "Vorlage wurde gelöscht.", "OK");

        // Reload typ-specific templates (from our stored load context)
        await ReloadTemplatesMainAsync(_loadedTypValue!);
    }

    /// <summary>
    /// Applies the same ordering as the search but leaves the search flags unchanged, so follow-up
    /// writes still target typValue.
    /// </summary>
    private async Task ReloadTemplatesMainAsync(string typValue)
    {
        var list = await _storeDokumente.GetVorlagenAsync(typValue);

        _vorlagenMain = list
            .OrderByDescending(v => v.active)
            .ThenByDescending(v => v.version)
            .ToList();

        CvVorlagen.ItemsSource = _vorlagenMain;
    }

    // ------------------------------------------------------------
    // OVERLAY OPEN/CLOSE
    // ------------------------------------------------------------
    private async Task ReloadTypenMainAsync(string? selectTyp = null)
    {
        // Re-reads all types and rebuilds the picker; since the change handler stays attached
        // here, any selection change clears the loaded template list.
        _typenMain = await _storeDokumente.GetTypenAsync();

        PickerTyp.ItemsSource = _typenMain.Select(t => t.label).ToList();

        if (!string.IsNullOrWhiteSpace(selectTyp))
        {
            // The typ is matched case-insensitively; if it is not found, the picker shows no
            // selection (-1).
            var idx = _typenMain.FindIndex(t => string.Equals(t.typ, selectTyp, StringComparison.OrdinalIgnoreCase));
            PickerTyp.SelectedIndex = idx >= 0 ? idx : -1;
        }
        else if (PickerTyp.Items.Count > 0 && PickerTyp.SelectedIndex < 0)
        {
            // Without a requested typ, an existing selection is kept and only an empty selection
            // falls back to the first type.
            PickerTyp.SelectedIndex = 0;
        }
    }

    /// <summary>
    /// The overlay opens in a cleared state before the types are loaded, so an earlier type list or
    /// template list never shows during the load.
    /// </summary>
    private async void BtnVorlagenverwaltung_Clicked(object sender, EventArgs e)
    {
        try
        {
            // Show overlay on right
            OvVorlagen.IsVisible = true;

            // Hide create form
            FrmNeuerDokTyp.IsVisible = false;
            EntNeuerTyp.Text = "";
            BtnTypLoeschen.IsEnabled = false;

            // Reset picker + list
            PkDokTyp.ItemsSource = null;
            CvVorlagenOv.ItemsSource = null;

            _typenOv = await _storeDokumente.GetTypenAsync();

            // The overlay shows both label and typ, e.g. "Rechnung  (RE)", while the main picker
            // shows only the label.
            PkDokTyp.ItemsSource = _typenOv
                .Select(t => t.label + "  (" + t.typ + ")")
                .ToList();

            // Nothing is preselected, so no templates are listed until the user picks a type.
            PkDokTyp.SelectedIndex = -1;
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
        }
    }
    /// <summary>
    /// Closing resets the overlay; if setting the index to -1 raises OnDokTypChanged, the template
    /// list is cleared and the handler returns at its range check.
    /// </summary>
    private void OnVorlagenAbbrechenClicked(object sender, EventArgs e)
    {
        OvVorlagen.IsVisible = false;
        FrmNeuerDokTyp.IsVisible = false;

        EntNeuerTyp.Text = "";
        PkDokTyp.SelectedIndex = -1;
        BtnTypLoeschen.IsEnabled = false;
        CvVorlagenOv.ItemsSource = null;
    }

    // ------------------------------------------------------------
    // EVENTS
    // ------------------------------------------------------------
    private async void OnDokTypChanged(object sender, EventArgs e)
    {
        // Type deletion is enabled whenever any overlay type is selected.
        BtnTypLoeschen.IsEnabled = (PkDokTyp.SelectedIndex >= 0);
        await ReloadVorlagenForSelectedTypAsync();
    }

    private async Task ReloadVorlagenForSelectedTypAsync()
    {
        try
        {
            // Clearing first means an out-of-range selection or a failed load leaves an empty list
            // rather than the previous type's templates.
            CvVorlagenOv.ItemsSource = null;

            if (PkDokTyp.SelectedIndex < 0 || PkDokTyp.SelectedIndex >= _typenOv.Count)
                return;

            // Uses _typenOv, which matches PkDokTyp's items by index, not the main picker's
            // _typenMain.
            var typ = _typenOv[PkDokTyp.SelectedIndex];

            var list = await _storeDokumente.GetVorlagenAsync(typ.typ);

            // The overlay sorts only by version, newest first, without moving active templates to
            // the top, and projects each template into a VorlageRow that includes the Exists flag.
            var rows = list
                .OrderByDescending(v => v.version)
                .Select(v => new VorlageRow
                {
                    Id = v.id,
                    Filename = v.filename,
                    Typ = v.typ,
                    Version = v.version,
                    Active = v.active,
                    Exists = v.exists
                })
                .ToList();

            CvVorlagenOv.ItemsSource = rows;
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
        }
    }
}
