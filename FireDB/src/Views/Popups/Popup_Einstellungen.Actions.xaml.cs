/*
 * Handles user actions in a settings popup with many panels: branding image upload and removal,
 * the mail password, license install, enforcement and removal, the device code, appearance
 * preview, the public base address, support copying and closing. Event handlers run as async void.
 * Most of them catch exceptions and put the message in StatusLabel. They call apiClient, and after
 * a change that touches server state they usually call LoadAsync so the form shows current data.
 * The loading flag, settings and licenseStatus are shared with the rest of the partial class. They
 * decide whether previews update, whether closing asks first, and which settings revision goes
 * into an enforcement update.
 */
using CommunityToolkit.Maui.Views;
using FireDB.Client.Api;
using FireDB.Helpers;
using FireDB.Services;
using FireDB.Services.Platform;
using FireDB.Shared.DTOs.Platform;

namespace FireDB.Views.Popups;

public partial class Popup_Einstellungen : Popup<bool>
{
    /// <summary>
    /// Lets the user pick a branding image, uploads it under the given asset type, then reloads the
    /// form. If the picker is cancelled it returns early, before anything is sent. The picker
    /// filter only lists WinUI, so no other platform has its file types narrowed.
    /// </summary>
    private async Task UploadAssetAsync(string type)
    {
        var file = await FilePicker.Default.PickAsync(new PickOptions
        {
            PickerTitle = "Brandingbild auswählen",
            FileTypes = new Microsoft.Maui.Storage.FilePickerFileType(new Dictionary<Microsoft.Maui.Devices.DevicePlatform, IEnumerable<string>>
            {
                [Microsoft.Maui.Devices.DevicePlatform.WinUI] = [".png", ".jpg", ".jpeg", ".webp"]
            })
        });
        if (file is null)
            return;

        await using var stream = await file.OpenReadAsync();
        // The extension is lowercased so "Logo.PNG" maps to image/png. Any extension other than
        // .png or .webp, including .jpg and .jpeg, is sent as image/jpeg.
        var extension = Path.GetExtension(file.FileName).ToLowerInvariant();
        var contentType = extension switch
        {
            ".png" => "image/png",
            ".webp" => "image/webp",
            _ => "image/jpeg"
        };
        await apiClient.UploadAssetAsync(type, stream, file.FileName, contentType);
        // Only the primary logo triggers a branding refresh; header and print logo uploads just
        // reload the form.
        if (type == "organization_logo_primary")
            await brandingService.RefreshAsync();
        await LoadAsync();
        StatusLabel.Text = "Branding-Asset wurde gespeichert.";
    }

    /// <summary>
    /// Asks for confirmation before deleting. Declining returns without any API call, and the same
    /// primary-logo refresh rule as for uploads follows the delete.
    /// </summary>
    private async Task RemoveAssetAsync(string type)
    {
        if (!await UiHost.DisplayAlertAsync(
            "Branding entfernen",
            "Soll dieses Branding-Asset wirklich entfernt werden?",
            "Entfernen",
            "Abbrechen"))
        {
            return;
        }

        await apiClient.DeleteAssetAsync(type);
        if (type == "organization_logo_primary")
            await brandingService.RefreshAsync();
        await LoadAsync();
        StatusLabel.Text = "Branding-Asset wurde entfernt.";
    }

    /// <summary>
    /// Each upload and remove handler only picks the asset type string. The try/catch keeps
    /// failures from escaping an async void method and shows them in StatusLabel.
    /// </summary>
    private async void UploadHeaderClicked(object? sender, EventArgs e)
    {
        try { await UploadAssetAsync("organization_header"); }
        catch (Exception x) { StatusLabel.Text = x.Message; }
    }

    private async void UploadLogoClicked(object? sender, EventArgs e)
    {
        try { await UploadAssetAsync("organization_logo_primary"); }
        catch (Exception x) { StatusLabel.Text = x.Message; }
    }

