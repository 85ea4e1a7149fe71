using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
#if WINDOWS || MACCATALYST
#endif
using FireDB.KIAvatar.Context;
using FireDB.Models;
using FireDB.Services.KIAvatar;
using FireDB.Views.Popups;
using CommunityToolkit.Maui.Extensions;
using FireDB.KIAvatar.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
#if WINDOWS
using Microsoft.Win32;
#endif

namespace FireDB.Views
{
    public partial class View_KIAvatar : ContentView
    {
        private async void BtnManualVoiceTurn_Clicked(object sender, EventArgs e)
        {
            try
            {
                BtnManualVoiceTurn.IsEnabled = false;

                var text = EditorManualVoiceText.Text?.Trim();
                if (string.IsNullOrWhiteSpace(text))
                {
                    await _mainPage.DisplayAlert("Hinweis", "Bitte zuerst einen Text eingeben.", "OK");
                    return;
                }

                var voicePopupStatusBeforeTurn = await TryFetchAssistantStatusAsync();
                var previousVoicePopupTimestampUtc = voicePopupStatusBeforeTurn?.last_voice_popup_timestamp_utc;
                var client = GetAssistantBaseUrlOrThrow();

                var turnTask = VoiceClient.ManualTurnAsync<VoiceTestResponseDto>(client, text, CancellationToken.None);
                var popupTask = PollAndShowVoiceKnowledgePopupDuringTurnAsync(turnTask, previousVoicePopupTimestampUtc);

                var dto = await turnTask;
                await popupTask;

                RenderVoiceResult(dto);

                await RefreshKiAvatarDashboardAsync(
                    refreshRuntime: false,
                    refreshAssets: false,
                    refreshPythonPackages: false,
                    refreshAudit: false,
                    refreshVoiceStatus: true,
                    refreshVoiceRuntimeConfig: false,
                    publishContext: true);

                WriteDiagnostics("Manueller Text-Turn erfolgreich ausgeführt.");
                LblFooter.Text = "Manueller Text-Turn erfolgreich.";
            }
            catch (Exception ex)
            {
                WriteDiagnostics($"Manueller Text-Turn fehlgeschlagen: {ex}");
                EditorVoiceResult.Text = "Fehler: " + ex.Message;
                LblFooter.Text = "Manueller Text-Turn fehlgeschlagen.";
            }
            finally
            {
                BtnManualVoiceTurn.IsEnabled = true;
            }
        }

        private async void BtnRecordedVoiceTurn_Clicked(object sender, EventArgs e)
        {
            try
            {
                BtnRecordedVoiceTurn.IsEnabled = false;
                WriteDiagnostics("Aufnahmebasierter Sprachturn wird gestartet...");
                LblFooter.Text = "Sprich jetzt in das Mikrofon...";

                var voicePopupStatusBeforeTurn = await TryFetchAssistantStatusAsync();
                var previousVoicePopupTimestampUtc = voicePopupStatusBeforeTurn?.last_voice_popup_timestamp_utc;
                var client = GetAssistantBaseUrlOrThrow();

                var turnTask = VoiceClient.RecordedTurnAsync<VoiceTestResponseDto>(client, CancellationToken.None);
                var popupTask = PollAndShowVoiceKnowledgePopupDuringTurnAsync(turnTask, previousVoicePopupTimestampUtc);

                var dto = await turnTask;
                await popupTask;

                RenderVoiceResult(dto);

                await RefreshKiAvatarDashboardAsync(
                    refreshRuntime: false,
                    refreshAssets: false,
                    refreshPythonPackages: false,
                    refreshAudit: false,
                    refreshVoiceStatus: true,
                    refreshVoiceRuntimeConfig: false,
                    publishContext: true);

                WriteDiagnostics("Aufnahmebasierter Sprachturn erfolgreich.");
                LblFooter.Text = "Aufnahmebasierter Sprachturn erfolgreich.";
            }
            catch (Exception ex)
            {
                WriteDiagnostics($"Aufnahmebasierter Sprachturn fehlgeschlagen: {ex}");
                EditorVoiceResult.Text = "Fehler: " + ex.Message;
                LblFooter.Text = "Aufnahmebasierter Sprachturn fehlgeschlagen.";
            }
            finally
            {
                BtnRecordedVoiceTurn.IsEnabled = true;
            }
        }

