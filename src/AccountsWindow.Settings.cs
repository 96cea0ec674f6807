/*
 * Connects the accounts window's buttons to async actions and runs the settings flow. Most click
 * handlers only await one action, and the page buttons select a page before opening it.
 * OpenSettings refuses while a request is running, then shows the settings dialog and saves its
 * selection. After that it reapplies appearance, the browser preference, the provider connection
 * and the model choice, and reopens the current page only when something relevant changed.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed partial class AccountsWindow : Form
{
    private async void SettingsButton_Click(object sender, EventArgs e)
    {
        await OpenSettings();
    }

    private async void AnalysisButton_Click(object sender, EventArgs e)
    {
        SelectPage(analysisPage);
        await OpenSelectedPage();
    }

    private async void AiButton_Click(object sender, EventArgs e)
    {
        SelectPage(chatPage);
        await OpenSelectedPage();
    }

    // A pending LinkedIn handoff takes priority over simply showing the page.
    private async void LinkedInButton_Click(object sender, EventArgs e)
    {
        // When pendingSend is set, the button opens that send and the LinkedIn page is not
        // selected.
        if (pendingSend != null)
        {
            await OpenPendingSend();
            return;
        }

        SelectPage(linkedInPage);
        await OpenSelectedPage();
    }

    private async Task OpenSettings()
    {
        // A non-null operation means a request is still running, so settings stay unchanged until
        // it ends or is cancelled.
        if (operation != null)
        {
            SetFeedback("Wait for the current request or cancel it before changing settings.", Muted);
            return;
        }

        // Only a built-in provider passes its loaded model list to the dialog; other providers
        // pass an empty array.
        var builtInModels = ActiveProvider.BuiltIn
            ? models.Items.Cast<ChatModel>().ToArray()
            : new ChatModel[0];
        var previousModel = preferences.Model;
        var previousProvider = ActiveProvider;
        bool openAi;

        using (var dialog = new SettingsDialog(preferences, builtInModels, reviewView.WordFolder,
            ChooseWordFolder, SelectedWordFolder, OpenDataFolder))
        {
            var result = dialog.ShowDialog(this);
            // Because && binds tighter than ||, CheckLicenseAccess runs only when the result is OK
            // or Yes. Any other result, or a failed license check, returns without saving.
            if (result != DialogResult.OK && result != DialogResult.Yes || !CheckLicenseAccess())
                return;

            openAi = result == DialogResult.Yes;
            // If saving fails, the method returns before any appearance, provider or page change
            // is applied.
            if (!SavePreferences(dialog.Selection))
            {
                MessageBox.Show(this, "Windows could not save your settings. Try again.", "OutNet",
                    MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
        }

        ApplyAppearance();
        linkedInSite.ApplyBrowserPreference(preferences.LinkedInInBrowser);

        // A different provider object means the old connection and model list no longer apply, so
        // both are reset.
        if (!ReferenceEquals(ActiveProvider, previousProvider))
        {
            visibleEmbeddedProvider = null;
            ReadProviderConnection();
            models.Items.Clear();
        }

        providerPicker.SelectedItem = ActiveProvider;
        RefreshAiPage();

        var availableModels = models.Items.Cast<ChatModel>().ToArray();
        // FindIndex returns -1 when no item matches IsSelectedModel, and Math.Max turns that into
        // 0, so the first model is selected.
        if (ActiveProvider.BuiltIn && availableModels.Length > 0 && previousModel != preferences.Model)
            models.SelectedIndex = Math.Max(0, Array.FindIndex(availableModels, IsSelectedModel));

        UpdateEffortMenu();
        UpdateControls();

        // A Yes result also moves to the chat page and clears visibleEmbeddedProvider before the
        // page is reopened.
        if (openAi)
        {
            visibleEmbeddedProvider = null;
            SelectPage(chatPage);
        }

        // The analysis page keeps its state when nothing relevant changed.
        if (openAi || selectedPage != analysisPage || !ReferenceEquals(ActiveProvider, previousProvider))
            await OpenSelectedPage();
    }

    private async void ConnectButton_Click(object sender, EventArgs e)
    {
        await Connect();
    }

    private async void RefreshModelsButton_Click(object sender, EventArgs e)
    {
        await LoadModels();
    }

    private async void RunAnalysisButton_Click(object sender, EventArgs e)
    {
        await RunOutreachAnalysis(false);
    }

    private async void ChooseProjectButton_Click(object sender, EventArgs e)
    {
        await ChooseProject();
    }

    private async void WebsiteChatButton_Click(object sender, EventArgs e)
    {
        await StartWebsiteChat();
    }

    private async void CopyToAiButton_Click(object sender, EventArgs e)
    {
        await CopyToActiveAi();
    }

    private async void PasteAiResultButton_Click(object sender, EventArgs e)
    {
        await PasteWebsiteResult();
    }

    private async void ImportResponseButton_Click(object sender, EventArgs e)
    {
        await ImportWebsiteResult();
    }

    private async void PasteResearchButton_Click(object sender, EventArgs e)
    {
        await PasteResearchText(null);
    }

    private async void GenerateFromResearchButton_Click(object sender, EventArgs e)
    {
        await GenerateFromResearch();
    }
}
