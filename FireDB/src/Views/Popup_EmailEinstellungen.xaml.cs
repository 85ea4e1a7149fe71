/*
 * A popup that edits the email intake settings: the IMAP and SMTP connection data, the filters
 * that recognise dispatch mails, and a list of parser fields. On first open it loads the settings
 * from the monitor service into the entries and into ParserFields. It then publishes a snapshot of
 * the form to an assistant context host, if one can be found. The add, remove and load-defaults
 * handlers change only the form and publish again. Only Save writes back through the service,
 * turning blank text into null and parsing the ports, and then closes the popup; Cancel closes
 * without saving.
 */
using CommunityToolkit.Maui.Views;
using FireDB.Models;
using FireDB.Services;
using FireDB.Services.KIAvatar;
using System.Collections.ObjectModel;

namespace FireDB.Views;

public partial class Popup_EmailEinstellungen : Popup
{
    /// <summary>
    /// The page that shows every alert and confirmation dialog in this popup.
    /// </summary>
    private readonly Page _hostPage;
    private readonly IEmailMonitorService _svc;
    /// <summary>
    /// Not readonly: when none is passed in, it may be resolved later from the handler's service
    /// provider.
    /// </summary>
    private AssistantContextHost? _assistantContextHost;
    /// <summary>
    /// Makes loading happen once per instance, so a later Opened event does not overwrite edits
    /// already made in the form.
    /// </summary>
    private bool _loaded;

    /// <summary>
    /// Each row item carries its own copy of the allowed keys, so a binding whose context is the
    /// row can still reach the key list.
    /// </summary>
    public sealed class EmailParserFieldEditItem : EmailParserFieldDto
    {
        public IList<string> AvailableKeys { get; } = EmailIngestSettingsDto.AllowedKeys.ToList();
    }

    /// <summary>
    /// Observable, so the bound list in the view updates when rows are added, removed or cleared.
    /// </summary>
    public ObservableCollection<EmailParserFieldEditItem> ParserFields { get; } = new();
    /// <summary>
    /// Also read by OnAddFieldClicked to choose a key for a new row.
    /// </summary>
    public IList<string> AvailableKeys { get; } = EmailIngestSettingsDto.AllowedKeys.ToList();

    public Popup_EmailEinstellungen(Page hostPage, IEmailMonitorService svc, AssistantContextHost? assistantContextHost = null)
    {
        InitializeComponent();
        // The popup is its own binding context, so the XAML binds directly to ParserFields and
        // AvailableKeys.
        BindingContext = this;
        _hostPage = hostPage;
        _svc = svc;
        _assistantContextHost = assistantContextHost;

        // The host is looked up here and not in the constructor, because the handler and its
        // MauiContext may not exist until the popup is shown.
        Opened += async (_, __) =>
        {
            TryResolveAssistantContextHost();
            if (_loaded) return;
            // The flag is set before the first await, so an Opened event raised while loading is
            // still running does not start a second load.
            _loaded = true;
            await LoadAsync();
            // Published after loading, so the form values in the snapshot are the loaded ones.
            await PublishPopupContextAsync();
        };
    }


