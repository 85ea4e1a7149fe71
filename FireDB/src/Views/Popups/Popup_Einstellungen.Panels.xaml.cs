using CommunityToolkit.Maui.Views;
using FireDB.PIM;
using FireDB.Shared.DTOs.Platform;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls;

namespace FireDB.Views.Popups;

public partial class Popup_Einstellungen : Popup<bool>
{
    private async Task DecideCandidateAsync(string key, bool approve)
    {
        // Unknown keys or a readiness snapshot that is not loaded yet end silently, since no
        // candidate revision or hash exists to bind a decision to.
        if (readiness is null || key is null ||
            !readiness.Candidates.TryGetValue(key, out var candidate)) return;
        // An owner role is required for both approval and return; without it the decision would
        // have no accountable party.
        if (string.IsNullOrWhiteSpace(DecisionOwnerRoleEntry.Text))
        {
            SetBusy(false, "Bitte zuerst die verantwortliche Stelle oder Funktion eintragen.");
            return;
        }
        // Only a return for revision needs a comment; an approval may be saved without one.
        if (!approve && string.IsNullOrWhiteSpace(DecisionCommentEditor.Text))
        {
            SetBusy(false, "Bitte begründen Sie, was überarbeitet werden muss.");
            return;
        }
        var action = approve ? "für die spätere Produktivsetzung freigegeben" : "zur Überarbeitung zurückgegeben";
        var confirmed = await UiHost.DisplayAlertAsync(
            CandidateLabel(key),
            "Der aktuell angezeigte Prüfinhalt wird " + action + ". Es wird dabei nichts angewendet, veröffentlicht, deaktiviert oder gelöscht.",
            "Entscheidung speichern", "Abbrechen");
        if (!confirmed) return;

        try
        {
            SetBusy(true, "Fachliche Entscheidung wird gespeichert …");
            // Null when no decision exists yet for this key; the update then carries no previous
            // revision.
            var previous = readiness.OwnerDecisions.FirstOrDefault(x => x.DecisionKey == key);
            // The candidate's Revision and Sha256 bind the decision to the exact content shown,
            // and the previous decision's revision is sent along, so the server can reject a
            // decision made against content or a decision that changed in the meantime.
            readiness = await apiClient.DecideProductionReadinessAsync(key,
                new ProductionReadinessDecisionUpdateDto(
                    approve ? "OwnerApproved" : "ReturnedForRevision",
                    candidate.Revision, candidate.Sha256, DecisionOwnerRoleEntry.Text,
                    previous?.Revision, DecisionCommentEditor.Text));
            // The server returns the full readiness state, so the checklist is rebuilt from it
            // rather than patched locally.
            PopulateReadiness();
            SetBusy(false, "Entscheidung gespeichert und in der Checkliste aktualisiert. Production bleibt deaktiviert.");
        }
        catch (Exception ex) { SetBusy(false, "Entscheidung konnte nicht gespeichert werden: " + ex.Message); }
    }

    /// <summary>
    /// The button's CommandParameter carries the candidate key; a missing or non-string parameter
    /// becomes null and is ignored by DecideCandidateAsync.
    /// </summary>
    private async void ReadinessGateClicked(object sender, EventArgs e)
        => await DecideCandidateAsync((sender as Microsoft.Maui.Controls.Button)?.CommandParameter as string, true);

    private async void AcceptDeferralClicked(object sender, EventArgs e)
        => await SetDeferralAsync((sender as Microsoft.Maui.Controls.Button)?.CommandParameter as string, true);

    private async void RevokeDeferralClicked(object sender, EventArgs e)
        => await SetDeferralAsync((sender as Microsoft.Maui.Controls.Button)?.CommandParameter as string, false);

