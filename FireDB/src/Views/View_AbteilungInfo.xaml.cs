/*
 * Lets a user build notification rules from a role, a table, a column of that table, a trigger
 * mode, an optional output column and a message, and lists or deletes the rules held by the
 * injected AbteilungInfoStore. When the view is loaded, tables are fetched first and then the rule
 * list. Picking a table fills both column pickers. Saving checks the inputs, sends a create DTO
 * and reloads the list. Every failure is caught per handler and shown through the MainPage alert.
 */
using System.Collections.Generic;
using System.Linq;
using FireDB.Models;

namespace FireDB.Views;

public partial class View_AbteilungInfo : ContentView
{
    private readonly FireDB.Services.AbteilungInfoStore _storeAbteilungInfo;
    private readonly MainPage _mainPage;

    /// <summary>
    /// Fixed choices for RolePicker; the picked string is sent unchanged as mitgliedrolle.
    /// </summary>
    private readonly List<string> _roles = new()
    {
        "Admin",
        "Mannschaft",
        "Einsatzleiter",
        "Ortsbrandmeister",
        "Gerätewart"
    };

    /// <summary>
    /// Mode strings offered in ModePicker; the chosen one is sent unchanged as trigger_mode.
    /// </summary>
    private readonly List<string> _modes = new()
    {
        "any",
        "count_gt",
        "not_empty",
        "equals",
        "bool_equals",
        "date_before_today",
        "date_after_today"
    };

    public View_AbteilungInfo(MainPage mainPage, FireDB.Services.AbteilungInfoStore storeAbteilungInfo)
    {
        InitializeComponent();

        _mainPage = mainPage;
        _storeAbteilungInfo = storeAbteilungInfo;

        RolePicker.ItemsSource = _roles;
        ModePicker.ItemsSource = _modes;

        TablePicker.SelectedIndexChanged += TablePicker_SelectedIndexChanged;

        // Tables are awaited before rules, and each loader catches its own errors, so a failed
        // table load still lets the rules load.
        Loaded += async (_, __) =>
        {
            await LoadTablesAsync();
            await LoadRulesAsync();
        };
    }

    private async Task LoadTablesAsync()
    {
        try
        {
            var tables = await _storeAbteilungInfo.GetTablesAsync();

            // Blank or whitespace names are dropped, so the picker holds only usable table names.
            TablePicker.ItemsSource = tables
                .Select(t => t.name)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler", "Tabellen konnten nicht geladen werden: " + ex.Message, "OK");
        }
    }

    private async void TablePicker_SelectedIndexChanged(object? sender, EventArgs e)
    {
        try
        {
            // Both column pickers are cleared first, so a blank selection or a failed column fetch
            // leaves no columns from the previous table selectable.
            ColumnPicker.ItemsSource = null;
            OutputColumnPicker.ItemsSource = null;

            var table = TablePicker.SelectedItem as string;
            if (string.IsNullOrWhiteSpace(table))
                return;

            var cols = await _storeAbteilungInfo.GetColumnsAsync(table);

            var names = cols
                .Select(c => c.name)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();

            // The same list instance backs both pickers, so they always offer identical columns.
            ColumnPicker.ItemsSource = names;
            OutputColumnPicker.ItemsSource = names;

            // Clears any selection so no column is preselected for the new table.
            ColumnPicker.SelectedIndex = -1;
            OutputColumnPicker.SelectedIndex = -1;
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler", "Spalten konnten nicht geladen werden: " + ex.Message, "OK");
        }
    }

    private async Task LoadRulesAsync()
    {
        try
        {
            var rules = await _storeAbteilungInfo.GetRulesAsync(null);
            // Replacing the whole source refreshes the list after every save and delete.
            RulesCv.ItemsSource = rules;
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler", "Regeln konnten nicht geladen werden: " + ex.Message, "OK");
        }
    }

    private async void SaveButton_Clicked(object? sender, EventArgs e)
    {
        try
        {
            var role = RolePicker.SelectedItem as string;
            var table = TablePicker.SelectedItem as string;
            var column = ColumnPicker.SelectedItem as string;
            var mode = ModePicker.SelectedItem as string;
            var outCol = OutputColumnPicker.SelectedItem as string;
            // A null editor text stays null and is rejected by the check below, as is a message of
            // only spaces.
            var msg = MessageEditor.Text?.Trim();

            // The output column is left out of this check because it is optional.
            if (string.IsNullOrWhiteSpace(role) || string.IsNullOrWhiteSpace(table) || string.IsNullOrWhiteSpace(column) || string.IsNullOrWhiteSpace(mode) || string.IsNullOrWhiteSpace(msg))
            {
                await _mainPage.DisplayAlert("Hinweis", "Bitte Rolle, Tabelle, Attribut, Trigger-Art und Nachricht ausfüllen.", "OK");
                return;
            }

            string? value = null;

            // These three modes are refused here, so only any, not_empty, date_before_today and
            // date_after_today ever reach the store.
            if (mode == "count_gt" || mode == "equals" || mode == "bool_equals")
            {
                await _mainPage.DisplayAlert("Hinweis", $"Trigger-Art '{mode}' benötigt normalerweise einen Trigger-Wert. (Der Trigger-Wert ist aktuell in der UI entfernt.)", "OK");
                return;
            }

            // A blank output column becomes null, trigger_value stays null and every new rule is
            // created active.
            var dto = new AbteilungInfoRuleCreateDto
            {
                mitgliedrolle = role,
                trigger_tabelle = table,
                trigger_attribut = column,
                output_attribut = string.IsNullOrWhiteSpace(outCol) ? null : outCol,
                trigger_mode = mode,
                trigger_value = value,
                nachricht = msg,
                active = true
            };

            await _storeAbteilungInfo.CreateRuleAsync(dto);

            // Only the message and output column are reset, so role, table, column and mode remain
            // set for the next rule.
            MessageEditor.Text = "";
            OutputColumnPicker.SelectedIndex = -1;

            await LoadRulesAsync();

            await _mainPage.DisplayAlert("OK", "Regel gespeichert.", "OK");
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
        }
    }

    private async void DeleteRule_Clicked(object? sender, EventArgs e)
    {
        try
        {
            if (sender is not ImageButton btn) return;
            if (btn.CommandParameter is null) return;

            // CommandParameter must convert to a number; for example "42" gives 42, while text
            // like "abc" throws and is shown in the alert.
            var id = Convert.ToInt64(btn.CommandParameter);

            await _storeAbteilungInfo.DeleteRuleAsync(id);
            // The list is reloaded only after the delete succeeds.
            await LoadRulesAsync();
        }
        catch (Exception ex)
        {
            await _mainPage.DisplayAlert("Fehler", ex.Message, "OK");
        }
    }
}
