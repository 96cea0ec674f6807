/*
 * Tests ReviewBook, the saved record of each contact's review, and OutreachReport directly on
 * hand-built rows, with no window or store. Person derives a contact's profile URL from its name,
 * and Row sets Key to the uppercase form of that URL, so keys and links agree. Sent and Skip build
 * bare records keyed by a plain string for the report tests. ReviewBook methods return new books,
 * and several tests check that the starting book or row stays as it was.
 */
using System;
using System.Linq;
using Xunit;

public class ReviewBookTests
{
    static DateTime May(int day) { return new DateTime(2024, 5, day); }
    /// <summary>
    /// Day 0 leaves ConnectedOn blank, which makes the contact undated. An empty url means a link
    /// built from the lowercased name, while null keeps the contact without a link.
    /// </summary>
    static LinkedInConnection Person(string name, int day, int? order = null, string url = "")
    {
        return new LinkedInConnection { FirstName = name, LastName = "", Company = "", Position = "", ConnectedOn = day == 0 ? "" : day + " May 2024",
            ProfileUrl = url == "" ? "https://www.linkedin.com/in/" + name.ToLowerInvariant() : url, ExportOrder = order };
    }
    static ContactReview Row(string name, int day, ReviewOutcome outcome = ReviewOutcome.Pending, int? order = null, bool archived = false)
    {
        // ConnectedDate is set only for dated rows, so an undated row has no date at all.
        ContactReview row = new ContactReview { Key = "HTTPS://WWW.LINKEDIN.COM/IN/" + name.ToUpperInvariant(), Contact = Person(name, day, order), Outcome = outcome, Archived = archived };
        if (day != 0) row.ConnectedDate = May(day);
        return row;
    }
    static ContactReview Sent(string name, int sentDay, string period = null, string message = "Hi")
    {
        // SentOn is a yyyy-MM-dd string, and GuidedPeriodStart tags the guided period the record
        // belongs to.
        return new ContactReview { Key = name, Outcome = ReviewOutcome.Sent, Message = message, SentOn = May(sentDay).ToString("yyyy-MM-dd"), GuidedPeriodStart = period };
    }
    static ContactReview Skip(string name, DateTimeOffset reviewed, string period = null)
    {
        // The round-trip "o" format keeps the offset, and the day tests below depend on it.
        return new ContactReview { Key = name, Outcome = ReviewOutcome.Skipped, ReviewedAt = reviewed.ToString("o"), GuidedPeriodStart = period };
    }
    static string[] Names(ContactReview[] rows) { return rows.Select(row => row.Contact.Name).ToArray(); }
    static ReviewBook Book(params ContactReview[] records) { return new ReviewBook { Records = records }; }

    [Fact]
    public void WithOutcomeRecordsTheSentDayAndNormalizedSourceAndASkipDropsTheTextReplacingTheRowByKey()
    {
        ContactReview ann = Row("Ann", 1, ReviewOutcome.Later);
        ReviewBook book = Book(ann, Row("Bob", 2, ReviewOutcome.Processed));

        // The source link is expected back with a www host and no query or trailing slash. Company
        // and Position are parsed from the assessment lines, and ConnectionDay comes from the
        // row's connected date. The row is replaced by Key, so the book still holds two rows.
        ReviewBook sent = book.WithOutcome(ann, ReviewOutcome.Sent, "Company: Beta\nPosition: CEO", "Hi Ann", "https://uk.linkedin.com/in/ann/?trk=1", May(20), "Oslo");
        ContactReview row = sent.Records.Single(entry => entry.Key == ann.Key);
        Assert.Equal(2, sent.Records.Length);
        Assert.Equal(new[] { "Hi Ann", "2024-05-20", "https://www.linkedin.com/in/ann", "2024-05-01", "Beta", "CEO" },
            new[] { row.Message, row.SentOn, row.AssessmentSource, row.ConnectionDay, row.Contact.Company, row.Contact.Position });
        Assert.Equal(May(20), row.MessageDate);
        // The starting book is untouched and Ann is still Later there.
        Assert.Equal(ReviewOutcome.Later, book.Records[0].Outcome);

        // A skip clears the message, SentOn and MessageDate even though a message was passed in.
        ContactReview skipped = sent.WithOutcome(ann, ReviewOutcome.Skipped, null, "Hi Ann", null, May(21), null).Records.Single(entry => entry.Key == ann.Key);
        Assert.True(skipped.Outcome == ReviewOutcome.Skipped && skipped.Message == "" && skipped.SentOn == null && skipped.MessageDate == null);
    }

