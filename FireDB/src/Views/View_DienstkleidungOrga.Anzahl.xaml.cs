/*
 * Keeps a quantity entry limited to digits. On each text change it strips non-digits and writes
 * the cleaned text back. On focus loss it cleans the text again. Both handlers copy the parsed
 * value into the bound row's anzahl.
 */
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using FireDB.Models;
using FireDB.Services;
using FireDB.ViewModels;

namespace FireDB.Views
{
    public partial class View_DienstkleidungOrga : ContentView
    {
        /// <summary>Schreibt ausschließlich numerische Ziffern in das Feld; Bindung nur an TextChanged.</summary>
        private void OnAnzahlTextChanged(object? sender, TextChangedEventArgs e)
        {
            if (sender is not Entry entry)
                return;
            var raw = e.NewTextValue ?? string.Empty;
            var numeric = new string(raw.Where(char.IsDigit).ToArray());
            // Writing entry.Text below raises TextChanged again. That second call finds the text
            // already clean and returns here.
            if (numeric == raw)
                return;
            entry.Text = numeric;
            // Empty digits (from "abc") or too many digits fail TryParse and leave anzahl
            // unchanged.
            if (entry.BindingContext is PoolAggregateRowDto row && int.TryParse(numeric, out var n))
                row.anzahl = n;
        }

        /// <summary>Nach System-„Einfügen“ (z. B. Kontextmenü) Ergebnis prüfen und ggf. verwerfen.</summary>
        private void OnAnzahlLostFocus(object? sender, FocusEventArgs e)
        {
            if (sender is not Entry entry)
                return;
            var raw = new string((entry.Text ?? "").Where(char.IsDigit).ToArray());
            entry.Text = raw;
            // Unlike the text handler, this runs even when the text was already clean.
            if (entry.BindingContext is PoolAggregateRowDto row && int.TryParse(raw, out var n))
                row.anzahl = n;
        }
    }
}
