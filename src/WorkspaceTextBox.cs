/*
 * Multiline themed text box that can show a formatted rendering of analysis text while Source
 * keeps the raw value until the user edits it. Pasted clipboard text is converted to plain text.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using OutNet.UI;

sealed class WorkspaceTextBox : TextBox
{
    string analysisSource;

    internal string Source { get { return analysisSource ?? Text; } }

    internal WorkspaceTextBox(string name)
    {
        AccessibleName = name;
        Dock = DockStyle.Fill;
        Multiline = true;
        WordWrap = true;
        AcceptsReturn = true;
        ScrollBars = ScrollBars.Vertical;
        BorderStyle = BorderStyle.None;
        MaxLength = int.MaxValue;
        ApplyFormat();
    }

    internal void ApplyFormat()
    {
        Font = DesktopTheme.Reading;
        ForeColor = DesktopTheme.Ink;
        BackColor = DesktopTheme.Paper;
    }

    internal void ShowAnalysis(string value, bool keepPosition = false, string display = null)
    {
        value = value ?? "";
        // Skips the rewrite when both the raw value and its rendering are unchanged, which avoids
        // resetting the caret.
        if (value == Source && (display ?? AnalysisReader.PlainAnalysis(value)) == Text) return;
        int start = keepPosition ? SelectionStart : 0;
        int length = keepPosition ? SelectionLength : 0;
        Text = display == null ? AnalysisReader.PlainAnalysis(value) :
            AnalysisPresentation.WindowsText(display);
        // Must follow the Text assignment, because setting Text raises OnTextChanged, which clears
        // analysisSource.
        analysisSource = value;
        // Clamps the kept selection to the new length; with text "abc" and a start of 5, the caret
        // lands at 3 with length 0.
        start = Math.Min(start, TextLength);
        Select(start, Math.Min(length, TextLength - start));
    }

    protected override void OnTextChanged(EventArgs e)
    {
        // A restored snapshot's presentation ends here so a later manual edit records
        // that revision even when its bytes match the restored one.
        analysisSource = null;
        base.OnTextChanged(e);
    }

    protected override void WndProc(ref Message message)
    {
        if (message.Msg == 0x0302 && !ReadOnly) // WM_PASTE: no formatted clipboard bytes.
        {
            try { SelectedText = AnalysisPresentation.WindowsText(Clipboard.GetText(TextDataFormat.UnicodeText)); }
            catch (ExternalException) { }
            return;
        }
        base.WndProc(ref message);
    }
}
