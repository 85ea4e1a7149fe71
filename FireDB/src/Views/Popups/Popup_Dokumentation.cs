/*
 * Loads a Word (.docx) file bundled with the app for the view that opened the popup, turns its
 * body into a self-contained dark-themed HTML page and shows it in a WebView. The constructor
 * records the view's type name and queues the load on the dispatcher. LoadDocumentationAsync
 * resolves the package path, copies the asset into memory and hands it to ConvertDocxToHtml. The
 * converter walks paragraphs and tables in body order, sharing one ListState so consecutive
 * numbered paragraphs land in a single <ul>, and it recurses into table cells with a fresh
 * ListState each. Any failure while loading or converting swaps the WebView for a text fallback.
 */
using System.Text;
using CommunityToolkit.Maui.Views;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using FireDB.Views;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace FireDB.Views.Popups;

public partial class Popup_Dokumentation : Popup
{
    /// <summary>
    /// Type name of the view that opened the popup, or "View_Main" when that view is null; it is
    /// used both in the title and for the path lookup.
    /// </summary>
    private readonly string _currentViewName;

    /// <summary>
    /// Case-insensitive lookup from view name to package path. Names found here take this path
    /// instead of the default "Dokumentation/{name}.docx" built in ResolveDocumentationPath.
    /// </summary>
    private static readonly Dictionary<string, string> ExplicitDocMap =
        new(StringComparer.OrdinalIgnoreCase)
        {
            { "MainPage", "Dokumentation/MainPage.docx" },
            { "View_Main", "Dokumentation/View_Main.docx" },
            { "View_EmailEingang", "Dokumentation/View_EmailEingang.docx" }
        };

    /// <summary>
    /// Mutable flag passed to every append call, so one paragraph can open a &lt;ul&gt; that a
    /// later paragraph, a table or the end of the container closes. It tracks a single open list
    /// with no nesting depth.
    /// </summary>
    private sealed class ListState
    {
        public bool IsOpen { get; set; }
    }

    public Popup_Dokumentation(ContentView currentView)
    {
        InitializeComponent();

        _currentViewName = currentView?.GetType().Name ?? "View_Main";

        // Queues the load so it runs after construction finishes; the async lambda is not awaited,
        // so LoadDocumentationAsync catches its own exceptions and reports them through the
        // fallback label.
        Dispatcher.Dispatch(async () => await LoadDocumentationAsync());
    }

    private async Task LoadDocumentationAsync()
    {
        try
        {
            LblTitel.Text = $"Dokumentation – {_currentViewName}";
            LblViewInfo.Text = $"Aktive View: {_currentViewName}";

            var filePath = ResolveDocumentationPath(_currentViewName);

            // A missing asset throws here, from the retry inside OpenDocumentationStreamAsync, and
            // lands in the FileNotFoundException handler below.
            using var packageStream = await OpenDocumentationStreamAsync(filePath);
            // The package stream is copied into a MemoryStream so the OpenXML reader gets a
            // seekable stream; the copy leaves the position at the end, so it must be rewound to 0
            // before conversion.
            using var memory = new MemoryStream();
            await packageStream.CopyToAsync(memory);
            memory.Position = 0;

            var html = ConvertDocxToHtml(memory, _currentViewName);

            DocWebView.Source = new HtmlWebViewSource
            {
                Html = html
            };

            DocWebView.IsVisible = true;
            FallbackScroll.IsVisible = false;
        }
        catch (FileNotFoundException)
        {
            // Path resolution is repeated here to show the expected asset path and the
            // Resources/Raw location with the MauiAsset build action that packaging needs.
            ShowFallback(
                $"Keine Dokumentation für die aktuelle View gefunden.\n\n" +
                $"Aktive View: {_currentViewName}\n" +
                $"Erwartete Datei: {ResolveDocumentationPath(_currentViewName)}\n\n" +
                $"Bitte prüfen:\n" +
                $"- Datei liegt unter Resources/Raw/{ResolveDocumentationPath(_currentViewName)}\n" +
                $"- Build Action = MauiAsset");
        }
        catch (Exception ex)
        {
            // Catches every other failure, for example a file that is not a valid Word package,
            // and shows only the exception message.
            ShowFallback(
                $"Die Dokumentation konnte nicht geladen werden.\n\n" +
                $"View: {_currentViewName}\n" +
                $"Fehler: {ex.Message}");
        }
    }