    private void TryResolveAssistantContextHost()
    {
        // A host passed to the constructor, or one found earlier, is kept and no lookup is done.
        if (_assistantContextHost != null)
        {
            return;
        }

        try
        {
            // A missing handler or service leaves the host null, and PublishPopupContextAsync then
            // does nothing; exceptions are swallowed for the same reason.
            var services = Handler?.MauiContext?.Services;
            _assistantContextHost ??= services?.GetService(typeof(FireDB.Services.KIAvatar.AssistantContextHost)) as FireDB.Services.KIAvatar.AssistantContextHost;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Failures of the assistant are swallowed, so they never break loading, editing or saving.
    /// </summary>
    private async Task PublishPopupContextAsync()
    {
        if (_assistantContextHost == null)
        {
            return;
        }

        try
        {
            // The form state holds only the inbox address, the hosts, the dispatch sender and the
            // row count; passwords, users and ports are not passed on.
            await _assistantContextHost.PublishViewAsync(
                viewKey: "email.eingang",
                viewTitle: "E-Mail Eingang",
                visibleActions: new[]
                {
                    "email.settings.save",
                    "email.settings.cancel",
                    "email.settings.load_defaults",
                    "email.settings.add_parser_field",
                    "email.settings.remove_parser_field"
                },
                selectedEntityLabel: "E-Mail Einstellungen",
                openPopups: new[] { "email.settings" },
                formState: new Dictionary<string, string?>
                {
                    ["view"] = "email_settings",
                    ["mode"] = "monitor",
                    ["inbox_email"] = InboxEmailEntry.Text,
                    ["imap_host"] = ImapHostEntry.Text,
                    ["smtp_host"] = SmtpHostEntry.Text,
                    ["depesche_sender"] = DepescheSenderEntry.Text,
                    ["parser_field_count"] = ParserFields.Count.ToString()
                },
                contextNotes: new[] { "Popup zur Pflege von IMAP-, SMTP- und Parser-Einstellungen.", "Parser-Bausteine definieren die Zuordnung erkannter Felder aus Einsatzdepeschen." });
        }
        catch
        {
        }
    }

    /// <summary>
    /// Copies every setting into its control and each parser field into a new edit item, so editing
    /// a row never changes the loaded DTO. A null port shows as empty text. On an exception the
    /// message is shown and any fields already filled stay as they are.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            var s = await _svc.GetSettingsAsync();

            InboxEmailEntry.Text = s.inbox_email;
            ImapHostEntry.Text = s.imap_host;
            ImapPortEntry.Text = s.imap_port?.ToString();
            ImapUserEntry.Text = s.imap_user;
            ImapPasswordEntry.Text = s.imap_password;
            ImapUseSslSwitch.IsToggled = s.imap_use_ssl;
            ImapInboxFolderEntry.Text = s.imap_folder_in;
            ImapProcessedFolderEntry.Text = s.imap_folder_processed;
            ImapFailedFolderEntry.Text = s.imap_folder_failed;

            SmtpHostEntry.Text = s.smtp_host;
            SmtpPortEntry.Text = s.smtp_port?.ToString();
            SmtpUserEntry.Text = s.smtp_user;
            SmtpPasswordEntry.Text = s.smtp_password;
            SmtpFromEntry.Text = s.smtp_from_addr;
            SmtpStartTlsSwitch.IsToggled = s.smtp_starttls;
            SmtpUseTlsSwitch.IsToggled = s.smtp_use_tls;

            DepescheSenderEntry.Text = s.depesche_sender;
            DepescheSubjectEntry.Text = s.depesche_subject_contains;
            DepescheBodyEntry.Text = s.depesche_body_contains;

            // Cleared first, so the rows are replaced and not appended to.
            ParserFields.Clear();
            // A null parser_fields list counts as empty.
            foreach (var f in s.parser_fields ?? new List<EmailParserFieldDto>())
                ParserFields.Add(new EmailParserFieldEditItem
                {
                    key = f.key,
                    label = f.label,
                    pattern = f.pattern,
                    enabled = f.enabled
                });
        }
        catch (Exception ex)
        {
            await _hostPage.DisplayAlert("E-Mail Einstellungen", ex.Message, "OK");
        }
    }

    private async void OnAddFieldClicked(object sender, EventArgs e)
    {
        // Takes the first allowed key that no row uses yet, comparing case-insensitively. If all
        // keys are used, the first key is repeated, and if the list is empty the literal is used.
        // Example: keys [a, b] and one row with key "A" give "b".
        var defaultKey = AvailableKeys.FirstOrDefault(k => ParserFields.All(x => !string.Equals(x.key, k, StringComparison.OrdinalIgnoreCase)))
                         ?? AvailableKeys.FirstOrDefault()
                         ?? "einsatzstrasse";

        // The label starts equal to the key, the pattern starts empty and the row starts enabled.
        ParserFields.Add(new EmailParserFieldEditItem
        {
            key = defaultKey,
            label = defaultKey,
            pattern = string.Empty,
            enabled = true
        });
        // Published again so parser_field_count matches the new row count.
        await PublishPopupContextAsync();
    }

    private async void OnRemoveFieldClicked(object sender, EventArgs e)
    {
        // The row comes from the button's CommandParameter; any other sender removes nothing, but
        // the context is still published.
        if (sender is Button btn && btn.CommandParameter is EmailParserFieldEditItem item)
        {
            if (ParserFields.Contains(item))
                ParserFields.Remove(item);
        }
        await PublishPopupContextAsync();
    }

