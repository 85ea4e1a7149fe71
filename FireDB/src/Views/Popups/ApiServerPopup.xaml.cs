/*
 * Lets the user edit the API base URL and the workstation id, checking both before saving them
 * through AppConfig. On submit, the URL is trimmed and normalized and the id is validated. Both
 * values are then saved, the optional callback runs, the popup closes, and a confirmation alert
 * appears on the hosting page. Validation failures and caught exceptions are shown inline in
 * ErrorLabel instead of closing the popup.
 */
using System;
using CommunityToolkit.Maui.Views;
using FireDB.Config;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;

namespace FireDB.Views.Popups
{
    public partial class ApiServerPopup : Popup
    {
        /// <summary>
        /// Optional hook run after both values are saved and before the popup closes; when null,
        /// saving only persists.
        /// </summary>
        private readonly Action? _onSaved;

        public ApiServerPopup(Action? onSaved = null)
        {
            InitializeComponent();
            _onSaved = onSaved;

            // aktuelle Werte vorausfüllen
            UrlEntry.Text = AppConfig.GetApiBaseUrl();
            WorkstationEntry.Text = AppConfig.GetWorkstationId();
        }

        /// <summary>
        /// Async void event handler, so the catch block is what stops an exception thrown here from
        /// escaping into the UI event loop.
        /// </summary>
        private async void OnSubmitClicked(object? sender, EventArgs e)
        {
            try
            {
                // Clears any error from a previous attempt so a retry doesn't keep showing an old
                // message.
                ErrorLabel.IsVisible = false;

                var input = (UrlEntry.Text ?? string.Empty).Trim();
                if (!TryNormalizeUrl(input, out var normalizedUrl, out var why))
                {
                    ShowError(why ?? "Ungültige URL.");
                    return;
                }

                var wsText = (WorkstationEntry.Text ?? string.Empty).Trim();
                if (!AppConfig.IsValidWorkstationId(wsText))
                {
                    ShowError("WorkstationId ungültig. Erlaubt sind A–Z, a–z, 0–9, '-' und '_', Länge 3–32.");
                    return;
                }

                // Persistieren
                AppConfig.SetApiBaseUrl(normalizedUrl);
                // Nothing is saved until both values pass validation, so a bad workstation id
                // never leaves a new URL half-saved.
                AppConfig.SetWorkstationId(wsText);

                // Callback → z. B. WebSocket neu verbinden
                _onSaved?.Invoke();

                // The popup is closed before the confirmation so the alert is shown by the hosting
                // page, not over the popup.
                await CloseAsync();

                var page = GetHostingPage();
                if (page is not null)
                {
                    // After the awaited close, this may no longer be on the UI thread, so the
                    // alert is dispatched there when required.
                    if (page.Dispatcher.IsDispatchRequired)
                    {
                        await page.Dispatcher.DispatchAsync(() =>
                            page.DisplayAlert(
                                "Gespeichert",
                                $"Neue API-URL:\n{normalizedUrl}\nWorkstationId:\n{wsText}\n\n" +
                                $"Hinweis: Neue Verbindungen verwenden die Werte sofort. Läuft bereits ein WebSocket, bitte neu verbinden.",
                                "OK"));
                    }
                    else
                    {
                        await page.DisplayAlert(
                            "Gespeichert",
                            $"Neue API-URL:\n{normalizedUrl}\nWorkstationId:\n{wsText}\n\n" +
                            $"Hinweis: Neue Verbindungen verwenden die Werte sofort. Läuft bereits ein WebSocket, bitte neu verbinden.",
                            "OK");
                    }
                }
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
        }

        private async void OnCancelClicked(object? sender, EventArgs e)
        {
            await CloseAsync();
        }

        private void ShowError(string msg)
        {
            ErrorLabel.Text = msg;
            ErrorLabel.IsVisible = true;
        }

        /// <summary>
        /// On failure, normalized stays empty and error holds a German message for ShowError; on
        /// success, error stays null.
        /// </summary>
        private static bool TryNormalizeUrl(string input, out string normalized, out string? error)
        {
            normalized = string.Empty;
            error = null;

            if (string.IsNullOrWhiteSpace(input))
            {
                error = "Bitte eine URL eingeben.";
                return false;
            }

            // Automatisch http:// anhängen, wenn kein Schema angegeben ist
            if (!input.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !input.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                input = "http://" + input;
            }

            if (!Uri.TryCreate(input, UriKind.Absolute, out var uri))
            {
                error = "Die Adresse ist keine gültige URL.";
                return false;
            }

            // Checks the scheme of the parsed Uri itself, not just the text prefix tested above.
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                error = "Nur http oder https sind erlaubt.";
                return false;
            }

            // Gib die saubere Base-URL zurück – ohne trailing slash
            normalized = uri.AbsoluteUri.TrimEnd('/');
            return true;
        }

        private Page? GetHostingPage()
        {
            // May return null, in which case the submit handler skips the confirmation alert.
            return UiHost.GetHostPage(this);
        }
    }
}
