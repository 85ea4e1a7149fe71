/*
 * Manages the assistant's knowledge sources from a MAUI view. On first load it fills three lists
 * with fallback entries, then replaces them with data fetched through the knowledge admin client,
 * and publishes a description of the view to an assistant context host. Button handlers upload and
 * delete internal documents, start a reindex and note a test question; each successful change
 * reloads the lists and republishes the context. Dialogs go through the attached main page when
 * one is set, otherwise through the page returned by UiHost. The client, page and context host may
 * all be null, and each path checks the one it needs before using it.
 */
using System;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using FireDB.Services.KIAvatar;

namespace FireDB.Views;

public partial class View_KIKnowledge : ContentView
{
    /// <summary>
    /// Key under which this view's context is published to the assistant host.
    /// </summary>
    private const string ViewKey = "admin.ki_knowledge";

    /// <summary>
    /// May hold null despite the non-nullable type, because the constructors pass the argument
    /// straight through; every method that uses it checks for null first.
    /// </summary>
    private readonly KIAvatarKnowledgeAdminClient _knowledgeClient;
    private MainPage? _mainPage;
    private AssistantContextHost? _assistantContextHost;
    /// <summary>
    /// Set on the first Loaded event so the initial binding, load and publish happen only once,
    /// even if Loaded is raised again when the view re-enters the visual tree.
    /// </summary>
    private bool _loadedOnce;

    /// <summary>
    /// Without a client, LoadDataAsync only reports the missing dependency injection registration,
    /// and the client-based handlers show an unavailability dialog.
    /// </summary>
    public View_KIKnowledge()
        : this((KIAvatarKnowledgeAdminClient?)null)
    {
    }

    public View_KIKnowledge(KIAvatarKnowledgeAdminClient? knowledgeClient)
    {
        InitializeComponent();

        _knowledgeClient = knowledgeClient!;

        Loaded += View_KIKnowledge_Loaded;
    }

    /// <summary>
    /// Same as the client constructor, then attaches the hosts so that dialogs and context
    /// publishing can use them from the first load.
    /// </summary>
    public View_KIKnowledge(
        KIAvatarKnowledgeAdminClient? knowledgeClient,
        MainPage? mainPage,
        AssistantContextHost? assistantContextHost = null)
        : this(knowledgeClient)
    {
        AttachHost(mainPage, assistantContextHost);
    }

    /// <summary>
    /// Can be called after construction, but it must run before Loaded for the initial context
    /// publish to happen, since PublishContextAsync returns at once while no context host is set.
    /// Passing null detaches either host.
    /// </summary>
    public void AttachHost(
        MainPage? mainPage,
        AssistantContextHost? assistantContextHost = null)
    {
        _mainPage = mainPage;
        _assistantContextHost = assistantContextHost;
    }

    private async void View_KIKnowledge_Loaded(object? sender, EventArgs e)
    {
        if (_loadedOnce)
            return;

        _loadedOnce = true;

        // Fallback entries are bound first so the lists show content while the asynchronous load
        // runs, and they stay in place if the load fails or no client is present.
        BindInitialData();
        await LoadDataAsync();
        await PublishContextAsync();
    }

    private void BindInitialData()
    {
        PickerAnswerLength.ItemsSource = new System.Collections.Generic.List<string>
        {
            "Kurz",
            "Normal",
            "Ausführlich"
        };
        PickerAnswerLength.SelectedItem = "Normal";

        // The fallback internal entry has an empty Id, so the delete handler ignores it.
        CvInternalSources.ItemsSource = new System.Collections.Generic.List<KnowledgeSourceItem>
        {
            new()
            {
                Title = "Interne Dokumente",
                Subtitle = "Upload, Liste, Aktiv-Status und Löschen werden über den Assistant-Service geladen.",
                State = "Bereit",
                CanDelete = false
            }
        };

        CvExternalSources.ItemsSource = new System.Collections.Generic.List<KnowledgePlaceholderItem>
        {
            new(
                "Definierte URLs",
                "URL-Verwaltung und Snapshot-Indexierung folgen nach den internen Quellen.",
                "Vorbereitet")
        };
        CvAppKnowledge.ItemsSource = new System.Collections.Generic.List<KnowledgePlaceholderItem>
        {
            new(
                "FireDB Bedienwissen",
                "Workflows, View-Hilfen und Glossar werden in einem eigenen Bereich aufgebaut.",
                "Vorbereitet")
        };

        EditorTestAnswer.Text =
            "Die Testabfrage ist vorbereitet. Der eigentliche Knowledge-Test läuft in View_KIAvatar im Bereich " +
            "'Wissensabfrage testen'.";

        LblStatus.Text = "View_KIKnowledge ist geladen. Wissensstatus wird gelesen.";
    }

