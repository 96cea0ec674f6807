/*
 * Builds several Windows Forms pieces: a labeled input dialog that hands back trimmed text and can
 * refuse OK through a validation callback, and a read-only rich text view that turns a Markdown
 * subset into plain text plus font ranges. That subset covers headings, bullets, pipe tables,
 * fenced blocks, bold, italic and code spans, and https links. It also holds product constants
 * with an embedded-resource reader, and an information dialog with help and about variants whose
 * tabs all use that text view. Render is static and returns the text while filling a style list in
 * one pass, so the same code serves on-screen display and the unstyled PlainAnalysis text.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Web;
using System.Windows.Forms;
using Microsoft.VisualBasic.Devices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

sealed class SalesInputDialog : Form
{
    readonly TextBoxBase[] inputs;
    internal SalesInputDialog(string title, string help, params string[] labels)
        : this(title, help, false, labels) { }
    internal SalesInputDialog(string title, string help, bool multilineResults, params string[] labels)
    {
        Text = title;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = DesktopTheme.Body; BackColor = DesktopTheme.Surface; Padding = new Padding(16);
        // Compact means one label and no multiline results; that case gets the short 190-pixel
        // layout and the search caption on the OK button.
        bool compact = labels.Length == 1 && !multilineResults;
        ClientSize = new Size(635, compact ? 190 : 450);
        MinimumSize = new Size(510, compact ? 230 : 440);
        // Row 0 holds the hint, rows 1..n the fields and the last row the buttons; with three
        // labels there are five rows and the actions go in row 4.
        TableLayoutPanel form = new TableLayoutPanel { Dock=DockStyle.Fill, ColumnCount=2, RowCount=labels.Length+2 };
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150)); form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Label hint = DesktopTheme.Label(help, DesktopTheme.Small, DesktopTheme.Muted);
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 68)); form.Controls.Add(hint, 0, 0); form.SetColumnSpan(hint, 2);
        inputs = new TextBoxBase[labels.Length];
        for (int i = 0; i < labels.Length; i++) {
            // All fields are multiline when multilineResults is set; otherwise only a six-label
            // form turns its third and later fields into text areas. Limits are 24000 characters
            // for multiline results, 3000 for other areas and 2048 for single-line fields.
            bool area = multilineResults || (labels.Length == 6 && i >= 2);
            TextBoxBase box = OutreachProjectDialog.Field(labels[i], multilineResults ? 24000 : area ? 3000 : 2048, area);
            inputs[i] = box;
            // Area rows split the spare height by percentage, while single-line rows stay at a
            // fixed 34 pixels.
            form.RowStyles.Add(area ? new RowStyle(SizeType.Percent, 25) : new RowStyle(SizeType.Absolute, 34));
            form.Controls.Add(DesktopTheme.Label(labels[i], DesktopTheme.Body, DesktopTheme.Ink), 0, i + 1);
            form.Controls.Add(box, 1, i + 1);
        }
        // The caption follows the mode: the search caption when compact, "Import analysis" for a
        // single multiline field, and "Save" otherwise.
        Button ok = DesktopTheme.Button(compact ? "Search LinkedIn" : (multilineResults && labels.Length == 1) ? "Import analysis" : "Save", true), cancel = DesktopTheme.Button("Cancel", false);
        // AcceptButton is left null for multiline results so that Enter does not submit the form.
        cancel.DialogResult = DialogResult.Cancel; AcceptButton = multilineResults ? null : ok; CancelButton = cancel;
        FlowLayoutPanel actions = new FlowLayoutPanel { Dock=DockStyle.Fill, FlowDirection=FlowDirection.RightToLeft };
        actions.Controls.AddRange(new Control[] { ok, cancel });
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 42)); form.Controls.Add(actions, 0, labels.Length + 1); form.SetColumnSpan(actions, 2);
        // OK has no DialogResult of its own, so the form closes only when there is no validator or
        // it returns null; any returned string is shown and the dialog stays open.
        ok.Click += delegate {
            string validation = ValidateInput == null ? null : ValidateInput();
            if (validation == null) DialogResult = DialogResult.OK;
            else MessageBox.Show(this, validation, Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        };
        Controls.Add(form);
    }
    /// <summary>
    /// Returns null when the input is acceptable, or a message to show the user; assign it before
    /// the dialog is shown.
    /// </summary>
    internal Func<string> ValidateInput { get; set; }
    /// <summary>
    /// Index follows label order, and the value is trimmed at both ends.
    /// </summary>
    internal string Value(int index) { return inputs[index].Text.Trim(); }
    /// <summary>
    /// Values fill fields in label order and must not outnumber the labels; fields after the last
    /// value keep their text.
    /// </summary>
    internal void SetValues(params string[] values) {
        for (int i = 0; i < values.Length; i++) inputs[i].Text = AnalysisPresentation.WindowsText(values[i]);
    }
}

/// <summary>
/// RichTextBox that keeps the raw Markdown in Source and shows the rendered text with fonts applied
/// over character ranges.
/// </summary>
sealed class AnalysisReader : RichTextBox
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr SendMessage(IntPtr handle, int message, IntPtr wParam, ref Point lParam);
    /// <summary>
    /// Allows up to three leading spaces and one to six hashes, captures the title and drops
    /// closing hashes, so "## Support ##" yields "Support".
    /// </summary>
    static readonly Regex Heading = new Regex(@"^\s{0,3}#{1,6}\s+(.+?)\s*#*\s*$");
    /// <summary>
    /// Alternatives are tried in order: a link with an https URL that may contain balanced
    /// parentheses, bold in ** or __, a code span in backticks, then italic in single asterisks.
    /// Italic is not matched when letters touch the asterisks, so "a*b*c" stays plain.
    /// </summary>
    static readonly Regex Inline = new Regex(@"\[(?<label>[^\]\r\n]+)\]\((?<url>https://[^\s()]+(?:\([^\s()]*\)[^\s()]*)*)\)|\*\*(?<bold>[^*]+)\*\*|__(?<bold>[^_]+)__|`(?<code>[^`]+)`|(?<!\w)\*(?<italic>[^*]+)\*(?!\w)");
    /// <summary>
    /// Matches table separator cells such as "---", ":---" and ":--:".
    /// </summary>
    static readonly Regex Separator = new Regex(@"^:?-{2,}:?$");
    /// <summary>
    /// Prompt mode turns off URL detection and table parsing and bolds a leading prompt heading.
    /// </summary>
    readonly bool prompt;
    internal string Source { get; private set; }
    internal AnalysisReader(string name, bool prompt = false) {
        this.prompt = prompt;
        AnalysisPresentation.Configure(this, name, true);
        DetectUrls = !prompt;
        // Only links that pass IsPublicSource are opened; if Windows cannot launch one, a message
        // box is shown.
        LinkClicked += delegate(object sender, LinkClickedEventArgs args) {
            if (!AnalysisClient.IsPublicSource(args.LinkText)) return;
            try { OAuth.OpenBrowser(args.LinkText); } catch (Win32Exception) { MessageBox.Show(FindForm(), "Windows could not open the link.", ProductInfo.Name); }
        };
    }
    /// <summary>
    /// Clearing Source first defeats the unchanged-source check in ShowAnalysis, so the same text
    /// is re-rendered with the current theme fonts and the view is kept in place.
    /// </summary>
    internal void RefreshAppearance() {
        string source = Source; Source = null; ShowAnalysis(source, true);
    }
    internal void ShowAnalysis(string source, bool keepPosition = false) {
        source = source ?? "";
        // Identical source returns early, leaving the selection and scrolling untouched.
        if (source == Source) return;
        Source = source;
        Point viewport = new Point();
        // The viewport Point is passed to SendMessage before the text is replaced and again
        // afterwards, and only when keepPosition is set.
        if (keepPosition) SendMessage(Handle, 0x4dd, IntPtr.Zero, ref viewport);
        int caret = keepPosition ? SelectionStart : 0, selected = keepPosition ? SelectionLength : 0;
        List<Style> formatting = new List<Style>();
        Text = Render(source, prompt, formatting);
        ApplyStyles(formatting);
        // The old caret is clamped to the new length: a caret at 500 in text now 300 long lands at
        // 300 with an empty selection.
        int nextCaret = Math.Min(caret, TextLength);
        Select(nextCaret, Math.Min(selected, TextLength - nextCaret));
        if (keepPosition) SendMessage(Handle, 0x4de, IntPtr.Zero, ref viewport);
    }
    /// <summary>
    /// Passing a null style list makes Append skip range bookkeeping, and prompt false means tables
    /// are still flattened.
    /// </summary>
    internal static string PlainAnalysis(string source) { return AnalysisPresentation.WindowsText(Render(source, false, null)); }
    /// <summary>
    /// Start and Length are offsets into the rendered text, not into the Markdown source.
    /// </summary>
    struct Style { internal int Start, Length; internal FontStyle Font; internal bool Heading; }
    static string Render(string source, bool prompt, List<Style> formatting) {
        StringBuilder output = new StringBuilder();
        // The text is normalized by WindowsText and then split on Environment.NewLine, while
        // output lines are joined with '\n'.
        string[] lines = AnalysisPresentation.WindowsText(source).Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
        string[] header = null;
        string fence = null;
        for (int i = 0; i < lines.Length; i++) {
            string raw = lines[i], trimmed = raw.Trim();
            // Inside a fence, lines are copied raw. The closing line must start with the fence and
            // consist only of its character, so "````" closes a "```" fence but "```js" does not.
            if (fence != null) {
                if (trimmed.StartsWith(fence, StringComparison.Ordinal) && trimmed.Trim(fence[0]).Length == 0) fence = null;
                else output.Append(raw).Append('\n');
                continue;
            }
            // Only the first three characters become the fence, so a language tag after the
            // opening marker is dropped, and any open table ends.
            if (trimmed.StartsWith("```", StringComparison.Ordinal) || trimmed.StartsWith("~~~", StringComparison.Ordinal)) { fence = trimmed.Substring(0, 3); header = null; continue; }
            string[] row = prompt ? null : TableCells(trimmed);
            if (row != null && i + 1 < lines.Length) {
                string[] separator = TableCells(lines[i + 1].Trim());
                // A row counts as a table header only when the next line has the same number of
                // cells and every cell is a separator. The header prints bold with cells joined by
                // " · ", and i++ skips the separator line.
                if (separator != null && separator.Length == row.Length && separator.All(delegate(string cell) { return Separator.IsMatch(cell); })) {
                    header = row; AppendInline(string.Join(" · ", header), FontStyle.Bold, output, formatting); output.Append('\n'); i++; continue;
                }
            }
            // Data rows must match the header width. With two columns, row "X | Y" becomes bold
            // "X", then " — Y" and a blank line. With more columns, row "A | B | C" under "H1 | H2
            // | H3" becomes bold "A", then "H2: B" and "H3: C" on their own lines, then a blank
            // line; empty cells are skipped.
            if (header != null && row != null && row.Length == header.Length) {
                for (int j = 0; j < row.Length; j++) {
                    if (row[j].Length == 0) continue;
                    if (j > 0 && row.Length > 2) AppendInline(header[j] + ": ", FontStyle.Bold, output, formatting);
                    if (j == 1 && row.Length == 2 && row[0].Length > 0) output.Append(" — ");
                    AppendInline(row[j], j == 0 ? FontStyle.Bold : FontStyle.Regular, output, formatting);
                    if (row.Length > 2) output.Append('\n');
                }
                output.Append(row.Length == 2 ? "\n\n" : "\n"); continue;
            }
            // Any line that is not a matching table row ends the table, so later pipe lines need a
            // new header.
            header = null;
            Match heading = Heading.Match(trimmed);
            if (heading.Success) {
                // A blank line is added before a heading when the previous line ended with a
                // single newline, so headings stand apart from body text.
                if (output.Length > 1 && output[output.Length - 1] == '\n' && output[output.Length - 2] != '\n') output.Append('\n');
                AppendInline(heading.Groups[1].Value, FontStyle.Bold, output, formatting, true);
                // Newlines go only between lines, so the rendered text has no trailing newline.
                if (i < lines.Length - 1) output.Append('\n');
                continue;
            }
            int indentation = raw.Length - raw.TrimStart().Length;
            string text;
            // "- ", "* " and "+ " markers become a bullet glyph, keeping the original indentation.
            if (trimmed.StartsWith("- ", StringComparison.Ordinal) || trimmed.StartsWith("* ", StringComparison.Ordinal) || trimmed.StartsWith("+ ", StringComparison.Ordinal)) text = raw.Substring(0, indentation) + "•  " + trimmed.Substring(2);
            else text = raw.TrimEnd();
            // In prompt mode the matched heading prefix is bolded verbatim without inline parsing,
            // and only the rest of the line is inline-parsed.
            Match prompted = prompt ? AnalysisPresentation.PromptHeading.Match(text) : Match.Empty;
            if (prompted.Success) {
                Append(prompted.Value, FontStyle.Bold, output, formatting, false);
                text = text.Substring(prompted.Length);
            }
            AppendInline(text, FontStyle.Regular, output, formatting);
            if (i < lines.Length - 1) output.Append('\n');
        }
        return output.ToString();
    }
    /// <summary>
    /// Resets the whole text to the reading font and ink, then applies each range. The heading flag
    /// wins over font style, and any style that is neither plain bold nor plain italic gets bold
    /// italic.
    /// </summary>
    void ApplyStyles(List<Style> formatting) {
        SelectAll(); SelectionFont = DesktopTheme.Reading; SelectionColor = DesktopTheme.Ink;
        using (Font italic = new Font(DesktopTheme.Reading, FontStyle.Italic))
        using (Font boldItalic = new Font(DesktopTheme.Reading, FontStyle.Bold | FontStyle.Italic))
            foreach (Style style in formatting) {
                Select(style.Start, style.Length);
                SelectionFont = style.Heading ? DesktopTheme.ReadingHeading : style.Font == FontStyle.Bold ? DesktopTheme.ReadingStrong : style.Font == FontStyle.Italic ? italic : boldItalic;
                if (style.Heading) SelectionColor = DesktopTheme.AccentText;
            }
    }
    /// <summary>
    /// The line must start and end with '|'; it is split on unescaped pipes and "\|" is unescaped
    /// in each trimmed cell. "|a|b\|c|" gives "a" and "b|c", while "|a|" gives one cell and so
    /// returns null.
    /// </summary>
    static string[] TableCells(string line) {
        if (line.Length < 2 || line[0] != '|' || line[line.Length - 1] != '|') return null;
        string[] cells = Regex.Split(line.Substring(1, line.Length - 2), @"(?<!\\)\|");
        return cells.Length < 2 ? null : cells.Select(delegate(string cell) { return cell.Trim().Replace(@"\|", "|"); }).ToArray();
    }
    /// <summary>
    /// Text between matches keeps the outer font. Markers are stripped, bold or italic is added to
    /// the outer font, and code spans only lose their backticks. A link becomes "label — URL", or
    /// just the URL when the label equals it ignoring case.
    /// </summary>
    static void AppendInline(string text, FontStyle font, StringBuilder output, List<Style> styles, bool heading = false) {
        int position = 0;
        foreach (Match match in Inline.Matches(text)) {
            Append(text.Substring(position, match.Index - position), font, output, styles, heading);
            Group url = match.Groups["url"];
            if (url.Success) {
                string label = match.Groups["label"].Value;
                if (!String.Equals(label, url.Value, StringComparison.OrdinalIgnoreCase)) Append(label + " — ", font, output, styles, heading);
                Append(url.Value, font, output, styles, heading);
            } else {
                Group bold = match.Groups["bold"], italic = match.Groups["italic"];
                Append(bold.Success ? bold.Value : italic.Success ? italic.Value : match.Groups["code"].Value,
                    font | (bold.Success ? FontStyle.Bold : italic.Success ? FontStyle.Italic : 0), output, styles, heading);
            }
            position = match.Index + match.Length;
        }
        Append(text.Substring(position), font, output, styles, heading);
    }
    /// <summary>
    /// Empty text is dropped. A range is recorded only when a list is given and the text is
    /// non-regular or a heading, and it starts at the output length before the append.
    /// </summary>
    static void Append(string text, FontStyle font, StringBuilder output, List<Style> styles, bool heading) {
        if (text.Length == 0) return;
        if (styles != null && (font != 0 || heading)) styles.Add(new Style { Start = output.Length, Length = text.Length, Font = font, Heading = heading });
        output.Append(text);
    }
}

/// <summary>
/// Product constants used by the dialogs, plus ReadNotice, which reads a named embedded manifest
/// resource as a whole string and disposes the reader and stream.
/// </summary>
static class ProductInfo
{
    internal const string Name = "OutNet";
    internal const string Company = "Jalnorix Inc.";
    internal const string SupportEmail = "outnet@jalnorix.com";
    internal const string Copyright = "Copyright © 2026 Jalnorix Inc. All rights reserved.";
    internal const string DisplayVersion = "2.2.34";
    internal const string Tagline = "Spend less time preparing LinkedIn outreach and more time talking to prospects.";
    internal const string Release = "2.2.34.0";
    internal static string ReadNotice(string resource) {
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
        using (StreamReader reader = new StreamReader(stream))
            return reader.ReadToEnd();
    }
}

/// <summary>
/// The protected constructor builds either the about layout or the help layout; the sealed
/// subclasses below choose which one.
/// </summary>
class InformationDialog : Form
{
    readonly Label feedback = DesktopTheme.Label("", DesktopTheme.Small, DesktopTheme.Muted);
    protected InformationDialog(bool about, bool openLegal = false) {
        Text = about ? "About " + ProductInfo.Name : ProductInfo.Name + " Help";
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(96, 96);
        ClientSize = new Size(about ? 730 : 820, 560);
        MinimumSize = new Size(570, 430);
        Padding = new Padding(16);
        BackColor = DesktopTheme.Canvas;
        Font = DesktopTheme.Body;
        TableLayoutPanel shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount=1, RowCount=6 };
        shell.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 41)); shell.RowStyles.Add(new RowStyle(SizeType.Absolute, about ? 25 : 0)); shell.RowStyles.Add(new RowStyle(SizeType.Absolute, about ? 25 : 0));
        shell.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 30)); shell.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        shell.Controls.Add(DesktopTheme.Label(about ? ProductInfo.Name : ProductInfo.Name + " Help", DesktopTheme.Title, DesktopTheme.Ink), 0, 0);
        TabControl tabs = new TabControl { Dock=DockStyle.Fill };
        if (about) {
            shell.Controls.Add(DesktopTheme.Label(ProductInfo.Company + "  ·  Version " + ProductInfo.DisplayVersion, DesktopTheme.Body, DesktopTheme.Ink), 0, 1);
            shell.Controls.Add(DesktopTheme.Label(ProductInfo.Copyright, DesktopTheme.Small, DesktopTheme.Muted), 0, 2);
            // The overview is written as Markdown for AnalysisReader; the ChatGPT plan sentence is
            // included only when OAuth.PlanConnectionAvailable is true.
            AddTab(tabs, "Overview", "## " + ProductInfo.Name + " · Outreach Networks\n\n" + ProductInfo.Tagline + "\n\nOrganize LinkedIn prospects, use AI to research and draft, record outreach outcomes, and export Word reports." + "\n\n## AI connections\n\n" + (OAuth.PlanConnectionAvailable ? "Choose Connect to ChatGPT in AI tools to authorize analysis with your ChatGPT plan. " : "") + "Sign in on the ChatGPT website with your usual account. Without an active " + ProductInfo.Name + " license, use Open ChatGPT website on the license screen. With Outreach available, you can import a response you copied from web chat. OpenAI API supports built-in analysis with your own project key and its separate billing. Use your work or school account for Microsoft Copilot Chat. Gemini requires a billed API project. Claude uses your own API key. Ollama uses Exa to find public sources for a contact, then assesses the evidence and drafts on this PC. Connect your own Exa search key in AI tools. You can also import browser responses from ChatGPT, Gemini, or Claude." + "\n\n## What you control\n\nReview generated text before sending. You send messages in LinkedIn. " + ProductInfo.Name + " saves analysis history locally." + "\n\n## Support\n\n" + ProductInfo.SupportEmail);
            AddTab(tabs, "Legal & privacy", ProductInfo.ReadNotice("OutNet.Legal"));
            AddTab(tabs, "Third-party license", WebViewLicense());
            // Index 1 is the Legal & privacy tab added just above.
            if (openLegal) tabs.SelectedIndex = 1;
        } else {
            string guide = AnalysisPresentation.WindowsText(ProductInfo.ReadNotice("OutNet.SalesGuide"));
            // The guide is cut at each line that starts with "=== ". The first section still
            // carries its "=== " prefix, which TrimStart removes. Each section needs a line break
            // after its title line, because the title is the text before it and the body is
            // everything after.
            foreach (string section in guide.Split(new string[] { Environment.NewLine + "=== " }, StringSplitOptions.RemoveEmptyEntries)) {
                int end = section.IndexOf(Environment.NewLine, StringComparison.Ordinal);
                AddTab(tabs, section.Substring(0, end).TrimStart('=', ' '), section.Substring(end).Trim());
            }
            AddTab(tabs, "Support",
                "## Support\n\n" + ProductInfo.SupportEmail +
                "\n\nReport the issue with your " + ProductInfo.Name + " version, the steps to reproduce it, and the exact error message. Remove account details and prospect information from screenshots. Keep passwords and sign-in codes private.\r\n\r\nCopy support details includes only the app version, Windows build, and app architecture. Email support opens a draft in your default mail app for you to review and send.");
        }
        DesktopTheme.RoundedPanel shelf = new DesktopTheme.RoundedPanel { Dock = DockStyle.Fill, Padding = new Padding(9) };
        shelf.Controls.Add(tabs);
        shell.Controls.Add(shelf, 0, 3);
        shell.Controls.Add(feedback, 0, 4);
        Button email = DesktopTheme.Button("Email support"), copy = DesktopTheme.Button("Copy support details");
        Button close = DesktopTheme.Button("Close", true);
        close.DialogResult = DialogResult.Cancel;
        CancelButton = close;
        FlowLayoutPanel actions = new FlowLayoutPanel { Dock=DockStyle.Fill, FlowDirection=FlowDirection.RightToLeft, WrapContents=false };
        // In a right-to-left flow the first control added sits rightmost, so Close is on the right
        // with Email support and then Copy support details to its left.
        actions.Controls.Add(close); actions.Controls.AddRange(new Control[] { email, copy });
        shell.Controls.Add(actions, 0, 5);
        Controls.Add(shell);
        email.Click += delegate {
            // Subject and body are escaped separately for the mailto link; if no handler can be
            // started, the address is shown in the feedback label instead.
            try { OAuth.OpenBrowser("mailto:" + ProductInfo.SupportEmail + "?subject=" + Uri.EscapeDataString(ProductInfo.Name + " support") + "&body=" + Uri.EscapeDataString(SupportDetails())); }
            catch (Win32Exception) { feedback.Text = "Windows could not open a mail app. Write to " + ProductInfo.SupportEmail + "."; }
        };
        copy.Click += delegate {
            // A busy clipboard raises ExternalException, which is reported in the feedback label
            // instead of failing.
            try { Clipboard.SetText(SupportDetails()); feedback.Text = "Support details copied."; }
            catch (ExternalException) { feedback.Text = "The clipboard is busy. Try again."; }
        };
    }
    /// <summary>
    /// Three lines only: app name and version, the OS version number, and whether the process is
    /// 64-bit.
    /// </summary>
    internal static string SupportDetails() {
        return ProductInfo.Name + " " + ProductInfo.DisplayVersion + Environment.NewLine +
            "Windows version " + Environment.OSVersion.Version + Environment.NewLine +
            "App architecture " + (Environment.Is64BitProcess ? "x64" : "x86");
    }
    static string WebViewLicense() {
        string text = ProductInfo.ReadNotice("OutNet.WebView2License").Replace("\r\n", "\n");
        // Joins hard-wrapped lines. A newline between two non-space characters, along with spaces
        // before it, becomes one space, so "word\nnext" becomes "word next" while blank lines
        // between paragraphs stay.
        return "## Microsoft Edge WebView2 SDK\n\n" + Regex.Replace(text, @"(?<=\S) *\n(?=\S)", " ");
    }
    /// <summary>
    /// Each tab gets its own padded AnalysisReader, named by the tab title, rendering the content
    /// as Markdown.
    /// </summary>
    static void AddTab(TabControl tabs,string title,string content){TabPage page=new TabPage(title){Padding=new Padding(12),BackColor=DesktopTheme.Paper};AnalysisReader reader=new AnalysisReader(title);reader.ShowAnalysis(content);page.Controls.Add(reader);tabs.TabPages.Add(page);}
}
sealed class HelpDialog : InformationDialog { internal HelpDialog() : base(false) { } }
/// <summary>
/// openLegal opens the dialog with the Legal &amp; privacy tab already selected.
/// </summary>
sealed class AboutDialog : InformationDialog { internal AboutDialog(bool openLegal=false) : base(true, openLegal) { } }
