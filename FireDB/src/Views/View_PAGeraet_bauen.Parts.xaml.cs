using Microsoft.Maui.Controls;
using System.Net.Http.Json;
using System.Text.Json;
using FireDB.Models.AtemschutzModels;
#if WINDOWS
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
#endif

namespace FireDB.Views
{
    public partial class View_PAGeraet_bauen : ContentView, IOverlayAware
    {
        // ===================== API-Helper =====================
        private async Task<PAGeraeteReadDto?> ApiMountAsync(string? flascheId = null, string? grundgeraetId = null, string? lungenautomatId = null)
        {
            if (_config is null || string.IsNullOrWhiteSpace(_config.pageraet_id))
            {
                await DisplayAlert("Fehler", "Kein PA-Gerät ausgewählt.", "OK");
                return null;
            }

            var http = _mainPage.CreateApiClient();
            var dto = new Dictionary<string, object?>();

            // Scan-Barcode optional mitsenden
            var cfgScan = EntryConfigScan.Text?.Trim();
            if (!string.IsNullOrWhiteSpace(cfgScan))
                dto["pageraetbarcode"] = cfgScan;

            if (!string.IsNullOrWhiteSpace(flascheId)) dto["flasche_id"] = flascheId;
            if (!string.IsNullOrWhiteSpace(grundgeraetId)) dto["grundgeraet_id"] = grundgeraetId;
            if (!string.IsNullOrWhiteSpace(lungenautomatId)) dto["lungenautomat_id"] = lungenautomatId;

            if (dto.Count == 0) return _config; // nichts zu setzen

            try
            {
                using var resp = await http.PostAsJsonAsync($"pa_geraet/{_config.pageraet_id}/mount", dto);
                resp.EnsureSuccessStatusCode();
                var read = await resp.Content.ReadFromJsonAsync<PAGeraeteReadDto>();
                if (read is null)
                    read = await http.GetFromJsonAsync<PAGeraeteReadDto>($"pa_geraet/{_config.pageraet_id}");
                return read!;
            }
            catch (HttpRequestException ex)
            {
                await DisplayAlert("Fehler (Mount)", ex.Message, "OK");
                try { return await http.GetFromJsonAsync<PAGeraeteReadDto>($"pa_geraet/{_config.pageraet_id}"); }
                catch (Exception ex2) { await DisplayAlert("Fehler (Mount/Fallback)", ex2.Message, "OK"); return null; }
            }
        }

        private async Task<PAGeraeteReadDto?> ApiUnmountAsync(string component)
        {
            if (_config is null || string.IsNullOrWhiteSpace(_config.pageraet_id))
            {
                await DisplayAlert("Fehler", "Kein PA-Gerät ausgewählt.", "OK");
                return null;
            }

            var http = _mainPage.CreateApiClient();
            try
            {
                using var resp = await http.PostAsJsonAsync($"pa_geraet/{_config.pageraet_id}/unmount", new { component });
                resp.EnsureSuccessStatusCode();
                var read = await resp.Content.ReadFromJsonAsync<PAGeraeteReadDto>();
                if (read is null)
                    read = await http.GetFromJsonAsync<PAGeraeteReadDto>($"pa_geraet/{_config.pageraet_id}");
                return read!;
            }
            catch (HttpRequestException ex)
            {
                await DisplayAlert("Fehler (Unmount)", ex.Message, "OK");
                try { return await http.GetFromJsonAsync<PAGeraeteReadDto>($"pa_geraet/{_config.pageraet_id}"); }
                catch (Exception ex2) { await DisplayAlert("Fehler (Unmount/Fallback)", ex2.Message, "OK"); return null; }
            }
        }

        private void FillFlasche(FlaschenReadDto d)
        {
            _selFlasche = d;
            LblFlascheLastCheck.Text = D(d.flasche_lastcheck);
            LblFlascheLastChecker.Text = d.flasche_lastchecker ?? "-";
            LblFlascheNextCheck.Text = D(d.flasche_nextcheck);
            LblFlaschePruefdruck.Text = d.flasche_pruefdruck ?? "-";
            LblFlascheFuelldruck.Text = d.flasche_fuelldruck ?? "-";
            LblFlascheZustand.Text = d.flasche_zustand ?? "-";
        }

        private void FillGrundgeraet(GrundgeraeteReadDto d)
        {
            _selGrundgeraet = d;
            LblGgLastCheck.Text = D(d.grundgeraet_lastcheck);
            LblGgLastChecker.Text = d.grundgeraet_lastchecker ?? "-";
            LblGgNextCheck.Text = D(d.grundgeraet_nextcheck);
            LblGgPruefdruck.Text = d.grundgeraet_pruefdruck ?? "-";
            LblGgZustand.Text = d.grundgeraet_zustand ?? "-";
        }

