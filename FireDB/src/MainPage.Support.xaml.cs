using CommunityToolkit.Maui.Views;
using FireDB;
using FireDB.Client;
using FireDB.KIAvatar;
using FireDB.KIAvatar.Actions;
using FireDB.PIM;
using FireDB.Services;
using FireDB.Views.Popups;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Data;
using System.Net.Http.Headers;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
#if WINDOWS
using WinRT.FireDBVtableClasses;
#endif
using Colors = Microsoft.Maui.Graphics.Colors;
using DataTable = System.Data.DataTable;

namespace FireDB
{
    public partial class MainPage : ContentPage
    {
        /// <summary>
        /// Request body for the support e-mail; the JSON names are fixed by the attributes, so
        /// renaming properties does not change the wire format.
        /// </summary>
        private sealed class SendEmailRequest
        {
            [JsonPropertyName("from")]
            public string From { get; set; } = "";

            [JsonPropertyName("to")]
            public List<string> To { get; set; } = new();

            [JsonPropertyName("subject")]
            public string Subject { get; set; } = "";

            [JsonPropertyName("text")]
            public string Text { get; set; } = "";
        }

        /// <summary>
        /// Runtime status of the assistant as read from JSON; every field is optional, and missing
        /// timing values stay null rather than zero.
        /// </summary>
        private sealed class AssistantRuntimeStatusDto
        {
            [JsonPropertyName("status")] public string? Status { get; set; }
            [JsonPropertyName("assistant_ready")] public bool AssistantReady { get; set; }
            [JsonPropertyName("voice_enabled")] public bool VoiceEnabled { get; set; }
            [JsonPropertyName("voice_state")] public string? VoiceState { get; set; }
            [JsonPropertyName("last_voice_route")] public string? LastVoiceRoute { get; set; }
            [JsonPropertyName("last_voice_route_detail")] public string? LastVoiceRouteDetail { get; set; }
            [JsonPropertyName("last_transcript")] public string? LastTranscript { get; set; }
            [JsonPropertyName("last_assistant_text")] public string? LastAssistantText { get; set; }
            [JsonPropertyName("last_error")] public string? LastError { get; set; }
            [JsonPropertyName("last_voice_error")] public string? LastVoiceError { get; set; }
            [JsonPropertyName("last_voice_total_ms")] public double? LastVoiceTotalMs { get; set; }
            [JsonPropertyName("last_voice_stt_ms")] public double? LastVoiceSttMs { get; set; }
            [JsonPropertyName("last_voice_tts_ms")] public double? LastVoiceTtsMs { get; set; }
        }


        public Task<ClientActionResult> OpenSupportOverlayAsync(CancellationToken cancellationToken)
        {
            var requestId = Guid.NewGuid();

            // All control access runs on the UI thread; cancellation is only checked once, when
            // the dispatched work starts.
            return Dispatcher.DispatchAsync<ClientActionResult>(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();

                InitSupportOverlay();

                if (SupportUserLabel is not null)
                    SupportUserLabel.Text = "User: " + GetLoggedInUserDisplay();

                if (SupportMessageEditor is not null)
                    SupportMessageEditor.Text = "";

                // Only selects the first category when nothing is selected yet, so an earlier
                // choice survives reopening.
                if (SupportPicker is not null && SupportPicker.SelectedIndex < 0)
                    SupportPicker.SelectedIndex = 0;

                if (SupportOverlay is not null)
                    SupportOverlay.IsVisible = true;

                // Fire-and-forget: the context update is not awaited, and its failures do not
                // affect the returned result.
                if (Frame_Inhalt.Content is ContentView cv)
                    _ = UpdateAssistantContextAsync(ResolveAssistantViewTitle(cv), ResolveAssistantViewKey(cv));

                // The data reports the actual control state after opening, which is false or null
                // when a control is absent.
                return ClientActionResult.Ok(requestId, "Support-Overlay erfolgreich geöffnet.", new()
                {
                    ["supportOverlayVisible"] = SupportOverlay?.IsVisible ?? false,
                    ["supportCategory"] = SupportPicker?.SelectedItem?.ToString(),
                    ["supportHasMessage"] = !string.IsNullOrWhiteSpace(SupportMessageEditor?.Text)
                });
            });
        }