        private async void BtnManualTtsSpeak_Clicked(object sender, EventArgs e)
        {
            try
            {
                BtnManualTtsSpeak.IsEnabled = false;

                var text = EditorManualVoiceText.Text?.Trim();
                if (string.IsNullOrWhiteSpace(text))
                {
                    await _mainPage.DisplayAlert("Hinweis", "Bitte zuerst einen Text eingeben.", "OK");
                    return;
                }

                var client = GetAssistantBaseUrlOrThrow();
                var dto = await VoiceClient.SpeakAsync<VoiceTestResponseDto>(client, text, CancellationToken.None);

                RenderVoiceResult(dto);

                await RefreshKiAvatarDashboardAsync(
                    refreshRuntime: false,
                    refreshAssets: false,
                    refreshPythonPackages: false,
                    refreshAudit: false,
                    refreshVoiceStatus: true,
                    refreshVoiceRuntimeConfig: false,
                    publishContext: true);

                WriteDiagnostics("TTS-Test erfolgreich ausgeführt.");
                LblFooter.Text = "TTS-Test erfolgreich.";
            }
            catch (Exception ex)
            {
                WriteDiagnostics($"TTS-Test fehlgeschlagen: {ex}");
                EditorVoiceResult.Text = "Fehler: " + ex.Message;
                LblFooter.Text = "TTS-Test fehlgeschlagen.";
            }
            finally
            {
                BtnManualTtsSpeak.IsEnabled = true;
            }
        }

        private async void BtnWakewordLiveStart_Clicked(object sender, EventArgs e)
        {
            try
            {
                BtnWakewordLiveStart.IsEnabled = false;

                await VoiceClient.StartWakewordAsync(GetAssistantBaseUrlOrThrow(), CancellationToken.None);

                await RefreshKiAvatarDashboardAsync(
                    refreshRuntime: true,
                    refreshAssets: true,
                    refreshPythonPackages: true,
                    refreshAudit: false,
                    refreshVoiceStatus: true,
                    refreshVoiceRuntimeConfig: false,
                    publishContext: true);

                await _mainPage.DisplayAlert("Wakeword", "Wakeword-Livebetrieb wurde gestartet.", "OK");
            }
            catch (Exception ex)
            {
                WriteDiagnostics($"Wakeword-Livebetrieb Start fehlgeschlagen: {ex}");
                await _mainPage.DisplayAlert("Fehler", "Wakeword-Livebetrieb konnte nicht gestartet werden:\n" + ex.Message, "OK");
            }
            finally
            {
                BtnWakewordLiveStart.IsEnabled = true;
            }
        }

        private async void BtnWakewordLiveStop_Clicked(object sender, EventArgs e)
        {
            try
            {
                BtnWakewordLiveStop.IsEnabled = false;

                await VoiceClient.StopWakewordAsync(GetAssistantBaseUrlOrThrow(), CancellationToken.None);

                await RefreshKiAvatarDashboardAsync(
                    refreshRuntime: true,
                    refreshAssets: true,
                    refreshPythonPackages: true,
                    refreshAudit: false,
                    refreshVoiceStatus: true,
                    refreshVoiceRuntimeConfig: false,
                    publishContext: true);

                await _mainPage.DisplayAlert("Wakeword", "Wakeword-Livebetrieb wurde gestoppt.", "OK");
            }
            catch (Exception ex)
            {
                WriteDiagnostics($"Wakeword-Livebetrieb Stop fehlgeschlagen: {ex}");
                await _mainPage.DisplayAlert("Fehler", "Wakeword-Livebetrieb konnte nicht gestoppt werden:\n" + ex.Message, "OK");
            }
            finally
            {
                BtnWakewordLiveStop.IsEnabled = true;
            }
        }


