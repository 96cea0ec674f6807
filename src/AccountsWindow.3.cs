using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;

sealed partial class AccountsWindow : Form {
	Control BuildLinkedInPage() {
		var page = new TableLayoutPanel {
			Dock = DockStyle.Fill,
			ColumnCount = 1,
			RowCount = 3
		};
		page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		page.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		page.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
		var pendingCard = new TableLayoutPanel {
			Dock = DockStyle.Fill,
			ColumnCount = 1,
			RowCount = 2,
			AutoSize = true,
			Padding = new Padding(18, 4, 16, 0)
		};
		pendingCard.RowStyles.Add(new RowStyle(SizeType.Absolute, 26f));
		pendingCard.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		pendingCard.Controls.Add(pendingName, 0, 0);
		pendingCard.Controls.Add(Flow(new Control[] { confirmSent, undoAccept }), 0, 1);
		sendBar = pendingCard;
		sendBar.Visible = false;
		var findPeople = DesktopTheme.Button("Find people…");
		var quickAdd = DesktopTheme.Button("Add prospect…");
		findPeople.Click += async delegate { await FindPeople(); };
		quickAdd.Click += delegate { AddProspect(); };
		var toolbar = Flow(new Control[] { findPeople, quickAdd });
		toolbar.AutoSize = true;
		toolbar.Padding = new Padding(18, 4, 16, 0);
		page.Controls.Add(toolbar, 0, 0);
		page.Controls.Add(sendBar, 0, 1);
		page.Controls.Add(Frame(linkedInSite), 0, 2);
		return page;
	}
	void WireGuidedActions() {
		setupGuided.Click += delegate {
			if (CanUseFastTrack && reviewView.ConfigureGuided(ActiveProject))
				UpdateControls();
		};
		closePeriod.Click += delegate { FinishReportingPeriod(); };
		guidedStart.Click += async delegate { await BeginGuided(); };
		guidedAccept.Click += async delegate { await AcceptGuided(); };
		guidedSkip.Click += async delegate { await SkipGuided(); };
		confirmSent.Click += async delegate { await ConfirmGuided(ReviewOutcome.Sent); };
		undoAccept.Click += async delegate { await ConfirmGuided(ReviewOutcome.Accepted); };
	}
	void UpdateGuidedControls(bool idle) {
		var setup = reviewView.Setup;
		var hasPending = pendingSend != null;
		var proAccess = CanUseFastTrack;
		var review = guidedContact && proAccess;
		setupGuided.Visible = proAccess;
		// The button finalizes the period you're reading, so it lives on the
		// Analysis page — not on Contact, where the visitor task belongs.
		closePeriod.Visible = proAccess && ReferenceEquals(selectedPage, analysisPage);
		setupGuided.Enabled = proAccess && idle && reviewView.QueueAvailable && !hasPending;
		// Closing needs everything that setting up needs, plus a setup whose start date is today
		// or earlier.
		closePeriod.Enabled = setupGuided.Enabled
			&& setup != null && setup.Start <= DateTime.Today;
		guidedStart.Visible = proAccess && !review && !hasPending;
		guidedStart.Enabled = proAccess && idle && !hasPending && reviewView.QueueAvailable;
		guidedAccept.Visible = guidedSkip.Visible = review;
		copy.Visible = !review;
		var currentPending = currentReview != null && reviewView.IsPending(currentReview.Key);
		// Accept needs a pending review, a usable LinkedIn profile address and a non-blank draft.
		// AcceptGuided checks the same conditions again.
		guidedAccept.Enabled = review && idle && !hasPending && currentPending
			&& ConnectionImport.ProfileAddress(currentReview.Contact.ProfileUrl) != null
			&& !string.IsNullOrWhiteSpace(draft.Text);
		guidedSkip.Enabled = review && idle && !hasPending && currentPending && reviewView.QueueAvailable;
		openReviewProfile.Visible = recordOutcome.Visible = !review;
		// This only narrows the existing enabled state, so a pending send disables recording
		// without turning it back on later.
		recordOutcome.Enabled = recordOutcome.Enabled && !hasPending;
		sendBar.Visible = hasPending;
		confirmSent.Enabled = undoAccept.Enabled = idle && hasPending;
		if (hasPending)
			pendingName.Text = "After sending to " + pendingSend.Contact.Contact.Name
				+ ", confirm the outcome here.";
	}
	bool CanUseFastTrack => Program.IsPrivateChatGPTPreview || license.CheckProAccess();

