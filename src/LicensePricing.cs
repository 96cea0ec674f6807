/*
 * Describes the license terms on sale and works out what each costs at a given moment. LicenseTerm
 * holds a fixed table of trial, Standard and Pro terms with built-in whole-dollar prices, and
 * reads pasted request codes. LicensePricing parses a pricing JSON document, fetched over HTTP or
 * supplied directly, that may override list prices and add a timed percentage promotion. Any
 * validation failure yields an instance flagged InvalidFile with empty settings, so prices fall
 * back to the built-in table and no promotion applies.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal sealed class LicenseTerm
{
    /// <summary>
    /// Four groups of eight hex digits joined by hyphens; input is upper-cased before matching, so
    /// lowercase entries still pass.
    /// </summary>
    private const string DevicePattern = "[0-9A-F]{8}(?:-[0-9A-F]{8}){3}";

    internal readonly string Code;
    internal readonly string Name;
    internal readonly bool Pro;
    private readonly int months;
    private readonly int price;

    private LicenseTerm(string code, string name, int months, int price, bool pro = false)
    { Code = code; Name = name; Pro = pro; this.months = months; this.price = price; }

    /// <summary>
    /// Zero months marks the trial, which alone gets a seven-day expiry and the Free price text.
    /// </summary>
    internal bool IsTrial { get { return months == 0; } }
    internal decimal Price { get { return price; } }
    internal string PriceText
    {
        get
        {
            return IsTrial
                ? "Free"
                : "USD $" + price.ToString(CultureInfo.InvariantCulture);
        }
    }
    internal string Plan { get { return Pro ? "Pro" : "Standard"; } }
    /// <summary>
    /// Uses the term's own built-in price, not any override from a pricing document; for example
    /// P01 reads Pro · 1 year · USD $149.
    /// </summary>
    internal string Label { get { return Plan + " · " + Name + " · " + PriceText; } }
    /// <summary>
    /// AddMonths falls back to the last day of a shorter target month, so a term starting on the
    /// 31st can end on the 30th or earlier.
    /// </summary>
    internal DateTimeOffset ExpiryFrom(DateTimeOffset issuedUtc)
    {
        return IsTrial
            ? issuedUtc.AddDays(7)
            : issuedUtc.AddMonths(months);
    }
    internal string RequestCode(string device) { return device + "/" + Code; }

    /// <summary>
    /// The only recognised terms; request suffixes, price keys and promotion term codes are all
    /// checked against these codes, and only T07 is a trial.
    /// </summary>
    internal readonly static LicenseTerm[] Offered = new LicenseTerm[] {
        new LicenseTerm("T07", "7-day trial", 0, 0, true),
        new LicenseTerm("M03", "3 months", 3, 29),
        new LicenseTerm("M06", "6 months", 6, 49),
        new LicenseTerm("Y01", "1 year", 12, 79),
        new LicenseTerm("Y05", "5 years", 60, 249),
        new LicenseTerm("Y10", "10 years", 120, 399),
        new LicenseTerm("P03", "3 months", 3, 49, true),
        new LicenseTerm("P06", "6 months", 6, 89, true),
        new LicenseTerm("P01", "1 year", 12, 149, true),
        new LicenseTerm("P05", "5 years", 60, 449, true),
        new LicenseTerm("P10", "10 years", 120, 699, true)
    };

    internal static bool TryReadRequest(string text, out string device, out LicenseTerm term)
    {
        device = null; term = null;
        // Accepts an optional leading REQUEST CODE: label and an optional /XXX suffix; for example
        // request code: 01234567-89abcdef-01234567-89abcdef/y01 yields that device in upper case
        // and the Y01 term.
        Match match = Regex.Match((text ?? "").Trim().ToUpperInvariant(),
            @"\A(?:REQUEST CODE:\s*)?(" + DevicePattern + @")(?:/([A-Z0-9]{3}))?\z");
        if (!match.Success) return false;
        // Without a suffix the read still succeeds with term left null; a suffix naming no offered
        // code, such as /X99, fails the whole read.
        if (match.Groups[2].Success)
        {
            term = Array.Find(Offered, item => item.Code == match.Groups[2].Value);
            if (term == null) return false;
        }
        device = match.Groups[1].Value;
        return true;
    }

    public override string ToString() { return Label; }
}

internal sealed class LicensePricing
{
    internal const string Portal = "https://www.outnet.example";
    /// <summary>
    /// Shared by every instance: no redirects or cookies, an eight-second timeout, and a 32768-byte
    /// response buffer matching the length limit in Parse.
    /// </summary>
    private static readonly HttpClient Client = new HttpClient(new HttpClientHandler
    { AllowAutoRedirect = false, UseCookies = false })
    { Timeout = TimeSpan.FromSeconds(8), MaxResponseContentBufferSize = 32768 };

    private readonly PricingSettings settings;
    private readonly DateTimeOffset start;
    internal readonly DateTimeOffset End;
    internal readonly bool InvalidFile;

    private LicensePricing(PricingSettings settings = null,
        DateTimeOffset start = default(DateTimeOffset),
        DateTimeOffset end = default(DateTimeOffset), bool invalidFile = false)
    {
        // Empty settings leave PricesUsd and Promotion null, which ListPrice and Active treat as
        // no overrides and no promotion.
        this.settings = settings ?? new PricingSettings();
        this.start = start; End = end; InvalidFile = invalidFile;
    }

    internal static LicensePricing Parse(string json)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(json) || json.Length > 32768)
                return new LicensePricing(invalidFile: true);
            PricingSettings settings = new JavaScriptSerializer()
                .Deserialize<PricingSettings>(json);
            // A null PricesUsd is allowed; otherwise each key must be a paid offered code and each
            // value positive, at most 99999 and in whole cents, so 12.345 fails because rounding
            // changes it.
            if (settings == null || (settings.PricesUsd != null && settings.PricesUsd.Any(pair =>
                    !LicenseTerm.Offered.Any(term => !term.IsTrial && term.Code == pair.Key) ||
                    pair.Value <= 0 || pair.Value > 99999 ||
                    decimal.Round(pair.Value, 2) != pair.Value)))
                return new LicensePricing(invalidFile: true);
            if (settings.Promotion == null) return new LicensePricing(settings);
            PricingPromotion promotion = settings.Promotion;
            DateTimeOffset start, end;
            // The promotion needs a non-blank name of at most 70 characters without control
            // characters, a percent in (0, 100], both times in the exact UTC form, an end strictly
            // after the start, and only paid offered codes if TermCodes is given.
            if (string.IsNullOrWhiteSpace(promotion.Name) || promotion.Name.Length > 70 ||
                promotion.Name.Any(char.IsControl) || promotion.PercentOff <= 0 ||
                promotion.PercentOff > 100 || !TryUtc(promotion.StartsUtc, out start) ||
                !TryUtc(promotion.EndsUtc, out end) || end <= start ||
                (promotion.TermCodes != null && promotion.TermCodes.Any(code =>
                    !LicenseTerm.Offered.Any(term => !term.IsTrial && term.Code == code))))
                return new LicensePricing(invalidFile: true);
            return new LicensePricing(settings, start, end);
        }
        catch (Exception ex)
        {
            // Only these types, such as malformed JSON reported by the serializer, become an
            // invalid result; any other exception propagates.
            if (ex is IOException || ex is UnauthorizedAccessException ||
                ex is ArgumentException || ex is InvalidOperationException ||
                ex is FormatException || ex is OverflowException)
                return new LicensePricing(invalidFile: true);
            throw;
        }
    }

    /// <summary>
    /// Keeps the price overrides but drops the promotion; start, End and InvalidFile take their
    /// defaults, so Active is false on the copy.
    /// </summary>
    internal LicensePricing ListPricesOnly()
    {
        return new LicensePricing(new PricingSettings
        {
            PricesUsd = settings.PricesUsd
        });
    }

    /// <summary>
    /// Unlike Parse, this throws: a non-success status, network failure, timeout, invalid document
    /// or a missing price for any paid term all reach the caller as exceptions.
    /// </summary>
    internal static async Task<LicensePricing> FetchCurrent()
    {
        using (var request = new HttpRequestMessage(HttpMethod.Get, Portal + "/pricing/desktop/"))
        {
            request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
            { NoCache = true };
            using (HttpResponseMessage response = await Client.SendAsync(request))
            {
                response.EnsureSuccessStatusCode();
                string json = await response.Content.ReadAsStringAsync();
                LicensePricing pricing = Parse(json);
                if (pricing.InvalidFile || pricing.settings.PricesUsd == null ||
                    LicenseTerm.Offered.Any(term => !term.IsTrial &&
                        !pricing.settings.PricesUsd.ContainsKey(term.Code)))
                    throw new InvalidDataException("OutNet pricing is unavailable.");
                return pricing;
            }
        }
    }

    private static bool TryUtc(string value, out DateTimeOffset result)
    {
        // AssumeUniversal reads the literal Z time as UTC; fractional seconds or any other layout
        // make the parse fail.
        return DateTimeOffset.TryParseExact(value, "yyyy-MM-dd'T'HH:mm:ss'Z'",
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out result);
    }
    /// <summary>
    /// Half-open window: the promotion runs from start inclusive up to End exclusive.
    /// </summary>
    internal bool Active(DateTimeOffset now)
    { return settings.Promotion != null && now >= start && now < End; }
    /// <summary>
    /// A null TermCodes covers every paid term while an empty array covers none; trials never
    /// qualify.
    /// </summary>
    internal bool Applies(LicenseTerm term, DateTimeOffset now)
    {
        return !term.IsTrial && Active(now) &&
            (settings.Promotion.TermCodes == null ||
             settings.Promotion.TermCodes.Contains(term.Code));
    }
    internal decimal ListPrice(LicenseTerm term)
    {
        decimal value;
        return settings.PricesUsd != null &&
            settings.PricesUsd.TryGetValue(term.Code, out value)
            ? value : term.Price;
    }
    /// <summary>
    /// Rounds to cents with midpoints away from zero; list 29 at 12.5% off gives 29 × 0.875 =
    /// 25.375, returned as 25.38.
    /// </summary>
    internal decimal OfferPrice(LicenseTerm term, DateTimeOffset now)
    {
        var factor = Applies(term, now)
            ? 1 - settings.Promotion.PercentOff / 100 : 1;
        return decimal.Round(ListPrice(term) * factor, 2, MidpointRounding.AwayFromZero);
    }
    internal static string Usd(decimal value)
    { return "USD $" + value.ToString("0.00", CultureInfo.InvariantCulture); }
    internal string Deadline
    {
        get
        { return End.UtcDateTime.ToString("MMM d, yyyy 'at' HH:mm 'UTC'",
            CultureInfo.InvariantCulture); }
    }
    /// <summary>
    /// An invalid file yields a warning even with no promotion; otherwise an inactive promotion
    /// gives an empty string. The percent drops trailing zeros, so 12.50 shows as 12.5.
    /// </summary>
    internal string Banner(DateTimeOffset now)
    {
        if (InvalidFile)
            return "Confirm current pricing with Jalnorix before paying.";
        if (!Active(now)) return "";
        return settings.Promotion.Name + " · " +
            settings.Promotion.PercentOff.ToString("0.##", CultureInfo.InvariantCulture) +
            "% off eligible paid terms · ends " + Deadline;
    }
    /// <summary>
    /// At 15% off a list price of 79 this reads USD $67.15 promotion price (list USD $79.00).
    /// </summary>
    internal string PriceLine(LicenseTerm term, DateTimeOffset now)
    {
        if (term.IsTrial) return "Free";
        var price = Usd(OfferPrice(term, now));
        return Applies(term, now)
            ? price + " promotion price (list " + Usd(ListPrice(term)) + ")"
            : price;
    }
}
