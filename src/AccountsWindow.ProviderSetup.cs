/*
 * Lets the accounts window switch the active AI provider, run the setup step that fits each kind
 * of provider, and connect or remove an Exa key for public web research. ChangeProvider puts the
 * picker back on ActiveProvider when a choice is refused. ConfigureProvider picks one path by
 * provider kind. ConfigureWebResearch turns the dialog result into disconnect, cancel or connect,
 * and saves a key only after a test search succeeds. After each await, the code checks closing and
 * selectedPage again, because the window may have closed or changed page in the meantime.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.VisualBasic;

using HorizontalAlignment = System.Windows.Forms.HorizontalAlignment;

internal sealed partial class AccountsWindow : Form {
    private async Task ChangeProvider(ComboBox picker) {
        var provider = picker.SelectedItem as AiProvider;
        // Choosing the provider that is already active does nothing.
        if (provider == null || provider == ActiveProvider) return;
        // Only the outreach picker has this extra check. The other picker relies on
        // SelectAiProvider alone.
        if (ReferenceEquals(picker, outreachProviderPicker) &&
            !CanSelectForOutreach(provider)) {
            // Puts the selection back, so the picker never shows a provider that was not applied.
            picker.SelectedItem = ActiveProvider;
            SetFeedback(provider.Name + " is unavailable for built-in analysis. Open AI tools to check the connection.", Muted);
            return; }
        if (!SelectAiProvider(provider)) {
            picker.SelectedItem = ActiveProvider;
            return; }
        // The chat page is rebuilt for the new provider. Any other page only needs its model list
        // reloaded.
        if (ReferenceEquals(selectedPage, chatPage)) await OpenSelectedPage();
        else await LoadModels();
    }

    private async Task ConfigureProvider() {
        var provider = ActiveProvider;
        // Built-in providers connect through browser authorization when a plan connection is
        // available. This path returns even if that authorization fails.
        if (provider.BuiltIn && OAuth.PlanConnectionAvailable) {
            pageDetail.Text = "Complete ChatGPT authorization in your default browser.";
            await Connect();
            if (!closing && ReferenceEquals(selectedPage, chatPage)) {
                RefreshAiPage();
                // When the provider still cannot serve outreach, the page shows whatever message
                // Connect left in feedback.
                pageDetail.Text = CanSelectForOutreach(provider)
                    ? "ChatGPT is connected to Outreach. The embedded website keeps its own sign-in."
                    : feedback.Text; }
            return; }
        if (provider.IsLocal) {
            await LoadModels();
            // This also requires the provider to still be active, since the user may switch
            // providers while models load.
            if (!closing && ReferenceEquals(selectedPage, chatPage) && ReferenceEquals(provider, ActiveProvider))
                pageDetail.Text = feedback.Text;
            return; }
        // Gemini only opens its key page in the browser. Providers matching none of these branches
        // get no setup at all.
        if (provider.Id == "gemini") {
            OpenProviderInBrowser(provider, provider.KeyPage);
            return; }
        if (provider.HasApi) await ConnectSelectedProvider();
    }

    private async Task ConfigureWebResearch() {
        // A non-null operation means another task is still running, so the dialog is not shown.
        if (operation != null || !CheckLicenseAccess()) return;
        const string exaKeyPage = "https://dashboard.exa.ai/api-keys";
        using (var dialog = new Form {Text = "Public web research with Exa",
            StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(630, 242),
            MinimumSize = new Size(565, 275), Font = DesktopTheme.Body,
            BackColor = DesktopTheme.Surface, ShowInTaskbar = false, Padding = new Padding(16)}) {
            var layout = new TableLayoutPanel {Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3};
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            var key = new TextBox {Dock = DockStyle.Top, UseSystemPasswordChar = true,
                AccessibleName = "Exa API key", MaxLength = 256};
            var connect = DesktopTheme.Button("Connect & save", true);
            var open = DesktopTheme.Button("Get an Exa key", false);
            var disconnect = DesktopTheme.Button("Disconnect", false);
            var cancel = DesktopTheme.Button("Cancel", false);
            connect.DialogResult = DialogResult.OK;
            disconnect.DialogResult = DialogResult.Abort;
            // Disconnect can only be pressed while a key is saved.
            disconnect.Enabled = webResearchKey != null;
            cancel.DialogResult = DialogResult.Cancel;
            dialog.CancelButton = cancel;
            dialog.AcceptButton = connect;
            open.Click += delegate {
                try { OAuth.OpenBrowser(exaKeyPage); }
                catch (Win32Exception) { MessageBox.Show(dialog, "Windows could not open Exa.", "MeldaTor"); }
            };
            layout.Controls.Add(DesktopTheme.Label("Connect your own Exa key to enable public web search with Ollama. Exa receives the contact’s name, public LinkedIn URL and employer, when available. Your notes, campaign rules and drafts stay with the local model. Exa applies its own privacy policy and credit limits. Connecting runs one test search without contact data." + (webResearchKey == null ? "" : " Leave the key empty to keep your saved connection."), DesktopTheme.Body, DesktopTheme.Ink), 0, 0);
            layout.Controls.Add(key, 0, 1);
            layout.Controls.Add(Flow(connect, open, disconnect, cancel), 0, 2);
            dialog.Controls.Add(layout);
            var choice = dialog.ShowDialog(this);
            // The license is checked again because the modal dialog may have been open for a long
            // time.
            if (!CheckLicenseAccess()) return;
            if (choice == DialogResult.Abort) {
                // The stored key is removed first. The in-memory key is cleared only if that
                // removal succeeded.
                try { store.Forget(ProspectWebResearch.KeyStore); }
                catch (Exception error) when (IsOperationError(error)) {
                    MessageBox.Show(this, "Windows could not remove the Exa key.", Text); return; }
                webResearchKey = null; RefreshAiPage(); UpdateControls(); return; }
            if (choice != DialogResult.OK) return;
            var candidate = key.Text.Trim();
            // A blank field reuses the saved key. So pressing Connect with an empty box tests the
            // existing connection again.
            if (candidate.Length == 0) candidate = webResearchKey;
            // The anchors \A and \z make the whole key consist of letters, digits, underscores or
            // hyphens. A trailing newline is rejected too.
            if (candidate == null || !Regex.IsMatch(candidate, @"\A[A-Za-z0-9_-]+\z")) {
                MessageBox.Show(this, "Enter a valid Exa API key.", Text); return; }
            await RunOperation("Checking the Exa web research connection…", TimeSpan.FromSeconds(50), async token => {
                await ProspectWebResearch.Validate(candidate, token);
                // Nothing is saved if the operation was cancelled after validation finished.
                token.ThrowIfCancellationRequested();
                if (!CheckLicenseAccess()) return;
                // The key is persisted before the in-memory copy is updated, so a failed save
                // leaves the previous state in place.
                store.Save(ProspectWebResearch.KeyStore,
                    new AiApiConnection {Key = candidate});
                webResearchKey = candidate;
                SetFeedback("Exa connected. Outreach will now search public sources for each contact.", Green);
            });
            if (!closing && ReferenceEquals(selectedPage, chatPage)) pageDetail.Text = feedback.Text;
        }
    }
}
