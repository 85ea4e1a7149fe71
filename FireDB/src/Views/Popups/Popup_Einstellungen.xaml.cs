/*
 * Drives a settings popup that loads platform configuration, license, support, organization,
 * remote operations, retention governance and readiness data from two API clients and fills the
 * form controls with it. Loading starts when the popup opens. General settings must load first; if
 * they fail, the rest is skipped, while each later data section catches its own error and writes
 * it into that section's label. Remote monitoring and backup actions save the current form values,
 * call the server, poll long-running jobs once per second, and then reload the remote-operations
 * state so the form shows what the server holds. Status text for each action goes through SetBusy.
 */
using CommunityToolkit.Maui.Storage;
using CommunityToolkit.Maui.Views;
using FireDB.Client.Api;
using FireDB.Services;
using FireDB.Shared.DTOs.Platform;
using System.Text;
using System.Text.Json;

namespace FireDB.Views.Popups;

public partial class Popup_Einstellungen : Popup<bool>
{
  /// <summary>
  /// Starts as an empty list rather than null so the index guards in RetentionPolicyChanged and
  /// SaveRetentionClicked work before governance data arrives. LoadGovernanceAsync replaces it
  /// wholesale, and picker indices map one to one onto it.
  /// </summary>
  private IReadOnlyList<PrivacyRetentionPolicyDto> privacyPolicies = Array.Empty<PrivacyRetentionPolicyDto>();
    private readonly IPlatformBrandingService brandingService;
    private readonly PlatformSettingsApiClient apiClient;
    private readonly PlatformOrganizationApiClient organizationApiClient;
    private readonly Func<Task>? openApiServerSettingsAsync;
    /// <summary>
    /// Cached copies of the last successful responses; each stays as it was, null at first, when
    /// its request fails during LoadAsync.
    /// </summary>
    private PlatformSettingsDto? settings;
    private PlatformLicenseStatusDto? licenseStatus;
    private PlatformSupportInformationDto? supportInformation;
    private OrganizationHierarchyDto? organization;
    /// <summary>
    /// RemoteValue reads the current revision and host-key fingerprint from here and sends them
    /// back on every save, so this must be refreshed after each server-side change.
    /// </summary>
    private RemoteOperationsDto? remoteOperations;
    private ProductionReadinessSummaryDto? readiness;
    /// <summary>
    /// Set while LoadAsync runs and cleared both on the early-failure return and on normal
    /// completion.
    /// </summary>
    private bool loading;
    public Popup_Einstellungen(
        IPlatformBrandingService brandingService,
        PlatformSettingsApiClient apiClient,
      PlatformOrganizationApiClient organizationApiClient,
        Func<Task>? openApiServerSettingsAsync = null)
    {
        InitializeComponent();

      // These are the literal mode strings Populate assigns through SelectedItem, so a server
      // value has to match one of them exactly to appear selected.
      SmtpSecurityPicker.ItemsSource = new[] { "None", "StartTls", "Tls" };
      ImapSecurityPicker.ItemsSource = new[] { "None", "StartTls", "Tls" };
      LicenseEnforcementPicker.ItemsSource = new[] { "Disabled", "Observe", "Enforced" };
      OrganizationTypePicker.ItemsSource = new[] {
        "FreiwilligeFeuerwehr", "Berufsfeuerwehr", "Werkfeuerwehr", "Gemeindefeuerwehr",
        "Stadtfeuerwehr", "Feuerwehrverband", "Sonstige"
      };
      // Both authentication pickers share one array: index 0 is key-based and index 1 is password,
      // which RemoteValue maps to "PrivateKey" and "Password".
      MonitoringAuthPicker.ItemsSource = BackupAuthPicker.ItemsSource = new[] { "SSH-Schlüssel", "Passwort + sudo" };
      MonitoringAuthPicker.SelectedIndex = BackupAuthPicker.SelectedIndex = 0;
      RetentionUnitPicker.ItemsSource = new[] { "Days", "Months", "Years" };
      RetentionReviewPicker.ItemsSource = new[] { "Pending", "InReview", "Approved" };
      // Index 0 is a prompt rather than a state, so the selection set just below starts with no
      // state chosen.
      PrimaryStatePicker.ItemsSource = new[] {
        "Bitte auswählen",
        "DE-BW · Baden-Württemberg", "DE-BY · Bayern", "DE-BE · Berlin", "DE-BB · Brandenburg",
        "DE-HB · Bremen", "DE-HH · Hamburg", "DE-HE · Hessen", "DE-MV · Mecklenburg-Vorpommern",
        "DE-NI · Niedersachsen", "DE-NW · Nordrhein-Westfalen", "DE-RP · Rheinland-Pfalz",
        "DE-SL · Saarland", "DE-SN · Sachsen", "DE-ST · Sachsen-Anhalt", "DE-SH · Schleswig-Holstein",
        "DE-TH · Thüringen"
      };
      PrimaryStatePicker.SelectedIndex = 0;

      // Gives every picker, including RetentionPolicyPicker whose items are filled only later, the
      // same fixed 54-unit height.
      foreach (var picker in new[]
      {
        SmtpSecurityPicker,
        ImapSecurityPicker,
        LicenseEnforcementPicker,
        OrganizationTypePicker,
        MonitoringAuthPicker,
        BackupAuthPicker,
        RetentionPolicyPicker,
        RetentionUnitPicker,
        RetentionReviewPicker,
        PrimaryStatePicker
      })
      {
        picker.HeightRequest = 54;
        picker.MinimumHeightRequest = 54;
        picker.VerticalOptions = LayoutOptions.Fill;
      }

      this.brandingService = brandingService;
      this.apiClient = apiClient;
        this.organizationApiClient = organizationApiClient;
        this.openApiServerSettingsAsync = openApiServerSettingsAsync;
      // Loading waits for the Opened event, so no API call runs during construction; the handler's
      // await is fire-and-forget, and LoadAsync wraps each request in its own try/catch.
      Opened += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Loads sections in a fixed order. General settings act as a gate; every later section is
    /// independent. For example, if the license request throws, the license labels show the error
    /// text, but support, organization, remote operations, governance and readiness still load.
    /// </summary>
    private async Task LoadAsync()
    {
      loading = true;
      SetBusy(true, "Plattform-Einstellungen werden geladen …");
      try
      {
        // A failure here returns early, skipping all later sections and the final overview
        // refresh.
        settings = await apiClient.GetSettingsAsync();
        Populate(settings);
        await LoadBrandingAsync();
        SetBusy(false, string.Empty);
      }
      catch (Exception ex)
      {
        SetBusy(false, "Einstellungen konnten nicht geladen werden: " + ex.Message);
        loading = false;
        return;
      }

      try
      {
        licenseStatus = await apiClient.GetLicenseStatusAsync();
        PopulateLicense(licenseStatus);
      }
      catch (Exception ex)
      {
        OverviewLicenseState.Text = "Status nicht verfügbar";
        LicenseStateLabel.Text = "Lizenzstatus nicht verfügbar: " + ex.Message;
      }

      try
      {
        supportInformation = await apiClient.GetSupportInformationAsync();
        PopulateSupport();
      }
      catch (Exception ex)
      {
        SupportDetailsLabel.Text = "Supportinformationen nicht verfügbar: " + ex.Message;
      }

      try
      {
        organization = await organizationApiClient.GetAsync();
        PopulateOrganization();
      }
      catch (Exception ex)
      {
        OrganizationModeLabel.Text = "Organisationsstruktur nicht verfügbar: " + ex.Message;
      }

      try
      {
        remoteOperations = await apiClient.GetRemoteOperationsAsync();
        PopulateRemoteOperations();
      }
      catch (Exception ex)
      {
        MonitoringStateLabel.Text = BackupStateLabel.Text = "Betriebsstatus nicht verfügbar: " + ex.Message;
      }

      // Governance covers both the retention policies and the access candidate. An error from
      // either lands in the access candidate label, and if the policy request fails, the candidate
      // request is never made.
      try { await LoadGovernanceAsync(); } catch (Exception ex) { AccessCandidateStateLabel.Text = "Governance-Status nicht verfügbar: " + ex.Message; }

      try
      {
        readiness = await apiClient.GetProductionReadinessAsync();
        PopulateReadiness();
      }
      catch (Exception ex)
      {
        ReadinessOverallLabel.Text = "Bereitschaftsstatus nicht verfügbar: " + ex.Message;
      }

      // Runs after all sections so the overview reflects whatever loaded; Populate has already
      // called it once with the settings alone.
      PopulateOverview();
      loading = false;
    }

    /// <summary>
    /// Copies the settings DTO into the form controls section by section, then refreshes the
    /// derived endpoint text, the appearance preview and the overview from the new values.
    /// </summary>
    private void Populate(PlatformSettingsDto value)
    {
      var general = value.General;
      OrganizationNameEntry.Text = general.OrganizationDisplayName;
      OrganizationShortNameEntry.Text = general.OrganizationShortName;
      MunicipalityEntry.Text = general.MunicipalityName;
      OrganizationTypePicker.SelectedItem = general.OrganizationType;
      FireDepartmentNameEntry.Text = general.FireDepartmentName;
      LocalUnitNameEntry.Text = general.LocalUnitName;
      StreetEntry.Text = general.Street;
      HouseNumberEntry.Text = general.HouseNumber;
      PostalCodeEntry.Text = general.PostalCode;
      CityEntry.Text = general.City;
      OrganizationPhoneEntry.Text = general.Phone;
      OrganizationEmailEntry.Text = general.Email;
      OrganizationWebsiteEntry.Text = general.Website;
      ResponsibleNameEntry.Text = general.ResponsiblePersonName;
      ResponsibleRoleEntry.Text = general.ResponsiblePersonRole;
      ResponsibleEmailEntry.Text = general.ResponsiblePersonEmail;
      ResponsiblePhoneEntry.Text = general.ResponsiblePersonPhone;
      PublicBaseUrlEntry.Text = value.PlatformAddress.PublicBaseUrl;

      MailboxEntry.Text = value.Mail.MailboxAddress;
      MailDisplayNameEntry.Text = value.Mail.DisplayName;
      MailUsernameEntry.Text = value.Mail.Username;
      SmtpHostEntry.Text = value.Mail.SmtpHost;
      // Ports are nullable; a missing port leaves the entry empty rather than showing 0.
      SmtpPortEntry.Text = value.Mail.SmtpPort?.ToString();
      ImapHostEntry.Text = value.Mail.ImapHost;
      ImapPortEntry.Text = value.Mail.ImapPort?.ToString();
      // Missing security modes fall back to StartTls for SMTP and Tls for IMAP.
      SmtpSecurityPicker.SelectedItem = value.Mail.SmtpSecurityMode ?? "StartTls";
      ImapSecurityPicker.SelectedItem = value.Mail.ImapSecurityMode ?? "Tls";
      // The password itself is never shown, only whether one exists and when it changed, in local
      // time with the general short format.
      PasswordStateLabel.Text = value.Mail.HasPassword
        ? $"Zugangsdaten vorhanden · geändert {value.Mail.CredentialUpdatedAtUtc?.LocalDateTime:g}"
        : "Keine zentralen Zugangsdaten; Deployment-Fallback kann aktiv sein.";

      UseOrganizationLogoSwitch.IsToggled = value.Documents.UseOrganizationLogoInExports;
      UsePrintLogoSwitch.IsToggled = value.Documents.UsePrintLogoInExports;
      DocumentOrganizationNameEntry.Text = value.Documents.DocumentOrganizationName;
      DocumentFooterEditor.Text = value.Documents.OrganizationFooterText;
      DocumentShowAddressSwitch.IsToggled = value.Documents.ShowAddress;
      DocumentShowPhoneSwitch.IsToggled = value.Documents.ShowPhone;
      DocumentShowEmailSwitch.IsToggled = value.Documents.ShowEmail;
      DocumentShowWebsiteSwitch.IsToggled = value.Documents.ShowWebsite;

      PrimaryAccentEntry.Text = value.Appearance.PrimaryAccentColor;
      SecondaryAccentEntry.Text = value.Appearance.SecondaryAccentColor;
      // The header falls back from fire department name to display name, and then to a fixed
      // default.
      AppearanceOrganizationLabel.Text = general.FireDepartmentName ?? general.OrganizationDisplayName ?? "FireDB Organisation";

      UpdateDerivedEndpoints();
      UpdateAppearancePreview();
      PopulateOverview();
    }

    /// <summary>
    /// Fills both endpoint sections through one helper; backup passes null in place of an email
    /// entry.
    /// </summary>
    private void PopulateRemoteOperations()
    {
      ApplyRemoteOperationsEndpoint(remoteOperations?.Monitoring, MonitoringHostEntry, MonitoringPortEntry, MonitoringUserEntry, MonitoringAuthPicker, MonitoringEmailEntry, MonitoringStateLabel, MonitoringFingerprintLabel);
      ApplyRemoteOperationsEndpoint(remoteOperations?.Backup, BackupHostEntry, BackupPortEntry, BackupUserEntry, BackupAuthPicker, null, BackupStateLabel, BackupFingerprintLabel);
    }

    /// <summary>
    /// Builds the save payload for one role from the form. Only the exact string "monitoring"
    /// selects monitoring; any other string is treated as backup. Port text that doesn't parse
    /// falls back to 22, so "abc" or an empty entry gives 22. A fingerprint argument overrides the
    /// stored host-key fingerprint, and the stored revision is echoed back.
    /// </summary>
    private RemoteOperationsUpdateDto RemoteValue(string role, string? fingerprint = null)
    {
      bool monitoring = role == "monitoring";
      var endpoint = monitoring ? remoteOperations?.Monitoring : remoteOperations?.Backup;
      var portText = monitoring ? MonitoringPortEntry.Text : BackupPortEntry.Text;
      var host = monitoring ? MonitoringHostEntry.Text ?? "" : BackupHostEntry.Text ?? "";
      var port = int.TryParse(portText, out var value) ? value : 22;
      var user = monitoring ? MonitoringUserEntry.Text ?? "" : BackupUserEntry.Text ?? "";
      // Index 1 means password authentication; index 0, or no selection (-1), means private key.
      var auth = (monitoring ? MonitoringAuthPicker.SelectedIndex : BackupAuthPicker.SelectedIndex) == 1 ? "Password" : "PrivateKey";
      var credential = monitoring ? MonitoringCredentialEntry.Text : BackupCredentialEntry.Text;
      var hostFingerprint = fingerprint ?? endpoint?.HostKeyFingerprint;
      return new RemoteOperationsUpdateDto(host, port, user, auth, credential, hostFingerprint,
        string.IsNullOrWhiteSpace(MonitoringEmailEntry.Text) ? null : MonitoringEmailEntry.Text,
        endpoint?.Revision, 60, 3, 15, 4);
    }

    /// <summary>
    /// Saves the current form first so the test runs against what the user entered. If the server
    /// asks for host-key confirmation, the user compares the fingerprint. On confirmation the
    /// payload is saved again with that fingerprint and the test repeats; on cancel nothing more is
    /// sent. On the success path the server state is reloaded and both credential entries are
    /// cleared, so typed secrets don't stay in the form.
    /// </summary>
    private async Task TestRemoteAsync(string role)
    {
      try
      {
        SetBusy(true, "Verbindung wird geprüft …");
        await apiClient.SaveRemoteOperationsAsync(role, RemoteValue(role));
        var result = await apiClient.TestRemoteOperationsAsync(role);
        if (result.FingerprintConfirmationRequired)
        {
          var confirmed = await UiHost.DisplayAlertAsync(
            "Serveridentität bestätigen",
            "Bitte vergleichen Sie den SSH-Fingerprint:\n\n" + result.Fingerprint + "\n\nNur bei Übereinstimmung bestätigen.",
            "Bestätigen", "Abbrechen");
          if (!confirmed) { SetBusy(false, "Serveridentität wurde nicht bestätigt."); return; }
          await apiClient.SaveRemoteOperationsAsync(role, RemoteValue(role, result.Fingerprint));
          // The second test result replaces the first, so its message is the one shown.
          result = await apiClient.TestRemoteOperationsAsync(role);
        }
        remoteOperations = await apiClient.GetRemoteOperationsAsync();
        PopulateRemoteOperations();
        MonitoringCredentialEntry.Text = BackupCredentialEntry.Text = string.Empty;
        SetBusy(false, result.Message);
      }
      catch (Exception ex) { SetBusy(false, ex.Message); }
    }

    /// <summary>
    /// Starts an install job (update false) or an update job (update true), waits for it, then
    /// reloads the state. Any final state other than "Succeeded", including a job still running
    /// when polling stops, is reported as a failure with its error code.
    /// </summary>
    private async Task DeployRemoteAsync(string role, bool update)
    {
      try
      {
        SetBusy(true, update ? "Remote-Dienst wird aktualisiert …" : "Remote-Dienst wird installiert …");
        var job = await WaitForJobAsync(await apiClient.DeployRemoteOperationsAsync(role, update));
        remoteOperations = await apiClient.GetRemoteOperationsAsync();
        PopulateRemoteOperations();
        SetBusy(false, job.State == "Succeeded" ? "Remote-Dienst wurde erfolgreich eingerichtet." : "Einrichtung fehlgeschlagen: " + job.ErrorCode);
      }
      catch (Exception ex) { SetBusy(false, ex.Message); }
    }

    /// <summary>
    /// These async void handlers only forward to helpers that wrap their work in try/catch, so
    /// request errors end up as status text.
    /// </summary>
    private async void TestMonitoringClicked(object sender, EventArgs e) => await TestRemoteAsync("monitoring");
    private async void TestBackupClicked(object sender, EventArgs e) => await TestRemoteAsync("backup");
    private async void DeployMonitoringClicked(object sender, EventArgs e) => await DeployRemoteAsync("monitoring", false);
    private async void DeployBackupClicked(object sender, EventArgs e) => await DeployRemoteAsync("backup", false);
    private async void UpdateMonitoringClicked(object sender, EventArgs e) => await DeployRemoteAsync("monitoring", true);
    private async void UpdateBackupClicked(object sender, EventArgs e) => await DeployRemoteAsync("backup", true);

    /// <summary>
    /// Unknown states pass through unchanged.
    /// </summary>
    private static string TranslateOperationsState(string state) => state switch
    {
      "Configured" => "Zugangsdaten gespeichert",
      "Installed" => "Installiert – Betriebsnachweis ausstehend",
      "Active" => "Aktiv",
      "Failed" => "Fehler",
      _ => state
    };

    /// <summary>
    /// The status is a dictionary of JSON elements; a missing "state" key shows "unbekannt".
    /// GetString on a non-string element throws, which lands in the catch.
    /// </summary>
    private async Task RefreshRemoteStatusAsync(string role)
    {
      try
      {
        SetBusy(true, "Remote-Status wird geprüft …");
        var status = await apiClient.GetRemoteOperationsStatusAsync(role);
        remoteOperations = await apiClient.GetRemoteOperationsAsync();
        PopulateRemoteOperations();
        var state = status.TryGetValue("state", out var value) ? value.GetString() : "unbekannt";
        SetBusy(false, (role == "monitoring" ? "Monitoring" : "Backup") + ": " + state);
      }
      catch (Exception ex) { SetBusy(false, ex.Message); }
    }

    private async void StatusMonitoringClicked(object sender, EventArgs e) => await RefreshRemoteStatusAsync("monitoring");
    private async void StatusBackupClicked(object sender, EventArgs e) => await RefreshRemoteStatusAsync("backup");

    /// <summary>
    /// Success here means only that the API call returned without an exception.
    /// </summary>
    private async void TestAlertClicked(object sender, EventArgs e)
    {
      try
      {
        SetBusy(true, "Testalarm wird vom Operations Node versendet …");
        await apiClient.SendRemoteMonitoringTestAlertAsync();
        SetBusy(false, "Der Remote Monitoring Node hat den Testalarm an den SMTP-Transport übergeben.");
      }
      catch (Exception ex) { SetBusy(false, ex.Message); }
    }

    /// <summary>
    /// Polls once per second while the job is Requested or Running, at most 120 times, about two
    /// minutes plus request time. Returns the last state seen. A job that has already finished
    /// comes back without any delay, and one still Running after 120 polls comes back Running,
    /// which callers treat as not succeeded.
    /// </summary>
    private async Task<RemoteOperationsJobDto> WaitForJobAsync(RemoteOperationsJobDto job)
    {
      for (var i = 0; i < 120 && job.State is "Requested" or "Running"; i++)
      {
        await Task.Delay(1000);
        job = await apiClient.GetRemoteOperationsJobAsync(job.JobId);
      }
      return job;
    }

    /// <summary>
    /// Only the state "Succeeded" counts as success; anything else shows the job's error code.
    /// </summary>
    private async void RunBackupClicked(object sender, EventArgs e)
    {
      try
      {
        SetBusy(true, "Sicherung wurde eingeplant …");
        var job = await WaitForJobAsync(await apiClient.RunBackupAsync());
        SetBusy(false, job.State == "Succeeded" ? "Off-host-Sicherung erfolgreich und remote bestätigt." : "Sicherung fehlgeschlagen: " + job.ErrorCode);
      }
      catch (Exception ex) { SetBusy(false, ex.Message); }
    }

    private async void RestorePointsClicked(object sender, EventArgs e)
    {
      try
      {
        var points = await apiClient.GetRestorePointsAsync();
        // Shows at most the first 20 points, each as local time, backup id and integrity.
        await UiHost.DisplayAlertAsync("Restore-Punkte", points.Count == 0 ? "Noch keine Restore-Punkte vorhanden." :
          string.Join("\n", points.Take(20).Select(x => $"{x.CompletedAtUtc.LocalDateTime:g} · {x.BackupId} · {x.Integrity}")), "Schließen");
      }
      catch (Exception ex) { SetBusy(false, ex.Message); }
    }

    /// <summary>
    /// Fetches the restore points first, then verifies the first point in the list returned by the
    /// server.
    /// </summary>
    private async void VerifyBackupClicked(object sender, EventArgs e)
    {
      try
      {
        var points = await apiClient.GetRestorePointsAsync();
        // Returns before the busy state is set, so nothing starts when the list is empty.
        if (points.Count == 0) { SetBusy(false, "Noch kein Restore-Punkt vorhanden."); return; }
        SetBusy(true, "Backup wird in einer isolierten Arbeitskopie geprüft …");
        var job = await WaitForJobAsync(await apiClient.VerifyBackupAsync(points[0].BackupId));
        SetBusy(false, job.State == "Succeeded" ? "Backup ist lesbar; Manifest, Hashes und PostgreSQL-Dump sind gültig." : "Backupprüfung fehlgeschlagen: " + job.ErrorCode);
      }
      catch (Exception ex) { SetBusy(false, ex.Message); }
    }

    private async void ExportRecoveryClicked(object sender, EventArgs e)
    {
      try
      {
        // Asks for confirmation before requesting the material; cancelling returns without any
        // server call.
        if (!await UiHost.DisplayAlertAsync("Recovery-Material exportieren", "Diese Datei ermöglicht den Zugriff auf verschlüsselte Sicherungen. Speichern Sie sie offline und getrennt vom FireDB-Server.", "Exportieren", "Abbrechen")) return;
        var material = await apiClient.ExportRecoveryMaterialAsync();
        // The content is encoded as UTF-8 into an in-memory stream for the file saver, and await
        // using disposes the stream after the save. The file name comes from the server.
        await using var stream = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(material.Content));
        var result = await CommunityToolkit.Maui.Storage.FileSaver.Default.SaveAsync(material.FileName, stream);
        // On failure the saver's exception message is shown, or a generic cancel text when there
        // is none.
        SetBusy(false, result.IsSuccessful ? "Recovery-Material wurde exportiert." : result.Exception?.Message ?? "Export abgebrochen.");
      }
      catch (Exception ex) { SetBusy(false, ex.Message); }
    }