        private void FillLungenautomat(LungenautomatenReadDto d)
        {
            _selLungenautomat = d;
            LblLaLastCheck.Text = D(d.lungenautomat_lastcheck);
            LblLaLastChecker.Text = d.lungenautomat_lastchecker ?? "-";
            LblLaNextCheck.Text = D(d.lungenautomat_nextcheck);
            LblLaPruefdruck.Text = d.lungenautomat_pruefdruck ?? "-";
            LblLaZustand.Text = d.lungenautomat_zustand ?? "-";
        }

        // Pickerauswahl anhand Detail setzen
        private async Task<bool> TryLoadFlascheByBarcode(string code)
        {
            try
            {
                var http = _mainPage.CreateApiClient();
                var detail = await http.GetFromJsonAsync<FlaschenReadDto>($"flasche/barcode/{Uri.EscapeDataString(code)}");
                if (detail is null) return false;

                FillFlasche(detail);

                var idx = _flaschen.ToList().FindIndex(x => x.flasche_id == detail.flasche_id);
                if (idx >= 0) PickerFlasche.SelectedIndex = idx;

                return true;
            }
            catch { return false; }
        }

        private async Task<bool> TryLoadGrundgeraetByBarcode(string code)
        {
            try
            {
                var http = _mainPage.CreateApiClient();
                var detail = await http.GetFromJsonAsync<GrundgeraeteReadDto>($"grundgeraet/barcode/{Uri.EscapeDataString(code)}");
                if (detail is null) return false;
                FillGrundgeraet(detail);
                var idx = _grundgeraete.ToList().FindIndex(x => x.grundgeraet_id == detail.grundgeraet_id);
                if (idx >= 0) PickerGrundgeraet.SelectedIndex = idx;
                return true;
            }
            catch { return false; }
        }

        private async Task<bool> TryLoadLungenautomatByBarcode(string code)
        {
            try
            {
                var http = _mainPage.CreateApiClient();
                var detail = await http.GetFromJsonAsync<LungenautomatenReadDto>($"lungenautomat/barcode/{Uri.EscapeDataString(code)}");
                if (detail is null) return false;
                FillLungenautomat(detail);
                var idx = _lungenautomaten.ToList().FindIndex(x => x.lungenautomat_id == detail.lungenautomat_id);
                if (idx >= 0) PickerLungenautomat.SelectedIndex = idx;
                return true;
            }
            catch { return false; }
        }

        // lädt aktuell montierte IDs + setzt Pickerselection
        private async Task LoadMountedAsync()
        {
            if (_config is null) return;

            try
            {
                var http = _mainPage.CreateApiClient();

                if (!string.IsNullOrWhiteSpace(_config.flasche_id))
                {
                    var fla = _flaschen.FirstOrDefault(x => x.flasche_id == _config.flasche_id)
                              ?? await http.GetFromJsonAsync<FlaschenReadDto>($"flasche/{Uri.EscapeDataString(_config.flasche_id)}");
                    if (fla is not null)
                    {
                        FillFlasche(fla);
                        var idx = _flaschen.ToList().FindIndex(x => x.flasche_id == fla.flasche_id);
                        if (idx >= 0) PickerFlasche.SelectedIndex = idx;
                    }
                    else
                    {
                        FillFlasche(new FlaschenReadDto());
                        PickerFlasche.SelectedIndex = -1;
                    }
                }
                else
                {
                    FillFlasche(new FlaschenReadDto());
                    PickerFlasche.SelectedIndex = -1;
                }

                if (!string.IsNullOrWhiteSpace(_config.grundgeraet_id))
                {
                    var gg = _grundgeraete.FirstOrDefault(x => x.grundgeraet_id == _config.grundgeraet_id)
                             ?? await http.GetFromJsonAsync<GrundgeraeteReadDto>($"grundgeraet/{Uri.EscapeDataString(_config.grundgeraet_id)}");
                    if (gg is not null)
                    {
                        FillGrundgeraet(gg);
                        var idx = _grundgeraete.ToList().FindIndex(x => x.grundgeraet_id == gg.grundgeraet_id);
                        if (idx >= 0) PickerGrundgeraet.SelectedIndex = idx;
                    }
                    else
                    {
                        FillGrundgeraet(new GrundgeraeteReadDto());
                        PickerGrundgeraet.SelectedIndex = -1;
                    }
                }
                else
                {
                    FillGrundgeraet(new GrundgeraeteReadDto());
                    PickerGrundgeraet.SelectedIndex = -1;
                }

                if (!string.IsNullOrWhiteSpace(_config.lungenautomat_id))
                {
                    var la = _lungenautomaten.FirstOrDefault(x => x.lungenautomat_id == _config.lungenautomat_id)
                             ?? await http.GetFromJsonAsync<LungenautomatenReadDto>($"lungenautomat/{Uri.EscapeDataString(_config.lungenautomat_id)}");
                    if (la is not null)
                    {
                        FillLungenautomat(la);
                        var idx = _lungenautomaten.ToList().FindIndex(x => x.lungenautomat_id == la.lungenautomat_id);
                        if (idx >= 0) PickerLungenautomat.SelectedIndex = idx;
                    }
                    else
                    {
                        FillLungenautomat(new LungenautomatenReadDto());
                        PickerLungenautomat.SelectedIndex = -1;
                    }
                }
                else
                {
                    FillLungenautomat(new LungenautomatenReadDto());
                    PickerLungenautomat.SelectedIndex = -1;
                }

                await RefreshPickersFilterAsync();
                UpdateStatusBadges();
                UpdateFinalizeButton();
                EvaluateTrafficLight();
                UpdatePaAktivBadge();
            }
            catch (Exception ex)
            {
                await DisplayAlert("Fehler (Konfiguration laden)", ex.Message, "OK");
            }
        }

