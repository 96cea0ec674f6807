/*
 * Holds dated outreach messages and gathers one reporting period from review records and
 * exchanges. OutreachReport filters and orders its inputs once in the constructor, treating From
 * and Through as whole days, both included.
 */
using System;
using System.Linq;

public sealed class OutreachExchange
{
    internal const string StorageKey = "outreach-exchanges";

    public string Id { get; set; }
    public string ContactKey { get; set; }
    public LinkedInConnection Contact { get; set; }
    public string Day { get; set; }
    public bool Received { get; set; }
    public string Text { get; set; }

    internal DateTime Date
    {
        // Day must be exactly yyyy-MM-dd; any other form makes ParseExact throw, which also breaks
        // the date filter in OutreachReport.
        get { return DateTime.ParseExact(Day, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture); }
    }
}

internal sealed class OutreachReport
{
    internal readonly DateTime From;
    internal readonly DateTime Through;
    internal readonly ContactReview[] Initial;
    internal readonly OutreachExchange[] Exchanges;
    internal readonly int Skipped;
    internal readonly bool Ongoing;

    internal OutreachReport(DateTime from, DateTime through, ContactReview[] records, OutreachExchange[] exchanges,
        bool ongoing = false, string guidedPeriod = null)
    {
        From = from.Date;
        Through = through.Date;
        Ongoing = ongoing;
        // Keeps sent records with a non-blank message dated up to Through. With a guided period,
        // records tagged with a period must match it, while untagged records fall back to
        // MessageDate >= From. Ties on MessageDate are ordered by ReviewedAt, compared ordinally.
        Initial = records.Where(entry => entry.WasSent && !string.IsNullOrWhiteSpace(entry.Message) &&
            (guidedPeriod != null && entry.GuidedPeriodStart != null ? entry.GuidedPeriodStart == guidedPeriod :
             entry.MessageDate >= From) && entry.MessageDate <= Through)
            .OrderBy(entry => entry.MessageDate).ThenBy(entry => entry.ReviewedAt, StringComparer.Ordinal).ToArray();
        Exchanges = exchanges.Where(entry => entry.Date >= From && entry.Date <= Through).OrderBy(entry => entry.Date).ToArray();
        // Skipped counts ignore MessageDate. With a guided period only records tagged with that
        // period count, and untagged ones never do; otherwise the review time must fall in range.
        Skipped = records.Count(entry => entry.Outcome == ReviewOutcome.Skipped &&
            (guidedPeriod != null ? entry.GuidedPeriodStart == guidedPeriod : ReviewedInRange(entry)));
    }

    /// <summary>
    /// ReviewedAt must parse in round-trip "o" format, and unparsable values are excluded. The date
    /// is taken in the value's own offset, not converted.
    /// </summary>
    private bool ReviewedInRange(ContactReview entry)
    {
        DateTimeOffset reviewedAt;
        return DateTimeOffset.TryParseExact(entry.ReviewedAt, "o", System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out reviewedAt) && reviewedAt.Date >= From && reviewedAt.Date <= Through;
    }
}
