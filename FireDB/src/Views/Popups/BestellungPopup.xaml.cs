using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls;

using FireDB.Services;
using FireDB.Models;

namespace FireDB.Views.Popups
{
    public partial class BestellungPopup : Popup
    {
        private readonly AusruestungInfoVM _vm;

        public BestellungPopup(AusruestungInfoVM vm)
        {
            InitializeComponent();

            _vm = vm;

            LblTyp.Text = vm.TitleText;
            LblBarcode.Text = vm.Barcode;
            // Empty or whitespace parts are dropped, so a missing manufacturer does not leave a
            // leading space.
            LblHerstellerModell.Text = string.Join(" ", new[] { vm.Hersteller, vm.Modell }.Where(s => !string.IsNullOrWhiteSpace(s)));
            LblGroesse.Text = vm.Groesse;

            // The lookup runs on Opened rather than in the constructor, because Resolve depends on
            // the handler's MauiContext, which is attached by then.
            Opened += async (_, __) =>
            {
                // Versuch: Kleiderwart automatisch vorauswählen/ausblenden, wenn eindeutig gefunden
                await TryPreselectKleiderwartAsync();
            };
        }

        /// <summary>
        /// -Versucht, Kleiderwart automatisch auszuwählen und das Picker-Feld auszublenden.
        /// -Ist der Kleiderwart nicht eindeutig auffindbar, bleibt die Liste sichtbar.
        /// </summary>
        private async Task TryPreselectKleiderwartAsync()
        {
            try
            {
                // Lookup failures return null instead of throwing; a missing store leaves the
                // recipient row hidden with no items.
                var store = this.Resolve<QuavivelMemberHttpStore>();
                if (store == null)
                    return;

                var summaries = await store.GetSummariesAsync();
                // Members without an ID are skipped; the display name falls back to the ID so
                // sorting and matching never see an empty name.
                var items = summaries
                    .Where(m => !string.IsNullOrWhiteSpace(m.MitgliedId))
                    .Select(m => new RecipientOption
                    {
                        Display = string.IsNullOrWhiteSpace(m.DisplayName) ? m.MitgliedId : m.DisplayName,
                        IdUuid = m.MitgliedId,
                        IdInt = null
                    })
                    .OrderBy(o => o.Display)
                    .ToList();

                // The recipient is hidden only when exactly one display name contains
                // "kleiderwart" in any casing; zero or several matches leave the picker visible so
                // the user chooses.
                var cand = items.Where(o => o.Display.Contains("kleiderwart", StringComparison.OrdinalIgnoreCase)).ToList();
                if (cand.Count == 1)
                {
                    // Liste/Auswahl vorbereiten aber unsichtbar
                    PkRecipient.ItemsSource = items;
                    PkRecipient.SelectedItem = cand[0];

                    // Feld komplett ausblenden
                    RecipientRow.IsVisible = false;
                }
                else
                {
                    // Ohne eindeutige Auswahl: Liste sichtbar lassen
                    PkRecipient.ItemsSource = items;
                    PkRecipient.SelectedItem = items.FirstOrDefault();
                    RecipientRow.IsVisible = true;
                }
            }
            catch
            {
                // Bei Fehlern: zur Sicherheit ausblenden
                RecipientRow.IsVisible = false;
            }
        }

        private async void OnCloseClicked(object sender, EventArgs e)
        {
            await CloseAsync();
        }