        /// <summary>A mounted part read fresh from the server; a slot with no part shows empty.</summary>
        private static async Task<T> GetPartAsync<T>(string route, string? id) where T : new()
            => string.IsNullOrWhiteSpace(id) ? new T() : await new HttpClient().GetFromJsonAsync<T>($"{FdbHttp.BaseUrl}/{route}/{id}") ?? new T();

        // ===================== Events =====================
        public void BtnFinalizeCancel_Clicked(object sender, EventArgs e)
        {
            FinalizePanel.IsVisible = false;
            _pendingFinalizeFlasche = _pendingFinalizeGrundgeraet = _pendingFinalizeLungenautomat = null;
        }

        public void PickerMetaOrtswehr_SelectedIndexChanged(object? sender, EventArgs e)
        {
            _metaSelectedOrtswehr = PickerMetaOrtswehr.SelectedItem as OrtswehrReadDto;
        }

        public async void BtnFinalize_Clicked(object sender, EventArgs e)
        {
            if (_config is null)
            {
                await DisplayAlert("Fehler", "Kein PA-Gerät ausgewählt.", "OK");
                return;
            }

            if (string.IsNullOrWhiteSpace(_pendingFinalizeFlasche) &&
                string.IsNullOrWhiteSpace(_pendingFinalizeGrundgeraet) &&
                string.IsNullOrWhiteSpace(_pendingFinalizeLungenautomat))
            {
                await DisplayAlert("Hinweis", "Es ist keine Zuordnung vorgemerkt (Flasche/GG/LA). Bitte zuerst zuordnen.", "OK");
                return;
            }

            await EnsureOrtswehrLoadedAsync();
            _metaLastChecker = GetDefaultLastchecker();
            _metaSelectedOrtswehr = _ortswehren.FirstOrDefault();

            PickerMetaOrtswehr.ItemsSource = _ortswehren;
            PickerMetaOrtswehr.SelectedItem = _metaSelectedOrtswehr;
            _metaLastCheck = DateTime.Today;
            LblMetaLastCheck.Text = _metaLastCheck.ToString("dd.MM.yyyy");
            DpMetaNextCheck.Date = DateTime.Today.AddYears(2);
            EntryMetaLastChecker.Text = _metaLastChecker;

            FinalizePanel.IsVisible = true;
        }