        private async void BtnInstallVoicePythonPackages_Clicked(object sender, EventArgs e)
        {
            try
            {
                BtnInstallVoicePythonPackages.IsEnabled = false;

                var confirm = await _mainPage.DisplayAlert(
                    "Voice-Pakete installieren",
                    "Sollen piper-tts, openwakeword, numpy und sounddevice in der Assistant-.venv installiert bzw. aktualisiert werden?",
                    "Ja",
                    "Nein");

                if (!confirm)
                    return;

                await RunAssistantPythonAsync(
                    arguments: "-m pip install -U piper-tts openwakeword numpy sounddevice",
                    workingDirectory: null);

                await RefreshVoicePythonPackagesAsync();
                await RefreshLocalRuntimeUiAsync();

                LblFooter.Text = "Voice-Pakete installiert bzw. aktualisiert.";
            }
            catch (Exception ex)
            {
                WriteDiagnostics($"Voice-Pakete-Installation fehlgeschlagen: {ex}");
                await _mainPage.DisplayAlert("Fehler", "Voice-Pakete konnten nicht installiert werden:\n" + ex.Message, "OK");
            }
            finally
            {
                BtnInstallVoicePythonPackages.IsEnabled = true;
            }
        }

        private async void BtnDownloadPiperVoice_Clicked(object sender, EventArgs e)
        {
            try
            {
                BtnDownloadPiperVoice.IsEnabled = false;

                var runtimeAssetsRoot = _lastRuntimeAssetsRootDir;
                if (string.IsNullOrWhiteSpace(runtimeAssetsRoot))
                    throw new InvalidOperationException("Runtime-Asset-Root ist nicht bekannt.");

                var voicesDir = Path.Combine(runtimeAssetsRoot, "piper", "voices");
                Directory.CreateDirectory(voicesDir);

                var voiceId = "de_DE-thorsten-high";

                var confirm = await _mainPage.DisplayAlert(
                    "Piper-Stimme laden",
                    $"Soll die Piper-Stimme '{voiceId}' jetzt in den Voice-Ordner geladen werden?",
                    "Ja",
                    "Nein");

                if (!confirm)
                    return;

                await RunAssistantPythonAsync(
                    arguments: $"-m piper.download_voices {voiceId}",
                    workingDirectory: voicesDir);

                await RefreshRuntimeAssetsAsync();
                await RefreshVoicePythonPackagesAsync();
                await RefreshLocalRuntimeUiAsync();

                LblFooter.Text = "Piper-Stimme geladen.";
            }
            catch (Exception ex)
            {
                WriteDiagnostics($"Piper-Stimme konnte nicht geladen werden: {ex}");
                await _mainPage.DisplayAlert("Fehler", "Piper-Stimme konnte nicht geladen werden:\n" + ex.Message, "OK");
            }
            finally
            {
                BtnDownloadPiperVoice.IsEnabled = true;
            }
        }

        private async void BtnDownloadWakewordModels_Clicked(object sender, EventArgs e)
        {
            try
            {
                BtnDownloadWakewordModels.IsEnabled = false;

                var confirm = await _mainPage.DisplayAlert(
                    "Wakeword-Modelle laden",
                    "Sollen die vortrainierten openWakeWord-Modelle jetzt in der Assistant-.venv geladen werden?\n\nHinweis: Die offiziellen vortrainierten Modelle sind aktuell Englisch.",
                    "Ja",
                    "Nein");

                if (!confirm)
                    return;

                await RunAssistantPythonAsync(
                    arguments: "-c \"import openwakeword; openwakeword.utils.download_models()\"",
                    workingDirectory: null);

                await RefreshVoicePythonPackagesAsync();
                await RefreshLocalRuntimeUiAsync();

                LblFooter.Text = "Wakeword-Modelle geladen.";
            }
            catch (Exception ex)
            {
                WriteDiagnostics($"Wakeword-Modelle konnten nicht geladen werden: {ex}");
                await _mainPage.DisplayAlert("Fehler", "Wakeword-Modelle konnten nicht geladen werden:\n" + ex.Message, "OK");
            }
            finally
            {
                BtnDownloadWakewordModels.IsEnabled = true;
            }
        }

