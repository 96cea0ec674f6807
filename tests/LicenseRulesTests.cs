/*
 * Activation rules run against a Clock the tests move. A second licence opened on the same
 * directory plays the part of a restart, since it reads the state the first one saved. The tests
 * cover which keys Activate refuses or accepts over an active licence, when CheckAccess stops
 * allowing access, and how saved state survives a backward clock or damage. LicensePricing parsing
 * and LicenseTerm expiry dates follow.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

// Licence keys, the saved activation and the portal's price list, with the test's own key pair and a clock the test moves.
public class LicenseRulesTests
{
    /// <summary>
    /// A class, so the lambda in Open holds a reference and sees each later change to Now.
    /// </summary>
    sealed class Clock { internal DateTimeOffset Now = TestLicense.Now; }

    static OutNetLicense Open(TestLicense keys, string directory, Clock clock)
    {
        return new OutNetLicense(directory, TestLicense.Device, keys.PublicKey, () => clock.Now);
    }

    /// <summary>
    /// Expected success text; expiry is shown in local time with the culture's "f" pattern, so the
    /// check holds under any machine culture.
    /// </summary>
    static string Until(string plan, DateTimeOffset expires)
    {
        return plan + " until " + expires.ToLocalTime().ToString("f", CultureInfo.CurrentCulture) + " (local time).";
    }

    static LicenseTerm Term(string code) { return LicenseTerm.Offered.Single(term => term.Code == code); }

    [Fact]
    public void ActivateRefusesAKeyIssuedAfterTheClockAnExpiredKeyAndAKeyForAnotherPc()
    {
        TestLicense keys = new TestLicense();
        using (TestData data = new TestData())
        {
            // Two days before the key's issue time, so the key looks as if it came from the
            // future.
            Clock clock = new Clock { Now = TestLicense.Now.AddDays(-2) };
            OutNetLicense license = Open(keys, data.Directory, clock);
            string message;
            Assert.False(license.Activate(keys.Key(), out message));
            Assert.Equal("This key was issued in the future. Check the Windows date and time.", message);
            clock.Now = TestLicense.Now;
            // With days: 0 the key ends at its issue time, so it has already expired.
            Assert.False(license.Activate(keys.Key(days: 0), out message));
            Assert.Equal("This product key has expired. Request a current license.", message);
            Assert.False(license.Activate(keys.Key(device: "FEDC0123-4567EF01-89ABCDEF-01234567"), out message));
            Assert.Equal("This product key belongs to another PC. Send this PC’s device code to support.", message);
            // None of the refused keys was stored, so the licence is still unactivated.
            Assert.False(license.CheckAccess(out message));
            Assert.Equal("Activate a license or request a free 7-day trial.", message);
        }
    }

    [Fact]
    public void ActivateKeepsAnActivePaidProLicenceAgainstATrialAStandardKeyOrAShorterKeyButTakesALongerRenewal()
    {
        TestLicense keys = new TestLicense();
        using (TestData data = new TestData())
        {
            OutNetLicense license = keys.Create(data.Directory);
            string message;
            // A default key reads back as "Pro licensed", so its plan is Pro.
            Assert.True(license.Activate(keys.Key(days: 3), out message));
            // The trial runs six more days, longer than the paid licence, yet is refused.
            foreach (string weaker in new[] { keys.Key("trial"), keys.Key("standard", days: 60), keys.Key(days: 2) })
            {
                // A trial, a 60-day Standard key and a 2-day Pro key are all refused against 3-day
                // Pro: the plan outranks length, and a shorter Pro key is refused.
                Assert.False(license.Activate(weaker, out message));
                Assert.Equal("Your current license provides more access. It is still active.", message);
            }
            // A Pro key that ends later replaces the current one.
            Assert.True(license.Activate(keys.Key(days: 60), out message));
            Assert.Equal(Until("Pro licensed", TestLicense.Now.AddDays(60)), message);
        }
    }

    [Fact]
    public void AccessEndsAtExpiryForAPaidLicenceAndATrialAndTheExpiredActivationStillReadsBackOnRestart()
    {
        TestLicense keys = new TestLicense();
        using (TestData data = new TestData())
        {
            Clock clock = new Clock();
            OutNetLicense license = Open(keys, data.Directory, clock);
            string message;
            Assert.True(license.Activate(keys.Key("standard", days: 3), out message));
            Assert.Equal(Until("Standard licensed", TestLicense.Now.AddDays(3)), message);
            // On day four the three-day key has ended.
            clock.Now = TestLicense.Now.AddDays(4);
            Assert.False(license.CheckAccess(out message));
            Assert.Equal("Your OutNet license has expired. Apply a renewal key to resume Outreach.", message);
            // A fresh instance reads the same expired state.
            Assert.False(Open(keys, data.Directory, clock).CheckAccess(out message));
            Assert.Equal("Your OutNet license has expired. Apply a renewal key to resume Outreach.", message);
            // Once the paid licence has ended, a trial is taken, and it ends after its seven days.
            Assert.True(license.Activate(keys.Key("trial"), out message));
            // The clock reads day four, yet the trial ends six days after TestLicense.Now, so its
            // end is not counted from activation.
            Assert.Equal(Until("Pro trial active", TestLicense.Now.AddDays(6)), message);
            clock.Now = TestLicense.Now.AddDays(7);
            Assert.False(license.CheckAccess(out message));
            Assert.Equal("Your 7-day trial has ended. Apply a paid license to resume Outreach.", message);
        }
    }

    [Fact]
    public void SavedActivationReadsBackOnRestartButNotWithTheClockSetBackOrADamagedSavedState()
    {
        TestLicense keys = new TestLicense();
        using (TestData data = new TestData())
        {
            Clock clock = new Clock();
            string message, key = keys.Key();
            Assert.True(Open(keys, data.Directory, clock).Activate(key, out message));
            clock.Now = TestLicense.Now.AddHours(1);
            OutNetLicense license = Open(keys, data.Directory, clock);
            Assert.True(license.CheckAccess(out message));
            // The default key runs 30 days from TestLicense.Now.
            Assert.Equal(Until("Pro licensed", TestLicense.Now.AddDays(30)), message);
            clock.Now = TestLicense.Now.AddMinutes(56);
            Assert.True(license.CheckAccess(out message));
            // The last check was at one hour; four minutes back (56) still passed, but ten minutes
            // back (50) is refused.
            clock.Now = TestLicense.Now.AddMinutes(50);
            Assert.False(license.CheckAccess(out message));
            Assert.Equal("Windows time moved backward. Correct the date and time to restore access.", message);
            // The backward-time refusal persists across reopening.
            Assert.False(Open(keys, data.Directory, clock).CheckAccess(out message));
            Assert.Equal("Windows time moved backward. Correct the date and time to restore access.", message);

            const string Damaged = "OutNet could not read or save its activation. Apply your product key again.";
            // Overwrites the saved activation file with bytes that can't be read as one.
            File.WriteAllText(Path.Combine(data.Directory, "outnet-license.bin"), "damaged");
            license = Open(keys, data.Directory, clock);
            Assert.False(license.CheckAccess(out message));
            Assert.Equal(Damaged, message);
            // Applying the key again recovers from the damaged state.
            Assert.True(license.Activate(keys.Key(), out message));
            // The right key with VerifiedUtcTicks of zero, saved under the same name, still reads
            // as damaged on reopen.
            new LocalAccounts(data.Directory).Save("outnet-license", new OutNetLicenseState { ProductKey = key, VerifiedUtcTicks = 0 });
            Assert.False(Open(keys, data.Directory, clock).CheckAccess(out message));
            Assert.Equal(Damaged, message);
        }
    }

    /// <summary>
    /// The price list up to "Promotion":; tests append a promotion object or null and the closing
    /// brace.
    /// </summary>
    const string Prices = "{\"PricesUsd\":{\"M03\":29,\"M06\":49,\"Y01\":79,\"Y05\":249,\"Y10\":399,\"P03\":49,\"P06\":89,\"P01\":149,\"P05\":449,\"P10\":699.5},\"Promotion\":";

    [Fact]
    public void PortalPricesShowThePromotionOnItsTermsWhileItRunsAndListPricesBeforeAndAfter()
    {
        LicensePricing pricing = LicensePricing.Parse(Prices + "{\"Name\":\"Winter sale\",\"PercentOff\":12.5,\"StartsUtc\":\"2026-11-01T00:00:00Z\","
            + "\"EndsUtc\":\"2026-12-31T23:59:59Z\",\"TermCodes\":[\"Y01\",\"M03\"]}}");
        DateTimeOffset now = TestLicense.Now, end = new DateTimeOffset(2026, 12, 31, 23, 59, 59, TimeSpan.Zero);
        Assert.False(pricing.InvalidFile);
        // During the sale the banner shows its name, percentage and end to the minute in UTC.
        Assert.Equal("Winter sale · 12.5% off eligible paid terms · ends Dec 31, 2026 at 23:59 UTC", pricing.Banner(now));
        // 12.5% off 79 is 79 × 0.875 = 69.125, shown as 69.13, so the half cent rounds up rather
        // than to even.
        Assert.Equal("USD $69.13 promotion price (list USD $79.00)", pricing.PriceLine(Term("Y01"), now));
        // P10 is not in TermCodes, so its list price 699.5 shows with two decimals.
        Assert.Equal("USD $699.50", pricing.PriceLine(Term("P10"), now));
        Assert.Equal("Free", pricing.PriceLine(Term("T07"), now));
        // One second before StartsUtc and exactly at EndsUtc both fall outside, so the end is
        // exclusive.
        foreach (DateTimeOffset outside in new[] { new DateTimeOffset(2026, 10, 31, 23, 59, 59, TimeSpan.Zero), end })
        {
            Assert.Equal("", pricing.Banner(outside));
            Assert.Equal("USD $79.00", pricing.PriceLine(Term("Y01"), outside));
        }
        Assert.Equal("", LicensePricing.Parse(Prices + "null}").Banner(now));
    }

    [Fact]
    public void MalformedPortalAnswerIsRefusedWithTheConfirmPriceWarningAndBuiltInPrices()
    {
        const string Promotion = "{\"PricesUsd\":{\"Y01\":99999,\"M03\":0.01},\"Promotion\":{\"Name\":\"Sale\",\"PercentOff\":100,\"StartsUtc\":\"2026-11-01T00:00:00Z\",\"EndsUtc\":\"2026-12-31T00:00:00Z\"";
        // Prices of 99999 and 0.01 and 100 percent off are all accepted.
        Assert.False(LicensePricing.Parse(Promotion + "}}").InvalidFile);
        // Each answer breaks one rule: null, non-JSON, a price for T07, an unknown code, three
        // decimals, 0, 100000, a negative price, an empty or 71-character name, 0 or 100.5
        // percent, end equal to start, a start without a UTC offset, T07 as a promotion term.
        string[] answers =
        {
            null, "not json", "{\"PricesUsd\":{\"T07\":1}}", "{\"PricesUsd\":{\"X99\":1}}", "{\"PricesUsd\":{\"Y01\":79.999}}",
            "{\"PricesUsd\":{\"Y01\":0}}", "{\"PricesUsd\":{\"Y01\":100000}}", "{\"PricesUsd\":{\"Y01\":-5}}",
            Promotion.Replace("\"Sale\"", "\"\"") + "}}", Promotion.Replace("\"Sale\"", "\"" + new string('x', 71) + "\"") + "}}",
            Promotion.Replace("100", "0") + "}}", Promotion.Replace("100", "100.5") + "}}", Promotion.Replace("2026-12-31", "2026-11-01") + "}}",
            Promotion.Replace("00:00:00Z\",\"Ends", "00:00:00\",\"Ends") + "}}", Promotion + ",\"TermCodes\":[\"T07\"]}}"
        };
        foreach (string answer in answers)
        {
            LicensePricing pricing = LicensePricing.Parse(answer);
            Assert.True(pricing.InvalidFile, answer);
            Assert.Equal("Confirm current pricing with Jalnorix before paying.", pricing.Banner(TestLicense.Now));
            // The bad answer's prices are discarded, so Y01 falls back to its built-in 79.00.
            Assert.Equal("USD $79.00", pricing.PriceLine(Term("Y01"), TestLicense.Now));
        }
    }

    [Fact]
    public void TermExpiryIsSevenDaysForTheTrialAndTheTermsMonthsForPaidTerms()
    {
        DateTimeOffset issued = new DateTimeOffset(2026, 11, 30, 12, 0, 0, TimeSpan.Zero);
        Assert.Equal(new DateTimeOffset(2026, 12, 7, 12, 0, 0, TimeSpan.Zero), Term("T07").ExpiryFrom(issued));
        // November 30 plus three months would be February 30, so the date clamps to February 28 of
        // non-leap 2027.
        Assert.Equal(new DateTimeOffset(2027, 2, 28, 12, 0, 0, TimeSpan.Zero), Term("M03").ExpiryFrom(issued));
        Assert.Equal(new DateTimeOffset(2027, 11, 30, 12, 0, 0, TimeSpan.Zero), Term("P01").ExpiryFrom(issued));
        Assert.Equal(new DateTimeOffset(2036, 11, 30, 12, 0, 0, TimeSpan.Zero), Term("Y10").ExpiryFrom(issued));
    }
}
