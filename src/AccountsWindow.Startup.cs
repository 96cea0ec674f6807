/*
 * Builds the main OutNet window, holds its startup state and puts it behind a license gate. The
 * constructor loads preferences first, falling back to defaults when loading fails with an
 * operation error. It then creates the embedded ChatGPT and LinkedIn site views and builds the
 * three pages into the page host. It places the sidebar and workspace in a split container that
 * starts hidden, and adds a covering license panel unless this is the private ChatGPT preview.
 * After the window is shown, UpdateLicenseAccess runs once and then on each license timer tick,
 * saving any open draft and showing or hiding the locked panel, send bar and review access to
 * match the license result.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;

internal sealed partial class AccountsWindow : Form
{
    /// <summary>
    /// Store key shared by SaveDraftAtLock, which writes the current draft text under it, and
    /// ReadRecoveryDraft, which reads it back.
    /// </summary>
    private const string LockedDraftKey = "outreach-draft-at-expiry";
    /// <summary>
    /// Identifier passed to RegisterHotKey and UnregisterHotKey for the reply import shortcut. A
    /// WM_HOTKEY message carries it back.
    /// </summary>
    private const int ReplyImportHotkey = 20302;
    /// <summary>
    /// Win32 WM_HOTKEY, the message a window receives when a registered hotkey is pressed.
    /// </summary>
    private const int HotkeyMessage = 0x0312;
    /// <summary>
    /// Win32 WM_CLIPBOARDUPDATE, sent to windows registered with AddClipboardFormatListener
    /// whenever the clipboard contents change.
    /// </summary>
    private const int ClipboardUpdateMessage = 0x031D;
    /// <summary>
    /// Combines the Win32 MOD_NOREPEAT (0x4000), MOD_CONTROL (0x2) and MOD_SHIFT (0x4) flags, so
    /// holding the keys down does not fire the hotkey repeatedly.
    /// </summary>
    private const uint ControlShiftNoRepeat = 0x4000 | 0x2 | 0x4;
    private const string ReplyImportShortcut = "Ctrl+Shift+F9";
    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers,
        uint key);
    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr window, int id);
    /// <summary>
    /// Registers the window handle to receive WM_CLIPBOARDUPDATE. RemoveClipboardFormatListener
    /// undoes this for the same handle.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool AddClipboardFormatListener(IntPtr window);
    [DllImport("user32.dll")]
    private static extern bool RemoveClipboardFormatListener(IntPtr window);
    /// <summary>
    /// Returns a counter that Windows increases on every clipboard change, so two reads can show
    /// whether the clipboard changed in between.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();
    private readonly LocalAccounts store;
    private readonly OutNetLicense license;
    private readonly LicensePanel lockedPanel;
    /// <summary>
    /// Ticks once per second. Its tick handler is attached only outside the private preview, and it
    /// is started only when a locked panel exists.
    /// </summary>
    private readonly Timer licenseTimer = new Timer { Interval = 1000 };
    /// <summary>
    /// Green and Accent below both resolve to the same theme accent text color.
    /// </summary>
    private bool licenseActive, workspaceOpened;
    private static Color Muted { get { return DesktopTheme.Muted; } }
    private static Color Accent { get { return DesktopTheme.AccentText; } }
    private static Color Green { get { return DesktopTheme.AccentText; } }
    private static Color Red { get { return DesktopTheme.Red; } }
    private readonly SplitContainer shell = new SplitContainer {
        Dock = DockStyle.Fill,
        FixedPanel = FixedPanel.Panel1,
        BackColor = DesktopTheme.Border,
        AccessibleName = "Resize navigation sidebar"
    };
    private readonly Panel pageHost = new Panel {
        Dock = DockStyle.Fill,
        Margin = new Padding(0),
        BackColor = DesktopTheme.Canvas
    };
    private readonly Panel analysisPage = new Panel { Dock = DockStyle.Fill };
    private readonly Panel chatPage = new Panel { Dock = DockStyle.Fill };
    private readonly Panel linkedInPage = new Panel { Dock = DockStyle.Fill };
    private readonly Label pageTitle = DesktopTheme.Label("", DesktopTheme.Title,
        DesktopTheme.Ink);
    private readonly Label pageDetail = DesktopTheme.Label("", DesktopTheme.Small, Muted);
    private readonly Button analysisNav = NavigationButton("Outreach");
    private readonly Button chatNav = NavigationButton("AI tools");
    private readonly Button linkedInNav = NavigationButton("LinkedIn");
    private readonly SiteView chatSite;
    private readonly SiteView linkedInSite;
    private readonly ReviewView reviewView;
    private readonly Label accountText = DesktopTheme.Label("", DesktopTheme.Small, Muted);
    private readonly Label feedback = DesktopTheme.Label("", DesktopTheme.Small, Muted);
    private readonly ToolTip feedbackDetails = new ToolTip();
    private readonly Button connect = DesktopTheme.Button("Continue with ChatGPT", false);
    private readonly Button disconnect = DesktopTheme.Button("Disconnect", false);
    private readonly ToolStripMenuItem refresh = new ToolStripMenuItem("Reload models");
    private readonly ToolStripMenuItem reasoningEffort = new ToolStripMenuItem("Reasoning effort");
    private readonly Button run = DesktopTheme.Button("Run analysis", true);
    private readonly Button cancel = DesktopTheme.Button("Cancel", false);
    private readonly Button copy = DesktopTheme.Button("Copy draft", false);
    private readonly ToolStripMenuItem copyToChat = new ToolStripMenuItem("Copy prompt & open AI");
    private readonly Button history = DesktopTheme.Button("Analysis history", false);
    private readonly ToolStripMenuItem projects = new ToolStripMenuItem("Manage projects…");
    private readonly ToolStripMenuItem newChat = new ToolStripMenuItem("New OutNet chat");
    private readonly ToolStripMenuItem startWebsiteChat = new ToolStripMenuItem("Start in ChatGPT");
    private readonly ToolStripMenuItem resetPrompt = new ToolStripMenuItem("Restore generated prompt…");
    private readonly ToolStripMenuItem previewPrompt = new ToolStripMenuItem("Preview analysis request…");
    private readonly ToolStripMenuItem promptSuggestions = new ToolStripMenuItem("Check prompt wording…");
    private readonly Label projectStatus = DesktopTheme.Label("", DesktopTheme.Small, Muted);
    private readonly ToolStripMenuItem viewAssessment = new ToolStripMenuItem("View assessment and source…");
    private readonly Button openReviewProfile = DesktopTheme.Button("Open profile", false);
    private readonly Button recordOutcome = DesktopTheme.Button("Record outcome", true);
    private Control reviewActions;
    private ContactReview currentReview; private OutreachProjectBook projectBook;
    private OutreachTurn currentAnalysisTurn;
    private string generatedNotes = "", reviewAssessment, reviewAssessmentSource;
    private readonly ComboBox models = new ComboBox {
        DropDownStyle = ComboBoxStyle.DropDownList,
        FlatStyle = FlatStyle.Flat,
        Width = 124,
        AccessibleName = "ChatGPT model",
        Margin = new Padding(0, 7, 6, 2)
    };
    private readonly WorkspaceTextBox notes = new WorkspaceTextBox("Prompt and professional context");
    private readonly WorkspaceTextBox draft = new WorkspaceTextBox("Editable draft");
    private readonly WorkspaceTextBox evidence = new WorkspaceTextBox("Editable AI analysis");
    private readonly WorkspaceTextBox assessmentEditor = new WorkspaceTextBox("Final assessment");
    /// <summary>
    /// Fires every 15 seconds into OnExpiryTick; the constructor starts it as its last step.
    /// </summary>
    private readonly Timer expiry = new Timer { Interval = 15000 };
    private Account account;
    private long renewalRetryAt;
    private bool renewalNeedsSaving;
    private System.Threading.CancellationTokenSource operation;
    private bool canceledByUser;
    private Panel selectedPage;
    private bool draftReady, closing;
    private AppPreferences preferences;
    private readonly string dataDirectory;
    private readonly ToolStripMenuItem setupGuided = new ToolStripMenuItem("Fast Track settings…");
    private readonly Button closePeriod = DesktopTheme.Button("Report & start new session", true);
    private readonly Button guidedStart = DesktopTheme.Button("Start Fast Track", true);
    private readonly Button guidedAccept = DesktopTheme.Button("Approve & open LinkedIn", true);
    private readonly Button guidedSkip = DesktopTheme.Button("Skip & next", false);
    private readonly Button confirmSent = DesktopTheme.Button("Confirm sent", true);
    private readonly Button undoAccept = DesktopTheme.Button("Return to draft", false);
    private readonly Label pendingName = DesktopTheme.Label("", DesktopTheme.Small, Muted);
    private Control sendBar;
    private PendingSend pendingSend;
    private bool guidedContact;
    private string fastTrackChatGptConsent;
    private WebsiteReplyHandoff replyHandoff;
    private bool applyingBrowserReply;
    private readonly ComboBox providerPicker = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 171, AccessibleName = "AI provider" };
    private readonly ComboBox outreachProviderPicker = new ComboBox
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Width = 150,
        DropDownWidth = 235,
        DrawMode = DrawMode.OwnerDrawFixed,
        AccessibleName = "Outreach AI tool. Connect providers in AI tools.",
        Margin = new Padding(0, 7, 7, 0)
    };
    private readonly Label providerStatus = DesktopTheme.Label("", DesktopTheme.Body, DesktopTheme.Muted);
    private readonly Button connectProvider = DesktopTheme.Button("Connect to ChatGPT", true);
    private readonly Button openProvider = DesktopTheme.Button("Open website", false);
    private readonly Button openGeminiChat = DesktopTheme.Button("Open Gemini chat", false);
    private readonly Button importCopiedResult = DesktopTheme.Button("Import copied response", false);
    private readonly ToolStripMenuItem importWebsiteResult =
        new ToolStripMenuItem("Import copied response");
    private readonly ToolStripMenuItem pasteResearch = new ToolStripMenuItem("Paste analysis only…");
    private readonly ToolStripMenuItem generateFromResearch = new ToolStripMenuItem("Generate draft & assessment");
    private OutreachTurn browserResearch;
    private readonly Button providerConnection = DesktopTheme.Button("API connection…", false);
    private readonly Button webResearchConnection = DesktopTheme.Button("Set up web research…", false);
    /// <summary>
    /// Ordinal comparison makes provider keys case-sensitive, so "ChatGPT" and "chatgpt" count as
    /// different entries.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> verifiedProviders =
        new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
    private string providerKey, webResearchKey;
    private AiApiConnection savedProviderConnection;
    private bool providerSearch;
    private readonly Panel providerSiteHost = new Panel { Dock = DockStyle.Fill };
    private readonly Label browserHandoff = DesktopTheme.Label("", DesktopTheme.Body, DesktopTheme.Muted);
    private string visibleEmbeddedProvider;
    /// <summary>
    /// Holds extra embedded site views keyed by provider name, with the same case-sensitive ordinal
    /// matching as verifiedProviders.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, SiteView> extraSites =
        new System.Collections.Generic.Dictionary<string, SiteView>(StringComparer.Ordinal);
    private readonly ToolStripMenuItem pasteWebsiteResult = new ToolStripMenuItem("Paste AI result…");
    /// <summary>
    /// Each 700 ms tick calls FlushWorkspace, which the constructor wires up.
    /// </summary>
    private readonly Timer workspaceSaveTimer = new Timer { Interval = 700 };
    private bool workspaceDirty, loadingWorkspace;
    /// <summary>
    /// Builds the license from the same data directory as the account store, so both read and write
    /// one location.
    /// </summary>
    public AccountsWindow(string dataDirectory) : this(dataDirectory, new OutNetLicense(dataDirectory))
    {
    }

    internal AccountsWindow(string dataDirectory, OutNetLicense license)
    {
        this.dataDirectory = dataDirectory;
        store = new LocalAccounts(dataDirectory);
        this.license = license;
        // Preferences must load before the LinkedIn site view is created, because that view reads
        // LinkedInInBrowser. Only operation errors fall back to defaults; any other exception
        // still escapes the constructor.
        try { preferences = AppPreferences.Load(store); }
        catch (Exception exception) { if (!IsOperationError(exception)) throw; preferences = new AppPreferences(); }
        Text = Program.IsPrivateChatGPTPreview ? "OutNet · Private preview" : "OutNet";
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(96, 96);
        MinimumSize = new Size(710, 590); ClientSize = new Size(1190, 765);
        BackColor = DesktopTheme.Canvas; ForeColor = DesktopTheme.Ink; Font = DesktopTheme.Body;
        // Falls back to the generic application icon when no icon can be extracted from the
        // executable.
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application;
        // Each site view gets its own folder under the data directory, so the ChatGPT and LinkedIn
        // sessions are kept apart.
        chatSite = new SiteView("https://chatgpt.com/", System.IO.Path.Combine(dataDirectory, "ChatGPT Web"),
            false, null, true);
        linkedInSite = new SiteView("https://www.linkedin.com/feed/", System.IO.Path.Combine(
            dataDirectory, "LinkedIn Web"), preferences.LinkedInInBrowser,
            SaveWebsitePreference, false);
        chatPage.Controls.Add(BuildAiPage());
        linkedInPage.Controls.Add(BuildLinkedInPage());
        // The two license checks are passed as delegates, so ReviewView asks for the current
        // license state at each call, not the state at construction.
        reviewView = new ReviewView(store, StartReviewAnalysis, OpenLinkedInProfile,
            FindPeopleFromMenu, AddProspect, delegate { return CheckLicenseAccess(); },
            delegate { return license.CheckProAccess(); });
        // Any change in review availability re-runs UpdateControls so buttons follow the review
        // state.
        reviewView.AvailabilityChanged += delegate { UpdateControls(); };
        analysisPage.Controls.Add(BuildOutreachWorkspace());
        pageHost.Controls.AddRange(new Control[] { analysisPage, chatPage, linkedInPage });
        shell.Panel1.Controls.Add(BuildSidebar());
        shell.Panel2.Controls.Add(BuildWorkspace());
        // ConfigureSidebar runs after the shell is added to the form, so it reads the form's
        // current DPI scaling.
        Controls.Add(shell); ApplyAppearance(); ConfigureSidebar();
        feedbackDetails.SetToolTip(shell, "Drag to resize the sidebar.");
        SelectPage(analysisPage);
        // The whole workspace starts hidden and is not revealed anywhere in this constructor.
        shell.Visible = false;
        if (!Program.IsPrivateChatGPTPreview)
        {
            // In the private preview lockedPanel stays null. UpdateLicenseAccess returns before
            // touching it, and the Shown handler checks for null before starting the timer.
            lockedPanel = new LicensePanel(license, delegate { UpdateLicenseAccess(); }, ShowChatGptFromLicenseScreen);
            Controls.Add(lockedPanel); lockedPanel.BringToFront();
            licenseTimer.Tick += delegate { UpdateLicenseAccess(); };
        }
        workspaceSaveTimer.Tick += delegate { FlushWorkspace(); };
        // The first license check waits until the window is shown instead of running during
        // construction.
        Shown += delegate { UpdateLicenseAccess(); if (lockedPanel != null) licenseTimer.Start(); };
        LoadAccount();
        LoadProjects();
        expiry.Tick += OnExpiryTick;
        expiry.Start();
    }

    /// <summary>
    /// Access is refused while the window is closing; the private preview always passes. The
    /// failure reason is discarded here.
    /// </summary>
    private bool CheckLicenseAccess()
    {
        string reason;
        return !closing && (Program.IsPrivateChatGPTPreview || license.CheckAccess(out reason));
    }

    /// <summary>
    /// Runs as a callback, so it is async void. In the private preview it only calls OnTimer.
    /// Otherwise it checks the license, saves any draft on a worker thread, then updates the locked
    /// panel, send bar, review access and page detail.
    /// </summary>
    private async void UpdateLicenseAccess()
    {
        bool active;
        string reason;
        if (closing) return; if (Program.IsPrivateChatGPTPreview) { OnTimer(this, EventArgs.Empty); return; }
        active = license.CheckAccess(out reason);
        // The draft is saved on every check, whether access is active or not. The UI updates below
        // run only after that save has finished.
        await System.Threading.Tasks.Task.Run(delegate { SaveDraftAtLock(); });
        // The send bar appears only with an active license and a pending send; losing access hides
        // it even when a send is pending.
        sendBar.Visible = active && pendingSend != null;
        // When locked, the timer is restarted if it was stopped so that a later unlock is picked
        // up within about a second.
        lockedPanel.Visible = !active; if (active) lockedPanel.RefreshStatus();
        else if (!licenseTimer.Enabled) licenseTimer.Start();
        // SetAccessAllowed reports whether the review access state flipped. Its result decides
        // whether the page detail text must be restored.
        bool accessChanged = reviewView.SetAccessAllowed(active);
        // Locked: the detail line shows the license failure reason. Active: the page's own detail
        // text is restored only when access just changed, so other messages are not overwritten on
        // every tick.
        if (!active || accessChanged) pageDetail.Text = active ? PageDetail(selectedPage) : reason;
        OnTimer(this, EventArgs.Empty);
    }

    /// <summary>
    /// Saves the draft under LockedDraftKey. A blank or whitespace-only draft returns early,
    /// leaving any previously saved draft in place. An operation error shows feedback on the locked
    /// panel instead of throwing.
    /// </summary>
    private void SaveDraftAtLock()
    {
        if (System.String.IsNullOrWhiteSpace(draft.Text)) return;
        try { store.Save(LockedDraftKey, draft.Text); }
        catch (Exception exception) {
            if (!IsOperationError(exception)) throw;
            lockedPanel.ShowFeedback("OutNet could not save the open draft. Restore access before closing to recover it.");
        }
    }

    /// <summary>
    /// Returns the draft saved under LockedDraftKey, or null when the read fails with an operation
    /// error.
    /// </summary>
    private string ReadRecoveryDraft()
    {
        try { return store.Read<string>(LockedDraftKey); }
        catch (Exception exception) { if (!IsOperationError(exception)) throw; return null; }
    }

    /// <summary>
    /// Shows the embedded ChatGPT site in a modal dialog from the license screen by moving the
    /// shared chatSite control into the dialog. The finally block puts it back under its previous
    /// parent and refreshes the AI page, even if showing the dialog throws.
    /// </summary>
    private void ShowChatGptFromLicenseScreen()
    {
        Control original = chatSite.Parent;
        using (Form page = new Form { Text = "ChatGPT website · OutNet", StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false,
            AutoScaleMode = AutoScaleMode.Dpi, ClientSize = new Size(990, 700), MinimumSize = new Size(500, 380), BackColor = DesktopTheme.Canvas, Font = DesktopTheme.Body })
        {
            try
            {
                chatSite.ApplyBrowserPreference(false);
                page.Controls.Add(chatSite); chatSite.Visible = true;
                // The site is opened only after the dialog is shown, so it loads inside a visible
                // parent.
                page.Shown += async delegate { await chatSite.Open(); };
                page.ShowDialog(this);
            }
            finally { page.Controls.Remove(chatSite); original.Controls.Add(chatSite); RefreshAiPage(); }
        }
    }

    /// <summary>
    /// Opens a second license panel in a modal dialog, with no ChatGPT callback. A one-second timer
    /// refreshes its status while the dialog is open, and the using blocks dispose the form, panel
    /// and timer when it closes.
    /// </summary>
    private void ShowLicense()
    {
        using (Form box = new Form { Text = "OutNet license", StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false,
            AutoScaleMode = AutoScaleMode.Dpi, ClientSize = new Size(820, 720), MinimumSize = new Size(510, 390), BackColor = DesktopTheme.Canvas, Font = DesktopTheme.Body })
        using (LicensePanel panel = new LicensePanel(license, delegate { UpdateLicenseAccess(); }, null))
        using (Timer timer = new Timer { Interval = 1000 })
        {
            box.Controls.Add(panel);
            timer.Tick += delegate { panel.RefreshStatus(); };
            timer.Start(); box.ShowDialog(this);
        }
    }

    /// <summary>
    /// Scales the split container sizes from the 96 DPI design values. At 144 DPI the scale is 1.5,
    /// giving a 9 px splitter, 246 px sidebar minimum, 762 px workspace minimum and a splitter
    /// distance of 278 (277.5 rounded up).
    /// </summary>
    private void ConfigureSidebar()
    {
        float scale = CurrentAutoScaleDimensions.Width / 96f;
        shell.SplitterWidth = (int)Math.Ceiling(6 * scale);
        // The minimum sizes are set before SplitterDistance so the new distance is checked against
        // the scaled limits.
        shell.Panel1MinSize = (int)Math.Ceiling(164 * scale);
        shell.Panel2MinSize = (int)Math.Ceiling(508 * scale);
        shell.SplitterDistance = (int)Math.Ceiling(185 * scale);
    }

    /// <summary>
    /// Lays out the sidebar as a nine-row single-column table. Row 0 holds the brand, rows 1 to 3
    /// the page buttons, and row 4 is a fill row that pushes Settings, Help, About and License into
    /// rows 5 to 8 at the bottom.
    /// </summary>
    private Control BuildSidebar()
    {
        var layout = new DesktopTheme.SidebarLayout {
            Dock = DockStyle.Fill,
            BackColor = DesktopTheme.Sidebar,
            Margin = new Padding(0),
            Padding = new Padding(13, 17, 13, 13),
            ColumnCount = 1,
            RowCount = 9
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
        // Rows 1 to 3 hold the Outreach, AI tools and LinkedIn page buttons, each 46 px tall.
        for (int i = 1; i <= 3; i++) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        for (int i = 1; i <= 4; i++) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        var brand = new FlowLayoutPanel { Dock = DockStyle.Fill, Margin = new Padding(0), WrapContents = false };
        brand.Controls.Add(new DesktopTheme.BrandMark { Margin = new Padding(0, 3, 9, 0) });
        Label wordmark = DesktopTheme.Label("OutNet", DesktopTheme.Wordmark, DesktopTheme.Ink);
        wordmark.Dock = DockStyle.None; wordmark.AutoSize = true; wordmark.AutoEllipsis = false;
        wordmark.MinimumSize = new Size(0, 42);
        brand.Controls.Add(wordmark);
        layout.Controls.Add(brand, 0, 0); layout.Controls.Add(analysisNav, 0, 1);
        layout.Controls.Add(chatNav, 0, 2); layout.Controls.Add(linkedInNav, 0, 3);
        Button settings = NavigationButton("Settings"); SetNavigationStyle(settings, false);
        // Settings runs CheckForUpdate with true; no settings dialog is opened here.
        settings.Click += async delegate { await CheckForUpdate(true); };
        layout.Controls.Add(settings, 0, 5);
        Button helpButton = NavigationButton("Help"); SetNavigationStyle(helpButton, false);
        helpButton.Click += delegate { using (HelpDialog help = new HelpDialog()) help.ShowDialog(this); };
        layout.Controls.Add(helpButton, 0, 6);
        Button aboutButton = NavigationButton("About"); SetNavigationStyle(aboutButton, false);
        aboutButton.Click += delegate { using (AboutDialog about = new AboutDialog(false)) about.ShowDialog(this); };
        layout.Controls.Add(aboutButton, 0, 7);
        // In the private preview the license button is left out, so row 8 stays empty.
        if (!Program.IsPrivateChatGPTPreview)
        {
            Button licenseButton = NavigationButton("License"); SetNavigationStyle(licenseButton, false);
            licenseButton.Click += delegate { ShowLicense(); };
            layout.Controls.Add(licenseButton, 0, 8);
        }
        // The page button click handlers are attached here, so building the sidebar a second time
        // would attach each handler twice.
        analysisNav.Click += AnalysisButton_Click;
        chatNav.Click += AiButton_Click;
        linkedInNav.Click += LinkedInButton_Click;
        return layout;
    }
}
