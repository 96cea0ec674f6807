/*
 * Handles the window's AI actions. It opens a provider's chat site either embedded or in the
 * browser, and moves prompts and pasted or copied AI responses between the window and that site.
 * It also runs a provider analysis for a contact and connects a provider API key. The paste and
 * import paths do nothing while `operation` or `pendingSend` is set. Clipboard text goes through
 * WebsiteAiResult.Parse, and non-blank text it cannot parse falls through to the research import
 * dialog. A key is stored only after RefreshAiModels returns inside RunOperation.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

sealed partial class AccountsWindow : Form
{
    async Task ShowChatGptWebsite(string detail)
    {
        // Returns early when the provider cannot be selected; otherwise the chat page and its
        // detail text are shown before choosing where the site opens.
        if (!SelectAiProvider(AiProvider.Find("chatgpt"))) return;
        SelectPage(chatPage);
        pageDetail.Text = detail;
        // For providers that use the external browser, the embedded chat is never revealed.
        if (UsesAiBrowser(ActiveProvider))
        {
            OpenProviderInBrowser(ActiveProvider);
            return;
        }
        RevealEmbeddedChat(chatSite);
        await chatSite.ShowChatWebsite();
    }

    async Task PasteResearchText(string text)
    {
        // Same guard as the other import paths: nothing happens while an operation runs or a send
        // is pending.
        if (operation != null || pendingSend != null) return;
        // Only the dialog message depends on GenerateFromImportedAnalysis; the import call
        // afterwards is the same either way.
        using (var dialog = new SalesInputDialog("Import AI analysis",
            preferences.GenerateFromImportedAnalysis ? "Review the analysis for the current contact. OutNet will save it to Analysis history and start draft and assessment generation."
            : "Review the analysis for the current contact. OutNet will save it to Analysis history so you can generate a draft and assessment when ready.",
            true, "AI analysis"))
        {
            // Prefills the single field only when text is given.
            if (text != null) dialog.SetValues(new[] { text });
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            await ImportResearch(dialog.Value(0));
        }
    }

    async Task PasteWebsiteResult()
    {
        if (operation != null || pendingSend != null) return;
        string draft, analysis, assessment;
        using (var dialog = new SalesInputDialog("Paste AI result",
            "Paste the message draft, analysis, or assessment from your AI tool. Fill only the parts you want to replace.",
            true, "Message draft", "Analysis", "Final assessment"))
        {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            draft = dialog.Value(0); analysis = dialog.Value(1); assessment = dialog.Value(2);
            // Only an analysis with empty draft and assessment is treated as research, for example
            // draft "", analysis "x", assessment "" goes to ImportResearch; any other mix,
            // including all three empty, is applied directly.
            if (draft.Length == 0 && assessment.Length == 0 && analysis.Length > 0)
                await ImportResearch(analysis);
            else ApplyWebsiteResult(draft, analysis, assessment, true, null);
        }
    }

    async Task ImportWebsiteResult()
    {
        if (operation != null || pendingSend != null) return;
        string text;
        // Another process holding the clipboard makes GetText throw ExternalException, which is
        // reported instead of propagating.
        try { text = Clipboard.GetText(TextDataFormat.UnicodeText); }
        catch (System.Runtime.InteropServices.ExternalException)
        {
            MessageBox.Show(this, "The clipboard is busy. Try importing the response again.", "OutNet");
            return;
        }
        // Parse is told the response answers research only when browserResearch is the very object
        // held in currentAnalysisTurn.
        var researchAnswer = browserResearch != null && ReferenceEquals(browserResearch, currentAnalysisTurn);
        var result = WebsiteAiResult.Parse(text, researchAnswer);
        // A parsed result is applied first; blank text gets a hint; other text opens the research
        // import dialog, which repeats the busy guard.
        if (result != null) ApplyWebsiteResult(result.Draft, result.Analysis, result.Assessment, true, null);
        else if (string.IsNullOrWhiteSpace(text)) MessageBox.Show(this, "Copy the AI response from your browser first.", "OutNet");
        else await PasteResearchText(text);
    }

    async Task OpenEmbeddedIfAvailable()
    {
        var provider = ActiveProvider;
        // Skips when this provider's embedded site is already the visible one.
        if (visibleEmbeddedProvider == provider.Id) return;
        var embedded = EmbeddedProviderSite(provider, true);
        // No embedded site means nothing opens here, unlike CopyToActiveAi, which falls back to
        // the browser.
        if (embedded == null) return;
        RevealEmbeddedChat(embedded);
        await embedded.Open();
    }

    async Task CopyToActiveAi()
    {
        var provider = ActiveProvider;
        // Local providers have no website to paste into.
        if (provider.IsLocal) return;
        var prompt = CurrentWebsitePrompt();
        // Stops when the prompt is empty or copying it fails, leaving the page unchanged.
        if (prompt.Length == 0 || !CopyWebsitePrompt(prompt)) return;
        SelectPage(chatPage);
        RefreshAiPage();
        SetWebsitePromptStatus();
        var embedded = EmbeddedProviderSite(provider, false);
        if (embedded == null) { OpenProviderInBrowser(provider); return; }
        RevealEmbeddedChat(embedded);
        await embedded.Open();
    }

    async Task AnalyzeContact(AiProvider provider, ChatModel model, LinkedInConnection contact, string researchKey,
        OutreachProject project, OutreachSetup setup, string prompt, string key, bool search, bool researchContact,
        CancellationToken token)
    {
        ProspectResearchBrief brief = null;
        // Without web research the brief stays null, which the next branch treats as permission to
        // call the provider.
        if (researchContact)
        {
            var all = await ProspectWebResearch.Find(researchKey, contact, token);
            brief = new ProspectResearchBrief(contact, all);
            token.ThrowIfCancellationRequested();
            if (brief.HasIdentityLead) SetFeedback("Public sources found. Assessing the evidence and preparing a draft…", Accent);
        }
        ContactAssessment assessment;
        // The provider is called only when no research ran or the research found an identity lead;
        // otherwise the brief's insufficient assessment is used without any provider call.
        if (brief == null || brief.HasIdentityLead)
            assessment = await ProviderAnalysis.Analyze(provider, key, model, prompt, search, token, brief);
        else assessment = brief.Insufficient("The public results did not reliably match this contact. Check the contact’s name, employer or LinkedIn URL.");
        // Checked again after the provider call so a cancelled run writes nothing.
        token.ThrowIfCancellationRequested();
        // A failed license check discards the results before any view is updated.
        if (!CheckLicenseAccess()) return;
        SetAssessmentText(assessment.Summary);
        evidence.ShowAnalysis(assessment.Analysis, false, null);
        reviewAssessmentSource = null;
        // Failure keeps the editor only when a draft error exists and the editor already has text;
        // with an error and an empty editor it still receives the returned draft.
        bool draftFailed = assessment.DraftError != null && !string.IsNullOrWhiteSpace(draft.Text);
        if (!draftFailed)
            draft.Text = AnalysisPresentation.WindowsText(assessment.Draft);
        SetFeedback(assessment.DraftError == null
            ? provider.Name + " returned an analysis, assessment, and draft. Review before sending."
            : assessment.DraftError + (draftFailed ? " Your earlier draft is unchanged." : ""),
            assessment.DraftError == null ? Green : Muted);
        // The project is passed only when a contact exists and no setup is given, though the turn
        // always records the project Id and setup key.
        SaveAnalysisTurn(contact == null || setup != null ? null : project, new OutreachTurn {
            Prompt = prompt,
            Context = (researchContact ? "Exa web research · " : "") + provider.Name + " · " + model,
            Draft = assessment.Draft, Summary = assessment.Summary, Analysis = assessment.Analysis,
            ContactName = contact?.Name, ProfileUrl = contact?.ProfileUrl,
            ProjectId = project?.Id, GuidedPeriodStart = setup?.SessionKey
        });
        // A draft counts as ready only without a draft error and while the user is not on the
        // analysis page.
        draftReady = selectedPage != analysisPage && assessment.DraftError == null;
        UpdateNavigation();
    }

    async Task ConnectSelectedProvider()
    {
        var provider = ActiveProvider;
        // Only API-capable providers, and never while another operation runs.
        if (!provider.HasApi || operation != null) return;
        var gemini = provider.Id == "gemini";
        // The saved key enables Disconnect and replaces blank input on save.
        var existing = savedProviderConnection?.Key;

        using (var dialog = new Form
        {
            Text = provider.Name + " API connection",
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(610, 255),
            MinimumSize = new Size(530, 290),
            Font = DesktopTheme.Body,
            BackColor = DesktopTheme.Surface,
            ShowInTaskbar = false,
            Padding = new Padding(16)
        })
        {
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
            var input = new TextBox { Dock = DockStyle.Top, UseSystemPasswordChar = true,
                AccessibleName = "API key", MaxLength = 1024 };
            // For Gemini the box confirms billing and starts checked when a key is held; for other
            // providers it turns on web search.
            var option = new CheckBox { Dock = DockStyle.Fill,
                Text = gemini ? "My Gemini API key belongs to a project with active billing"
                    : "Use provider web search (may incur provider charges)",
                Checked = gemini ? providerKey != null : providerSearch,
                ForeColor = DesktopTheme.Ink };
            var save = DesktopTheme.Button("Validate & save", true);
            var disconnect = DesktopTheme.Button("Disconnect");
            var open = DesktopTheme.Button("Open API key page");
            var cancel = DesktopTheme.Button("Cancel");
            // Disconnect closes with Abort and Save with OK, which the code after ShowDialog
            // branches on.
            save.DialogResult = DialogResult.OK; disconnect.DialogResult = DialogResult.Abort;
            disconnect.Enabled = existing != null;
            // For Gemini, Save stays disabled until billing is confirmed; other providers can
            // always save.
            save.Enabled = !gemini || option.Checked;
            option.CheckedChanged += (sender, e) => save.Enabled = !gemini || option.Checked;
            if (gemini) input.TextChanged += (sender, e) => save.Enabled = option.Checked;
            cancel.DialogResult = DialogResult.Cancel; dialog.CancelButton = cancel;
            // Failures to open the key page are ignored.
            open.Click += (sender, e) => { try { Process.Start(provider.KeyPage); } catch {} };
            // The label row takes the remaining height; input, option and buttons get fixed rows.
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 43));
            layout.Controls.Add(DesktopTheme.Label("Enter your own " + provider.Name + " API key. Website sign-in and API access are separate. "
                + (gemini ? "Use billed Gemini for prospect and campaign information. " : "")
                + (existing == null ? "" : "Leave the key empty to keep your saved key."),
                DesktopTheme.Body, DesktopTheme.Ink), 0, 0);
            layout.Controls.Add(input, 0, 1); layout.Controls.Add(option, 0, 2);
            layout.Controls.Add(Flow(save, disconnect, open, cancel), 0, 3);
            dialog.Controls.Add(layout);
            var result = dialog.ShowDialog(this);
            // The license is rechecked after the modal closes, before anything is changed.
            if (!CheckLicenseAccess()) return;
            if (result == DialogResult.Abort)
            {
                // On failure the stored connection and in-memory state are left as they were.
                try { store.Forget("api-" + provider.Id); }
                catch (Exception exception) when (IsOperationError(exception))
                { SetFeedback("Windows could not remove the API connection.", Red); return; }
                // After removal the connection is reread, verification dropped and the model list
                // cleared.
                ReadProviderConnection(); verifiedProviders.Remove(provider.Id);
                models.Items.Clear(); RefreshAiPage(); UpdateControls(); return;
            }
            // Gemini without billing confirmation returns even on OK.
            if (result != DialogResult.OK || (gemini && !option.Checked)) return;
            var candidate = input.Text.Trim();
            // Blank input reuses the saved key; with none saved, the check below reports an error.
            if (candidate.Length == 0) candidate = existing;
            SelectPage(analysisPage);
            if (string.IsNullOrEmpty(candidate)) { SetFeedback("Enter an API key to connect " + provider.Name + ".", Red); return; }
            // providerKey and providerSearch are set before RefreshAiModels; the connection is
            // saved and marked verified only once that refresh returns.
            await RunOperation("Checking " + provider.Name + " model access…", TimeSpan.FromSeconds(50),
                async token => {
                    if (!CheckLicenseAccess()) return;
                    // Web search is always off for Gemini, whatever the box shows.
                    providerKey = candidate; providerSearch = option.Checked && !gemini;
                    await RefreshAiModels(provider, candidate, false, token);
                    if (!CheckLicenseAccess()) return;
                    // BillingConfirmed is true only for Gemini with the box checked.
                    store.Save("api-" + provider.Id, new AiApiConnection { Key = candidate, BillingConfirmed = gemini && option.Checked, WebSearch = providerSearch }); verifiedProviders.Add(provider.Id);
                    ReadProviderConnection(); UpdateControls();
                });
        }
    }
}
