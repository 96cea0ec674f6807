using System;
using System.Drawing;
using System.Windows.Forms;

internal sealed class ReviewOutcomeDialog : Form
{
    readonly RadioButton sentChoice = Mark(ReviewOutcome.Sent);
    readonly RadioButton skipped = Mark(ReviewOutcome.Skipped);
    readonly RichTextBox message = AnalysisPresentation.Editor("Exact message sent to the contact", false, 24000);
    readonly DateTimePicker sentDate = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 110, AccessibleName = "Date message was sent" };
    readonly TextBox location = new TextBox { Dock = DockStyle.Fill, MaxLength = 350, AccessibleName = "Contact location" };
    readonly Label instruction = DesktopTheme.Label("", DesktopTheme.Small, DesktopTheme.Muted);
    internal bool ArchiveRequested { get; private set; }
    internal bool NextRequested { get; private set; }
    /// <summary>
    /// Pending is reported only when neither radio is checked, which happens when the item's stored
    /// outcome is neither Sent nor Skipped.
    /// </summary>
    internal ReviewOutcome Outcome => sentChoice.Checked ? ReviewOutcome.Sent : (skipped.Checked ? ReviewOutcome.Skipped : ReviewOutcome.Pending);
    /// <summary>
    /// A skipped contact always reports an empty message, so text left in the disabled editor is
    /// not returned.
    /// </summary>
    internal string SentMessage => Outcome == ReviewOutcome.Skipped ? "" : message.Text;
    /// <summary>
    /// The time part is dropped, so callers get midnight of the chosen day.
    /// </summary>
    internal DateTime SentDate => sentDate.Value.Date;
    internal string LocationText => location.Text.Trim();
    readonly Button record = DesktopTheme.Button("Save outcome", true);
    readonly Button recordAndArchive = DesktopTheme.Button("Save and archive");
    readonly Button recordAndNext = DesktopTheme.Button("Save and next");

    internal ReviewOutcomeDialog(ContactReview item, string draft, string assessment)
    {
        Text = "Record outcome"; StartPosition = FormStartPosition.CenterParent; Font = DesktopTheme.Body;
        BackColor = DesktopTheme.Surface; MinimumSize = new Size(565, 440); ClientSize = new Size(610, 462);
        ShowInTaskbar = false; MinimizeBox = false; MaximizeBox = false;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(19), RowCount = 8, ColumnCount = 1 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 35));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 102)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 12)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        layout.Controls.Add(DesktopTheme.Label(item.Contact.Name, DesktopTheme.Section, DesktopTheme.Ink), 0, 0);
        var choices = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1 };
        choices.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); choices.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        choices.RowStyles.Add(new RowStyle(SizeType.Percent, 50)); choices.Controls.Add(sentChoice, 0, 0); choices.Controls.Add(skipped, 0, 1);
        layout.Controls.Add(choices, 0, 1);
        // A missing message date defaults to today.
        layout.Controls.Add(instruction, 0, 2); sentDate.Value = item.MessageDate ?? DateTime.Today;
        // A stored location, even an empty string, wins over the one derived from the assessment;
        // only null falls back.
        location.Text = item.Location ?? AnalysisPresentation.AssessmentLocation(assessment);
        layout.Controls.Add(DetailRow("Sent date", sentDate), 0, 3); layout.Controls.Add(DetailRow("Location", location), 0, 4);
        message.Text = AnalysisPresentation.WindowsText(draft); layout.Controls.Add(message, 0, 5);
        var cancel = DesktopTheme.Button("Cancel"); cancel.DialogResult = DialogResult.Cancel;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        // With right-to-left flow the first control added sits at the far right, so the primary
        // save button ends up rightmost and Cancel leftmost.
        buttons.Controls.Add(record); buttons.Controls.Add(recordAndNext); buttons.Controls.Add(recordAndArchive); buttons.Controls.Add(cancel);
        layout.Controls.Add(buttons, 0, 7); Controls.Add(layout);
        record.Click += delegate { DialogResult = DialogResult.OK; };
        // The flag is set before DialogResult so it is already true when the modal call returns
        // OK.
        recordAndNext.Click += delegate { NextRequested = true; DialogResult = DialogResult.OK; };
        recordAndArchive.Click += delegate { ArchiveRequested = true; DialogResult = DialogResult.OK; };
        // Escape closes with Cancel and leaves both request flags false.
        CancelButton = cancel;
        // Message edits also re-run UpdateOutcome because emptying the text must disable saving
        // while Sent is chosen.
        sentChoice.CheckedChanged += delegate { UpdateOutcome(); }; skipped.CheckedChanged += delegate { UpdateOutcome(); }; message.TextChanged += delegate { UpdateOutcome(); };
        // Handlers are attached before the initial Checked assignments, so setting them raises
        // UpdateOutcome; the explicit call still covers a Pending item, where neither radio
        // changes and no event fires.
        sentChoice.Checked = item.Outcome == ReviewOutcome.Sent; skipped.Checked = item.Outcome == ReviewOutcome.Skipped; UpdateOutcome();
    }

    void UpdateOutcome()
    {
        bool sent = Outcome == ReviewOutcome.Sent;
        message.Enabled = sent; sentDate.Enabled = location.Enabled = sent;
        // Saving is allowed for Skipped at once, but for Sent only when the message holds
        // non-whitespace text; with neither choice checked, all three save buttons stay disabled.
        record.Enabled = Outcome == ReviewOutcome.Skipped || (sent && !string.IsNullOrWhiteSpace(message.Text));
        recordAndArchive.Enabled = recordAndNext.Enabled = record.Enabled;
        record.Text = sent ? "Record as sent" : (Outcome == ReviewOutcome.Skipped ? "Record as skipped" : "Save outcome");
        instruction.Text = sent ? "After sending in LinkedIn, confirm the exact text you sent below." : (Outcome == ReviewOutcome.Skipped ? "This contact will be marked dark and recorded as skipped." : "Choose how you handled this contact."); 
    }

    /// <summary>
    /// Lays out a fixed 82-pixel label column with the field taking the remaining width.
    /// </summary>
    static Control DetailRow(string label, Control field)
    {
        var row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0) };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 82)); row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        row.Controls.Add(DesktopTheme.Label(label, DesktopTheme.Small, DesktopTheme.Muted), 0, 0); row.Controls.Add(field, 1, 0);
        return row;
    }

    /// <summary>
    /// Builds one outcome radio button whose colour comes from the outcome's fill; the Skipped fill
    /// gets white text.
    /// </summary>
    static RadioButton Mark(ReviewOutcome outcome)
    {
        return new RadioButton { Text = ReviewBook.OutcomeLabel(outcome), Dock = DockStyle.Fill, Padding = new Padding(7, 0, 0, 0), AccessibleName = ReviewBook.OutcomeLabel(outcome), BackColor = ColorTranslator.FromHtml("#" + ReviewBook.Fill(outcome)), ForeColor = outcome == ReviewOutcome.Skipped ? Color.White : Color.FromArgb(23, 36, 48), UseVisualStyleBackColor = false, Margin = new Padding(0, 1, 0, 1) };
    }
}
