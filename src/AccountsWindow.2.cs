using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.VisualBasic;

internal sealed partial class AccountsWindow : Form {
    private void PreviewAnalysisRequest() {
        // The built-in provider shows the notes as they are, an API provider shows the request it
        // would build, and otherwise the browser prompt is shown.
        string request = ActiveProvider.BuiltIn ? notes.Text : ProviderConfigured ? ProviderAnalysis.BuildRequestPrompt(notes.Text, providerSearch) : CurrentWebsitePrompt();
        using (var dialog = new Form { Text = "Analysis request", StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(760, 530), MinimumSize = new Size(480, 320), ShowInTaskbar = false, Padding = new Padding(14), Font = DesktopTheme.Body })
        using (var viewer = new AnalysisReader("Resolved prompt, context, and rules", true))
        using (var note = DesktopTheme.Label(ActiveProvider.BuiltIn && OAuth.PlanConnectionAvailable ? "ChatGPT can run separate research, assessment, and drafting requests." : "Edit the prompt in Outreach before sending it to the provider.", DesktopTheme.Small, Muted)) {
            viewer.ShowAnalysis(request, false); note.Dock = DockStyle.Top; note.Height = 32;
            var close = DesktopTheme.Button("Close"); close.DialogResult = DialogResult.Cancel;
            dialog.CancelButton = close; var buttons = Flow(close); buttons.Dock = DockStyle.Bottom;
            dialog.Controls.Add(viewer); dialog.Controls.Add(note); dialog.Controls.Add(buttons); dialog.ShowDialog(this);
        }
    }

    private async Task ShowAnalysisHistory() {
        await SaveProjectsUpdating();
        // History opens only when projects loaded and any pending import has been resolved.
        if (projectBook == null || !ConnectionImport.ImportPending(pendingSend, notes)) return;
        var items = new List<LinkedInConnection>(); var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try {
            var contextKeys = reviewView.Contacts.Where(item => item.Selected).Select(item => item.MergeKey).ToArray();
            // History loading is best effort; an IOException leaves the list with whatever was
            // read before it. Duplicate merge keys are added once, compared without case.
            foreach (var item in OutreachAnalytics.LoadBestEffort().Contacts.Where(item => contextKeys.Contains(item.MergeKey))) if (seen.Add(item.MergeKey)) items.Add(item.Connection);
        } catch (IOException) { }
        foreach (var contact in items) reviewView.MergeContactDetails(contact);
        // The current contact is saved with its draft and moved to the front of the list,
        // replacing any older copy with the same merge key.
        if (currentReview != null) { items.RemoveAll(item => string.Equals(item.MergeKey, currentReview.Contact.MergeKey, StringComparison.OrdinalIgnoreCase)); LinkedInConnection record = reviewView.SaveContactDetails(currentReview, draft.Text).Contact; reviewView.UpdateContactDetails(record); items.Insert(0, record); }
        using (var dialog = new OutreachHistoryDialog(projectBook, currentReview != null)) {
            dialog.SetContacts(items); if (dialog.ShowDialog(this) != DialogResult.Yes) return;
            if (dialog.ImportResult) { ImportWebsiteResult(); return; }
            var action = dialog.Action;
            // Every change of context goes through ChangeContext so the editors and the project
            // selection switch together.
            if (action == OutreachHistoryAction.LoadSelected && dialog.SelectedContact != null) await ChangeContext(() => { reviewView.ShowSelectedReview(dialog.SelectedContact); currentReview = reviewView.Current; });
            else if (action == OutreachHistoryAction.LoadSelected && dialog.SelectedProject != null) await ChangeContext(() => { if (reviewView.Current != null) currentReview = reviewView.SaveContactDetails(currentReview, draft.Text); projectBook = SaveProject(projectBook, projectBook.WithProjectSelected(dialog.SelectedProject)); LoadChat(true); LoadProjectDraft(); });
            else if (action == OutreachHistoryAction.StartManual) await ChangeContext(() => { reviewView.Close(); currentReview = null; reviewAssessment = reviewAssessmentSource = null; notes.Clear(); draft.Clear(); clearAnalysis(); projectBook = SaveProject(projectBook, projectBook.WithProject(null)); });
        }
    }

