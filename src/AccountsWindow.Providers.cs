/*
 * Handles AI provider choice, the AI tools page, provider analysis runs, importing replies copied
 * from website chats, and saving per-contact workspace edits. Switching provider saves the
 * preference, reloads the saved API connection and redraws the page, which picks between an
 * embedded chat site and the browser handoff panel. Website replies go through ApplyWebsiteResult,
 * which fills the draft, evidence and assessment and records an analysis turn. Edits are marked
 * dirty and written by FlushWorkspace under a SHA-256 key built from the project and contact.
 * OnTimer ties all of this to license state, opening and restoring the workspace the first time
 * access is active and flushing it when access is lost.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed partial class AccountsWindow : Form {
    /// <summary>
    /// Returns true when the provider is already active or the switch succeeded, and false while an
    /// operation runs or the save fails. The change is made on a copy of the preferences, and on
    /// failure the method returns before touching any view state.
    /// </summary>
    bool SelectAiProvider(AiProvider provider) {
        if (provider == ActiveProvider) return true;
        if (operation != null) return false;
        var updated = preferences.Copy();
        updated.AiProvider = provider.Id;
        if (!SavePreferences(updated)) {
            MessageBox.Show(this, "Windows could not save the AI provider.", "OutNet");
            return false;
        }
        // Clearing the embedded provider makes RefreshAiPage show the browser handoff instead of
        // an earlier provider's chat. The model list is emptied so no model from the previous
        // provider stays selectable.
        visibleEmbeddedProvider = null;
        providerPicker.SelectedItem = provider;
        ReadProviderConnection();
        models.Items.Clear();
        RefreshAiPage();
        UpdateControls();
        return true;
    }
    void RefreshAiPage() {
        var provider = ActiveProvider;
        providerPicker.SelectedItem = provider;
        outreachProviderPicker.SelectedItem = provider;
        // Embedded only after RevealEmbeddedChat stored this provider's Id. Otherwise the handoff
        // panel is shown in front, and at most the extra site keyed by this provider's Id is
        // visible.
        var embedded = visibleEmbeddedProvider == provider.Id;
        chatSite.Visible = embedded && provider.UsesChatGptWebsite;
        browserHandoff.Visible = !embedded;
        if (!embedded) browserHandoff.BringToFront();
        foreach (var site in extraSites) site.Value.Visible = embedded && site.Key == provider.Id;
        if (selectedPage == chatPage) pageTitle.Text = provider.Name;
        UpdateAiConnectionActions();
    }
    void UpdateAiConnectionActions() {
        // nativeApi is true for a provider with an API that is neither connected nor waiting for
        // key setup. In that case the API connection button is hidden. When needsKey is true, the
        // website button is hidden and the Gemini chat button is shown instead.
        var provider = ActiveProvider; var connected = CanSelectForOutreach(provider);
        var needsKey = provider.NeedsKeySetup(connected); var nativeApi = provider.HasApi && !connected && !needsKey;
        // && binds tighter than ||, so local providers always show this button. Other providers
        // show it only while not connected, and only when they are built-in with plan connection
        // available or have an API.
        connectProvider.Visible = provider.IsLocal || !connected && ((provider.BuiltIn && OAuth.PlanConnectionAvailable) || provider.HasApi);
        // Checked in order: local, then built-in, then key setup needed, then a generic "Connect
        // to" plus the provider name.
        connectProvider.Text = provider.IsLocal ? "Load local models" :
            provider.BuiltIn ? "Connect to ChatGPT" : needsKey ? "Get API key" : "Connect to " + provider.Name;
        openProvider.Visible = !needsKey;
        openProvider.Text = provider.IsLocal ? "Get Ollama" : provider.BuiltIn ? "Sign in to ChatGPT" : "Open website";
        providerConnection.Visible = provider.HasApi && !nativeApi;
        webResearchConnection.Visible = provider.IsLocal;
        webResearchConnection.Enabled = operation == null;
        webResearchConnection.Text = webResearchKey == null
            ? "Set up web research…" : "Web research settings…";
        openGeminiChat.Visible = needsKey;
        providerStatus.Text = ProviderGuidance(provider, connected)
            + (provider.IsLocal
                ? webResearchKey == null
                    ? " Set up web research to assess contacts."
                    : " Exa web research is connected."
                : "");
        browserHandoff.Text = provider.IsLocal
            ? "For a contact, OutNet searches public sources with Exa, then the downloaded model assesses the evidence and drafts on this PC. The work runs in the background."
            : provider.SupportsEmbeddedChat ? "" : "Gemini web chat opens in your browser.";
    }
    /// <summary>
    /// The checks run in this order, so a built-in provider without plan connection gets the web
    /// chat text even if it is connected. Any provider not matched above, whatever its Id, falls
    /// through to the last message.
    /// </summary>
    static string ProviderGuidance(AiProvider provider, bool connected) {
        if (provider.BuiltIn && !OAuth.PlanConnectionAvailable) return "Use ChatGPT web chat. Submit your prompt, copy the reply, and import it into Outreach.";
        if (provider.BuiltIn) return (connected ? "Connected. Choose a model in Outreach and run analysis." : "Choose Connect to ChatGPT and approve Outreach access in your browser.") + " Web chat has its own sign-in.";
        if (provider.Id == "openai") {
            if (!connected) return provider.OutreachSetupHelp;
            return "Connected. Choose a model in Outreach and run analysis.";
        }
        if (provider.IsLocal) {
            if (!connected) return provider.OutreachSetupHelp;
            return "Local models ready. Choose a model in Outreach and run analysis.";
        }
        if (provider.Id == "claude") return (connected ? "Connected. Choose a model in Outreach and run analysis." : "Choose Connect to Claude to create or enter an API key.") + " Web chat has its own sign-in.";
        if (provider.Id == "gemini") return (connected ? "Connected. Choose a model in Outreach and run analysis." : "Use a Gemini API key from a project with active billing and validate it under API connection.") + " Gemini web chat uses your browser.";
        return "Sign in to Copilot Chat with your work or school account. Submit your prompt, copy the reply, and import it into Outreach.";
    }
    /// <summary>
    /// Key, search flag and saved connection are reset first, so a provider with no API or no saved
    /// entry leaves them null and false. For "gemini" the key is used only once BillingConfirmed is
    /// set, and web search stays off. Errors accepted by IsOperationError are swallowed and leave
    /// the reset values; other errors are rethrown.
    /// </summary>
    void ReadProviderConnection() {
        providerKey = null; providerSearch = false; savedProviderConnection = null;
        if (!ActiveProvider.HasApi) return;
        try {
            savedProviderConnection = store.Read<AiApiConnection>("api-" + ActiveProvider.Id);
            if (savedProviderConnection == null) return;
            var gated = ActiveProvider.Id == "gemini";
            if (!gated || savedProviderConnection.BillingConfirmed) providerKey = savedProviderConnection.Key;
            providerSearch = !gated && savedProviderConnection.WebSearch;
        } catch (Exception ex) { if (!IsOperationError(ex)) throw; }
    }
    /// <summary>
    /// Returns a finished task without running when the provider isn't selectable or configured, no
    /// model is selected, the prompt is blank, or replacing the draft is declined. A local provider
    /// with a contact but no Exa key opens web research setup on a manual run. On an automatic run
    /// it shows red feedback instead.
    /// </summary>
    Task RunProviderAnalysis(bool automatic) {
        if (!CanSelectForOutreach(ActiveProvider) || !ProviderConfigured) return Task.FromResult(0);
        var provider = ActiveProvider; var modelValue = models.SelectedItem as ChatModel;
        if (modelValue == null) return Task.FromResult(0);
        var contact = currentReview == null ? null : currentReview.Contact;
        var researchKey = webResearchKey;
        if (provider.IsLocal && contact != null && researchKey == null) {
            if (!automatic) return ConfigureWebResearch();
            SetFeedback("Connect Exa in AI tools → Ollama (local) → Set up web research to assess this contact.", Red);
            return Task.FromResult(0);
        }
        // The user is asked before the run starts, even though the draft is replaced only when the
        // analysis finishes.
        if (preferences.ConfirmDraftReplacement && draft.TextLength > 0 && MessageBox.Show(this, "Replace the current draft when the new analysis finishes?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return Task.FromResult(0);
        var project = ActiveProject; var setup = guidedContact ? reviewView.Setup : null;
        var prompt = notes.Text;
        if (string.IsNullOrWhiteSpace(prompt)) {
            return Task.FromResult(0);
        }
        // Fields are copied into locals so the async body uses the values from the moment the run
        // started. The time span passed is 8 minutes for local providers and 3 for others.
        var key = providerKey; var search = providerSearch; var researchContact = provider.IsLocal && contact != null;
        return RunOperation(researchContact ? "Searching public sources for the contact and company…" : "Waiting for " + provider.Name + " · " + modelValue + "…", TimeSpan.FromMinutes(provider.IsLocal ? 8 : 3), async token => {
            await AnalyzeContact(provider, modelValue, contact, researchKey, project, setup, prompt, key, search, researchContact, token);
        });
    }
    async Task OpenEmbeddedChat() {
        if (ActiveProvider.UsesChatGptWebsite) await chatSite.ShowChatWebsite();
        RevealEmbeddedChat(chatSite);
    }
    /// <summary>
    /// Setting visibleEmbeddedProvider before RefreshAiPage makes the page treat this provider as
    /// embedded, so the site shows and the handoff hides.
    /// </summary>
    void RevealEmbeddedChat(SiteView site) {
        visibleEmbeddedProvider = ActiveProvider.Id;
        RefreshAiPage();
        site.BringToFront();
    }
    /// <summary>
    /// Returns null when the provider has no embedded chat, or when it is called outside AI tools
    /// and UsesAiBrowser is true. ChatGPT reuses chatSite. Any other provider gets one SiteView per
    /// Id, created on first use with its own data folder and cached in extraSites.
    /// </summary>
    SiteView EmbeddedProviderSite(AiProvider provider, bool insideAiTools = false) {
        if (!provider.SupportsEmbeddedChat || !insideAiTools && UsesAiBrowser(provider)) return null;
        if (provider.UsesChatGptWebsite) { chatSite.ApplyBrowserPreference(false); return chatSite; }
        SiteView site;
        if (!extraSites.TryGetValue(provider.Id, out site)) {
            site = new SiteView(provider.Url, Path.Combine(dataDirectory, provider.Id + " Web"), false, null, true);
            extraSites.Add(provider.Id, site); providerSiteHost.Controls.Add(site);
        }
        site.ApplyBrowserPreference(false);
        return site;
    }
    void SetWebsitePromptStatus() {
        pageDetail.Text = "Paste and submit the prompt. " + ReplyImportInstruction();
    }
    /// <summary>
    /// With no handoff the user imports by hand. A handoff that watches the clipboard imports on
    /// Copy, and any other handoff relies on the keyboard shortcut.
    /// </summary>
    string ReplyImportInstruction() {
        if (replyHandoff == null) return "Copy the full reply and choose Import copied response.";
        if (replyHandoff.WatchesClipboard) return "Click Copy on the full reply to import it automatically.";
        return "Copy the full reply, then press Ctrl+Shift+F9 to import it.";
    }
    async Task ImportCopiedResponse() {
        if (!Clipboard.ContainsText()) {
            MessageBox.Show(this, "Clipboard does not contain text. Copy ChatGPT's response, then choose Import copied response.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        await PasteResearchText(Clipboard.GetText());
    }
    /// <summary>
    /// All three strings are read with .Length, so they must not be null, and three empty strings
    /// make the call a no-op. The 24000-character limit applies to message and assessment only. The
    /// confirmation and license check come before ClearReplyHandoff, so a declined or blocked
    /// import keeps the handoff. Empty fields leave their editors unchanged.
    /// </summary>
    void ApplyWebsiteResult(string message, string analysis, string assessment, bool confirm = true, string prompt = null) {
        if (message.Length == 0 && analysis.Length == 0 && assessment.Length == 0) return;
        if (message.Length > 24000 || assessment.Length > 24000) {
            MessageBox.Show(this, "The draft or assessment is too long to import. Shorten it and try again.", "OutNet"); return;
        }
        if (confirm && preferences.ConfirmDraftReplacement && message.Length > 0 && draft.TextLength > 0 && MessageBox.Show(this, "Replace the current message draft?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        if (!CheckLicenseAccess()) return;
        ClearReplyHandoff();
        if (message.Length > 0) draft.Text = AnalysisPresentation.WindowsText(message);
        if (analysis.Length > 0) evidence.ShowAnalysis(analysis, false, null);
        if (assessment.Length > 0) SetAssessmentText(assessment);
        // The earlier assessment source is dropped because the evidence or assessment now comes
        // from the imported reply.
        if (analysis.Length > 0 || assessment.Length > 0) reviewAssessmentSource = null;
        SelectPage(analysisPage);
        SetFeedback("AI result added" + (currentReview == null ? "" : " for " + currentReview.Contact.Name) + ". Review the text before sending.", Green);
        // The turn is built from the editors after the import, so fields that were not imported
        // keep their existing text in the saved turn. No project is passed for guided or
        // contact-less work.
        var turn = CreateWebsiteTurn(draft.Text, assessmentEditor.Text, evidence.Source);
        if (prompt != null) turn.Prompt = prompt;
        SaveAnalysisTurn(currentReview == null || guidedContact ? null : ActiveProject, turn); browserResearch = null; UpdateControls();
    }
    /// <summary>
    /// Contact fields are null when no review is open. GuidedPeriodStart is set only in guided mode
    /// with a setup present.
    /// </summary>
    OutreachTurn CreateWebsiteTurn(string message, string assessment, string analysis) {
        return new OutreachTurn { ContactName = currentReview == null ? null : currentReview.Contact.Name, ProfileUrl = currentReview == null ? null : currentReview.Contact.ProfileUrl, Prompt = notes.Text, Context = "Imported website response", Draft = message, Analysis = analysis, Summary = assessment, ProjectId = ActiveProject == null ? null : ActiveProject.Id, GuidedPeriodStart = guidedContact && reviewView.Setup != null ? reviewView.Setup.SessionKey : null };
    }
    /// <summary>
    /// State of one pending website reply; OnExpiryTick clears it once ExpiresUtc has passed.
    /// </summary>
    sealed class WebsiteReplyHandoff {
        public string Reference, ContactKey, ProjectId, Prompt; public int ChatIndex; public DateTime ExpiresUtc;
        public bool HasShortcut, WatchesClipboard; public uint ClipboardSequence;
    }
    /// <summary>
    /// The "-last" suffix keeps this pointer key distinct from every per-contact key, which ends in
    /// hex digits.
    /// </summary>
    string LastWorkspaceKey { get { return WorkspaceKey(null) + "-last"; } }
    /// <summary>
    /// Hashes the project Id, a newline and the contact key, then writes the hash as hex with the
    /// dashes removed. For example, with no project and no contact the input is just "\n", and the
    /// result is the prefix followed by 64 hex characters.
    /// </summary>
    string WorkspaceKey(string contactKey) {
        using (var sha = System.Security.Cryptography.SHA256.Create())
            return "outreach-workspace-" + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes((ActiveProject == null ? "" : ActiveProject.Id) + "\n" + (contactKey ?? "")))).Replace("-", "");
    }
    /// <summary>
    /// Does nothing before the workspace opens, during a restore or while closing, so restoring
    /// text does not mark the workspace dirty. Restarting the timer delays the save after each
    /// edit. While an operation runs the timer stays stopped but the dirty flag remains set.
    /// </summary>
    void ScheduleWorkspaceSave() { if (!workspaceOpened || loadingWorkspace || closing) return; workspaceDirty = true; workspaceSaveTimer.Stop(); if (operation == null) workspaceSaveTimer.Start(); }
    bool FlushWorkspace() {
        workspaceSaveTimer.Stop(); if (!workspaceDirty) return true;
        var value = new OutreachWorkspace { ContactKey = currentReview == null ? null : currentReview.Key, Guided = guidedContact, Prompt = notes.Text, Draft = draft.Text,
            Analysis = evidence.Source, AnalysisDisplay = evidence.Text, Assessment = assessmentEditor.Text, Source = reviewAssessmentSource };
        // The last key is stored as "" when there is no contact, so RestoreLastWorkspace can tell
        // a contact-less workspace ("") from nothing saved (null). On an accepted error the dirty
        // flag stays set and false is returned.
        try { store.Save(WorkspaceKey(value.ContactKey), value); store.Save(LastWorkspaceKey, value.ContactKey ?? ""); workspaceDirty = false; return true; }
        catch (Exception ex) { if (!IsOperationError(ex)) throw; SetFeedback("OutNet could not save your edits. Check the local data folder and try again.", Red); return false; }
    }
    /// <summary>
    /// Skipped while a send is pending. A saved contact that can no longer be found, or is final,
    /// is ignored rather than restored.
    /// </summary>
    void RestoreLastWorkspace() {
        if (pendingSend != null) return;
        string contactKey; try { contactKey = store.Read<string>(LastWorkspaceKey); }
        catch (Exception ex) { if (!IsOperationError(ex)) throw; return; }
        if (contactKey == null) return;
        var item = contactKey.Length == 0 ? null : reviewView.FindContact(contactKey);
        if (contactKey.Length > 0 && (item == null || item.IsFinal)) return;
        RestoreWorkspace(item, false);
    }
    void RestoreWorkspace(ContactReview item, bool guided) {
        OutreachWorkspace saved = null;
        // A failed read is reported, and the restore goes on with saved null, falling back to the
        // review item's own values.
        try { saved = store.Read<OutreachWorkspace>(WorkspaceKey(item == null ? null : item.Key)); }
        catch (Exception ex) { if (!IsOperationError(ex)) throw; SetFeedback("OutNet could not read the saved edits for this workspace.", Red); }
        loadingWorkspace = true;
        try {
            currentReview = item;
            currentAnalysisTurn = null;
            // Guided mode needs CanUseFastTrack, plus either an explicit request or a saved guided
            // workspace whose contact is still pending.
            guidedContact = CanUseFastTrack && (guided || (saved != null && saved.Guided && item != null && reviewView.IsPending(item.Key)));
            reviewAssessmentSource = saved == null ? (item == null ? null : item.AssessmentSource) : saved.Source;
            SetAssessmentText(saved == null ? (item == null ? null : item.Assessment) : saved.Assessment);
            evidence.ShowAnalysis(saved == null ? null : saved.Analysis, false, saved == null ? null : saved.AnalysisDisplay);
            draft.Text = AnalysisPresentation.WindowsText(saved == null ? item == null ? null : item.Message : saved.Draft);
            // The generated prompt is set first, so a saved prompt, when present, replaces it.
            SetGeneratedPrompt();
            if (saved != null) notes.Text = AnalysisPresentation.WindowsText(saved.Prompt);
            workspaceDirty = false;
        } finally { loadingWorkspace = false; }
    }
    async void FindPeopleFromMenu() {
        await FindPeople();
    }
    void OnOutreachChanged() { UpdateControls(); }
    void OnLicenseChanged(object sender, EventArgs e) { UpdateLicenseAccess(); }
    void OnFormClosing(object sender, EventArgs e) { FlushWorkspace(); }
    void OnActivated(object sender, EventArgs e) {
        UpdateLicenseAccess();
        if (lockedPanel != null) licenseTimer.Start();
    }
    /// <summary>
    /// Expired handoffs are cleared on every tick. Background renewal runs only on the analysis
    /// page with a built-in provider.
    /// </summary>
    async void OnExpiryTick(object sender, EventArgs e) {
        if (replyHandoff != null && DateTime.UtcNow >= replyHandoff.ExpiresUtc) ClearReplyHandoff();
        if (!CheckLicenseAccess()) return;
        UpdateControls();
        if (selectedPage == analysisPage && ActiveProvider.BuiltIn) await RenewInBackground();
    }
    /// <summary>
    /// On every tick the shell follows license state. Without a change, only the guided controls
    /// refresh. On loss of access, work is cancelled and edits are flushed. On gaining access the
    /// workspace is opened and restored once, guarded by workspaceOpened, then the pending send or
    /// the selected page is opened.
    /// </summary>
    async void OnTimer(object sender, EventArgs e) {
        if (closing) return;
        var active = CheckLicenseAccess(); var changed = active != licenseActive; licenseActive = active;
        shell.Visible = active;
        if (lockedPanel != null) { lockedPanel.Visible = !active; if (!active) lockedPanel.RefreshStatus(); }
        if (!changed) {
            if (active) UpdateGuidedControls(operation == null);
            return;
        }
        if (!active) {
            ClearReplyHandoff();
            if (operation != null) operation.Cancel();
            reviewView.PauseWordWatch(); FlushWorkspace(); SaveDraftAtLock(); return;
        }
        if (!workspaceOpened) {
            workspaceOpened = true; reviewView.Open(); LoadPendingSend(); RestoreLastWorkspace();
        }
        reviewView.ResumeWordWatch();
        UpdateControls();
        if (pendingSend != null) await OpenPendingSend(); else await OpenSelectedPage();
    }
    void ChooseWordFolder() { reviewView.ChooseWordFolder(); }
    string SelectedWordFolder() { return reviewView.WordFolder; }
    /// <summary>
    /// A model counts as selected when its Slug equals the saved model preference.
    /// </summary>
    bool IsSelectedModel(ChatModel item) { return item.Slug == preferences.Model; }
}