    private async System.Threading.Tasks.Task LoadDataAsync()
    {
        // Leaves the lists from BindInitialData or the previous load untouched.
        if (_knowledgeClient == null)
        {
            LblStatus.Text = "KnowledgeAdminClient ist nicht injiziert. Bitte DI-Registrierung prüfen.";
            return;
        }

        try
        {
            // The four requests run one after another; if any of them throws, no list is
            // reassigned and only the status text shows the error.
            var status = await _knowledgeClient.GetStatusAsync();
            var internalDocs = await _knowledgeClient.GetInternalDocumentsAsync();
            var externalSources = await _knowledgeClient.GetExternalSourcesAsync();
            var appWorkflows = await _knowledgeClient.GetAppWorkflowsAsync();

            // Real documents get their Id and CanDelete true; an empty result is replaced by a
            // single marker item whose empty Id keeps it from being deleted.
            CvInternalSources.ItemsSource = internalDocs.Count > 0
                ? internalDocs.Select(x => new KnowledgeSourceItem
                    {
                        Id = x.Id,
                        Title = x.Filename,
                        Subtitle = BuildInternalDocumentSubtitle(x),
                        State = x.Status,
                        CanDelete = true
                    }).ToList()
                : new System.Collections.Generic.List<KnowledgeSourceItem>
                {
                    new()
                    {
                        Title = "Keine internen Dokumente",
                        Subtitle = "Es wurden noch keine internen Wissensdokumente hochgeladen.",
                        State = "Leer",
                        CanDelete = false
                    }
                };

            // External sources show their URL as subtitle and their Active flag as "Aktiv" or
            // "Inaktiv".
            CvExternalSources.ItemsSource = externalSources.Count > 0
                ? externalSources.Select(x => new KnowledgePlaceholderItem(
                    x.Title,
                    x.Url,
                    x.Active ? "Aktiv" : "Inaktiv")).ToList()
                : new System.Collections.Generic.List<KnowledgePlaceholderItem>
                {
                    new(
                        "Keine externen Quellen",
                        "Es wurden noch keine definierten URLs hinterlegt.",
                        "Leer")
                };

            // A workflow without a description gets a fixed text so the subtitle is never null.
            CvAppKnowledge.ItemsSource = appWorkflows.Count > 0
                ? appWorkflows.Select(x => new KnowledgePlaceholderItem(
                    x.Title,
                    x.Description ?? "Kein Beschreibungstext vorhanden.",
                    "Workflow")).ToList()
                : new System.Collections.Generic.List<KnowledgePlaceholderItem>
                {
                    new(
                        "Kein App-Wissen",
                        "Es wurden noch keine FireDB-Workflows hinterlegt.",
                        "Leer")
                };

            // The counts come from the status response, not from the list lengths, and fall back
            // to 0 when the status is null.
            LblStatus.Text =
                $"Wissensstatus geladen. Intern: {status?.InternalDocumentCount ?? 0}, " +
                $"Extern: {status?.ExternalSourceCount ?? 0}, " +
                $"App-Wissen: {status?.AppWorkflowCount ?? 0}";
        }
        catch (Exception ex)
        {
            LblStatus.Text = "Fehler beim Laden der Wissensdaten: " + ex.Message;
        }
    }

    /// <summary>
    /// Builds one line from id, size, status and upload time. For example, 1536 bytes becomes 1536
    /// / 1024 = 1.5, shown as "1.5 KB" with the current culture's decimal separator, while a size
    /// of 0 or less gives "Größe unbekannt".
    /// </summary>
    private static string BuildInternalDocumentSubtitle(InternalDocumentDto document)
    {
        var size = document.SizeBytes > 0
            ? $"{document.SizeBytes / 1024d:0.0} KB"
            : "Größe unbekannt";

        // CreatedUtc is shown as received, without parsing or reformatting.
        var created = string.IsNullOrWhiteSpace(document.CreatedUtc)
            ? "Zeitpunkt unbekannt"
            : document.CreatedUtc;

        return $"ID: {document.Id} · {size} · Status: {document.Status} · Upload: {created}";
    }