        private async void OnSendClicked(object sender, EventArgs e)
        {
            try
            {
                LblError.IsVisible = false;

                // Validierung Menge
                var mengeText = (EntMenge.Text ?? "").Trim();
                // An empty or whitespace quantity counts as 1, matching the placeholder; "0",
                // negatives and non-numbers are rejected below.
                if (string.IsNullOrWhiteSpace(mengeText)) mengeText = "1";

                if (!int.TryParse(mengeText, out var menge) || menge <= 0)
                {
                    LblError.Text = "Bitte eine gültige Menge angeben (= 1).";
                    LblError.IsVisible = true;
                    return;
                }

                // Empfänger bestimmen (sichtbar ODER unsichtbar)
                RecipientOption recipient = null;

                // Falls der Picker noch gezeigt wird: bevorzugt SelectedItem daraus nutzen
                if (PkRecipient.ItemsSource != null)
                {
                    // Whenever ItemsSource was set, the picker's selection wins, even if the row
                    // is hidden after a unique match.
                    recipient = PkRecipient.SelectedItem as RecipientOption;
                }

                // Fallback IMMER (auch wenn Picker leer ist):
                // wenn Kleiderwart per Preselect gesetzt wurde, liegt er in PkRecipient.SelectedItem
                if (!RecipientRow.IsVisible && recipient == null)
                {
                    var fallback = PkRecipient.SelectedItem as RecipientOption;
                    if (fallback != null) recipient = fallback;
                }

                if (recipient == null)
                {
                    LblError.Text = "Empfänger konnte nicht bestimmt werden. Bitte Empfänger auswählen.";
                    LblError.IsVisible = true;
                    // Shows the picker so the user can fix the missing recipient; after a failed
                    // lookup the list may still have no items.
                    RecipientRow.IsVisible = true;
                    return;
                }

                // Absender: Kleiderwart (aktueller Benutzer)
                // Im SessionState ist die UUID des aktuellen Benutzers hinterlegt. Die Message-API verlangt aber ein Guid.
                if (!Guid.TryParse(SessionState.UserUuid, out var senderUuid) || senderUuid == Guid.Empty)
                {
                    LblError.Text = "Absender-UUID fehlt/ungültig. Bitte neu anmelden.";
                    LblError.IsVisible = true;
                    return;
                }

                // Empfänger: bevorzugt UUID, fallback int
                Guid recipientUuid = Guid.Empty;
                // A recipient may carry a UUID, an int ID, or both; the message needs at least one
                // usable value. Options built from member summaries never set IdInt, so for them
                // the UUID must parse.
                if (!string.IsNullOrWhiteSpace(recipient.IdUuid) && Guid.TryParse(recipient.IdUuid, out var ru))
                    recipientUuid = ru;

                var recipientInt = recipient.IdInt;

                // Guid.Empty stands for "no UUID" here, so an all-zero UUID is treated the same as
                // a missing one.
                if (recipientUuid == Guid.Empty && (recipientInt == null || recipientInt <= 0))
                {
                    LblError.Text = "Empfänger hat weder eine gültige UUID noch eine int-ID.";
                    LblError.IsVisible = true;
                    return;
                }

                // Betreff/Body im EqN-Stil
                var subject = $"Bestellwunsch: {_vm.TitleText} ({_vm.Groesse})";
                var aktuelleGroesse = _vm.Groesse;
                var body =
                    $"Ausrüstung:       {_vm.TitleText}\r\n" +
                    $"Barcode:           {_vm.Barcode}\r\n" +
                    $"Hersteller/Modell: {LblHerstellerModell.Text}\r\n" +
                    $"Größe (aktuell):   {aktuelleGroesse}\r\n" +
                    $"Gewünschte Größe:  {(EntWunschGroesse.Text ?? "").Trim()}\r\n" +
                    $"Menge:             {menge}\r\n" +
                    $"Begründung:        {(EntBegruendung.Text ?? "").Trim()}\r\n" +
                    $"Bemerkung:         {(EdBemerkung.Text ?? "").Trim()}\r\n" +
                    $"Zeitpunkt:         {DateTime.Now:g}";

                // Message-Service aus DI holen
                var msg = this.Resolve<IMessageService>();
                // Without a message service the request is not lost: the subject and body are
                // shown in an alert so they can be sent by hand.
                if (msg == null)
                {
                    // Fallback: öffnet Anfrage in einem Betreff/Text-Alert
                    await ShowAlertAsync("Nachrichtendienst", "Dienst nicht verfügbar. Text wurde zur Sicherheit angezeigt – bitte manuell senden.", "OK");
                    await ShowAlertAsync(subject, body, "OK");
                    return;
                }

                // Senden via bestehendem Endpunkt
                // Message sender_uuid ist ein Guid, daher nicht direkt aus SessionState.UserUuid übernehmen.
                var dto = new MessageCreateDto
                {
                    sender_uuid = senderUuid,
                    recipient_uuid = recipientUuid,
                    recipient_id_int = recipientInt,
                    subject = subject,
                    body = body
                };

                // Any exception from sending is caught below and shown in the error label; the
                // popup stays open so the user can try again.
                await msg.SendAsync(dto, CancellationToken.None);

                await ShowAlertAsync("Bestellung", "Bestellwunsch an den Kleiderwart gesendet.", "OK");
                await CloseAsync();
            }
            catch (Exception ex)
            {
                LblError.Text = "Senden fehlgeschlagen: " + ex.Message;
                LblError.IsVisible = true;
            }
        }

        /// <summary>
        /// Tries the popup's own handler, then the application, then the window; any exception or
        /// miss gives null, so callers must check for null.
        /// </summary>
        private T Resolve<T>() where T : class
        {
            try
            {
                // 1) Bevorzugt: Services aus MauiContext des Popup-Handlers (selber App-Startpfad)
                if (Handler?.MauiContext?.Services is IServiceProvider sp1)
                {
                    var svc = sp1.GetService(typeof(T)) as T;
                    if (svc != null) return svc;
                }

                // 2) Fallback: Application.Current (auch der App-Startpfad)
                if (Application.Current?.Handler?.MauiContext?.Services is IServiceProvider sp2)
                {
                    var svc = sp2.GetService(typeof(T)) as T;
                    if (svc != null) return svc;
                }

                // 3) Letzter Fallback: Window (Rarely, aber gleiche Quelle)
                if (Window?.Handler?.MauiContext?.Services is IServiceProvider sp3)
                {
                    var svc = sp3.GetService(typeof(T)) as T;
                    if (svc != null) return svc;
                }
            }
            catch
            {
                // ignore
            }

            return null;
        }

        private Page GetHostingPage()
        {
            return UiHost.GetHostPage(this);
        }

        private async Task ShowAlertAsync(string title, string message, string accept = "OK")
        {
            // Without a host page, alerts are silently skipped, including the fallback alert that
            // holds the order text.
            var page = GetHostingPage();
            if (page == null)
                return;

            // DisplayAlert ausschließlich auf dem UI-Thread der Ziel-Page ausführen.
            // Wenn wir aktuell nicht auf dem Dispatcher sind (z.B. Worker-Thread),
            // lassen wir einen UI-Thread-Aufruf zu. Wenn wir schon auf dem UI-Thread sind,
            // rufen wir DisplayAlert direkt auf (kein DispatchAsync nutzen, um Deadlocks zu vermeiden).
            if (page.Dispatcher.IsDispatchRequired)
            {
                // Off the UI thread the alert is marshalled through the page's dispatcher; on the
                // UI thread it is awaited directly.
                await page.Dispatcher.DispatchAsync(() => page.DisplayAlert(title, message, accept));
            }
            else
            {
                await page.DisplayAlert(title, message, accept);
            }
        }

        public class RecipientOption
        {
            public string IdUuid { get; set; }
            public int? IdInt { get; set; }
            public string Display { get; set; } = "";
        }
    }
}
