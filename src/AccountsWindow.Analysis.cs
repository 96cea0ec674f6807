/*
 * Builds the outreach editors and runs AI analyses, either through a ChatGPT plan session or
 * through another configured provider, while keeping the saved account and the window's controls
 * in step. The `operation` field holds a CancellationTokenSource that marks one running task. Work
 * and RenewInBackground create and clear it, and UpdateControls reads it to lock the editors and
 * actions while busy. ChatGPT requests pass through UseChatSession and RequireAnalysisAccess,
 * which check CanAnalyze and CanRenew and renew the session before a request or once after a
 * rejection. A finished analysis is saved as an OutreachTurn before the editors are filled.
 * Closing sets `closing`, after which feedback and control updates do nothing.
 */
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
    /// <summary>
    /// Shows the exact text that would be sent, in a modal dialog whose controls are all disposed
    /// when it closes.
    /// </summary>
    private void PreviewAnalysisRequest() {
        // The built-in provider sends the notes unchanged, a configured provider gets a prompt
        // built from the notes and providerSearch, and any other case uses the website prompt.
        string request = ActiveProvider.BuiltIn ? notes.Text : ProviderConfigured ? ProviderAnalysis.BuildRequestPrompt(notes.Text, providerSearch) : CurrentWebsitePrompt();
        using (var dialog = new Form { Text = "Analysis request", StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(760, 530), MinimumSize = new Size(480, 320), ShowInTaskbar = false, Padding = new Padding(14), Font = DesktopTheme.Body })
        using (var viewer = new AnalysisReader("Resolved prompt, context, and rules", true))
        using (var note = DesktopTheme.Label(ActiveProvider.BuiltIn && OAuth.PlanConnectionAvailable ? "ChatGPT can run separate research, assessment, and drafting requests." : "Edit the prompt in Outreach before sending it to the provider.", DesktopTheme.Small, Muted)) {
            viewer.ShowAnalysis(request, false); note.Dock = DockStyle.Top; note.Height = 32;
            var close = DesktopTheme.Button("Close"); close.DialogResult = DialogResult.Cancel;
            dialog.CancelButton = close; var buttons = Flow(close); buttons.Dock = DockStyle.Bottom;
            // WinForms docks controls in reverse order of addition, so the note and the buttons
            // added after the viewer claim their top and bottom edges first.
            dialog.Controls.Add(viewer); dialog.Controls.Add(note); dialog.Controls.Add(buttons); dialog.ShowDialog(this);
        }
    }

    /// <summary>
    /// A new settings object is built on each read, and the review setup is passed only in guided
    /// (Fast Track) mode.
    /// </summary>
    private ContactPromptSettings PromptSettings {
        get { return new ContactPromptSettings(ActiveProject, guidedContact ? reviewView.Setup : null); }
    }

    /// <summary>
    /// Outside guided mode, a follow-up prompt is used once the active project's chat has at least
    /// one turn. In guided mode it depends on this session's decisions: for example, 0 accepted and
    /// 1 skipped gives 1 &gt; 0, which is true.
    /// </summary>
    private bool UseFollowUpPrompt {
        get {
            if (!guidedContact || reviewView.Setup == null) return ActiveProject != null && ActiveProject.Chat.Turns.Count > 0;
            return reviewView.SessionAccepted + reviewView.SessionSkipped > 0;
        }
    }

    /// <summary>
    /// Lays out a 2×2 grid of equal halves, with prompt and draft on top and analysis and
    /// assessment below.
    /// </summary>
    private Control BuildEditors() {
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Margin = new Padding(0) };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        // The suggestions dialog opens seeded with the current notes text.
        promptSuggestions.Click += delegate { PromptSuggestions.Show(this, null, notes.Text); };
        var contextCard = EditorCard("Prompt & context", "Edit the prompt OutNet uses for this request.", notes, DesktopTheme.MenuButton("Prompt", previewPrompt, resetPrompt, promptSuggestions, copyToChat, importWebsiteResult, pasteWebsiteResult));
        var messageCard = EditorCard("Message draft", "Review and edit the draft before sending.", draft, copy);
        var analysisCard = EditorCard("AI analysis", "Edit the analysis or import a browser response.", evidence, DesktopTheme.MenuButton("Analysis", pasteResearch, generateFromResearch, viewAssessment));
        var assessmentCard = EditorCard("Final assessment", "Edit before saving.", assessmentEditor, null);
        // Edits are mirrored into reviewAssessment, which ShowAssessment and the viewAssessment
        // button state both read.
        assessmentEditor.TextChanged += delegate { reviewAssessment = assessmentEditor.Text; ScheduleWorkspaceSave(); UpdateControls(); };
        evidence.TextChanged += delegate { ScheduleWorkspaceSave(); UpdateControls(); };
        // Each card keeps 6px on its inner side, giving a 12px gutter between the columns, plus
        // 12px below the top row.
        contextCard.Margin = new Padding(0, 0, 6, 12); messageCard.Margin = new Padding(6, 0, 0, 12);
        layout.Controls.Add(contextCard, 0, 0); layout.Controls.Add(messageCard, 1, 0);
        // The bottom row reuses the top row's margins so the columns line up.
        analysisCard.Margin = contextCard.Margin; assessmentCard.Margin = messageCard.Margin;
        layout.Controls.Add(analysisCard, 0, 1); layout.Controls.Add(assessmentCard, 1, 1);
        return layout;
    }

    /// <summary>
    /// Stacks three rows: a 38px title row, a 27px help row, and the editor filling the rest. The
    /// second column auto-sizes to the optional action button.
    /// </summary>
    private static Control EditorCard(string title, string description, Control editor, Button action) {
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 2 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 27));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var caption = DesktopTheme.Label(title, DesktopTheme.Section, DesktopTheme.Ink);
        layout.Controls.Add(caption, 0, 0);
        // Without an action button, the caption spans both columns instead.
        if (action != null) {
            action.Margin = new Padding(0, 1, 0, 1);
            layout.Controls.Add(action, 1, 0);
            // On resize, the caption falls back to the Strong font when the width left of the
            // button is too small for the title in Section. For example, width 300 and button 90
            // leave 206, so a title measuring 220 switches fonts.
            layout.SizeChanged += delegate {
                int remaining = layout.ClientSize.Width - action.Width - 4;
                caption.Font = remaining >= TextRenderer.MeasureText(title, DesktopTheme.Section).Width ? DesktopTheme.Section : DesktopTheme.Strong;
            };
        } else layout.SetColumnSpan(caption, 2);
        var help = DesktopTheme.Label(description, DesktopTheme.Small, Muted);
        layout.Controls.Add(help, 0, 1); layout.SetColumnSpan(help, 2);
        var editorFrame = new DesktopTheme.RoundedPanel { Dock = DockStyle.Fill, Editor = true, Padding = new Padding(17, 14, 14, 14), Margin = new Padding(0, 3, 0, 0) };
        // Repaints the rounded frame whenever focus enters or leaves the editor.
        editor.Enter += delegate { editorFrame.Invalidate(); }; editor.Leave += delegate { editorFrame.Invalidate(); };
        editorFrame.Controls.Add(editor);
        layout.Controls.Add(editorFrame, 0, 2); layout.SetColumnSpan(editorFrame, 2);
        return Card(layout);
    }

    /// <summary>
    /// Wraps content in a filled rounded panel with fixed padding.
    /// </summary>
    private static Control Card(Control content) {
        var card = new DesktopTheme.RoundedPanel { Dock = DockStyle.Fill, Padding = new Padding(14, 8, 14, 10), Margin = new Padding(0) };
        card.Controls.Add(content); return card;
    }

    /// <summary>
    /// Makes sure a ChatGPT session and model list exist before analysing a review, then starts the
    /// analysis and pulses the context action.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031")]
    private async void StartReviewAnalysis(ContactReview item) {
        // Connect is awaited only for the built-in provider when there is neither a usable nor a
        // renewable session.
        if (ActiveProvider.BuiltIn && !CanAnalyze && !CanRenew) await Connect();
        // Without a configured provider, models reload whenever ChatGPT can analyse or renew. With
        // one, they load only if the list is empty.
        if (!ProviderConfigured ? CanAnalyze || CanRenew : models.Items.Count == 0) await LoadModels();
        await StartAnalysis(item); PulseContextAction();
    }

    /// <summary>
    /// The dialog gets the contact's name, the stored assessment, the contact's own profile address
    /// and the assessment source's address. Answering Yes opens the source address.
    /// </summary>
    private void ShowAssessment() {
        string url = ConnectionImport.ProfileAddress(reviewAssessmentSource);
        LinkedInConnection contact = currentReview.Contact;
        using (var dialog = new ContactAssessmentDialog(contact.Name, reviewAssessment, ConnectionImport.ProfileAddress(contact.ProfileUrl), url)) if (dialog.ShowDialog(this) == DialogResult.Yes) OpenLinkedInProfile(url);
    }

    /// <summary>
    /// Reads the saved "chat" account. Expected storage errors leave `account` unchanged and ask
    /// the user to reconnect, and any other error is rethrown.
    /// </summary>
    private void LoadAccount() {
        try { account = store.Read<Account>("chat"); }
        catch (Exception error) { if (!IsOperationError(error)) throw; SetFeedback("The saved account could not be read. Reconnect to continue.", Red); }
        UpdateControls();
    }

    /// <summary>
    /// As written, this only reports that plan connections are unavailable, and otherwise completes
    /// without doing anything.
    /// </summary>
    private async Task Connect() {
        if (!OAuth.PlanConnectionAvailable) {
            SetFeedback("ChatGPT account connections are not available in this version.", Red);
            UpdateControls();
            return;
        }
    }

    /// <summary>
    /// Removes both saved entries and resets renewal state and models. If either Forget throws, the
    /// later resets in the same block are skipped.
    /// </summary>
    private void Disconnect() {
        try { store.Forget("chat-registration"); store.Forget("chat"); account = null; renewalNeedsSaving = false; renewalRetryAt = 0; models.Items.Clear(); SetFeedback("The analysis account was disconnected.", Muted); }
        catch (Exception error) { if (!IsOperationError(error)) throw; SetFeedback("Windows could not remove the saved account.", Red); }
        UpdateControls();
    }

    /// <summary>
    /// A configured provider lists models with its API key, while the built-in provider lists plan
    /// models through the premium client. Either path returns a completed task when it has nothing
    /// to load.
    /// </summary>
    private Task LoadModels() {
        var provider = ActiveProvider;
        if (!provider.BuiltIn) {
            var key = providerKey; if (!ProviderConfigured) return Task.FromResult(0);
            return RunOperation("Loading " + provider.Name + " models…", TimeSpan.FromSeconds(50), async token => {
                var listed = await ProviderAnalysis.ListModels(provider, key, token);
                if (token.IsCancellationRequested || providerKey != key) return;
                if (listed.Length == 0) throw new InvalidOperationException(provider.Name + " returned no compatible text models.");
                // A provider counts as verified only after it returns at least one model.
                verifiedProviders.Add(provider.Id);
                SetModels(listed, preferences.Model); UpdateControls();
                SetFeedback(provider.Name + " models refreshed. Analysis will still be requested only when you choose.", Muted);
            });
        }
        // The ChatGPT path needs a session that can analyse or be renewed.
        if (!CanAnalyze && !CanRenew) return Task.FromResult(0);
        return RunOperation("Loading models available through your ChatGPT plan…", TimeSpan.FromSeconds(50), async token => {
            var available = await UsePremiumClient((session, sessionToken) => AnalysisClient.ListModels(session, sessionToken), token);
            if (available.Length == 0) throw new InvalidOperationException("This plan did not return compatible analysis models.");
            // Preselects the first model whose effort is "medium", falling back to the saved
            // preference. For example, [low, medium] selects the second entry.
            SetModels(available, available.FirstOrDefault(item => item.Effort == "medium")?.Slug ?? preferences.Model);
            UpdateControls(); SetFeedback("ChatGPT models are ready. Choose an effort, then click Run.", Muted);
        });
    }

    /// <summary>
    /// FindIndex gives -1 for an unknown slug, and Math.Max turns that into 0, so the first model
    /// is chosen. An empty array leaves nothing selected.
    /// </summary>
    private void SetModels(ChatModel[] available, string selected) { models.Items.Clear(); models.Items.AddRange(available); if (available.Length > 0) models.SelectedIndex = Math.Max(0, Array.FindIndex(available, model => model.Slug == selected)); }

    /// <summary>
    /// Website mode wins first, then the built-in ChatGPT path, and only then the configured
    /// provider, which is the only path that receives `automatic`.
    /// </summary>
    private Task RunOutreachAnalysis(bool automatic = false) { return UsesWebsiteForAnalysis ? CopyToActiveAi() : ActiveProvider.BuiltIn ? RunAnalysis() : RunProviderAnalysis(automatic); }

    /// <summary>
    /// Silently does nothing when there is no session, no selected model or only blank notes.
    /// </summary>
    private Task RunAnalysis() {
        var selected = models.SelectedItem as ChatModel; var input = notes.Text;
        if ((!CanAnalyze && !CanRenew) || selected == null || string.IsNullOrWhiteSpace(input)) return Task.FromResult(0);
        // Applies the preferred effort to a copy of the selected model.
        selected = selected.WithEffort(preferences.Effort);
        // Asks only when the preference is set and a draft exists, and answering No stops before
        // any operation begins.
        if (preferences.ConfirmDraftReplacement && draft.TextLength > 0 && MessageBox.Show(this, "Replace the current draft when the new analysis finishes?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return Task.FromResult(0);
        // Settings are captured now, so later changes to guided mode do not alter this request.
        var settings = PromptSettings;
        return RunOperation("Connecting to ChatGPT…", TimeSpan.FromMinutes(5), token => CompleteAnalysis(selected, input, settings, new AnalysisProgress(), token));
    }

    /// <summary>
    /// Runs the assessment through the premium client, drops the result if the operation was
    /// cancelled or the window is closing, saves it as a turn, and only then fills the editors.
    /// </summary>
    private async Task CompleteAnalysis(ChatModel selected, string input, ContactPromptSettings settings, AnalysisProgress progress, CancellationToken token) {
        ContactAssessment result = await UsePremiumClient(async (session, sessionToken) => {
            progress.Stage("Checking your ChatGPT plan");
            progress.Stage("Waiting for ChatGPT to answer");
            // The profile address and contact are passed only while a review is open.
            return await AnalysisClient.Assess(session, selected, input, currentReview == null ? null : currentReview.Contact.ProfileUrl, sessionToken, null, settings.Rules, null, currentReview == null ? null : currentReview.Contact, settings.ReferenceNotes, progress, true);
        }, token);
        if (token.IsCancellationRequested || closing) return;
        currentAnalysisTurn = null;
        string assessment = result.Summary;
        // When the model returned no draft, the analysis text becomes the draft.
        string draftText = string.IsNullOrWhiteSpace(result.Draft) ? result.Analysis : result.Draft;
        OutreachTurn turn = new OutreachTurn { Prompt = input, Context = "ChatGPT · " + selected, Draft = draftText, Summary = assessment, Analysis = result.Analysis, Rules = settings.Rules };
        // When saving fails, the editors keep their old text, although currentReview and
        // currentAnalysisTurn were already updated by SaveAnalysisTurn.
        if (!SaveAnalysisTurn(projectBook == null ? null : ActiveProject, turn)) return;
        LogEvent("analysis-response", "The notes were interpreted and a response was received. The details were stored in the latest analysis turn.");
        // A delivered analysis ends guided mode.
        assessmentEditor.Clear(); guidedContact = false;
        // Setting the editor text fires its TextChanged handler, which then overwrites
        // reviewAssessment with the readable form.
        if (currentReview != null) { reviewAssessment = assessment; reviewAssessmentSource = null; SetAssessmentText(assessment); }
        draft.Text = AnalysisPresentation.WindowsText(draftText); evidence.ShowAnalysis(result.Analysis, false, null); UpdateControls();
        SetFeedback("Analysis delivered.", Green);
    }

    /// <summary>
    /// Records the contact details and the turn before checking the project book, so they are kept
    /// even when saving fails. It returns true only when the turn was written to disk.
    /// </summary>
    private bool SaveAnalysisTurn(OutreachProject project, OutreachTurn turn) {
        currentReview = reviewView.SaveContactDetails(currentReview, turn.Summary); currentAnalysisTurn = turn;
        if (projectBook == null) { SetFeedback("Draft ready. OutNet could not open its saved history.", Red); return false; }
        // The completion time is stored as a round-trip ("o") UTC timestamp in invariant culture.
        turn.CompletedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        // With no project, the turn is filed as a general analysis.
        var updated = project == null ? projectBook.WithGeneralAnalysis(turn) : projectBook.WithProject(project.WithTurn(turn));
        // On a failed save, the updated book is still kept in memory so this launch can use the
        // analysis.
        if (!SaveProjects(updated)) { projectBook = updated; SetFeedback("Draft ready. This analysis is available for this launch. OutNet could not save it.", Red); return false; }
        return true;
    }

    /// <summary>
    /// Does nothing while another task runs, without a refresh token, when renewal is impossible,
    /// or before EarliestRefreshAt. It takes the shared operation slot so the controls show as
    /// busy.
    /// </summary>
    private async Task RenewInBackground() {
        if (operation != null || account == null || !OAuth.HasRefreshToken(account) || !CanRenew || OAuth.Now < account.EarliestRefreshAt) return;
        operation = new CancellationTokenSource(); UpdateControls();
        // Renewal failures, including cancellation, sign-in, HTTP and expected storage errors, are
        // reported. Any other exception is rethrown after the finally block frees the slot.
        try { await RenewSession(operation.Token); if (!closing) SetFeedback("ChatGPT was renewed automatically.", Muted); }
        catch (Exception error) { if (!IsOperationError(error) && !(error is OperationCanceledException || error is SignInException || error is HttpRequestException)) throw; if (!closing) SetFeedback(error is OperationCanceledException ? "Automatic renewal was cancelled." : "Automatic renewal failed.", Red); }
        finally { operation.Dispose(); operation = null; if (!closing) UpdateControls(); }
    }

    /// <summary>
    /// With no valid access token, renews first, or throws through RequireAnalysisAccess when
    /// renewal is impossible. A rejected request is retried exactly once after renewing, and a
    /// second rejection propagates.
    /// </summary>
    private async Task<T> UseChatSession<T>(Func<Account, CancellationToken, Task<T>> request, CancellationToken token) {
        if (!CanAnalyze) { if (!CanRenew) { RequireAnalysisAccess(); throw new InvalidOperationException("OutNet will renew the saved Analysis session automatically."); } await RenewSession(token); }
        try { return await request(account, token); } catch (ChatAccessRejectedException) when (CanRenew) { await RenewSession(token); return await request(account, token); }
    }

    /// <summary>
    /// On a storage error, marks the account for a later save. With reportFailure, it also raises a
    /// SignInException so the caller stops.
    /// </summary>
    private void SaveRenewedAccount(bool reportFailure) {
        try { store.Save("chat", account); renewalNeedsSaving = false; }
        catch (Exception error) { if (!IsOperationError(error)) throw; renewalNeedsSaving = true; if (reportFailure) throw new SignInException("OutNet renewed the session and will retry saving it to Windows."); }
    }

    /// <summary>
    /// The checks run in order: a disabled plan asks for access, a renewable session promises
    /// renewal, and otherwise the user must connect.
    /// </summary>
    private void RequireAnalysisAccess() { if (CanAnalyze) return; if (account != null && !account.PlanEnabled) throw new SignInException("Grant ChatGPT plan access to continue using Analysis."); if (CanRenew) throw new SignInException("OutNet will renew the saved Analysis session automatically."); throw new SignInException("Connect ChatGPT to continue using Analysis."); }

    /// <summary>
    /// Runs one cancellable task under a time limit and returns immediately if another is already
    /// running. Expected errors become feedback and log entries, while out-of-memory and unexpected
    /// errors propagate after cleanup.
    /// </summary>
    private async Task Work(string message, TimeSpan limit, Func<CancellationToken, Task> action) {
        if (operation != null) return;
        // If the token source cannot be created, the task never starts and the slot stays free.
        try { operation = new CancellationTokenSource(); } catch (OutOfMemoryException) { throw; } catch (Exception error) when (IsOperationError(error)) { SetFeedback("OutNet could not start this task.", Red); return; }
        try {
            operation.CancelAfter(limit); SetFeedback(message, Muted); UpdateControls();
            await action(operation.Token);
        } catch (OutOfMemoryException) {
            throw;
        } catch (OperationCanceledException) {
            // Both the CancelAfter timeout and a user cancel arrive here as cancellation.
            SetFeedback(closing ? "Closing…" : "Cancelled.", Muted); LogEvent("operation-cancelled", message);
        } catch (Exception error) when (IsOperationError(error)) {
            // InvalidOperationException messages are shown verbatim, other expected errors get a
            // generic line, and the log keeps the full exception.
            SetFeedback(error is InvalidOperationException ? error.Message : "OutNet could not complete this task.", Red); LogEvent("operation-failed", (error is InvalidOperationException ? error.Message + "\n\n" : "") + error);
        } finally {
            // Cancels before disposing so any work still holding the token stops, then frees the
            // slot and refreshes the controls.
            operation.Cancel(); try { operation.Dispose(); } catch (ObjectDisposedException) { } operation = null; UpdateControls();
        }
    }

    /// <summary>
    /// Usable only with plan connections available, a plan-enabled account, a non-blank access
    /// token and an expiry still after OAuth.Now.
    /// </summary>
    private bool CanAnalyze { get { return OAuth.PlanConnectionAvailable && account != null && account.PlanEnabled && !string.IsNullOrWhiteSpace(account.AccessToken) && account.ExpiresAt > OAuth.Now; } }
    private bool CanRenew { get { return OAuth.PlanConnectionAvailable && OAuth.HasRefreshToken(account) && account.PlanEnabled; } }
    /// <summary>
    /// Due once past EarliestRefreshAt and either unusable or expiring within 120 (in OAuth.Now's
    /// units). For example, ExpiresAt = Now + 100 is due.
    /// </summary>
    private bool RenewalDue { get { return CanRenew && OAuth.Now >= account.EarliestRefreshAt && (!CanAnalyze || account.ExpiresAt <= OAuth.Now + 120); } }

    /// <summary>
    /// Derives every enabled, visible and text state from the operation slot, pendingSend, the
    /// provider and the account. It returns early while closing.
    /// </summary>
    private void UpdateControls() {
        if (closing) return; bool idle = operation == null;
        if (reviewView != null) reviewView.SetAnalysisAvailable(idle && pendingSend == null);
        reviewActions.Visible = currentReview != null; OutreachProject project = ActiveProject;
        projects.Enabled = idle && projectBook != null; newChat.Enabled = idle && project != null; startWebsiteChat.Enabled = idle;
        resetPrompt.Enabled = idle && currentReview != null; previewPrompt.Enabled = idle && notes.Text.Trim().Length > 0;
        // ChatIndex is zero-based, so index 0 with three turns shows "Chat 1 · 3".
        projectStatus.Text = projectBook == null ? "Projects unavailable" : (project == null ? "No project selected" : guidedContact ? project.Name + " · Fast Track" : project.Name + " · Chat " + (project.ChatIndex + 1) + " · " + project.Chat.Turns.Count);
        recordOutcome.Enabled = idle && currentReview != null;
        openReviewProfile.Enabled = idle && currentReview != null && currentReview.Contact.ProfileUrl != null;
        openReviewProfile.Text = string.IsNullOrWhiteSpace(draft.Text) ? "Open profile" : "Copy & open LinkedIn";
        viewAssessment.Enabled = idle && currentReview != null && !string.IsNullOrWhiteSpace(reviewAssessment);
        connect.Enabled = idle; AiProvider provider = ActiveProvider;
        // The connect button appears only for the built-in provider with plan connections
        // available and no usable or renewable session.
        connect.Visible = provider.BuiltIn && OAuth.PlanConnectionAvailable && !CanAnalyze && !CanRenew;
        connect.Text = account == null ? "Continue with ChatGPT" : "Reconnect ChatGPT";
        disconnect.Enabled = idle && account != null; disconnect.Text = OAuth.PlanConnectionAvailable ? "Disconnect" : "Remove saved ChatGPT authorization"; disconnect.Visible = provider.BuiltIn && account != null;
        cancel.Enabled = !idle; cancel.Visible = operation != null;
        providerPicker.Enabled = providerConnection.Enabled = connectProvider.Enabled = idle; outreachProviderPicker.Enabled = idle; outreachProviderPicker.Invalidate(); UpdateAiConnectionActions();
        refresh.Enabled = idle && (provider.BuiltIn ? CanAnalyze || CanRenew : ProviderConfigured);
        models.Enabled = idle && CanSelectForOutreach(provider) && models.Items.Count > 0; reasoningEffort.Enabled = provider.BuiltIn && idle && reasoningEffort.DropDownItems.Count > 1;
        // A local provider reviewing a contact without a web research key first asks the user to
        // set that key up.
        run.Text = UsesWebsiteForAnalysis ? "Copy prompt & open AI" : provider.IsLocal && currentReview != null && webResearchKey == null ? "Set up web research" : "Run analysis";
        run.Enabled = idle && pendingSend == null && notes.Text.Trim().Length > 0 && (UsesWebsiteForAnalysis || (CanSelectForOutreach(provider) && models.SelectedItem != null));
        // All four editors become read-only while a task runs.
        notes.ReadOnly = assessmentEditor.ReadOnly = evidence.ReadOnly = draft.ReadOnly = !idle;
        copy.Enabled = idle && draft.TextLength > 0; copyToChat.Enabled = !provider.IsLocal && idle && pendingSend == null && notes.Text.Trim().Length > 0; pasteResearch.Enabled = idle && pendingSend == null; generateFromResearch.Enabled = pasteResearch.Enabled && !string.IsNullOrWhiteSpace(evidence.Source); importCopiedResult.Enabled = pasteWebsiteResult.Enabled = importWebsiteResult.Enabled = idle && pendingSend == null;
        history.Enabled = idle; UpdateGuidedControls(idle);
        // Account text falls back in order: non-built-in provider, then plan connections
        // unavailable, then no account, then the account's state.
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
        // Priority runs from usable, to renewable, to needing sign-in with the plan enabled, to
        // plan access unavailable.
        accountText.Text = CanAnalyze ? "Using ChatGPT plan · " + display : CanRenew ? "Automatic renewal · " + display : account.PlanEnabled ? "Sign-in required · " + display : "Plan access unavailable · " + display;
    }

    /// <summary>
    /// Ignored while closing. The tooltip repeats the message so it can be read in full.
    /// </summary>
    private void SetFeedback(string message, Color color) {
        if (closing) return;
        feedback.ForeColor = color; feedback.Text = message; feedbackDetails.SetToolTip(feedback, message);
    }

    /// <summary>
    /// A failed workspace flush blocks a user-initiated close. Other close reasons continue, and
    /// `closing` is set before cancelling so that later callbacks skip the UI.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e) {
        if (!FlushWorkspace() && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; MessageBox.Show(this, "OutNet could not save your latest edits. Check access to the local data folder before closing.", Text); return; }
        closing = true;
        if (operation != null) operation.Cancel(); expiry.Dispose(); licenseTimer.Dispose(); workspaceSaveTimer.Dispose(); feedbackDetails.Dispose();
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Lists the failures treated as expected and reported to the user, while callers rethrow any
    /// other exception. InvalidOperationException also covers ObjectDisposedException, and
    /// ArgumentException covers ArgumentNullException.
    /// </summary>
    private static bool IsOperationError(Exception error) {
        return error is IOException || error is UnauthorizedAccessException || error is FormatException || error is CryptographicException || error is InvalidOperationException || error is ArgumentException || error is System.ComponentModel.Win32Exception;
    }

    /// <summary>
    /// Builds a single non-wrapping row that grows and shrinks to fit its controls.
    /// </summary>
    private static FlowLayoutPanel Flow(params Control[] controls) { var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = new Padding(0) }; panel.Controls.AddRange(controls); return panel; }
    /// <summary>
    /// Converts the assessment to its readable form before showing it.
    /// </summary>
    void SetAssessmentText(string text) { assessmentEditor.Text = AnalysisPresentation.ReadableAssessment(text); }
}