        private async void BtnImportRuntimeAssetsPackage_Clicked(object sender, EventArgs e)
        {
            try
            {
                BtnImportRuntimeAssetsPackage.IsEnabled = false;

                var result = await FilePicker.Default.PickAsync(new PickOptions
                {
                    PickerTitle = "Voice-Installationspaket auswählen",
                    FileTypes = new FilePickerFileType(
                        new Dictionary<DevicePlatform, IEnumerable<string>>
                        {
                            { DevicePlatform.WinUI, new[] { ".zip" } },
                            { DevicePlatform.macOS, new[] { "zip" } },
                            { DevicePlatform.iOS, new[] { "public.zip-archive" } },
                            { DevicePlatform.Android, new[] { "application/zip" } }
                        })
                });

                if (result == null)
                {
                    WriteDiagnostics("ZIP-Import abgebrochen: Keine Datei ausgewählt.");
                    return;
                }

                var confirm = await _mainPage.DisplayAlert(
                    "Installationspaket importieren",
                    $"Soll dieses Paket in den lokalen Runtime-Asset-Ordner importiert werden?\n\n{result.FullPath}",
                    "Ja",
                    "Nein");

                if (!confirm)
                {
                    WriteDiagnostics("ZIP-Import durch Benutzer abgebrochen.");
                    return;
                }

                await ImportRuntimeAssetsZipAsync(result.FullPath);

                await RefreshKiAvatarDashboardAsync(
                    refreshRuntime: true,
                    refreshAssets: true,
                    refreshPythonPackages: false,
                    refreshAudit: false,
                    refreshVoiceStatus: false,
                    refreshVoiceRuntimeConfig: false,
                    publishContext: true);

                await _mainPage.DisplayAlert("Installationspaket", "Das Paket wurde importiert und der Asset-Status wurde aktualisiert.", "OK");
            }
            catch (Exception ex)
            {
                WriteDiagnostics($"Installationspaket-Import fehlgeschlagen: {ex}");
                await _mainPage.DisplayAlert("Fehler", "Das Installationspaket konnte nicht importiert werden:\n" + ex.Message, "OK");
            }
            finally
            {
                BtnImportRuntimeAssetsPackage.IsEnabled = true;
            }
        }

        private async void BtnOpenRuntimeAssetsFolder_Clicked(object sender, EventArgs e)
        {
            var runtimeAssetsRoot = _lastRuntimeAssetsRootDir;

            if (string.IsNullOrWhiteSpace(runtimeAssetsRoot))
            {
                runtimeAssetsRoot = LblRuntimeAssetsRoot.Text?.Trim();
                if (runtimeAssetsRoot == "-")
                    runtimeAssetsRoot = null;
            }

            await OpenFolderAsync(runtimeAssetsRoot ?? string.Empty, "Runtime-Asset-Ordner");
        }

        private async void BtnOpenAssistantServiceFolder_Clicked(object sender, EventArgs e)
        {
            try
            {
                if (_localRuntimeSettingsStore == null)
                {
                    await _mainPage.DisplayAlert("Assistant-Ordner öffnen", "Runtime-SettingsStore ist nicht verfügbar.", "OK");
                    return;
                }

                var settings = await _localRuntimeSettingsStore.LoadAsync(CancellationToken.None);
                var assistantRoot = settings?.AssistantServiceRootPath?.Trim();

                await OpenFolderAsync(assistantRoot ?? string.Empty, "Assistant-Service-Ordner");
            }
            catch (Exception ex)
            {
                WriteDiagnostics("Assistant-Service-Ordner konnte nicht geöffnet werden: " + ex.Message);
                await _mainPage.DisplayAlert("Fehler", "Assistant-Service-Ordner konnte nicht geöffnet werden:\n" + ex.Message, "OK");
            }
        }

        private async void BtnRefreshRuntimeAssets_Clicked(object sender, EventArgs e)
        {
            try
            {
                BtnRefreshRuntimeAssets.IsEnabled = false;
                await RefreshRuntimeAssetsAsync();
            }
            finally
            {
                BtnRefreshRuntimeAssets.IsEnabled = true;
            }
        }