    /// <summary>
    /// Records or revokes a deliberate deferral of an operational risk, bound to both the candidate
    /// revision and hash and the overall readiness revision.
    /// </summary>
    private async Task SetDeferralAsync(string? key, bool accepted)
    {
        if (readiness is null || key is null || !readiness.Candidates.TryGetValue(key, out var candidate)) return;
        // Any key other than "Monitoring" gets the backup text, so this message only fits those
        // two candidates.
        var reason = key == "Monitoring"
            ? "Ein vollständiger Serverausfall wird nicht automatisch durch ein unabhängiges System erkannt."
            : "Es existiert kein zusätzlicher Sicherungssatz in einem unabhängigen Ausfallbereich.";
        var confirmedText = accepted ? "Zurückstellung bestätigen" : "Zurückstellung aufheben";
        var confirmed = await UiHost.DisplayAlertAsync(confirmedText,
            reason + "\n\nDie Produktfunktion bleibt verfügbar. Production wird nicht aktiviert.",
            confirmedText, "Abbrechen");
        if (!confirmed) return;
        try
        {
            SetBusy(true, "Betriebsentscheidung wird revisionsgebunden gespeichert …");
            readiness = await apiClient.SetOperationalDeferralAsync(key,
                new OperationalDeferralUpdateDto(accepted, candidate.Revision, candidate.Sha256,
                readiness.Revision, DeferralCommentEditor.Text));
            PopulateReadiness();
            SetBusy(false, accepted
                ? "Bewusste Zurückstellung wurde protokolliert."
                : "Zurückstellung wurde aufgehoben; die fehlende Installation ist wieder ein Blocker.");
        }
        catch (Exception ex) { SetBusy(false, ex.Message); }
    }

    private void PopulateLicense(PlatformLicenseStatusDto value)
    {
        LicenseEnforcementPicker.SelectedItem = value.EnforcementMode;
        // Any mode other than "Disabled" or "Observe", including unknown values, is shown as
        // active enforcement.
        LicenseEnforcementHintLabel.Text = value.EnforcementMode switch
        {
            "Disabled" => "Durchsetzung deaktiviert; alle Funktionen bleiben verfügbar.",
            "Observe" => "Beobachtung ohne Funktionssperre.",
            _ => "Erzwingung aktiv; serverseitige Feature-Guards sind maßgeblich."
        };
        LicenseStateLabel.Text =
            $"Status: {value.ValidationStatus} · authentisch: {(value.SignatureValid ? "Ja" : "Nein")}" +
            $"\nInstallation-ID: {value.InstallationId}";
        // Validity start prints empty when missing; a missing end date reads as unlimited.
        LicenseDetailsLabel.Text = value.LicenseConfigured
            ? $"Kunde: {value.CustomerName ?? "–"} ({value.CustomerId ?? "–"})" +
              $"\nTyp: {value.LicenseType ?? "–"} · Lizenz-ID: {value.LicenseId ?? "–"}" +
              $"\nGültig: {value.ValidFromUtc?.LocalDateTime:g} bis {(value.ValidUntilUtc.HasValue ? value.ValidUntilUtc.Value.LocalDateTime.ToString("g") : "unbefristet")}" +
              $"\nFeatures: {(value.Features.Count == 0 ? "keine" : string.Join(", ", value.Features))}"
            : "Keine signierte FireDB-Lizenz installiert.";
        OverviewInstallationId.Text = "Installation-ID: " + value.InstallationId;
        // Overview and support texts also show license data, so they are refreshed whenever the
        // license status changes.
        PopulateOverview();
        PopulateSupport();
    }

    private void PopulateOverview()
    {
        if (settings is null) return;
        // The fire department name takes precedence over the organisation display name for the
        // headline.
        OverviewOrganizationLabel.Text = settings.General.FireDepartmentName ?? settings.General.OrganizationDisplayName ?? "FireDB-Installation";
        // Without loaded organisation data the state is judged only from whether a display name
        // was entered.
        OverviewOrganizationState.Text = organization is null
            ? (string.IsNullOrWhiteSpace(settings.General.OrganizationDisplayName) ? "Noch unvollständig" : "Konfiguriert")
            : organization.InstallationMode == "SingleStation" ? "Einzelne Feuerwache" : $"Stadtfeuerwehr · {organization.Units.Count} Ortsfeuerwehren";
        OverviewPlatformState.Text = string.IsNullOrWhiteSpace(settings.PlatformAddress.PublicBaseUrl) ? "Nicht konfiguriert" : "Adresse konfiguriert";
        // Mail counts as configured only with both a mailbox address and a stored password.
        OverviewMailState.Text = !string.IsNullOrWhiteSpace(settings.Mail.MailboxAddress) && settings.Mail.HasPassword ? "Konfiguriert" : "Unvollständig";
        OverviewBrandingState.Text = settings.BrandingAssets.Count == 0 ? "FireDB-Standard" : $"{settings.BrandingAssets.Count} Asset(s)";
        OverviewLicenseState.Text = licenseStatus is null ? "Status nicht verfügbar"
            : licenseStatus.ValidationStatus + " · " + licenseStatus.EnforcementMode;
    }

