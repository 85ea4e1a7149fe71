/*
 * Part of a settings popup whose result is a bool. Static helpers copy a remote-operations
 * endpoint into entry controls and check optional email, hex colour and HTTP(S) URL input. The
 * click handlers read the clicked button's CommandParameter as a key and pass it on to candidate
 * decisions, deferrals or help dialogs. Readiness help needs the readiness field to be loaded
 * first; until then those clicks do nothing.
 */
#pragma warning disable CA1416
namespace FireDB.Views.Popups;

using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using CommunityToolkit.Maui.Views;
using FireDB.PIM;
using FireDB.Shared.DTOs.Platform;
using FireDB.Shared.DTOs;
using Microsoft.Maui.Storage;

public partial class Popup_Einstellungen : Popup<bool>
{
    /// <summary>Überträgt die Daten eines Fernwartungszugangs in die Eingabefelder.</summary>
    internal static void ApplyRemoteOperationsEndpoint(RemoteOperationsEndpointDto endpoint, Entry host, Entry port, Entry user, Picker auth, Entry email, Label state, Label fingerprint)
    {
        // With no endpoint only the state label changes, so the other controls keep whatever they
        // showed before.
        if (endpoint is null)
        {
            state.Text = "Nicht eingerichtet";
            return;
        }
        host.Text = endpoint.Host;
        port.Text = endpoint.SshPort.ToString();
        user.Text = endpoint.Username;
        // Only the exact string "Password" selects index 1; any other method, null included,
        // selects index 0.
        auth.SelectedIndex = endpoint.AuthenticationMethod == "Password" ? 1 : 0;
        // Email is the only control checked for null here. Its text is blanked and only the masked
        // address appears as placeholder.
        if (email is not null)
        {
            email.Text = string.Empty;
            email.Placeholder = endpoint.EmergencyEmailMasked == null ? "Gemeinsame Notfall-E-Mail" : "Konfiguriert: " + endpoint.EmergencyEmailMasked;
        }
        // For example, a null InstalledVersion gives "<state> · Version nicht installiert".
        state.Text = TranslateOperationsState(endpoint.InstallationState) + " · Version " + (endpoint.InstalledVersion ?? "nicht installiert");
        fingerprint.Text = endpoint.HostKeyFingerprint == null ? "Serveridentität: Bestätigung erforderlich" : "Serveridentität bestätigt: " + endpoint.HostKeyFingerprint;
    }

    /// <summary>Liest eine Ganzzahl oder liefert null.</summary>
    internal static int? ParseNullableInt(string text)
    {
        // TryParse fails on null, empty, non-numeric or out-of-range text such as "99999999999",
        // and all of these give null.
        if (!int.TryParse(text, out var value))
            return null;
        return value;
    }

    /// <summary>Leer oder eine gültige E-Mail-Adresse.</summary>
    internal static bool IsValidOptionalEmail(string value)
    {
        return string.IsNullOrWhiteSpace(value) || Regex.IsMatch(value, "^[^\\s@]+@[^\\s@]+\\.[^\\s@]+$");
    }

    /// <summary>Leer oder ein Farbwert im Format #RRGGBB.</summary>
    internal static bool IsValidOptionalHexColor(string value)
    {
        // "#1a2B3c" passes, while "#abc" or "1a2b3c" fail.
        return string.IsNullOrWhiteSpace(value) || Regex.IsMatch(value, "^#[0-9A-Fa-f]{6}$");
    }

    /// <summary>Leer oder eine absolute HTTP- bzw. HTTPS-Adresse.</summary>
    internal static bool IsValidOptionalHttpUrl(string value)
    {
        // Relative paths fail TryCreate. Absolute URIs with other schemes, such as ftp, are
        // rejected by the scheme check.
        return string.IsNullOrWhiteSpace(value) || Uri.TryCreate(value, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    private async void OnDeferCandidateClicked(object sender, EventArgs e)
    {
        // If sender is not a Button or has no parameter, null reaches SetDeferralAsync despite the
        // null-forgiving operator.
        await SetDeferralAsync((sender as Button)?.CommandParameter?.ToString()!, true);
    }

    private async void OnCandidateRemoveClicked(object sender, EventArgs e)
    {
        // true marks removal; OnCandidateKeepClicked passes false to the same method.
        await DecideCandidateAsync((sender as Button)?.CommandParameter?.ToString()!, true);
    }

    private async void OnSettingsHelpClicked(object sender, EventArgs e)
    {
        var (title, message) = SettingsHelpContent.Get((sender as Button)?.CommandParameter?.ToString());
        await UiHost.DisplayAlertAsync(title, message, "Schließen");
    }

    private async void OnReadinessGateHelpClicked(object sender, EventArgs e)
    {
        if (readiness is null)
            return;
        var key = (sender as Button)?.CommandParameter?.ToString();
        // The key must match a gate in the loaded readiness data before any help is shown.
        var candidate = readiness.Gates.FirstOrDefault(x => x.Key == key);
        if (candidate is null)
        {
            // A missing gate is reported through the busy status text instead of a dialog.
            SetBusy(false, "Für diesen Prüfpunkt ist keine Beschreibung verfügbar.");
            return;
        }
        if (key == "access.owner")
        {
            await ShowCandidateDetailsAsync("Access");
        }
        else if (key == "regulatory.owner")
        {
            await ShowCandidateDetailsAsync("Regulatory");
            // Appended after the awaited call completes, so it follows whatever that call put into
            // the editor.
            ReadinessCandidateEditor.Text += "\n\nBearbeitung: PIM → Administration → Regulatorik. Nach der fachlichen Prüfung wird der hier gezeigte revisionsgebundene Stand freigegeben.";
        }
        else if (key == "privacy.owner")
        {
            await ShowCandidateDetailsAsync("Privacy");
            ReadinessCandidateEditor.Text += "\n\nBearbeitung: Einstellungen → Datenschutz & Zugriffsprüfung.";
        }
        else if (key == "dev.owner")
        {
            await ShowCandidateDetailsAsync("DevDisposition");
        }
        else
        {
            // Only these three installation keys get the pointer to the settings section; every
            // other key is described as derived from server state.
            string detail = key is "monitoring.installation" or "backup.installation" or "backup.local"
                ? "\n\nBearbeitung: Einstellungen → Betrieb & Ausfallsicherheit. Dort kann der technische Nachweis eingerichtet und geprüft werden."
                : "\n\nDieser Nachweis wird automatisch aus dem aktuellen Serverzustand ermittelt.";
            await ShowReadinessHelpAsync(candidate.Label, $"Status: {ReadinessStatus(candidate.Status)}\n\n{candidate.Summary}{detail}");
        }
    }

    private async void OnCandidateKeepClicked(object sender, EventArgs e)
    {
        await DecideCandidateAsync((sender as Button)?.CommandParameter?.ToString()!, false);
    }

    private async void OnUndeferCandidateClicked(object sender, EventArgs e)
    {
        // false lifts a deferral that OnDeferCandidateClicked set with true.
        await SetDeferralAsync((sender as Button)?.CommandParameter?.ToString()!, false);
    }
}
#pragma warning restore CA1416