        private async Task RefreshKiAvatarDashboardAsync(
            bool refreshRuntime = true,
            bool refreshAssets = true,
            bool refreshPythonPackages = true,
            bool refreshAudit = false,
            bool refreshVoiceStatus = true,
            bool refreshVoiceRuntimeConfig = false,
            bool publishContext = true)
        {
            try
            {
                if (refreshRuntime)
                    await RefreshLocalRuntimeUiAsync();

                if (refreshAssets)
                    await RefreshRuntimeAssetsAsync();

                if (refreshPythonPackages)
                    await RefreshVoicePythonPackagesAsync();

                if (refreshAudit)
                    await RefreshAutomationAuditAsync();

                if (refreshVoiceStatus)
                    await RefreshVoiceLiveStatusAsync();

                if (refreshVoiceRuntimeConfig)
                    await RefreshVoiceRuntimeConfigAsync();

                await RefreshAvatarControlCenterAsync();

                if (publishContext)
                    await PublishKiAvatarContextAsync();

                WriteDiagnostics("KI-Avatar Dashboard aktualisiert.");
            }
            catch (Exception ex)
            {
                WriteDiagnostics($"RefreshKiAvatarDashboardAsync Fehler: {ex}");
            }
        }

        private async void BtnRefreshVoiceDiagnostics_Clicked(object sender, EventArgs e)
        {
            try
            {
                BtnRefreshVoiceDiagnostics.IsEnabled = false;

                await RefreshVoiceLiveStatusAsync();
                await PublishKiAvatarContextAsync();

                WriteDiagnostics("Voice-Diagnose aktualisiert.");
                LblFooter.Text = "Voice-Diagnose aktualisiert.";
            }
            finally
            {
                BtnRefreshVoiceDiagnostics.IsEnabled = true;
            }
        }


        private async void BtnRefreshAutomationAudit_Clicked(object sender, EventArgs e)
        {
            try
            {
                BtnRefreshAutomationAudit.IsEnabled = false;
                await RefreshAutomationAuditAsync();
                LblFooter.Text = "Automation-Audit aktualisiert.";
            }
            catch (Exception ex)
            {
                await _mainPage.DisplayAlert("Audit-Fehler", ex.Message, "OK");
                WriteDiagnostics($"BtnRefreshAutomationAudit_Clicked Fehler: {ex}");
            }
            finally
            {
                BtnRefreshAutomationAudit.IsEnabled = true;
            }
        }

        private async void BtnRuntimeRestart_Clicked(object sender, EventArgs e)
        {
            try
            {
                BtnRuntimeRestart.IsEnabled = false;

                if (_localRuntimeManager == null)
                {
                    await _mainPage.DisplayAlert("Runtime-Neustart", "RuntimeManager ist nicht verfügbar.", "OK");
                    return;
                }

                var confirm = await _mainPage.DisplayAlert(
                    "Runtime neu starten",
                    "Soll die lokale KI-Avatar-Runtime jetzt neu gestartet werden?",
                    "Ja",
                    "Nein");

                if (!confirm)
                    return;

                WriteDiagnostics("Runtime-Neustart wird ausgeführt...");
                LblFooter.Text = "Runtime wird neu gestartet...";

                await _localRuntimeManager.StopAsync(CancellationToken.None);
                await Task.Delay(1200);

                var state = await _localRuntimeManager.TryAutoStartAsync(CancellationToken.None);

                await RefreshKiAvatarDashboardAsync(
                    refreshRuntime: true,
                    refreshAssets: true,
                    refreshPythonPackages: false,
                    refreshAudit: false,
                    refreshVoiceStatus: true,
                    refreshVoiceRuntimeConfig: true,
                    publishContext: true);

                WriteDiagnostics($"Runtime-Neustart abgeschlossen: {state.StatusText}");
                LblFooter.Text = "Runtime-Neustart abgeschlossen.";

                await _mainPage.DisplayAlert("Runtime-Neustart", state.StatusText, "OK");
            }
            catch (Exception ex)
            {
                WriteDiagnostics($"Runtime-Neustart fehlgeschlagen: {ex}");
                LblFooter.Text = "Runtime-Neustart fehlgeschlagen.";
                await _mainPage.DisplayAlert("Fehler", "Runtime-Neustart fehlgeschlagen:\n" + ex.Message, "OK");
            }
            finally
            {
                BtnRuntimeRestart.IsEnabled = true;
            }
        }

