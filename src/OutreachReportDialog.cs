/*
 * Lets the user pick a date range, view logged replies and follow-ups that fall in it, add or edit
 * such entries, and export the range as a Word document. OutreachReportDialog rebuilds an
 * OutreachReport from its records and exchanges whenever the dates change or an entry is saved,
 * and that report feeds both the list and the export. Adding or editing opens
 * OutreachExchangeDialog, whose Entry is inserted or replaced by Id, persisted through the store,
 * and only then copied into the exchanges field. ExchangesChanged tells the caller afterwards
 * whether any save succeeded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

sealed class OutreachReportDialog : Form {
    readonly LocalAccounts store;
    readonly Func<bool> canEdit;
    readonly ContactReview[] records, contacts;
    /// <summary>
    /// Current exchange list; it is replaced only after a save succeeds, so it always matches what
    /// was last stored.
    /// </summary>
    OutreachExchange[] exchanges;
    /// <summary>
    /// Null while the date range is invalid; Export relies on the export button being disabled in
    /// that state.
    /// </summary>
    OutreachReport report;
    /// <summary>
    /// Set once a save succeeds and never cleared, so the opener can tell whether its copy of the
    /// exchanges is stale.
    /// </summary>
    internal bool ExchangesChanged { get; private set; }
    readonly DateTimePicker from = DateField("Report start date"), through = DateField("Report end date");
    readonly Label status = DesktopTheme.Label("", DesktopTheme.Small, DesktopTheme.Muted);
    readonly Button export = DesktopTheme.Button("Export Word report", true, null),
        add = DesktopTheme.Button("Log reply or follow-up", false, null), edit = DesktopTheme.Button("Edit selected", false, null);
    readonly ListView list = new ListView { Dock = DockStyle.Fill, View = View.Details, MultiSelect = false,
        FullRowSelect = true, HideSelection = false, AccessibleName = "Replies and follow-ups in this report" };
    internal OutreachReportDialog(LocalAccounts store, ContactReview[] records, ContactReview[] contacts,
        OutreachExchange[] exchanges, string wordFolder, Func<bool> canEdit) {
        this.store = store;
        this.canEdit = canEdit;
        this.records = records;
        this.contacts = contacts;
        this.exchanges = exchanges;
        Text = "Outreach report";
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(750, 470);
        MinimumSize = new Size(600, 380);
        ShowInTaskbar = false;
        Font = DesktopTheme.Body;
        BackColor = DesktopTheme.Canvas;
        Padding = new Padding(18);
        // Default range covers fourteen days inclusive, for example today and the 13 days before
        // it.
        from.Value = DateTime.Today.AddDays(-13);
        through.Value = DateTime.Today;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6 };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 39));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 35));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        var range = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        range.Controls.AddRange(new Control[] { DateLabel("From"), from, DateLabel("Through"), through });
        layout.Controls.Add(range, 0, 0);
        layout.Controls.Add(status, 0, 1);
        layout.Controls.Add(DesktopTheme.Label("Replies and follow-ups", DesktopTheme.Section, DesktopTheme.Ink), 0, 2);
        list.Columns.Add("Date", 85); list.Columns.Add("Contact", 190);
        list.Columns.Add("Direction", 115); list.Columns.Add("Message", 295);
        layout.Controls.Add(list, 0, 3);
        var entries = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        entries.Controls.AddRange(new Control[] { add, edit });
        layout.Controls.Add(entries, 0, 4);
        var close = DesktopTheme.Button("Close", false, null);
        close.DialogResult = DialogResult.Cancel;
        CancelButton = close;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        buttons.Controls.AddRange(new Control[] { export, close });
        layout.Controls.Add(buttons, 0, 5);
        Controls.Add(layout);
        from.ValueChanged += (s, e) => RefreshReport();
        through.ValueChanged += (s, e) => RefreshReport();
        // Editing needs exactly one selected row and a true canEdit result.
        list.SelectedIndexChanged += (s, e) => edit.Enabled = canEdit() && list.SelectedItems.Count == 1;
        // With no contacts there is nothing to pick in the editor, so adding stays disabled.
        add.Enabled = canEdit() && contacts.Length > 0;
        add.Click += (s, e) => EditExchange(null);
        edit.Click += (s, e) => {
            if (list.SelectedItems.Count == 1) EditExchange((OutreachExchange)list.SelectedItems[0].Tag);
        };
        export.Click += (s, e) => Export(wordFolder);
        // Builds the first report so the list and status are filled before the dialog is shown.
        RefreshReport();
    }
    void RefreshReport() {
        // Only the date parts are compared, so equal start and end days count as valid.
        bool valid = from.Value.Date <= through.Value.Date;
        report = valid ? new OutreachReport(from.Value.Date, through.Value.Date, records, exchanges, false, null) : null;
        export.Enabled = valid;
        list.BeginUpdate();
        list.Items.Clear();
        // Each row keeps its exchange in Tag, which the edit button reads back.
        if (valid) foreach (var entry in report.Exchanges) {
            // Splitting on '\r' keeps only the text before the first carriage return as a one-line
            // preview.
            var preview = AnalysisPresentation.WindowsText(entry.Text).Split('\r')[0];
            list.Items.Add(new ListViewItem(new[] { entry.Date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture),
                entry.Contact.Name, entry.Received ? "Reply received" : "Follow-up sent", preview })
                { Tag = entry });
        }
        list.EndUpdate();
        // Clearing the list drops the selection, so edit is disabled until a row is chosen again.
        edit.Enabled = false;
        status.Text = valid
            ? report.Initial.Length + " messaged  ·  " + report.Skipped + " skipped  ·  " +
              report.Exchanges.Length + " replies and follow-ups"
            : "Choose a start date on or before the end date.";
    }
    void EditExchange(OutreachExchange existing) {
        // If editing is no longer allowed, both entry buttons are switched off and the reason is
        // shown instead.
        if (!canEdit()) {
            add.Enabled = edit.Enabled = false;
            status.Text = "An active OutNet license is required to change report records.";
            return;
        }
        using (var editor = new OutreachExchangeDialog(contacts, existing)) {
            // canEdit is asked again after the editor closes, so nothing is saved if it became
            // false while the editor was open.
            if (editor.ShowDialog(this) != DialogResult.OK || !canEdit()) return;
            var entry = editor.Entry;
            var next = exchanges.ToList();
            // An entry whose Id already exists replaces that item in place; otherwise it is
            // appended as a new one.
            int index = next.FindIndex(item => item.Id == entry.Id);
            if (index < 0) next.Add(entry);
            else next[index] = entry;
            // The store is written before the field changes, so a failed save leaves both the
            // stored data and the dialog showing the previous entries.
            try { store.Save(OutreachExchange.StorageKey, next.ToArray()); }
            catch (Exception error) {
                // Only errors that ReviewView classes as file errors are reported to the user;
                // anything else is rethrown.
                if (!ReviewView.IsFileError(error)) throw;
                MessageBox.Show(this, "OutNet could not save this message. Your previous entries are still saved.", Text);
                return;
            }
            exchanges = next.ToArray();
            ExchangesChanged = true;
            RefreshReport();
            // The refreshed report may leave out the saved entry, so this status replaces the
            // counts to explain why it does not appear.
            if (report == null || !report.Exchanges.Any(item => item.Id == entry.Id))
                status.Text = "Message saved. Its date is outside the selected report period.";
        }
    }
    void Export(string wordFolder) {
        using (var save = new SaveFileDialog {
            Filter = "Word document (*.docx)|*.docx", DefaultExt = "docx",
            FileName = "LinkedIn outreach " + report.From.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + " to " + report.Through.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".docx",
            InitialDirectory = System.IO.Directory.Exists(wordFolder) ? wordFolder : "", OverwritePrompt = true
        }) {
            if (save.ShowDialog(this) != DialogResult.OK) return;
            try {
                ReviewWordExport.WriteOutreach(save.FileName, report);
                status.Text = "Word report saved with " + report.Initial.Length + " numbered contacts.";
            } catch (Exception error) {
                if (!ReviewView.IsFileError(error)) throw;
                MessageBox.Show(this, "OutNet could not save the report. Close it in Word or choose another location.", Text);
            }
        }
    }
    /// <summary>
    /// Shared with OutreachExchangeDialog so the date fields in both dialogs match.
    /// </summary>
    internal static DateTimePicker DateField(string label) {
        return new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 112,
            AccessibleName = label, Margin = new Padding(0, 5, 12, 0) };
    }
    static Label DateLabel(string label) {
        var control = DesktopTheme.Label(label, DesktopTheme.Body, DesktopTheme.Ink);
        control.Dock = DockStyle.None;
        // Fixed widths give "From" 42 pixels and any other label 68.
        control.Size = new Size(label == "From" ? 42 : 68, 32);
        return control;
    }
}
/// <summary>
/// Edits a single exchange: the contact, direction, date and message text, which become a new
/// OutreachExchange in Entry when Save is clicked.
/// </summary>
sealed class OutreachExchangeDialog : Form {
    internal OutreachExchange Entry { get; private set; }
    readonly ComboBox contact = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList,
        AccessibleName = "Contact for this message", DisplayMember = "Label" };
    readonly ComboBox direction = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList,
        AccessibleName = "Message direction" };
    readonly DateTimePicker date = OutreachReportDialog.DateField("Message date");
    readonly RichTextBox message = AnalysisPresentation.Editor("Exact message text", false, 24000);
    internal OutreachExchangeDialog(ContactReview[] choices, OutreachExchange existing) {
        Text = existing == null ? "Log a reply or follow-up" : "Edit logged message";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(570, 400);
        MinimumSize = new Size(490, 330);
        ShowInTaskbar = false;
        Font = DesktopTheme.Body;
        Padding = new Padding(16);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 6 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 95));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Rows 0 to 3 hold the three fields and the Message label, row 4 the message box that
        // takes the spare height, and row 5 the buttons.
        for (int row = 0; row < 4; row++) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 35));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 43));
        foreach (var choice in choices)
            contact.Items.Add(new ContactChoice(choice.Key, choice.Contact));
        if (existing != null) {
            // Finds the existing entry's contact among the choices by key.
            var match = contact.Items.Cast<ContactChoice>().ToList().FindIndex(item => item.Key == existing.ContactKey);
            // Items.Add returns the new index, so a contact missing from the choices is appended
            // and then selected.
            contact.SelectedIndex = match >= 0 ? match : contact.Items.Add(new ContactChoice(existing.ContactKey, existing.Contact));
        }
        contact.AutoCompleteSource = AutoCompleteSource.ListItems; contact.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
        direction.Items.AddRange(new object[] { "Reply received", "Follow-up sent" });
        // Index 0 means a received reply; the save handler maps it back the same way.
        direction.SelectedIndex = existing == null || existing.Received ? 0 : 1;
        date.Value = existing == null ? DateTime.Today : existing.Date;
        message.Text = AnalysisPresentation.WindowsText(existing == null ? null : existing.Text);
        AddField(layout, "Contact", contact, 0);
        AddField(layout, "Direction", direction, 1);
        AddField(layout, "Date", date, 2);
        layout.Controls.Add(DesktopTheme.Label("Message", DesktopTheme.Body, DesktopTheme.Ink), 0, 3);
        layout.Controls.Add(message, 0, 4); layout.SetColumnSpan(message, 2);
        var save = DesktopTheme.Button("Save message", true, null);
        var cancel = DesktopTheme.Button("Cancel", false, null);
        cancel.DialogResult = DialogResult.Cancel; CancelButton = cancel;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        buttons.Controls.AddRange(new Control[] { save, cancel });
        layout.Controls.Add(buttons, 0, 5); layout.SetColumnSpan(buttons, 2);
        Controls.Add(layout);
        EventHandler update = (s, e) => {
            save.Enabled = contact.SelectedIndex >= 0 && !string.IsNullOrWhiteSpace(message.Text);
        };
        // Calling update once at the start leaves Save disabled until a contact is chosen and the
        // message has non-blank text.
        contact.SelectedIndexChanged += update; message.TextChanged += update; update(this, EventArgs.Empty);
        save.Click += (s, e) => {
            // Save is enabled only while a contact is selected, so this cast always sees a
            // ContactChoice.
            var selected = (ContactChoice)contact.SelectedItem;
            Entry = new OutreachExchange {
                Id = existing == null ? Guid.NewGuid().ToString("N") : existing.Id,
                ContactKey = selected.Key, Contact = selected.Contact,
                Received = direction.SelectedIndex == 0,
                Day = date.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Text = message.Text
            };
            // Setting DialogResult closes the modal dialog and makes ShowDialog return OK to the
            // caller.
            DialogResult = DialogResult.OK;
        };
    }
    static void AddField(TableLayoutPanel layout, string label, Control field, int row) {
        layout.Controls.Add(DesktopTheme.Label(label, DesktopTheme.Body, DesktopTheme.Ink), 0, row);
        layout.Controls.Add(field, 1, row);
    }
    /// <summary>
    /// List item for the contact box; it carries the key used to match entries, and Label is what
    /// the box displays.
    /// </summary>
    sealed class ContactChoice {
        internal readonly string Key;
        internal readonly LinkedInConnection Contact;
        /// <summary>
        /// Adds the company after a middle dot when one is present, so a contact with name N and
        /// company C shows as "N · C", and one with a blank company shows only N.
        /// </summary>
        public string Label { get { return Contact.Name + (string.IsNullOrWhiteSpace(Contact.Company) ? "" : " · " + Contact.Company); } }
        internal ContactChoice(string key, LinkedInConnection contact) { Key = key; Contact = contact; }
    }
}
