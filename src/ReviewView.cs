/*
 * Drives a checkable contact list built from three stored collections read by Open through
 * LocalAccounts: the ReviewBook, the imported LinkedInConnection array and the OutreachExchange
 * log. Edits build a new book or connection array, save it, and only then replace the field and
 * call RefreshRows, which recomputes working for the current range mode and repaints the list
 * through the search filter. File jobs such as imports, review files and archiving run through
 * RunQueued, which sets busy so Editable and QueueAvailable refuse other edits, while Changed
 * raises AvailabilityChanged when availability flips. Fast Track methods write the session Word
 * files through SaveGuided, with the book save as their commit step, and a timer re-imports a
 * watched Word file when its write time changes.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// The Outreach page's contact queue. It joins the review book, the imported connections and the
/// logged exchanges with their dialogs and Word files; the rules themselves live in ReviewBook,
/// ConnectionImport and ReviewWordExport.
/// </summary>
internal sealed class ReviewView : Control {
    readonly LocalAccounts store;
    readonly Action<ContactReview> analyze;
    readonly Action<string> openProfile;
    /// <summary>
    /// Both callbacks are asked again at every edit, so their answers may change between calls.
    /// </summary>
    readonly Func<bool> canEdit, proAccess;
    /// <summary>
    /// Null before Open and after Open fails to read; Editable then refuses every edit without a
    /// message.
    /// </summary>
    ReviewBook book;
    LinkedInConnection[] connections = new LinkedInConnection[0];
    OutreachExchange[] exchanges = new OutreachExchange[0];
    /// <summary>
    /// The rows of the current range before the search filter; IsPending, OldestPending and the
    /// archive menu read this, while OpenNext and SetStatus read the displayed list instead.
    /// </summary>
    ContactReview[] working = new ContactReview[0];
    /// <summary>
    /// Path and write-time stamp of the watched Word file; null after an import that was not a
    /// watch.
    /// </summary>
    WordWatch watch;
    /// <summary>
    /// reported holds the availability last announced, so AvailabilityChanged fires only on a
    /// change; accessAllowed starts false, keeping every queue button disabled until
    /// SetAccessAllowed(true).
    /// </summary>
    bool busy, reported, accessAllowed, analysisAvailable = true;
    readonly Timer watchTimer = new Timer { Interval = 5000 };
    readonly ListView list = new ListView { Dock = DockStyle.Fill, View = View.Details, CheckBoxes = true, MultiSelect = false,
        FullRowSelect = true, HideSelection = false, AccessibleName = "Contact queue" };
    readonly TextBox search = new TextBox { Width = 190, AccessibleName = "Search contacts", Margin = new Padding(6, 6, 0, 0) };
    readonly DateTimePicker from = OutreachReportDialog.DateField("Review start date"), through = OutreachReportDialog.DateField("Review end date");
    readonly Label status = DesktopTheme.Label("", DesktopTheme.Small, DesktopTheme.Muted);
    readonly Button load = DesktopTheme.Button("Load contact", true), next = DesktopTheme.Button("Next pending"), profile = DesktopTheme.Button("Profile"),
        dateRange = DesktopTheme.Button("Date range"), nameRange = DesktopTheme.Button("Name range…"), allContacts = DesktopTheme.Button("All contacts");
    /// <summary>
    /// The four menu buttons (Import, Status, Prospects, Word), enabled and disabled together in
    /// UpdateButtons.
    /// </summary>
    readonly Button[] menus;

    internal event Action AvailabilityChanged;

    internal ReviewView(LocalAccounts store, Action<ContactReview> analyze, Action<string> openProfile, Action findPeople,
        Action addProspect, Func<bool> canEdit, Func<bool> proAccess) {
        this.store = store; this.analyze = analyze; this.openProfile = openProfile; this.canEdit = canEdit; this.proAccess = proAccess;
        BackColor = DesktopTheme.Surface; Font = DesktopTheme.Body;
        menus = new[] {
            DesktopTheme.MenuButton("Import", Item("Import LinkedIn export or Word list…", async delegate { await ChooseImport(false); }),
                Item("Watch Word file…", async delegate { await ChooseImport(true); }), new ToolStripSeparator(),
                Item("LinkedIn export help", delegate { OpenExportHelp(); })),
            DesktopTheme.MenuButton("Status", Item("Pending", delegate { SetStatus(ReviewOutcome.Pending); }),
                Item("Process later", delegate { SetStatus(ReviewOutcome.Later); }), Item("Processed", delegate { SetStatus(ReviewOutcome.Processed); }),
                Item("Skipped", delegate { SetStatus(ReviewOutcome.QueueSkipped); })),
            DesktopTheme.MenuButton("Prospects", Item("Find people…", delegate { findPeople(); }), Item("Add prospect…", delegate { addProspect(); })),
            DesktopTheme.MenuButton("Word", Item("Outreach report…", delegate { ShowReport(); }),
                Item("Write review file", async delegate { await WriteReviewFile(); }),
                Item("Archive processed contacts", async delegate { await Archive(working.Where(row => row.CanArchive).ToArray()); }),
                new ToolStripSeparator(), Item("Change Word folder…", delegate { ChooseWordFolder(); })),
        };
        list.Columns.Add("Name", 170); list.Columns.Add("Position · company", 250);
        list.Columns.Add("Connected", 95); list.Columns.Add("Status", 100);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(10, 6, 10, 4) };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        layout.Controls.Add(Flow(menus.Concat(new Control[] { Caption("Search"), search }).ToArray()), 0, 0);
        layout.Controls.Add(Flow(Caption("From"), from, Caption("Through"), through, dateRange, nameRange, allContacts), 0, 1);
        layout.Controls.Add(list, 0, 2);
        layout.Controls.Add(Flow(load, next, profile), 0, 3);
        layout.Controls.Add(status, 0, 4);
        Controls.Add(layout);
        search.TextChanged += delegate { RefreshRows(); };
        list.SelectedIndexChanged += delegate { UpdateButtons(); };
        // Selected is null when nothing is selected, so Load and Profile do nothing then.
        load.Click += delegate { if (Selected != null) analyze(Selected); };
        next.Click += delegate { OpenNext(); };
        profile.Click += delegate { if (Selected != null) openProfile(Selected.Contact.ProfileUrl); };
        // Passing no name keys and all as false leaves Working in date mode.
        dateRange.Click += delegate { ApplyRange(from.Value.Date, through.Value.Date, null, null, false); };
        nameRange.Click += delegate { ChooseNameRange(); };
        // Keeps the stored name keys while switching to all contacts, so they are still there when
        // the view returns to a name range.
        allContacts.Click += delegate { ApplyRange(from.Value.Date, through.Value.Date, book.FirstNameKey, book.LastNameKey, true); };
        watchTimer.Tick += async delegate { await CheckWatch(); };
        UpdateButtons();
    }

    // Read and write failures the queue reports to the user; anything else is a fault and is rethrown.
    internal static bool IsFileError(Exception error) {
        return error is IOException || error is UnauthorizedAccessException || error is CryptographicException;
    }

    internal OutreachSetup Setup { get { return book == null ? null : book.GuidedSetup; } }
    /// <summary>
    /// Both counts cover only records tagged with the current Fast Track session key and are 0
    /// without a setup.
    /// </summary>
    internal int SessionAccepted { get { return SessionCount(ReviewOutcome.Sent); } }
    internal int SessionSkipped { get { return SessionCount(ReviewOutcome.Skipped); } }
    internal bool QueueAvailable { get { return book != null && !busy; } }
    internal string ProductContext { get { return book == null ? null : book.Product; } }
    internal string WordFolder { get { return book == null ? null : book.WordFolder; } }
    ContactReview Selected { get { var item = list.Items.Cast<ListViewItem>().FirstOrDefault(row => row.Selected); return item == null ? null : (ContactReview)item.Tag; } }

    // Loads the review book, the imported connections and the logged exchanges.
    internal void Open() {
        try {
            // A missing key reads as an empty collection; a file error in any of the three reads
            // leaves book null, and connections and exchanges keep whatever they held before.
            book = store.Read<ReviewBook>(ReviewBook.StorageKey) ?? new ReviewBook();
            connections = store.Read<LinkedInConnection[]>(ConnectionImport.StorageKey) ?? new LinkedInConnection[0];
            exchanges = store.Read<OutreachExchange[]>(OutreachExchange.StorageKey) ?? new OutreachExchange[0];
        } catch (Exception error) {
            if (!IsFileError(error)) throw;
            book = null;
            Notify("OutNet could not read the contact queue. Check the local data folder and restart OutNet.", DesktopTheme.Red);
        }
        // Without stored bounds the pickers show today and 13 days before it, a 14-day range
        // counting both ends.
        if (book != null) { from.Value = From(book); through.Value = Through(book); }
        RefreshRows();
        // Announces availability now that book may have changed from or to null.
        Changed();
    }

    internal void ApplyAppearance() {
        BackColor = DesktopTheme.Surface; list.BackColor = DesktopTheme.Paper; list.ForeColor = DesktopTheme.Ink;
        RefreshRows();
    }

    internal bool SetAccessAllowed(bool allowed) {
        // Returns whether the value changed, so a caller can react only to a real change.
        if (allowed == accessAllowed) return false;
        accessAllowed = allowed;
        UpdateButtons();
        return true;
    }

    internal void SetAnalysisAvailable(bool available) { analysisAvailable = available; UpdateButtons(); }

    /// <summary>
    /// Reads working, so a contact outside the current range never counts as pending.
    /// </summary>
    internal bool IsPending(string key) { return working.Any(row => row.Key == key && row.Outcome == ReviewOutcome.Pending && !row.Archived); }

    /// <summary>
    /// Searches every non-archived row whatever the range, unlike IsPending.
    /// </summary>
    internal ContactReview FindContact(string key) { return book == null ? null : AllRows(book).FirstOrDefault(row => row.Key == key); }

    internal void SelectContact(string key) {
        // Deselects every other displayed row; a contact hidden by the search or range is not
        // selected at all.
        foreach (ListViewItem item in list.Items) {
            item.Selected = ((ContactReview)item.Tag).Key == key;
            if (item.Selected) item.EnsureVisible();
        }
    }

    /// <summary>
    /// Null while the queue is busy or missing; ReviewBook.Ordered decides which pending row counts
    /// as oldest, and exceptKey skips the contact just handled.
    /// </summary>
    internal ContactReview OldestPending(string exceptKey = null) {
        if (!QueueAvailable) return null;
        return ReviewBook.Ordered(working.Where(row => row.Outcome == ReviewOutcome.Pending && !row.Archived && row.Key != exceptKey)).FirstOrDefault();
    }

    // Loads the first pending row below the selection, wrapping to the top of the shown list.
    internal void OpenNext() {
        var items = list.Items.Cast<ListViewItem>().ToList();
        // FindIndex gives -1 without a selection, so start becomes 0 and the search begins at the
        // top. With five rows and row 3 selected, start is 4: rows 4, 0, 1, 2 and 3 are tried in
        // that order, so the selected row is checked last.
        int start = items.FindIndex(item => item.Selected) + 1;
        var rows = items.Select(item => (ContactReview)item.Tag).ToList();
        var pending = rows.Skip(start).Concat(rows.Take(start)).FirstOrDefault(row => row.Outcome == ReviewOutcome.Pending);
        if (pending == null) { Notify("No pending contacts in this range.", DesktopTheme.Muted); return; }
        SelectContact(pending.Key);
        analyze(pending);
    }

    internal ContactReview SaveContactDetails(ContactReview review, string assessment) {
        // Builds a new review with the assessment stored on its contact; the store is not written
        // here, and a null review stays null.
        return review == null ? null : review.WithContact(review.Contact.WithAssessmentDetails(assessment));
    }

    internal bool Record(ContactReview item, ReviewOutcome outcome, string assessment, string message, string source, DateTime sentOn, string location) {
        if (!Editable()) return false;
        ReviewBook updated;
        // ArgumentException from WithOutcome carries a message for the user and is shown in red;
        // the book is replaced only if the save that follows succeeds.
        try { updated = book.WithOutcome(item, outcome, assessment, message, source, sentOn, location); }
        catch (ArgumentException error) { Notify(error.Message, DesktopTheme.Red); return false; }
        if (!SaveBook(updated)) return false;
        Notify(item.Contact.Name + " recorded as " + ReviewBook.OutcomeLabel(outcome) + ".", DesktopTheme.Muted);
        return true;
    }

    internal async Task ArchiveContact(string key) {
        // Looks in book.Records rather than working, so a contact outside the current range can
        // still be archived; rows that cannot be archived are left alone.
        var entry = book == null ? null : book.Records.FirstOrDefault(row => row.Key == key);
        if (entry != null && entry.CanArchive) await Archive(new[] { entry });
    }

    internal bool AddProspect(LinkedInConnection contact) {
        if (!Editable()) return false;
        // Matches on profile URL without regard to case; a prospect with the same URL is reported
        // as already queued rather than added twice.
        var existing = connections.FirstOrDefault(row => SameProfile(row, contact.ProfileUrl));
        if (existing == null) {
            var added = new LinkedInConnection { FirstName = contact.FirstName, LastName = contact.LastName, Company = contact.Company, Position = contact.Position,
                ProfileUrl = contact.ProfileUrl, ConnectedOn = OutreachSetup.Day(DateTime.Today), Prospect = true,
                ExportOrder = connections.Select(row => row.ExportOrder ?? -1).DefaultIfEmpty(-1).Max() + 1 };
            var updated = connections.Concat(new[] { added }).ToArray();
            if (!Save(ConnectionImport.StorageKey, updated, "the prospect")) return false;
            // The field changes only after the save succeeds, so a failed save leaves the queue as
            // it was.
            connections = updated;
            RefreshRows();
        }
        Notify((existing ?? contact).Name + (existing == null ? " added to the contact queue." : " is already in the contact queue."), DesktopTheme.Muted);
        // Returns true when the contact was already present too; the row is only selected if the
        // list currently shows it.
        var row = AllRows(book).FirstOrDefault(entry => SameProfile(entry.Contact, contact.ProfileUrl));
        if (row != null) SelectContact(row.Key);
        return true;
    }

    static bool SameProfile(LinkedInConnection row, string profileUrl) {
        // A contact without a profile URL never matches anything.
        return row.ProfileUrl != null && string.Equals(row.ProfileUrl, profileUrl, StringComparison.OrdinalIgnoreCase);
    }

    internal void ChooseWordFolder() {
        if (book == null) return;
        using (var dialog = new FolderBrowserDialog { Description = "Choose where OutNet saves Word review and archive files.",
            SelectedPath = Directory.Exists(WordFolder) ? WordFolder : "" }) {
            // Editable is checked again after the dialog because the watch timer still ticks
            // during a modal dialog and can start an import; archiving no rows is how the new
            // folder gets stored.
            if (dialog.ShowDialog(FindForm()) == DialogResult.OK && Editable() && SaveBook(book.Archive(new ContactReview[0], dialog.SelectedPath)))
                Notify("Word files are saved in " + dialog.SelectedPath + ".", DesktopTheme.Muted);
        }
    }

    internal void PauseWordWatch() { watchTimer.Stop(); }
    /// <summary>
    /// Does nothing unless a Word file is being watched.
    /// </summary>
    internal void ResumeWordWatch() { if (watch != null) watchTimer.Start(); }

    // Fast Track: the setup, the session's Word files, and closing a reporting period.
    internal bool ConfigureGuided(OutreachProject project) {
        if (!proAccess() || !Editable()) return false;
        using (var dialog = new OutreachSetupDialog(book.GuidedSetup, WordFolder, project))
            return dialog.ShowDialog(FindForm()) == DialogResult.OK && Editable() && SaveBook(book.WithGuidedSetup(dialog.Value));
    }

    internal bool EnsureFastTrackSetup(string dataDirectory) {
        if (!proAccess() || !Editable()) return false;
        // Defaults for a first Fast Track setup, placed in the Word folder or, without one, in a
        // Fast Track folder under the data directory.
        var setup = book.GuidedSetup ?? new OutreachSetup { Folder = WordFolder ?? Path.Combine(dataDirectory, "Fast Track"),
            ArchiveName = "Processed contacts", ResultsName = "Outreach results", ReportName = "LinkedIn outreach report",
            PeriodStart = OutreachSetup.Day(DateTime.Today), Prompt = OutreachProject.CurrentTemplate(null, false),
            FollowUp = OutreachProject.CurrentTemplate(null, true), Rules = "" };
        // An existing setup whose archive and results files both exist needs nothing; otherwise
        // the setup is saved and the folder and both files are created.
        if (book.GuidedSetup != null && File.Exists(setup.ArchivePath) && File.Exists(setup.ResultsPath)) return true;
        var updated = book.WithGuidedSetup(setup);
        return SaveGuided(updated, commit => {
            Directory.CreateDirectory(setup.Folder);
            ReviewWordExport.SaveGuided(setup.ArchivePath, setup.ResultsPath, Session(updated, setup), Ongoing(updated, setup, DateTime.Today), commit);
        });
    }

    internal bool RecordGuided(ContactReview item, ReviewOutcome outcome, string message, string assessment, string source) {
        var setup = Setup;
        if (setup == null || !proAccess() || !Editable()) return false;
        ReviewBook updated;
        // Guided outcomes are dated today and tagged with the session key, then archived at once
        // in the same book update.
        try { updated = book.WithOutcome(item, outcome, assessment, message, source, DateTime.Today, null, setup.SessionKey); }
        catch (ArgumentException error) { Notify(error.Message, DesktopTheme.Red); return false; }
        updated = updated.Archive(new[] { item }, updated.WordFolder);
        return SaveGuided(updated, commit => ReviewWordExport.SaveGuided(setup.ArchivePath, setup.ResultsPath,
            Session(updated, setup), Ongoing(updated, setup, DateTime.Today), commit));
    }

    internal bool CloseGuidedPeriod(DateTime end) {
        var setup = Setup;
        if (setup == null || !proAccess() || !Editable()) return false;
        // Builds the report of the period being closed; StartNext receives its exchanges so the
        // next setup can list them as reported and Unreported leaves them out.
        var closed = new OutreachReport(setup.Start, end, book.Records, Unreported(setup), false, setup.SessionKey);
        var nextSetup = setup.StartNext(end, closed.Exchanges);
        var updated = book.WithGuidedSetup(nextSetup);
        // Writes the next period's files, the closed report at ClosedPath(end), and the old
        // archive and results files with the old session's archived rows and the closed report.
        return SaveGuided(updated, commit => ReviewWordExport.SaveGuided(nextSetup.ArchivePath, nextSetup.ResultsPath,
            Session(updated, nextSetup), Ongoing(updated, nextSetup, end), commit, setup.ClosedPath(end), closed,
            setup.ArchivePath, Session(updated, setup).Where(row => row.Archived).ToArray(), setup.ResultsPath, closed));
    }

    int SessionCount(ReviewOutcome outcome) {
        var setup = Setup;
        return setup == null ? 0 : book.Records.Count(row => row.GuidedPeriodStart == setup.SessionKey && row.Outcome == outcome);
    }
    static ContactReview[] Session(ReviewBook source, OutreachSetup setup) {
        return source.Records.Where(row => row.GuidedPeriodStart == setup.SessionKey).ToArray();
    }
    OutreachReport Ongoing(ReviewBook source, OutreachSetup setup, DateTime end) {
        return new OutreachReport(setup.Start, end, source.Records, Unreported(setup), true, setup.SessionKey);
    }
    // Exchanges reported in an earlier period are left out of the next one.
    OutreachExchange[] Unreported(OutreachSetup setup) {
        return exchanges.Where(entry => setup.ReportedExchangeIds == null || !setup.ReportedExchangeIds.Contains(entry.Id)).ToArray();
    }
    // Writes the Word files; the book is saved as their commit step, so a failed save restores them.
    bool SaveGuided(ReviewBook updated, Action<Action> write) {
        // store.Save runs inside write as its commit, so a file error from either the Word files
        // or the save lands in the catch below.
        try { write(() => store.Save(ReviewBook.StorageKey, updated)); }
        catch (Exception error) {
            if (!IsFileError(error)) throw;
            Notify("OutNet could not update the Fast Track Word files. Close them in Word and retry.", DesktopTheme.Red);
            return false;
        }
        // The field is replaced only after the files and the save both succeeded.
        book = updated;
        RefreshRows();
        return true;
    }

    // The rows of the chosen mode: every contact, a name range, or a connection-date range.
    ContactReview[] Working(ReviewBook source) {
        if (source == null) return new ContactReview[0];
        // AllContacts != false treats null the same as true, so a book with no stored mode shows
        // every contact.
        if (source.AllContacts != false) return ReviewBook.Ordered(AllRows(source)).ToArray();
        // Name mode needs both endpoint keys; with either missing the date range applies.
        if (source.FirstNameKey != null && source.LastNameKey != null)
            return ReviewBook.Between(source.NameEndpoints(connections), source.FirstNameKey, source.LastNameKey);
        return source.Working(connections, From(source), Through(source));
    }
    // Like ReviewBook.Working without the date bounds: imported rows, then saved outcomes the import lacks.
    ContactReview[] AllRows(ReviewBook source) {
        var rows = source.NameEndpoints(connections).Where(row => !row.Archived).ToList();
        var keys = new System.Collections.Generic.HashSet<string>(rows.Select(row => row.Key), StringComparer.Ordinal);
        // HashSet.Add returns false for a key already present, so a saved outcome is added only
        // when the import lacks that contact, and only once per key; pending records are never
        // added this way.
        rows.AddRange(source.Records.Where(row => !row.Archived && row.Outcome != ReviewOutcome.Pending && keys.Add(row.Key)));
        return rows.ToArray();
    }
    static DateTime From(ReviewBook source) { DateTime day; return ReviewBook.TryConnectionDate(source.ReviewFrom, out day) ? day : DateTime.Today.AddDays(-13); }
    static DateTime Through(ReviewBook source) { DateTime day; return ReviewBook.TryConnectionDate(source.ReviewThrough, out day) ? day : DateTime.Today; }

    void RefreshRows() {
        working = Working(book);
        // Read before the items are cleared so the selection can be restored by key on the rebuilt
        // rows.
        var selected = Selected;
        list.BeginUpdate();
        list.Items.Clear();
        // The search filter applies only to what is shown; working keeps the whole range.
        foreach (var row in ConnectionImport.Filter(working, search.Text, entry => entry.Contact)) {
            string fill = ReviewBook.Fill(row.Outcome);
            var item = new ListViewItem(new[] { row.Contact.Name,
                string.Join(" · ", new[] { row.Contact.Position, row.Contact.Company }.Where(value => !string.IsNullOrWhiteSpace(value))),
                row.HasConnectionDate ? row.ConnectedDate.ToString("d MMM yyyy", CultureInfo.CurrentCulture) : "",
                ReviewBook.OutcomeLabel(row.Outcome) }) { Tag = row };
            // The fills are the Word export's; dark Skipped rows take white text, the light ones dark text.
            if (fill != null) {
                item.BackColor = ColorTranslator.FromHtml("#" + fill);
                // White text goes only on Skipped rows; every other filled row gets the dark ink
                // colour.
                item.ForeColor = row.Outcome == ReviewOutcome.Skipped ? Color.White : ColorTranslator.FromHtml("#172430");
            }
            item.Selected = selected != null && row.Key == selected.Key;
            list.Items.Add(item);
        }
        list.EndUpdate();
        UpdateButtons();
    }

    void UpdateButtons() {
        // Profile needs only access and a URL, not an idle queue, so it stays usable during an
        // import or Word update.
        bool ready = accessAllowed && QueueAvailable;
        var selected = Selected;
        foreach (var button in menus.Concat(new[] { dateRange, nameRange, allContacts })) button.Enabled = ready;
        load.Enabled = ready && analysisAvailable && selected != null;
        next.Enabled = ready && analysisAvailable;
        profile.Enabled = accessAllowed && selected != null && selected.Contact.ProfileUrl != null;
    }

    void Changed() {
        bool available = QueueAvailable;
        if (available != reported) {
            reported = available;
            var handler = AvailabilityChanged;
            if (handler != null) handler();
        }
        UpdateButtons();
    }

    bool Editable() {
        // A missing book refuses silently; a busy queue refuses with a notice; otherwise canEdit
        // decides.
        if (book != null && !busy) return canEdit();
        if (book != null) Notify("Wait for the current import or Word update to finish.", DesktopTheme.Muted);
        return false;
    }

    bool SaveBook(ReviewBook updated) {
        // The field and list change only after a successful save.
        if (!Save(ReviewBook.StorageKey, updated, "the contact queue")) return false;
        book = updated;
        RefreshRows();
        return true;
    }

    bool Save(string key, object value, string what) {
        try { store.Save(key, value); return true; }
        catch (Exception error) {
            // Only file errors become a red notice and false; every other exception is rethrown.
            if (!IsFileError(error)) throw;
            Notify("OutNet could not save " + what + ". Check the local data folder and try again.", DesktopTheme.Red);
            return false;
        }
    }

    // Runs a file job off the UI thread while the queue reports itself busy; done runs back on the UI thread.
    async Task<bool> RunQueued(Action work, Action done, string failure) {
        // busy is set and announced before the job starts, so Editable refuses other edits and the
        // buttons are disabled while it runs.
        busy = true;
        Changed();
        try {
            await Task.Run(work);
            // Runs on the UI thread because the await resumes there; an exception thrown here is
            // handled like a failed job.
            done();
            return true;
        } catch (Exception error) {
            if (!(error is InvalidDataException) && !IsFileError(error)) throw;
            // An InvalidDataException shows its own message; file errors show the failure text
            // supplied by the caller.
            Notify(error is InvalidDataException ? error.Message : failure, DesktopTheme.Red);
            return false;
        } finally {
            // Runs on success, failure and rethrow alike, so busy is always cleared and announced.
            busy = false;
            Changed();
        }
    }

    void OpenExportHelp() {
        try { OAuth.OpenBrowser(ConnectionImport.ExportHelp); }
        catch (System.ComponentModel.Win32Exception) { Notify("Windows could not open your default browser.", DesktopTheme.Red); }
    }

    async Task ChooseImport(bool watchFile) {
        string path;
        using (var dialog = new OpenFileDialog { Title = watchFile ? "Watch a Word contact list" : "Import contacts",
            Filter = watchFile ? "Word contact list (*.docx)|*.docx" : "LinkedIn export or Word list (*.csv;*.zip;*.docx)|*.csv;*.zip;*.docx" }) {
            if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
            // The path is copied out so the dialog is disposed before the import runs.
            path = dialog.FileName;
        }
        await Import(path, watchFile);
    }

    // Replaces the imported connections, keeping saved prospects the import lacks; a watched Word file
    // is imported again whenever it changes.
    async Task<bool> Import(string path, bool watchFile) {
        if (!Editable()) return false;
        LinkedInConnection[] imported = null;
        // The prospect snapshot is taken on the UI thread before the job starts.
        var prospects = connections.Where(row => row.Prospect).ToArray();
        string stamp = null;
        return await RunQueued(() => {
            // Stamped before reading, so a change made during the read yields a different stamp at
            // the next tick and another import.
            stamp = Stamp(path);
            var read = ConnectionImport.Read(path);
            // The new import replaces every earlier imported row; only prospects whose profile URL
            // the import lacks are kept.
            imported = read.Concat(prospects.Where(prospect => !read.Any(row => SameProfile(row, prospect.ProfileUrl)))).ToArray();
            store.Save(ConnectionImport.StorageKey, imported);
        }, () => {
            connections = imported;
            // A plain import clears any earlier watch and stops the timer.
            watch = watchFile ? new WordWatch { Path = path, ImportedStamp = stamp } : null;
            if (watch == null) watchTimer.Stop(); else watchTimer.Start();
            RefreshRows();
            // The count leaves out prospects.
            Notify("Imported " + imported.Count(row => !row.Prospect) + " contacts from " + Path.GetFileName(path) + (watchFile ? ". OutNet imports it again when it changes." : "."), DesktopTheme.Muted);
        }, "OutNet could not import " + Path.GetFileName(path) + ". Close it in other programs and try again.");
    }

    async Task CheckWatch() {
        // Skipped while the queue is busy or missing; the next tick tries again.
        if (watch != null && QueueAvailable && Stamp(watch.Path) != watch.ImportedStamp) await Import(watch.Path, true);
    }

    /// <summary>
    /// Ticks written in the invariant culture give a stable string to compare against the stored
    /// stamp.
    /// </summary>
    static string Stamp(string path) { return File.GetLastWriteTimeUtc(path).Ticks.ToString(CultureInfo.InvariantCulture); }

    void ApplyRange(DateTime first, DateTime last, string firstKey, string lastKey, bool all) {
        // Folder and product are kept; only the range settings change.
        if (Editable()) SaveBook(book.WithSettings(book.WordFolder, book.Product, first, last, firstKey, lastKey, all));
    }

    void ChooseNameRange() {
        var endpoints = book.NameEndpoints(connections);
        if (endpoints.Length == 0) { Notify("Import contacts before choosing a name range.", DesktopTheme.Muted); return; }
        using (var dialog = new NameRangeDialog(endpoints, book.FirstNameKey, book.LastNameKey))
            if (dialog.ShowDialog(FindForm()) == DialogResult.OK) ApplyRange(from.Value.Date, through.Value.Date, dialog.FirstKey, dialog.LastKey, false);
    }

    void SetStatus(ReviewOutcome outcome) {
        // Acts on checked rows among those shown, not on the selected row.
        var rows = list.Items.Cast<ListViewItem>().Where(item => item.Checked).Select(item => (ContactReview)item.Tag).ToArray();
        if (rows.Length == 0) { Notify("Check the contacts to update first.", DesktopTheme.Muted); return; }
        if (Editable() && SaveBook(book.WithQueueOutcome(rows, outcome)))
            Notify((rows.Length == 1 ? rows[0].Contact.Name : rows.Length + " contacts") + " set to " + ReviewBook.OutcomeLabel(outcome) + ".", DesktopTheme.Muted);
    }

    void ShowReport() {
        using (var dialog = ReportDialog()) {
            dialog.ShowDialog(FindForm());
            // Exchanges are reread only when the dialog reports a change; on a read error the old
            // array stays.
            if (!dialog.ExchangesChanged) return;
            try { exchanges = store.Read<OutreachExchange[]>(OutreachExchange.StorageKey) ?? new OutreachExchange[0]; }
            catch (Exception error) { if (!IsFileError(error)) throw; Notify("OutNet could not read the logged replies.", DesktopTheme.Red); }
        }
    }

    // Replies can be logged for contacts that were messaged.
    OutreachReportDialog ReportDialog() {
        // The second array holds only records that were messaged.
        return new OutreachReportDialog(store, book.Records, book.Records.Where(row => row.WasSent).ToArray(), exchanges, WordFolder, canEdit);
    }

    string ChosenFolder() {
        // Prompts once when no folder is set; the result is still null if the user cancels or the
        // save fails.
        if (WordFolder == null) ChooseWordFolder();
        return WordFolder;
    }

    // The review file of the current range; all contacts have none.
    string WorkingFile(ReviewBook source, string folder, out string detail) {
        detail = null;
        // Null tells callers that all-contacts mode has no review file.
        if (source.AllContacts != false) return null;
        if (source.FirstNameKey != null && source.LastNameKey != null) {
            var endpoints = source.NameEndpoints(connections);
            // A key with no endpoint gives a null name, which string concatenation shows as empty.
            Func<string, string> name = key => endpoints.Where(row => row.Key == key).Select(row => row.Contact.Name).FirstOrDefault();
            detail = "Names from " + name(source.FirstNameKey) + " to " + name(source.LastNameKey);
            return ReviewWordExport.NamedWorkingPath(folder, source.FirstNameKey, source.LastNameKey);
        }
        // Dates use the "d MMM yyyy" pattern in the invariant culture, independent of the user's
        // locale.
        detail = "Connected " + From(source).ToString("d MMM yyyy", CultureInfo.InvariantCulture) + " to " + Through(source).ToString("d MMM yyyy", CultureInfo.InvariantCulture);
        return ReviewWordExport.WorkingPath(folder, From(source), Through(source));
    }

    async Task WriteReviewFile() {
        if (!Editable()) return;
        string folder = ChosenFolder(), detail;
        if (folder == null) return;
        string path = WorkingFile(book, folder, out detail);
        if (path == null) { Notify("Choose a date or name range to write a review file.", DesktopTheme.Muted); return; }
        // The rows are captured on the UI thread so a refresh during the job cannot change what
        // gets written.
        var rows = working;
        await RunQueued(() => ReviewWordExport.WriteWorking(path, detail, rows), () => Notify("Review file saved to " + path, DesktopTheme.Muted),
            "OutNet could not save the review file. Close it in Word and try again.");
    }

    // Moves finished rows into the Word archive and rewrites the range's review file without them.
    async Task<bool> Archive(ContactReview[] rows) {
        // Checked before Editable, so an empty archive reports itself even while the queue is
        // busy.
        if (rows.Length == 0) { Notify("No processed contacts to archive in this range.", DesktopTheme.Muted); return false; }
        if (!Editable()) return false;
        string folder = ChosenFolder(), detail;
        if (folder == null) return false;
        // The updated book also stores the chosen folder; the review file path and the remaining
        // rows are computed from it, so the rewritten file leaves out the rows just archived.
        var updated = book.Archive(rows, folder);
        string workingPath = WorkingFile(updated, folder, out detail);
        var remaining = Working(updated);
        return await RunQueued(() => ReviewWordExport.ArchivePeriod(folder, workingPath, detail, updated.Records, remaining,
            () => store.Save(ReviewBook.StorageKey, updated)), () => {
            book = updated;
            RefreshRows();
            Notify((rows.Length == 1 ? rows[0].Contact.Name : rows.Length + " contacts") + " archived to Word.", DesktopTheme.Muted);
        }, "OutNet could not update the Word archive. Close it in Word and try again.");
    }

    void Notify(string text, Color color) { status.Text = text; status.ForeColor = color; }

    static ToolStripMenuItem Item(string text, EventHandler click) {
        var item = new ToolStripMenuItem(text);
        item.Click += click;
        return item;
    }
    static Label Caption(string text) {
        var label = DesktopTheme.Label(text, DesktopTheme.Body, DesktopTheme.Ink);
        label.Dock = DockStyle.None; label.AutoSize = true; label.Margin = new Padding(8, 9, 4, 0);
        return label;
    }
    static FlowLayoutPanel Flow(params Control[] controls) {
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0) };
        panel.Controls.AddRange(controls);
        return panel;
    }

    protected override void Dispose(bool disposing) {
        // Only the timer is disposed here; the controls added to Controls are disposed by the base
        // class.
        if (disposing) watchTimer.Dispose();
        base.Dispose(disposing);
    }
}
