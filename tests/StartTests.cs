/*
 * Holds the message-pump wait used by the UI tests and checks that a window without a licence
 * opens with its licence panel on top and the workspace hidden.
 */
using System;
using System.Windows.Forms;
using Xunit;

public class StartTests
{
    // Pumps the message loop until the condition holds or the time runs out.
    internal static bool Until(Func<bool> condition, int milliseconds = 5000)
    {
        DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);
        // DoEvents lets timers, layout and awaited continuations run on this thread; the condition
        // is read again after the deadline, so a late success still counts.
        while (!condition() && DateTime.UtcNow < end) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
        return condition();
    }

    [Fact]
    public void StartOpensTheMainWindowWithTheLicenceScreenInFront()
    {
        using (TestData data = new TestData())
        using (AccountsWindow window = new AccountsWindow(data.Directory))
        {
            window.Show();
            Control panel = Private.Field<Control>(window, "lockedPanel");
            Control shell = Private.Field<Control>(window, "shell");
            Assert.True(Until(() => window.Visible && panel.Visible && !shell.Visible));
            Assert.Equal("OutNet", window.Text);
            Assert.Same(panel, window.Controls[0]);
            window.Close();
        }
    }
}
