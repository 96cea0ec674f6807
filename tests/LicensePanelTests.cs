/*
 * Drives LicensePanel the way a user would: typing into its single text box, clicking Activate
 * key, or choosing a term in its single combo box. It then checks the licence state, the labels
 * and how many times licenseChanged fired. Each test builds the licence from TestLicense keys over
 * a fresh directory.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

// The panel is built as the window builds it (AccountsWindow.Startup.cs): licence, licenseChanged, openChatGpt.
// Outside the window, so its one-second licence timer cannot stand in for licenseChanged.
public class LicensePanelTests
{
    /// <summary>
    /// Single fails the test if no button, or more than one, has that caption.
    /// </summary>
    static void Click(Control panel, string text) { Private.All<Button>(panel).Single(button => button.Text == text).PerformClick(); }

    [Fact]
    public void ActivateKeyUnlocksAndCallsLicenseChanged()
    {
        TestLicense keys = new TestLicense();
        using (TestData data = new TestData())
        {
            OutNetLicense license = keys.Create(data.Directory);
            int changed = 0;
            using (LicensePanel panel = new LicensePanel(license, delegate { changed++; }, null))
            {
                Private.All<TextBox>(panel).Single().Text = keys.Key();
                Click(panel, "Activate key");
                string message;
                Assert.True(license.CheckAccess(out message));
                // One successful activation raises licenseChanged exactly once.
                Assert.Equal(1, changed);
            }
        }
    }

    [Fact]
    public void GarbledKeyShowsTheRefusalAndStaysLocked()
    {
        TestLicense keys = new TestLicense();
        using (TestData data = new TestData())
        {
            OutNetLicense license = keys.Create(data.Directory);
            int changed = 0;
            using (LicensePanel panel = new LicensePanel(license, delegate { changed++; }, null))
            {
                // Dropping the first ten characters leaves text that is not a valid key.
                Private.All<TextBox>(panel).Single().Text = keys.Key().Substring(10);
                Click(panel, "Activate key");
                Assert.Contains(Private.All<Label>(panel), label => label.Text == "This is not a valid OutNet product key.");
                string message;
                Assert.False(license.CheckAccess(out message));
                // A refused key must not raise licenseChanged.
                Assert.Equal(0, changed);
            }
        }
    }

    [Fact]
    public void RequestCodeForTheChosenTermReadsBack()
    {
        using (TestData data = new TestData())
        using (LicensePanel panel = new LicensePanel(new TestLicense().Create(data.Directory), delegate { }, null))
        {
            LicenseTerm chosen = LicenseTerm.Offered.Single(term => term.Code == "P01");
            Private.All<ComboBox>(panel).Single().SelectedItem = chosen;
            string device;
            LicenseTerm read;
            // The label's whole text, prefix included, must parse back into this PC's device code
            // and the chosen term.
            Assert.True(LicenseTerm.TryReadRequest(Private.All<Label>(panel).Single(label => label.Text.StartsWith("Request code: ")).Text, out device, out read));
            Assert.Equal(TestLicense.Device, device);
            // Assert.Same checks reference identity, so the parsed term is the very
            // LicenseTerm.Offered entry.
            Assert.Same(chosen, read);
        }
    }
}