    /// <summary>
    /// Inverse of the success path: shows the scrollable text and hides the WebView.
    /// </summary>
    private void ShowFallback(string text)
    {
        FallbackLabel.Text = text;
        FallbackScroll.IsVisible = true;
        DocWebView.IsVisible = false;
    }

    /// <summary>
    /// Tries the full relative path first. On any exception it retries with just the file name, so
    /// "Dokumentation/View_Main.docx" becomes "View_Main.docx". An exception from the second
    /// attempt reaches the caller.
    /// </summary>
    private static async Task<Stream> OpenDocumentationStreamAsync(string relativePath)
    {
        try
        {
            return await FileSystem.OpenAppPackageFileAsync(relativePath);
        }
        catch
        {
            return await FileSystem.OpenAppPackageFileAsync(Path.GetFileName(relativePath));
        }
    }

    /// <summary>
    /// Map entries win. Any other name follows the folder pattern, so "MyView" gives
    /// "Dokumentation/MyView.docx".
    /// </summary>
    private static string ResolveDocumentationPath(string viewName)
    {
        if (ExplicitDocMap.TryGetValue(viewName, out var explicitPath))
            return explicitPath;

        return $"Dokumentation/{viewName}.docx";
    }

    /// <summary>
    /// Opens the package read-only and returns a complete HTML document. Only direct Paragraph and
    /// Table children of the body are rendered; any other body element is skipped without output.
    /// </summary>
    private static string ConvertDocxToHtml(Stream stream, string title)
    {
        using var wordDoc = WordprocessingDocument.Open(stream, false);

        var body = wordDoc.MainDocumentPart?.Document?.Body;
        // A package without a main part, document or body still yields a valid page with a
        // placeholder message instead of throwing.
        if (body == null)
            return BuildHtmlDocument(title, "<p>Die DOCX-Datei enthält keinen Body.</p>");

        var sb = new StringBuilder();
        var listState = new ListState();

        foreach (var element in body.Elements())
        {
            switch (element)
            {
                case Paragraph paragraph:
                    AppendParagraphHtml(sb, paragraph, listState);
                    break;

                case Table table:
                    // A table ends any open list first, so the <table> is never written inside a
                    // <ul>.
                    CloseListsIfNeeded(sb, listState);
                    AppendTableHtml(sb, table);
                    break;
            }
        }

        // Closes a list that runs to the end of the body.
        CloseListsIfNeeded(sb, listState);

        // The builder stays empty only when the body holds no paragraphs and only row-less tables,
        // since even an empty paragraph writes a spacer div.
        if (sb.Length == 0)
            sb.Append("<p>Die DOCX-Datei enthält keinen darstellbaren Inhalt.</p>");

        return BuildHtmlDocument(title, sb.ToString());
    }