    private async void UploadPrintLogoClicked(object? sender, EventArgs e)
    {
        try { await UploadAssetAsync("organization_logo_print"); }
        catch (Exception x) { StatusLabel.Text = x.Message; }
    }

    private async void RemoveHeaderClicked(object? sender, EventArgs e)
    {
        try { await RemoveAssetAsync("organization_header"); }
        catch (Exception x) { StatusLabel.Text = x.Message; }
    }

    private async void RemoveLogoClicked(object? sender, EventArgs e)
    {
        try { await RemoveAssetAsync("organization_logo_primary"); }
        catch (Exception x) { StatusLabel.Text = x.Message; }
    }

    private async void RemovePrintLogoClicked(object? sender, EventArgs e)
    {
        try { await RemoveAssetAsync("organization_logo_print"); }
        catch (Exception x) { StatusLabel.Text = x.Message; }
    }

    /// <summary>
    /// Runs a connection test that is handed in. The result goes to two places: target gets a
    /// timestamped line in local time, and StatusLabel gets the message through SetBusy. Passing
    /// default means the test gets a token that is never cancelled. Either path ends with the busy
    /// indicator off.
    /// </summary>
    private async Task RunTestAsync(Func<CancellationToken, Task<Shared.DTOs.Platform.ConnectionTestResultDto>> test, Label target)
    {
        try
        {
            SetBusy(true, "Verbindung wird geprüft …");
            var result = await test(default);
            target.Text = $"Letzter Test {DateTime.Now:g}: {result.Message}";
            SetBusy(false, result.Message);
        }
        catch (Exception x)
        {
            target.Text = $"Test fehlgeschlagen: {x.Message}";
            SetBusy(false, x.Message);
        }
    }

    private async void DeleteMailPasswordClicked(object? sender, EventArgs e)
    {
        // The confirmation sits outside the try, so only the delete and reload are guarded.
        if (!await UiHost.DisplayAlertAsync(
            "Zugangsdaten entfernen",
            "Das zentrale Mailkennwort wird dauerhaft entfernt. Fortfahren?",
            "Entfernen",
            "Abbrechen"))
        {
            return;
        }

        try
        {
            await apiClient.DeleteMailPasswordAsync();
            await LoadAsync();
            StatusLabel.Text = "Mailzugangsdaten wurden entfernt.";
        }
        catch (Exception x)
        {
            StatusLabel.Text = x.Message;
        }
    }

    private async void InstallLicenseClicked(object? sender, EventArgs e)
    {
        // An empty or whitespace-only editor is a no-op. The editor is cleared only after the
        // server accepts the document, so a rejected license stays available for editing.
        if (string.IsNullOrWhiteSpace(LicenseDocumentEditor.Text))
            return;
        try
        {
            // licenseStatus keeps the returned status, which later supplies SettingsRevision to
            // SaveEnforcementClicked and InstallationId to copying.
            licenseStatus = await apiClient.InstallLicenseAsync(LicenseDocumentEditor.Text);
            LicenseDocumentEditor.Text = string.Empty;
            PopulateLicense(licenseStatus);
            StatusLabel.Text = "Lizenz wurde authentifiziert und installiert.";
        }
        catch (Exception x)
        {
            StatusLabel.Text = x.Message;
        }
    }

    private async void RemoveLicenseClicked(object? sender, EventArgs e)
    {
        if (!await UiHost.DisplayAlertAsync(
            "Lizenz entfernen",
            "Soll die installierte Lizenz wirklich entfernt werden?",
            "Entfernen",
            "Abbrechen"))
        {
            return;
        }

        try
        {
            await apiClient.RemoveLicenseAsync();
            await LoadAsync();
            StatusLabel.Text = "Lizenz wurde entfernt.";
        }
        catch (Exception x)
        {
            StatusLabel.Text = x.Message;
        }
    }

