/*
 * Lists monitored e-mails from an IEmailMonitorService, filtered by a status picker, and reports
 * the view's state to an optional assistant context host. On load and after each user action
 * (refresh, filter change, one-off run, settings popup, import, delete all), the list is refreshed
 * and then PublishContextAsync runs, so the published count matches the list just shown. Service
 * errors appear as alerts on the main page, while failures in resolving or publishing the
 * assistant context are ignored.
 */
using CommunityToolkit.Maui.Extensions;
using FireDB.Converters;
using FireDB.Services;
using FireDB.Services.KIAvatar;
using FireDB.Models;

namespace FireDB.Views;

public partial class View_EmailEingang : ContentView
{
    private readonly IEmailMonitorService _svc;
    private readonly MainPage _mainPage;
    /// <summary>
    /// Not readonly because, when the constructor gets null, it is filled in later from the
    /// handler's service provider.
    /// </summary>
    private AssistantContextHost? _assistantContextHost;

    public View_EmailEingang(MainPage mainPage, IEmailMonitorService svc, AssistantContextHost? assistantContextHost = null)
    {
        InitializeComponent();
        _svc = svc;
        _mainPage = mainPage;
        _assistantContextHost = assistantContextHost;

        // Resolution waits for Loaded because Handler and its MauiContext only exist once the view
        // is attached; publishing follows LoadAsync so it reads the freshly loaded ItemsSource.
        Loaded += async (_, __) =>
        {
            TryResolveAssistantContextHost();
            await LoadAsync();
            await PublishContextAsync();
        };
    }

    private void TryResolveAssistantContextHost()
    {
        if (_assistantContextHost != null)
            return;

        try
        {
            IServiceProvider? services = Handler?.MauiContext?.Services;
            // If no host is registered or the lookup throws, the field stays null and
            // PublishContextAsync returns without doing anything.
            _assistantContextHost ??= services?.GetService(typeof(AssistantContextHost)) as AssistantContextHost;
        }
        catch
        {
        }
    }

    private async Task LoadAsync()
    {
        try
        {
            string? status = null;
            // An empty selection or the "(alle)" entry sends a null status, meaning no filter; at
            // most 100 e-mails are requested either way.
            string? selected = StatusPicker?.SelectedItem as string;
            if (!string.IsNullOrWhiteSpace(selected) && selected != "(alle)")
                status = selected;

            var items = await _svc.GetEmailsAsync(status, 100);
            // The list is materialized so PublishContextAsync can count it by casting ItemsSource
            // back to an enumerable of EmailIngestDto.
            EmailList.ItemsSource = items.ToList();
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("E-Mail Monitor", ex.Message, "OK");
        }
    }

    private async Task PublishContextAsync(IEnumerable<string>? openPopups = null)
    {
        if (_assistantContextHost == null)
            return;

        try
        {
            var status = StatusPicker?.SelectedItem as string;
            var items = EmailList.ItemsSource as IEnumerable<FireDB.Models.EmailIngestDto>;
            // If ItemsSource is not that sequence type the cast yields null and the count is 0;
            // after delete all, the empty array also gives 0.
            int count = items?.Count() ?? 0;
            // A blank selection is reported as "(alle)", the same as choosing it; for example,
            // "(alle)" produces the label "Alle Status", while "parsed" is used as both id and
            // label.
            string normalizedStatus = string.IsNullOrWhiteSpace(status) ? "(alle)" : status;

            var viewState = new Dictionary<string, string>
            {
                ["status_filter"] = normalizedStatus,
                ["email_count"] = count.ToString()
            };

            await _assistantContextHost.PublishViewAsync(
                viewKey: "email.eingang",
                viewTitle: "E-Mail Eingang",
                visibleActions: new[]
                {
                    "email.refresh",
                    "email.run_once",
                    "email.open_settings",
                    "email.import_to_einsatz",
                    "email.delete_all"
                },
                selectedEntityType: "email_filter",
                selectedEntityId: normalizedStatus,
                selectedEntityLabel: normalizedStatus == "(alle)" ? "Alle Status" : normalizedStatus,
                openPopups: openPopups ?? Array.Empty<string>(),
                formState: viewState,
                contextNotes: new[]
                {
                    "Ansicht für eingehende E-Mails aus dem Monitor.",
                    "Erkannte Depeschen können serverseitig geparst und in Einsätze übernommen werden."
                });
        }
        catch
        {
        }
    }

    /// <summary>
    /// LoadAsync shows its own errors and returns normally, so the context is still published after
    /// a failed load.
    /// </summary>
    private async void OnRefreshClicked(object sender, EventArgs e)
    {
        await LoadAsync();
        await PublishContextAsync();
    }

    private async void OnStatusChanged(object sender, EventArgs e)
    {
        await LoadAsync();
        await PublishContextAsync();
    }

    private async void OnRunOnceClicked(object sender, EventArgs e)
    {
        try
        {
            // The button stays disabled for the whole run and the finally block re-enables it even
            // when the run or reload throws.
            if (sender is Button b) b.IsEnabled = false;
            await _svc.RunOnceAsync(CancellationToken.None);
            await LoadAsync();
            await PublishContextAsync();
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("E-Mail Monitor", ex.Message, "OK");
        }
        finally
        {
            if (sender is Button b) b.IsEnabled = true;
        }
    }

    private async void OnSettingsClicked(object sender, EventArgs e)
    {
        try
        {
            // The settings popup is announced as open before it is shown, and the context is
            // published again without it once the popup closes.
            await PublishContextAsync(new[] { "email.settings" });
            var popup = new Popup_EmailEinstellungen(_mainPage, _svc, _assistantContextHost);
            await _mainPage.ShowPopupAsync(popup, null, CancellationToken.None);
            await LoadAsync();
            await PublishContextAsync();
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("E-Mail Einstellungen", ex.Message, "OK");
        }
    }

    private async void OnDeleteAllClicked(object sender, EventArgs e)
    {
        try
        {
            bool confirm = await _mainPage.DisplayAlert(
                "E-Mail Monitor",
                "Wirklich ALLE E-Mails im Eingang löschen?\nDies entfernt sämtliche Einträge aus der Tabelle 'einsatz_email'.",
                "Ja, löschen",
                "Abbrechen");

            // Cancelling returns before the button is disabled; the finally block still runs and
            // sets it enabled.
            if (!confirm) return;

            if (sender is Button b) b.IsEnabled = false;

            var deleted = await _svc.DeleteAllInboxEmailsAsync();
            // The list is cleared locally instead of reloaded, so the published count becomes 0
            // without another service call.
            EmailList.ItemsSource = Array.Empty<FireDB.Models.EmailIngestDto>();

            await _mainPage.DisplayAlert("E-Mail Monitor", $"{deleted} E-Mail(s) gelöscht.", "OK");
            await PublishContextAsync();
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("E-Mail Monitor", ex.Message, "OK");
        }
        finally
        {
            if (sender is Button b) b.IsEnabled = true;
        }
    }
 
    private async void OnImportClicked(object sender, EventArgs e)
    {
        try
        {
            if (sender is Button b) b.IsEnabled = false;
            // Only e-mails with status "parsed" are imported; the list is reloaded afterwards to
            // show their current state.
            var inserted = await _svc.ImportEmailsToEinsatzAsync(status: "parsed");
            await _mainPage.DisplayAlert("E-Mail Monitor", $"{inserted} Einträge nach 'einsatz' übernommen.", "OK");
            await LoadAsync();
            await PublishContextAsync();
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("E-Mail Monitor", ex.Message, "OK");
        }
        finally
        {
            if (sender is Button b) b.IsEnabled = true;
        }
    }
}
