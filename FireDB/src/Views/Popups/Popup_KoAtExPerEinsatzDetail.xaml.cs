/*
 * Shows one operation's header fields and its participant list in a popup, and lets the user save
 * that operation's PDF. The constructor fills the labels from the passed list item, using a dash
 * for missing values, then starts loading participants without awaiting. The load and the export
 * both go through the same store with the operation's id. Failures show as status text or as
 * alerts on the hosting page.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Maui.Storage;
using CommunityToolkit.Maui.Views;
using FireDB.Models;
using FireDB.Services;

namespace FireDB.Views.Popups;

public partial class Popup_KoAtExPerEinsatzDetail : Popup
{
    private readonly KoAtExDokuStore _store;
    private readonly KoAtExPerEinsatzListDto _einsatz;

    /// <summary>
    /// Bound once in the constructor and then cleared and refilled on each load, never replaced.
    /// </summary>
    public ObservableCollection<KoAtExPerEinsatzTeilnehmerDto> Teilnehmer { get; } = new();

    public Popup_KoAtExPerEinsatzDetail(KoAtExDokuStore store, KoAtExPerEinsatzListDto einsatz)
    {
        InitializeComponent();

        _store = store;
        _einsatz = einsatz;
        CvTeilnehmer.ItemsSource = Teilnehmer;

        LblTitle.Text = "KoAtEx pro Einsatz";
        LblSubTitle.Text = $"Einsatz {_einsatz.einsatznummer ?? "-"}";

        LblEinsatznummer.Text = _einsatz.einsatznummer ?? "-";
        LblSchadenart.Text = _einsatz.einsatzschadenart ?? "-";
        LblStrasse.Text = _einsatz.einsatzstrasse ?? "-";
        LblOrt.Text = _einsatz.einsatzort ?? "-";
        LblAlarmart.Text = _einsatz.einsatzalarmart ?? "-";
        LblEinsatzleiter.Text = _einsatz.einsatzleiter ?? "-";

        // Not awaited, so the constructor returns before data arrives; LoadAsync catches its own
        // exceptions and reports them as status text.
        _ = LoadAsync();
    }

    private Page? GetHostingPage() => UiHost.GetHostPage(this);

    private void SetStatus(string text)
    {
        LblStatus.Text = text;
    }

    private async Task LoadAsync()
    {
        try
        {
            SetStatus("Lade Teilnehmer...");

            // Cleared before the await, so the list stays empty while loading and after a failed
            // fetch.
            Teilnehmer.Clear();
            var data = await _store.GetTeilnehmerByEinsatzAsync(_einsatz.einsatz_id);
            foreach (var x in data)
                Teilnehmer.Add(x);

            // Setting the source to null and back makes the view rebind the whole refilled
            // collection.
            CvTeilnehmer.ItemsSource = null;
            CvTeilnehmer.ItemsSource = Teilnehmer;

            SetStatus($"{Teilnehmer.Count} Teilnehmer");
        }
        catch (Exception ex)
        {
            SetStatus("Laden fehlgeschlagen");

            // With no hosting page, only the status label reports the failure.
            var page = GetHostingPage();
            if (page != null)
                await page.DisplayAlert("Fehler", $"Teilnehmer konnten nicht geladen werden: {ex.Message}", "OK");
        }
    }

    private void BtnClose_Clicked(object? sender, EventArgs e)
    {
        // Dispatching runs CloseAsync on the UI thread after this handler returns.
        Dispatcher.Dispatch(async () => await CloseAsync());
    }

    private async void BtnExport_Clicked(object? sender, EventArgs e)
    {
        var page = GetHostingPage();
        // Every outcome is reported through an alert on this page, so without a page the export
        // does not start.
        if (page == null)
            return;

        try
        {
            var file = await _store.DownloadPerEinsatzPdfAsync(_einsatz.einsatz_id);
            // A null or zero-length download raises an alert and nothing is saved.
            if (file.Bytes == null || file.Bytes.Length == 0)
            {
                await page.DisplayAlert("Fehler", "Die exportierte PDF-Datei ist leer.", "OK");
                return;
            }

            using var stream = new MemoryStream(file.Bytes);
            var result = await FileSaver.Default.SaveAsync(file.FileName, stream);

            // A failed result also covers a cancelled save dialog; Exception may be null, which
            // leaves the message blank.
            if (result.IsSuccessful)
                await page.DisplayAlert("Erfolg", $"PDF gespeichert:\n{result.FilePath}", "OK");
            else
                await page.DisplayAlert("Hinweis", $"Speichern abgebrochen oder fehlgeschlagen:\n{result.Exception?.Message}", "OK");
        }
        catch (Exception ex)
        {
            await page.DisplayAlert("Fehler", $"PDF-Export fehlgeschlagen: {ex.Message}", "OK");
        }
    }
}
