/*
 * Edits rules that link spoken patterns containing {query} to a search tool call and an optional
 * follow-up that opens a view, and stores them through a local HTTP service. The constructor fills
 * the pickers and shows a default rule with its JSON preview. The Loaded event then fetches saved
 * rules by GET, and the first saved rule, if any, fills the form. Both preview and save turn the
 * form into a rule through BuildRuleOrThrow, so its validation messages show in the status label
 * or in an alert. Saving POSTs the rule JSON and then reloads the list, while _isLoadingRule keeps
 * rule-picker selection events from firing while the list or form is rewritten.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace FireDB.Views.Popups;

public partial class Popup_KIAvatarActionBuilder : CommunityToolkit.Maui.Views.Popup
{
    /// <summary>
    /// Loopback service root; both the GET that lists rules and the POST that saves one append
    /// /action-builder/rules.
    /// </summary>
    private const string AssistantBaseUrl = "http://127.0.0.1:8765";

    /// <summary>
    /// Shared for reading and writing: WhenWritingNull leaves follow_action out of the JSON when a
    /// rule has none, and case-insensitive names make reading tolerant of key casing.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Kept in the same order as the PickerRules items, so a picker index maps straight to a rule
    /// here.
    /// </summary>
    private readonly List<KiAvatarActionBuilderRule> _loadedRules = [];

    /// <summary>
    /// True while PickerRules items or form fields are being rewritten;
    /// PickerRules_SelectedIndexChanged returns early while it is set.
    /// </summary>
    private bool _isLoadingRule;

    public Popup_KIAvatarActionBuilder()
    {
        InitializeComponent();

        PickerTool.ItemsSource = new List<string>
        {
            "firedb.member.search",
            "firedb.member.get_by_id",
            "firedb.search_members"
        };

        PickerFollowAction.ItemsSource = new List<string>
        {
            "Keine Folgeaktion",
            "client.open_view"
        };

        // The default rule and preview show at once, before the server has answered.
        ApplyDefaultRuleToForm();
        BuildPreview();

        // Loading runs when the popup is shown; LoadExistingRulesAsync catches its own failures,
        // so nothing escapes this async lambda.
        Loaded += async (_, _) => await LoadExistingRulesAsync();
    }

    private void ApplyDefaultRuleToForm()
    {
        EntryRuleName.Text = "Mitglied anzeigen";
        EditorPatterns.Text = "Zeige Mitglied {query}\nÖffne Kamerad {query}";

        PickerTool.SelectedItem = "firedb.member.search";
        PickerFollowAction.SelectedItem = "client.open_view";

        EntryQueryArgument.Text = "query";
        EntryViewKey.Text = "mitglied.detail";
        EntryEntityIdField.Text = "mitglied_id";
    }

    private async Task LoadExistingRulesAsync()
    {
        try
        {
            using var http = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(15)
            };

            // GetFromJsonAsync throws on a non-success status or bad JSON, which lands in the
            // catch below and falls back to the default rule.
            var result = await http.GetFromJsonAsync<ActionBuilderRulesResponse>(
                $"{AssistantBaseUrl}/action-builder/rules",
                _jsonOptions);

            _loadedRules.Clear();

            if (result?.rules != null)
            {
                // Null entries are dropped so every picker index points at a real rule.
                _loadedRules.AddRange(result.rules.Where(x => x != null));
            }

            BindRulesToPicker();

            // With saved rules the first one fills the form; with none, or on any error, the
            // default suggestion is shown instead.
            if (_loadedRules.Count > 0)
            {
                PickerRules.SelectedIndex = 0;
                LoadRuleIntoForm(_loadedRules[0]);
                LblStatus.Text = "Gespeicherte Regeln geladen.";
            }
            else
            {
                ApplyDefaultRuleToForm();
                BuildPreview();
                LblStatus.Text = "Keine gespeicherte Regel gefunden. Standardvorschlag geladen.";
            }
        }
        catch (Exception ex)
        {
            ApplyDefaultRuleToForm();
            BuildPreview();
            LblStatus.Text = $"Regeln konnten nicht geladen werden: {ex.Message}";
        }
    }

    private void BindRulesToPicker()
    {
        // Set before the items are swapped, so selection changes raised by the swap do not load a
        // rule into the form.
        _isLoadingRule = true;

        try
        {
            PickerRules.ItemsSource = null;

            // Label fallback: DisplayName, then RuleName, then RuleId, then a placeholder; e.g.
            // blank DisplayName and RuleName with RuleId "mitglied_anzeigen" shows
            // "mitglied_anzeigen".
            PickerRules.ItemsSource = _loadedRules
                .Select(rule =>
                    !string.IsNullOrWhiteSpace(rule.DisplayName)
                        ? rule.DisplayName
                        : !string.IsNullOrWhiteSpace(rule.RuleName)
                            ? rule.RuleName
                            : !string.IsNullOrWhiteSpace(rule.RuleId)
                                ? rule.RuleId
                                : "Unbenannte Regel")
                .ToList();
        }
        finally
        {
            _isLoadingRule = false;
        }
    }

    private void PickerRules_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (_isLoadingRule)
            return;

        var index = PickerRules.SelectedIndex;
        // SelectedIndex is -1 when nothing is selected; the upper bound guards against an items
        // list that differs from _loadedRules.
        if (index < 0 || index >= _loadedRules.Count)
            return;

        LoadRuleIntoForm(_loadedRules[index]);
    }

    private void LoadRuleIntoForm(KiAvatarActionBuilderRule rule)
    {
        try
        {
            // The finally block resets the flag even if writing a field throws.
            _isLoadingRule = true;

            EntryRuleName.Text = !string.IsNullOrWhiteSpace(rule.DisplayName)
                ? rule.DisplayName
                : !string.IsNullOrWhiteSpace(rule.RuleName)
                    ? rule.RuleName
                    : "Unbenannte Regel";

            // One pattern per line, matching the line split in BuildRuleOrThrow.
            EditorPatterns.Text = rule.Patterns is { Count: > 0 }
                ? string.Join(Environment.NewLine, rule.Patterns)
                : "";

            PickerTool.SelectedItem = rule.Tool?.Name ?? "firedb.member.search";
            EntryQueryArgument.Text = rule.Tool?.QueryArgument ?? "query";

            if (rule.FollowAction == null)
            {
                PickerFollowAction.SelectedItem = "Keine Folgeaktion";
                EntryViewKey.Text = "";
                EntryEntityIdField.Text = "";
            }
            else
            {
                PickerFollowAction.SelectedItem =
                    rule.FollowAction.ToolName ?? "client.open_view";

                // The viewKey entry in Arguments wins over the top-level ViewKey; with Arguments
                // {"viewKey":"a"} and ViewKey "b" the field shows "a".
                EntryViewKey.Text =
                    rule.FollowAction.Arguments != null &&
                    rule.FollowAction.Arguments.TryGetValue("viewKey", out var value)
                        ? value?.ToString() ?? ""
                        : rule.FollowAction.ViewKey ?? "";

                // EntityIdField is preferred; EntityIdArgumentName fills in only when it is blank.
                EntryEntityIdField.Text =
                    string.IsNullOrWhiteSpace(rule.FollowAction.EntityIdField)
                        ? rule.FollowAction.EntityIdArgumentName ?? ""
                        : rule.FollowAction.EntityIdField;
            }

            // The preview comes from the form, not from the raw server JSON, so it shows the rule
            // as it would be saved; the status text set inside is then replaced.
            BuildPreview();
            LblStatus.Text = "Regel geladen.";
        }
        finally
        {
            _isLoadingRule = false;
        }
    }

    private void BtnPreview_Clicked(object? sender, EventArgs e)
    {
        BuildPreview();
    }

    /// <summary>
    /// Async void event handler, so every failure, whether validation, network or server, is caught
    /// here and reported in an alert.
    /// </summary>
    private async void BtnSave_Clicked(object? sender, EventArgs e)
    {
        try
        {
            // Validation throws before any request is made, so an invalid form never reaches the
            // service.
            var rule = BuildRuleOrThrow();

            EditorPreview.Text = JsonSerializer.Serialize(rule, _jsonOptions);

            using var http = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(15)
            };

            var json = JsonSerializer.Serialize(rule, _jsonOptions);
            using var content = new StringContent(json, Encoding.UTF8, "application/json");

            using var response = await http.PostAsync(
                $"{AssistantBaseUrl}/action-builder/rules",
                content);

            var body = await response.Content.ReadAsStringAsync();

            // A non-success response turns its body into the message shown in the error alert.
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException(body);

            LblStatus.Text = "Regel gespeichert.";

            await GetHostPage().DisplayAlert(
                "Aktions-Baukasten",
                "Die Regel wurde gespeichert.",
                "OK");

            // The reload selects the first rule in the list, which need not be the one just saved.
            await LoadExistingRulesAsync();
        }
        catch (Exception ex)
        {
            LblStatus.Text = "Speichern fehlgeschlagen.";
            await GetHostPage().DisplayAlert(
                "Fehler",
                $"Die Regel konnte nicht gespeichert werden:\n{ex.Message}",
                "OK");
        }
    }

    private void BtnClose_Clicked(object? sender, EventArgs e)
    {
        // The close is dispatched to the UI thread; CloseClicked does the same for its own event.
        Dispatcher.Dispatch(async () => await CloseAsync());
    }

    private void CloseClicked(object? sender, EventArgs e)
    {
        Dispatcher.Dispatch(async () => await CloseAsync());
    }

    private void BuildPreview()
    {
        try
        {
            // Validation errors become the status text and clear the preview rather than throwing.
            var rule = BuildRuleOrThrow();
            EditorPreview.Text = JsonSerializer.Serialize(rule, _jsonOptions);
            LblStatus.Text = "Vorschau aktualisiert.";
        }
        catch (Exception ex)
        {
            EditorPreview.Text = "";
            LblStatus.Text = $"Vorschau ungültig: {ex.Message}";
        }
    }

    private KiAvatarActionBuilderRule BuildRuleOrThrow()
    {
        var ruleName = (EntryRuleName.Text ?? "").Trim();
        if (string.IsNullOrWhiteSpace(ruleName))
            throw new InvalidOperationException("Bitte einen Namen für die Regel eingeben.");

        // Splits on CR and LF, trims, drops blanks and removes case-insensitive duplicates while
        // keeping the first; "Zeige {query}\r\n\r\nzeige {QUERY}" gives just "Zeige {query}".
        var patterns = (EditorPatterns.Text ?? string.Empty)
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (patterns.Count == 0)
            throw new InvalidOperationException("Bitte mindestens ein Sprachmuster eingeben.");

        // The placeholder check ignores case, so "{QUERY}" passes.
        if (patterns.Any(x => !x.Contains("{query}", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Jedes Sprachmuster muss aktuell den Platzhalter {query} enthalten.");

        var toolName = PickerTool.SelectedItem?.ToString()?.Trim();
        if (string.IsNullOrWhiteSpace(toolName))
            throw new InvalidOperationException("Bitte ein FireDB-Tool auswählen.");

        var queryArgument = (EntryQueryArgument.Text ?? "").Trim();
        // A blank argument name falls back to "query" rather than failing.
        if (string.IsNullOrWhiteSpace(queryArgument))
            queryArgument = "query";

        KiAvatarActionBuilderFollowAction? followAction = null;
        var followActionSelection = PickerFollowAction.SelectedItem?.ToString();

        // Any other selection, including "Keine Folgeaktion" or none, leaves followAction null, so
        // follow_action is left out of the JSON.
        if (followActionSelection == "client.open_view")
        {
            var viewKey = (EntryViewKey.Text ?? "").Trim();
            var entityIdField = (EntryEntityIdField.Text ?? "").Trim();

            if (string.IsNullOrWhiteSpace(viewKey))
                throw new InvalidOperationException("Für client.open_view muss ein ViewKey angegeben werden.");

            if (string.IsNullOrWhiteSpace(entityIdField))
                throw new InvalidOperationException("Für client.open_view muss ein ID-Feld aus dem Tool-Ergebnis angegeben werden.");

            // viewKey is written both at the top level and in Arguments, and the ID field under
            // both names, covering both fallbacks that LoadRuleIntoForm reads.
            followAction = new KiAvatarActionBuilderFollowAction
            {
                ToolName = "client.open_view",
                ViewKey = viewKey,
                Arguments = new Dictionary<string, object?>
                {
                    ["viewKey"] = viewKey
                },
                EntityIdField = entityIdField,
                EntityIdArgumentName = entityIdField
            };
        }

        // Enabled and Priority are always written as true and 100, and the ID comes from the name,
        // so renaming a rule gives it a new RuleId.
        return new KiAvatarActionBuilderRule
        {
            RuleId = CreateRuleId(ruleName),
            RuleName = ruleName,
            DisplayName = ruleName,
            Enabled = true,
            Priority = 100,
            Patterns = patterns,
            Tool = new KiAvatarActionBuilderTool
            {
                Name = toolName,
                QueryArgument = queryArgument
            },
            FollowAction = followAction
        };
    }

    /// <summary>
    /// Builds an ID from the name: "Öffne Kamerad!" lowercases to "öffne kamerad!", becomes "oeffne
    /// kamerad!", then "oeffne_kamerad_", and is trimmed to "oeffne_kamerad"; a name of only
    /// symbols yields "".
    /// </summary>
    private static string CreateRuleId(string text)
    {
        // Lowercasing comes first, so uppercase umlauts are also replaced.
        var normalized = text
            .Trim()
            .ToLowerInvariant()
            .Replace("ä", "ae")
            .Replace("ö", "oe")
            .Replace("ü", "ue")
            .Replace("ß", "ss");

        var chars = normalized
            .Select(ch => char.IsLetterOrDigit(ch) ? ch : '_')
            .ToArray();

        var result = new string(chars);

        // Runs of underscores, e.g. from " - ", collapse to one.
        while (result.Contains("__", StringComparison.Ordinal))
            result = result.Replace("__", "_");

        return result.Trim('_');
    }

    private Page GetHostPage()
    {
        // Alerts go to the page of the first application window; with none, this throws.
        return Application.Current?.Windows.FirstOrDefault()?.Page
            ?? throw new InvalidOperationException("Keine aktive Page gefunden.");
    }

    /// <summary>
    /// Property names are lowercase and snake_case to match the service's JSON keys directly; only
    /// rules is read.
    /// </summary>
    private sealed class ActionBuilderRulesResponse
    {
        public bool success { get; set; }
        public string? message { get; set; }
        public string? config_path { get; set; }
        public List<KiAvatarActionBuilderRule>? rules { get; set; }
    }

    /// <summary>
    /// Serialized with snake_case names through JsonPropertyName.
    /// </summary>
    private sealed class KiAvatarActionBuilderRule
    {
        [JsonPropertyName("rule_id")]
        public string RuleId { get; set; } = "";

        [JsonPropertyName("rule_name")]
        public string? RuleName { get; set; }

        [JsonPropertyName("display_name")]
        public string DisplayName { get; set; } = "";

        [JsonPropertyName("enabled")]
        public bool Enabled { get; set; } = true;

        [JsonPropertyName("priority")]
        public int Priority { get; set; } = 100;

        [JsonPropertyName("patterns")]
        public List<string> Patterns { get; set; } = [];

        [JsonPropertyName("tool")]
        public KiAvatarActionBuilderTool Tool { get; set; } = new();

        [JsonPropertyName("follow_action")]
        public KiAvatarActionBuilderFollowAction? FollowAction { get; set; }
    }

    private sealed class KiAvatarActionBuilderTool
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("query_argument")]
        public string QueryArgument { get; set; } = "query";
    }

    private sealed class KiAvatarActionBuilderFollowAction
    {
        [JsonPropertyName("tool_name")]
        public string? ToolName { get; set; }

        [JsonPropertyName("viewKey")]
        public string? ViewKey { get; set; }

        /// <summary>
        /// Values typed object come back from deserialization as JsonElement, so LoadRuleIntoForm
        /// reads them through ToString.
        /// </summary>
        [JsonPropertyName("arguments")]
        public Dictionary<string, object?> Arguments { get; set; } = [];

        [JsonPropertyName("entity_id_field")]
        public string EntityIdField { get; set; } = "";

        [JsonPropertyName("entity_id_argument_name")]
        public string EntityIdArgumentName { get; set; } = "";
    }
}