    [Fact]
    public void WithQueueOutcomeChangesOnlyOpenRowsWithoutTouchingThemAndRefusesFinalOutcomes()
    {
        ContactReview open = Row("Ann", 1), sent = Row("Bob", 1, ReviewOutcome.Sent), skipped = Row("Cy", 1, ReviewOutcome.Skipped), archived = Row("Dee", 1, ReviewOutcome.Processed, archived: true);
        // Only open rows take Later, so Sent, Skipped and archived rows keep their status. Ann is
        // not in the book and is appended as a changed copy, which is why the object passed in
        // stays Pending.
        ReviewBook book = Book(sent, skipped, archived).WithQueueOutcome(new[] { open, sent, skipped, archived }, ReviewOutcome.Later);
        Assert.Equal(new[] { ReviewOutcome.Sent, ReviewOutcome.Skipped, ReviewOutcome.Processed, ReviewOutcome.Later }, book.Records.Select(row => row.Outcome).ToArray());
        Assert.Equal(ReviewOutcome.Pending, open.Outcome);
        // Final outcomes are refused with an ArgumentException carrying this message.
        Assert.Equal("Choose a queue status.", Assert.Throws<ArgumentException>(() => book.WithQueueOutcome(new[] { open }, ReviewOutcome.Sent)).Message);
    }

    [Fact]
    public void WorkingKeepsRowsConnectedWithinBothBoundsAndSavedStatusesTheExportLacks()
    {
        LinkedInConnection[] export = { Person("Before", 1), Person("First", 1, 0), Person("Last", 3, 1), Person("After", 4, 2), Person("Undated", 0, 3), Person("Hidden", 2, 4) };
        // Moved to the previous month, so Before falls just below the lower bound.
        export[0].ConnectedOn = "30 Apr 2024";
        ReviewBook book = Book(Row("First", 1, ReviewOutcome.Sent), Row("Hidden", 2, ReviewOutcome.Sent, archived: true),
            Row("Gone", 2, ReviewOutcome.Skipped), Row("Waiting", 2), Row("Late", 5, ReviewOutcome.Later), Row("Old", 2, ReviewOutcome.Sent, archived: true));
        // From day 1 to day 3: First is in range and keeps its saved Sent status, and Last is in
        // range. Gone appears only in the saved book but has a status and lies in range. Before,
        // After and Undated fall outside; Hidden and Old are archived; Waiting has no status
        // beyond Pending; and Late lies past the upper bound.
        ContactReview[] rows = book.Working(export, May(1), May(3));
        Assert.Equal(new[] { "First", "Gone", "Last" }, Names(rows));
        Assert.Equal(ReviewOutcome.Sent, rows[0].Outcome);
    }

    [Fact]
    public void NameEndpointsFollowWordDocumentOrderOrElseConnectionDatesAndTakeMissingDetailsFromSavedReviews()
    {
        // Bo is undated in the export but saved with day 2. The two Dees are passed a null url, so
        // they have no profile link.
        LinkedInConnection[] export = { Person("Cy", 3, 0), Person("Al", 1, 1), Person("Bo", 0, 2), Person("Dee", 4, 3, null), Person("Dee", 4, 4, null) };
        ContactReview bo = Row("Bo", 2, ReviewOutcome.Sent);
        bo.Contact.Company = "Saved Co";
        ReviewBook book = Book(bo);

        // Without document order the rows sort by date: Al on day 1, then Bo on day 2 taken from
        // the saved row, Cy on day 3, and both Dees on day 4.
        ContactReview[] rows = book.NameEndpoints(export);
        Assert.Equal(new[] { "Al", "Bo", "Cy", "Dee", "Dee" }, Names(rows));
        // The export leaves Bo's company empty, so the outcome, date and company all come from the
        // saved review.
        Assert.True(rows[1].Outcome == ReviewOutcome.Sent && rows[1].ConnectedDate == May(2) && rows[1].Contact.Company == "Saved Co");
        // Two contacts with the same name and no link still get separate keys.
        Assert.NotEqual(rows[3].Key, rows[4].Key);

        // With document order on, the export order Cy, Al, Bo wins over the dates.
        foreach (LinkedInConnection contact in export) contact.UsesDocumentOrder = true;
        Assert.Equal(new[] { "Cy", "Al", "Bo", "Dee", "Dee" }, Names(book.NameEndpoints(export)));
    }

    [Fact]
    public void BetweenKeepsTheChosenDirectionSkipsArchivedRowsAndNeedsBothKeys()
    {
        ContactReview[] rows = { Row("Al", 1), Row("Bo", 2), Row("Cy", 3, ReviewOutcome.Sent, archived: true), Row("Dee", 4), Row("Eve", 5) };
        // Going from Dee back to Al keeps that reversed direction and drops archived Cy.
        Assert.Equal(new[] { "Dee", "Bo", "Al" }, Names(ReviewBook.Between(rows, rows[3].Key, rows[0].Key)));
        // An unknown key at either end gives an empty result.
        Assert.Empty(ReviewBook.Between(rows, rows[0].Key, "HTTPS://WWW.LINKEDIN.COM/IN/NOBODY"));
        Assert.Empty(ReviewBook.Between(rows, "HTTPS://WWW.LINKEDIN.COM/IN/NOBODY", rows[0].Key));
    }

