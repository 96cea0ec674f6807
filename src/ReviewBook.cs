using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Permissions;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Xml.XPath;
using Microsoft.Web.WebView2.WinForms;
using Application = System.Windows.Forms.Application;
using Clipboard = System.Windows.Forms.Clipboard;
using ComboBox = System.Windows.Forms.ComboBox;
using DataFormats = System.Windows.Forms.DataFormats;
using Microsoft.VisualBasic;

/// <summary>
/// Represents the sent/skipped review of a LinkedIn connection.
/// </summary>
public sealed class ContactReview {
    public string Key { get; set; } // Identifies the same LinkedIn profile.
    public LinkedInConnection Contact { get; set; } // Holds the connection details from the export.
    public string ConnectionDay { get; set; } // Stores the connection date as invariant year-month-day text.
    public ReviewOutcome Outcome { get; set; } // Distinguishes sent and skipped contacts.
    public string Assessment { get; set; } // Contains the submitted assessment.
    public string AssessmentSource { get; set; } // Contains the submitted source for the Assessment.
    public string Message { get; set; } // Stores the sent message text.
    public string ReviewedAt { get; set; } // Records the review time in round-trip format.
    public string SentOn { get; set; } // Records the day the message was sent.
    public string Location { get; set; } // Stores the assessment-provided location for reports.
    public string GuidedPeriodStart { get; set; } // Identifies the guided day that opened a redirected window.
    public bool Archived { get; set; } // Hides contacts after a Word report exports them.
    // Returns the parsed contact date.
    internal DateTime ConnectedDate {
        // ParseExact throws if ConnectionDay holds anything other than yyyy-MM-dd.
        get { return !HasConnectionDate ? DateTime.MinValue : DateTime.ParseExact(ConnectionDay, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture); }
        // MinValue is the sentinel for no date, so assigning it clears ConnectionDay instead of
        // storing year one.
        set { ConnectionDay = value == DateTime.MinValue ? null : value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture); }
    }
    // Indicates whether the export supplied a valid date.
    internal bool HasConnectionDate { get { return !String.IsNullOrEmpty(ConnectionDay); } }
    // Identifies records that count as contacted outreach.
    internal bool WasSent { get { return Outcome == ReviewOutcome.Sent; } }
    // Identifies outcomes that cannot be changed in the review window.
    internal bool IsFinal { get { return Archived || Outcome == ReviewOutcome.Sent || Outcome == ReviewOutcome.Skipped; } }
    // Allows only processed records to move into the Word export.
    internal bool CanArchive { get { return !Archived && (IsFinal || Outcome == ReviewOutcome.Processed); } }
    // Attaches the source export's actual contact information without changing review data.
    internal ContactReview WithContact(LinkedInConnection contact) {
        // MemberwiseClone is shallow; the copy shares strings and any other reference members with
        // the original.
        ContactReview updated = (ContactReview)MemberwiseClone();
        updated.Contact = contact;
        return updated;
    }
    // Returns the sent date of a sent message, falling back to the review date.
    internal DateTime? MessageDate {
        get {
            if (!WasSent) { return null; }
            DateTime sent;
            // SentOn is normally yyyy-MM-dd, which TryConnectionDate accepts; older rows without
            // it fall back to the review timestamp's date.
            if (ReviewBook.TryConnectionDate(SentOn, out sent)) { return sent; }
            DateTimeOffset reviewed;
            // ReviewedAt is written with the "o" format in WithOutcome, so this exact parse
            // matches it.
            return DateTimeOffset.TryParseExact(ReviewedAt, "o", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out reviewed)
                ? reviewed.Date
                : null;
        }
    }
    // Prefers explicit report location and falls back to the assessment's City/State line.
    internal string ReportLocation { get { return Location ?? AnalysisPresentation.AssessmentLocation(Assessment); } }
    // Returns a copy that remains historical but leaves the active review window.
    internal ContactReview AsArchived() {
        ContactReview archived = (ContactReview)MemberwiseClone();
        archived.Archived = true;
        return archived;
    }
}