    private void PopulateOrganization()
    {
        if (organization is null) return;
        OrganizationModeLabel.Text = organization.InstallationMode == "SingleStation"
            ? "Einzelne Feuerwache / Ortsfeuerwehr"
            : $"Stadtfeuerwehr mit {organization.Units.Count} Feuerwachen / Ortsfeuerwehren";
        OrganizationUnitsLabel.Text = organization.Units.Count == 0
            ? "Keine Ortswehr-Stammdaten vorhanden."
            : "Ortsfeuerwehren: " + string.Join(", ", organization.Units.Select(x => x.DisplayName));
        // The role list is rebuilt from scratch on every refresh, so old rows and their click
        // handlers are dropped with the cleared children.
        CityResponsibilitiesHost.Children.Clear();
        foreach (var role in organization.AvailableCityRoles)
        {
            // Only the first responsibility per role is shown; a role without one shows the
            // unassigned state.
            var assigned = organization.Responsibilities.FirstOrDefault(x => x.ResponsibilityType == role.RoleId);
            var member = new Microsoft.Maui.Controls.Label
            {
                Text = assigned is null ? "Nicht hinterlegt"
                    : assigned.Member.DisplayName + (assigned.Member.IsActive ? string.Empty : " – nicht mehr aktiv"),
                TextColor = assigned?.Member.IsActive == false ? Color.FromArgb("#92400E") : Color.FromArgb("#111827"),
                FontAttributes = assigned is null ? FontAttributes.None : FontAttributes.Bold
            };
            var detail = new Microsoft.Maui.Controls.Label
            {
                Text = assigned is null ? "Optionale stadtweite Funktion" : string.Join(" · ", new[]
                {
                    assigned.Member.OrganizationLabel,
                    assigned.Member.PersonalNumber is null ? null : "Personal-Nr. " + assigned.Member.PersonalNumber
                }.Where(x => !string.IsNullOrWhiteSpace(x))),
                FontSize = 11,
                TextColor = Color.FromArgb("#5F6B7A")
            };
            var select = new Microsoft.Maui.Controls.Button
            {
                Text = assigned is null ? "Mitglied auswählen" : "Ändern",
                CommandParameter = role.RoleId
            };
            select.Clicked += SelectLogo_Clicked;
            var remove = new Microsoft.Maui.Controls.Button
            {
                Text = "Entfernen", CommandParameter = role.RoleId, IsVisible = assigned is not null,
                BackgroundColor = Color.FromArgb("#7A2525"), TextColor = Colors.White
            };
            remove.Clicked += RemoveResponsibilityClicked;
            var grid = new Microsoft.Maui.Controls.Grid
            {
                ColumnDefinitions = { new(GridLength.Star), new(GridLength.Auto), new(GridLength.Auto) },
                ColumnSpacing = 8
            };
            grid.Add(new Microsoft.Maui.Controls.VerticalStackLayout
            {
                Children =
                {
                    new Microsoft.Maui.Controls.Label { Text = role.DisplayName, FontAttributes = FontAttributes.Bold, TextColor = Color.FromArgb("#111827") },
                    member, detail
                }
            }, 0, 0);
            grid.Add(select, 1, 0);
            grid.Add(remove, 2, 0);
            CityResponsibilitiesHost.Children.Add(new Microsoft.Maui.Controls.Border
            {
                Style = Application.Current?.Resources["QuavivelWorkAreaBorder"] as Style,
                Padding = 10,
                Content = grid
            });
        }
    }

#if SECOND_COPY
    private async void SelectResponsibilityClicked(object? sender, EventArgs e)
    {
        if (sender is not Microsoft.Maui.Controls.Button { CommandParameter: string roleType } || organization is null) return;
        // First throws if the role id is no longer among the available roles; this runs before the
        // try block.
        var role = organization.AvailableCityRoles.First(x => x.RoleId == roleType);
        var member = await UiHost.ShowPopupAsync(new MitarbeiterWahlPopup(
            apiClient,
            $"Zuständigkeit auswählen – {role.DisplayName}", null, organization),
            new Microsoft.Maui.Controls.Rect(200, 100, 700, 700)) as Mitarbeiter;
        if (member is null) return;
        try
        {
            await organizationApiClient.SetResponsibilityAsync(roleType, member);
            // The organisation is reloaded from the server after the change instead of being
            // updated locally, so the display matches the stored state.
            organization = await organizationApiClient.GetAsync();
            PopulateOrganization();
            PopulateOverview();
            StatusLabel.Text = role.DisplayName + ": " + member.Vorname + " " + member.Name.TrimEnd()
                               + " wurde gesetzt.";
        }
        catch (Exception ex)
        {
            StatusLabel.Text = ex.Message;
        }
    }

#endif

