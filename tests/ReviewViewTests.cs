/*
 * Drives ReviewView, the contact review queue, end to end against a real LocalAccounts store in a
 * temporary directory. It covers imports of a LinkedIn CSV, a zip archive or a Word list, the
 * range and search filters, recorded outcomes, the Word archive and report files, and the
 * fast-track guided period. Background work is started through private methods by name and
 * returned as a Task; Finish waits for it while pumping messages and then rethrows any failure.
 * Saved state is re-read through a new LocalAccounts, so a check proves what reached disk and not
 * what the view holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class ReviewViewTests
{
    // A LinkedIn Connections.csv with its notes preamble; export order differs from date order.
    const string Csv = "Notes:\n\"When exporting your connection data, some email addresses may be missing.\"\n\n" +
        "First Name,Last Name,URL,Email Address,Company,Position,Connected On\n" +
        "Cara,Diaz,https://www.linkedin.com/in/cara,,Acme,CTO,03 May 2024\n" +
        "Ann,Lee,https://www.linkedin.com/in/ann,,Beta,CEO,01 May 2024\n" +
        "Bob,Kim,https://www.linkedin.com/in/bob,,Gamma,VP,03 May 2024\n";
    /// <summary>
    /// The range bounds are day 1 and day 3, the earliest and latest dates in Csv.
    /// </summary>
    static readonly DateTime First = new DateTime(2024, 5, 1), Last = new DateTime(2024, 5, 3);

    // The view as the window builds it: its store, the licence's edit and Pro gates, then Open.
    static ReviewView View(TestData data, ReviewBook saved = null, List<ContactReview> analyzed = null)
    {
        LocalAccounts store = new LocalAccounts(data.Directory);
        if (saved != null) store.Save(ReviewBook.StorageKey, saved);
        OutNetLicense license = new TestLicense().Licensed(data.Directory);
        // Only the first callback is observed. It adds each contact the view sends on for analysis
        // to the caller's list, which lets a test see what OpenNext opened.
        ReviewView view = new ReviewView(store, item => { if (analyzed != null) analyzed.Add(item); }, url => { }, () => { }, () => { },
            () => license.CheckAccess(out _), license.CheckProAccess);
        view.SetAccessAllowed(true);
        view.Open();
        return view;
    }
    // Pumps the message loop until the view's background job ends, then surfaces its result.
    static void Finish(object task) { Task running = (Task)task; Assert.True(StartTests.Until(() => running.IsCompleted, 10000)); running.GetAwaiter().GetResult(); }
    /// <summary>
    /// The task is cast to Task&lt;T&gt; only after Finish, so a failure surfaces as its own
    /// exception rather than as an invalid cast.
    /// </summary>
    static T Done<T>(object task) { Finish(task); return ((Task<T>)task).Result; }
    /// <summary>
    /// The result is whether the import was accepted, and a true watch flag keeps watching a Word
    /// list for changes.
    /// </summary>
    static bool Import(ReviewView view, string path, bool watch = false) { return Done<bool>(Private.Call(view, "Import", path, watch)); }
    static string WriteCsv(TestData data, string text = Csv) { string path = Path.Combine(data.Directory, "Connections.csv"); File.WriteAllText(path, text); return path; }
    /// <summary>
    /// Each row reads as the name plus the fourth column, the outcome label, for example "Pending"
    /// or "Process later".
    /// </summary>
    static string[] Rows(ReviewView view) { return Private.Field<ListView>(view, "list").Items.Cast<ListViewItem>().Select(item => item.Text + " " + item.SubItems[3].Text).ToArray(); }
    static string Status(ReviewView view) { return Private.Field<Label>(view, "status").Text; }
    static ReviewBook Saved(TestData data) { return new LocalAccounts(data.Directory).Read<ReviewBook>(ReviewBook.StorageKey); }
    /// <summary>
    /// Keys are the uppercase profile link, so a lowercase name finds the matching row.
    /// </summary>
    static ContactReview Row(ReviewView view, string name) { return view.FindContact("HTTPS://WWW.LINKEDIN.COM/IN/" + name.ToUpperInvariant()); }
    static string WordText(string path)
    {
        // This reads the raw document XML, so Contains finds text inside runs without a Word
        // parser.
        using (ZipArchive zip = ZipFile.OpenRead(path))
        using (StreamReader reader = new StreamReader(zip.GetEntry("word/document.xml").Open())) return reader.ReadToEnd();
    }
    // A Word contact list: one linked profile name per paragraph.
    static void WordList(string path, params string[] names)
    {
        // Create mode opens the file with CreateNew, which throws if the file exists, so the old
        // list is deleted first.
        File.Delete(path);
        using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            // Each paragraph holds a hyperlinked name run followed by a date run, and ids l0, l1
            // and so on link each run to its target in the relationships part.
            Part(zip, "word/document.xml", "<w:document xmlns:w='http://schemas.openxmlformats.org/wordprocessingml/2006/main' xmlns:r='http://schemas.openxmlformats.org/officeDocument/2006/relationships'><w:body>" +
                string.Concat(names.Select((name, i) => "<w:p><w:hyperlink r:id='l" + i + "'><w:r><w:t>" + name + "</w:t></w:r></w:hyperlink><w:r><w:t> 2 May 2024</w:t></w:r></w:p>")) + "</w:body></w:document>");
            // Each target is built from the lowercased first word of the name, so the key matches
            // the one Row looks up.
            Part(zip, "word/_rels/document.xml.rels", "<Relationships xmlns='http://schemas.openxmlformats.org/package/2006/relationships'>" +
                string.Concat(names.Select((name, i) => "<Relationship Id='l" + i + "' Type='http://schemas.openxmlformats.org/officeDocument/2006/relationships/hyperlink' Target='https://www.linkedin.com/in/" + name.Split(' ')[0].ToLowerInvariant() + "' TargetMode='External'/>")) + "</Relationships>");
        }
    }
    static void Part(ZipArchive zip, string name, string xml) { using (StreamWriter writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(xml); }

    [Fact]
    public void ImportFillsTheQueueInDateOrderAndAWatchedWordListImportsAgainWhenItChanges()
    {
        using (TestData data = new TestData())
        using (ReviewView view = View(data))
        {
            Assert.True(Import(view, WriteCsv(data)));
            // Ann on day 1 comes first. Cara and Bob share day 3 and keep their export order.
            Assert.Equal(new[] { "Ann Lee Pending", "Cara Diaz Pending", "Bob Kim Pending" }, Rows(view));
            Assert.Equal("Ann Lee", view.OldestPending().Contact.Name);

            string word = Path.Combine(data.Directory, "List.docx");
            WordList(word, "Dana Fox");
            // A watched Word list replaces the queue with its own contacts.
            Assert.True(Import(view, word, true));
            Assert.Equal(new[] { "Dana Fox Pending" }, Rows(view));
            WordList(word, "Dana Fox", "Eli Ray");
            // The write time is pushed a minute ahead so that the rewritten list reads as changed.
            File.SetLastWriteTimeUtc(word, DateTime.UtcNow.AddMinutes(1));
            view.PauseWordWatch();
            Assert.False(Private.Field<Timer>(view, "watchTimer").Enabled);
            view.ResumeWordWatch();
            Assert.True(Private.Field<Timer>(view, "watchTimer").Enabled);
            // CheckWatch is called directly instead of waiting for a timer tick.
            Finish(Private.Call(view, "CheckWatch"));
            Assert.Equal(2, Rows(view).Length);
            // The stored connections are replaced as well, not just the rows on screen.
            Assert.Equal(2, new LocalAccounts(data.Directory).Read<LinkedInConnection[]>(ConnectionImport.StorageKey).Length);
        }
    }

    [Fact]
    public void NameRangeAndSearchNarrowTheQueueAndStatusSetsTheCheckedRows()
    {
        using (TestData data = new TestData())
        using (ReviewView view = View(data))
        {
            Import(view, WriteCsv(data));
            // Ann to Cara within day 1 to day 3. Bob shares Cara's day but follows her in the
            // export, so he falls outside the range.
            Private.Call(view, "ApplyRange", First, Last, Row(view, "ann").Key, Row(view, "cara").Key, false);
            Assert.Equal(new[] { "Ann Lee Pending", "Cara Diaz Pending" }, Rows(view));
            // Bob is not pending once the range leaves him out.
            Assert.False(view.IsPending(Row(view, "bob").Key));
            // Setting the text filters at once and matches the company regardless of case.
            Private.Field<TextBox>(view, "search").Text = "acme";
            Assert.Equal(new[] { "Cara Diaz Pending" }, Rows(view));

            Private.Field<ListView>(view, "list").Items[0].Checked = true;
            // SetStatus acts on the checked rows only.
            Private.Call(view, "SetStatus", ReviewOutcome.Later);
            Assert.Equal(new[] { "Cara Diaz Process later" }, Rows(view));
            // The saved book holds only Cara, the one row whose status changed.
            Assert.Equal(ReviewOutcome.Later, Saved(data).Records.Single().Outcome);
        }
    }

    [Fact]
    public void AddProspectPutsTheProfileInTheQueueOnceAndAnImportKeepsItUnlessItHoldsTheProfile()
    {
        using (TestData data = new TestData())
        using (ReviewView view = View(data))
        {
            Import(view, WriteCsv(data));
            LinkedInConnection prospect = new LinkedInConnection { FirstName = "Gus", LastName = "Hale", ProfileUrl = "https://www.linkedin.com/in/gus" };
            Assert.True(view.AddProspect(prospect));
            // A second add of the same profile still succeeds but makes no second row.
            Assert.True(view.AddProspect(prospect));
            Assert.True(view.AddProspect(new LinkedInConnection { FirstName = "Ida", LastName = "Moe", ProfileUrl = "https://www.linkedin.com/in/ida" }));
            Assert.Equal("Gus Hale Pending", Rows(view)[3]);
            // A prospect is dated today, so it sorts after the imported contacts.
            Assert.Equal(DateTime.Today, Row(view, "gus").ConnectedDate);
            Func<int> stored = () => new LocalAccounts(data.Directory).Read<LinkedInConnection[]>(ConnectionImport.StorageKey).Length;
            // The store holds the three imported contacts plus the two prospects.
            Assert.Equal(5, stored());

            // The same export again keeps both prospects; an export holding Gus's profile takes his row.
            Assert.True(Import(view, WriteCsv(data)));
            // The status counts only the file's contacts, not the prospects kept alongside them.
            Assert.Equal("Imported 3 contacts from Connections.csv.", Status(view));
            Assert.Equal(new[] { "Gus Hale Pending", "Ida Moe Pending" }, Rows(view).Skip(3));
            // Gus's link here has a trailing slash yet matches his prospect row. That row takes
            // the export's details, and the total stays at 5.
            Assert.True(Import(view, WriteCsv(data, Csv + "Gus,Hale,https://www.linkedin.com/in/gus/,,Delta,COO,04 May 2024\n")));
            Assert.Equal(new[] { "Gus Hale Pending", "Ida Moe Pending" }, Rows(view).Skip(3));
            Assert.Equal("Delta", Row(view, "gus").Contact.Company);
            Assert.Equal(5, stored());

            // Row 4 is Ida, and the status line names the contact that changed.
            Private.Field<ListView>(view, "list").Items[4].Checked = true;
            Private.Call(view, "SetStatus", ReviewOutcome.Processed);
            Assert.Equal("Ida Moe set to Processed.", Status(view));
        }
    }

    [Fact]
    public void RecordedSentOutcomeLandsInTheBookAndTheWordArchiveThenTheNextOpens()
    {
        using (TestData data = new TestData())
        {
            List<ContactReview> analyzed = new List<ContactReview>();
            // The saved book points its Word folder at the test directory and its range at day 1
            // to day 3.
            using (ReviewView view = View(data, new ReviewBook().WithSettings(data.Directory, null, First, Last, null, null, true), analyzed))
            {
                Import(view, WriteCsv(data));
                ContactReview ann = view.OldestPending();
                Assert.True(view.Record(ann, ReviewOutcome.Sent, "Company: Beta", "Hello Ann", null, DateTime.Today, "Oslo"));
                // Archiving runs in the background and returns its task, so it is waited on before
                // the files are read.
                Finish(view.ArchiveContact(ann.Key));

                ContactReview saved = Saved(data).Records.Single();
                Assert.True(saved.Archived && saved.Outcome == ReviewOutcome.Sent && saved.Message == "Hello Ann");
                // The archive file lives in the Word folder and holds both the contact's name and
                // the message.
                string archive = WordText(ReviewWordExport.ArchivePath(data.Directory));
                Assert.Contains("Ann Lee", archive);
                Assert.Contains("Hello Ann", archive);
                // Archived Ann leaves the queue.
                Assert.Equal(new[] { "Cara Diaz Pending", "Bob Kim Pending" }, Rows(view));
                // OpenNext sends the oldest pending contact, Cara, on for analysis.
                view.OpenNext();
                Assert.Equal("Cara Diaz", analyzed.Single().Contact.Name);
            }
        }
    }

    [Fact]
    public void OutreachReportAndReviewFileHoldTheRangeContacts()
    {
        using (TestData data = new TestData())
        using (ReviewView view = View(data, new ReviewBook().WithSettings(data.Directory, null, Last, Last, null, null, false)))
        {
            Import(view, WriteCsv(data));
            Assert.Equal(new[] { "Cara Diaz Pending", "Bob Kim Pending" }, Rows(view));
            // FindContact still finds Ann outside the range, so she can be recorded.
            Assert.True(view.Record(Row(view, "ann"), ReviewOutcome.Sent, null, "Hello Ann", null, DateTime.Today, null));
            Assert.True(view.Record(Row(view, "bob"), ReviewOutcome.Skipped, null, "", null, DateTime.Today, null));

            // ReportDialog is private and builds a form whose report field is written out here.
            using (Form dialog = (Form)Private.Call(view, "ReportDialog"))
            {
                string report = Path.Combine(data.Directory, "report.docx");
                ReviewWordExport.WriteOutreach(report, Private.Field<OutreachReport>(dialog, "report"));
                Assert.Contains("Hello Ann", WordText(report));
                // Bob was only skipped, so the report holds no text for him.
                Assert.DoesNotContain("Bob Kim", WordText(report));
            }
            Finish(Private.Call(view, "WriteReviewFile"));
            // The review file is named from the folder and the range, and it lists only the
            // contacts in the queue.
            string review = WordText(ReviewWordExport.WorkingPath(data.Directory, Last, Last));
            Assert.True(new[] { "Cara Diaz", "Bob Kim", "Connected 3 May 2024 to 3 May 2024" }.All(review.Contains));
            Assert.DoesNotContain("Ann Lee", review);
        }
    }

    [Fact]
    public void FastTrackPeriodClosesIntoItsReportAndStartsTheNextSession()
    {
        using (TestData data = new TestData())
        using (ReviewView view = View(data, new ReviewBook().WithSettings(data.Directory, null, First, Last, null, null, true)))
        {
            Import(view, WriteCsv(data));
            // The setup creates the period's archive and results files before any outcome is
            // recorded.
            Assert.True(view.EnsureFastTrackSetup(data.Directory));
            OutreachSetup period = view.Setup;
            Assert.True(File.Exists(period.ArchivePath) && File.Exists(period.ResultsPath));

            Assert.True(view.RecordGuided(view.OldestPending(), ReviewOutcome.Sent, "Hi Ann", "Company: Beta", null));
            // Each call takes the oldest pending contact: first Ann is sent, then Cara is skipped,
            // leaving Bob.
            Assert.True(view.RecordGuided(view.OldestPending(), ReviewOutcome.Skipped, "", null, null));
            Assert.Equal(1, view.SessionAccepted);
            Assert.Equal(1, view.SessionSkipped);
            Assert.Equal("Bob Kim", view.OldestPending().Contact.Name);
            // The results file already holds the sent message before the period closes.
            Assert.Contains("Hi Ann", WordText(period.ResultsPath));

            // Closing writes the dated report, with the message and the skip count, then starts a
            // new session. The new key is saved, the counters are reset, and the new results file
            // does not hold Ann's message.
            Assert.True(view.CloseGuidedPeriod(DateTime.Today));
            string closed = WordText(period.ClosedPath(DateTime.Today));
            Assert.Contains("Hi Ann", closed);
            Assert.Contains("1 skipped", closed);
            Assert.NotEqual(period.SessionKey, view.Setup.SessionKey);
            Assert.Equal(view.Setup.SessionKey, Saved(data).GuidedSetup.SessionKey);
            Assert.Equal(0, view.SessionAccepted + view.SessionSkipped);
            Assert.DoesNotContain("Hi Ann", WordText(view.Setup.ResultsPath));
        }
    }

    [Fact]
    public void BadFilesAndOutcomesAreRefusedWithTheirMessagesAndKeepTheQueue()
    {
        using (TestData data = new TestData())
        using (ReviewView view = View(data, new ReviewBook().WithSettings(Path.Combine(data.Directory, "missing"), null, First, Last, null, null, true)))
        {
            Import(view, WriteCsv(data));
            // A CSV without the expected columns is refused, and the queue keeps its three rows.
            Assert.False(Import(view, WriteCsv(data, "Name,Email\nAnn,ann@example.com\n")));
            Assert.Equal("Choose the Connections.csv file from your LinkedIn archive. OutNet expects English column names.", Status(view));
            string zip = Path.Combine(data.Directory, "export.zip");
            // A zip archive that holds no Connections.csv is refused as well.
            using (ZipArchive archive = ZipFile.Open(zip, ZipArchiveMode.Create)) archive.CreateEntry("Messages.csv");
            Assert.False(Import(view, zip));
            Assert.Equal("Choose a LinkedIn archive containing a single Connections.csv, or import that CSV directly.", Status(view));
            Assert.Equal(3, Rows(view).Length);
            // No browser can open here: the export help says so on the status line.
            Private.Field<Button[]>(view, "menus")[0].ContextMenuStrip.Items.Cast<ToolStripItem>().Single(item => item.Text == "LinkedIn export help").PerformClick();
            Assert.Equal("Windows could not open your default browser.", Status(view));

            ContactReview ann = view.OldestPending();
            // Sent needs a message that is not blank, and Pending is not accepted as a recorded
            // outcome, so neither call saves anything.
            Assert.False(view.Record(ann, ReviewOutcome.Sent, null, " ", null, DateTime.Today, null));
            Assert.False(view.Record(ann, ReviewOutcome.Pending, null, "Hi", null, DateTime.Today, null));
            Assert.Empty(Saved(data).Records);
            // The Word folder is gone, so the archive fails and the contact stays recorded but unarchived.
            Assert.True(view.Record(ann, ReviewOutcome.Skipped, null, "", null, DateTime.Today, null));
            Finish(view.ArchiveContact(ann.Key));
            Assert.Equal("OutNet could not update the Word archive. Close it in Word and try again.", Status(view));
            Assert.False(Saved(data).Records.Single().Archived);
        }
    }
}