    [Fact]
    public void OrderedPutsUndatedRowsLastAndRowsWithoutAnExportPositionLastWithinTheirDay()
    {
        // Dated rows come first, ordered by day, so Early on day 1 leads despite order 9. Within
        // day 2, Placed comes before Unplaced, which has no position. Undated comes last despite
        // order 0.
        ContactReview[] rows = { Row("Undated", 0, order: 0), Row("Unplaced", 2), Row("Placed", 2, order: 5), Row("Early", 1, order: 9) };
        Assert.Equal(new[] { "Early", "Placed", "Unplaced", "Undated" }, Names(ReviewBook.Ordered(rows).ToArray()));
    }

    [Fact]
    public void ArchiveHidesOnlyTheChosenRowsAndSetsTheWordFolder()
    {
        ReviewBook book = Book(Row("Al", 1, ReviewOutcome.Sent), Row("Bo", 2, ReviewOutcome.Skipped));
        ReviewBook archived = book.Archive(new[] { book.Records[1] }, "C:\\Word");
        Assert.Equal(new[] { false, true }, archived.Records.Select(row => row.Archived));
        Assert.Equal("C:\\Word", archived.WordFolder);
        // The starting book's row stays unarchived.
        Assert.False(book.Records[1].Archived);
    }

    [Fact]
    public void GuidedReportTakesTaggedRecordsByTagAndUntaggedOnesFromTheStartAndCountsSkipsByTag()
    {
        // For tag S1 from day 10 to day 20, Initial holds tagged-early (tagged, sent before the
        // start) and untagged (sent within the range). These are left out: untagged-early, sent
        // before the start; other-period, tagged S0; tagged-late, sent after the end; and blank,
        // whose message is only a space. Skipped counts only skip-tagged, so the untagged skip
        // inside the range is not counted.
        ContactReview[] records = { Sent("tagged-early", 5, "S1"), Sent("other-period", 12, "S0"), Sent("untagged", 11), Sent("untagged-early", 9),
            Sent("tagged-late", 21, "S1"), Sent("blank", 12, "S1", " "), Skip("skip-tagged", new DateTimeOffset(2024, 1, 1, 9, 0, 0, TimeSpan.Zero), "S1"),
            Skip("skip-untagged", new DateTimeOffset(2024, 5, 12, 9, 0, 0, TimeSpan.Zero)), Skip("skip-other-period", new DateTimeOffset(2024, 5, 13, 9, 0, 0, TimeSpan.Zero), "S0") };
        // The true flag together with "S1" selects the guided report for that tag.
        OutreachReport report = new OutreachReport(May(10), May(20), records, new OutreachExchange[0], true, "S1");
        Assert.Equal(new[] { "tagged-early", "untagged" }, report.Initial.Select(row => row.Key));
        Assert.Equal(1, report.Skipped);
    }

    [Fact]
    public void PeriodReportCountsWholeDaysForMessagesSkipsAndExchanges()
    {
        // The range runs from noon on day 10 to 8 am on day 20, but whole days count. first-day
        // and late count, while before and after do not. skip-last-evening counts by its own local
        // day 20, even though in UTC it falls on day 21.
        ContactReview[] records = { Sent("late", 20), Sent("first-day", 10), Sent("before", 9), Sent("after", 21),
            Skip("skip-last-evening", new DateTimeOffset(2024, 5, 20, 23, 30, 0, TimeSpan.FromHours(-5))), Skip("skip-before", new DateTimeOffset(2024, 5, 9, 23, 0, 0, TimeSpan.Zero)) };
        OutreachExchange[] exchanges = { new OutreachExchange { Id = "b", Day = "2024-05-20" }, new OutreachExchange { Id = "x", Day = "2024-05-09" },
            new OutreachExchange { Id = "a", Day = "2024-05-10" }, new OutreachExchange { Id = "y", Day = "2024-05-21" } };
        OutreachReport report = new OutreachReport(May(10).AddHours(12), May(20).AddHours(8), records, exchanges);
        Assert.Equal(new[] { "first-day", "late" }, report.Initial.Select(row => row.Key));
        Assert.Equal(1, report.Skipped);
        // Exchanges are kept by Day, on days 10 and 20 only, and sorted by day, so a comes before
        // b.
        Assert.Equal(new[] { "a", "b" }, report.Exchanges.Select(entry => entry.Id));
    }
}