        public async void BtnFinalizeConfirm_Clicked(object sender, EventArgs e)
        {
            try
            {
                if (_config is null || string.IsNullOrWhiteSpace(_config.pageraet_id))
                {
                    await DisplayAlert("Fehler", "Kein PA-Gerät ausgewählt.", "OK");
                    return;
                }

                _metaLastChecker = EntryMetaLastChecker.Text?.Trim() ?? _metaLastChecker;
                _metaNextCheck = DpMetaNextCheck.Date ?? DateTime.Today;

                var http = _mainPage.CreateApiClient();
                var dto = new Dictionary<string, object?>
                {
                    ["flasche_id"] = _pendingFinalizeFlasche,
                    ["grundgeraet_id"] = _pendingFinalizeGrundgeraet,
                    ["lungenautomat_id"] = _pendingFinalizeLungenautomat,
                    ["pag_lastcheck"] = _metaLastCheck.ToString("yyyy-MM-dd"),
                    ["pag_nextcheck"] = _metaNextCheck.ToString("yyyy-MM-dd"),
                    ["pag_lastchecker"] = _metaLastChecker,
                    ["ortswehr_id"] = _metaSelectedOrtswehr?.ortswehr_id,
                    ["ortswehr_name"] = _metaSelectedOrtswehr?.ortswehr_name
                };
                var cfgScan = EntryConfigScan.Text?.Trim();
                if (!string.IsNullOrWhiteSpace(cfgScan)) dto["pageraetbarcode"] = cfgScan;

                var resp = await http.PostAsJsonAsync($"pa_geraet/{_config.pageraet_id}/mount", dto);
                if (!resp.IsSuccessStatusCode)
                {
                    var txt = await resp.Content.ReadAsStringAsync();
                    await DisplayAlert("Fehler (Speichern)", txt, "OK");
                    return;
                }

                var read = await resp.Content.ReadFromJsonAsync<PAGeraeteReadDto>();
                _config = read!;

                // PA‑Gerät jetzt aktiv setzen
                await SetPaAktivAsync(_config.pageraet_id!, true);

                FinalizePanel.IsVisible = false;
                _pendingFinalizeFlasche = _pendingFinalizeGrundgeraet = _pendingFinalizeLungenautomat = null;

                UpdatePaAktivBadge();
                await RefreshPickersFilterAsync();
                UpdateStatusBadges();
                UpdateFinalizeButton();
                EvaluateTrafficLight();

                await DisplayAlert("Gespeichert", "PA-Konfiguration wurde gespeichert.", "OK");
                ResetView();
                await RefreshPickersFilterAsync();
            }
            catch (Exception ex)
            {
                await DisplayAlert("Fehler (Bestätigen)", ex.Message, "OK");
            }
        }

        public async void BtnFlascheMount_Clicked(object sender, EventArgs e)
        {
            if (PickerFlasche.SelectedItem is not FlaschenReadDto sel)
            {
                await DisplayAlert("Fehler", "Bitte eine Flasche wählen.", "OK");
                return;
            }

            var flaschen = await ApiMountAsync(flascheId: sel.flasche_id!);
            if (flaschen is null)
                return;
            _config = flaschen;

            _pendingFinalizeFlasche = _config.flasche_id;
            FillFlasche(await GetPartAsync<FlaschenReadDto>("flasche", _config.flasche_id));
            FillGrundgeraet(await GetPartAsync<GrundgeraeteReadDto>("grundgeraet", _config.grundgeraet_id));
            FillLungenautomat(await GetPartAsync<LungenautomatenReadDto>("lungenautomat", _config.lungenautomat_id));

            await RefreshPickersFilterAsync();
            UpdateStatusBadges();
            UpdateFinalizeButton();
            EvaluateTrafficLight();
            UpdatePaAktivBadge();

            await DisplayAlert("Hinweis", "Flasche vorgemerkt. Mit „Bestätigen“ wird die Zuordnung am PA‑Gerät gespeichert.", "OK");
        }

        public async void BtnFlascheUnmount_Clicked(object sender, EventArgs e)
        {
            var updated = await ApiUnmountAsync("flasche");
            if (updated is null) return;
            _config = updated;

            _selFlasche = null;
            FillFlasche(new FlaschenReadDto());
            PickerFlasche.SelectedIndex = -1;

            await RefreshPickersFilterAsync();
            UpdateStatusBadges();
            UpdateFinalizeButton();
            EvaluateTrafficLight();
            UpdatePaAktivBadge();

            await DisplayAlert("Demontage", "Flasche demontiert.", "OK");
        }

        public async void BtnGrundgeraetMount_Clicked(object sender, EventArgs e)
        {
            if (PickerGrundgeraet.SelectedItem is not GrundgeraeteReadDto sel)
            {
                await DisplayAlert("Fehler", "Bitte ein Grundgerät wählen.", "OK");
                return;
            }

            var updated = await ApiMountAsync(grundgeraetId: sel.grundgeraet_id!);
            if (updated is null) return;
            _config = updated;

            _pendingFinalizeGrundgeraet = _config.grundgeraet_id;

            FillFlasche(await GetPartAsync<FlaschenReadDto>("flasche", _config.flasche_id));

            FillGrundgeraet(await GetPartAsync<GrundgeraeteReadDto>("grundgeraet", _config.grundgeraet_id));

            FillLungenautomat(await GetPartAsync<LungenautomatenReadDto>("lungenautomat", _config.lungenautomat_id));
            await RefreshPickersFilterAsync();
            UpdateStatusBadges();
            UpdateFinalizeButton();
            EvaluateTrafficLight();
            UpdatePaAktivBadge();

            await DisplayAlert("Hinweis", "Grundgerät vorgemerkt. Mit „Bestätigen“ wird die Zuordnung am PA‑Gerät gespeichert.", "OK");
        }

