/*
 * Loads, edits, saves and deletes two text values kept in AppInfoStore under the keys
 * "wehr.label1" and "wehr.label2". When the view loads, one prefix query fills both editors. Each
 * button passes its key, and its editor's text or the editor itself, to a shared save or delete
 * routine. All progress and errors go to StatusLabel, and exceptions are caught there instead of
 * being raised.
 */
using FireDB.Helpers;
using FireDB.Services;
using Microsoft.Maui.Controls;
using System;
using System.Threading.Tasks;

namespace FireDB.Views;

public partial class View_WehrInfo : ContentView
{
    private readonly MainPage _mainPage;
    private readonly AppInfoStore _appInfo;

    /// <summary>
    /// Both keys must begin with "wehr." or the prefix query in InitAsync will not return them.
    /// </summary>
    private const string KeyWehr1 = "wehr.label1";
    private const string KeyWehr2 = "wehr.label2";

    public View_WehrInfo(MainPage mainPage)
    {
        InitializeComponent();
        _mainPage = mainPage;
        _appInfo = ServiceHelper.GetRequiredService<AppInfoStore>();

        // Values are fetched when Loaded fires, not in the constructor; InitAsync catches its own
        // exceptions, so none escape this async lambda.
        Loaded += async (_, __) => await InitAsync();
    }

    private async Task InitAsync()
    {
        try
        {
            StatusLabel.Text = "Lade aktuelle Werte…";

            // Alle "wehr.*" Keys holen
            var map = await _appInfo.GetByPrefixAsync("wehr.");
            // A key with no stored entry leaves its editor empty instead of null.
            EditorWehr1.Text = map.TryGetValue(KeyWehr1, out var v1) ? v1 : "";
            EditorWehr2.Text = map.TryGetValue(KeyWehr2, out var v2) ? v2 : "";

            StatusLabel.Text = "";
        }
        catch (Exception ex)
        {
            StatusLabel.Text = $"Fehler beim Laden {ex.Message}";
        }
    }

    /// <summary>
    /// These async void handlers depend on SubmitAsync and DeleteAsync catching every exception.
    /// </summary>
    private async void BtnSubmitWehr1_Clicked(object sender, EventArgs e)
        => await SubmitAsync(KeyWehr1, EditorWehr1.Text);

    private async void BtnSubmitWehr2_Clicked(object sender, EventArgs e)
        => await SubmitAsync(KeyWehr2, EditorWehr2.Text);

    private async void BtnDeleteWehr1_Clicked(object sender, EventArgs e)
        => await DeleteAsync(KeyWehr1, EditorWehr1);

    private async void BtnDeleteWehr2_Clicked(object sender, EventArgs e)
        => await DeleteAsync(KeyWehr2, EditorWehr2);

    private async Task SubmitAsync(string key, string value)
    {
        try
        {
            StatusLabel.Text = "Sende…";
            // DELETE + POST im Service
            await _appInfo.ReplaceAsync(
                key,
                category: "admin_form",
                value: value ?? "",
                details: null
            );
            StatusLabel.Text = "Gespeichert";
        }
        catch (Exception ex)
        {
            StatusLabel.Text = $"Speichern fehlgeschlagen {ex.Message}";
        }
    }

    private async Task DeleteAsync(string key, Microsoft.Maui.Controls.Editor editor)
    {
        try
        {
            StatusLabel.Text = "Lösche…";
            var deleted = await _appInfo.DeleteAsync(key);
            // The editor is cleared even when nothing was deleted; only the status text shows the
            // difference.
            editor.Text = "";
            StatusLabel.Text = deleted ? "Gelöscht" : "Kein Eintrag vorhanden (nichts zu löschen).";
        }
        catch (Exception ex)
        {
            StatusLabel.Text = $"Löschen fehlgeschlagen {ex.Message}";
        }
    }
}
