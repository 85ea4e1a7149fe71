/*
 * Handles document-type administration and the placeholder mapping editor for a type. Type
 * creation and deletion go straight to `_storeDokumente`, after which the overlay picker is
 * rebuilt from a fresh `GetTypenAsync` result so that picker indexes line up with `_typenOv`. The
 * mapping overlay caches the attribute catalog in `_attrCatalog` and loads the chosen type's rules
 * into `_mappingRules`. Add and delete actions change only that in-memory list; nothing reaches
 * the store until `BtnMappingSave_Clicked`. `_mappingTypValue` is set when the overlay opens and
 * must be non-empty for add and save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using FireDB.Models;
using FireDB.Services;

namespace FireDB.Views;

public partial class View_DokumenteOrga : ContentView
{
    // ---- Ov: Neuer Typ ----
    private void OnNeuerDokTypClicked(object sender, EventArgs e)
    {
        // Shows the inline creation form with an empty entry, so text from an earlier attempt does
        // not carry over.
        FrmNeuerDokTyp.IsVisible = true;
        EntNeuerTyp.Text = "";
        EntNeuerTyp.Focus();
    }

    private void OnNeuerDokTypAbbrechenClicked(object sender, EventArgs e)
    {
        FrmNeuerDokTyp.IsVisible = false;
        EntNeuerTyp.Text = "";
    }

    private async void OnTypAnlegenClicked(object sender, EventArgs e)
    {
        // A null `Text` is treated as empty, so the blank check below catches both null and
        // whitespace-only input.
        var name = (EntNeuerTyp.Text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            await _mainPage.DisplayAlert("Hinweis", "Bitte einen Namen eingeben.", "OK");
            return;
        }

        try
        {
            // The store reports failure through the tuple rather than by throwing, and `msg` may
            // be null, hence the fallback text. `typ` may also be null, in which case the
            // confirmation below shows the entered name instead.
            var (ok, typ, msg) = await _storeDokumente.CreateTypAsync(name);
            if (!ok)
            {
                await _mainPage.DisplayAlert("Fehler", msg ?? "Anlegen fehlgeschlagen.", "OK");
                return;
            }

            FrmNeuerDokTyp.IsVisible = false;
            EntNeuerTyp.Text = "";

            // The list is reloaded and the picker rebuilt from it, so a picker row index always
            // equals an index into `_typenOv`; each row reads as label, two spaces, then the key
            // in parentheses.
            _typenOv = await _storeDokumente.GetTypenAsync();
            PkDokTyp.ItemsSource = _typenOv.Select(t => t.label + "  (" + t.typ + ")").ToList();

            if (!string.IsNullOrWhiteSpace(typ))
            {
                // The key is matched case-insensitively; if it is not found, `FindIndex` returns
                // -1 and the picker is left without a selection.
                int idx = _typenOv.FindIndex(t => string.Equals(t.typ, typ, StringComparison.OrdinalIgnoreCase));
                PkDokTyp.SelectedIndex = idx;
            }
            else
            {
                PkDokTyp.SelectedIndex = -1;
            }

            await ReloadTypenMainAsync(typ);
            await _mainPage.DisplayAlert("OK", "Dokumenttyp angelegt: " + (typ ?? name), "OK");
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
        }
    }

    private async void OnTypLoeschenClicked(object sender, EventArgs e)
    {
        // `SelectedIndex` is -1 when nothing is chosen, so this guard keeps the indexer below from
        // throwing.
        if (PkDokTyp.SelectedIndex < 0 || PkDokTyp.SelectedIndex >= _typenOv.Count) return;

        var selected = _typenOv[PkDokTyp.SelectedIndex];

        bool ok = await _mainPage.DisplayAlert(
            "Löschen?",
            $"Typ wirklich löschen?\n\n{selected.label} ({selected.typ})",
            "Ja", "Nein");

        if (!ok) return;

        try
        {
            // The server may refuse the deletion, and its message is shown under a "cannot be
            // deleted" title.
            var (okDel, serverMsg) = await _storeDokumente.DeleteTypAsync(selected.typ);
            if (!okDel)
            {
                await _mainPage.DisplayAlert("Kann nicht gelöscht werden", serverMsg ?? "Delete fehlgeschlagen.", "OK");
                return;
            }

            _typenOv = await _storeDokumente.GetTypenAsync();
            PkDokTyp.ItemsSource = _typenOv.Select(t => t.label + "  (" + t.typ + ")").ToList();
            // With the selection cleared, the delete button is disabled and the template list
            // emptied, because both referred to the removed type.
            PkDokTyp.SelectedIndex = -1;

            BtnTypLoeschen.IsEnabled = false;
            CvVorlagenOv.ItemsSource = null;

            await ReloadTypenMainAsync(null);
            await _mainPage.DisplayAlert("OK", "Typ gelöscht.", "OK");
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
        }
    }

    private async void OnVorlageLoeschenClicked(object sender, EventArgs e)
    {
        if (sender is not Button btn) return;
        // The template id comes from the `CommandParameter` of the row's button; without one,
        // nothing happens.
        var vorlageId = btn.CommandParameter as string;
        if (string.IsNullOrWhiteSpace(vorlageId)) return;

        bool ok = await _mainPage.DisplayAlert(
            "Vorlage löschen?",
            "Diese Vorlage wird aus DB + Datei gelöscht.",
            "Ja", "Nein");

        if (!ok) return;

        try
        {
            // No result is checked here, so a failure only surfaces when the store throws; on
            // success the template list for the current type is reloaded.
            await _storeDokumente.DeleteVorlageAsync(vorlageId);
            await ReloadVorlagenForSelectedTypAsync();
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
        }
    }

    // ---- Mapping (Vorlagen bearbeiten) ----

    private async void BtnVorlageBearbeiten_Clicked(object? sender, EventArgs e)
    {
        try
        {
            var typInfo = GetSelectedTypMain();
            if (typInfo == null)
            {
                await _mainPage.DisplayAlert("Vorlage bearbeiten", "Bitte zuerst einen Dokumenttyp auswählen.", "OK");
                return;
            }

            // This key is stored so that the add and save handlers know which type they work on;
            // they refuse to act while it is empty.
            _mappingTypValue = typInfo.typ;
            LblMappingTyp.Text = $"Typ: {typInfo.label} ({typInfo.typ})";

            // Overlay UI initialisieren
            OvMapping.IsVisible = true;

            // Katalog quellen-weise (das ist auf diesem Server-Stand der Contract)
            PkMappingSource.ItemsSource = null;
            PkMappingField.ItemsSource = null;
            EntPlaceholder.Text = "";
            EntManualPlaceholder.Text = "";

            // The catalog is fetched once and reused every time the overlay is opened again.
            if (_attrCatalog == null)
                _attrCatalog = await _storeDokumente.GetAttributeCatalogAsync();

            // Sources are sorted by label, and the picker index refers to this sorted list, which
            // is also kept as the picker's `BindingContext` to resolve selections later.
            var sources = _attrCatalog.Sources.OrderBy(s => s.Label).ToList();
            PkMappingSource.ItemsSource = sources.Select(s => s.Label + " (" + s.Name + ")").ToList();
            PkMappingSource.SelectedIndex = sources.Count > 0 ? 0 : -1;

            // binding context für fields items
            PkMappingSource.BindingContext = sources;

            // Mapping-Regeln laden
            _mappingRules = await _storeDokumente.GetMappingAsync(typInfo.typ);
            // The view receives a copy; every later change edits `_mappingRules` and assigns a
            // fresh copy so the list redraws.
            CvMappingRules.ItemsSource = _mappingRules.ToList();

            // Any selection-changed event raised while `SelectedIndex` was set above ran before
            // the source list was stored as `BindingContext`, so the fields are filled explicitly
            // here.
            await RefreshMappingFieldsAsync();
        }
        catch (Exception ex)
        {
            // On any failure the overlay is hidden, so a half-initialised editor is not left on
            // screen.
            OvMapping.IsVisible = false;
            await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
        }
    }

    private void BtnMappingCancel_Clicked(object? sender, EventArgs e)
    {
        // Cancel only hides the overlay; edits already made to `_mappingRules` are not undone, but
        // the next opening reloads the rules from the store.
        OvMapping.IsVisible = false;
        CvMappingRules.SelectedItem = null;
    }

    private async void BtnMappingSave_Clicked(object? sender, EventArgs e)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_mappingTypValue))
            {
                await _mainPage.DisplayAlert("Speichern", "Kein Dokumenttyp gewählt.", "OK");
                return;
            }

            // The whole rule list is sent, including additions and deletions made since the
            // overlay opened.
            await _storeDokumente.SaveMappingAsync(_mappingTypValue, _mappingRules);
            await _mainPage.DisplayAlert("OK", "Mapping gespeichert.", "OK");
            OvMapping.IsVisible = false;
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
        }
    }

    private async void PkMappingSource_SelectedIndexChanged(object? sender, EventArgs e)
    {
        try
        {
            await RefreshMappingFieldsAsync();
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
        }
    }

    private async Task RefreshMappingFieldsAsync()
    {
        // The source list is read from `BindingContext`, so its order matches the picker rows;
        // without it, or without a catalog, the method does nothing.
        var sources = PkMappingSource.BindingContext as List<AttributeSourceDto>;
        if (_attrCatalog == null || sources == null) return;

        if (PkMappingSource.SelectedIndex < 0 || PkMappingSource.SelectedIndex >= sources.Count)
        {
            PkMappingField.ItemsSource = null;
            PkMappingField.SelectedIndex = -1;
            return;
        }

        var src = sources[PkMappingSource.SelectedIndex];
        // Fields are sorted by label exactly as `BtnMappingAdd_Clicked` does, so the same picker
        // index resolves to the same field in both places.
        var fields = src.Fields.OrderBy(f => f.Label).ToList();
        PkMappingField.ItemsSource = fields.Select(f => f.Label + " (" + f.Name + ")").ToList();
        // The first field is preselected and used for the placeholder suggestion, which overwrites
        // whatever was typed in `EntPlaceholder`.
        PkMappingField.SelectedIndex = fields.Count > 0 ? 0 : -1;

        // Placeholder vorschlagen
        SuggestPlaceholder(src.Name, fields.Count > 0 ? fields[0].Name : null);

        // Nothing here is awaited; this line only satisfies the `async` signature.
        await Task.CompletedTask;
    }

    private void EntPlaceholder_TextChanged(object? sender, TextChangedEventArgs e)
    {
    }

    private async void BtnMappingAdd_Clicked(object? sender, EventArgs e)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_mappingTypValue))
            {
                await _mainPage.DisplayAlert("Hinzufügen", "Kein Dokumenttyp gewählt.", "OK");
                return;
            }

            var sources = PkMappingSource.BindingContext as List<AttributeSourceDto>;
            if (_attrCatalog == null || sources == null)
            {
                await _mainPage.DisplayAlert("Hinzufügen", "Attribut-Katalog ist nicht geladen.", "OK");
                return;
            }

            if (PkMappingSource.SelectedIndex < 0 || PkMappingSource.SelectedIndex >= sources.Count)
            {
                await _mainPage.DisplayAlert("Hinzufügen", "Bitte eine Quelle wählen.", "OK");
                return;
            }
            var src = sources[PkMappingSource.SelectedIndex];

            var fields = src.Fields.OrderBy(f => f.Label).ToList();
            if (PkMappingField.SelectedIndex < 0 || PkMappingField.SelectedIndex >= fields.Count)
            {
                await _mainPage.DisplayAlert("Hinzufügen", "Bitte ein Feld wählen.", "OK");
                return;
            }
            var fld = fields[PkMappingField.SelectedIndex];

            // Braces, surrounding spaces and case are stripped, e.g. " {{Kunde_Name}} " becomes
            // "kunde_name".
            var placeholder = NormalizePlaceholderInput(EntPlaceholder.Text);
            if (string.IsNullOrWhiteSpace(placeholder))
            {
                await _mainPage.DisplayAlert("Hinzufügen", "Bitte einen Placeholder eingeben.", "OK");
                return;
            }

            // Validation runs after lowercasing, so uppercase input passes, while spaces, hyphens
            // or umlauts are rejected.
            if (!IsValidPlaceholder(placeholder))
            {
                await _mainPage.DisplayAlert("Hinzufügen", "Placeholder ungültig. Erlaubt: a-z 0-9 _", "OK");
                return;
            }

            // Aktuell: kein ReplaceAll; wenn es schon existiert, nicht doppelt anlegen
            if (_mappingRules.Any(r => string.Equals(r.Placeholder, placeholder, StringComparison.OrdinalIgnoreCase)))
            {
                await _mainPage.DisplayAlert("Hinzufügen", "Placeholder existiert bereits: " + placeholder, "OK");
                return;
            }

            // Catalog rules are created as not editable, whereas manual rules use source "manual",
            // field "value" and are editable.
            _mappingRules.Add(new MappingRuleDto
            {
                Placeholder = placeholder,
                Source = src.Name,
                Field = fld.Name,
                Editable = false
            });

            CvMappingRules.ItemsSource = _mappingRules.ToList();
            CvMappingRules.SelectedItem = null;

            // The entry is refilled with a suggestion built from the field just added, which is
            // then a duplicate until the user changes it or picks another field.
            SuggestPlaceholder(src.Name, fld.Name);
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
        }
    }

    private async void BtnManualMappingAdd_Clicked(object? sender, EventArgs e)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(_mappingTypValue))
            {
                await _mainPage.DisplayAlert("Hinzufügen", "Kein Dokumenttyp gewählt.", "OK");
                return;
            }

            var placeholder = NormalizePlaceholderInput(EntManualPlaceholder.Text);
            if (string.IsNullOrWhiteSpace(placeholder))
            {
                await _mainPage.DisplayAlert("Hinzufügen", "Bitte einen freien Platzhalter eingeben.", "OK");
                return;
            }

            if (!IsValidPlaceholder(placeholder))
            {
                await _mainPage.DisplayAlert("Hinzufügen", "Placeholder ungültig. Erlaubt: a-z 0-9 _", "OK");
                return;
            }

            // Manual and catalog rules share one placeholder namespace, so the duplicate check
            // compares against both kinds, ignoring case.
            if (_mappingRules.Any(r => string.Equals(r.Placeholder, placeholder, StringComparison.OrdinalIgnoreCase)))
            {
                await _mainPage.DisplayAlert("Hinzufügen", "Placeholder existiert bereits: " + placeholder, "OK");
                return;
            }

            _mappingRules.Add(new MappingRuleDto
            {
                Placeholder = placeholder,
                Source = "manual",
                Field = "value",
                Editable = true
            });

            CvMappingRules.ItemsSource = _mappingRules.ToList();
            CvMappingRules.SelectedItem = null;
            EntManualPlaceholder.Text = "";
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
        }
    }

    private async void BtnMappingDelete_Clicked(object? sender, EventArgs e)
    {
        if (sender is not Button btn) return;
        var ph = btn.CommandParameter as string;
        if (string.IsNullOrWhiteSpace(ph)) return;

        bool ok = await _mainPage.DisplayAlert("Löschen?", "Placeholder wirklich löschen?\n\n" + ph, "Ja", "Nein");
        if (!ok) return;

        // Every rule whose placeholder matches, ignoring case, is removed, and only from the local
        // list until saved.
        _mappingRules.RemoveAll(r => string.Equals(r.Placeholder, ph, StringComparison.OrdinalIgnoreCase));
        CvMappingRules.ItemsSource = _mappingRules.ToList();
    }

    private void CvMappingRules_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The rule list is display-only; any selection is cleared at once, and deletion works
        // through each row's button.
        CvMappingRules.SelectedItem = null;
    }

    private static bool IsValidPlaceholder(string s)
    {
        foreach (var ch in s)
        {
            // Only ASCII lowercase letters, digits and underscore pass; an empty string returns
            // true, but callers reject empty input beforehand.
            if (!((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '_'))
                return false;
        }
        return true;
    }

    private static string NormalizePlaceholderInput(string? s)
    {
        var t = (s ?? "").Trim();
        // The opening and closing brace pairs are stripped independently, once each, so "{{x"
        // becomes "x".
        if (t.StartsWith("{{")) t = t.Substring(2).Trim();
        if (t.EndsWith("}}")) t = t.Substring(0, t.Length - 2).Trim();
        return t.Trim().ToLowerInvariant();
    }

    private void SuggestPlaceholder(string source, string? field)
    {
        if (string.IsNullOrWhiteSpace(field)) return;
        // For source "person" and field "name" this gives "person_name"; if the field already
        // starts with the source, as in "person_name", that prefix is dropped to avoid
        // "person_person_name".
        var baseName = (source + "_" + field).ToLowerInvariant();

        if (field.StartsWith(source, StringComparison.OrdinalIgnoreCase))
            baseName = (source + "_" + field.Substring(source.Length).TrimStart('_')).ToLowerInvariant();

        EntPlaceholder.Text = baseName;
    }
}