    private async void RemoveResponsibilityClicked(object? sender, EventArgs e)
    {
        if (sender is not Microsoft.Maui.Controls.Button { CommandParameter: string roleType }
            || organization is null) return;
        // As in selection, First throws before the try block when the role id is unknown.
        var role = organization.AvailableCityRoles.First(x => x.RoleId == roleType);
        var confirmed = await UiHost.DisplayAlertAsync("Zuständigkeit entfernen",
            "Soll " + role.DisplayName + " wirklich entfernt werden?",
            "Entfernen", "Abbrechen");
        if (!confirmed) return;
        try { await organizationApiClient.RemoveResponsibilityAsync(roleType); organization = await organizationApiClient.GetAsync(); PopulateOrganization(); PopulateOverview(); StatusLabel.Text = role.DisplayName + " wurde entfernt."; }
        catch (Exception ex) { StatusLabel.Text = ex.Message; }
    }

    private void PopulateSupport()
    {
        if (settings is null) return;
        var version = AppInfo.Current.VersionString;
        var build = AppInfo.Current.BuildString;
        SupportDetailsLabel.Text =
            $"Produkt: FireDB\nDesktop: {version} (Build {build})\nServer: {supportInformation?.ServerVersion ?? "nicht verfügbar"}" +
            $"\nInstallation-ID: {licenseStatus?.InstallationId ?? supportInformation?.InstallationId ?? "nicht verfügbar"}" +
            $"\nÖffentliche Adresse: {settings.PlatformAddress.PublicBaseUrl ?? "nicht konfiguriert"}" +
            $"\nLizenzstatus: {licenseStatus?.ValidationStatus ?? "nicht verfügbar"}" +
            $"\nSettings-Revision: {settings.SettingsRevision}" +
            $"\nSettings-Schema: {supportInformation?.SettingsSchemaVersion.ToString() ?? "nicht verfügbar"}";
    }

    private PlatformSettingsUpdateDto BuildUpdate()
    {
        // BuildUpdate needs the loaded settings for the mail credential flags and the settings
        // revision.
        if (settings is null) throw new InvalidOperationException("Einstellungen sind noch nicht geladen.");
        var general = new PlatformGeneralSettingsDto(
            OrganizationNameEntry.Text,
            OrganizationShortNameEntry.Text,
            MunicipalityEntry.Text,
            OrganizationTypePicker.SelectedItem?.ToString(),
            FireDepartmentNameEntry.Text,
            LocalUnitNameEntry.Text,
            StreetEntry.Text,
            HouseNumberEntry.Text,
            PostalCodeEntry.Text,
            CityEntry.Text,
            OrganizationPhoneEntry.Text,
            OrganizationEmailEntry.Text,
            OrganizationWebsiteEntry.Text,
            ResponsibleNameEntry.Text,
            ResponsibleEmailEntry.Text,
            ResponsiblePhoneEntry.Text,
            ResponsibleRoleEntry.Text);
        var mail = new PlatformMailSettingsDto(
            MailboxEntry.Text,
            MailDisplayNameEntry.Text,
            MailUsernameEntry.Text,
            SmtpHostEntry.Text,
            ParseNullableInt(SmtpPortEntry.Text),
            SmtpSecurityPicker.SelectedItem?.ToString(),
            ImapHostEntry.Text,
            ParseNullableInt(ImapPortEntry.Text),
            ImapSecurityPicker.SelectedItem?.ToString(),
            settings.Mail.HasPassword,
            settings.Mail.CredentialUpdatedAtUtc);
        var document = new PlatformDocumentSettingsDto(
            UseOrganizationLogoSwitch.IsToggled,
            UsePrintLogoSwitch.IsToggled,
            DocumentOrganizationNameEntry.Text,
            DocumentFooterEditor.Text,
            DocumentShowAddressSwitch.IsToggled,
            DocumentShowPhoneSwitch.IsToggled,
            DocumentShowEmailSwitch.IsToggled,
            DocumentShowWebsiteSwitch.IsToggled);
        return new PlatformSettingsUpdateDto(
            general,
            new PlatformAddressDto(PublicBaseUrlEntry.Text, "Europe/Berlin"),
            mail,
            document,
            new PlatformAppearanceSettingsDto(PrimaryAccentEntry.Text, SecondaryAccentEntry.Text),
            settings.SettingsRevision);
    }