    /// <summary>
    /// Reloads the policies and rebuilds the picker labels in the same order, so picker index i
    /// always refers to privacyPolicies[i]. Reselecting index 0 discards any earlier choice. Then
    /// it reads the access candidate and shows it as indented JSON, or a placeholder when there is
    /// none.
    /// </summary>
    private async Task LoadGovernanceAsync()
    {
      privacyPolicies = await apiClient.GetPrivacyRetentionPoliciesAsync();
      RetentionPolicyPicker.ItemsSource = privacyPolicies
        .Select(x => $"{x.PolicyKey} · Version {x.Version} · {x.OwnerReviewState}").ToList();
      // With no policies, the picker stays unselected and the index guards reject edits.
      if (privacyPolicies.Count > 0) RetentionPolicyPicker.SelectedIndex = 0;
      var status = await apiClient.GetProductionAccessCandidateAsync();
      AccessCandidateStateLabel.Text = "Status: " + status.State + " · angewendet: " + (status.Applied ? "Ja" : "Nein");
      AccessCandidateDetailsEditor.Text = status.Candidate is null ? "Noch keine Entscheidungsvorlage vorhanden." :
        JsonSerializer.Serialize(status.Candidate, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Guards against -1 and indices beyond the list. Missing keys fall back to empty text or
    /// "Days". Missing "enabled" and "legalHoldRespected" count as true, so a policy without
    /// "enabled" shows its switch on.
    /// </summary>
    private void RetentionPolicyChanged(object sender, EventArgs e)
    {
      if (RetentionPolicyPicker.SelectedIndex < 0 || RetentionPolicyPicker.SelectedIndex >= privacyPolicies.Count) return;
      var selected = privacyPolicies[RetentionPolicyPicker.SelectedIndex];
      // ToString yields the element's raw JSON text, so the number 30 appears as "30".
      RetentionValueEntry.Text = selected.Values.TryGetValue("retentionValue", out var value) ? value.ToString() : "";
      RetentionUnitPicker.SelectedItem = selected.Values.TryGetValue("retentionUnit", out value) ? value.GetString() : "Days";
      RetentionSourceEntry.Text = selected.Values.TryGetValue("source", out value) ? value.GetString() : "";
      RetentionReviewPicker.SelectedItem = selected.OwnerReviewState;
      RetentionEnabledSwitch.IsToggled = !selected.Values.TryGetValue("enabled", out value) || value.GetBoolean();
      RetentionLegalHoldSwitch.IsToggled = !selected.Values.TryGetValue("legalHoldRespected", out value) || value.GetBoolean();
    }

    /// <summary>
    /// Validates the selection and a non-negative whole number before any request: "-1" and "12.5"
    /// are rejected, "0" is accepted. After saving, governance is reloaded, which selects the first
    /// policy again.
    /// </summary>
    private async void SaveRetentionClicked(object sender, EventArgs e)
    {
      if (RetentionPolicyPicker.SelectedIndex < 0 || RetentionPolicyPicker.SelectedIndex >= privacyPolicies.Count)
      { SetBusy(false, "Bitte zuerst eine Aufbewahrungsregel auswählen."); return; }
      if (!int.TryParse(RetentionValueEntry.Text, out var value) || value < 0)
      { SetBusy(false, "Bitte eine gültige Aufbewahrungsdauer eingeben."); return; }
      try
      {
        SetBusy(true, "Neue Regelversion wird gespeichert …");
        var selected = privacyPolicies[RetentionPolicyPicker.SelectedIndex];
        // Null picker selections fall back to "Days" and "Pending".
        await apiClient.SavePrivacyRetentionPolicyAsync(new PrivacyRetentionPolicyUpdateDto(
          selected.PolicyKey, value, RetentionUnitPicker.SelectedItem?.ToString() ?? "Days", RetentionEnabledSwitch.IsToggled,
          false, true, RetentionLegalHoldSwitch.IsToggled, RetentionSourceEntry.Text, RetentionReviewPicker.SelectedItem?.ToString() ?? "Pending"));
        await LoadGovernanceAsync();
        SetBusy(false, "Die neue Aufbewahrungsregelversion wurde gespeichert. Automatisches Löschen bleibt deaktiviert.");
      }
      catch (Exception ex) { SetBusy(false, ex.Message); }
    }

    /// <summary>
    /// Maps readiness codes to labels. Two pairs of codes share a label ("Technisch bereit" and
    /// "Nicht erforderlich"), and unknown codes pass through unchanged.
    /// </summary>
    private static string ReadinessStatus(string value) => value switch
    {
      "NotConfigured" => "Nicht eingerichtet",
      "Configured" => "Konfiguriert",
      "TechnicallyVerified" => "Technisch bereit",
      "TechnicallyReady" => "Technisch bereit",
      "OwnerReviewPending" => "Fachliche Freigabe ausstehend",
      "OwnerApproved" => "Fachlich freigegeben",
      "ReturnedForRevision" => "Zur Überarbeitung zurückgegeben",
      "AcceptedDeferred" => "Bewusst zurückgestellt",
      "CutoverPending" => "Für Produktivsetzung vorgesehen",
      "Blocked" => "Gesperrt",
      "NotApplicable" => "Nicht erforderlich",
      "NotRequired" => "Nicht erforderlich",
      _ => value
    };
}
