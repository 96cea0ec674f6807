/*
 * Builds and styles the rich-text editors that show contact assessments, and the dialog that
 * displays one. Text pasted into an editable editor, text set through ReadableAssessment and text
 * copied from the dialog all pass through WindowsText. WindowsText repairs mis-decoded punctuation
 * and turns every line break into the platform newline. FormatAssessment joins response fields
 * into "Label: value" paragraphs, and ReadableAssessment reflows free text so each known heading
 * starts its own paragraph. StyleAssessment then finds those headings line by line to style them,
 * so a label is split out and styled only if it matches Heading; the bold-stripping pattern in
 * ReadableAssessment repeats the same list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal static class AnalysisPresentation
{
    /// <summary>
    /// Alternatives recognised as section labels. The Location branch allows up to 85 non-colon
    /// characters before the colon, so "Location (based on profile):" still counts. The patterns
    /// that use this list also require the colon.
    /// </summary>
    private const string Heading = "(?:Opportunity(?: rating)?|Sales potential|Full name|Name|Company|Position|Current role|Supplied employer and title|(?:Personal )?Location[^:\\r\\n]{0,85}|Background(?: and evidence)?|Product fit|Suggested next step|Evidence limits|Selected (?:LinkedIn )?profile|Public LinkedIn source)";
    /// <summary>
    /// Built once, when the type loads, from BuildLegacyPunctuation, with the longest keys first.
    /// </summary>
    private static readonly KeyValuePair<string, string>[] LegacyPunctuation = BuildLegacyPunctuation();

    /// <summary>
    /// Maps response keys to the labels FormatAssessment writes. The array order is the paragraph
    /// order of its output, and every label here also matches Heading, so that output can be
    /// styled.
    /// </summary>
    internal static readonly KeyValuePair<string, string>[] AssessmentFields =
    {
        new KeyValuePair<string, string>("opportunity", "Opportunity"),
        new KeyValuePair<string, string>("name", "Full name"),
        new KeyValuePair<string, string>("company", "Company"),
        new KeyValuePair<string, string>("position", "Position"),
        new KeyValuePair<string, string>("location", "Personal location"),
        new KeyValuePair<string, string>("background", "Background and evidence"),
        new KeyValuePair<string, string>("product_fit", "Product fit"),
        new KeyValuePair<string, string>("next_step", "Suggested next step"),
        new KeyValuePair<string, string>("evidence_limits", "Evidence limits")
    };

    /// <summary>
    /// Matches only the run of spaces between sentence-ending punctuation and a following heading.
    /// Replacing it with a blank line moves "… done. Company: X" into its own paragraph without
    /// removing any text.
    /// </summary>
    private static readonly Regex InlineHeading = new Regex("(?<=[.!?]) +(?=" + Heading + ":)", RegexOptions.IgnoreCase);
    /// <summary>
    /// With Multiline, ^ matches at each line start, so only headings that begin a line are styled;
    /// the match includes the colon.
    /// </summary>
    private static readonly Regex LineHeading = new Regex("^" + Heading + ":", RegexOptions.IgnoreCase | RegexOptions.Multiline);
    /// <summary>
    /// Without Multiline, ^ anchors at the start of the input. A name matches when it is followed
    /// by a colon or only by trailing whitespace, e.g. "Contact:" or "Contact ".
    /// </summary>
    internal static readonly Regex PromptHeading = new Regex(
        "^(?:Research and assessment brief|Selected contact|Exact LinkedIn profile|Professional context and additional instructions|Additional context|Project rules|Project references|Assessment instructions|Pasted analysis|Additional evidence or instructions|Offering and audience|Contact|LinkedIn profile|Role|Company)(?::|(?=\\s*$))",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Creates a configured editor; the default limit of 24000 characters also caps what the custom
    /// paste handler inserts.
    /// </summary>
    internal static RichTextBox Editor(string name, bool readOnly = false, int maxLength = 24000)
    {
        RichTextBox editor = new RichTextBox();
        Configure(editor, name, readOnly);
        editor.MaxLength = maxLength;
        return editor;
    }

    /// <summary>
    /// Applies the theme and layout. For editable editors it replaces the built-in paste, so
    /// clipboard text arrives as plain, repaired text with Windows newlines.
    /// </summary>
    internal static void Configure(RichTextBox editor, string name, bool readOnly)
    {
        editor.AccessibleName = name;
        editor.Dock = DockStyle.Fill;
        editor.Multiline = true;
        editor.ReadOnly = readOnly;
        editor.DetectUrls = false;
        editor.WordWrap = true;
        editor.BorderStyle = BorderStyle.None;
        editor.ScrollBars = RichTextBoxScrollBars.Vertical;
        editor.BackColor = DesktopTheme.Paper;
        editor.ForeColor = DesktopTheme.Ink;
        editor.Font = DesktopTheme.Reading;
        if (!readOnly)
        {
            editor.KeyDown += delegate(object sender, KeyEventArgs args)
            {
                // Only Ctrl+V and Shift+Insert are handled; any other key returns and keeps its
                // default behaviour.
                if ((!args.Control || args.KeyCode != Keys.V) && (!args.Shift || args.KeyCode != Keys.Insert))
                    return;
                // The keypress is suppressed even when nothing gets inserted, so the control never
                // runs its own paste, which could bring in formatted content.
                args.SuppressKeyPress = true;
                // The handler stays attached if ReadOnly is switched on later, so this check
                // blocks pasting in that case.
                if (editor.ReadOnly)
                    return;
                try
                {
                    string sanitized = WindowsText(Clipboard.GetText(TextDataFormat.UnicodeText));
                    // Room left counts the selection as freed because the paste replaces it.
                    // Example: MaxLength 24000, 23990 characters present and 5 selected gives 15,
                    // so a 20-character clip is cut to 15.
                    int allowed = Math.Min(sanitized.Length, editor.MaxLength - editor.TextLength + editor.SelectionLength);
                    // If the cut would end on a high surrogate, one character fewer is taken, so a
                    // surrogate pair is never split.
                    if (allowed > 0 && allowed < sanitized.Length && char.IsHighSurrogate(sanitized[allowed - 1]))
                        allowed--;
                    if (allowed > 0)
                        editor.SelectedText = sanitized.Substring(0, allowed);
                }
                catch (System.Runtime.InteropServices.ExternalException)
                {
                }
            };
            // Drag-and-drop is disabled as well, since dropped content would not pass through the
            // paste handler above.
            editor.AllowDrop = false;
        }
    }

    /// <summary>
    /// Repairs the text first, then normalises breaks. CRLF is collapsed before lone CR, so
    /// "a\r\nb" gives one newline, not two. Null yields an empty string.
    /// </summary>
    internal static string WindowsText(string value)
    {
        return RepairText(value ?? "")
            .Replace("\r\n", "\n")
            .Replace('\r', '\n')
            .Replace('\u2028', '\n')
            .Replace('\u2029', '\n')
            .Replace("\n", Environment.NewLine);
    }

    private static string RepairText(string value)
    {
        // The generated table is applied only when one of these lead characters appears, which
        // skips many replacements for ordinary text.
        if (value.IndexOfAny(new[] { 'â', 'Ã', '鈥', '銆', '锛' }) >= 0)
        {
            foreach (KeyValuePair<string, string> replacement in LegacyPunctuation)
                value = value.Replace(replacement.Key, replacement.Value);
        }
        // Fixed replacements that run on every call. Most listed sequences and the typographic
        // single quotes become an ASCII apostrophe, some keeping a following letter. The rest
        // become curly double quotes, dashes, an ellipsis, a bullet or a non-breaking space, and a
        // leading byte-order mark is removed.
        return value.Replace("â€™", "'")
            .Replace("â\u0080\u0099", "'").Replace("â€˜", "'")
            .Replace("â\u0080\u0098", "'").Replace("â\u0080\u009A", "'")
            .Replace("â€‚", "'").Replace("鈥檙", "'r")
            .Replace("鈥檚", "'s").Replace("鈥檛", "'t")
            .Replace("鈥榳", "'w").Replace('‘', '\'').Replace('’', '\'')
            .Replace('‚', '\'').Replace('‛', '\'').Replace('＇', '\'')
            .Replace("â€œ", "“").Replace("â€\u009D", "”")
            .Replace("â€“", "–").Replace("â€”", "—")
            .Replace("â€¦", "…").Replace("â€¢", "•").Replace("Â\u00A0", "\u00A0")
            .TrimStart('\uFEFF');
    }

    /// <summary>
    /// Generates the lookup table. Each punctuation mark is encoded as UTF-8 and decoded with code
    /// pages 1252, 28591 and 936. That result is then encoded and decoded with 1252 once more, and
    /// each garbled form is mapped back to its mark.
    /// </summary>
    private static KeyValuePair<string, string>[] BuildLegacyPunctuation()
    {
        var raw = new Dictionary<string, string>(StringComparer.Ordinal);
        const string punctuation = "‘’‚‛“”–—…•";
        for (int index = 0; index < punctuation.Length; index++)
        {
            char character = punctuation[index];
            // Every single-quote variant maps to the ASCII apostrophe; double quotes, dashes, the
            // ellipsis and the bullet map to themselves.
            string canonical = character == '‘' || character == '’' || character == '‚' || character == '‛'
                ? "'" : character.ToString();
            foreach (int codePage in new[] { 1252, 28591, 936 })
            {
                Encoding legacy = Encoding.GetEncoding(codePage);
                string doubleDecoded = legacy.GetString(Encoding.UTF8.GetBytes(character.ToString()));
                // A decoding that contains U+FFFD or '?' has lost bytes and is not used as a key,
                // since such a key could match unrelated text.
                if (doubleDecoded.IndexOf('\uFFFD') < 0 && doubleDecoded.IndexOf('?') < 0)
                    raw[doubleDecoded] = canonical;
                string tripleDecoded = Encoding.GetEncoding(1252).GetString(Encoding.UTF8.GetBytes(doubleDecoded));
                if (tripleDecoded.IndexOf('\uFFFD') < 0 && tripleDecoded.IndexOf('?') < 0)
                    raw[tripleDecoded] = canonical;
            }
        }
        // Longest keys come first, so a longer garbled form is replaced whole before a shorter key
        // inside it can break it up.
        return raw.OrderByDescending(item => item.Key.Length).ToArray();
    }

    /// <summary>
    /// Builds "Label: value" paragraphs, separated by blank lines, in AssessmentFields order. Blank
    /// values are dropped. Location, company or position are also dropped when they read "Unknown"
    /// regardless of case or trailing periods, e.g. "unknown."; a name of "Unknown" is kept.
    /// </summary>
    internal static string FormatAssessment(Dictionary<string, object> response)
    {
        IEnumerable<string> sections = AssessmentFields
            .Select(field => new { field, value = OAuth.Get(response, field.Key) })
            .Where(item => !string.IsNullOrWhiteSpace(item.value)
                           && !((item.field.Key == "location" || item.field.Key == "company" || item.field.Key == "position")
                                && string.Equals(item.value.Trim().TrimEnd('.'), "Unknown", StringComparison.OrdinalIgnoreCase)))
            .Select(item => item.field.Value + ": " + item.value.Trim());
        return string.Join("\n\n", sections);
    }

    internal static string ReadableAssessment(string value)
    {
        string readable = InlineHeading.Replace((value ?? "").Trim(), "\n\n");
        // Strips Markdown bold from a heading at line start, with an optional "-" or "*" bullet.
        // "- **Company:** X" and "**Company**: X" both become "Company: X".
        readable = Regex.Replace(
            readable,
            @"^[ \t]*(?:[-*][ \t]+)?\*\*((?:Opportunity(?: rating)?|Sales potential|Full name|Name|Company|Position|Current role|Supplied employer and title|(?:Personal )?Location[^:\r\n]{0,85}|Background(?: and evidence)?|Product fit|Suggested next step|Evidence limits|Selected (?:LinkedIn )?profile|Public LinkedIn source))(:\*\*|\*\*:)",
            "$1:",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);
        // The final pass normalises line breaks, so the "\n\n" inserted before headings becomes
        // Windows newlines.
        return WindowsText(readable);
    }

    /// <summary>
    /// Returns the trimmed text after the first "Location:" or "Personal Location:" that starts the
    /// input or follows a line break, or an empty string when there is none. Unlike Heading, no
    /// words are allowed between "Location" and the colon.
    /// </summary>
    internal static string AssessmentLocation(string value)
    {
        Match match = Regex.Match(
            value ?? "",
            @"(?:^|[\r\n])(?:Personal )?Location:\s*([^\r\n]+)",
            RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value.Trim() : "";
    }

    /// <summary>
    /// Returns the rest of the first line that starts with the label, allowing a bullet and bold
    /// marks before or after the colon; "**Product fit:** strong" gives "strong". The label is
    /// escaped and matched literally, ignoring case, and an empty string is returned when it is
    /// absent.
    /// </summary>
    internal static string AssessmentField(string value, string label)
    {
        Match match = Regex.Match(
            value ?? "",
            @"^[ \t]*(?:[-*][ \t]+)?(?:\*\*)?" + Regex.Escape(label) + @"(?:\*\*)?:(?:\*\*)?[ \t]*([^\r\n]+)",
            RegexOptions.IgnoreCase | RegexOptions.Multiline);
        return match.Success ? match.Groups[1].Value.Trim() : "";
    }

    internal static IEnumerable<Match> Headings(string value)
    {
        return LineHeading.Matches(value).Cast<Match>();
    }

    /// <summary>
    /// Resets the whole text to the reading font and ink colour, then marks every line-start
    /// heading; empty text is left untouched.
    /// </summary>
    internal static void StyleAssessment(RichTextBox document)
    {
        if (document.TextLength == 0)
            return;
        document.SelectAll();
        document.SelectionFont = DesktopTheme.Reading;
        document.SelectionColor = DesktopTheme.Ink;
        foreach (Match heading in Headings(document.Text))
        {
            // Length - 1 leaves the colon in the normal style.
            document.Select(heading.Index, heading.Length - 1);
            document.SelectionFont = DesktopTheme.ReadingStrong;
            document.SelectionColor = DesktopTheme.AccentText;
        }
        // Collapses the selection to the start so no text shows as selected.
        document.Select(0, 0);
    }
}

/// <summary>
/// Shows one assessment read-only with copy and close buttons. When a source is given it adds a
/// button whose click closes the form with DialogResult.Yes; the form itself opens nothing.
/// </summary>
internal sealed class ContactAssessmentDialog : Form
{
    private readonly RichTextBox document;

    internal ContactAssessmentDialog(string contactName, string assessment, string profile, string source)
    {
        Text = "Contact assessment";
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(690, 535);
        MinimumSize = new Size(470, 330);
        ShowInTaskbar = false;
        Font = DesktopTheme.Body;
        BackColor = DesktopTheme.Canvas;
        Padding = new Padding(18);

        TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill };
        layout.ColumnCount = 1;
        layout.RowCount = 2;
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46f));

        DesktopTheme.RoundedPanel documentPanel = new DesktopTheme.RoundedPanel();
        documentPanel.Dock = DockStyle.Fill;
        documentPanel.Margin = new Padding(0, 0, 0, 5);
        documentPanel.Padding = new Padding(23, 20, 23, 20);
        documentPanel.Editor = true;
        document = AnalysisPresentation.Editor("Contact assessment text", true, 24000);
        // The title becomes the first line and is styled separately below.
        string displayName = String.IsNullOrWhiteSpace(contactName) ? "Contact assessment" : "Contact assessment — " + contactName;
        string assessmentText = AnalysisPresentation.ReadableAssessment(assessment);
        // A non-null source, even an empty one, is appended instead of the profile. The profile is
        // appended only when the assessment does not already contain it, ignoring case. Both
        // labels match Heading, so they get heading style.
        if (source != null)
            assessmentText += "\n\nPublic LinkedIn source: " + source;
        else if (profile != null && assessmentText.IndexOf(profile, StringComparison.OrdinalIgnoreCase) < 0)
            assessmentText += "\n\nSelected LinkedIn profile: " + profile;
        document.Text = displayName + "\n\n" + assessmentText;
        // Styling runs before the title is formatted, because StyleAssessment resets fonts over
        // the whole text.
        AnalysisPresentation.StyleAssessment(document);
        document.Select(0, displayName.Length);
        document.SelectionFont = DesktopTheme.ReadingHeading;
        document.SelectionColor = DesktopTheme.AccentText;
        document.Select(0, 0);
        documentPanel.Controls.Add(document);
        layout.Controls.Add(documentPanel, 0, 0);

        Button copy = DesktopTheme.Button("Copy assessment", true);
        Button close = DesktopTheme.Button("Close", false);
        close.DialogResult = DialogResult.Cancel;
        CancelButton = close;
        FlowLayoutPanel buttons = new FlowLayoutPanel();
        buttons.Dock = DockStyle.Fill;
        buttons.FlowDirection = FlowDirection.RightToLeft;
        // With right-to-left flow the first control added sits at the right: Close is rightmost,
        // then Copy, then Open public source if present.
        buttons.Controls.AddRange(new Control[] { close, copy });
        if (source != null)
        {
            Button openSource = DesktopTheme.Button("Open public source", false);
            openSource.DialogResult = DialogResult.Yes;
            buttons.Controls.Add(openSource);
        }
        // Puts both RTF, which keeps the heading styles, and plain text with Windows newlines on
        // the clipboard; passing true keeps the data after the application exits. The form stays
        // open, and the button label confirms the copy.
        copy.Click += delegate
        {
            try
            {
                DataObject clipboardContent = new DataObject();
                clipboardContent.SetData(DataFormats.Rtf, document.Rtf);
                clipboardContent.SetData(DataFormats.UnicodeText, AnalysisPresentation.WindowsText(document.Text));
                Clipboard.SetDataObject(clipboardContent, true);
                copy.Text = "Assessment copied";
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                // A busy clipboard raises ExternalException; the user is asked to try again.
                MessageBox.Show(this, "The clipboard is busy. Try Copy assessment again.", Text);
            }
        };
        layout.Controls.Add(buttons, 0, 1);
        Controls.Add(layout);
    }
}