    private ContactPromptSettings PromptSettings {
        get { return new ContactPromptSettings(ActiveProject, guidedContact ? reviewView.Setup : null); }
    }

    private bool UseFollowUpPrompt {
        get {
            // Outside a guided setup, a follow-up prompt is used once the active project's chat
            // has any turns; in guided mode it is used once any contact in the session was
            // accepted or skipped.
            if (!guidedContact || reviewView.Setup == null) return ActiveProject != null && ActiveProject.Chat.Turns.Count > 0;
            return reviewView.SessionAccepted + reviewView.SessionSkipped > 0;
        }
    }

    private Control BuildEditors() {
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Margin = new Padding(0) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        promptSuggestions.Click += delegate { PromptSuggestions.Show(this, null, notes.Text); };
        var contextCard = EditorCard("Prompt & context", "Edit the prompt OutNet uses for this request.", notes, DesktopTheme.MenuButton("Prompt", previewPrompt, resetPrompt, promptSuggestions, copyToChat, importWebsiteResult, pasteWebsiteResult));
        var messageCard = EditorCard("Message draft", "Review and edit the draft before sending.", draft, copy);
        var analysisCard = EditorCard("AI analysis", "Edit the analysis or import a browser response.", evidence, DesktopTheme.MenuButton("Analysis", pasteResearch, generateFromResearch, viewAssessment));
        var assessmentCard = EditorCard("Final assessment", "Edit before saving.", assessmentEditor, null);
        assessmentEditor.TextChanged += delegate { reviewAssessment = assessmentEditor.Text; ScheduleWorkspaceSave(); UpdateControls(); };
        evidence.TextChanged += delegate { ScheduleWorkspaceSave(); UpdateControls(); };
        contextCard.Margin = new Padding(0, 0, 6, 12); messageCard.Margin = new Padding(6, 0, 0, 12);
        layout.Controls.Add(contextCard, 0, 0); layout.Controls.Add(messageCard, 1, 0);
        analysisCard.Margin = contextCard.Margin; assessmentCard.Margin = messageCard.Margin;
        layout.Controls.Add(analysisCard, 0, 1); layout.Controls.Add(assessmentCard, 1, 1);
        return layout;
    }