    private async System.Threading.Tasks.Task PublishContextAsync()
    {
        // Without a context host nothing is published.
        if (_assistantContextHost == null)
            return;

        try
        {
            // The form state carries the current picker choice and the trimmed test question,
            // which is why handlers republish after changes that affect them; either value may be
            // null.
            await _assistantContextHost.PublishViewAsync(
                viewKey: ViewKey,
                viewTitle: "KI-Wissenssystem",
                visibleActions: new[]
                {
                    "knowledge.refresh",
                    "knowledge.test_query",
                    "knowledge.internal.upload",
                    "knowledge.internal.delete",
                    "knowledge.internal.reindex"
                },
                selectedEntityType: "knowledge",
                selectedEntityId: "roadmap-7-5",
                formState: new System.Collections.Generic.Dictionary<string, string?>
                {
                    ["knowledge.internal_sources"] = "upload_delete_enabled",
                    ["knowledge.external_sources"] = "prepared",
                    ["knowledge.app_knowledge"] = "prepared",
                    ["knowledge.answer_behavior"] = PickerAnswerLength.SelectedItem?.ToString(),
                    ["knowledge.test_query"] = EditorTestQuestion.Text?.Trim()
                },
                contextNotes: new[]
                {
                    "Roadmap 7.5 Wissensverwaltung ist geöffnet.",
                    "Interne Wissensquellen können hochgeladen, angezeigt und gelöscht werden.",
                    "Die eigentliche Query-Diagnose befindet sich im Bereich Wissensabfrage testen in View_KIAvatar."
                });
        }
        catch
        {
            // Kontextveröffentlichung ist für den UI-Start nicht kritisch.
        }
    }

    /// <summary>
    /// Reloads first so the published context follows the refreshed data.
    /// </summary>
    private async void OnRefreshClicked(object? sender, EventArgs e)
    {
        await LoadDataAsync();
        await PublishContextAsync();
    }

    /// <summary>
    /// Picks a single file, uploads it, then reloads and republishes; cancelling the picker returns
    /// without any change. Any failure from picking or uploading is shown both in a dialog and in
    /// the status text.
    /// </summary>
    private async void OnInternalUploadPlaceholderClicked(object? sender, EventArgs e)
    {
        if (_knowledgeClient == null)
        {
            await ShowInfoAsync("Interne Wissensquellen", "KnowledgeAdminClient ist nicht verfügbar.");
            return;
        }

        try
        {
            var result = await FilePicker.Default.PickAsync(new PickOptions
            {
                PickerTitle = "Interne Wissensquelle auswählen"
            });

            if (result == null)
                return;

            LblStatus.Text = "Upload läuft: " + result.FileName;

            var uploaded = await _knowledgeClient.UploadInternalDocumentAsync(result);

            LblStatus.Text = "Upload abgeschlossen: " + uploaded.Filename;
            // The reload overwrites the upload message with the status summary.
            await LoadDataAsync();
            await PublishContextAsync();
        }
        catch (Exception ex)
        {
            await ShowInfoAsync(
                "Interne Wissensquellen",
                "Upload fehlgeschlagen:\n" + ex.Message);

            LblStatus.Text = "Upload fehlgeschlagen: " + ex.Message;
        }
    }

    /// <summary>
    /// Deletes the document bound to the clicked button, but only after the user confirms.
    /// </summary>
    private async void OnDeleteInternalDocumentClicked(object? sender, EventArgs e)
    {
        if (_knowledgeClient == null)
        {
            await ShowInfoAsync("Interne Wissensquellen", "KnowledgeAdminClient ist nicht verfügbar.");
            return;
        }

        // Only buttons whose binding context is a list item with a non-blank Id proceed, which
        // filters out the fallback and empty-list markers.
        if (sender is not Button button ||
            button.BindingContext is not KnowledgeSourceItem item ||
            string.IsNullOrWhiteSpace(item.Id))
        {
            return;
        }

        // Also returns false when no page is available to ask, so nothing is deleted in that case.
        var confirmed = await ShowConfirmAsync(
            "Dokument löschen",
            "Soll das Wissensdokument '" + item.Title + "' wirklich gelöscht werden?\n\n" +
            "Upload, extrahierter Text und Chunks werden entfernt.");

        if (!confirmed)
            return;

        try
        {
            LblStatus.Text = "Lösche Wissensdokument: " + item.Title;

            await _knowledgeClient.DeleteInternalDocumentAsync(item.Id);

            LblStatus.Text = "Wissensdokument gelöscht: " + item.Title;

            await LoadDataAsync();
            await PublishContextAsync();
        }
        catch (Exception ex)
        {
            await ShowInfoAsync(
                "Dokument löschen",
                "Löschen fehlgeschlagen:\n" + ex.Message);

            LblStatus.Text = "Löschen fehlgeschlagen: " + ex.Message;
        }
    }

