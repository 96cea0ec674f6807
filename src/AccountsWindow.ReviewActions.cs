/*
 * Handles the contact-review window's user actions: opening the selected page, starting a contact
 * analysis, opening LinkedIn profiles, starting a ChatGPT web chat with a copied prompt, choosing
 * an outreach project, showing analysis history and recording a review outcome. Most actions first
 * pass CheckLicenseAccess and, where they touch the workspace, FlushWorkspace, and return early if
 * either fails. They share window state such as currentReview, operation, selectedPage and
 * ActiveProvider. After an await, some of them check closing, selectedPage and the provider again,
 * because the user may have closed the window or moved on while it ran.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security;
using System.Threading.Tasks;
using System.Xml.Serialization;
using System.Xml.Schema;
using System.Web.Script.Serialization;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.VisualBasic;

internal sealed partial class AccountsWindow : Form {
    private async void ShowHistory() {
        await ShowAnalysisHistory();
    }
    /// <summary>
    /// Models are loaded only while the model list is empty, so opening a page again does not fetch
    /// them again.
    /// </summary>
    private async Task OpenSelectedPage() {
        if (!CheckLicenseAccess()) return;
        if (selectedPage == chatPage) {
            RefreshAiPage();
            var provider = ActiveProvider;
            await OpenEmbeddedIfAvailable();
            // The provider is captured before the await. Models are not loaded if, during
            // OpenEmbeddedIfAvailable, the window began closing, the page changed or another
            // provider was chosen.
            if (!closing && selectedPage == chatPage && provider == ActiveProvider && models.Items.Count == 0 && (CanSelectForOutreach(provider) || ProviderConfigured)) await LoadModels();
        }
        else if (selectedPage == linkedInPage) await linkedInSite.Open();
        else if (selectedPage == analysisPage && operation == null) {
            if (ActiveProvider.BuiltIn) {
                // A built-in provider with no models loads them when analysis is possible, or when
                // a renewal is due and renewalRetryAt has passed. In every other case a background
                // renewal runs instead.
                if (models.Items.Count == 0 && (CanAnalyze || (RenewalDue && OAuth.Now >= renewalRetryAt))) await LoadModels();
                else await RenewInBackground();
            } else if (selectedPage == analysisPage && operation == null && ProviderConfigured && models.Items.Count == 0) await LoadModels();
        }
    }
    private async void AnalyzeContact(ContactReview item) {
        await StartAnalysis(item, false);
    }
    private async Task StartAnalysis(ContactReview item, bool guided = false) {
        if (!CheckLicenseAccess()) return;
        // Nothing starts while an analysis or a send is pending. A guided start also requires
        // CanUseFastTrack.
        if (operation != null || pendingSend != null || guided && !CanUseFastTrack) return;
        if (!FlushWorkspace()) return;
        // If this contact is already open, a guided start only switches on guided mode and
        // refreshes the prompt, and a plain start does nothing. In neither case is the workspace
        // restored.
        if (currentReview != null && currentReview.Key == item.Key) {
            if (guided) {
                guidedContact = true;
                RefreshGeneratedPrompt();
                UpdateControls();
            }
            return;
        }
        RestoreWorkspace(item, guided);
        // A guided start from another page leaves the user on that page.
        if (!guided || selectedPage == analysisPage) SelectPage(analysisPage);
        if (selectedPage == analysisPage) reviewView.SelectContact(item.Key);
        notes.Select(0, 0);
        // The hint depends on the provider: a local provider points to web research depending on
        // whether webResearchKey is set, an outreach-capable provider asks for context, website
        // analysis points to the web chat, and otherwise the user is asked to connect a provider.
        var fallback = ActiveProvider.IsLocal ? (webResearchKey == null ? "Connect Exa to enable public web research for contacts." : "Select Run analysis to check public sources.") : CanSelectForOutreach(ActiveProvider) ? "Add context, then select Run analysis." : (UsesWebsiteForAnalysis ? "Select Copy prompt & open AI to use web chat." : "Connect an AI provider in AI tools, or select a connected provider.");
        UpdateControls();
        SetFeedback(fallback, Muted);
        if (guided) return;
        await OpenSelectedPage();
        // OpenSelectedPage may leave the generic "Ready to analyze." text, which is replaced here
        // by the more specific hint.
        if (!closing && selectedPage == analysisPage && feedback.Text == "Ready to analyze.") SetFeedback(fallback, Muted);
    }
    private async void OpenLinkedInProfile(string url) {
        if (!CheckLicenseAccess() || ConnectionImport.ProfileAddress(url) == null) return;
        SelectPage(linkedInPage);
        await linkedInSite.OpenProfile(url);
    }
    private async Task StartWebsiteChat() {
        if (!SelectAiProvider(AiProvider.Find("chatgpt"))) return;
        var project = ActiveProject;
        string prompt = CurrentWebsitePrompt();
        // An empty prompt skips copying. A failed copy stops before the page changes.
        if (prompt.Length > 0 && !CopyWebsitePrompt(prompt)) return;
        SelectPage(chatPage);
        if (!UsesAiBrowser(ActiveProvider)) RevealEmbeddedChat(chatSite);
        if (prompt.Length > 0) SetWebsitePromptStatus();
        else pageDetail.Text = "Start a chat here to save it in your ChatGPT account.";
        string url = project == null ? null : project.Url;
        if (UsesAiBrowser(ActiveProvider)) OpenProviderInBrowser(ActiveProvider, url);
        else await chatSite.OpenChatStart(url);
    }
    private async Task ChooseProject() {
        if (!FlushWorkspace()) return;
        using (var dialog = new OutreachProjectDialog(projectBook, chatSite.VisibleChatProject)) {
            var result = dialog.ShowDialog(this);
            // OK only saves the project choice. Yes saves it and also opens the project in
            // ChatGPT.
            if ((result != DialogResult.OK && result != DialogResult.Yes) || !CheckLicenseAccess()) return;
            var selected = dialog.SelectedProject;
            var updated = selected == null ? projectBook.WithoutSelection() : projectBook.WithProject(selected);
            if (!SaveProjects(updated)) return;
            // The workspace is restored again so it reflects the newly saved project selection.
            RestoreWorkspace(currentReview, guidedContact);
            SetFeedback(selected == null ? "Project selection cleared." : "Outreach project saved.", Green);
            if (result == DialogResult.Yes) {
                if (!SelectAiProvider(AiProvider.Find("chatgpt"))) return;
                SelectPage(chatPage);
                if (UsesAiBrowser(ActiveProvider)) OpenProviderInBrowser(ActiveProvider, selected.Url);
                else {
                    RevealEmbeddedChat(chatSite);
                    await chatSite.OpenChatProject(selected.Url);
                }
            }
        }
    }
    private async Task ShowAnalysisHistory() {
        if (!FlushWorkspace()) return;
        using (var history = new AnalysisHistoryDialog(projectBook, currentAnalysisTurn, currentReview == null ? null : currentReview.Contact, true, ReadRecoveryDraft(), false)) {
            // Only a Yes result goes on to open the ChatGPT website.
            if (history.ShowDialog(this) != DialogResult.Yes || !CheckLicenseAccess()) return;
        }
        await ShowChatGptWebsite("Use Search chats in the ChatGPT sidebar to find prompts you submitted there.");
    }
    private async void RecordOutcome() {
        if (currentReview == null || operation != null || !FlushWorkspace()) return;
        // The key is kept because ClearCurrentAnalysis runs before the archive step needs it.
        string key = currentReview.Key;
        bool archive;
        bool openNext;
        using (var dialog = new ReviewOutcomeDialog(currentReview, draft.Text, reviewAssessment)) {
            if (dialog.ShowDialog(this) != DialogResult.OK || !CheckLicenseAccess()) return;
            archive = dialog.ArchiveRequested;
            openNext = dialog.NextRequested;
            // If recording fails, the current analysis stays open and neither archiving nor
            // opening the next contact happens.
            if (!reviewView.Record(currentReview, dialog.Outcome, reviewAssessment, dialog.SentMessage, reviewAssessmentSource, dialog.SentDate, dialog.LocationText)) {
                SetFeedback("The outcome could not be recorded. Check the contact queue for details.", Red);
                return;
            }
        }
        ClearCurrentAnalysis();
        SetFeedback("", Muted);
        UpdateControls();
        SelectPage(analysisPage);
        // Archiving is awaited before the next contact opens.
        if (archive) await reviewView.ArchiveContact(key);
        if (openNext) reviewView.OpenNext();
    }
}