    /// <summary>
    /// Wraps the converted fragment in a page with inline CSS. The title is encoded, but bodyHtml
    /// is inserted as given, so all text in it must already be encoded by the run and hyperlink
    /// builders.
    /// </summary>
    private static string BuildHtmlDocument(string title, string bodyHtml)
    {
        var safeTitle = HtmlEncode(title);

        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"de\">");
        sb.AppendLine("<head>");
        sb.AppendLine("  <meta charset=\"utf-8\" />");
        sb.AppendLine("  <meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\" />");
        sb.Append("  <title>").Append(safeTitle).AppendLine("</title>");
        sb.AppendLine("  <style>");
        sb.AppendLine("    html, body {");
        sb.AppendLine("        margin: 0;");
        sb.AppendLine("        padding: 0;");
        sb.AppendLine("        background: #1e1e1e;");
        sb.AppendLine("        color: #f5f5f5;");
        sb.AppendLine("        font-family: Segoe UI, Arial, sans-serif;");
        sb.AppendLine("        font-size: 16px;");
        sb.AppendLine("        line-height: 1.5;");
        sb.AppendLine("    }");
        sb.AppendLine("    .page {");
        sb.AppendLine("        padding: 20px 24px 28px 24px;");
        sb.AppendLine("        max-width: 1100px;");
        sb.AppendLine("        margin: 0 auto;");
        sb.AppendLine("        box-sizing: border-box;");
        sb.AppendLine("    }");
        sb.AppendLine("    h1, h2, h3, h4, h5, h6 {");
        sb.AppendLine("        color: #ffffff;");
        sb.AppendLine("        margin-top: 1.2em;");
        sb.AppendLine("        margin-bottom: 0.5em;");
        sb.AppendLine("        font-weight: 700;");
        sb.AppendLine("    }");
        sb.AppendLine("    h1 { font-size: 2.0rem; border-bottom: 1px solid #555; padding-bottom: 6px; }");
        sb.AppendLine("    h2 { font-size: 1.6rem; }");
        sb.AppendLine("    h3 { font-size: 1.35rem; }");
        sb.AppendLine("    h4 { font-size: 1.15rem; }");
        sb.AppendLine("    p {");
        sb.AppendLine("        margin: 0 0 0.9em 0;");
        sb.AppendLine("        white-space: normal;");
        sb.AppendLine("    }");
        sb.AppendLine("    ul {");
        sb.AppendLine("        margin: 0 0 0.9em 1.5em;");
        sb.AppendLine("        padding-left: 1.2em;");
        sb.AppendLine("    }");
        sb.AppendLine("    li {");
        sb.AppendLine("        margin-bottom: 0.3em;");
        sb.AppendLine("    }");
        sb.AppendLine("    table {");
        sb.AppendLine("        width: 100%;");
        sb.AppendLine("        border-collapse: collapse;");
        sb.AppendLine("        margin: 12px 0 18px 0;");
        sb.AppendLine("        background: #252525;");
        sb.AppendLine("    }");
        sb.AppendLine("    th, td {");
        sb.AppendLine("        border: 1px solid #666;");
        sb.AppendLine("        padding: 8px 10px;");
        sb.AppendLine("        vertical-align: top;");
        sb.AppendLine("        text-align: left;");
        sb.AppendLine("    }");
        sb.AppendLine("    th {");
        sb.AppendLine("        background: #333;");
        sb.AppendLine("        font-weight: 700;");
        sb.AppendLine("    }");
        // Style for the spacer div written for empty paragraphs, which keeps the vertical gap they
        // leave in Word.
        sb.AppendLine("    .empty-line {");
        sb.AppendLine("        height: 0.8em;");
        sb.AppendLine("    }");
        sb.AppendLine("  </style>");
        sb.AppendLine("</head>");
        sb.AppendLine("<body>");
        sb.AppendLine("  <div class=\"page\">");
        sb.AppendLine(bodyHtml);
        sb.AppendLine("  </div>");
        sb.AppendLine("</body>");
        sb.AppendLine("</html>");
        return sb.ToString();
    }

    private static void AppendParagraphHtml(StringBuilder sb, Paragraph paragraph, ListState listState)
    {
        // The formatted HTML is what gets written. The plain text, from Text elements only,
        // decides emptiness, so a paragraph holding only tabs or breaks counts as empty.
        var innerHtml = BuildParagraphInnerHtml(paragraph);
        var plainText = NormalizeWhitespace(GetParagraphPlainText(paragraph));
        var isEmpty = string.IsNullOrWhiteSpace(plainText);

        // Any paragraph that has numbering properties counts as a list item, whatever its
        // numbering level or format. The empty-paragraph check below is skipped for these, so an
        // empty item still gets an &nbsp; to keep its bullet.
        if (paragraph.ParagraphProperties?.NumberingProperties != null)
        {
            if (!listState.IsOpen)
            {
                sb.AppendLine("<ul>");
                listState.IsOpen = true;
            }

            sb.Append("<li>");
            sb.Append(string.IsNullOrWhiteSpace(innerHtml) ? "&nbsp;" : innerHtml);
            sb.AppendLine("</li>");
            return;
        }

        // Any non-list paragraph ends the current list, so two lists split by normal text become
        // two separate <ul> elements.
        CloseListsIfNeeded(sb, listState);

        if (isEmpty)
        {
            sb.AppendLine("<div class=\"empty-line\"></div>");
            return;
        }

        // Heading styles map to h1–h4; everything else becomes <p>, and alignment goes into an
        // inline style attribute only when one is set.
        var tag = ResolveParagraphTag(paragraph);
        var paragraphStyle = BuildParagraphStyle(paragraph);

        sb.Append('<').Append(tag);
        if (!string.IsNullOrWhiteSpace(paragraphStyle))
            sb.Append(" style=\"").Append(paragraphStyle).Append('"');
        sb.Append('>');
        sb.Append(innerHtml);
        sb.Append("</").Append(tag).AppendLine(">");
    }

    /// <summary>
    /// Row-less tables emit nothing. The first row is always rendered with th cells, whatever the
    /// document marks as a header, and empty cells get &amp;nbsp; so their borders still render.
    /// </summary>
    private static void AppendTableHtml(StringBuilder sb, Table table)
    {
        var rows = table.Elements<TableRow>().ToList();
        if (rows.Count == 0)
            return;

        sb.AppendLine("<table>");

        for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            var row = rows[rowIndex];
            sb.AppendLine("<tr>");

            foreach (var cell in row.Elements<TableCell>())
            {
                var tag = rowIndex == 0 ? "th" : "td";
                var content = BuildTableCellHtml(cell);

                sb.Append('<').Append(tag).Append('>');
                sb.Append(string.IsNullOrWhiteSpace(content) ? "&nbsp;" : content);
                sb.Append("</").Append(tag).AppendLine(">");
            }

            sb.AppendLine("</tr>");
        }

        sb.AppendLine("</table>");
    }

    /// <summary>
    /// Cell content goes through the same paragraph and table logic as the body, with its own
    /// ListState so a list never spans cells; nested tables recurse through AppendTableHtml.
    /// </summary>
    private static string BuildTableCellHtml(TableCell cell)
    {
        var sb = new StringBuilder();
        var listState = new ListState();

        foreach (var element in cell.Elements())
        {
            switch (element)
            {
                case Paragraph paragraph:
                    AppendParagraphHtml(sb, paragraph, listState);
                    break;

                case Table nested:
                    CloseListsIfNeeded(sb, listState);
                    AppendTableHtml(sb, nested);
                    break;
            }
        }

        CloseListsIfNeeded(sb, listState);
        return sb.ToString();
    }

    /// <summary>
    /// Safe to call repeatedly: it writes &lt;/ul&gt; only while a list is open and then clears the
    /// flag.
    /// </summary>
    private static void CloseListsIfNeeded(StringBuilder sb, ListState listState)
    {
        if (!listState.IsOpen)
            return;

        sb.AppendLine("</ul>");
        listState.IsOpen = false;
    }

    private static string ResolveParagraphTag(Paragraph paragraph)
    {
        // Spaces are removed and the text is lowercased before matching, so a style id "Heading 2"
        // becomes "heading2" and yields h2. English and German names are both checked, from level
        // 1 to level 4.
        var styleId = paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value ?? string.Empty;
        var normalized = styleId.Replace(" ", "", StringComparison.OrdinalIgnoreCase).ToLowerInvariant();

        if (normalized.Contains("heading1") || normalized.Contains("überschrift1")) return "h1";
        if (normalized.Contains("heading2") || normalized.Contains("überschrift2")) return "h2";
        if (normalized.Contains("heading3") || normalized.Contains("überschrift3")) return "h3";
        if (normalized.Contains("heading4") || normalized.Contains("überschrift4")) return "h4";

        return "p";
    }

    private static string BuildParagraphStyle(Paragraph paragraph)
    {
        var styles = new List<string>();

        // The justification text is trimmed and lowercased. "center" and "right" pass through,
        // "both" becomes justify, and any other value gives left.
        var justification = paragraph.ParagraphProperties?.Justification?.Val;
        if (justification != null)
        {
            var value = justification.ToString()?.Trim().ToLowerInvariant();
            var cssAlign = value switch
            {
                "center" => "center",
                "right" => "right",
                "both" => "justify",
                _ => "left"
            };

            styles.Add($"text-align:{cssAlign}");
        }

        // Yields an empty string when no justification is set, and the caller then leaves out the
        // style attribute.
        return string.Join(";", styles);
    }

    /// <summary>
    /// Only Run and Hyperlink children produce output; every other child element of the paragraph
    /// is ignored.
    /// </summary>
    private static string BuildParagraphInnerHtml(Paragraph paragraph)
    {
        var sb = new StringBuilder();

        foreach (var child in paragraph.ChildElements)
        {
            switch (child)
            {
                case Run run:
                    sb.Append(BuildRunHtml(run));
                    break;

                case Hyperlink hyperlink:
                    AppendHyperlinkHtml(sb, hyperlink);
                    break;
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Links become an underlined, colored span with no target, so they are not clickable. When the
    /// hyperlink's runs produce nothing, its encoded inner text is used instead.
    /// </summary>
    private static void AppendHyperlinkHtml(StringBuilder sb, Hyperlink hyperlink)
    {
        var sbInner = new StringBuilder();

        foreach (var run in hyperlink.Elements<Run>())
            sbInner.Append(BuildRunHtml(run));

        var content = sbInner.Length == 0
            ? HtmlEncode(hyperlink.InnerText)
            : sbInner.ToString();

        sb.Append("<span style=\"text-decoration:underline; color:#7db7ff;\">");
        sb.Append(content);
        sb.Append("</span>");
    }

    /// <summary>
    /// Text is encoded with double spaces kept, tabs become an em space and breaks become
    /// &lt;br/&gt;. A run with no output returns early, so no empty formatting tags are written.
    /// </summary>
    private static string BuildRunHtml(Run run)
    {
        var sb = new StringBuilder();

        foreach (var child in run.ChildElements)
        {
            switch (child)
            {
                case Text text:
                    sb.Append(HtmlEncodePreserveSpaces(text.Text));
                    break;

                case TabChar:
                    sb.Append("&emsp;");
                    break;

                case Break:
                case CarriageReturn:
                    sb.Append("<br/>");
                    break;
            }
        }

        var content = sb.Length == 0 ? string.Empty : sb.ToString();
        if (content.Length == 0)
            return string.Empty;

        var classes = new List<string>();
        var rp = run.RunProperties;

        // A Bold element with no Val means on, and Val false means off; the same rule holds for
        // italic and strike. Bold wraps first, so bold italic text becomes
        // <em><strong>…</strong></em>.
        if (rp?.Bold != null &&
            (rp.Bold.Val == null || rp.Bold.Val.Value))
        {
            content = WrapTag("strong", content);
        }

        if (rp?.Italic != null &&
            (rp.Italic.Val == null || rp.Italic.Val.Value))
        {
            content = WrapTag("em", content);
        }

        // Underline needs an explicit Val other than None; a bare Underline element adds nothing.
        if (rp?.Underline != null &&
            rp.Underline.Val != null &&
            rp.Underline.Val.Value != UnderlineValues.None)
        {
            // The list collects inline CSS declarations that are later joined with ";" into one
            // style attribute.
            classes.Add("text-decoration:underline");
        }

        if (rp?.Strike != null &&
            (rp.Strike.Val == null || rp.Strike.Val.Value))
        {
            classes.Add("text-decoration:line-through");
        }

        var color = rp?.Color?.Val?.Value;
        // "auto" and values shorter than six characters are skipped; "FF0000" becomes
        // color:#FF0000.
        if (!string.IsNullOrWhiteSpace(color) &&
            !string.Equals(color, "auto", StringComparison.OrdinalIgnoreCase))
        {
            if (color.Length >= 6)
                classes.Add($"color:#{color}");
        }

        var fontSize = rp?.FontSize?.Val?.Value;
        if (!string.IsNullOrWhiteSpace(fontSize) &&
            int.TryParse(fontSize, out var halfPoints))
        {
            // Word stores sizes in half-points. 24 gives 12 pt, then 12 × 1.333 = 15.996, which
            // rounds to 16px. 8 gives 4 pt, about 5px, which the minimum raises to 10px.
            var cssPx = Math.Max(10, (int)Math.Round((halfPoints / 2.0) * 1.333));
            classes.Add($"font-size:{cssPx}px");
        }

        if (classes.Count > 0)
            content = $"<span style=\"{string.Join(";", classes)}\">{content}</span>";

        return content;
    }

    private static string WrapTag(string tag, string content) => $"<{tag}>{content}</{tag}>";

    private static string GetParagraphPlainText(Paragraph paragraph)
    {
        // Joins every Text descendant, including those inside hyperlinks, with no separator.
        return string.Concat(paragraph.Descendants<Text>().Select(t => t.Text));
    }

    /// <summary>
    /// Null or whitespace gives an empty string; CR and LF become spaces before trimming.
    /// </summary>
    private static string NormalizeWhitespace(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        return text.Replace("\r", " ")
                   .Replace("\n", " ")
                   .Trim();
    }

    private static string HtmlEncode(string? text) => System.Net.WebUtility.HtmlEncode(text ?? string.Empty);

    /// <summary>
    /// Each pair of spaces becomes two &amp;nbsp; so HTML does not collapse them. Four spaces
    /// become four &amp;nbsp;, while three become two &amp;nbsp; plus one normal space.
    /// </summary>
    private static string HtmlEncodePreserveSpaces(string? text) => HtmlEncode(text).Replace("  ", "&nbsp;&nbsp;");

    /// <summary>
    /// The async void handler is required by the event signature; it closes the popup.
    /// </summary>
    private async void CloseButton_Clicked(object sender, EventArgs e)
    {
        await CloseAsync();
    }
}
