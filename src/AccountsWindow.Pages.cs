/*
 * Builds the LinkedIn and AI provider pages of the accounts window, runs the guided Fast Track
 * review around one persisted pending send, and hands AI prompts to a browser site while waiting
 * for the copied reply. Guided buttons are wired once, and UpdateGuidedControls recomputes their
 * visibility and enabled state from pendingSend, currentReview, license access and the idle flag.
 * For the browser handoff, CopyWebsitePrompt registers a hotkey and/or clipboard listener and
 * records a WebsiteReplyHandoff that snapshots the review context. WndProc turns those window
 * messages into deferred ImportWebsiteReply calls, which check the snapshot before parsing.
 * ClearReplyHandoff drops the handoff and undoes only the registrations that it made.
 */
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
	/// <summary>
	/// Lays out three rows: an autosized toolbar, an autosized pending-send card, and the LinkedIn
	/// browser frame, which takes the remaining height.
	/// </summary>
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
		// The card is kept in sendBar and starts hidden; UpdateGuidedControls writes
		// sendBar.Visible on every call, so this assignment must happen before that method runs.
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
	/// <summary>
	/// Attaches handlers with +=, so a second call would make each button fire twice. The setup
	/// handler refreshes controls only when ConfigureGuided reports success.
	/// </summary>
	void WireGuidedActions() {
		setupGuided.Click += delegate {
			if (CanUseFastTrack && reviewView.ConfigureGuided(ActiveProject))
				UpdateControls();
		};
		closePeriod.Click += delegate { FinishReportingPeriod(); };
		guidedStart.Click += async delegate { await FastTrackNext(); };
		guidedAccept.Click += async delegate { await AcceptGuided(); };
		guidedSkip.Click += async delegate { await SkipGuided(); };
		confirmSent.Click += async delegate { await ConfirmGuided(ReviewOutcome.Sent); };
		undoAccept.Click += async delegate { await RestorePendingDraft(); };
	}
	/// <summary>
	/// The idle flag gates every Enabled value set here except recordOutcome's, so no guided action
	/// can start while idle is false.
	/// </summary>
	void UpdateGuidedControls(bool idle) {
		var setup = reviewView.Setup;
		var hasPending = pendingSend != null;
		var proAccess = CanUseFastTrack;
		// Review mode swaps guidedStart, copy, openReviewProfile and recordOutcome out for the
		// accept and skip buttons.
		var review = guidedContact && proAccess;
		setupGuided.Visible = proAccess;
		// The button finalizes the period you're reading, so it lives on the
		// Analysis page — not on Contact, where the visitor task belongs.
		closePeriod.Visible = proAccess && ReferenceEquals(selectedPage, analysisPage);
		setupGuided.Enabled = proAccess && idle && reviewView.QueueAvailable && !hasPending;
		// closePeriod inherits every setupGuided condition and also needs a setup whose Start is
		// today or earlier; with Start set to tomorrow it stays disabled.
		closePeriod.Enabled = setupGuided.Enabled
			&& setup != null && setup.Start <= DateTime.Today;
		guidedStart.Visible = proAccess && !review && !hasPending;
		guidedStart.Enabled = proAccess && idle && !hasPending && reviewView.QueueAvailable;
		guidedAccept.Visible = guidedSkip.Visible = review;
		copy.Visible = !review;
		// Accept and skip are enabled only while the shown contact is still pending in the queue,
		// so they switch off as soon as the queue no longer lists that contact.
		var currentPending = currentReview != null && reviewView.IsPending(currentReview.Key);
		// Accept also needs a profile link that ProfileAddress accepts and a draft that is not
		// blank.
		guidedAccept.Enabled = review && idle && !hasPending && currentPending
			&& ConnectionImport.ProfileAddress(currentReview.Contact.ProfileUrl) != null
			&& !string.IsNullOrWhiteSpace(draft.Text);
		guidedSkip.Enabled = review && idle && !hasPending && currentPending && reviewView.QueueAvailable;
		openReviewProfile.Visible = recordOutcome.Visible = !review;
		// Combining with its own current value means this line can only turn recordOutcome off,
		// never on.
		recordOutcome.Enabled = recordOutcome.Enabled && !hasPending;
		sendBar.Visible = hasPending;
		confirmSent.Enabled = undoAccept.Enabled = idle && hasPending;
		if (hasPending)
			pendingName.Text = "After sending to " + pendingSend.Contact.Contact.Name
				+ ", confirm the outcome here.";
	}
	/// <summary>
	/// Evaluated on each read, so CheckProAccess runs every time unless the preview flag is set.
	/// </summary>
	bool CanUseFastTrack => Program.IsPrivateChatGPTPreview || license.CheckProAccess();

	/// <summary>
	/// Refuses to start while a send awaits confirmation; otherwise it drafts for the oldest
	/// pending review, and an empty result is explained differently depending on whether the queue
	/// is busy.
	/// </summary>
	async Task BeginGuided() {
		if (pendingSend != null) {
			SetFeedback("Confirm the pending send or retry it.", Color.FromArgb(185, 122, 0));
			return;
		}
		var review = reviewView.OldestPending();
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
	/// Forgets the stored record before clearing the field, so memory and storage stay in step when
	/// Forget fails. Returns false on a failed license check or an operation error; any other
	/// exception is rethrown.
	/// </summary>
	bool ClearPendingSend() {
		if (!CheckLicenseAccess()) return false;
		try {
			store.Forget(PendingSend.StorageKey);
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
			// A stored send whose contact is no longer pending is dropped; if that clear fails,
			// pendingSend keeps the stale value.
			pendingSend = store.Read<PendingSend>(PendingSend.StorageKey);
			if (pendingSend != null && !reviewView.IsPending(pendingSend.Contact.Key))
				ClearPendingSend();
		} catch (Exception error) {
			if (!IsOperationError(error)) throw;
			SetFeedback("The saved pending send could not be read.", Red);
		}
	}
	void ClearCurrentAnalysis() {
		// loadingWorkspace stays raised while every editor is cleared and is lowered before
		// workspaceDirty is reset, so the workspace ends up clean whatever the clearing changed.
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
		// Unsaved edits are flushed first, and a failed flush stops the close.
		if (!FlushWorkspace()) return;
		var setup = reviewView.Setup;
		if (setup == null || pendingSend != null) return;
		if (setup.Start > DateTime.Today) {
			SetFeedback("The next reporting period starts " + setup.Start.ToString("d") + ".", Muted);
			return;
		}
		var finishedAt = DateTime.Today;
		// The path comes from the setup captured before closing, with the same finishedAt date
		// passed to CloseGuidedPeriod, so the message names the report of this close.
		var reportPath = setup.ClosedPath(finishedAt);
		if (!reviewView.CloseGuidedPeriod(finishedAt)) {
			SetFeedback("The report was not saved. Check the contact queue for details.", Red);
			return;
		}
		UpdateControls();
		pageDetail.Text = "New Fast Track session started. Word report saved.";
		SetFeedback("New session started. Report saved to " + reportPath, Green);
	}
	void AddProspect() {
		if (!reviewView.QueueAvailable) {
			MessageBox.Show(this, "Wait for the current outreach or import task to finish.", "OutNet");
			return;
		}
		using (var dialog = new SalesInputDialog("Add prospect",
			"Save a LinkedIn profile to your outreach queue. Enter the person's name and profile link. Company and role are optional.",
			new[] { "First name", "Last name", "LinkedIn profile URL", "Company", "Role" })) {
			// The profile field is prefilled only while the LinkedIn page is showing; both name
			// fields start empty.
			dialog.SetValues(null, null, selectedPage == linkedInPage
				? linkedInSite.VisibleLinkedInProfile : null);
			// Needs at least one non-blank name part and a link that ProfileAddress accepts.
			// Company and role may be empty, and the normalized address, not the typed text, is
			// what gets saved.
			dialog.ValidateInput = delegate {
				if (string.IsNullOrWhiteSpace(dialog.Value(0)) && string.IsNullOrWhiteSpace(dialog.Value(1)))
					return "Enter the prospect's name.";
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
		// Without a current review, a window handle or license access, the prompt is copied with
		// no handoff at all.
		if (currentReview == null || !IsHandleCreated || !CheckLicenseAccess())
			return CopyToClipboard(prompt);
		// ClearReplyHandoff ran first, so any earlier registrations are gone before new ones are
		// made.
		var hotkey = RegisterHotKey(Handle, ReplyImportHotkey, ControlShiftNoRepeat, 0x78);
		var watchesClipboard = preferences.ImportReplyOnCopy
			&& AddClipboardFormatListener(Handle);
		// If neither the hotkey nor the clipboard listener could be registered, there is nothing
		// to deliver the reply, so a plain copy is done.
		if (!hotkey && !watchesClipboard)
			return CopyToClipboard(prompt);
		var project = ActiveProject;
		// The reference is the first 12 of the 32 hex digits of a new GUID. The contact key,
		// project, chat index and notes text are snapshots that ImportWebsiteReply compares later,
		// and the handoff lapses after 30 minutes.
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
			// The sequence number is taken right after this copy, so the clipboard update it
			// causes matches and is skipped by the automatic import.
			replyHandoff.ClipboardSequence = GetClipboardSequenceNumber();
			return true;
		}
		// When the copy fails, both registrations are undone and no handoff remains.
		ClearReplyHandoff();
		return false;
	}
	void ClearReplyHandoff() {
		// The field is cleared before unregistering. Without a handle there is nothing left to
		// unregister against, and each call is undone only if this handoff made it.
		var handoff = replyHandoff;
		if (handoff == null) return;
		replyHandoff = null;
		if (!IsHandleCreated) return;
		if (handoff.HasShortcut)
			UnregisterHotKey(Handle, ReplyImportHotkey);
		if (handoff.WatchesClipboard)
			RemoveClipboardFormatListener(Handle);
	}
	protected override void OnHandleDestroyed(EventArgs e) {
		// Runs before the base call so the handle is still valid for the unregister calls.
		ClearReplyHandoff();
		base.OnHandleDestroyed(e);
	}
	/// <summary>
	/// Hotkey and clipboard-update messages are consumed here even when ignored. Imports are posted
	/// with BeginInvoke so they run after this message returns; the hotkey path is manual and the
	/// clipboard path is automatic.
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
		// Automatic imports fail silently; only the manual shortcut shows messages to the user.
		if (handoff == null || applyingBrowserReply || !CheckLicenseAccess()
			|| !Enabled || operation != null || pendingSend != null) return;
		// The preference is checked again here, so turning it off after a prompt was copied stops
		// automatic imports.
		if (automatic && !(preferences.ImportReplyOnCopy && handoff.WatchesClipboard)) return;
		var project = ActiveProject;
		// Any change to the snapshot ends the handoff; for example, opening another contact after
		// copying makes a later copied reply be ignored.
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
		// Only automatic imports skip an unchanged sequence; the manual shortcut reads the same
		// clipboard again.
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
		// While the reply is applied, the flag makes any nested import return at the top guard;
		// finally resets it even if applying throws.
		applyingBrowserReply = true;
		try {
			if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
			Activate();
			ApplyWebsiteResult(parsed.Draft, parsed.Analysis, parsed.Assessment, true);
		} finally {
			applyingBrowserReply = false;
		}
	}
	/// <summary>
	/// Local providers count as configured without a key. The website is used for analysis only
	/// when the provider is neither configured nor selectable.
	/// </summary>
	bool ProviderConfigured => ActiveProvider.IsLocal || providerKey != null;
	bool UsesWebsiteForAnalysis => !ProviderConfigured && !CanSelectForOutreach(ActiveProvider);
	AiProvider ActiveProvider => AiProvider.Find(preferences.AiProvider);
	Control BuildAiPage() {
		// The 144-pixel top row holds the provider actions and status; the rest hosts the chat
		// site and the browser handoff label.
		var page = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(12, 8, 12, 12) };
		page.RowStyles.Add(new RowStyle(SizeType.Absolute, 144f));
		page.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
		var connection = new TableLayoutPanel {
			Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2
		};
		connection.RowStyles.Add(new RowStyle(SizeType.Absolute, 73f));
		connection.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
		providerPicker.Margin = new Padding(3, 8, 10, 0);
		// Both pickers get the same provider list and start on the active provider.
		foreach (var picker in new[] { providerPicker, outreachProviderPicker }) {
			picker.Items.AddRange(AiProvider.Available);
			picker.SelectedItem = ActiveProvider;
		}
		var actions = Flow(new Control[] {
			providerPicker, connectProvider, openProvider, providerConnection,
			openGeminiChat, webResearchConnection, importCopiedResult
		});
		actions.WrapContents = true;
		connection.Controls.Add(actions, 0, 0);
		// With mnemonics off, an ampersand in the status text is shown as written.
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
			// Choosing a provider that cannot be selected calls ReadProviderConnection instead of
			// changing provider.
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
		importCopiedResult.Click += async delegate {
			ImportCopiedResult();
		};
		providerConnection.Click += async delegate {
			await ConnectSelectedProvider();
		};
		webResearchConnection.Click += async delegate {
			ConfigureResearch();
		};
		connectProvider.Click += delegate {
			ConnectAi();
		};
		ReadProviderConnection();
		// Only operation errors are swallowed here, and they leave webResearchKey unchanged; other
		// exceptions are rethrown.
		try {
			var exaConnection = store.Read<AiApiConnection>(ProspectWebResearch.KeyStore);
			webResearchKey = exaConnection == null ? null : exaConnection.Key;
		} catch (Exception error) {
			if (!IsOperationError(error)) throw;
		}
		RefreshAiPage();
		return page;
	}
	void OpenBrowserChat(AiProvider provider) {
		var prompt = CurrentWebsitePrompt();
		// An empty prompt skips both the copy and the status update. A failed copy stops before
		// the browser opens.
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
	/// Built-in providers are selectable when CanAnalyze or CanRenew holds; all others only once
	/// their id is in verifiedProviders.
	/// </summary>
	bool CanSelectForOutreach(AiProvider provider) => provider.BuiltIn
		? CanAnalyze || CanRenew : verifiedProviders.Contains(provider.Id);
	void DrawOutreachProvider(object sender, DrawItemEventArgs e) {
		if (e.Index < 0) return;
		var provider = (AiProvider)outreachProviderPicker.Items[e.Index];
		var selectable = CanSelectForOutreach(provider);
		e.DrawBackground();
		// The reason suffix appears only on unselectable entries in the dropdown list, never in
		// the edit portion, and names the website-only case or a pending connection.
		var label = provider.Name
			+ (selectable || e.State.HasFlag(DrawItemState.ComboBoxEdit) ? "" :
				(!provider.HasApi && !provider.IsLocal && !(provider.BuiltIn && OAuth.PlanConnectionAvailable)
					? " · Website only" : " · Connect in AI tools"));
		var color = !selectable ? SystemColors.GrayText
			: e.State.HasFlag(DrawItemState.Selected) ? SystemColors.HighlightText : e.ForeColor;
		// Unselectable entries are drawn in gray text; NoPrefix keeps ampersands literal.
		TextRenderer.DrawText(e.Graphics, label, e.Font, e.Bounds, color,
			TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
		e.DrawFocusRectangle();
	}
	/// <summary>
	/// A projectUrl replaces the provider's own URL. A Win32Exception while launching becomes a
	/// message and a false result.
	/// </summary>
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