    private IReadOnlyList<string> ValidateInput()
    {
        var errors = new List<string>();
        // All checks run and collect messages, so the user sees every problem at once rather than
        // the first only.
        if (!IsValidOptionalEmail(OrganizationEmailEntry.Text)) errors.Add("Die Organisations-E-Mail-Adresse ist ungültig.");
        if (!IsValidOptionalEmail(ResponsibleEmailEntry.Text)) errors.Add("Die Kontakt-E-Mail-Adresse ist ungültig.");
        if (!IsValidOptionalHttpUrl(OrganizationWebsiteEntry.Text)) errors.Add("Die Website benötigt eine absolute HTTP- oder HTTPS-Adresse.");
        if (!IsValidOptionalHttpUrl(PublicBaseUrlEntry.Text)) errors.Add("Die Plattformadresse benötigt eine absolute HTTP- oder HTTPS-Adresse.");
        if (!IsValidOptionalHexColor(PrimaryAccentEntry.Text) || !IsValidOptionalHexColor(SecondaryAccentEntry.Text))
            errors.Add("Akzentfarben müssen als #RRGGBB angegeben werden.");
        // A null footer counts as length zero and passes.
        if ((DocumentFooterEditor.Text?.Length ?? 0) > 500) errors.Add("Die Dokumentfußzeile darf höchstens 500 Zeichen enthalten.");
        return errors;
    }

    private async void SaveSettingsClicked(object sender, EventArgs e)
    {
        // Validation runs before BuildUpdate, so invalid input never reaches the server.
        var errors = ValidateInput();
        if (errors.Count > 0) { StatusLabel.Text = "Bitte prüfen:\n• " + string.Join("\n• ", errors); return; }
        try
        {
            SetBusy(true, "Einstellungen werden gespeichert …");
            settings = await apiClient.UpdateSettingsAsync(BuildUpdate());
            // The password is only sent when one was typed, so an empty field keeps the stored
            // password; the field is cleared after success so it is not sent again.
            if (!string.IsNullOrWhiteSpace(MailPasswordEntry.Text))
            {
                settings = await apiClient.SetMailPasswordAsync(MailPasswordEntry.Text);
                MailPasswordEntry.Text = string.Empty;
            }
            // Populate runs with the settings from the last server response, which after a
            // password change is the later of the two.
            Populate(settings);
            SetBusy(false, "Einstellungen wurden installationsweit gespeichert.");
        }
        catch (HttpRequestException ex) when (ex.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            SetBusy(false, "Die Einstellungen wurden zwischenzeitlich von einem anderen Administrator geändert. Bitte neu laden.");
        }
        catch (Exception ex) { SetBusy(false, ex.Message); }
    }

    private async Task LoadBrandingAsync()
    {
        if (settings is null) return;
        var path = await brandingService.GetLogoPathAsync(false);
        // Without a stored logo path the bundled banner image is shown.
        LogoPreview.Source = string.IsNullOrWhiteSpace(path) ? "fw_banner_klein.png" : ImageSource.FromFile(path);
        AppearanceLogoPreview.Source = LogoPreview.Source;
        await SetAssetUiAsync("organization_header", HeaderPreview, HeaderMetadataLabel);
        // The primary logo only gets metadata here because its preview was already set from the
        // logo path above.
        SetMetadata("organization_logo_primary", LogoMetadataLabel);
        await SetAssetUiAsync("organization_logo_print", PrintLogoPreview, PrintLogoMetadataLabel);
    }

    /// <summary>
    /// Errors while loading one asset only mark its own label, so the remaining assets still load.
    /// </summary>
    private async Task SetAssetUiAsync(string type, Microsoft.Maui.Controls.Image preview, Microsoft.Maui.Controls.Label metadataLabel)
    {
        try
        {
            await LoadAssetAsync(type, preview, metadataLabel);
        }
        catch { metadataLabel.Text = "Branding konnte nicht geladen werden."; }
    }

    private void SetMetadata(string type, Microsoft.Maui.Controls.Label label)
    {
        var asset = settings?.BrandingAssets.FirstOrDefault(x => x.AssetType == type);
        label.Text = asset is null ? "Nicht konfiguriert" : Metadata(asset);
    }

    private static string Metadata(PlatformAssetDto a)
        => $"{a.OriginalFileName} · {a.ContentType} · {a.Width} × {a.Height} px · {FormatBytes(a.SizeBytes)} · {a.UpdatedAtUtc.LocalDateTime:g}";
}
