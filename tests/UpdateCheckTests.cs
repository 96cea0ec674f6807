/*
 * Tests the update check at three levels: parsing the release feed and deciding whether a version
 * is newer, which release kinds each licence kind may receive, and the Settings button that runs
 * the check before opening the dialog. The window test swaps the release client's static
 * HttpClient for a TestReply, so the feed body can change between clicks. It reads each message
 * box's text through a private field.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// The Settings button's update check: the release feed, the licence's update rights, then Settings.
public class UpdateCheckTests
{
    [Fact]
    public void ReleaseFeedRefusesAMalformedVersionAndCountsOnly22xAbove2234AsNewer()
    {
        Assert.Equal("2.2.40", ReleaseUpdates.Parse("{\"BugFix\":\"\",\"Feature\":\"2.2.40\"}").Feature);
        // Each of these feeds must be rejected: a non-numeric part, a four-part version, a version
        // outside 2.2, JSON cut short, and a null document.
        foreach (string feed in new[] { "{\"BugFix\":\"2.2.x\"}", "{\"Feature\":\"2.2.35.1\"}", "{\"BugFix\":\"3.0.0\"}", "[1,2", "null" })
            Assert.Throws<InvalidDataException>(() => ReleaseUpdates.Parse(feed));
        Assert.Equal(new Version(2, 2, 35), ReleaseUpdates.NewerVersion("2.2.35"));
        Assert.Null(ReleaseUpdates.NewerVersion("2.2.34"));
        Assert.Null(ReleaseUpdates.NewerVersion("2.3.0"));
        Assert.Null(ReleaseUpdates.NewerVersion(""));
    }

    [Fact]
    public void TrialAndStandardLicencesGetBugFixReleasesOnlyAndPaidProGetsBoth()
    {
        TestLicense keys = new TestLicense();
        foreach (string kind in new[] { "trial", "standard", "paid" })
            using (TestData data = new TestData())
            {
                OutNetLicense license = keys.Create(data.Directory);
                // Before activation every kind is refused. After activation, bug-fix access
                // (false) holds for every kind, and feature access (true) holds only for paid.
                Assert.False(license.CheckUpdateAccess(false));
                string message;
                Assert.True(license.Activate(keys.Key(kind), out message), message);
                Assert.True(license.CheckUpdateAccess(false));
                Assert.Equal(kind == "paid", license.CheckUpdateAccess(true));
            }
    }

    // Clicks Settings; a timer notes the message shown and closes it, then cancels Settings once it opens.
    static string ClickSettings(AccountsWindow window)
    {
        string message = null;
        bool settingsOpened = false;
        using (Timer timer = new Timer { Interval = 50 })
        {
            timer.Tick += delegate
            {
                // Another open form is either the settings dialog, which ends the wait, or a
                // message box. A message box has its text kept and is closed with OK, so the click
                // handler can go on to Settings.
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form != window);
                if (dialog is SettingsDialog) { settingsOpened = true; dialog.DialogResult = DialogResult.Cancel; }
                else if (dialog != null) { message = Private.Field<string>(dialog, "msgbox_text"); dialog.DialogResult = DialogResult.OK; }
            };
            timer.Start();
            Private.All<Button>(window).Single(button => button.Text == "Settings").PerformClick();
            Assert.True(StartTests.Until(() => settingsOpened, 20000));
        }
        return message;
    }

    [Fact]
    public void SettingsOffersTheNewestAllowedReleaseOrSaysTheFeedFailedThenOpensSettings()
    {
        using (TestData data = new TestData())
        using (AccountsWindow window = TestQueue.Window(data))
        {
            // The release host cannot be reached from here.
            Assert.Equal("OutNet could not check for updates. Check your connection and try again.", ClickSettings(window));
            TestReply feed = new TestReply("{\"BugFix\":\"2.2.41\",\"Feature\":\"2.2.40\"}");
            Assert.Null(feed.Serve(typeof(ReleaseUpdates), "Client", () =>
            {
                // Bug-fix 2.2.41 is offered ahead of feature 2.2.40. When bug-fix drops to 2.2.34,
                // the feature release is offered. With no feature release and an old bug-fix, no
                // message appears, so ClickSettings returns null for the outer assertion.
                Assert.Equal("OutNet 2.2.41 is available. Download it from " + LicensePricing.Portal + ".", ClickSettings(window));
                feed.Body = "{\"BugFix\":\"2.2.34\",\"Feature\":\"2.2.40\"}";
                Assert.Equal("OutNet 2.2.40 is available. Download it from " + LicensePricing.Portal + ".", ClickSettings(window));
                feed.Body = "{\"BugFix\":\"2.2.34\",\"Feature\":\"\"}";
                return ClickSettings(window);
            }));
            window.Close();
        }
    }
}