    private async void OnLoadDefaultsClicked(object sender, EventArgs e)
    {
        // Asks first, because the defaults overwrite every unsaved edit in the form.
        var proceed = await _hostPage.DisplayAlert(
            "Standard laden",
            "Die aktuell bearbeiteten Werte werden auf Standardwerte zurückgesetzt. Noch nicht gespeicherte Änderungen gehen verloren.",
            "Ja",
            "Abbrechen");

        if (!proceed)
            return;

        // Defaults change only the controls; nothing is stored until Save. Unlike LoadAsync,
        // parser_fields is used without a null fallback, so CreateDefault must return a list.
        var defaults = EmailIngestSettingsDto.CreateDefault();

        InboxEmailEntry.Text = defaults.inbox_email;
        ImapHostEntry.Text = defaults.imap_host;
        ImapPortEntry.Text = defaults.imap_port?.ToString();
        ImapUserEntry.Text = defaults.imap_user;
        ImapPasswordEntry.Text = defaults.imap_password;
        ImapUseSslSwitch.IsToggled = defaults.imap_use_ssl;
        ImapInboxFolderEntry.Text = defaults.imap_folder_in;
        ImapProcessedFolderEntry.Text = defaults.imap_folder_processed;
        ImapFailedFolderEntry.Text = defaults.imap_folder_failed;

        SmtpHostEntry.Text = defaults.smtp_host;
        SmtpPortEntry.Text = defaults.smtp_port?.ToString();
        SmtpUserEntry.Text = defaults.smtp_user;
        SmtpPasswordEntry.Text = defaults.smtp_password;
        SmtpFromEntry.Text = defaults.smtp_from_addr;
        SmtpStartTlsSwitch.IsToggled = defaults.smtp_starttls;
        SmtpUseTlsSwitch.IsToggled = defaults.smtp_use_tls;

        DepescheSenderEntry.Text = defaults.depesche_sender;
        DepescheSubjectEntry.Text = defaults.depesche_subject_contains;
        DepescheBodyEntry.Text = defaults.depesche_body_contains;

        ParserFields.Clear();
        foreach (var f in defaults.parser_fields)
            ParserFields.Add(new EmailParserFieldEditItem
            {
                key = f.key,
                label = f.label,
                pattern = f.pattern,
                enabled = f.enabled
            });
        await PublishPopupContextAsync();
    }

    private async void OnSaveClicked(object sender, EventArgs e)
    {
        try
        {
            // Disabled during the save to block a second click; the finally block enables it
            // again.
            if (sender is Button btn)
                btn.IsEnabled = false;

            // Text is trimmed and blank text becomes null, a port that does not parse becomes
            // null, and switches are copied as they are. Rows with a blank key are dropped, which
            // is why the non-null assertion on the normalized key holds.
            var dto = new EmailIngestSettingsDto
            {
                inbox_email = Normalize(InboxEmailEntry.Text),
                imap_host = Normalize(ImapHostEntry.Text),
                imap_port = ParseNullableInt(ImapPortEntry.Text),
                imap_user = Normalize(ImapUserEntry.Text),
                imap_password = Normalize(ImapPasswordEntry.Text),
                imap_use_ssl = ImapUseSslSwitch.IsToggled,
                imap_folder_in = Normalize(ImapInboxFolderEntry.Text),
                imap_folder_processed = Normalize(ImapProcessedFolderEntry.Text),
                imap_folder_failed = Normalize(ImapFailedFolderEntry.Text),

                smtp_host = Normalize(SmtpHostEntry.Text),
                smtp_port = ParseNullableInt(SmtpPortEntry.Text),
                smtp_user = Normalize(SmtpUserEntry.Text),
                smtp_password = Normalize(SmtpPasswordEntry.Text),
                smtp_from_addr = Normalize(SmtpFromEntry.Text),
                smtp_starttls = SmtpStartTlsSwitch.IsToggled,
                smtp_use_tls = SmtpUseTlsSwitch.IsToggled,

                depesche_sender = Normalize(DepescheSenderEntry.Text),
                depesche_subject_contains = Normalize(DepescheSubjectEntry.Text),
                depesche_body_contains = Normalize(DepescheBodyEntry.Text),

                parser_fields = ParserFields
                    .Where(x => !string.IsNullOrWhiteSpace(x.key))
                    .Select(x => new EmailParserFieldDto
                    {
                        key = Normalize(x.key)!,
                        label = Normalize(x.label),
                        pattern = Normalize(x.pattern),
                        enabled = x.enabled
                    })
                    .ToList()
            };

            // If saving throws, the alert in the catch block shows the message and the popup stays
            // open for corrections.
            await _svc.SaveSettingsAsync(dto);
            await PublishPopupContextAsync();
            await _hostPage.DisplayAlert("E-Mail Einstellungen", "Einstellungen gespeichert.", "OK");
            // The close is queued on the dispatcher and runs only after the user has dismissed the
            // success alert.
            Dispatcher.Dispatch(async () => await CloseAsync());
        }
        catch (Exception ex)
        {
            await _hostPage.DisplayAlert("E-Mail Einstellungen", ex.Message, "OK");
        }
        finally
        {
            if (sender is Button btn)
                btn.IsEnabled = true;
        }
    }

    private void OnCancelClicked(object sender, EventArgs e)
    {
        // Closes without writing anything; edits in the form are discarded.
        Dispatcher.Dispatch(async () => await CloseAsync());
    }

    /// <summary>
    /// Example: "  host  " gives "host", while "   " and null both give null, so empty fields are
    /// stored as null and not as empty strings.
    /// </summary>
    private static string? Normalize(string? value)
    {
        var v = value?.Trim();
        return string.IsNullOrWhiteSpace(v) ? null : v;
    }

    /// <summary>
    /// Example: " 25 " gives 25, while "", null and "abc" give null.
    /// </summary>
    private static int? ParseNullableInt(string? value)
        => int.TryParse(value?.Trim(), out var n) ? n : null;
}