    private static Control EditorCard(string title, string description, Control editor, Button action) {
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 2 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 27));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var caption = DesktopTheme.Label(title, DesktopTheme.Section, DesktopTheme.Ink);
        layout.Controls.Add(caption, 0, 0);
        if (action != null) {
            action.Margin = new Padding(0, 1, 0, 1);
            layout.Controls.Add(action, 1, 0);
            // The caption shrinks to the smaller font when the row is narrower than the title plus
            // the action button and a 4-pixel gap.
            layout.SizeChanged += delegate {
                int remaining = layout.ClientSize.Width - action.Width - 4;
                caption.Font = remaining >= TextRenderer.MeasureText(title, DesktopTheme.Section).Width ? DesktopTheme.Section : DesktopTheme.Strong;
            };
        } else layout.SetColumnSpan(caption, 2);
        var help = DesktopTheme.Label(description, DesktopTheme.Small, Muted);
        layout.Controls.Add(help, 0, 1); layout.SetColumnSpan(help, 2);
        var editorFrame = new DesktopTheme.RoundedPanel { Dock = DockStyle.Fill, Editor = true, Padding = new Padding(17, 14, 14, 14), Margin = new Padding(0, 3, 0, 0) };
        // The frame repaints on focus changes so its editor-focus styling follows the editor.
        editor.Enter += delegate { editorFrame.Invalidate(); }; editor.Leave += delegate { editorFrame.Invalidate(); };
        editorFrame.Controls.Add(editor);
        layout.Controls.Add(editorFrame, 0, 2); layout.SetColumnSpan(editorFrame, 2);
        return Card(layout);
    }

    private static Control Card(Control content) {
        var card = new DesktopTheme.RoundedPanel { Dock = DockStyle.Fill, Padding = new Padding(14, 8, 14, 10), Margin = new Padding(0) };
        card.Controls.Add(content); return card;
    }

    private async Task OpenSelectedPage() {
        try { if (UITour.ActivateWorkstation(startWorkstation)) await ShowStartWorkstation(); else if (UITour.WasTakeoverCancelled(this)) return; } catch (Exception error) { if (!IsOperationError(error)) throw; }
        await OpenGettingStarted();
    }

    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031")]
    private async void StartReviewAnalysis(ContactReview item) {
        if (ActiveProvider.BuiltIn && !CanAnalyze && !CanRenew) await Connect();
        // For the built-in plan, models load only when a session is usable or renewable; for an
        // API provider, only when none are listed yet.
        if (!ProviderConfigured ? CanAnalyze || CanRenew : models.Items.Count == 0) await LoadModels();
        await StartAnalysis(item); PulseContextAction();
    }

    private async Task StartAnalysis(ContactReview item, bool guided = false) {
        providerSearch = reviewView.AutomaticClassification || reviewView.RefreshWebAssessment;
        // The workspace generation is captured before any await, so FinishGuidedAnalysis can tell
        // whether the workspace changed during the analysis.
        int? saveWorkspaceGeneration = guided ? (int?)reviewView.WorkspaceGeneration : null;
        if (!guided) projectBook = projectBook.WithGeneralAnalysis(null);
        OutreachProject current = ActiveProject; string specific = current != null && item == null ? current.Profile.PrimaryCompany : ContactReviewPrompt.SpecificCompany(item);
        // A new web research key is created only when a company is known and no API provider is
        // configured; it selects the verified research prompt below.
        webResearchKey = specific == null || ProviderConfigured ? null : Guid.NewGuid().ToString("N"); clearAnalysis();
        draft.Clear(); notes.Clear();
        var settings = guided && current != null && item == null ? new ContactPromptSettings(WebsiteVerifiedPrompts.PublicDiscovery(current, current.Profile.PrimaryCompany, webResearchKey)) : PromptSettings;
        if (!UsesWebsiteForAnalysis) try {
            await LoadModels();
            // Stops when the models step leaves no way to analyze: no usable or renewable plan
            // session for the built-in provider, or an empty model list for an API provider.
            if (!ProviderConfigured ? !CanAnalyze && !CanRenew : models.Items.Count == 0) return;
        } catch (Exception error) when (IsOperationError(error)) {
            // A model loading error aborts preparation unless the website route is in use.
            SetFeedback("Load models before preparing the prompt.", Red); if (!UsesWebsiteForAnalysis) return;
        }
        notes.Text = UsesWebsiteForAnalysis || webResearchKey == null ? ContactReviewPrompt.Build(item, settings) : WebsiteVerifiedPrompts.Build(settings.ResearchTemplate);
        if (notes.Text.Length == 0) {
            SetFeedback("There is nothing to prepare for this request.", Muted);
            LogEvent("no-prepared-prompt", "No prompt or automatically included context was available when AI Analyze \"" + (current == null ? "Messages" : current.Name) + "\" was selected.");
        } else if (UsesWebsiteForAnalysis) { CopyOutringConnectPrompt(); if (current != null && !WorkspacesDiffer(current)) await SaveProjectsUpdating(); }
        else { await RunOutreachAnalysis(true); if (current != null && !WorkspacesDiffer(current)) await SaveProjectsUpdating(); }
        // The structured web save is armed only for a guided request with no open review, a prompt
        // of 1 to 250000 characters and no conflicting pending send, and only when no operation is
        // still running.
        if (operation == null) structuredWebSave = guided && reviewView.Current == null && notes.Text.Length > 0 && notes.Text.Length <= 250000 && (pendingSend == null || ConnectionImport.ImportPending(pendingSend, notes)) ? (Action)(() => structuredWebSave = null) : null;
        if (saveWorkspaceGeneration.HasValue) await FinishGuidedAnalysis(saveWorkspaceGeneration.Value);
        UpdateControls();
    }

    private async void OpenLinkedInProfile(string url) {
        CopyDraft();
        try { Process.Start(url); } catch (System.ComponentModel.Win32Exception) { SetFeedback("Windows could not open LinkedIn. The message was copied.", Muted); }
    }

    private void ShowAssessment() {
        string url = ConnectionImport.ProfileAddress(reviewAssessmentSource);
        LinkedInConnection contact = currentReview.Contact;
        using (var dialog = new ContactAssessmentDialog(contact.Name, reviewAssessment, ConnectionImport.ProfileAddress(contact.ProfileUrl), url)) if (dialog.ShowDialog(this) == DialogResult.Yes) OpenLinkedInProfile(url);
    }

    private async void RecordCurrentReview() {
        if (Interaction.MsgBox("Clear the current contact from this launch?", MsgBoxStyle.OkCancel | MsgBoxStyle.Question, Text) != MsgBoxResult.Ok) return;
        // Stops when the outcome could not be recorded or the window began closing while awaiting.
        if (!await reviewView.Advance(ContactReviewOutcome.Done, PromptSettings) || closing) return;
        reviewView.Close(); currentReview = null; reviewAssessment = reviewAssessmentSource = null; notes.Clear(); draft.Clear(); clearAnalysis();
        // Only the selected project has its next prompt cleared; the other projects are copied
        // through unchanged.
        OutreachProject current = ActiveProject; if (current != null) projectBook = SaveProject(projectBook, projectBook.WithProject(projectBook.Projects.Select((item, position) => position == projectBook.SelectedIndex ? current.ClearNextPrompt() : item).ToArray(), projectBook.SelectedIndex));
        UpdateControls();
    }

    private void LoadAccount() {
        try { account = store.Read<Account>("chat"); }
        catch (Exception error) { if (!IsOperationError(error)) throw; SetFeedback("The saved account could not be read. Reconnect to continue.", Red); }
        UpdateControls();
    }

    private async Task Connect() {
        if (!OAuth.PlanConnectionAvailable) {
            SetFeedback("ChatGPT account connections are not available in this version.", Red);
            UpdateControls();
            return;
        }
        using (var setup = new OAuthSetupForm(OAuth.CanPrompt ? "You allow OpenAI to return a verified account token to this computer." : "Paste the completed sign-in page address into OutNet; the browser did not report it directly.")) {
            if (setup.ShowDialog(this) != DialogResult.Yes) return;
            LoadAccount();
            await LoadModels();
        }
    }

    private void Disconnect() {
        try { store.Forget("chat-registration"); store.Forget("chat"); account = null; renewalNeedsSaving = false; renewalRetryAt = 0; models.Items.Clear(); SetFeedback("The analysis account was disconnected.", Muted); }
        catch (Exception error) { if (!IsOperationError(error)) throw; SetFeedback("Windows could not remove the saved account.", Red); }
        UpdateControls();
    }

    private Task LoadModels() {
        var provider = ActiveProvider;
        if (!provider.BuiltIn) {
            var key = providerKey; if (!ProviderConfigured) return Task.FromResult(0);
            return Work("Loading " + provider.Name + " models…", TimeSpan.FromSeconds(50), async token => {
                var listed = await ProviderAnalysis.LoadModels(key, token);
                // A result is discarded if the provider key changed while the request was running,
                // so one provider's models never show under another.
                if (token.IsCancellationRequested || providerKey != key) return;
                if (listed.Length == 0) throw new InvalidOperationException(provider.Name + " returned no compatible text models.");
                SetModels(listed, provider.DefaultModel); UpdateControls();
                SetFeedback(provider.Name + " models refreshed. Analysis will still be requested only when you choose.", Muted);
            });
        }
        if (!CanAnalyze && !CanRenew) return Task.FromResult(0);
        return Work("Loading models available through your ChatGPT plan…", TimeSpan.FromSeconds(50), async token => {
            var loaded = await UseChatSession((session, sessionToken) => session.Models(sessionToken), token);
            var available = ChatGptModelCatalog.Visible(loaded.Items);
            if (available.Length == 0) throw new InvalidOperationException("This plan did not return compatible analysis models.");
            // The model with medium effort is preferred; without one, the default visible slug is
            // used.
            SetModels(available, available.FirstOrDefault(item => item.Effort == ChatReasoningEffort.Medium)?.Slug ?? ChatGptDefaults.VisibleModelSlug);
            UpdateControls(); SetFeedback("ChatGPT models are ready. Choose an effort, then click Run.", Muted);
        });
    }

    /// <summary>
    /// An unknown selected slug gives index -1, which Math.Max turns into the first model.
    /// </summary>
    private void SetModels(ChatModel[] available, string selected) { models.Items.Clear(); models.Items.AddRange(available); if (available.Length > 0) models.SelectedIndex = Math.Max(0, Array.FindIndex(available, model => model.Slug == selected)); }

    private Task RunOutreachAnalysis(bool automatic = false) { return UsesWebsiteForAnalysis ? CopyToActiveAi() : ActiveProvider.BuiltIn ? RunAnalysis() : RunProviderAnalysis(automatic); }

    private Task RunAnalysis() {
        var selected = models.SelectedItem as ChatModel; var input = notes.Text;
        if ((!CanAnalyze && !CanRenew) || selected == null || string.IsNullOrWhiteSpace(input)) return Task.FromResult(0);
        selected = selected.WithEffort(preferences.Effort);
        if (preferences.ConfirmDraftReplacement && draft.TextLength > 0 && MessageBox.Show(this, "Replace the current draft when the new analysis finishes?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return Task.FromResult(0);
        var settings = PromptSettings;
        return Work("Connecting to ChatGPT…", TimeSpan.FromMinutes(5), token => CompleteAnalysis(selected, input, settings, AnalysisProgress.For(operation, token), token));
    }

    private async Task CompleteAnalysis(ChatModel selected, string input, ContactPromptSettings settings, AnalysisProgress progress, CancellationToken token) {
        AnalysisResult result = await UseChatSession(async (session, sessionToken) => {
            progress.SetWaiting("Checking your ChatGPT plan");
            var models = await session.Models(sessionToken);
            progress.SetWaiting("Waiting for ChatGPT to answer");
            return await session.Analyze(selected, input, settings, sessionToken);
        }, token);
        // Results arriving after cancellation or during close are dropped, so they do not write
        // into controls that are being disposed.
        if (token.IsCancellationRequested || closing) return;
        currentAnalysisTurn = null;
        string assessment = result.HasAssessment ? result.Assessment.ToDisplayText() : null;
        // Without a structured draft, the whole response text is used as the draft.
        string draftText = result.HasDraft ? result.Draft.ToDisplayText() : result.DisplayText;
        decimal? cost = result.Usage == null ? null : Pricing.Estimate(new UsageUsd(selected.InputUsdPerToken, selected.CachedInputUsdPerToken, selected.OutputUsdPerToken), result.Usage, UsageCounts.Usd);
        OutreachTurn turn = OutreachCostSummary.PlaceholderTurn(input, settings, selected, cost);
        if (assessment != null && currentReview == null) turn = turn.WithCompletedAssessment(assessment);
        // When the turn cannot be saved, the result is not applied to the editors;
        // SaveAnalysisTurn has already set the feedback.
        if (!SaveAnalysisTurn(projectBook == null ? null : ActiveProject, turn)) return;
        LogEvent("analysis-response", "The notes were interpreted and a response was received. The details were stored in the latest analysis turn.");
        assessmentEditor.Clear(); guidedContact = false;
        if (currentReview != null) { reviewAssessment = assessment; reviewAssessmentSource = preparedSource; assessmentEditor.Text = reviewAssessment; audit.DailyView(currentReview); UpdateControls(); }
        else if (assessment != null) { LinkedInConnection contact = reviewView.SaveContactDetails(null, draftText).Contact; contact.Assessment = assessment; contact.LastAssessedAt = (DateTime.UtcNow.Ticks - 621355968000000000L) / TimeSpan.TicksPerMillisecond; if (contact.CampaignListSetAt == 0) contact.CampaignListSetAt = contact.LastAssessedAt; ContactReview saved = reviewView.AddContact(contact); currentReview = saved; if (preferences.OpenReviewAfterSave) reviewView.ShowSelectedReview(saved); reviewAssessment = assessment; reviewAssessmentSource = null; assessmentEditor.Text = assessment; audit.DailyView(saved); UpdateControls(); }
        if (preferences.AutoCopyDraft && draft.Text.Length > 0) CopyDraft(); else if (currentAnalysisTurn != null && (currentReview != null || ActiveProject != null)) await SaveProjectsUpdating();
        SetFeedback(cost == null ? "Analysis delivered." : "Delivered · Cost " + cost.Value.ToString("0.000000"), Green);
    }

    private bool SaveAnalysisTurn(OutreachProject project, OutreachTurn turn) {
        currentReview = reviewView.SaveContactDetails(currentReview, turn.Summary); currentAnalysisTurn = turn;
        if (projectBook == null) { SetFeedback("Draft ready. OutNet could not open its saved history.", Red); return false; }
        // The completion time is written in invariant round-trip format, so saved history does not
        // depend on the user's culture.
        turn.CompletedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        var updated = project == null ? projectBook.WithGeneralAnalysis(turn) : projectBook.WithProject(project.WithTurn(turn));
        // On a failed save the unsaved book is still kept in memory, so the analysis survives for
        // this launch even though the method reports failure.
        if (!SaveProjects(updated)) { projectBook = updated; SetFeedback("Draft ready. This analysis is available for this launch. OutNet could not save it.", Red); return false; }
        return true;
    }

    private async Task RenewInBackground() {
        // Background renewal never runs beside another operation, because it takes over the shared
        // operation slot, and it waits until the account's earliest refresh time.
        if (operation != null || account == null || !OAuth.HasRefreshToken(account) || !CanRenew || OAuth.Now < account.EarliestRefreshAt) return;
        operation = new CancellationTokenSource(); UpdateControls();
        try { await Renew(operation.Token); if (!closing) SetFeedback("ChatGPT was renewed automatically.", Muted); }
        catch (Exception error) { if (!IsOperationError(error)) throw; if (!closing) SetFeedback(error is OperationCanceledException ? "Automatic renewal was cancelled." : "Automatic renewal failed.", Red); }
        finally { operation.Dispose(); operation = null; if (!closing) UpdateControls(); }
    }

    private async Task<T> UseChatSession<T>(Func<Account, CancellationToken, Task<T>> request, CancellationToken token) {
        // Without a usable access token, renew first when a refresh token allows it; otherwise
        // RequireAnalysisAccess throws a SignInException with the matching reason, so the
        // InvalidOperationException after it is not normally reached.
        if (!CanAnalyze) { if (!CanRenew) { RequireAnalysisAccess(); throw new InvalidOperationException("OutNet will renew the saved Analysis session automatically."); } await RenewSession(token); }
        // A 401 from the request triggers one renewal and one retry only; a second 401 propagates
        // to the caller.
        try { return await request(account, token); } catch (ChatRequestException error) when (error.Status == HttpStatusCode.Unauthorized && CanRenew) { await RenewSession(token); return await request(account, token); }
    }

    private async Task RenewSession(CancellationToken token) {
        // The token is checked after the refresh returns, so a cancelled request does not replace
        // the account that is in use.
        Account renewed = await OAuth.RefreshAccount(account, token); token.ThrowIfCancellationRequested();
        // LoadAccount reads the account back from the store after saving; if the save failed,
        // SaveRenewedAccount has already thrown and the in-memory account stays the renewed one.
        account = renewed; renewalRetryAt = 0; SaveRenewedAccount(true); LoadAccount();
    }

    private void SaveRenewedAccount(bool reportFailure) {
        // When saving fails, renewalNeedsSaving records the pending write so it can be retried
        // later; the exception is raised only when the caller asks for failures to be reported.
        try { store.Save("chat", account); renewalNeedsSaving = false; }
        catch (Exception error) { if (!IsOperationError(error)) throw; renewalNeedsSaving = true; if (reportFailure) throw new SignInException("OutNet renewed the session and will retry saving it to Windows."); }
    }

    private void RequireAnalysisAccess() { if (CanAnalyze) return; if (account != null && !account.PlanEnabled) throw new SignInException("Grant ChatGPT plan access to continue using Analysis."); if (CanRenew) throw new SignInException("OutNet will renew the saved Analysis session automatically."); throw new SignInException("Connect ChatGPT to continue using Analysis."); }

    private async Task Work(string message, TimeSpan limit, Func<CancellationToken, Task> action) {
        // Only one operation runs at a time, and a second request while one is active is dropped
        // silently rather than queued.
        if (operation != null) return;
        // OutOfMemoryException is rethrown before the filter so it is never reported as an
        // ordinary task failure.
        try { operation = new CancellationTokenSource(); } catch (OutOfMemoryException) { throw; } catch (Exception error) when (IsOperationError(error)) { SetFeedback("OutNet could not start this task.", Red); return; }
        try {
            operation.CancelAfter(limit); SetFeedback(message, Muted); UpdateControls();
            await action(operation.Token);
        } catch (OutOfMemoryException) {
            throw;
        } catch (OperationCanceledException) {
            SetFeedback(closing ? "Closing…" : "Cancelled.", Muted); LogEvent("operation-cancelled", message);
        } catch (Exception error) when (IsOperationError(error)) {
            // InvalidOperationException messages are written for the user, so they are shown as
            // they are; other operation errors get a generic message, and the full exception goes
            // to the log.
            SetFeedback(error is InvalidOperationException ? error.Message : "OutNet could not complete this task.", Red); LogEvent("operation-failed", (error is InvalidOperationException ? error.Message + "\n\n" : "") + error);
        } finally {
            // Cancelling before disposal stops any CancelAfter timer or linked work still using
            // the token, and clearing operation re-enables the idle-only controls in
            // UpdateControls.
            operation.Cancel(); try { operation.Dispose(); } catch (ObjectDisposedException) { } operation = null; UpdateControls();
        }
    }

    /// <summary>
    /// The token counts only while ExpiresAt is strictly later than OAuth.Now and plan access is
    /// enabled.
    /// </summary>
    private bool CanAnalyze { get { return OAuth.PlanConnectionAvailable && account != null && account.PlanEnabled && !string.IsNullOrWhiteSpace(account.AccessToken) && account.ExpiresAt > OAuth.Now; } }
    private bool CanRenew { get { return OAuth.PlanConnectionAvailable && OAuth.HasRefreshToken(account) && account.PlanEnabled; } }
    /// <summary>
    /// Renewal is due once the earliest refresh time has passed and the token is already unusable
    /// or expires within 120 seconds; for example, with Now at 1000, an ExpiresAt of 1100 is due
    /// and 1200 is not.
    /// </summary>
    private bool RenewalDue { get { return CanRenew && OAuth.Now >= account.EarliestRefreshAt && (!CanAnalyze || account.ExpiresAt <= OAuth.Now + 120); } }

    private void UpdateControls() {
        // Once closing begins, controls are no longer touched.
        if (closing) return; bool idle = operation == null;
        if (reviewView != null) reviewView.SetAnalysisAvailable(idle && pendingSend == null);
        reviewActions.Visible = currentReview != null; OutreachProject project = ActiveProject;
        projects.Enabled = idle && projectBook != null; newChat.Enabled = idle && project != null; startWebsiteChat.Enabled = idle;
        resetPrompt.Enabled = idle && currentReview != null; previewPrompt.Enabled = idle && notes.Text.Trim().Length > 0;
        projectStatus.Text = projectBook == null ? "Projects unavailable" : (project == null ? "No project selected" : guidedContact ? project.Name + " · Fast Track" : project.Name + " · Chat " + (project.ChatIndex + 1) + " · " + project.Chat.Turns.Count);
        recordOutcome.Enabled = idle && currentReview != null;
        openReviewProfile.Enabled = idle && currentReview != null && currentReview.Contact.ProfileUrl != null;
        openReviewProfile.Text = string.IsNullOrWhiteSpace(draft.Text) ? "Open profile" : "Copy & open LinkedIn";
        viewAssessment.Enabled = idle && currentReview != null && !string.IsNullOrWhiteSpace(reviewAssessment);
        connect.Enabled = idle; AiProvider provider = ActiveProvider;
        connect.Visible = provider.BuiltIn && OAuth.PlanConnectionAvailable && !CanAnalyze && !CanRenew;
        connect.Text = account == null ? "Continue with ChatGPT" : "Reconnect ChatGPT";
        disconnect.Enabled = idle && account != null; disconnect.Text = OAuth.PlanConnectionAvailable ? "Disconnect" : "Remove saved ChatGPT authorization"; disconnect.Visible = provider.BuiltIn && account != null;
        cancel.Enabled = !idle; cancel.Visible = operation != null;
        providerPicker.Enabled = providerConnection.Enabled = connectProvider.Enabled = idle; outreachProviderPicker.Enabled = idle; outreachProviderPicker.Invalidate(); UpdateAiConnectionActions();
        refresh.Enabled = idle && (provider.BuiltIn ? CanAnalyze || CanRenew : ProviderConfigured);
        models.Enabled = idle && CanSelectForOutreach(provider) && models.Items.Count > 0; reasoningEffort.Enabled = provider.BuiltIn && idle && reasoningEffort.DropDownItems.Count > 1;
        run.Text = UsesWebsiteForAnalysis ? "Copy prompt & open AI" : provider.IsLocal && currentReview != null && webResearchKey == null ? "Set up web research" : "Run analysis";
        run.Enabled = idle && pendingSend == null && notes.Text.Trim().Length > 0 && (UsesWebsiteForAnalysis || (CanSelectForOutreach(provider) && models.SelectedItem != null));
        // All editors are read-only while an operation runs, so the input captured for a request
        // cannot change under it.
        notes.ReadOnly = assessmentEditor.ReadOnly = evidence.ReadOnly = draft.ReadOnly = !idle;
        copy.Enabled = idle && draft.TextLength > 0; copyToChat.Enabled = !provider.IsLocal && idle && pendingSend == null && notes.Text.Trim().Length > 0; pasteResearch.Enabled = idle && pendingSend == null; generateFromResearch.Enabled = pasteResearch.Enabled && !string.IsNullOrWhiteSpace(evidence.Source); pasteResult.Enabled = pasteWebsiteResult.Enabled = importWebsiteResult.Enabled = idle && pendingSend == null;
        history.Enabled = idle; UpdateGuidedControls(idle);
        if (!provider.BuiltIn) {
            accountText.ForeColor = Muted;
            accountText.Text = provider.Name + (provider.IsLocal ? " · Analysis runs on this PC." : providerKey != null ? " · Using your API connection." : " · Sign in and work in your browser.");
            return;
        }
        if (!OAuth.PlanConnectionAvailable) {
            accountText.ForeColor = Muted;
            accountText.Text = "ChatGPT · Use web chat and import the reply.";
            return;
        }
        if (account == null) { accountText.ForeColor = Muted; accountText.Text = "Connect ChatGPT to run analyses."; return; }
        string display = account.Email ?? account.Name ?? "Verified account"; accountText.ForeColor = CanAnalyze ? Green : Muted;
        accountText.Text = CanAnalyze ? "Using ChatGPT plan · " + display : CanRenew ? "Automatic renewal · " + display : account.PlanEnabled ? "Sign-in required · " + display : "Plan access unavailable · " + display;
    }

    private void SetFeedback(string message, Color color) {
        if (closing) return;
        feedback.ForeColor = color; feedback.Text = message; feedbackDetails.SetToolTip(feedback, message);
    }

    protected override void OnFormClosing(FormClosingEventArgs e) {
        // Closing by the user is cancelled when unsaved edits cannot be flushed; other close
        // reasons still go ahead.
        if (!FlushWorkspace() && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; MessageBox.Show(this, "OutNet could not save your latest edits. Check access to the local data folder before closing.", Text); return; }
        // This is set before cancelling, so callbacks that finish late skip feedback and control
        // updates.
        closing = true;
        if (operation != null) operation.Cancel(); expiry.Dispose(); licenseTimer.Dispose(); workspaceSaveTimer.Dispose(); feedbackDetails.Dispose();
        base.OnFormClosing(e);
    }

    private static bool IsOperationError(Exception error) {
        // These are the expected runtime failures that are turned into user feedback; any other
        // exception type is rethrown by the callers.
        return error is IOException || error is UnauthorizedAccessException || error is FormatException || error is CryptographicException || error is InvalidOperationException || error is ArgumentException || error is System.ComponentModel.Win32Exception;
    }

    private static FlowLayoutPanel Flow(params Control[] controls) { var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = new Padding(0) }; panel.Controls.AddRange(controls); return panel; }
    void SetAssessmentText(string text) { assessmentEditor.Text = AnalysisPresentation.ReadableAssessment(text); }
}