/// <summary>
/// Stores the reviewed contacts and the review settings.
/// </summary>
public sealed class ReviewBook {
    internal const string StorageKey = "linkedin-review";
    public string WordFolder { get; set; } // Persists the Word save location between sessions.
    public string Product { get; set; } // Persists the active product between sessions.
    public string ReviewFrom { get; set; } // Persists the window start as yyyy-MM-dd.
    public string ReviewThrough { get; set; } // Persists the window end as yyyy-MM-dd.
    public string FirstNameKey { get; set; } // Persists the configured start of a name range.
    public string LastNameKey { get; set; } // Persists the configured end of a name range.
    public bool? AllContacts { get; set; } // Records whether every uploaded contact is visible.
    public OutreachSetup GuidedSetup { get; set; } // Persists the guided setup progress.
    public ContactReview[] Records { get; set; } // Stores completed rows independently of the uploaded export.

    // Creates an empty review book.
    public ReviewBook() { Records = new ContactReview[0]; }
    // Returns a copy with one sent or skipped row replaced or added.
    internal ReviewBook WithOutcome(ContactReview item, ReviewOutcome outcome, string assessment, string message, string assessmentSource, DateTime sentOn, string location, string guidedPeriodStart = null) {
        // Skipped needs no message; Sent needs non-blank text, and queue statuses are rejected
        // here and go through WithQueueOutcome.
        if (!(outcome == ReviewOutcome.Sent || outcome == ReviewOutcome.Skipped) || (outcome == ReviewOutcome.Sent && String.IsNullOrWhiteSpace(message))) {
            throw new ArgumentException("Choose an outcome and provide the sent text when applicable.");
        }
        var replacement = new ContactReview { Key = item.Key, Contact = item.Contact.WithAssessmentDetails(assessment), ConnectedDate = item.ConnectedDate, Outcome = outcome, Assessment = assessment,
            AssessmentSource = ConnectionImport.ProfileAddress(assessmentSource),
            Message = outcome == ReviewOutcome.Skipped ? "" : message, ReviewedAt = DateTimeOffset.Now.ToString("o", System.Globalization.CultureInfo.InvariantCulture), SentOn = outcome == ReviewOutcome.Skipped ? null : sentOn.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
            Location = location, GuidedPeriodStart = guidedPeriodStart };
        return WithRecords(new ContactReview[] { replacement });
    }
    // Applies a manual dashboard status without changing contact context.
    internal ReviewBook WithQueueOutcome(IEnumerable<ContactReview> items, ReviewOutcome outcome) {
        if (outcome != ReviewOutcome.Pending && outcome != ReviewOutcome.Later && outcome != ReviewOutcome.Processed && outcome != ReviewOutcome.QueueSkipped) {
            throw new ArgumentException("Choose a queue status.");
        }
        // Sent, skipped and archived rows are filtered out, so a queue status never overwrites a
        // final outcome.
        return WithRecords(items.Where(item => !item.IsFinal).Select(item => {
            // WithContact is used for its shallow copy so the stored record is not mutated in
            // place.
            ContactReview updated = item.WithContact(item.Contact);
            updated.Outcome = outcome;
            return updated;
        }));
    }
    // Replaces exact review records while retaining other LinkedIn keys.
    internal ReviewBook WithRecords(IEnumerable<ContactReview> replacements) {
        // ToDictionary throws ArgumentException when two replacements share a key, so callers must
        // pass each key at most once.
        var indexed = replacements.ToDictionary(entry => entry.Key, StringComparer.Ordinal);
        var updated = (ReviewBook)MemberwiseClone();
        // Replaced rows move to the end of the array; order here carries no meaning because
        // readers sort through Ordered.
        updated.Records = Records.Where(entry => !indexed.ContainsKey(entry.Key)).Concat(indexed.Values).ToArray();
        return updated;
    }
    // Returns a copy with the saved guided setup.
    internal ReviewBook WithGuidedSetup(OutreachSetup setup) {
        var updated = (ReviewBook)MemberwiseClone();
        updated.GuidedSetup = setup;
        return updated;
    }
    // Hides completed records after their Word export succeeds.
    internal ReviewBook Archive(ContactReview[] entries, string folder) {
        var selected = new HashSet<string>(entries.Select(entry => entry.Key), StringComparer.Ordinal);
        var updated = (ReviewBook)MemberwiseClone();
        updated.WordFolder = folder;
        // Only matching keys change; everything else, including already archived rows, is kept as
        // is.
        updated.Records = Records.Select(entry => selected.Contains(entry.Key) ? entry.AsArchived() : entry).ToArray();
        return updated;
    }
    // Returns a copy with the saved window and Word folder.
    internal ReviewBook WithSettings(string folder, string product, DateTime first, DateTime last, string firstKey, string lastKey, bool allContacts) {
        var updated = (ReviewBook)MemberwiseClone();
        updated.WordFolder = folder;
        updated.Product = product;
        updated.ReviewFrom = first.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        updated.ReviewThrough = last.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        updated.FirstNameKey = firstKey;
        updated.LastNameKey = lastKey;
        updated.AllContacts = allContacts;
        return updated;
    }
    // Combines uploaded and stored rows for the currently selected range.
    internal ContactReview[] Working(LinkedInConnection[] contacts, DateTime from, DateTime through) {
        var uploaded = SourceEntries(contacts).Where(entry => !entry.Archived && entry.HasConnectionDate && entry.ConnectedDate >= from && entry.ConnectedDate <= through).ToList();
        var included = new HashSet<string>(uploaded.Select(entry => entry.Key), StringComparer.Ordinal);
        // included.Add both tests and records the key, so a stored row is added only when no
        // uploaded row in range already has that key; pending stored rows are left out, so only
        // rows with a status show without the export.
        uploaded.AddRange(Records.Where(entry => !entry.Archived && entry.Outcome != ReviewOutcome.Pending && entry.HasConnectionDate && entry.ConnectedDate >= from && entry.ConnectedDate <= through && included.Add(entry.Key)));
        return Ordered(uploaded).ToArray();
    }
    // Returns the complete LinkedIn sequence used for selecting first and last names.
    internal ContactReview[] NameEndpoints(LinkedInConnection[] contacts) {
        var source = SourceEntries(contacts);
        // Exports that keep document order are ordered by their export position.
        var ordered = contacts.Any(contact => contact.UsesDocumentOrder)
            ? source.OrderBy(entry => entry.Contact.ExportOrder ?? Int32.MaxValue)
            : Ordered(source);
        return ordered.ToArray();
    }
    // Returns rows between two keys, even when the selected order is reversed.
    internal static ContactReview[] Between(ContactReview[] entries, string firstKey, string lastKey) {
        var firstIndex = Array.FindIndex(entries, entry => entry.Key == firstKey);
        var lastIndex = Array.FindIndex(entries, entry => entry.Key == lastKey);
        // An unknown key on either end yields an empty range rather than a partial one.
        if (firstIndex < 0 || lastIndex < 0) { return new ContactReview[0]; }
        // Take counts the span inclusively, so keys at positions 2 and 5 give four rows, in either
        // selection order.
        var range = entries.Skip(Math.Min(firstIndex, lastIndex)).Take(Math.Abs(lastIndex - firstIndex) + 1);
        // The reversed range keeps the user's direction: picking the later name first yields rows
        // from that name back to the earlier one.
        return (firstIndex <= lastIndex ? range : range.Reverse()).Where(entry => !entry.Archived).ToArray();
    }
    // Enumerates parsed contacts together with their unique completed state.
    IEnumerable<ContactReview> SourceEntries(LinkedInConnection[] contacts) {
        // ToDictionary throws when two stored records share a key; WithRecords replaces by key, so
        // keys stay unique there.
        var saved = Records.ToDictionary(entry => entry.Key, StringComparer.Ordinal);
        var keyCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var contact in contacts) {
            DateTime date;
            // A failed parse leaves date as DateTime.MinValue, which the ConnectedDate setter
            // turns into a null ConnectionDay.
            TryConnectionDate(contact.ConnectedOn, out date);
            // Contacts without a profile URL get an ordinal so identical entries stay distinct.
            var baseKey = ContactKey(contact, date);
            // Rows with a profile URL need no ordinal because the URL alone identifies them;
            // duplicate URLs in one export share one key.
            if (contact.ProfileUrl == null) {
                int ordinal;
                keyCounts.TryGetValue(baseKey, out ordinal);
                keyCounts[baseKey] = ordinal + 1;
                // The ordinal counts earlier URL-less contacts with the same base key in this
                // export, so two identical rows get "...\n0" and "...\n1"; reordering or removing
                // a row in a later export can shift which saved review attaches to which row.
                baseKey = baseKey + "\n" + ordinal.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            var entry = new ContactReview { Key = baseKey, Contact = contact, ConnectedDate = date };
            ContactReview review;
            if (saved.TryGetValue(baseKey, out review)) {
                var reviewCopy = review.Contact.WithAssessmentDetails(review.Assessment);
                // The export's own company and position are kept; the assessment only fills the
                // gaps.
                entry.Contact = contact.FillMissingDetails(reviewCopy.Company, reviewCopy.Position, null);
                // Only a missing export date is taken from the saved review; a date present in the
                // export wins.
                if (!entry.HasConnectionDate) { entry.ConnectionDay = review.ConnectionDay; }
                entry.Outcome = review.Outcome; entry.Assessment = review.Assessment;
                entry.AssessmentSource = review.AssessmentSource; entry.Message = review.Message;
                entry.ReviewedAt = review.ReviewedAt; entry.SentOn = review.SentOn;
                entry.Location = review.Location; entry.GuidedPeriodStart = review.GuidedPeriodStart; entry.Archived = review.Archived;
            }
            yield return entry;
        }
    }
    // Keeps duplicate connection times in their downloaded export order.
    internal static IOrderedEnumerable<ContactReview> Ordered(IEnumerable<ContactReview> entries) {
        // Rows without a date sort after all dated rows, and rows missing an export position sort
        // last within their date.
        return entries.OrderBy(entry => entry.HasConnectionDate ? entry.ConnectedDate : DateTime.MaxValue).ThenBy(entry => entry.Contact.ExportOrder ?? Int32.MaxValue);
    }
    // Reads LinkedIn export dates and ISO values saved by the review book.
    internal static bool TryConnectionDate(string value, out DateTime date) {
        // Parsing uses the invariant culture with English month names, so an export written with
        // localized month names fails and the row is treated as undated.
        return DateTime.TryParseExact(value, new[] { "d MMM yyyy", "d MMMM yyyy", "M/d/yyyy", "yyyy-MM-dd", "MMM d, yyyy", "MMMM d, yyyy" }, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AllowWhiteSpaces, out date);
    }
    // Translates the canonical outcome to Word report text.
    internal static string OutcomeLabel(ReviewOutcome outcome) { return outcome == ReviewOutcome.Sent ? "Sent" : (outcome == ReviewOutcome.Skipped || outcome == ReviewOutcome.QueueSkipped) ? "Skipped" : outcome == ReviewOutcome.Processed ? "Processed" : outcome == ReviewOutcome.Later ? "Process later" : "Pending"; }
    // Returns an Open XML shading color for a review outcome.
    internal static string Fill(ReviewOutcome outcome) { return outcome == ReviewOutcome.Sent ? "FFF2CC" : outcome == ReviewOutcome.Skipped ? "343A46" : outcome == ReviewOutcome.Processed ? "D8EADD" : outcome == ReviewOutcome.Later ? "E5EAF7" : outcome == ReviewOutcome.QueueSkipped ? "E6E8EB" : null; }
    // Uses the profile URL, or else the name, company, position and connection date.
    static string ContactKey(LinkedInConnection contact, DateTime date) {
        // Upper-casing makes keys case-insensitive, so URLs or names differing only in letter case
        // map to the same review.
        return contact.ProfileUrl != null ? contact.ProfileUrl.ToUpperInvariant() : String.Join("\n", contact.FirstName, contact.LastName, contact.Company, contact.Position, date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)).ToUpperInvariant();
    }
}