        private async void BtnRunKnowledgeQuery_Clicked(object sender, EventArgs e)
        {
            try
            {
                BtnRunKnowledgeQuery.IsEnabled = false;
                await RunKnowledgeQueryAsync();
            }
            finally
            {
                BtnRunKnowledgeQuery.IsEnabled = true;
            }
        }

        private void BtnLoadKnowledgeExample_Clicked(object sender, EventArgs e)
        {
            EditorKnowledgeQuery.Text = "Ist gerade das E-Mail-Einstellungsfenster offen?";
            PickerKnowledgeSpace.SelectedItem = "project";
            ChkKnowledgeIncludeContext.IsChecked = true;
            EditorKnowledgeAnswer.Text = string.Empty;
            CvKnowledgeHits.ItemsSource = null;

            WriteDiagnostics("Beispielfrage für Wissensabfrage geladen.");
        }

        private async void BtnSetIdle_Clicked(object sender, EventArgs e)
        {
            await SetAssistantStateAsync(AssistantState.Idle, "Bereit");
        }

        private async void BtnSetListening_Clicked(object sender, EventArgs e)
        {
            await SetAssistantStateAsync(AssistantState.Listening, "Warte auf Spracheingabe");
        }

        private async void BtnSetThinking_Clicked(object sender, EventArgs e)
        {
            await SetAssistantStateAsync(AssistantState.Thinking, "Analysiere Anfrage");
        }

        private async void BtnSetSpeaking_Clicked(object sender, EventArgs e)
        {
            await SetAssistantStateAsync(AssistantState.Speaking, "Antwort wird ausgegeben");
        }

        private async void BtnSetError_Clicked(object sender, EventArgs e)
        {
            await SetAssistantStateAsync(AssistantState.Error, "Testfehler / Diagnosezustand");
        }

        private async void BtnPublishContext_Clicked(object sender, EventArgs e)
        {
            if (_contextStore != null)
            {
                _contextStore.Publish(new ClientContextSnapshot
                {
                    CurrentViewKey = "admin.kiavatar",
                    CurrentViewTitle = "KI-Avatar Verwaltung",
                    OpenPopups = new List<string>(),
                    SelectedEntityType = "settings",
                    SelectedEntityId = "ki-avatar",
                    VisibleFields = new Dictionary<string, string>
                    {
                        ["wakeword"] = EntryWakeword.Text,
                        ["assistant_base_url"] = EntryAssistantBaseUrl.Text,
                        ["ollama_base_url"] = EntryOllamaBaseUrl.Text,
                        ["default_model"] = EntryDefaultModel.Text,
                        ["voice_preferred_model"] = EntryVoicePreferredModel.Text,
                        ["voice_timeout_seconds"] = EntryVoiceTimeoutSeconds.Text,
                        ["voice_max_sentences"] = EntryVoiceMaxSentences.Text,
                        ["voice_max_chars"] = EntryVoiceMaxChars.Text,
                        ["voice_sentence_pause_ms"] = EntryVoiceSentencePauseMs.Text,
                        ["tts_speaking_rate"] = SliderTtsSpeakingRate.Value.ToString("0.00")
                    },
                    AllowedActions = new List<string>
                    {
                        "OpenView",
                        "SetField",
                        "InvokeAction"
                    },
                    IsDirty = true,
                    CapturedAtUtc = DateTimeOffset.UtcNow
                });
            }

            await PublishKiAvatarContextAsync();

            WriteDiagnostics("Demo-Kontext für KI-Avatar gesetzt.");
            LblFooter.Text = "Kontext publiziert.";
        }

