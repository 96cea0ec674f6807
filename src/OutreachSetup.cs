/*
 * Holds the saved-analysis history browser, the settings for one Fast Track reporting period with
 * the dialog that edits them, and a holder for a pending send. The history dialog builds a list of
 * chat groups from the project book and from the caller's current turn or recovered draft. Picking
 * a group fills the turn list newest first, and picking a turn fills four read-only tabs.
 * OutreachSetup turns a folder and file-name stems into dated Word document paths and carries a
 * session forward into the next period. OutreachSetupDialog checks the edited fields and only then
 * builds a new OutreachSetup.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
#region Analysis history
/// <summary>
/// Modal browser for saved analyses. Its combo box holds ChatItem groups and its list box holds
/// TurnItem entries for the chosen group. Changing either selection refills the controls below it
/// through LoadChat and LoadTurn.
/// </summary>
sealed class AnalysisHistoryDialog : Form {
    readonly ComboBox chats = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, AccessibleName = "OutNet project and chat" };
    readonly ListBox entries = new ListBox { Dock = DockStyle.Fill, HorizontalScrollbar = true, AccessibleName = "Saved analyses" };
    readonly RichTextBox assessment = HistoryText("Saved assessment"), draft = HistoryText("Saved draft");
    readonly AnalysisReader analysis = new AnalysisReader("Saved ChatGPT analysis"), input = new AnalysisReader("Saved prompt and context", true);
    readonly TabControl details = new TabControl { Dock = DockStyle.Fill };
    readonly Button copy = DesktopTheme.Button("Copy current tab");
    /// <summary>
    /// Groups are added in a fixed order: general analyses, Fast Track periods, then project chats.
    /// The current turn and the recovery draft are then put at the front before the initial
    /// selection is worked out.
    /// </summary>
    internal AnalysisHistoryDialog(OutreachProjectBook book, OutreachTurn current = null, LinkedInConnection contact = null, bool allowWebsite = true, string recoveryDraft = null, bool startWithRecovery = false) {
        Text = "OutNet analysis history"; StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi; ClientSize = new Size(860, 555); MinimumSize = new Size(620, 420); ShowInTaskbar = false;
        Font = DesktopTheme.Body; BackColor = DesktopTheme.Canvas; Padding = new Padding(18);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 205));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        var note = DesktopTheme.Label(allowWebsite ? "Open a saved OutNet analysis or go to ChatGPT to search your website chats." : "Open a saved OutNet analysis or draft.", DesktopTheme.Small, DesktopTheme.Muted);
        layout.Controls.Add(note, 0, 0); layout.SetColumnSpan(note, 2);
        layout.Controls.Add(chats, 0, 1); layout.SetColumnSpan(chats, 2);
        layout.Controls.Add(entries, 0, 2); layout.Controls.Add(details, 1, 2);
        AddTab("Assessment", assessment); AddTab("Message draft", draft);
        AddTab("Prompt and context", input); AddTab("ChatGPT analysis", analysis);
        var close = DesktopTheme.Button("Close"); close.DialogResult = DialogResult.Cancel; CancelButton = close;
        var openChatGpt = DesktopTheme.Button("Open ChatGPT history"); openChatGpt.DialogResult = DialogResult.Yes;
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        // The panel flows right to left, so Close sits at the far right. When website access is
        // off, the ChatGPT button is never shown and is disposed here.
        actions.Controls.Add(close); if (allowWebsite) actions.Controls.Add(openChatGpt); else openChatGpt.Dispose(); actions.Controls.Add(copy);
        layout.Controls.Add(actions, 0, 3); layout.SetColumnSpan(actions, 2);
        Controls.Add(layout);
        chats.SelectedIndexChanged += (s, e) => LoadChat();
        entries.SelectedIndexChanged += (s, e) => LoadTurn();
        details.SelectedIndexChanged += (s, e) => UpdateCopy();
        copy.Click += (s, e) => CopyTab();
        int selected = 0;
        if (book != null) {
            // Analyses without a period start form one "General analysis" group. The rest are
            // grouped by the pair of project id and period start, one group per Fast Track period.
            var general = book.GeneralAnalyses.Where(turn => string.IsNullOrEmpty(turn.GuidedPeriodStart)).ToArray();
            if (general.Length > 0) chats.Items.Add(new ChatItem("General analysis", general));
            foreach (var group in book.GeneralAnalyses.Where(turn => !string.IsNullOrEmpty(turn.GuidedPeriodStart))
                .GroupBy(turn => new { turn.ProjectId, turn.GuidedPeriodStart })) {
                var project = book.Projects.Find(item => item.Id == group.Key.ProjectId);
                // If the project id no longer matches a project, the group label drops the project
                // name prefix.
                chats.Items.Add(new ChatItem((project == null ? "" : project.Name + " · ") + "Fast Track · " + group.Key.GuidedPeriodStart, group.ToArray()));
            }
            foreach (var project in book.Projects) for (int n = 0; n < project.Chats.Count; n++) {
                if (project.Chats[n].Turns.Count == 0) continue;
                // Items.Count is read before the Add, so it equals the index this chat is about to
                // take. That makes the book's selected project chat the default choice.
                if (project.Id == book.SelectedProjectId && project.ChatIndex == n) selected = chats.Items.Count;
                chats.Items.Add(new ChatItem(project.Name + " · Chat " + (n + 1), project.Chats[n].Turns));
            }
        }
        // The current turn gets its own group only when no existing group already contains it.
        if (current != null && !chats.Items.Cast<ChatItem>().Any(chat => chat.Turns.Contains(current)))
            chats.Items.Insert(0, new ChatItem("Current analysis", new[] { current }));
        // A recovered draft is wrapped in a turn that has only Draft set. It is put first and
        // selected.
        if (!string.IsNullOrWhiteSpace(recoveryDraft)) { chats.Items.Insert(0, new ChatItem("Draft at license lock", new[] { new OutreachTurn { Draft = recoveryDraft } })); selected = 0; }
        // A placeholder keeps the list from being empty, so setting SelectedIndex below always has
        // a valid item and LoadChat never casts a null selection.
        if (chats.Items.Count == 0) chats.Items.Add(new ChatItem("No saved analyses", new OutreachTurn[0]));
        var match = current;
        // With no current turn, the newest saved turn for the contact is looked up. Turns are
        // matched by normalized profile address, ignoring case, or by name among turns with no
        // address when the contact has none. "Newest" follows the ordinal order of the CompletedAt
        // strings.
        if (match == null && contact != null) {
            var profile = ConnectionImport.ProfileAddress(contact.ProfileUrl);
            match = chats.Items.Cast<ChatItem>().SelectMany(chat => chat.Turns).Where(turn => profile == null
                ? turn.ProfileUrl == null && turn.ContactName == contact.Name : string.Equals(turn.ProfileUrl, profile, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(turn => turn.CompletedAt, StringComparer.Ordinal).FirstOrDefault();
        }
        // Clearing the match keeps the recovery draft group (index 0) selected, even when a saved
        // turn fits the contact.
        if (startWithRecovery && !string.IsNullOrWhiteSpace(recoveryDraft)) match = null;
        if (match != null) selected = chats.Items.Cast<ChatItem>().ToList().FindIndex(chat => chat.Turns.Contains(match));
        // Setting the index raises SelectedIndexChanged, which runs LoadChat and fills the entries
        // list before the line below indexes into it.
        chats.SelectedIndex = selected;
        // Entries are listed newest first, so the index is reversed. With 5 turns and the match at
        // index 1, the list position is 5 - 1 - 1 = 3.
        if (match != null) { var chat = (ChatItem)chats.SelectedItem; entries.SelectedIndex = chat.Turns.Count - 1 - chat.Turns.IndexOf(match); }
    }
    void AddTab(string name, TextBoxBase text) {
        var page = new TabPage(name) { BackColor = DesktopTheme.Surface, Padding = new Padding(15) };
        page.Controls.Add(text); details.TabPages.Add(page);
    }
    /// <summary>
    /// Lists the group's turns from last to first and numbers each by its original position, so the
    /// oldest is number 1. An empty group triggers no selection change, so LoadTurn is called
    /// directly to clear the tabs.
    /// </summary>
    void LoadChat() {
        entries.Items.Clear();
        var chat = (ChatItem)chats.SelectedItem;
        for (int n = chat.Turns.Count - 1; n >= 0; n--) entries.Items.Add(new TurnItem(chat.Turns[n], n + 1));
        if (entries.Items.Count > 0) entries.SelectedIndex = 0; else LoadTurn();
    }
    /// <summary>
    /// Fills all four tabs from the selected turn, or clears them when nothing is selected. The
    /// prompt tab joins prompt, context, rules and instructions with blank lines, leaving out empty
    /// parts.
    /// </summary>
    void LoadTurn() {
        var item = entries.SelectedItem as TurnItem;
        var turn = item == null ? null : item.Turn;
        assessment.Text = turn == null || string.IsNullOrWhiteSpace(turn.Summary) ? "" : AnalysisPresentation.ReadableAssessment(turn.Summary);
        // A public profile source takes precedence over the bare profile URL. Only one of the two
        // is appended.
        if (turn != null && !string.IsNullOrWhiteSpace(turn.ProfileSource)) assessment.AppendText("\r\n\r\nPublic LinkedIn source: " + turn.ProfileSource);
        else if (turn != null && !string.IsNullOrWhiteSpace(turn.ProfileUrl)) assessment.AppendText("\r\n\r\nSelected LinkedIn profile: " + turn.ProfileUrl);
        AnalysisPresentation.StyleAssessment(assessment);
        draft.Text = AnalysisPresentation.WindowsText(turn == null ? null : turn.Draft);
        analysis.ShowAnalysis(turn == null ? null : turn.Analysis);
        input.ShowAnalysis(turn == null ? "" : string.Join("\n\n", new[] { turn.Prompt, turn.Context,
            string.IsNullOrWhiteSpace(turn.Rules) ? null : "Project rules\n" + turn.Rules, string.IsNullOrWhiteSpace(turn.RequestInstructions) ? null : "Assessment instructions\n" + turn.RequestInstructions }
            .Where(value => !string.IsNullOrWhiteSpace(value))));
        // Moves each caret to the start so every tab opens at its top.
        foreach (var box in new TextBoxBase[] { assessment, draft, input, analysis }) box.Select(0, 0);
        // A turn with no assessment, such as a recovered draft, opens on the Message draft tab
        // instead of Assessment.
        details.SelectedIndex = turn != null && assessment.TextLength == 0 ? 1 : 0;
        UpdateCopy();
    }
    /// <summary>
    /// Relies on every tab page holding its text box as its first control, which is how AddTab
    /// builds them.
    /// </summary>
    TextBoxBase CurrentText { get { return details.SelectedTab == null ? null : (TextBoxBase)details.SelectedTab.Controls[0]; } }
    /// <summary>
    /// Also resets the button label after an earlier "Copied".
    /// </summary>
    void UpdateCopy() { var text = CurrentText; copy.Enabled = text != null && text.TextLength > 0; copy.Text = "Copy current tab"; }
    void CopyTab() {
        // The prompt tab copies the reader's Source rather than its displayed text. Other tabs
        // copy their text through WindowsText. ExternalException covers a clipboard held by
        // another process.
        try { Clipboard.SetText(CurrentText == input ? input.Source : AnalysisPresentation.WindowsText(CurrentText.Text)); copy.Text = "Copied"; }
        catch (ExternalException) { MessageBox.Show(this, "The clipboard is busy. Try copying again.", Text); }
    }
    static RichTextBox HistoryText(string name) { return AnalysisPresentation.Editor(name, true, 24000); }
    /// <summary>
    /// The combo box shows the ToString name. Turns is the list the dialog reads entries from.
    /// </summary>
    sealed class ChatItem { readonly string name; internal readonly System.Collections.Generic.IList<OutreachTurn> Turns;
        internal ChatItem(string name, System.Collections.Generic.IList<OutreachTurn> turns) { this.name = name; Turns = turns; }
        public override string ToString() { return name; } }
    /// <summary>
    /// Builds the list label from the contact name, else the "Selected contact:" line of the
    /// prompt, else "Analysis n". When CompletedAt parses, the local month and day are appended.
    /// </summary>
    sealed class TurnItem { internal readonly OutreachTurn Turn; readonly string title;
        internal TurnItem(OutreachTurn turn, int number) {
            Turn = turn;
            var parsed = Regex.Match(turn.Prompt ?? "", "^Selected contact: ([^\\r\\n]+)", RegexOptions.Multiline);
            var name = turn.ContactName ?? (parsed.Success ? parsed.Groups[1].Value.Trim() : "Analysis " + number);
            DateTime completed; title = DateTime.TryParse(turn.CompletedAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out completed)
                ? name + " · " + completed.ToLocalTime().ToString("MMM d") : name;
        }
        public override string ToString() { return title; } }
}
#endregion
#region Fast Track setup and session
/// <summary>
/// Settings for one reporting period. The name fields are file stems without extension, combined
/// with Folder, the start date and an optional session suffix into .docx paths.
/// </summary>
public sealed class OutreachSetup {
    public string Folder { get; set; }
    public string ArchiveName { get; set; }
    public string ResultsName { get; set; }
    public string ReportName { get; set; }
    public string PeriodStart { get; set; }
    public string SessionId { get; set; }
    public string[] ReportedExchangeIds { get; set; }
    public string Prompt { get; set; }
    public string FollowUp { get; set; }
    public string Rules { get; set; }
    /// <summary>
    /// Throws when PeriodStart is not in yyyy-MM-dd form. Every path below depends on this value.
    /// </summary>
    internal DateTime Start { get { return DateTime.ParseExact(PeriodStart, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture); } }
    /// <summary>
    /// Setups without a session id are keyed by their period start alone.
    /// </summary>
    internal string SessionKey { get { return SessionId ?? PeriodStart; } }
    /// <summary>
    /// StartNext builds ids as the period start, a dash and 8 hex characters, so the suffix is a
    /// space plus those 8 characters, for example " a1b2c3d4".
    /// </summary>
    string SessionSuffix { get { return string.IsNullOrEmpty(SessionId) ? "" : " " + SessionId.Substring(SessionId.LastIndexOf('-') + 1); } }
    internal string ArchivePath { get { return PeriodPath(ArchiveName); } }
    internal string ResultsPath { get { return PeriodPath(ResultsName); } }
    /// <summary>
    /// Produces "&lt;folder&gt;\&lt;name&gt; &lt;yyyyMMdd&gt;&lt;suffix&gt;.docx", for example
    /// "Outreach results &lt;yyyyMMdd&gt; a1b2c3d4.docx".
    /// </summary>
    string PeriodPath(string name) { return Path.Combine(Folder, name + " " + Start.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) + SessionSuffix + ".docx"); }
    /// <summary>
    /// The closed report name holds both the start and end dates, so it differs from the period
    /// paths even when the report prefix equals another stem.
    /// </summary>
    internal string ClosedPath(DateTime end) { return Path.Combine(Folder, ReportName + " " + Start.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) + " to " + end.ToString("yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture) + SessionSuffix + ".docx"); }
    /// <summary>
    /// Copies every setting, starts the new period on the end day and gives it a fresh session id.
    /// It adds the reported exchange ids to earlier ones without duplicates, so later periods can
    /// tell which exchanges were already reported.
    /// </summary>
    internal OutreachSetup StartNext(DateTime end, OutreachExchange[] reported) {
        var next = (OutreachSetup)MemberwiseClone();
        next.PeriodStart = Day(end);
        next.SessionId = next.PeriodStart + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        next.ReportedExchangeIds = (ReportedExchangeIds ?? new string[0]).Concat(reported.Select(item => item.Id)).Distinct().ToArray();
        return next;
    }
    internal static string Day(DateTime date) { return date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture); }
}
/// <summary>
/// Edits an OutreachSetup. Value is set only after a valid save, together with DialogResult.OK.
/// </summary>
sealed class OutreachSetupDialog : Form {
    internal OutreachSetup Value { get; private set; }
    internal OutreachSetupDialog(OutreachSetup previous, string folderPath, OutreachProject project) {
        Text = "Outreach Fast Track settings"; StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi; ClientSize = new Size(780, 710); MinimumSize = new Size(630, 570); ShowInTaskbar = false;
        Font = DesktopTheme.Body;
        Padding = new Padding(18);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 10 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 162));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var folder = Field(previous == null ? folderPath : previous.Folder);
        var archive = Field(previous == null ? "Processed contacts" : previous.ArchiveName);
        var results = Field(previous == null ? "Outreach results" : previous.ResultsName);
        var report = Field(previous == null ? "LinkedIn outreach report" : previous.ReportName);
        var start = OutreachReportDialog.DateField("Reporting period start"); start.Value = previous == null ? DateTime.Today : previous.Start;
        // Start dates identify a report and its archived contacts. Keep them stable
        // while saving changes to one reporting session or the Outreach workflow.
        start.Enabled = previous == null;
        // A previous setup's prompts come first. Without one, the project's prompt templates are
        // passed through CurrentTemplate.
        var prompt = Field(OutreachProject.CurrentTemplate(previous != null ? previous.Prompt : project == null ? null : project.FirstPrompt, false), true);
        var next = Field(OutreachProject.CurrentTemplate(previous != null ? previous.FollowUp : project == null ? null : project.NextPrompt, true), true);
        var rules = Field(previous != null ? previous.Rules : project == null ? "" : project.Rules, true);
        var browse = DesktopTheme.Button("Browse…");
        // The folder picker starts at the typed folder only when that folder exists.
        browse.Click += (s, e) => { using (var dialog = new FolderBrowserDialog { SelectedPath = Directory.Exists(folder.Text) ? folder.Text : "" })
            if (dialog.ShowDialog(this) == DialogResult.OK) folder.Text = dialog.SelectedPath; };
        Add(layout, 0, "Output folder", WithButton(folder, browse));
        Add(layout, 1, "Processed file name", archive);
        Add(layout, 2, "Results file name", results);
        Add(layout, 3, "Report file prefix", report);
        Add(layout, 4, "Period starts", start);
        Add(layout, 5, "First contact prompt", prompt, 27);
        Add(layout, 6, "Follow-up prompt", next, 27);
        Add(layout, 7, "Message rules", rules, 46);
        var note = DesktopTheme.Label("Prompts can use {Name}, {FirstName}, {LastName}, and {ProfileUrl}. Add prospects or import a contact list from Outreach. OutNet updates your Word files as you record outcomes.", DesktopTheme.Small, DesktopTheme.Muted);
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44)); layout.Controls.Add(note, 0, 8); layout.SetColumnSpan(note, 2);
        var save = DesktopTheme.Button("Save setup", true); var cancel = DesktopTheme.Button("Cancel"); cancel.DialogResult = DialogResult.Cancel; CancelButton = cancel;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft }; buttons.Controls.AddRange(new Control[] { save, cancel });
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45)); layout.Controls.Add(buttons, 0, 9); layout.SetColumnSpan(buttons, 2);
        Controls.Add(layout);
        save.Click += (s, e) => {
            var archiveName = FileStem(archive.Text); var resultsName = FileStem(results.Text); var reportName = FileStem(report.Text);
            // The folder must be an absolute path and all three stems valid. The processed and
            // results stems must differ ignoring case, because both share the same period path
            // pattern. Both prompts must be non-blank.
            if (!Path.IsPathRooted(folder.Text.Trim()) || archiveName == null || resultsName == null || reportName == null || string.Equals(archiveName, resultsName, StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(prompt.Text) || string.IsNullOrWhiteSpace(next.Text)) {
                MessageBox.Show(this, "Choose an output folder, distinct file names, and both prompts.", Text); return;
            }
            // The session id and reported ids are kept from the previous setup, so saving edits
            // leaves the period's file paths and reporting history unchanged.
            Value = new OutreachSetup { Folder = folder.Text.Trim(), ArchiveName = archiveName, ResultsName = resultsName, ReportName = reportName,
                PeriodStart = OutreachSetup.Day(start.Value.Date), SessionId = previous == null ? null : previous.SessionId,
                ReportedExchangeIds = previous == null ? null : previous.ReportedExchangeIds, Prompt = prompt.Text, FollowUp = next.Text, Rules = rules.Text.Trim() };
            DialogResult = DialogResult.OK;
        };
    }
    /// <summary>
    /// Trims the value and drops a ".docx" ending, so " Outreach results.docx " becomes "Outreach
    /// results". Returns null for an empty result, invalid file-name characters or a trailing dot.
    /// </summary>
    static string FileStem(string value) {
        var item = value.Trim();
        if (item.EndsWith(".docx", StringComparison.OrdinalIgnoreCase)) item = item.Substring(0, item.Length - 5).TrimEnd();
        return item.Length == 0 || item.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || item.EndsWith(".") ? null : item;
    }
    static TextBoxBase Field(string value, bool multiline = false) {
        var field = OutreachProjectDialog.Field(null, multiline ? 12000 : 500, multiline);
        field.Text = AnalysisPresentation.WindowsText(value);
        return field;
    }
    static Control WithButton(Control field, Button button) {
        var row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0) };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        row.Controls.Add(field, 0, 0); row.Controls.Add(button, 1, 0); return row;
    }
    /// <summary>
    /// A zero weight gives the row a fixed 39-pixel height. Other weights share the leftover height
    /// by percent, so the two prompts and the rules split it 27/27/46.
    /// </summary>
    static void Add(TableLayoutPanel layout, int row, string label, Control field, float weight = 0) {
        layout.RowStyles.Add(weight == 0 ? new RowStyle(SizeType.Absolute, 39) : new RowStyle(SizeType.Percent, weight));
        layout.Controls.Add(DesktopTheme.Label(label, DesktopTheme.Body, DesktopTheme.Ink), 0, row);
        layout.Controls.Add(field, 1, row);
    }
}
/// <summary>
/// Data for one pending send, saved under StorageKey: the contact review, the message and the
/// assessment, source and analysis text that go with it.
/// </summary>
public sealed class PendingSend {
    internal const string StorageKey = "guided-pending-send";
    public ContactReview Contact { get; set; }
    public string Message { get; set; }
    public string Assessment { get; set; }
    public string Source { get; set; }
    public string Analysis { get; set; }
}
#endregion