    private async Task LoadDeviceAuthorizationAsync()
    {
        try
        {
            // The label text depends only on DefaultCodeActive. On failure the exception message
            // replaces the state text so the panel is not left stale.
            var status = await apiClient.GetDeviceAuthorizationAsync();
            DeviceAuthorizationStateLabel.Text = status.DefaultCodeActive
                ? "Standardcode 0000 ist aktiv."
                : "Ein individueller Gerätecode ist aktiv.";
        }
        catch (Exception exception)
        {
            DeviceAuthorizationStateLabel.Text = "Status nicht verfügbar: " + exception.Message;
        }
    }

    private async void SaveDeviceCodeClicked(object? sender, EventArgs e)
    {
        // Both entries are trimmed before checking, so " 1234 " becomes "1234" and passes the 4 to
        // 64 length rule. The length is checked before the match, so a 3-character code reports
        // the length error even when both entries agree.
        var first = DeviceCodeEntry.Text?.Trim() ?? string.Empty;
        var second = DeviceCodeRepeatEntry.Text?.Trim() ?? string.Empty;
        if (first.Length is < 4 or > 64)
        {
            StatusLabel.Text = "Der Gerätecode muss 4 bis 64 Zeichen lang sein.";
            return;
        }
        if (first != second)
        {
            StatusLabel.Text = "Die Gerätecodes stimmen nicht überein.";
            return;
        }
        try
        {
            SetBusy(true, "Gerätecode wird geändert …");
            var status = await apiClient.SetDeviceCodeAsync(first);
            // Both entries are cleared on success and on failure, so the code does not stay on
            // screen.
            DeviceCodeEntry.Text = DeviceCodeRepeatEntry.Text = string.Empty;
            DeviceAuthorizationStateLabel.Text = status.DefaultCodeActive
                ? "Standardcode 0000 ist aktiv."
                : "Ein individueller Gerätecode ist aktiv.";
            SetBusy(false, "Der Gerätecode wurde geändert. Geben Sie ihn nur an berechtigte installierende Personen weiter.");
        }
        catch (Exception exception)
        {
            DeviceCodeEntry.Text = DeviceCodeRepeatEntry.Text = string.Empty;
            SetBusy(false, exception.Message);
        }
    }

    private async void SaveEnforcementClicked(object? sender, EventArgs e)
    {
        // Needs a loaded license status for its revision and a selected picker item. Without
        // either, nothing is sent.
        if (licenseStatus is null || LicenseEnforcementPicker.SelectedItem is null)
            return;
        try
        {
            // Sends the revision from the last status held. Replacing licenseStatus with the reply
            // means the next save sends the revision the server returned.
            licenseStatus = await apiClient.UpdateLicenseEnforcementAsync(
                LicenseEnforcementPicker.SelectedItem.ToString()!,
                licenseStatus.SettingsRevision);
            PopulateLicense(licenseStatus);
            StatusLabel.Text = "Lizenzdurchsetzung wurde gespeichert.";
        }
        catch (Exception x)
        {
            StatusLabel.Text = x.Message;
        }
    }