        public Task<ClientActionResult> SendSupportMessageAsync(string? category, string message, CancellationToken cancellationToken)
        {
            var requestId = Guid.NewGuid();

            // Marshals to the UI thread; the async lambda keeps the returned task pending until
            // the send finishes.
            return Dispatcher.DispatchAsync<ClientActionResult>(async () =>
            {
                cancellationToken.ThrowIfCancellationRequested();

                // Validation happens before the overlay is shown, so rejected input never changes
                // the UI.
                if (string.IsNullOrWhiteSpace(category))
                    return ClientActionResult.Fail(requestId, "Die Support-Kategorie ist leer.");

                if (string.IsNullOrWhiteSpace(message))
                    return ClientActionResult.Fail(requestId, "Die Support-Nachricht ist leer.");

                InitSupportOverlay();

                if (SupportUserLabel is not null)
                    SupportUserLabel.Text = "User: " + GetLoggedInUserDisplay();

                if (SupportOverlay is not null)
                    SupportOverlay.IsVisible = true;

                if (SupportPicker is not null)
                {
                    // Matches the trimmed category case-insensitively against the picker items; an
                    // unknown category leaves the selection unchanged, but the raw value is still
                    // what gets sent.
                    var idx = SupportPicker.Items
                        .Select((item, i) => new { item, idx = i })
                        .FirstOrDefault(x => string.Equals(x.item, category.Trim(), StringComparison.OrdinalIgnoreCase))?.idx ?? -1;

                    if (idx >= 0)
                        SupportPicker.SelectedIndex = idx;
                }

                if (SupportMessageEditor is not null)
                    SupportMessageEditor.Text = message.Trim();

                if (Frame_Inhalt.Content is ContentView cv)
                    _ = UpdateAssistantContextAsync(ResolveAssistantViewTitle(cv), ResolveAssistantViewKey(cv));

                try
                {
                    // The untrimmed category and message are passed here, while the editor shows
                    // the trimmed message and the result reports trimmed values.
                    var ok = await ExecuteSupportSendInternalAsync(category, message);
                    // A false return is a failure even without an exception, and the overlay then
                    // stays visible.
                    if (!ok)
                    {
                        return ClientActionResult.Fail(requestId, "Die Support-Nachricht konnte nicht vorbereitet oder gesendet werden.");
                    }

                    // The overlay is hidden only after a successful send.
                    if (SupportOverlay is not null)
                        SupportOverlay.IsVisible = false;

                    if (Frame_Inhalt.Content is ContentView cv2)
                        _ = UpdateAssistantContextAsync(ResolveAssistantViewTitle(cv2), ResolveAssistantViewKey(cv2));

                    return ClientActionResult.Ok(requestId, "Support-Nachricht erfolgreich gesendet.", new()
                    {
                        ["supportOverlayVisible"] = SupportOverlay?.IsVisible ?? false,
                        ["supportCategory"] = category.Trim(),
                        ["supportMessageLength"] = message.Trim().Length,
                        ["supportUser"] = GetLoggedInUserDisplay()
                    });
                }
                catch (Exception ex)
                {
                    // Exceptions from the send become a failed result instead of faulting the
                    // returned task.
                    return ClientActionResult.Fail(requestId, "Support konnte nicht gesendet werden: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// This is async void, so exceptions outside the try block are not observed by the caller;
        /// the empty check and alert come before it.
        /// </summary>
        private async void BtnSupportSendInternalAsync_FromAssistant()
        {
            // Falls back to a default category when the picker is missing or has no selection.
            var category = SupportPicker?.SelectedItem?.ToString() ?? "Allgemeine Frage";
            var message = (SupportMessageEditor?.Text ?? "").Trim();

            // The message was trimmed above, so whitespace-only input counts as empty and nothing
            // is sent.
            if (string.IsNullOrWhiteSpace(message))
            {
                await DisplayAlert("Hinweis", "Bitte gib eine Nachricht ein.", "OK");
                return;
            }

            try
            {
                // The overlay is hidden before sending and is not shown again if the send fails.
                if (SupportOverlay is not null)
                    SupportOverlay.IsVisible = false;

                if (Frame_Inhalt.Content is ContentView cv)
                    _ = UpdateAssistantContextAsync(ResolveAssistantViewTitle(cv), ResolveAssistantViewKey(cv));

                // Example: category "Allgemeine Frage" gives the subject "FireDB Support -
                // Allgemeine Frage".
                await ExecuteSupportSendInternalAsync(category, message);

                await DisplayAlert("Gesendet", "Dein Support-Ticket wurde per E-Mail versendet.", "OK");
            }
            catch (Exception ex)
            {
                await DisplayAlert("Fehler", "Support konnte nicht gesendet werden:\n" + ex.Message, "OK");
            }
        }
    }
}
