/*
 * Shows an answer text with a composed source line, then closes itself twelve seconds after
 * opening unless it was closed first. The Opened handler starts a cancellable delay on the
 * dispatcher, and the Closed handler marks the popup closed and cancels that token source, so the
 * delayed close is skipped.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Views;

namespace FireDB.Views.Popups;

public partial class Popup_KIAvatarAnswer : Popup
{
    private bool _isClosed;
    private CancellationTokenSource? _autoCloseCts;

    /// <summary>
    /// Passes answer as the detailed answer and source as the document, so a non-blank source reads
    /// "Quelle: Dokument: &lt;source&gt;".
    /// </summary>
    public Popup_KIAvatarAnswer(string answer, string source)
        : this(null, answer, source, null, null, null)
    {
    }

    public Popup_KIAvatarAnswer(
        string shortAnswer,
        string detailedAnswer,
        string sourceDocument,
        string sourceLabel,
        string sourceChunkIndex,
        string confidence)
    {
        InitializeComponent();

        // A non-blank detailed answer wins; otherwise the short answer is used, or a fixed text
        // when that is null.
        LblAnswer.Text = string.IsNullOrWhiteSpace(detailedAnswer)
            ? shortAnswer ?? "Keine Antwort vorhanden."
            : detailedAnswer;

        var src = new System.Collections.Generic.List<string>();

        if (!string.IsNullOrWhiteSpace(sourceLabel))
            src.Add(sourceLabel!);

        if (!string.IsNullOrWhiteSpace(sourceDocument))
            src.Add($"Dokument: {sourceDocument}");

        if (!string.IsNullOrWhiteSpace(sourceChunkIndex))
            src.Add($"Chunk: {sourceChunkIndex}");

        if (!string.IsNullOrWhiteSpace(confidence))
            src.Add($"Confidence: {confidence}");

        // Blank parts are skipped: document "a.pdf" with confidence "0.9" gives "Quelle: Dokument:
        // a.pdf · Confidence: 0.9".
        LblSource.Text = src.Count == 0
            ? string.Empty
            : "Quelle: " + string.Join(" · ", src);

        Opened += Popup_KIAvatarAnswer_Opened;
        Closed += Popup_KIAvatarAnswer_Closed;
    }

    private void Popup_KIAvatarAnswer_Opened(object? sender, EventArgs e)
    {
        // Cancels a delay left from an earlier opening, so only one auto-close is pending.
        _autoCloseCts?.Cancel();
        _autoCloseCts = new CancellationTokenSource();

        var token = _autoCloseCts.Token;

        this.Dispatcher.Dispatch(async () =>
        {
            try
            {
                await Task.Delay(12000, token);

                // Skips closing when the popup was already closed during the wait.
                if (token.IsCancellationRequested || _isClosed)
                    return;

                _isClosed = true;
                await this.CloseAsync();
            }
            catch (TaskCanceledException)
            {
            }
            catch
            {
            }
        });
    }

    private void Popup_KIAvatarAnswer_Closed(object? sender, EventArgs e)
    {
        _isClosed = true;

        try
        {
            _autoCloseCts?.Cancel();
            _autoCloseCts?.Dispose();
            _autoCloseCts = null;
        }
        catch
        {
        }
    }
}