    private async void ImportLicenseFileClicked(object? sender, EventArgs e)
    {
        try
        {
            var file = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = "FireDB-Lizenz auswählen",
                FileTypes = new Microsoft.Maui.Storage.FilePickerFileType(new Dictionary<Microsoft.Maui.Devices.DevicePlatform, IEnumerable<string>>
                {
                    [Microsoft.Maui.Devices.DevicePlatform.WinUI] = [".firedb-license", ".json", ".txt"]
                })
            });
            if (file is null)
                return;
            // The stream is read as text and only then measured. The limit is 64 * 1024 = 65536
            // characters of decoded text. Content is trimmed before it goes into the editor, and
            // installing still needs InstallLicenseClicked.
            await using var stream = await file.OpenReadAsync();
            using var reader = new StreamReader(stream);
            var text = await reader.ReadToEndAsync();
            if (text.Length > 64 * 1024)
                throw new InvalidOperationException("Die Lizenzdatei ist größer als 64 KB.");
            LicenseDocumentEditor.Text = text.Trim();
        }
        catch (Exception x)
        {
            StatusLabel.Text = x.Message;
        }
    }

    private void ResetAppearanceClicked(object? sender, EventArgs e)
    {
        // Clearing both entries makes UpdateAppearancePreview find no valid color and drop the
        // preview background.
        PrimaryAccentEntry.Text = null;
        SecondaryAccentEntry.Text = null;
        UpdateAppearancePreview();
    }

    private async void OpenFullscreenThemeClicked(object? sender, EventArgs e)
    {
        // Opens the fullscreen theme page as a modal, wrapped in a NavigationPage, on the page of
        // the first application window. The theme provider comes from the service container.
        var page = new FullscreenThemeSettingsPage(
            ServiceHelper.GetRequiredService<IFullscreenThemeProvider>(),
            apiClient,
            false,
            false);
        await Microsoft.Maui.Controls.Application.Current!.Windows[0].Page!.Navigation.PushModalAsync(new Microsoft.Maui.Controls.NavigationPage(page));
    }

    private void AppearanceChanged(object? sender, TextChangedEventArgs e)
    {
        // Changes are ignored while the loading flag is set, so filling the form does not trigger
        // preview updates.
        if (!loading)
            UpdateAppearancePreview();
    }

    private void UpdateAppearancePreview()
    {
        // A parsable color is applied to the preview button. Empty or invalid text clears the
        // local value, so the button falls back to its style or default background.
        if (Microsoft.Maui.Graphics.Color.TryParse(PrimaryAccentEntry.Text, out var color))
            AppearanceButtonPreview.BackgroundColor = color;
        else
            AppearanceButtonPreview.ClearValue(Microsoft.Maui.Controls.VisualElement.BackgroundColorProperty);
    }

    private void PublicBaseUrlChanged(object? sender, TextChangedEventArgs e) => UpdateDerivedEndpoints();

    private void UpdateDerivedEndpoints()
    {
        // Re-resolves on every keystroke. Valid input shows the API and media portal addresses
        // derived from the base address, and anything else shows a placeholder.
        DerivedEndpointsLabel.Text = Shared.Configuration.PlatformEndpointResolver.TryResolve(
            PublicBaseUrlEntry.Text,
            out var endpoints)
            ? $"FireDB API: {endpoints.ApiBaseUri}\nMedienportal: {endpoints.MediaPortalUri}"
            : "Noch keine gültige öffentliche Basisadresse.";
    }

    private async void CopyInstallationIdClicked(object? sender, EventArgs e)
    {
        // Prefers the license status ID and falls back to the support information. If both are
        // missing or blank, nothing is copied and no status appears.
        var value = licenseStatus?.InstallationId ?? supportInformation?.InstallationId;
        if (!string.IsNullOrWhiteSpace(value))
        {
            await Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.Default.SetTextAsync(value);
            StatusLabel.Text = "Installation-ID wurde kopiert.";
        }
    }

    private async void CopySupportInformationClicked(object? sender, EventArgs e)
    {
        // Rebuilds the support text first so the clipboard gets current label content rather than
        // an older rendering.
        PopulateSupport();
        await Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.Default.SetTextAsync(SupportDetailsLabel.Text ?? string.Empty);
        StatusLabel.Text = "Sanitisierte Supportinformationen wurden kopiert.";
    }

    private void ShowOverviewClicked(object sender, EventArgs e) => ShowPanel(OverviewPanel);
    private void ShowReadinessClicked(object sender, EventArgs e) => ShowPanel(ReadinessPanel);
    private void ShowOrganizationClicked(object sender, EventArgs e) => ShowPanel(OrganizationPanel);
    private void ShowBrandingClicked(object sender, EventArgs e) => ShowPanel(BrandingPanel);
    private void ShowDocumentsClicked(object sender, EventArgs e) => ShowPanel(DocumentsPanel);
    private void ShowAppearanceClicked(object sender, EventArgs e) => ShowPanel(AppearancePanel);
    private void ShowMailClicked(object sender, EventArgs e) => ShowPanel(MailPanel);
    private void ShowPlatformClicked(object sender, EventArgs e) => ShowPanel(PlatformPanel);
    /// <summary>
    /// The device authorization panel loads its status each time it is shown. The other panels only
    /// switch visibility.
    /// </summary>
    private async void ShowDeviceAuthorizationClicked(object sender, EventArgs e) { ShowPanel(DeviceAuthorizationPanel); await LoadDeviceAuthorizationAsync(); }
    private void ShowOperationsClicked(object sender, EventArgs e) => ShowPanel(OperationsPanel);
    private void ShowGovernanceClicked(object sender, EventArgs e) => ShowPanel(GovernancePanel);
    private void ShowLicenseClicked(object sender, EventArgs e) => ShowPanel(LicensePanel);
    private void ShowSupportClicked(object sender, EventArgs e) => ShowPanel(SupportPanel);

    private void ShowPanel(VisualElement panel)
    {
        // Every panel must be listed here to be hidden when another is shown. If the argument is
        // not in the list, all panels are hidden.
        VerticalStackLayout[] panels =
        [
            OverviewPanel,
            ReadinessPanel,
            OrganizationPanel,
            BrandingPanel,
            DocumentsPanel,
            AppearancePanel,
            MailPanel,
            PlatformPanel,
            OperationsPanel,
            GovernancePanel,
            DeviceAuthorizationPanel,
            LicensePanel,
            SupportPanel
        ];
        foreach (var value in panels)
            value.IsVisible = ReferenceEquals(value, panel);
    }
    private async void OpenApiServerClicked(object? sender, EventArgs e)
    {
        // The popup closes with result true before the callback runs. Without a callback, the
        // popup just closes.
        await this.CloseAsync(true);
        if (openApiServerSettingsAsync != null)
            await openApiServerSettingsAsync();
    }

    private async void CloseClicked(object? sender, EventArgs e)
    {
        // Prompts only when settings have loaded and HasUnsavedChanges finds a difference.
        // Choosing to keep editing leaves the popup open.
        if (settings != null && HasUnsavedChanges() &&
            !await UiHost.DisplayAlertAsync(
                "Ungespeicherte Änderungen",
                "Änderungen verwerfen und Control Center schließen?",
                "Verwerfen",
                "Weiter bearbeiten"))
        {
            return;
        }

        await this.CloseAsync(false);
    }

    private bool HasUnsavedChanges()
    {
        // Returns false while loading or before settings exist, because the form then does not yet
        // reflect saved values.
        if (loading || settings is null)
            return false;

        // Builds an update from the current form and compares it part by part with the saved
        // settings.
        var current = BuildUpdate();
        // For mail, the with expression copies the saved HasPassword and CredentialUpdatedAtUtc
        // into the current value, so those fields never count as changes. Any typed password text
        // counts as unsaved.
        return current.General != settings.General ||
            current.PlatformAddress != settings.PlatformAddress ||
            current.Mail with { HasPassword = settings.Mail.HasPassword, CredentialUpdatedAtUtc = settings.Mail.CredentialUpdatedAtUtc } != settings.Mail ||
            current.Documents != settings.Documents ||
            current.Appearance != settings.Appearance ||
            !string.IsNullOrWhiteSpace(MailPasswordEntry.Text);
    }

    private void SetBusy(bool busy, string status)
    {
        // The indicator's visibility and animation are set together, and the status text is
        // replaced on every call.
        BusyIndicator.IsVisible = BusyIndicator.IsRunning = busy;
        StatusLabel.Text = status;
    }

    /// <summary>
    /// Values under 1 MiB are shown as whole KB, larger ones as MB with one decimal. For example,
    /// 2048 gives "2 KB" and 1572864 gives 1.5 MB, with the decimal separator from the current
    /// culture.
    /// </summary>
    private static string FormatBytes(long value)
        => value < 1024 * 1024
            ? (value / 1024d).ToString("0") + " KB"
            : (value / 1024d / 1024d).ToString("0.0") + " MB";
}