        public async void BtnGrundgeraetUnmount_Clicked(object sender, EventArgs e)
        {
            var updated = await ApiUnmountAsync("grundgeraet");
            if (updated is null) return;
            _config = updated;

            _selGrundgeraet = null;
            FillGrundgeraet(new GrundgeraeteReadDto());
            PickerGrundgeraet.SelectedIndex = -1;

            await RefreshPickersFilterAsync();
            UpdateStatusBadges();
            UpdateFinalizeButton();
            EvaluateTrafficLight();
            UpdatePaAktivBadge();

            await DisplayAlert("Demontage", "Grundgerät demontiert.", "OK");
        }

        public async void BtnLungenautomatMount_Clicked(object sender, EventArgs e)
        {
            if (PickerLungenautomat.SelectedItem is not LungenautomatenReadDto sel)
            {
                await DisplayAlert("Fehler", "Bitte einen Lungenautomat wählen.", "OK");
                return;
            }

            var updated = await ApiMountAsync(lungenautomatId: sel.lungenautomat_id!);
            if (updated is null) return;
            _config = updated;

            _pendingFinalizeLungenautomat = _config.lungenautomat_id;

            FillFlasche(await GetPartAsync<FlaschenReadDto>("flasche", _config.flasche_id));

            FillGrundgeraet(await GetPartAsync<GrundgeraeteReadDto>("grundgeraet", _config.grundgeraet_id));

            FillLungenautomat(await GetPartAsync<LungenautomatenReadDto>("lungenautomat", _config.lungenautomat_id));
            await RefreshPickersFilterAsync();
            UpdateStatusBadges();
            UpdateFinalizeButton();
            EvaluateTrafficLight();
            UpdatePaAktivBadge();

            await DisplayAlert("Hinweis", "Lungenautomat vorgemerkt. Mit „Bestätigen“ wird die Zuordnung am PA‑Gerät gespeichert.", "OK");
        }

        public async void BtnLungenautomatUnmount_Clicked(object sender, EventArgs e)
        {
            var updated = await ApiUnmountAsync("lungenautomat");
            if (updated is null) return;
            _config = updated;

            _selLungenautomat = null;
            FillLungenautomat(new LungenautomatenReadDto());
            PickerLungenautomat.SelectedIndex = -1;

            await RefreshPickersFilterAsync();
            UpdateStatusBadges();
            UpdateFinalizeButton();
            EvaluateTrafficLight();
            UpdatePaAktivBadge();

            await DisplayAlert("Demontage", "Lungenautomat demontiert.", "OK");
        }
        private async Task EnsureOrtswehrLoadedAsync()
        {
            if (_ortswehren.Count > 0)
                return;

            try
            {
                var http = _mainPage.CreateApiClient();
                var list = await http.GetFromJsonAsync<List<OrtswehrReadDto>>("ortswehr/") ?? new();
                _ortswehren.Clear();
                foreach (var ow in list)
                    _ortswehren.Add(ow);
                PickerMetaOrtswehr.ItemsSource = _ortswehren;
            }
            catch (Exception ex)
            {
                await DisplayAlert("Fehler (Ortswehr)", ex.Message, "OK");
            }
        }

        private static string GetDefaultLastchecker()
        {
            if (!string.IsNullOrWhiteSpace(SessionState.DisplayName)) return SessionState.DisplayName;
            return SessionState.UserUuid ?? string.Empty;
        }

        public bool IsOverlayOpen => (SearchPanel?.IsVisible ?? false) || (FinalizePanel?.IsVisible ?? false);

        public void CloseOverlaySafely()
        {
            try
            {
                // Suchpanel schließen (de-selektieren!)
                if (SearchPanel?.IsVisible == true)
                {
                    try { ListPaResults.SelectedItem = null; } catch { }
                    try { _paSearchResults.Clear(); } catch { }
                    SearchPanel.IsVisible = false;
                }

                // Bestätigungsdialog schließen
                if (FinalizePanel?.IsVisible == true)
                {
                    _pendingFinalizeFlasche = _pendingFinalizeGrundgeraet = _pendingFinalizeLungenautomat = null;
                    FinalizePanel.IsVisible = false;
                }
            }
            catch { }
        }
    }
}
