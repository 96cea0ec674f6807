using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed partial class AccountsWindow : Form {
    /// <summary>
    /// Builds the outer two-row frame: a fixed 82-unit header holding the page title, the detail
    /// text and the closePeriod button, with pageHost filling the remaining height below it.
    /// </summary>
    private Control BuildWorkspace() {
        TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = new Padding(0), RowCount = 2, ColumnCount = 1 };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 82F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        TableLayoutPanel titleRow = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = new Padding(0), Padding = new Padding(7, 1, 5, 0), ColumnCount = 2, RowCount = 2 };
        titleRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        titleRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        // The two header rows split its height 66 to 34, so the title gets about two thirds and
        // the detail line the rest.
        titleRow.RowStyles.Add(new RowStyle(SizeType.Percent, 66F));
        titleRow.RowStyles.Add(new RowStyle(SizeType.Percent, 34F));
        titleRow.Controls.Add(pageTitle, 0, 0);
        titleRow.Controls.Add(pageDetail, 0, 1);
        titleRow.Controls.Add(closePeriod, 1, 0);
        // closePeriod spans both header rows and is anchored only to the right, so it sits
        // vertically centered at the right edge of an AutoSize column sized to the button.
        titleRow.SetRowSpan(closePeriod, 2);
        closePeriod.Anchor = AnchorStyles.Right;
        DesktopTheme.RoundedPanel toolbarShell = new DesktopTheme.RoundedPanel {
            Dock = DockStyle.Fill,
            Margin = new Padding(12, 8, 12, 1),
            Padding = new Padding(15, 6, 14, 7),
            Emphasized = true
        };
        toolbarShell.Controls.Add(titleRow);
        layout.Controls.Add(toolbarShell, 0, 0);
        layout.Controls.Add(pageHost, 0, 1);
        return layout;
    }

    /// <summary>
    /// Writes to the store first and changes the in-memory preferences only after the write
    /// succeeds, so a failed save leaves the previous settings in effect; operation errors return
    /// false and any other exception is rethrown.
    /// </summary>
    private bool SavePreferences(AppPreferences updated) {
        try { store.Save("app-preferences", updated); } catch (Exception exception) {
            if (!IsOperationError(exception)) throw;
            return false;
        }
        if (preferences.ImportReplyOnCopy != updated.ImportReplyOnCopy) ClearReplyHandoff();
        preferences = updated;
        return true;
    }

    private bool SaveWebsitePreference(bool linkedIn, bool browser) {
        // Works on a copy, so a failed save leaves the live preferences untouched; linkedIn picks
        // which website flag is set and browser is the value stored in it.
        AppPreferences updated = preferences.Copy();
        if (linkedIn) updated.LinkedInInBrowser = browser; else updated.ChatGPTInBrowser = browser;
        return SavePreferences(updated);
    }

    private void OpenDataFolder() {
        try {
            // CreateDirectory does nothing when the folder already exists, so the path always
            // exists before it is handed to OAuth.OpenBrowser.
            Directory.CreateDirectory(dataDirectory);
            OAuth.OpenBrowser(dataDirectory);
        } catch (Exception exception) {
            if (!IsOperationError(exception)) throw;
            MessageBox.Show(this, "Windows could not open the local data folder.", "OutNet");
        }
    }

    private void ApplyAppearance() {
        // Layout is suspended while the theme, review view, fonts and navigation change, and the
        // finally block resumes it even if one of those steps throws.
        SuspendLayout();
        try {
            DesktopTheme.Apply(DesktopTheme.Find(preferences.Theme), this);
            reviewView.ApplyAppearance();
            // The reading font and size are set before the four editors run ApplyFormat, so they
            // reformat with the updated values.
            DesktopTheme.SetReadingFont(preferences.ReadingFont, preferences.FontPoints);
            foreach (WorkspaceTextBox text in new [] { notes, draft, evidence, assessmentEditor }) text.ApplyFormat();
            UpdateNavigation();
        } finally { ResumeLayout(true); }
    }

    private void SelectPage(Panel page) {
        selectedPage = page;
        closePeriod.Visible = page == analysisPage && CanUseFastTrack;
        // Scale is the current autoscale width over 96; at 1.5 the minimum size is 1065 wide and
        // 960 high on the analysis page with a review loaded (640 × 1.5), otherwise 885 (590 ×
        // 1.5).
        float scale = CurrentAutoScaleDimensions.Width / 96F;
        MinimumSize = new Size((int)Math.Ceiling(710 * scale), (int)Math.Ceiling((page == analysisPage && currentReview != null ? 640 : 590) * scale));
        analysisPage.Visible = page == analysisPage;
        chatPage.Visible = page == chatPage;
        linkedInPage.Visible = page == linkedInPage;
        // Opening the analysis page clears draftReady, which removes the check mark
        // UpdateNavigation adds to the Outreach button.
        if (page == analysisPage) draftReady = false;
        // The analysis page shows the contact name, or Outreach with no review; the chat page
        // shows the active provider's name; any other page shows LinkedIn.
        pageTitle.Text = page == analysisPage ? currentReview == null ? "Outreach" : currentReview.Contact.Name : page == chatPage ? ActiveProvider.Name : "LinkedIn";
        pageDetail.Text = PageDetail(page);
        UpdateNavigation();
    }

    private void UpdateNavigation() {
        analysisNav.Text = draftReady ? "Outreach  ✓" : "Outreach";
        SetNavigationStyle(analysisNav, selectedPage == analysisPage);
        SetNavigationStyle(chatNav, selectedPage == chatPage);
        SetNavigationStyle(linkedInNav, selectedPage == linkedInPage);
    }

    private static Button NavigationButton(string text) {
        // Hover and pressed colors both use the selected color, so the flat button does not fall
        // back to system colors while the mouse is over it.
        Button button = new DesktopTheme.RoundedButton(false) { Navigation = true, Text = text, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 5), TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 0, 0), Font = DesktopTheme.Strong, FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false };
        button.FlatAppearance.MouseOverBackColor = DesktopTheme.Selected;
        button.FlatAppearance.MouseDownBackColor = DesktopTheme.Selected;
        ButtonHints.Attach(button, text, null);
        return button;
    }

    private static void SetNavigationStyle(Button button, bool selected) {
        ((DesktopTheme.RoundedButton)button).ActivePage = selected;
        button.Invalidate();
    }

    /// <summary>
    /// Wraps content in a rounded surface padded inside a canvas-colored panel, giving every page
    /// the same margin around its card.
    /// </summary>
    private static Control Frame(Control content) {
        Panel canvas = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20, 16, 20, 20), BackColor = DesktopTheme.Canvas };
        DesktopTheme.RoundedPanel surface = new DesktopTheme.RoundedPanel { Dock = DockStyle.Fill, Padding = new Padding(10) };
        surface.Controls.Add(content);
        canvas.Controls.Add(surface);
        return canvas;
    }

    private Control BuildOutreachWorkspace() {
        // The auto-scrolling viewport lets the top-docked layout grow taller than the window; the
        // resize handler below sets its height.
        Panel viewport = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
        TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 2, RowCount = 2, Margin = new Padding(0), Padding = new Padding(8, 6, 8, 6), GrowStyle = TableLayoutPanelGrowStyle.FixedSize };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // The second column starts at zero width and is widened only when the resize handler
        // switches to the side-by-side arrangement.
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 0F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 395F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        Control analysis = BuildAnalysis();
        reviewView.Margin = new Padding(4, 0, 4, 0);
        reviewView.Dock = DockStyle.Top;
        analysis.Margin = new Padding(0);
        layout.Controls.Add(reviewView, 0, 0);
        layout.Controls.Add(analysis, 0, 1);
        viewport.Controls.Add(layout);
        viewport.ClientSizeChanged += delegate {
            float scale = CurrentAutoScaleDimensions.Width / 96F;
            int width = viewport.ClientSize.Width, height = viewport.ClientSize.Height;
            if (width == 0 || height == 0) return;
            // Side-by-side needs a width of at least 960 scaled units and a height under 1.03
            // times the width; at scale 1, 1200 × 800 goes side by side, while 900 × 1000 stacks.
            bool side = width >= 960 * scale && height < width * 1.03;
            // The stacked review height is 36% of the viewport clamped to 395–470 scaled units; at
            // height 1000 that gives 360, raised to 395.
            int reviewHeight = Math.Max((int)(395 * scale), Math.Min((int)(470 * scale), (int)(height * .36)));
            layout.SuspendLayout();
            reviewView.Dock = side ? DockStyle.Fill : DockStyle.Top;
            if (!side) reviewView.Height = reviewHeight - (int)(12 * scale);
            // Stacked, the layout is at least the review height plus 690, so at 900 × 1000 it
            // becomes 1085 high and the viewport scrolls; side by side it is at least 620.
            layout.Height = side ? Math.Max(height, (int)(620 * scale)) : Math.Max(height, reviewHeight + (int)(690 * scale));
            layout.ColumnStyles[0].SizeType = side ? SizeType.Absolute : SizeType.Percent;
            // The review column takes 38% of the width clamped to 405–565 scaled units; at width
            // 1200 that is 456.
            layout.ColumnStyles[0].Width = side ? Math.Max(405 * scale, Math.Min(565 * scale, width * .38F)) : 100;
            layout.ColumnStyles[1].SizeType = side ? SizeType.Percent : SizeType.Absolute;
            layout.ColumnStyles[1].Width = side ? 100 : 0;
            layout.RowStyles[0].SizeType = side ? SizeType.Percent : SizeType.Absolute;
            layout.RowStyles[0].Height = side ? 100 : reviewHeight;
            layout.RowStyles[1].SizeType = side ? SizeType.Absolute : SizeType.Percent;
            layout.RowStyles[1].Height = side ? 0 : 100;
            // The analysis panel moves to the right column when side by side and back under the
            // review when stacked, mirroring the row and column sizes just set.
            layout.SetCellPosition(analysis, side ? new TableLayoutPanelCellPosition(1, 0) : new TableLayoutPanelCellPosition(0, 1));
            layout.ResumeLayout();
        };
        return viewport;
    }

    private Control BuildAnalysis() {
        // Six rows hold, in order, the account card, the project toolbar, the model controls, the
        // review actions, the feedback line and the editors, which take all leftover height.
        TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, BackColor = DesktopTheme.Canvas, Padding = new Padding(12, 10, 12, 10), ColumnCount = 1, RowCount = 6 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 77F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 78F));
        // This row is AutoSize, so it collapses while reviewActions is hidden.
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        TableLayoutPanel account = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 2 };
        account.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        account.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        account.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        account.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        account.Controls.Add(DesktopTheme.Label("Analysis", DesktopTheme.Section, DesktopTheme.Ink), 0, 0);
        account.Controls.Add(Flow(connect, disconnect), 1, 0);
        account.Controls.Add(accountText, 0, 1);
        account.SetColumnSpan(accountText, 2);
        Control accountCard = Card(account);
        accountCard.Margin = new Padding(0, 0, 0, 7);
        layout.Controls.Add(accountCard, 0, 0);
        TableLayoutPanel toolbar = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = new Padding(0), ColumnCount = 3, RowCount = 1 };
        toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        toolbar.Controls.Add(DesktopTheme.MenuButton("Project", setupGuided, new ToolStripSeparator(), projects, newChat, startWebsiteChat), 0, 0);
        toolbar.Controls.Add(projectStatus, 1, 0);
        toolbar.Controls.Add(history, 2, 0);
        layout.Controls.Add(toolbar, 0, 1);
        // Controls are placed by explicit cell, so the editors can be added to row 5 before rows 2
        // to 4 are filled.
        layout.Controls.Add(BuildEditors(), 0, 5);
        TableLayoutPanel controls = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
        controls.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        controls.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
        controls.Controls.Add(Flow(outreachProviderPicker, DesktopTheme.MenuButton("Model", reasoningEffort, refresh), models), 0, 0);
        controls.Controls.Add(ActionRow(Flow(), Flow(guidedStart, run, cancel)), 0, 1);
        layout.Controls.Add(controls, 0, 2);
        reviewActions = ActionRow(Flow(), Flow(openReviewProfile, recordOutcome, guidedSkip, guidedAccept));
        reviewActions.Visible = false;
        layout.Controls.Add(reviewActions, 0, 3);
        layout.Controls.Add(feedback, 0, 4);
        WireGuidedActions();

        connect.Click += async delegate { await Connect(); };
        disconnect.Click += delegate { Disconnect(); };
        refresh.Click += async delegate { await LoadModels(); };
        // Turning off mnemonics makes an ampersand in these button texts show literally instead of
        // underlining the next letter.
        run.UseMnemonic = openReviewProfile.UseMnemonic = false;
        run.Click += async delegate { await RunOutreachAnalysis(); };
        projects.Click += async delegate { await ChooseProject(); };
        newChat.Click += delegate { StartOutreachChat(); };
        startWebsiteChat.Click += async delegate { await StartWebsiteChat(); };
        resetPrompt.Click += delegate { RestoreGeneratedPrompt(); };
        previewPrompt.Click += delegate { PreviewAnalysisRequest(); };
        copyToChat.Click += async delegate { await CopyToActiveAi(); };
        pasteWebsiteResult.Click += async delegate { await PasteWebsiteResult(); };
        importWebsiteResult.Click += async delegate { await ImportWebsiteResult(); };
        pasteResearch.Click += async delegate { await PasteResearchText(null); };
        generateFromResearch.Click += async delegate { await GenerateFromResearch(); };
        history.Click += async delegate { await ShowAnalysisHistory(); };
        cancel.Click += delegate {
            // Without a running operation there is nothing to cancel; canceledByUser is set before
            // Cancel so anything reacting to the cancellation already sees the flag.
            if (operation == null) return;
            canceledByUser = true;
            operation.Cancel();
        };
        viewAssessment.Click += delegate { ShowAssessment(); };
        recordOutcome.Click += delegate { RecordOutcome(); };
        openReviewProfile.Click += delegate {
            if (currentReview == null) return;
            // A non-empty draft is copied first; if the licence check or clipboard fails the
            // handler returns, so the profile does not open without the draft ready to paste.
            if (!string.IsNullOrWhiteSpace(draft.Text)) {
                if (!CopyToClipboard(draft.Text)) return;
                SetFeedback("Draft copied. In LinkedIn, choose Message, paste your draft, and send.", Green);
            }
            OpenLinkedInProfile(currentReview.Contact.ProfileUrl);
        };
        copy.Click += delegate { if (CopyToClipboard(draft.Text)) SetFeedback("Draft copied. Paste it into your LinkedIn conversation.", Green); };
        // The effort choices depend on the selected model, so the menu is rebuilt whenever the
        // model changes.
        models.SelectedIndexChanged += delegate { UpdateEffortMenu(); UpdateControls(); };
        UpdateEffortMenu();
        // Each edit to the prompt or draft schedules a workspace save and refreshes which actions
        // are enabled.
        notes.TextChanged += delegate { ScheduleWorkspaceSave(); UpdateControls(); };
        draft.TextChanged += delegate { ScheduleWorkspaceSave(); UpdateControls(); };
        return layout;
    }

    private void UpdateEffortMenu() {
        ChatModel model = models.SelectedItem as ChatModel;
        // The model maps the saved effort preference to the one it will use; with no model the
        // effective value is null, shown as Model default.
        string effective = model == null ? null : model.WithEffort(preferences.Effort).Effort;
        reasoningEffort.Text = "Reasoning effort · " + EffortLabel(effective);
        while (reasoningEffort.DropDownItems.Count > 0) reasoningEffort.DropDownItems[0].Dispose();
        // The null entry always comes first and stands for the model's default effort; the model's
        // own options follow it.
        AddEffortOption(null, effective);
        if (model != null) foreach (string option in model.EffortOptions) AddEffortOption(option, effective);
    }
    private void AddEffortOption(string value, string effective) {
        // An entry is checked when its value equals the effective effort, so at most one item per
        // distinct value is checked.
        ToolStripMenuItem item = new ToolStripMenuItem(EffortLabel(value)) { Checked = value == effective };
        item.Click += delegate {
            AppPreferences updated = preferences.Copy(); updated.Effort = value;
            if (SavePreferences(updated)) SetFeedback("Reasoning effort set to " + EffortLabel(value) + ".", Muted);
            else SetFeedback("Windows could not save the reasoning effort.", Red);
            // The menu is rebuilt after every click, success or not, so the title and check mark
            // always show the effort actually saved.
            UpdateEffortMenu();
        };
        reasoningEffort.DropDownItems.Add(item);
    }
    internal static string EffortLabel(string value) {
        // Null gives Model default, xhigh gives Extra high, and any other value has its first
        // letter capitalized, so medium becomes Medium.
        return value == null ? "Model default" : value == "xhigh" ? "Extra high" : char.ToUpperInvariant(value[0]) + value.Substring(1);
    }

    private static Control ActionRow(Control left, Control right) {
        // The left cell stretches and the right cell fits its content, pushing the right-hand
        // button group against the row's right edge.
        TableLayoutPanel row = new TableLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = Padding.Empty, ColumnCount = 2, RowCount = 1 };
        row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        row.Controls.Add(left, 0, 0);
        row.Controls.Add(right, 1, 0);
        return row;
    }

    private bool CopyToClipboard(string value) {
        // Copying is gated by the licence check; Clipboard.SetText throws ExternalException when
        // another program holds the clipboard, which is reported instead of rethrown.
        if (!CheckLicenseAccess()) return false;
        try { Clipboard.SetText(value); }
        catch (ExternalException) {
            SetFeedback("The clipboard is busy. Try copying again.", Red);
            return false;
        }
        return true;
    }
    /// <summary>
    /// Null while no project book has been loaded.
    /// </summary>
    private OutreachProject ActiveProject { get { return projectBook == null ? null : projectBook.SelectedProject; } }

    private void LoadProjects() {
        // A missing saved book reads as null and becomes an empty book; on a read error
        // projectBook keeps its previous value.
        try { projectBook = store.Read<OutreachProjectBook>(OutreachProjectBook.StorageKey) ?? new OutreachProjectBook(); }
        catch (Exception exception) {
            if (!IsOperationError(exception)) throw;
            SetFeedback("Saved projects could not be read. Reopen OutNet to try again.", Red);
        }
        UpdateControls();
    }

    private bool SaveProjects(OutreachProjectBook updated) {
        if (!CheckLicenseAccess()) return false;
        // The new book replaces projectBook only after the store accepts it, so a failed save
        // keeps the previous projects and chats.
        try { store.Save(OutreachProjectBook.StorageKey, updated); }
        catch (Exception exception) {
            if (!IsOperationError(exception)) throw;
            SetFeedback("OutNet could not save your projects and chat history. Try again.", Red);
            return false;
        }
        projectBook = updated; UpdateControls(); return true;
    }

    private void StartOutreachChat() {
        // Builds an updated book whose active project gains a new chat and stops if saving it
        // fails.
        if (!SaveProjects(projectBook.WithProject(ActiveProject.WithNewChat()))) return;
        RefreshGeneratedPrompt();
        SetFeedback("Started a local OutNet chat. Use Start in ChatGPT for a chat in your account.", Green);
    }

    private string GeneratedPrompt() {
        // Without a loaded review the prompt is empty.
        if (currentReview == null) return "";
        ContactPromptSettings prompt = PromptSettings;
        string product = reviewView.ProductContext;
        SalesProfile profile = ActiveProject == null ? null : ActiveProject.SalesProfile;
        // The review's product context is added only when the active project lacks a sales profile
        // with both an offering and an audience.
        bool hasProfile = profile != null && !string.IsNullOrWhiteSpace(profile.Offering) && !string.IsNullOrWhiteSpace(profile.Audience);
        return OutreachProject.WebsitePrompt(prompt.Choose(UseFollowUpPrompt, null), currentReview.Contact,
            string.IsNullOrWhiteSpace(product) || hasProfile ? null : "Offering and audience: " + product,
            prompt.Rules, prompt.ReferenceNotes);
    }

    private string CurrentWebsitePrompt() {
        string request = notes.Text;
        // An empty request yields an empty prompt; otherwise the notes are joined with fixed
        // instructions that ask for the three headed sections the result import expects.
        return string.IsNullOrWhiteSpace(request) ? "" : OutreachProject.JoinPrompt(new[] { request, "Return exactly three sections with these headings on their own lines: ## AI analysis, ## Final assessment, and ## Message draft. Write the section content below each heading. In Final assessment, give Company: and Position: on separate lines for supported facts about this contact. Use Unknown for missing facts. Include any sources in AI analysis. Put only ready-to-send text in Message draft. Keep paragraph breaks and leave out an introductory or closing note." });
    }

    /// <summary>
    /// The prompt is regenerated only while the notes still hold the last generated text, so user
    /// edits are never overwritten.
    /// </summary>
    private void RefreshGeneratedPrompt() { if (currentReview != null && notes.Text == generatedNotes) SetGeneratedPrompt(); }
    /// <summary>
    /// generatedNotes is read back from the text box after assignment, so later comparisons use
    /// exactly what the box holds.
    /// </summary>
    private void SetGeneratedPrompt() { notes.Text = AnalysisPresentation.WindowsText(GeneratedPrompt()); generatedNotes = notes.Text; }
    private void RestoreGeneratedPrompt() {
        if (!CheckLicenseAccess() || currentReview == null || operation != null) return;
        // Confirmation is asked only when the user has edited the prompt; unedited text is
        // replaced silently.
        if (notes.Text == generatedNotes || MessageBox.Show(this, "Replace the current prompt with the generated prompt for this contact?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) SetGeneratedPrompt();
    }
    // Draws attention to the next action once a queue contact is loaded.
    private void PulseContextAction() { if (guidedAccept.Visible) guidedAccept.Focus(); else run.Focus(); }
    // A diagnostic trace only: logging never interrupts the operation that reports it.
    private static void LogEvent(string eventName, string details) {
        try { System.Diagnostics.Trace.WriteLine(eventName + ": " + details, "OutNet"); } catch (Exception) { }
    }
    private string PageDetail(Panel page) {
        return page == analysisPage ? currentReview == null ? "Select a contact or load the next pending review." : "Review the analysis, edit the draft, and record the outcome." : page == chatPage ? "Use your own account with the selected AI tool." : "Choose where to use the website.";
    }
    // Runs inside the caller's operation, so it starts none of its own; an empty list throws so a
    // bad key is never saved, and a failed check puts the saved connection back in use.
    private async Task RefreshAiModels(AiProvider provider, string key, bool announce, System.Threading.CancellationToken token) {
        ChatModel[] listed;
        try {
            // Any failure, including an empty list, restores the saved connection before
            // rethrowing to the caller.
            listed = await ProviderAnalysis.ListModels(provider, key, token);
            if (listed.Length == 0) throw new InvalidOperationException(provider.Name + " returned no compatible text models.");
        } catch (Exception) { ReadProviderConnection(); UpdateControls(); throw; }
        // The saved model preference is passed so the list can reselect it when it is still
        // offered.
        SetModels(listed, preferences.Model); UpdateControls();
        if (announce) SetFeedback(provider.Name + " models refreshed.", Muted);
    }
    // Offers the newest release the licence allows (feature releases need a paid Pro licence), then
    // opens Settings; a feed that cannot be read is reported only when the user asked for the check.
    private async Task CheckForUpdate(bool userTriggered) {
        ReleaseFeed feed = null;
        // Only network, timeout and invalid-data failures are caught; any other exception
        // propagates past the update check.
        try { feed = await ReleaseUpdates.Check(); }
        catch (Exception error) when (error is HttpRequestException || error is TaskCanceledException || error is InvalidDataException) {
            if (userTriggered) MessageBox.Show(this, "OutNet could not check for updates. Check your connection and try again.", "OutNet");
        }
        if (feed != null) {
            // Each release channel is considered only when the licence grants access to it; a
            // channel without a newer release gives null.
            Version feature = license.CheckUpdateAccess(true) ? ReleaseUpdates.NewerVersion(feed.Feature) : null;
            Version bugFix = license.CheckUpdateAccess(false) ? ReleaseUpdates.NewerVersion(feed.BugFix) : null;
            // The higher of the two is offered; feature 2.1 and bug fix 2.0.3 give 2.1, and with
            // no feature release the bug fix is used.
            Version available = feature != null && (bugFix == null || feature > bugFix) ? feature : bugFix;
            if (available != null) MessageBox.Show(this, "OutNet " + available + " is available. Download it from " + LicensePricing.Portal + ".", "OutNet");
        }
        // Settings opens whether the check failed, found nothing or offered a release.
        await OpenSettings();
    }
}
