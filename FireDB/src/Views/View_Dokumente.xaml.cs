/*
 * Loads the available document types and missions, builds an input form of editable placeholders
 * for the chosen type, and submits a document request whose status it then polls. LoadAsync runs
 * from the constructor without being awaited and fills the type picker. The select click resets
 * the left panel, fetches the type's mapping rules and adds one prefilled Entry per editable
 * placeholder, then records the type in _activeTyp. The submit click proceeds only while the
 * picker still shows _activeTyp, sends the Entry texts as overrides and waits for a final status.
 * Both handlers share _activeTyp, _overrideEntries and _editableRules.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using FireDB.Models;
using FireDB.Services;
using FireDB.Helpers;
using FireDB.Views;

namespace FireDB.Views
{
    public partial class View_Dokumente : ContentView
    {
        /// <summary>
        /// Used to show alerts for errors, missing login and request results.
        /// </summary>
        private readonly MainPage _mainPage;
        private readonly DokumenteStore _storeDokumente;
        private readonly IDataStoreStringId<EinsatzReadDto, EinsatzCreateDto, EinsatzUpdateDto> _storeEinsatz;
        /// <summary>
        /// Type whose form is currently built; null until a select click gets past the type check,
        /// and compared against the picker on submit.
        /// </summary>
        private string? _activeTyp = null;

        /// <summary>
        /// Picker items are built from this list in the same order, so a picker index is also an
        /// index into this list.
        /// </summary>
        private List<DokumentTypInfo> _typen = new();
        private List<EinsatzReadDto> _einsaetze = new();

        /// <summary>
        /// Keyed by trimmed placeholder; if two rules trim to the same placeholder, both Entries
        /// are shown but only the later one is kept here and sent.
        /// </summary>
        private readonly Dictionary<string, Entry> _overrideEntries = new();
        private List<MappingRuleDto> _editableRules = new();

        public View_Dokumente(MainPage mainPage, DokumenteStore storeDokumente)
        {
            InitializeComponent();

            _mainPage = mainPage;
            _storeDokumente = storeDokumente;
            // Resolves the mission store from the service container; if it is not registered the
            // constructor throws and the view cannot be created.
            _storeEinsatz = ServiceHelper.GetService(
                typeof(IDataStoreStringId<EinsatzReadDto, EinsatzCreateDto, EinsatzUpdateDto>))
                as IDataStoreStringId<EinsatzReadDto, EinsatzCreateDto, EinsatzUpdateDto>
                ?? throw new InvalidOperationException("Einsatz-Store konnte nicht aufgelöst werden.");

            // Started without awaiting, so the picker can still be empty right after construction;
            // LoadAsync catches its own errors and reports them as an alert.
            _ = LoadAsync();
        }

        private async Task LoadAsync()
        {
            try
            {
                _typen = await _storeDokumente.GetTypenAsync();
                PickerTyp.ItemsSource = _typen.Select(t => t.label).ToList();

                // Preselects the first type so the select button works without touching the
                // picker.
                if (PickerTyp.Items.Count > 0)
                    PickerTyp.SelectedIndex = 0;

                var alle = await _storeEinsatz.GetAllAsync();
                // Newest mission start date first.
                _einsaetze = alle.OrderByDescending(e => e.einsatzstartdatum).ToList();

                LblStatus.Text = "–";
            }
            catch (Exception ex)
            {
                await _mainPage.DisplayAlert("Dokumente", "Laden fehlgeschlagen: " + ex.Message, "OK");
            }
        }

        private DokumentTypInfo? GetSelectedTyp()
        {
            // Returns null when nothing is selected (index -1) or the index lies outside the
            // loaded types.
            if (PickerTyp.SelectedIndex < 0 || PickerTyp.SelectedIndex >= _typen.Count)
                return null;

            return _typen[PickerTyp.SelectedIndex];
        }

        private async void BtnAuswaehlen_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Clears the old form and _activeTyp first, so an invalid selection or a failure
                // later on leaves no stale fields and blocks submit.
                LeftHost.Children.Clear();
                _overrideEntries.Clear();
                _editableRules.Clear();
                _activeTyp = null;

                LblStatus.Text = "–";

                var typInfo = GetSelectedTyp();
                if (typInfo == null || string.IsNullOrWhiteSpace(typInfo.typ))
                {
                    LeftHost.Children.Add(new Label
                    {
                        Text = "Bitte zuerst einen Dokumenttyp auswählen.",
                        TextColor = Colors.Gray
                    });
                    return;
                }

                // Set before the fields are built, so submit accepts this type from here on.
                _activeTyp = typInfo.typ;

                LeftHost.Children.Add(new Label
                {
                    Text = typInfo.label ?? "",
                    FontSize = 18,
                    FontAttributes = FontAttributes.Bold
                });

                LeftHost.Children.Add(new Label
                {
                    Text = "Fülle die Felder aus und klicke rechts auf „Absenden“.",
                    TextColor = Colors.Gray
                });

                // The preview context is requested with the overrides returned here, which is a
                // new empty dictionary.
                var currentOverrides = BuildCurrentOverridesForPreview();
                await BuildEditableOverridesAsync(typInfo.typ!, currentOverrides);

                // No editable rules means BuildEditableOverridesAsync added nothing, so only this
                // hint explains the empty form.
                if (_editableRules.Count == 0)
                {
                    LeftHost.Children.Add(new Label
                    {
                        Text = "Für diesen Dokumenttyp wurden noch keine editierbaren Platzhalter markiert.\n" +
                               "Bitte in „Dokumente Orga -> Vorlage bearbeiten (Mapping)“ die Checkbox aktivieren.",
                        TextColor = Colors.Gray
                    });
                }
            }
            catch (Exception ex)
            {
                await _mainPage.DisplayAlert("Dokumente", ex.Message, "OK");
            }
        }

        private Dictionary<string, object?> BuildCurrentOverridesForPreview()
        {
            return new Dictionary<string, object?>();
        }

        private async Task BuildEditableOverridesAsync(string typ, Dictionary<string, object?> currentOverrides)
        {
            // Cleared again so this method also starts from an empty field map when called on its
            // own.
            _overrideEntries.Clear();

            var rules = await _storeDokumente.GetMappingAsync(typ);

            // Nur Platzhalter, die im Mapping explizit als editierbar markiert sind
            _editableRules = rules
                .Where(r => r.Editable && !string.IsNullOrWhiteSpace(r.Placeholder))
                .OrderBy(r => r.Placeholder)
                .ToList();

            // Returns before the preview call, so neither the heading nor the closing note is
            // shown.
            if (_editableRules.Count == 0)
                return;

            // Kontext mit API-Daten + evtl. bereits aktuell angezeigten Overrides holen
            var preview = await _storeDokumente.PreviewKontextAsync(typ, currentOverrides);
            // A null context is treated as empty, so every Entry then starts blank.
            var ctx = preview.Ctx ?? new Dictionary<string, object?>();

            LeftHost.Children.Add(new Label
            {
                Text = "Eingabefelder",
                FontSize = 16,
                FontAttributes = FontAttributes.Bold,
                Margin = new Thickness(0, 16, 0, 0)
            });

            foreach (var rule in _editableRules)
            {
                // The trimmed placeholder is used both as the context key and as the key sent on
                // submit.
                var ph = (rule.Placeholder ?? "").Trim();
                if (string.IsNullOrWhiteSpace(ph))
                    continue;

                // A missing key or a null value gives an empty field; other values are shown
                // through ToString.
                ctx.TryGetValue(ph, out var valObj);
                var val = valObj?.ToString() ?? "";

                // Compared case-insensitively, e.g. Source "Manual" with Field "VALUE" counts as
                // free input; otherwise the label names the source, such as "(aus einsatz.ort)".
                var isManualValue =
                    string.Equals(rule.Source, "manual", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(rule.Field, "value", StringComparison.OrdinalIgnoreCase);

                // Beschriftung in Grau mit der Herkunft des Werts
                var lbl = isManualValue
                    ? $"{ph}  (freie Eingabe)"
                    : $"{ph}  (aus {rule.Source}.{rule.Field})";

                LeftHost.Children.Add(new Label
                {
                    Text = lbl,
                    FontSize = 12,
                    TextColor = Colors.Gray
                });

                var entry = new Entry
                {
                    Text = val,
                    BackgroundColor = Colors.White,
                    Placeholder = isManualValue ? ph : ph
                };

                // Stored so submit can read the text the user typed.
                _overrideEntries[ph] = entry;
                LeftHost.Children.Add(entry);
            }

            LeftHost.Children.Add(new Label
            {
                Text = "Hinweis: Änderungen werden nur für dieses Dokument verwendet und nicht gespeichert.",
                FontSize = 12,
                TextColor = Colors.Gray,
                Margin = new Thickness(0, 10, 0, 0)
            });
        }
        

        private async void BtnAbsenden_Clicked(object sender, EventArgs e)
        {
            try
            {
                // Sending needs a logged-in user.
                if (string.IsNullOrWhiteSpace(SessionState.UserUuid))
                {
                    await _mainPage.DisplayAlert("Login", "Bitte zuerst einloggen.", "OK");
                    return;
                }

                var typInfo = GetSelectedTyp();
                if (typInfo == null || string.IsNullOrWhiteSpace(typInfo.typ))
                {
                    await _mainPage.DisplayAlert("Dokumente", "Bitte zuerst einen Dokumenttyp auswählen.", "OK");
                    return;
                }

                // E.g. the form was built for type A and the picker was then switched to B without
                // another select click: A differs from B, so nothing is sent.
                if (_activeTyp != typInfo.typ)
                {
                    await _mainPage.DisplayAlert(
                        "Dokumente",
                        "Bitte zuerst auf „Anfordern“ klicken, damit das Formular geladen wird.",
                        "OK");
                    return;
                }

                // Built fresh on each submit from the Entries on screen.
                Dictionary<string, object?> overrides = new();

                foreach (var kvp in _overrideEntries)
                {
                    var ph = kvp.Key?.Trim() ?? "";
                    if (string.IsNullOrWhiteSpace(ph))
                        continue;

                    // Empty fields are sent as an empty string rather than left out, so every
                    // displayed placeholder is part of the request.
                    var val = kvp.Value.Text ?? "";
                    overrides[ph] = val;
                }

                var create = new DokumentAnfrageCreate
                {
                    typ = typInfo.typ!,
                    overrides = overrides
                };

                LblStatus.Text = "Anfrage wird erstellt…";
                // The created request's id is used for polling below.
                var created = await _storeDokumente.CreateAnfrageAsync(create);
                LblStatus.Text = $"Anfrage {created.id} – Status: {created.status}";

                // Waits at most 90 seconds, checking first after 0.8 seconds and then every 2
                // seconds.
                var final = await _storeDokumente.WaitForAnfrageAsync(
                    created.id,
                    timeout: TimeSpan.FromSeconds(90),
                    firstDelay: TimeSpan.FromMilliseconds(800),
                    interval: TimeSpan.FromSeconds(2));

                // "rendered" means the document exists and the e-mail is still being sent.
                if (final.status == "rendered")
                {
                    LblStatus.Text = $"Anfrage {final.id} – Dokument erstellt (E-Mail wird versendet)";
                    await _mainPage.DisplayAlert("Dokument", "Das Dokument wurde erstellt. Der Versand per E-Mail läuft im Hintergrund.", "OK");
                    return;
                }

                if (final.status == "sent")
                {
                    LblStatus.Text = $"Anfrage {final.id} – E-Mail versendet";
                    await _mainPage.DisplayAlert("Dokument", "Das Dokument wurde per E-Mail versendet.", "OK");
                    return;
                }

                if (final.status == "failed")
                {
                    // Falls back to a generic message when the server gives no error text.
                    var msg = string.IsNullOrWhiteSpace(final.error) ? "Unbekannter Fehler." : final.error!;
                    LblStatus.Text = $"Anfrage {final.id} – Fehler: {msg}";
                    await _mainPage.DisplayAlert("Dokument fehlgeschlagen", msg, "OK");
                    return;
                }

                // Any other status, for example one still pending when the wait returns, is only
                // shown in the status line.
                LblStatus.Text = $"Anfrage {final.id} – Status: {final.status}";
            }
            catch (TaskCanceledException)
            {
                // A TaskCanceledException from any awaited call in the block, including the wait,
                // is reported as a timeout.
                LblStatus.Text = "Zeitüberschreitung beim Warten auf das Dokument.";
                await _mainPage.DisplayAlert(
                    "Timeout",
                    "Die Erstellung hat zu lange gedauert. Bitte später erneut versuchen.",
                    "OK");
            }
            catch (Exception ex)
            {
                await _mainPage.DisplayAlert("Dokumente", ex.Message, "OK");
            }
        }

        /// <summary>
        /// Wraps a mission for display; ToString returns Display so controls that render items as
        /// text show the formatted line.
        /// </summary>
        private sealed class EinsatzOption
        {
            public EinsatzReadDto Source { get; }
            public string Display { get; }

            public EinsatzOption(EinsatzReadDto e)
            {
                Source = e;

                // Only a null number becomes a dash, while a blank type or street also becomes
                // one: number "E-12", type null, street "Hauptstr" gives "E-12 – – – Hauptstr".
                var num = e.einsatznummer ?? "–";
                var art = string.IsNullOrWhiteSpace(e.einsatzschadenart) ? "–" : e.einsatzschadenart!;
                var ort = string.IsNullOrWhiteSpace(e.einsatzstrasse) ? "–" : e.einsatzstrasse!;

                Display = $"{num} – {art} – {ort}";
            }

            public override string ToString() => Display;
        }
    }
}
