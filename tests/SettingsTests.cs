/*
 * Checks that saving the settings dialog changes the theme and effort, persists both, and repaints
 * the window. A timer runs inside the dialog's modal loop while OpenSettings is invoked by
 * reflection. Once the dialog appears, the timer sets its theme and effort boxes and clicks the
 * accept button. The test then checks the shared current theme, the window's background, the
 * preferences reloaded from the data folder, and that re-applying the first palette recolours
 * accent-coloured feedback. The finally block restores the first palette because the current theme
 * is static state that later tests also see.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class SettingsTests
{
    [Fact]
    public void SettingsSavesThemeAndEffortAndRepaintsTheWindow()
    {
        using (TestData data = new TestData())
        using (AccountsWindow window = new AccountsWindow(data.Directory, new TestLicense().Licensed(data.Directory)))
        using (Timer timer = new Timer { Interval = 50 })
        {
            AppearancePalette midnight = DesktopTheme.Find("midnight");
            Exception failure = null;
            // The timer runs inside the dialog's modal loop: it picks a theme and an effort as a
            // user would, then presses "Save settings".
            timer.Tick += delegate
            {
                SettingsDialog dialog = Application.OpenForms.OfType<SettingsDialog>().FirstOrDefault();
                if (dialog == null) return;
                // Stopping first keeps the tick from firing again while the dialog is filled and
                // closed; a tick that finds no dialog yet simply waits for the next one.
                timer.Stop();
                try
                {
                    Private.Field<ComboBox>(dialog, "theme").SelectedItem = midnight;
                    ComboBox effort = Private.Field<ComboBox>(dialog, "effort");
                    effort.SelectedItem = AccountsWindow.EffortLabel("high");
                    Assert.Equal("Save settings", ((Button)dialog.AcceptButton).Text);
                    dialog.AcceptButton.PerformClick();
                }
                catch (Exception error) { failure = error; dialog.DialogResult = DialogResult.Cancel; }
            };
            timer.Start();
            try
            {
                Task settings = (Task)Private.Call(window, "OpenSettings");
                // On a failure the tick cancels the dialog and keeps the exception, which is
                // rethrown here so the test reports the original error.
                if (failure != null) throw failure;
                Assert.True(StartTests.Until(() => settings.IsCompleted));
                Assert.Null(settings.Exception);

                Assert.Same(midnight, DesktopTheme.Current);
                Assert.Equal(midnight.Canvas, window.BackColor);
                AppPreferences saved = AppPreferences.Load(new LocalAccounts(data.Directory));
                Assert.Equal("midnight", saved.Theme);
                Assert.Equal("high", saved.Effort);

                // Text in the dark theme's accent colour takes the light theme's accent when the theme changes back.
                Private.Call(window, "SetFeedback", "Analysis delivered.", midnight.AccentText);
                DesktopTheme.Apply(DesktopTheme.Palettes[0], window);
                Assert.Equal(DesktopTheme.Palettes[0].AccentText, Private.Field<Control>(window, "feedback").ForeColor);
            }
            finally { DesktopTheme.Apply(DesktopTheme.Palettes[0]); }
        }
    }
}