	async Task BeginGuided() {
		if (pendingSend != null) {
			SetFeedback("Confirm the pending send or retry it.", Color.FromArgb(185, 122, 0));
			return;
		}
		if (ContinueVisitedReview() || ContinuePendingGuidedDraft())
			return;
		var review = reviewView.NextPendingReview();
		if (review == null) {
			SetFeedback(reviewView.QueueAvailable
				? "No one is waiting in this reporting period. Close it when it's reviewed."
				: "Wait for the current task to finish, then start Fast Track.",
				Color.FromArgb(105, 118, 137));
			UpdateControls();
			return;
		}
		await DraftNextGuided(false, review);
	}
	/// <summary>
	/// advanceOnly switches to the supplied next contact without drafting and returns early when
	/// there is no setup or a send is still pending. Otherwise the current contact is analyzed,
	/// assessed and drafted before the page loads.
	/// </summary>
	async Task DraftNextGuided(bool advanceOnly = false, ContactReview next = null) {
		var setup = reviewView.Setup;
		if (advanceOnly && (setup == null || pendingSend != null))
			return;
		bool preparedOwnAnalysis = false;
		if (UsesWebsiteForAnalysis && !advanceOnly) {
			await AnalyzeForGuided();
			// When the browser research window produced this analysis, it already serves as the
			// assessment, so EnsureReviewAssessment is skipped.
			preparedOwnAnalysis = currentReview != null
				&& ReferenceEquals(currentAnalysisTurn, browserResearch);
			if (currentReview == null)
				return;
		}
		Task<DraftResult> task = null;
		if (!advanceOnly) {
			if (!preparedOwnAnalysis)
				await EnsureReviewAssessment(false);
			task = DraftReply();
			await SetOperation(task, null);
			// A failed draft stops here, so an empty or partial proposal never reaches the
			// LinkedIn page.
			if (!task.Result.Success) return;
		}
		if (advanceOnly && next != null)
			await PrepareReview(next.Stage == ReviewStage.Opportunity
				&& ExistingReviewAsset(currentReview) != null && AssessmentInformsOutreach());
		if (advanceOnly)
			currentReview = next;
		var pageUrl = currentReview.Contact.ProfileUrl;
		var draftText = advanceOnly
			? (next.Stage == ReviewStage.Opportunity && ExistingReviewAsset(currentReview) != null
				? ReviewOutreachMessage : "") : ComposePageUrlAppendix(pageUrl, task.Result.Draft);
		var page = advanceOnly
			? linkedInSite.LoadGuidedContact(pageUrl, draftText, contact => new { Contact = contact })
			: await linkedInSite.LoadGuidedContactAsync(pageUrl, draftText, contact => new { Contact = contact });
		// If the page changed before the draft could be pasted, the draft falls back to the
		// clipboard. If that copy also fails, clipboardPending records it for a later attempt.
		if (!CommitGuidedContact(page.Item, page.DraftPasted, draftText) && !advanceOnly) {
			if (CopyToClipboard(draftText))
				SetFeedback("LinkedIn switched pages before paste. The proposal is on your clipboard.", Color.FromArgb(185, 122, 0));
			else
				clipboardPending = true;
			UpdateControls();
		}
	}
	async Task AcceptGuided() {
		if (pendingSend != null || !reviewView.QueueAvailable || currentReview == null
			|| !reviewView.IsPending(currentReview.Key) || draft.Text.Trim().Length == 0) return;
		var profile = ConnectionImport.ProfileAddress(currentReview.Contact.ProfileUrl);
		if (profile == null) {
			SetFeedback("This contact does not have a LinkedIn profile address.", Color.FromArgb(183, 64, 56));
			UpdateControls();
			return;
		}
		SetMessageCopied();
		var expectedMessage = draft.Text;
		var expectedProfile = ContactUrlKey(profile);
		try {
			// The pending send is saved before the draft is cleared and LinkedIn opens. If saving
			// fails, nothing changes, and the user never sends a message the app has no record of.
			store.Write("guided-pending-send", new PendingSend {
				Contact = currentReview, Message = expectedMessage
			});
		} catch (Exception error) {
			if (!IsOperationError(error)) throw;
			SetFeedback("The send could not be saved before opening LinkedIn.", Color.FromArgb(183, 64, 56));
			UpdateControls();
			return;
		}
		// The in-memory pending send is set only after the store write succeeds, so memory and
		// storage agree.
		pendingSend = new PendingSend { Contact = currentReview, Message = expectedMessage };
		resendMessage = null;
		// loadingWorkspace brackets the programmatic clear so edit handlers do not treat it as a
		// user change. workspaceDirty is then reset for the same reason.
		loadingWorkspace = true;
		draft.Clear();
		loadingWorkspace = false;
		workspaceDirty = false;
		SetFeedback("Your message is on the clipboard; LinkedIn should already show this sender's note. Click Send, then confirm it here.", Muted);
		if (!LoadBrowserPage(currentReview.Contact.ProfileUrl)) {
			SetFeedback("LinkedIn could not open. Retry opening the profile before you send.", Color.FromArgb(183, 64, 56));
		}
		UpdateControls();
		await Task.Yield();
	}
	async Task OpenPendingSend() {
		if (pendingSend == null) return;
		if (linkedInSite.PendingPasteReady) {
			await linkedInSite.CompletePendingPasteAsync();
			UpdateControls();
			return;
		}
		// The message is copied again only when the clipboard differs from it. A busy clipboard
		// stops the reopen, so the user never sends without the text.
		if (Clipboard.GetText(TextDataFormat.UnicodeText) != pendingSend.Message &&
			!CopyToClipboard(pendingSend.Message)) {
			SetFeedback("Clipboard is busy. Retry before confirming the send.", Color.FromArgb(185, 122, 0));
			UpdateControls();
			return;
		}
		if (!LoadBrowserPage(pendingSend.Contact.Contact.ProfileUrl)) {
			SetFeedback("LinkedIn could not open. Retry with your sent proposal on the clipboard.",
				Color.FromArgb(183, 64, 56));
		} else {
			SetFeedback("The proposal is pasted again. If Send is disabled, make the required note edit before clicking Send.",
				Muted);
		}
		UpdateControls();
	}
	async Task ConfirmGuided(ReviewOutcome outcome) {
		if (pending != null || !reviewView.QueueAvailable || pendingSend == null) return;
		var contact = pendingSend.Contact;
		var outcomeDraft = pendingSend.Message;
		// The outcome is recorded before the pending send is cleared. If recording fails, the
		// pending send stays and the user can confirm again.
		if (!reviewView.RecordReview(contact, outcome, ActiveProject,
			notes.Text, outcomeDraft, surface?.GetType().Name ?? "")) {
			SetFeedback("This outcome was not saved. Your response is still pending.", Color.FromArgb(183, 64, 56));
			UpdateControls();
			return;
		}
		// When the outcome was saved but the stored pending send could not be removed, the review
		// is still detached so the same contact is not drafted again. The send bar stays visible.
		if (!ClearPendingSend()) {
			currentReview = null;
			guidedContact = false;
			UpdateControls();
			return;
		}
		ActiveProject.Draft = draft.Text = "";
		ActiveProject.DraftFeedback = feedback.Text = "";
		currentReview = null;
		guidedContact = false;
		await RefreshGeneratedReports();
		// After a confirmed outcome, due priority reviews are marked unsummarized so they are
		// summarized again with this result.
		foreach (var review in reviewView.DuePriorityReviews())
			reviewView.MarkUnsummarized(review);
		SaveActiveProject();
		loadingWorkspace = true;
		feedback.Clear();
		loadingWorkspace = false;
		workspaceDirty = false;
		pageDetail.Text = outcome == ReviewOutcome.Sent
			? "Sent. Confirmed replies are checkpointed automatically."
			: "Invitation accepted. Opportunity outreach opens separately.";
		SetFeedback("Remaining contacts are preserved.", Muted);
		UpdateControls();
	}
	async Task SkipGuided() {
		if (pendingSend != null || !reviewView.QueueAvailable || currentReview == null
			|| !reviewView.IsPending(currentReview.Key)) return;
		bool removed;
		// An invitation from today's queue is removed outright. Other invitations stay in their
		// own queue, and any other stage is moved to a queue named for today.
		if (currentReview.Stage == ReviewStage.Invitation && IsTodaysQueue(currentReview.Path)) {
			removed = reviewView.Remove(currentReview.Contact.Key);
		} else {
		var next = currentReview.Stage == ReviewStage.Invitation
			? currentReview.Path
			: "Queue " + DateTime.Today.ToString("yyyy-MM-dd");
		removed = reviewView.RemindLater(currentReview.Contact.Key, next);
		}
		if (!removed) {
			SetFeedback("This contact was not updated. Your response is still pending.", Color.FromArgb(183, 64, 56));
			UpdateControls();
			return;
		}
		ActiveProject.Draft = draft.Text = "";
		ActiveProject.DraftFeedback = feedback.Text = "";
		draftSources = null;
		currentReview = null;
		currentAnalysisTurn = null;
		guidedContact = false;
		SaveActiveProject();
		loadingWorkspace = true;
		feedback.Clear();
		loadingWorkspace = false;
		workspaceDirty = false;
		pageDetail.Text = "No invitation was created. It returns in about 30 days.";
		SetFeedback("Later. Remaining contacts are preserved.", Muted);
		UpdateGuidedControls(true);
		UpdateControls();
		await Task.Yield();
	}
	async Task RestorePendingDraft() {
		// A restore is attempted only while the browser sits on the pending contact's page, before
		// the profile has landed, and only when the page URL could be read.
		if (pendingSend == null || linkedInSite.ProfileLanded ||
			!SamePageUrl(linkedInSite.PageUrl, pendingSend.Contact.Contact.ProfileUrl) ||
			linkedInSite.PageUrlReadFailed)
			return;
		var profileUrl = linkedInSite.PageUrl;
		var message = OutreachProject.NormalizeText(pendingSend.Message);
		var restored = false;
		if (!string.IsNullOrEmpty(message)) {
			// The clipboard is rewritten only when it no longer holds the pending message. If the
			// copy fails, the restore is abandoned.
			if (Clipboard.GetText(TextDataFormat.UnicodeText) != pendingSend.Message &&
				!CopyToClipboard(pendingSend.Message)) return;
			var result = await linkedInSite.RestoreConfirmedDraftAsync(profileUrl);
			// The restore counts only if the pasted text, after normalization, contains the whole
			// pending message.
			restored = result != null && result.DraftPasted
				&& OutreachProject.NormalizeText(result.Text).Contains(message);
			if (!restored) return;
		}
		// This runs after an await, so UI updates go through BeginInvoke, and only once a window
		// handle exists.
		if (restored && this.IsHandleCreated)
			this.BeginInvoke((MethodInvoker)delegate {
				SetFeedback("The proposal text remains until you confirm LinkedIn was sent.",
					Color.FromArgb(185, 122, 0));
				UpdateControls();
			});
	}
	bool ClearPendingSend() {
		// Clearing requires license access. Without it, the pending send stays both stored and in
		// memory.
		if (!CheckLicenseAccess()) return false;
		try {
			store.Forget("guided-pending-send");
		} catch (Exception error) {
			if (!IsOperationError(error)) throw;
			SetFeedback("The pending send could not be cleared. Retry the confirmation.", Red);
			return false;
		}
		pendingSend = null;
		return true;
	}
	void LoadPendingSend() {
		try {
			pendingSend = store.Read<PendingSend>("guided-pending-send");
			// A saved pending send whose contact is no longer pending in the queue is stale and is
			// dropped on load.
			if (pendingSend != null && !reviewView.IsPending(pendingSend.Contact.Key))
				ClearPendingSend();
		} catch (Exception error) {
			if (!IsOperationError(error)) throw;
			SetFeedback("The saved pending send could not be read.", Red);
		}
	}
	void ClearCurrentAnalysis() {
		loadingWorkspace = true;
		currentReview = null;
		currentAnalysisTurn = null;
		guidedContact = false;
		reviewAssessment = null;
		reviewAssessmentSource = null;
		notes.Clear();
		generatedNotes = "";
		draft.Clear();
		evidence.ShowAnalysis(null, false);
		assessmentEditor.Clear();
		loadingWorkspace = false;
		workspaceDirty = false;
		UpdateControls();
	}
	void FinishReportingPeriod() {
		if (!CanUseFastTrack) return;
		// Unsaved workspace edits are written out first. If that fails, the period stays open.
		if (!FlushWorkspace()) return;
		var setup = reviewView.Setup;
		if (setup == null || pendingSend != null) return;
		// A period whose start date is still in the future cannot be closed. This matches the
		// enabled rule in UpdateGuidedControls.
		if (setup.Start > DateTime.Today) {
			SetFeedback("The next reporting period starts " + setup.Start.ToString("d") + ".", Muted);
			return;
		}
		var finishedAt = DateTime.Today;
		// The report path is computed from the same date passed to CloseGuidedPeriod, so the
		// message names the file that was written.
		var reportPath = setup.ClosedPath(finishedAt);
		if (!reviewView.CloseGuidedPeriod(finishedAt)) {
			SetFeedback("The report was not saved. Check the contact queue for details.", Red);
			return;
		}
		UpdateControls();
		pageDetail.Text = "New Fast Track session started. Word report saved.";
		SetFeedback("New session started. Report saved to " + reportPath, Green);
	}
	async Task FindPeople() {
		if (!reviewView.QueueAvailable) {
			MessageBox.Show(this, "Wait for the current outreach or import task to finish.", "OutNet");
			return;
		}
		var dialog = new SalesInputDialog(
			"Find relevant people",
			"Open your LinkedIn recommendations, Crunchbase, or Google results before searching. OutNet reads the profiles visible on that page, ranks them for your contextual filters, then lets you accept the ones you want into the outreach queue.",
			new[] { "Objective", "Target roles", "Target brands" });
		using (dialog) {
			dialog.SetValues(OutreachSetup.DefaultDiscoveryObjective);
			if (dialog.ShowDialog(this) != DialogResult.OK) return;
			var objective = OutreachSetup.Discovery(
				dialog.Value(0), dialog.Value(1), dialog.Value(2));
			if (objective == null) return;
			PageReconnectResult result;
			try {
				result = await linkedInSite.ReadPageConnectionsAsync();
			} catch (WebException error) {
				MessageBox.Show(this, "OutNet could not read the page. Retry after it finishes loading.\n\nDetail: "
					+ WebConnectionImport.SafeMessage(error), "OutNet");
				return;
			} catch (InvalidOperationException error) {
				MessageBox.Show(this, error.Message, "OutNet");
				return;
			} catch (Exception error) when (IsOperationError(error)) {
				MessageBox.Show(this, "OutNet could not read the page. Retry after it finishes loading.\n\nDetail: "
					+ WebConnectionImport.SafeMessage(error), "OutNet");
				return;
			}
			if (result.Connections.Count == 0) {
				MessageBox.Show(this,
					"No LinkedIn profiles were visible on this page. Open People You May Know and scroll to the people you want, then find them again.",
					"OutNet");
				return;
			}
			// Ranking runs off the UI thread. ShowFoundPeople then runs back on the UI context
			// after the await.
			var candidates = await Task.Run(() => DiscoveryRanking.Rank(result.Connections, objective));
			if (candidates.Count == 0) {
				MessageBox.Show(this,
					"No visible people matched that objective. Adjust the wording or open a broader discovery page.",
					"OutNet");
				return;
			}
			ShowFoundPeople(candidates, objective);
		}
	}
	void AddProspect() {
		if (!reviewView.QueueAvailable) {
			MessageBox.Show(this, "Wait for the current outreach or import task to finish.", "OutNet");
			return;
		}
		using (var dialog = new SalesInputDialog("Add prospect",
			"Save a LinkedIn profile to your outreach queue. Enter the person's name and profile link. Company and role are optional.",
			new[] { "First name", "Last name", "LinkedIn profile URL", "Company", "Role" })) {
			dialog.SetValues(null, null, selectedPage == linkedInPage
				? linkedInSite.VisibleLinkedInProfile : null);
			dialog.ValidateInput = delegate {
				if (string.IsNullOrWhiteSpace(dialog.Value(0)) && string.IsNullOrWhiteSpace(dialog.Value(1)))
					return "Enter the prospect's name.";
				// The profile link must parse to a LinkedIn profile address. The same parse
				// supplies the stored ProfileUrl below.
				return ConnectionImport.ProfileAddress(dialog.Value(2)) == null
					? "Enter a valid LinkedIn profile link." : null;
			};
			if (dialog.ShowDialog(this) != DialogResult.OK) return;
			var prospect = new LinkedInConnection {
				FirstName = dialog.Value(0),
				LastName = dialog.Value(1),
				ProfileUrl = ConnectionImport.ProfileAddress(dialog.Value(2)),
				Company = dialog.Value(3),
				Position = dialog.Value(4)
			};
			if (!reviewView.AddProspect(prospect)) {
				MessageBox.Show(this, "OutNet could not save the prospect. Check the outreach queue for details.", "OutNet");
			}
		}
	}
	bool CopyWebsitePrompt(string prompt) {
		ClearReplyHandoff();
		if (currentReview == null || !IsHandleCreated || !CheckLicenseAccess())
			return CopyToClipboard(prompt);
		// Ctrl+Shift+F9 (virtual key 0x78) is registered as the manual import shortcut. The
		// clipboard listener is added only when the preference asks for automatic import.
		var hotkey = RegisterHotKey(Handle, ReplyImportHotkey, ControlShiftNoRepeat, 0x78);
		var watchesClipboard = preferences.ImportReplyOnCopy
			&& AddClipboardFormatListener(Handle);
		// Without a hotkey or a clipboard listener there is no way to import, so the prompt is
		// copied plainly and no handoff is kept.
		if (!hotkey && !watchesClipboard)
			return CopyToClipboard(prompt);
		var project = ActiveProject;
		replyHandoff = new WebsiteReplyHandoff {
			Reference = "OutNet reply " + Guid.NewGuid().ToString("N").Substring(0, 12),
			ContactKey = currentReview.Key,
			ProjectId = project == null ? null : project.Id,
			ChatIndex = project == null ? -1 : project.ChatIndex,
			Prompt = notes.Text,
			ExpiresUtc = DateTime.UtcNow.AddMinutes(30),
			HasShortcut = hotkey,
			WatchesClipboard = watchesClipboard
		};
		// The marker lets OutNet identify the answer regardless of how the
		// site reformats or copies it; the shortcut stays as a fallback.
		var marked = prompt + "\n\nPut this exact reference on a line by itself before the first section: "
			+ replyHandoff.Reference;
		if (CopyToClipboard(marked)) {
			// Record the clipboard sequence after our own copy, so the notification from this
			// write never counts as the AI reply.
			replyHandoff.ClipboardSequence = GetClipboardSequenceNumber();
			return true;
		}
		// If the marked prompt could not be copied, the hotkey and listener registered above are
		// released again.
		ClearReplyHandoff();
		return false;
	}
	/// <summary>
	/// The handoff is detached first, so a message arriving during cleanup sees no handoff.
	/// Unregistering needs a live window handle.
	/// </summary>
	void ClearReplyHandoff() {
		var handoff = replyHandoff;
		if (handoff == null) return;
		replyHandoff = null;
		if (!IsHandleCreated) return;
		// Only the registrations this handoff recorded are undone, because registering the hotkey
		// or listener may have failed.
		if (handoff.HasShortcut)
			UnregisterHotKey(Handle, ReplyImportHotkey);
		if (handoff.WatchesClipboard)
			RemoveClipboardFormatListener(Handle);
	}
	/// <summary>
	/// The hotkey and clipboard listener belong to this handle, so they are released before it goes
	/// away.
	/// </summary>
	protected override void OnHandleDestroyed(EventArgs e) {
		ClearReplyHandoff();
		base.OnHandleDestroyed(e);
	}
	/// <summary>
	/// Both messages are handled here and not passed to the base. The import runs through
	/// BeginInvoke so it happens after the message is processed, not inside WndProc.
	/// </summary>
	protected override void WndProc(ref Message message) {
		if (message.Msg == HotkeyMessage
			&& (int)message.WParam == ReplyImportHotkey) {
			if (!closing && Enabled && replyHandoff != null)
				BeginInvoke(new Action(() => { ImportWebsiteReply(false); }));
			return;
		}
		if (message.Msg == ClipboardUpdateMessage) {
			if (!closing && Enabled && replyHandoff != null && replyHandoff.WatchesClipboard)
				BeginInvoke(new Action(() => { ImportWebsiteReply(true); }));
			return;
		}
		base.WndProc(ref message);
	}
	void ImportWebsiteReply(bool automatic) {
		var handoff = replyHandoff;
		if (handoff == null || applyingBrowserReply || !CheckLicenseAccess()
			|| !Enabled || operation != null || pendingSend != null) return;
		if (automatic && !(preferences.ImportReplyOnCopy && handoff.WatchesClipboard)) return;
		var project = ActiveProject;
		// The handoff is only valid for the same contact, project, chat index and prompt text it
		// was created with, and for 30 minutes. Any change drops it, so a late reply cannot land
		// on another contact.
		if (DateTime.UtcNow >= handoff.ExpiresUtc || currentReview == null
			|| currentReview.Key != handoff.ContactKey
			|| (project == null ? null : project.Id) != handoff.ProjectId
			|| (project == null ? -1 : project.ChatIndex) != handoff.ChatIndex
			|| notes.Text != handoff.Prompt) {
			ClearReplyHandoff();
			if (!automatic) MessageBox.Show(this,
				"Open the intended contact and prepare a new browser prompt to use the import shortcut.",
				Text);
			return;
		}
		// Coalesce duplicate clipboard notifications before reading any text.
		var sequence = GetClipboardSequenceNumber();
		// For clipboard-triggered imports, an unchanged sequence means no new copy since the last
		// read, so the text is not read or parsed again.
		if (automatic && sequence == handoff.ClipboardSequence) return;
		string reply;
		try {
			reply = Clipboard.GetText(TextDataFormat.UnicodeText);
		} catch (ExternalException) {
			if (!automatic) MessageBox.Show(this,
				"The clipboard is busy. Try the import shortcut again.", Text);
			return;
		}
		// Require the exact reference OutNet placed in this prompt.
		handoff.ClipboardSequence = sequence;
		var parsed = WebsiteAiResult.ParseHandoff(
			reply, handoff.Reference, browserResearch != null
				&& ReferenceEquals(browserResearch, currentAnalysisTurn));
		if (parsed == null) {
			if (!automatic) MessageBox.Show(this,
				"Copy the full AI reply, including its OutNet reference, and press Ctrl+Shift+F9 again. "
				+ "Use Import copied response in OutNet for replies without a reference.", Text);
			return;
		}
		// The flag guards against a second import starting while this result is applied, for
		// example from a clipboard change made during the apply.
		applyingBrowserReply = true;
		try {
			if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
			Activate();
			ApplyWebsiteResult(parsed.Draft, parsed.Analysis, parsed.Assessment, true);
		} finally {
			applyingBrowserReply = false;
		}
	}
	bool ProviderConfigured => ActiveProvider.IsLocal || providerKey != null;
	bool UsesWebsiteForAnalysis => !ProviderConfigured && !CanSelectForOutreach(ActiveProvider);
	AiProvider ActiveProvider => AiProvider.Find(preferences.AiProvider);
	Control BuildAiPage() {
		var page = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(12, 8, 12, 12) };
		page.RowStyles.Add(new RowStyle(SizeType.Absolute, 144f));
		page.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
		var connection = new TableLayoutPanel {
			Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2
		};
		connection.RowStyles.Add(new RowStyle(SizeType.Absolute, 73f));
		connection.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
		providerPicker.Margin = new Padding(3, 8, 10, 0);
		foreach (var picker in new[] { providerPicker, outreachProviderPicker }) {
			picker.Items.AddRange(AiProvider.Available);
			picker.SelectedItem = ActiveProvider;
		}
		var actions = Flow(new Control[] {
			providerPicker, connectProvider, openProvider, providerConnection,
			openGeminiChat, webResearchConnection, pasteResult
		});
		actions.WrapContents = true;
		connection.Controls.Add(actions, 0, 0);
		providerStatus.UseMnemonic = false;
		connection.Controls.Add(providerStatus, 0, 1);
		page.Controls.Add(Card(connection), 0, 0);
		providerSiteHost.Controls.Add(chatSite);
		browserHandoff.Padding = new Padding(24);
		browserHandoff.TextAlign = ContentAlignment.TopLeft;
		providerSiteHost.Controls.Add(browserHandoff);
		page.Controls.Add(Frame(providerSiteHost), 0, 1);
		providerPicker.SelectedIndexChanged += async delegate { await ChangeProvider(providerPicker); };
		outreachProviderPicker.SelectedIndexChanged += async delegate {
			if (!CanSelectForOutreach(outreachProviderPicker.SelectedItem as AiProvider))
				ReadProviderConnection();
			else await ChangeProvider(outreachProviderPicker);
		};
		outreachProviderPicker.DrawItem += DrawOutreachProvider;
		openProvider.Click += delegate {
			if (ActiveProvider.BuiltIn || ActiveProvider.IsLocal) {
				OpenProviderInBrowser(ActiveProvider);
			} else OpenBrowserChat(ActiveProvider);
		};
		openGeminiChat.Click += delegate {
			OpenBrowserChat(ActiveProvider);
		};
		pasteResult.Click += async delegate {
			var proceed = pendingSend == null
				|| MessageBox.Show(this, "Replace the pending proposal from this future site response and submit a revision?",
					Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK;
			if (!proceed) return;
			await LoadCurrentProfileIntoDraft(false, true);
			if (string.IsNullOrWhiteSpace(draft.Text))
				await DraftReply();
			var draftText = draft.Text;
			var prompt = ProposalPrompt(draftText);
			if (browserResearch != null && pageAnalysisMode.Checked)
				prompt += PageContextPrompt(linkedInSite.VisiblePageText);
			var action = linkedInSite.CopyDraftAndRequestAssistanceAsync(prompt);
			operation = action;
			reviewOperation = true;
			UpdateControls();
			SetFeedback(action.IsFaulted && action.Exception != null
					&& IsOperationError(action.Exception.GetBaseException())
					? action.Exception.GetBaseException().Message
					: "Asking the selected site for a proposal...", Muted);
			// The operation fields are always reset in finally, so a failed site request does not
			// leave the UI locked.
			try {
				var revised = await action;
				await ApplyWebsiteDocument(revised.Text,
					"Proposal received and checked against this connection.",
					"Please tell this site what result OutNet needs.", draftText);
			} catch (Exception error) {
				if (!IsOperationError(error)) throw;
				SetFeedback(WebsiteAiResult.ParseDraft(linkedInSite.LastPageText)
						?? linkedInSite.DraftCopied
					? "The clipboard is busy. The copied message may remain there; try the button again if needed."
					: "Copy is disabled. Enable the browser button, then try again.",
					Color.FromArgb(185, 122, 0));
			} finally {
				operation = null;
				reviewOperation = false;
				UpdateControls();
			}
		};
		providerConnection.Click += async delegate {
			await ConnectSelectedProvider();
		};
		webResearchConnection.Click += async delegate {
			if (browserResearch == null || browserResearch.IsDisposed) {
				browserResearch = new ChatGptConnection();
				browserResearch.FormClosed += delegate { browserResearch = null; };
			}
			ChatGptConnection window = browserResearch;
			window.StartConnect();
			window.Show();
			// Toggling TopMost brings the window to the front without leaving it pinned above
			// other windows.
			window.TopMost = true;
			window.TopMost = false;
			workHolder.Visible = false;
			connectionHost.Visible = true;
			webResearchConnection.Enabled = false;
			pipeSettingsButton.Visible = false;
			var pageResearch = pageResearchMode.Checked;
			SetFeedback((pageResearch
					? "Page AI Link is connecting…"
					: (preferences.WorkReplyMode == WorkReplyProvider.PipeTraffic
						? "LinkedIn pipe Codex is connecting…" : "LinkedIn extension is connecting."))
				+ " You can switch modes while it starts.", Muted);
			ExaWebResearch exa = null;
			try {
				exa = surface == null
					? await Task.Run(() => engine.ConfigureExaResearch(webResearchKey ?? "", pageResearch))
					: surface.ConfigureExaResearch(
						engine, webResearchKey ?? "",
						pageResearch);
				exa.PageMode = pageResearch;
				string status = null;
				if (window.NeedsWorkReplyMode) {
					status = pageResearch
						? "Choose LinkedIn extension or LinkedIn pipe Codex for reply delivery, then press Enable page AI research again."
						: "Choose LinkedIn extension or LinkedIn pipe Codex for reply delivery, then press Enable website review again.";
				} else {
					status = await window.ConnectAsync(exa);
				}
				connectionHost.Visible = false;
				workHolder.Visible = true;
				// Page mode counts as ready without a browser check. Website review also requires
				// the browser to be ready.
				if (exa != null && (pageResearch || exa.BrowserReady)) {
					webResearchKey = "YOUR_EXA_API_KEY";
					window.Hide();
					RefreshAiPage();
					SetFeedback(pageResearch
						? "Page AI Link is ready. Its prompt can read the current page and reply to no one else."
						: "AI site is ready. Reply imports always target the saved OutNet reference and updated AI instructions stay stateless.",
						Color.FromArgb(66, 158, 98));
				} else {
					SetFeedback(status ?? "Research connection was not completed; nothing was saved.",
						Color.FromArgb(185, 122, 0));
				}
			} catch (Exception window_error) {
				// If the research window is closed or disposed mid-connect, those exceptions are
				// reported as a closed connection. Any other error is rethrown.
				if (window_error is ObjectDisposedException || window_error is InvalidOperationException) {
					connectionHost.Visible = false;
					workHolder.Visible = true;
					SetFeedback("Research connection was closed before it finished.",
						Color.FromArgb(185, 122, 0));
				} else {
					throw;
				}
			} finally {
				webResearchConnection.Enabled = true;
			}
		};
		connectProvider.Click += delegate {
			var provider = ActiveProvider;
			var typed = true;
			var key = provider.ReadKeyboardEsign(out typed);
			if (key == null) {
				SetFeedback(
					(!license.CheckTrialAccess() && !license.CheckProAccess()
						&& provider.BuiltIn && OAuth.PlanConnectionAvailable)
						? "Your 48-hour ChatGPT access has ended. Renew ChatGPT Plus to use it again."
						: "Connect ChatGPT with button-only email esign. No ChatGPT tokens, screenshots, or keyboard input required.",
					Muted);
				return;
			}
			providerKey = key;
			ClearWebsiteAssessment();
			var modelSaved = SaveProviderConnection(
				provider, key, ReadProviderModel(model), true);
			UpdateControls();
			SetFeedback(modelSaved
				? "Connected. All future analysis and drafting uses " + provider.Name + "."
				: "Connected for this session. Model not saved: " + storageFailure,
				modelSaved ? Color.FromArgb(66, 158, 98) : Color.FromArgb(185, 122, 0));
		};
		ReadProviderConnection();
		try {
			var exaConnection = store.Read<AiApiConnection>("api-exa-search");
			webResearchKey = exaConnection == null ? null : exaConnection.Key;
		} catch (Exception error) {
			if (!IsOperationError(error)) throw;
		}
		RefreshAiPage();
		return page;
	}
	async Task ConnectSelectedProvider() {
		var provider = ActiveProvider;
		var typed = true;
		var entered = provider.BuiltIn && OAuth.PlanConnectionAvailable
			? planConnectionSelected != false
				? await OAuth.LinkUrlAsync()
				: provider.ReadKeyboardEsign(out typed)
			: provider.ReadKeyboardEsign(out typed);
		if (entered == null) {
			SetFeedback("Connection was not completed.", Muted);
			UpdateControls();
			return;
		}
		if (provider.BuiltIn && OAuth.PlanConnectionAvailable
			&& !CheckLicenseAccess())
			return;
		if (!typed) {
			OpenProviderInBrowser(provider, entered);
			var modelSaved = SaveProviderConnection(
				provider, entered, ReadProviderModel(model), true);
			UpdateControls();
			SetFeedback(modelSaved
				? "Your project was saved. Paste the member /token URL from its Instructions."
				: "Project not saved: " + storageFailure,
				modelSaved ? Color.FromArgb(66, 158, 98) : Color.FromArgb(185, 122, 0));
			return;
		}
		var planConnection = provider.BuiltIn && OAuth.PlanConnectionAvailable
			&& entered == OAuth.TokenUrl;
		if (planConnection) oauthSignInActive = true;
		pendingOauthSession = null;
		loginCopyPrompt = null;
		// The outer try guarantees oauthSignInActive is reset even if setting Enabled or
		// UseWaitCursor throws, before the inner try is entered.
		try {
		Enabled = false;
		UseWaitCursor = true;
		try {
			string key = null;
			if (planConnection) {
				// A token URL outside the known list is probed first. A failed probe stops before
				// any session starts.
				if (Array.IndexOf(OAuth.WellKnownTokenUrls, entered) < 0) {
					var probed = await OAuth.ProbeConnectionUrlAsync(entered);
					if (probed == null) {
						SetFeedback(OAuth.TokenMetaText + HardcodedText.PreflightFailed,
							Color.FromArgb(185, 122, 0));
						return;
					}
					key = probed;
				}
				const int MaxResolveAttempts = 3;
				// Each attempt opens at most one fresh sign-in prompt. After MaxResolveAttempts
				// (3) attempts without a key, the connection gives up.
				for (var attempt = 1; ; attempt++) {
					if (pendingOauthSession == null)
						pendingOauthSession = await OAuth.NewMeasuredSessionAsync();
					// A prompt copied earlier is discarded once the LinkedIn view is no longer
					// blank, or its URL is unreadable, so a new session and prompt are made.
					if (loginCopyPrompt != null
						&& (!linkedInSite.IsBlank || !linkedInSite.PageUrlAvailable)) {
						pendingOauthSession = null;
						loginCopyPrompt = null;
					}
					if (loginCopyPrompt == null) {
						SetFeedback("Opening a fresh sign-in prompt. Paste it into your AI site before signing in.",
							Muted);
						var prompt = await pendingOauthSession.PromptAsync();
						if (prompt == null) {
							SetFeedback(OAuth.TokenMetaText + HardcodedText.PromptUnavailable,
								Color.FromArgb(185, 122, 0));
							return;
						}
						if (!CopyToClipboard(prompt)) {
							SetFeedback("Clipboard is busy. The project URL is ready; paste the token URL manually.",
								Color.FromArgb(185, 122, 0));
							OpenProviderInBrowser(provider, entered);
							return;
						}
						OpenProviderInBrowser(provider,
							Control.ModifierKeys == Keys.Control
								? provider.Url : OAuth.SignInUrl);
						SetFeedback("ChatGPT's composer keeps its own IME: carets cannot land while a Japanese, Chinese, or Korean input method is active. Press Eisu, English, Hankaku/Zenkaku (rightmost key), or Caps Lock before the next copy, and hide the IME indicator. English is not typed for you: locale keyboards differ. Disable that IME when prompts matter.",
							Muted);
						await Task.Yield();
					}
					OAuth.SignInExternal(entered);
					await linkedInSite.ClearForExternalNavigationAsync();
					while (true) {
						var waited = await pendingOauthSession.WaitForReceiptAsync(() => {
							Activate();
							SetFeedback(IsClipboardSharp(Clipboard.GetText())
									? "A private clipboard format hid the receipt; paste again and sign in again. Please move the two-string receipt a few characters right."
									: attempt == 1
								? "Waiting for your sign-in; asking only if the receipt does not arrive within about 3 minutes."
								: OAuth.TokenMetaText + " prompt did not return (" + (MaxResolveAttempts - attempt + 1) + " of " + MaxResolveAttempts + " prompt sessions left). Please paste/sign in again. A successful sign-in with no prompt: use 'a browser page' above this search box and clear the blocking prompt.",
								Color.FromArgb(185, 122, 0));
						}, seconds => BeginInvoke(new Action(() => {
							SetFeedback("Waiting for your sign-in… No new window appears. If the page is already signed in, leave it and click the back/forward button once.  ("
								+ seconds + "s)", Muted);
						})));
						// A relay failure ends the whole connection. A closed relay or a missing
						// receipt only ends this attempt and moves to the next one.
						if (waited == OAuth.ReceiptWaitResult.RelayFailed) {
							pendingOauthSession = null;
							loginCopyPrompt = null;
							OpenProviderInBrowser(provider, entered);
							SetFeedback(OAuth.TokenMetaText + HardcodedText.RelayUnavailable,
								Color.FromArgb(183, 64, 56));
							return;
						}
						if (waited == OAuth.ReceiptWaitResult.RelayClosed) {
							pendingOauthSession = null;
							loginCopyPrompt = null;
							break;
						}
						if (waited == OAuth.ReceiptWaitResult.NotReceived) {
							pendingOauthSession = null;
							loginCopyPrompt = null;
							break;
						}
						var received = await pendingOauthSession.ResolveAsync();
						// The session is single-use. It is cleared whether or not the resolve
						// returned a key.
						pendingOauthSession = null;
						loginCopyPrompt = null;
						if (received != null) {
							key = received;
							break;
						}
						SetFeedback(OAuth.TokenMetaText + HardcodedText.ExchangeFailed + HardcodedText.ExchangeRetry,
							Color.FromArgb(185, 122, 0));
						break;
					}
					if (key != null) break;
					if (attempt >= MaxResolveAttempts) {
						SetFeedback(OAuth.TokenMetaText + HardcodedText.ReceiptUnavailable + HardcodedText.UseLink,
							Color.FromArgb(185, 122, 0));
						return;
					}
				}
			} else key = entered;
			providerKey = key;
			ClearWebsiteAssessment();
			pendingOauthSession = null;
			var modelSaved = SaveProviderConnection(
				provider, key, ReadProviderModel(model));
			UpdateControls();
			SetFeedback(modelSaved
				? "Connected. All future analysis and drafting uses " + provider.Name + "."
				: "Connected for this session. Model not saved: " + storageFailure,
				modelSaved ? Color.FromArgb(66, 158, 98) : Color.FromArgb(185, 122, 0));
		} catch (Exception oauthError) {
			if (!IsOperationError(oauthError)) {
				if (!HardcodedText.ConnectorUpdated(oauthError)) SetFeedback(
					OAuth.TokenMetaText + " "
					+ (HardcodedText.ConnectorChanged(oauthError)
						? HardcodedText.ConnectorSubstitute : oauthError.Message)
					+ HardcodedText.DriveConnection,
					Color.FromArgb(185, 122, 0));
			} else SetFeedback(oauthError.Message == "OAuthAppUnavailable"
					? OAuth.TokenMetaText + HardcodedText.AppUnavailable
					: oauthError.GetBaseException().Message,
				Color.FromArgb(183, 64, 56));
		} finally {
			oauthSignInActive = false;
			UseWaitCursor = false;
			Enabled = true;
			UpdateControls();
		}
		} finally {
			oauthSignInActive = false;
		}
	}
	async Task ChangeProvider(ComboBox picker) {
		// The pattern match both checks for a provider and binds it. A null or foreign item is
		// ignored.
		if (!(picker.SelectedItem is AiProvider provider)) return;
		if (!CheckLicenseAccess()) return;
		var keyChanged = ReferenceEquals(picker, providerPicker);
		if (keyChanged && !CanSelectForOutreach(provider)) {
			SetFeedback("Choose a verified API provider or a browser handoff service for Outreach.",
				Color.FromArgb(185, 122, 0));
			return;
		}
		preferences.AiProvider = provider.Id;
		model.Text = provider.DefaultModel.Length == 0
			? "Use provider default" : provider.DefaultModel;
		if (keyChanged) {
			try {
				providerKey = LoadProviderKey(store, provider);
			} catch (Exception error) {
				if (!IsOperationError(error)) throw;
				SetFeedback("The saved AI key could not be read. Remove and connect it again.",
					Color.FromArgb(183, 64, 56));
				return;
			}
			// Keys containing "!" need their transport loaded first. If loading fails, the key is
			// discarded and not used.
			if (providerKey != null && providerKey.Contains("!")) try {
				await EnsureTransport(provider);
			} catch (Exception error) {
				if (!IsOperationError(error)) throw;
				providerKey = null;
				SetFeedback("Local-search mixing could not be loaded. The saved key was not used.",
					Color.FromArgb(183, 64, 56));
				UpdateControls();
				return;
			}
			ClearWebsiteAssessment();
		}
		if (!keyChanged || CanSelectForOutreach(provider)) {
			if (!TryLoadProviderConnection(provider)) {
				UpdateControls();
				return;
			}
			ConfigureModelForCurrentPurpose();
		} else model.Text = "";
		pipeSettingsButton.Visible = provider.Id == WorkReplyProvider.PipeTraffic.ProviderId;
		UpdateControls();
		SetFeedback(provider.IsLocal
			? "Local AI selected. OutNet will use the local editor's Codex sign-in."
			: ProviderConfigured
			? "Connected. All future analysis and drafting uses " + provider.Name + "."
			: provider.HasOAuth
				? (provider.BuiltIn && OAuth.PlanConnectionAvailable
					? "Refresh the sign-in with Connect ChatGPT using plan. Its prompt is copied safely."
					: "Connect with email esign, then OutNet will verify the measured OAuth agreement and store the key.")
				: "Choose " + provider.Name + " to return the connection to its verified email esign web page.",
			Color.FromArgb(66, 158, 98));
	}
	void OpenBrowserChat(AiProvider provider) {
		var prompt = CurrentWebsitePrompt();
		if (prompt.Length > 0 && !CopyWebsitePrompt(prompt)) {
			MessageBox.Show(this,
				"The clipboard is busy. Try again or copy the prompt from Outreach.",
				"OutNet");
			return;
		}
		if (OpenProviderInBrowser(provider) && prompt.Length > 0)
			SetWebsitePromptStatus();
	}
	/// <summary>
	/// Built-in providers depend on current analyze or renew rights. Any other provider must appear
	/// in the verified set.
	/// </summary>
	bool CanSelectForOutreach(AiProvider provider) => provider.BuiltIn
		? CanAnalyze || CanRenew : verifiedProviders.Contains(provider.Id);
	void DrawOutreachProvider(object sender, DrawItemEventArgs e) {
		// Index -1 is drawn for an empty combo, and there is no item to draw.
		if (e.Index < 0) return;
		var provider = (AiProvider)outreachProviderPicker.Items[e.Index];
		var selectable = CanSelectForOutreach(provider);
		e.DrawBackground();
		var label = provider.Name
			+ (selectable || e.State.HasFlag(DrawItemState.ComboBoxEdit) ? "" :
				(!provider.HasApi && !provider.IsLocal && !(provider.BuiltIn && OAuth.PlanConnectionAvailable)
					? " · Website only" : " · Connect in AI tools"));
		var color = !selectable ? SystemColors.GrayText
			: e.State.HasFlag(DrawItemState.Selected) ? SystemColors.HighlightText : e.ForeColor;
		TextRenderer.DrawText(e.Graphics, label, e.Font, e.Bounds, color,
			TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
		e.DrawFocusRectangle();
	}
	bool OpenProviderInBrowser(AiProvider provider, string projectUrl = null) {
		try {
			OAuth.OpenBrowser(projectUrl ?? provider.Url);
			return true;
		} catch (Win32Exception) {
			MessageBox.Show(this, "Windows could not open " + provider.Name + " in your browser.", "OutNet");
			return false;
		}
	}
	bool UsesAiBrowser(AiProvider provider) => preferences.UsesAiBrowser(provider.Id);
}
