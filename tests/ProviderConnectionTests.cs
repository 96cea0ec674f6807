/*
 * Drives the accounts window through a key check that fails, then asserts that nothing changed: no
 * key is held, nothing is stored under api-openai, and the run button keeps its text and enabled
 * state. ConnectSelectedProvider opens a dialog and waits for the user, so a WinForms timer polls
 * the open forms every 50 ms, fills that dialog and submits it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// An API provider's key check on AI tools ("Validate & save" in the "<Name> API connection" dialog).
public class ProviderConnectionTests
{
    [Fact]
    public void AFailedKeyCheckLeavesTheSavedConnectionInUseAndOutreachAsBefore()
    {
        using (TestData data = new TestData())
        using (AccountsWindow window = TestQueue.Window(data))
        using (Timer timer = new Timer { Interval = 50 })
        {
            Private.Field<Button>(window, "chatNav").PerformClick();
            Private.Field<ComboBox>(window, "providerPicker").SelectedItem = AiProvider.Find("openai");
            Button run = Private.Field<Button>(window, "run");
            // The baseline is read only once the window's background operation has finished.
            Assert.True(StartTests.Until(() => Private.Field<object>(window, "operation") == null));
            Assert.Equal("Copy prompt & open AI", run.Text);
            // The enabled state is recorded rather than asserted, and it has to be the same after
            // the failure.
            bool offered = run.Enabled;

            // The made-up key cannot be checked: the provider's host does not answer it.
            timer.Tick += delegate
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.Text == AiProvider.Find("openai").Name + " API connection");
                if (dialog == null) return;
                // The timer is stopped first so that a later tick cannot fill the dialog a second
                // time.
                timer.Stop();
                Private.All<TextBox>(dialog).Single().Text = "sk-made-up";
                Private.All<Button>(dialog).Single(button => button.Text == "Validate & save").PerformClick();
            };
            timer.Start();
            Task check = (Task)Private.Call(window, "ConnectSelectedProvider");
            // The wait is allowed up to 60 seconds because the check has to reach the network and
            // fail.
            Assert.True(StartTests.Until(() => check.IsCompleted, 60000));
            Assert.Equal(DesktopTheme.Red, Private.Field<Control>(window, "feedback").ForeColor);

            Assert.Null(Private.Field<string>(window, "providerKey"));
            Assert.Null(new LocalAccounts(data.Directory).Read<AiApiConnection>("api-openai"));
            Assert.Equal("Copy prompt & open AI", run.Text);
            Assert.Equal(offered, run.Enabled);
            window.Close();
        }
    }
}