    /// <summary>
    /// Asks for confirmation, runs the reindex, shows the totals in a dialog, then reloads.
    /// </summary>
    private async void OnReindexPlaceholderClicked(object? sender, EventArgs e)
    {
        if (_knowledgeClient == null)
        {
            await ShowInfoAsync("Reindex", "KnowledgeAdminClient ist nicht verfügbar.");
            return;
        }

        var confirmed = await ShowConfirmAsync(
            "Reindex",
            "Alle internen Wissensdokumente werden erneut extrahiert und gechunked. Fortfahren?");
        if (!confirmed)
            return;

        try
        {
            LblStatus.Text = "Reindex läuft. Bitte warten...";

            var result = await _knowledgeClient.ReindexInternalDocumentsAsync();

            var message =
                "Reindex abgeschlossen." + Environment.NewLine + Environment.NewLine +
                $"Dokumente gesamt: {result.DocumentsTotal}" + Environment.NewLine +
                $"Erfolgreich: {result.DocumentsReindexed}" + Environment.NewLine +
                $"Fehlgeschlagen: {result.DocumentsFailed}" + Environment.NewLine +
                $"Chunks gesamt: {result.ChunksTotal}";

            await ShowInfoAsync("Reindex", message);

            await LoadDataAsync();
            await PublishContextAsync();

            // Set after the reload because LoadDataAsync writes its own status text, which would
            // otherwise replace this summary. Ok decides between the success wording and the
            // wording that names the failed count.
            LblStatus.Text = result.Ok
                ? $"Reindex abgeschlossen. {result.DocumentsReindexed} Dokumente, {result.ChunksTotal} Chunks."
                : $"Reindex abgeschlossen mit Fehlern. Erfolgreich: {result.DocumentsReindexed}, Fehler: {result.DocumentsFailed}.";
        }
        catch (Exception ex)
        {
            await ShowInfoAsync(
                "Reindex",
                "Reindex fehlgeschlagen:" + Environment.NewLine + ex.Message);

            LblStatus.Text = "Reindex fehlgeschlagen: " + ex.Message;
        }
    }

    /// <summary>
    /// Only shows an informational dialog.
    /// </summary>
    private async void OnExternalUrlPlaceholderClicked(object? sender, EventArgs e)
    {
        await ShowInfoAsync(
            "Externe Wissensquellen",
            "Externe Quellen werden später als definierte URLs gespeichert. Es wird keine freie Websuche durch den Avatar geben.");
    }

    /// <summary>
    /// Sends no query: a non-blank question is echoed into the answer editor and then republished
    /// as part of the form state.
    /// </summary>
    private async void OnTestQuestionPlaceholderClicked(object? sender, EventArgs e)
    {
        var question = EditorTestQuestion.Text?.Trim();
        if (string.IsNullOrWhiteSpace(question))
        {
            await ShowInfoAsync("Testabfrage", "Bitte zuerst eine Frage eingeben.");
            return;
        }

        EditorTestAnswer.Text =
            "Testfrage vorgemerkt:\n" +
            question +
            "\n\nBitte für die vollständige Diagnose den Bereich 'Wissensabfrage testen' in View_KIAvatar verwenden.";

        await PublishContextAsync();
    }

    /// <summary>
    /// With neither a main page nor a host page, the message is silently dropped.
    /// </summary>
    private async System.Threading.Tasks.Task ShowInfoAsync(string title, string message)
    {
        if (_mainPage != null)
        {
            await _mainPage.DisplayAlert(title, message, "OK");
            return;
        }

        var page = UiHost.GetHostPage();
        if (page != null)
            await page.DisplayAlert(title, message, "OK");
    }

    /// <summary>
    /// Returns true only when the user picks "Ja"; without any page it returns false, so callers
    /// treat a missing page as a refusal.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> ShowConfirmAsync(string title, string message)
    {
        if (_mainPage != null)
            return await _mainPage.DisplayAlert(title, message, "Ja", "Nein");

        var page = UiHost.GetHostPage();
        return page != null && await page.DisplayAlert(title, message, "Ja", "Nein");
    }

    /// <summary>
    /// Mutable item bound to the internal sources list; Id is needed for deletion and defaults to
    /// an empty string.
    /// </summary>
    public sealed class KnowledgeSourceItem
    {
        public string Id { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string Subtitle { get; set; } = string.Empty;
        public string State { get; set; } = string.Empty;
        public bool CanDelete { get; set; }
    }

    /// <summary>
    /// Immutable item for the external and app knowledge lists, which have no delete action.
    /// </summary>
    public sealed record KnowledgePlaceholderItem(
        string Title,
        string Subtitle,
        string State);
}
