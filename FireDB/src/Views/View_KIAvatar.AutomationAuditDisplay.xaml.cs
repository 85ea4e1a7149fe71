/*
 * Turns one AiAgentExecution record into display-ready texts and a status color for the avatar
 * view's automation audit. The constructor derives every property once from the execution and
 * keeps no reference to it, so later changes to the record are not reflected.
 */
using System;
using FireDB.KIAvatar.Services;
using FireDB.KIAvatar;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Media;
using System.Windows.Input;
using Microsoft.Maui.Controls.Xaml;

namespace FireDB.Views;

public partial class View_KIAvatar : ContentView
{
    private sealed class AutomationAuditDisplay
    {
        public AutomationAuditDisplay(AiAgentExecution execution)
        {
            TargetKeyText = $"Key: {execution.TargetPipelineKey}";
            ActionName = execution.ActionTitle;
            SuccessText = execution.Success ? "Status: Erfolg" : "Status: Fehler";
            SuccessColor = execution.Success ? Colors.LightGreen : Colors.OrangeRed;
            TimestampText = execution.StartedAtText;
            // A blank or whitespace-only message gets a fixed placeholder; any other message is
            // trimmed, so "  ok \n" shows as "ok".
            Message = string.IsNullOrWhiteSpace(execution.Message) ? "Keine Modulantwort erhalten." : execution.Message.Trim();
            // "BackendAssisted" in any casing selects the server-side text; any other source,
            // including null, gets the local text.
            SourceText = string.Equals(execution.Source, "BackendAssisted", StringComparison.OrdinalIgnoreCase)
                ? "Zug wurde serverseitig vorbereitet und ueber den Avatar ausgeliefert."
                : "Zug wurde lokal im Avatar-Modul ausgeloest.";
            // A zero or negative timeout yields an empty string instead of "Timeout: 0s"; 30 gives
            // "Timeout: 30s".
            TimeoutText = execution.TimeoutSeconds > 0
                ? $"Timeout: {execution.TimeoutSeconds}s"
                : string.Empty;
        }

        public string TargetKeyText { get; set; }
        public string ActionName { get; set; }
        public string SuccessText { get; set; }
        /// <summary>
        /// Light green or orange-red, chosen by the same Success flag as SuccessText.
        /// </summary>
        public Color SuccessColor { get; set; }
        public string TimestampText { get; set; }
        public string Message { get; set; }
        public string SourceText { get; set; }
        public string TimeoutText { get; set; }
    }

}