        private async void OnOpenKnowledgeClicked(object sender, EventArgs e)
        {
            try
            {
                View_KIKnowledge? page = null;

                var serviceProvider =
                    Handler?.MauiContext?.Services
                    ?? _mainPage?.Handler?.MauiContext?.Services
                    ?? Application.Current?.Handler?.MauiContext?.Services;

                if (serviceProvider != null)
                {
                    page = serviceProvider.GetService(typeof(View_KIKnowledge)) as View_KIKnowledge;
                }

                if (page == null)
                {
                    page = new View_KIKnowledge();
                }

                page.AttachHost(_mainPage!, _assistantContextHost);

                Content = page;

                WriteDiagnostics("KI-Wissenssystem geöffnet.");
                LblFooter.Text = "KI-Wissenssystem geöffnet.";
            }
            catch (Exception ex)
            {
                WriteDiagnostics("KI-Wissenssystem konnte nicht geöffnet werden: " + ex.Message);
                await _mainPage.DisplayAlert(
                    "KI-Wissen",
                    "Die Wissensverwaltung konnte nicht geöffnet werden:" + Environment.NewLine + ex.Message,
                    "OK");
                LblFooter.Text = "KI-Wissenssystem konnte nicht geöffnet werden: " + ex.Message;
            }
        }

        private async void BtnOpenActionBuilder_Clicked(object sender, EventArgs e)
        {
            try
            {
                var popup = new FireDB.Views.Popups.Popup_KIAvatarActionBuilder();
                await _mainPage.ShowPopupAsync(popup);

                WriteDiagnostics("KI-Avatar Aktions-Baukasten geöffnet.");
                LblFooter.Text = "Aktions-Baukasten geöffnet.";
            }
            catch (Exception ex)
            {
                WriteDiagnostics("Aktions-Baukasten konnte nicht geöffnet werden: " + ex.Message);
                await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
            }
        }

        private async void BtnToolGetContext_Clicked(object sender, EventArgs e)
        {
            await RunToolCallAsync("client.get_context", null);
        }

        private async void BtnToolOpenViewAdmin_Clicked(object sender, EventArgs e)
        {
            await RunToolCallAsync("client.open_view", new Dictionary<string, object>
            {
                ["viewKey"] = "admin"
            });
        }

        private async void BtnToolOpenViewKIAvatar_Clicked(object sender, EventArgs e)
        {
            await RunToolCallAsync("client.open_view", new Dictionary<string, object>
            {
                ["viewKey"] = "admin.kiavatar"
            });
        }

        private async void BtnToolInvokeGoHome_Clicked(object sender, EventArgs e)
        {
            await RunToolCallAsync("client.invoke_action", new Dictionary<string, object>
            {
                ["action"] = "GoHome"
            });
        }

        private async void BtnActionGoHome_Clicked(object sender, EventArgs e)
        {
            await RunClientActionAsync("GoHome");
        }

        private async void BtnActionOpenAdmin_Clicked(object sender, EventArgs e)
        {
            await RunClientActionAsync("OpenAdmin");
        }

        private async void BtnActionOpenKIAvatar_Clicked(object sender, EventArgs e)
        {
            await RunClientActionAsync("OpenKIAvatar");
        }

        private async void BtnActionOpenMitglieder_Clicked(object sender, EventArgs e)
        {
            await RunClientActionAsync("OpenMitgliederverwaltung");
        }

        private async void BtnOpenViewMain_Clicked(object sender, EventArgs e)
        {
            await RunOpenViewActionAsync("main");
        }

        private async void BtnOpenViewAdmin_Clicked(object sender, EventArgs e)
        {
            await RunOpenViewActionAsync("admin");
        }

        private async void BtnOpenViewKIAvatar_Clicked(object sender, EventArgs e)
        {
            await RunOpenViewActionAsync("admin.kiavatar");
        }

        private async void BtnOpenViewMitglieder_Clicked(object sender, EventArgs e)
        {
            await RunOpenViewActionAsync("mitglieder.main");
        }

        private async void BtnRuntimeRefresh_Clicked(object sender, EventArgs e)
        {
            try
            {
                BtnRuntimeRefresh.IsEnabled = false;
                await RefreshKiAvatarDashboardAsync(
                    refreshRuntime: true,
                    refreshAssets: false,
                    refreshPythonPackages: false,
                    refreshAudit: false,
                    refreshVoiceStatus: true,
                    refreshVoiceRuntimeConfig: false,
                    publishContext: true);
            }
            finally
            {
                BtnRuntimeRefresh.IsEnabled = true;
            }
        }
    }
}
