/*
 * A reusable WinForms control that shows one website in an embedded WebView2 view, or switches to
 * a panel that sends the user to the default browser instead. Every page request records
 * requestedPage first. Browser mode then launches the browser, and embedded mode awaits a single
 * shared initialization task before navigating. Initialize restricts the web view: it denies
 * permissions, cancels any navigation other than HTTPS, and puts user-started popups into a new
 * SiteView window that uses the same environment. The browser preference switches between the two
 * panels and is stored through the savePreference callback. LinkedIn homes get a Feed button,
 * profile and search helpers and sign-in notices, while other homes get the project-address
 * helpers.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class SiteView : UserControl
{
    /// <summary>
    /// Absolute start address, or null for popup views, which then get no handoff panel and a
    /// disabled Open in browser button.
    /// </summary>
    private readonly string home;
    /// <summary>
    /// Decided once from the home host. It picks the toolbar layout, the status height, and whether
    /// the LinkedIn or the project methods respond.
    /// </summary>
    private readonly bool isLinkedIn;
    private readonly string profileDirectory;
    /// <summary>
    /// Called with (isLinkedIn, useDefaultBrowser). A false return means the choice could not be
    /// stored, and the user is told it lasts for this launch only.
    /// </summary>
    private readonly Func<bool, bool, bool> savePreference;
    /// <summary>
    /// When true, Open in browser launches the browser but leaves the embedded view and the stored
    /// preference unchanged.
    /// </summary>
    private readonly bool keepEmbeddedOnBrowserOpen;
    private readonly WebView2 web;
    private readonly Label address, status;
    private readonly Button back, reload;
    private readonly Panel embedded;
    private Panel browserHandoff;
    private Label handoffMessage;
    /// <summary>
    /// True while the handoff panel replaces the embedded panel. Navigation code checks it so the
    /// hidden web view is not driven.
    /// </summary>
    private bool externalMode;
    private bool preferBrowser;
    /// <summary>
    /// One task shared by Open and OpenPage, so the environment and core are created at most once
    /// per view.
    /// </summary>
    private Task initialization;
    /// <summary>
    /// The latest page asked for. The browser launch and OpenSite's first load both use it, and a
    /// navigation queued behind initialization is dropped when a newer request has replaced it.
    /// </summary>
    private string requestedPage;

    internal SiteView(string home, string profileDirectory, bool preferBrowser = false,
        Func<bool, bool, bool> savePreference = null, bool keepEmbeddedOnBrowserOpen = false)
    {
        this.home = home;
        isLinkedIn = home != null && IsLinkedInHost(new Uri(home).Host);
        this.profileDirectory = profileDirectory;
        this.savePreference = savePreference;
        this.keepEmbeddedOnBrowserOpen = keepEmbeddedOnBrowserOpen;
        Dock = DockStyle.Fill;
        BackColor = DesktopTheme.Surface;
        Font = DesktopTheme.Body;
        // Columns are Back, Reload, optional Feed, address and Open in browser. On LinkedIn the
        // widths are 72, 88, 62, the rest, and 153.
        var toolbar = new TableLayoutPanel
        {
            ColumnCount = isLinkedIn ? 5 : 4,
            RowCount = 1,
            Dock = DockStyle.Top,
            Height = 56,
            Padding = new Padding(10, 8, 10, 8),
            BackColor = DesktopTheme.Surface
        };
        toolbar.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72));
        toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 88));
        if (isLinkedIn) toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 62));
        toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        toolbar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 153));
        web = new WebView2 { Dock = DockStyle.Fill, Visible = false };
        address = DesktopTheme.Label("", DesktopTheme.Strong, DesktopTheme.Ink);
        status = DesktopTheme.Label("", DesktopTheme.Small, DesktopTheme.Muted);
        back = ToolbarButton("Back"); reload = ToolbarButton("Reload");
        embedded = new Panel { Dock = DockStyle.Fill, BackColor = DesktopTheme.Surface };
        toolbar.Controls.Add(back, 0, 0); toolbar.Controls.Add(reload, 1, 0);
        // Column of the address label: it becomes 3 once Feed is added, which puts Open in browser
        // in column 4.
        int next = 2;
        if (isLinkedIn)
        {
            var feed = ToolbarButton("Feed");
            feed.AccessibleName = "Open the LinkedIn feed inside OutNet";
            feed.Click += async (sender, args) =>
            {
                // Clearing the request makes OpenSite load home and makes any pending OpenPage
                // skip its navigation, because requestedPage no longer matches its target.
                requestedPage = null;
                await Open();
                // Navigating explicitly reloads the feed even when the view is already showing
                // some other page.
                if (!IsDisposed && !externalMode && web.CoreWebView2 != null) web.CoreWebView2.Navigate(home);
            };
            toolbar.Controls.Add(feed, next++, 0);
        }
        address.BackColor = DesktopTheme.Canvas; address.Padding = new Padding(12, 0, 8, 0);
        address.Margin = new Padding(2, 2, 10, 2);
        if (home != null) address.Text = new Uri(home).Host;
        toolbar.Controls.Add(address, next, 0);
        var open = ToolbarButton("Open in browser"); open.Enabled = home != null;
        toolbar.Controls.Add(open, next + 1, 0);
        status.Dock = DockStyle.Top; status.Height = isLinkedIn ? 49 : 35; status.Padding = new Padding(13, 0, 9, 0);
        // Back and Reload stay disabled until Initialize has a core. After that, Back follows
        // CanGoBack on each completed navigation.
        status.BackColor = DesktopTheme.Canvas; back.Enabled = false; reload.Enabled = false;
        back.Click += delegate { if (web.CanGoBack) web.GoBack(); };
        reload.Click += delegate
 {
     if (web.CoreWebView2 == null) return;
     // A blank or about: page has nothing to reload, so the home address is loaded instead.
     if (web.Source == null || web.Source.Scheme == "about") { if (home != null) web.Source = new Uri(home); }
     else web.Reload();
 };
        open.Click += delegate { OpenDefaultBrowser(); };
        // The last control added docks first, so the toolbar takes the top edge, status sits below
        // it, and the web view fills the rest.
        embedded.Controls.Add(web); embedded.Controls.Add(status); embedded.Controls.Add(toolbar);
        Controls.Add(embedded);
        if (home != null)
        {
            browserHandoff = BuildBrowserHandoff();
            Controls.Add(browserHandoff);
            // Only views with a home apply a preference, because SetMode needs the handoff panel.
            ApplyBrowserPreference(preferBrowser);
        }
        SetStatus("Opening the website…");
    }

    internal Task Open()
    {
        // In browser mode no environment is created until the user returns to the embedded view.
        if (externalMode) return Task.FromResult(0);
        // If OpenPage has already started initialization, that task is returned rather than a new
        // one for home.
        return initialization ?? (initialization = OpenSite(home));
    }

    internal Task OpenProfile(string url)
    {
        // Ignored when the view is not on LinkedIn or when ConnectionImport.ProfileAddress returns
        // null.
        string profile = isLinkedIn ? ConnectionImport.ProfileAddress(url) : null;
        return profile == null ? Task.FromResult(0) : OpenPage(profile);
    }

    // Opens a LinkedIn people search for the given keywords. Keywords are encoded so
    // names and professions with spaces arrive as one search term. No-op off LinkedIn.
    internal Task OpenPeopleSearch(string keywords)
    {
        if (!isLinkedIn || string.IsNullOrWhiteSpace(keywords)) return Task.FromResult(0);
        return OpenPage("https://www.linkedin.com/search/results/people/?keywords="
            + Uri.EscapeDataString(keywords.Trim()));
    }

    /// <summary>
    /// Null unless the embedded LinkedIn view is active with a loaded page. Otherwise it is the
    /// current address run through ProfileAddress.
    /// </summary>
    internal string VisibleLinkedInProfile
    {
        get
        {
            if (!isLinkedIn || externalMode || web.CoreWebView2 == null || web.Source == null) return null;
            return ConnectionImport.ProfileAddress(web.Source.AbsoluteUri);
        }
    }

    internal Task OpenChatProject(string url)
    {
        // Only a recognised project address is opened; any other address is ignored.
        string project = !isLinkedIn && home != null ? OutreachProject.ProjectAddress(url) : null;
        return project == null ? Task.FromResult(0) : OpenPage(project);
    }

    // Opens the known project page when the address is one, otherwise the home page, in this tab.
    // Does nothing for LinkedIn or when the tab has no home page.
    internal Task OpenChatStart(string url)
    {
        if (isLinkedIn || home == null) return Task.FromResult(0);
        string next = OutreachProject.ProjectAddress(url) ?? home;
        return OpenPage(next);
    }

    // Shows the website again: the embedded view when it is in use, otherwise the last
    // requested page in the default browser.
    internal Task ShowChatWebsite()
    {
        if (isLinkedIn || home == null) return Task.FromResult(0);
        // In embedded mode this only makes sure the view has started. It does not navigate, so the
        // current page stays.
        if (!preferBrowser) return Open();
        // In browser mode OpenPage launches the browser again on the last requested page.
        return OpenPage(requestedPage ?? home);
    }

    internal string VisibleChatProject
    {
        get
        {
            if (isLinkedIn || externalMode || web.CoreWebView2 == null) return null;
            Uri source = web.Source;
            return source == null ? null : OutreachProject.ProjectAddress(source.AbsoluteUri);
        }
    }

    private async Task OpenPage(string target)
    {
        // Set first so the newest call wins. For example, with OpenPage(A) then OpenPage(B) during
        // startup, OpenSite loads B, A's continuation sees B and skips, and B's navigates to B.
        requestedPage = target;
        // LaunchBrowser reads requestedPage, so the browser opens this target.
        if (preferBrowser) { SetMode(true); LaunchBrowser(); return; }
        SetMode(false);
        // The first caller's target becomes OpenSite's argument, but OpenSite prefers
        // requestedPage, so the latest request is what loads.
        await (initialization ?? (initialization = OpenSite(target)));
        try
        {
            // Skipped if the control was disposed, browser mode was chosen meanwhile, a newer page
            // was requested, or the core never started.
            if (!IsDisposed && !externalMode && requestedPage == target && web.CoreWebView2 != null)
                web.CoreWebView2.Navigate(target);
        }
        catch (Exception error) when (IsBrowserError(error))
        {
            if (!IsDisposed) SetStatus("The page could not open inside OutNet. Try again.");
        }
    }

    /// <summary>
    /// Builds the browser-mode panel with a title, a message line that SetMode fills, and buttons
    /// to open the browser or return to the embedded view.
    /// </summary>
    private Panel BuildBrowserHandoff()
    {
        var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(23), BackColor = DesktopTheme.Surface };
        var content = new TableLayoutPanel { Dock = DockStyle.Top, Height = 147, RowCount = 3, ColumnCount = 1 };
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 39));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 57));
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var title = DesktopTheme.Label("Continue in your browser", DesktopTheme.Title, DesktopTheme.Ink);
        handoffMessage = DesktopTheme.Label("", DesktopTheme.Body, DesktopTheme.Muted);
        handoffMessage.TextAlign = ContentAlignment.TopLeft;
        handoffMessage.Padding = new Padding(0, 4, 0, 4);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, Margin = new Padding(0), WrapContents = false };
        var open = DesktopTheme.Button("Open in browser", true); var keep = DesktopTheme.Button("Use inside OutNet", false);
        open.Click += delegate { OpenDefaultBrowser(); };
        // The mode changes first so that Open is not cut short by externalMode. The choice is then
        // saved, and Open starts or reuses initialization.
        keep.Click += async delegate { ApplyBrowserPreference(false); SaveBrowserPreference(false); await Open(); };
        actions.Controls.AddRange(new Control[]{open,keep});
        content.Controls.Add(title,0,0); content.Controls.Add(handoffMessage,0,1); content.Controls.Add(actions,0,2);
        panel.Controls.Add(content);
        return panel;
    }
    private void OpenDefaultBrowser()
    {
        // A failed launch leaves the mode unchanged, since LaunchBrowser has already shown the
        // failure.
        if (!LaunchBrowser() || keepEmbeddedOnBrowserOpen) return;
        ApplyBrowserPreference(true); SaveBrowserPreference(true);
    }
    private bool LaunchBrowser()
    {
        // Only a Win32Exception from OAuth.OpenBrowser counts as a failed launch; any other
        // exception propagates.
        try { OAuth.OpenBrowser(requestedPage ?? home); return true; }
        catch (System.ComponentModel.Win32Exception)
        {
            // The message goes to whichever surface is currently visible.
            if (externalMode) handoffMessage.Text = "Windows could not open your default browser. Check your default browser settings.";
            else SetStatus("Windows could not open your default browser.");
            return false;
        }
    }
    private void SetMode(bool useDefaultBrowser)
    {
        // Exactly one of the two panels is visible at a time.
        externalMode = useDefaultBrowser; embedded.Visible = !externalMode; browserHandoff.Visible = externalMode;
        handoffMessage.Text = isLinkedIn
            ? "Your default browser can use its existing LinkedIn session. To use the feed inside OutNet, choose Use inside OutNet and sign in on the LinkedIn page there."
            : "Your default browser can reuse its existing sign-in for this website.";
    }
    internal void ApplyBrowserPreference(bool useDefaultBrowser)
    {
        // Kept because SetMode overwrites externalMode.
        bool wasExternal = externalMode;
        preferBrowser = useDefaultBrowser;
        SetMode(useDefaultBrowser);
        // Switching back from browser mode reopens the last requested page in the embedded view.
        if (wasExternal && !useDefaultBrowser && initialization != null && web.CoreWebView2 != null
            && requestedPage != null)
        {
            // Runs only once a core exists. If startup is still pending, OpenSite's own load of
            // requestedPage takes its place.
            try { web.CoreWebView2.Navigate(requestedPage); }
            catch (Exception error)
            {
                // Only the known browser failure types become a status message; anything else
                // propagates.
                if (!IsBrowserError(error)) throw;
                SetStatus("The embedded page could not reopen. Try Reload.");
            }
        }
    }
    private void SaveBrowserPreference(bool useDefaultBrowser)
    {
        // A null callback means nothing is stored and no message is shown.
        if (savePreference != null && !savePreference(isLinkedIn, useDefaultBrowser))
        {
            if (externalMode) handoffMessage.Text += " OutNet could only remember this choice for the current launch.";
            else SetStatus("OutNet could only remember this choice for the current launch.");
        }
    }

    private async Task OpenSite(string target)
    {
        try
        {
            // A null executable folder selects the installed runtime. profileDirectory holds
            // cookies and sign-ins, and popups share it through this environment.
            var environment = await CoreWebView2Environment.CreateAsync(null, profileDirectory);
            // The control may be closed during the await, and later steps would touch disposed
            // controls.
            if (IsDisposed) return;
            await Initialize(environment);
            // requestedPage is preferred so the latest request loads. Nothing loads if browser
            // mode was chosen meanwhile.
            if (!IsDisposed && !externalMode) web.Source = new Uri(requestedPage ?? target);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            if (!IsDisposed) SetStatus("Install the Microsoft Edge WebView2 Runtime to browse here, or open the site in your browser.");
        }
        catch (Exception error)
        {
            // Unexpected exceptions are rethrown, which faults the cached initialization task.
            if (!IsBrowserError(error)) throw;
            if (!IsDisposed) SetStatus("The embedded browser could not start. Use Open in browser to continue.");
        }
    }

    /// <summary>
    /// Also used for popup views with the parent's environment, which is why navigation is left to
    /// the callers.
    /// </summary>
    private async Task Initialize(CoreWebView2Environment environment)
    {
        await web.EnsureCoreWebView2Async(environment);
        if (IsDisposed) return;
        var core = web.CoreWebView2;
        // Pages get neither host objects nor web messaging.
        core.Settings.AreHostObjectsAllowed = false;
        core.Settings.IsWebMessageEnabled = false;
        // Every permission request, such as location or notifications, is denied.
        core.PermissionRequested += delegate (object sender, CoreWebView2PermissionRequestedEventArgs args) { args.State = CoreWebView2PermissionState.Deny; };
        core.NavigationStarting += delegate (object sender, CoreWebView2NavigationStartingEventArgs args)
        {
            // Cancelled navigations finish as OperationCanceled, so this message is not
            // overwritten in NavigationCompleted.
            if (!IsWebAddress(args.Uri)) { args.Cancel = true; SetStatus("This page requested an external app. Open the site in your browser if needed."); return; }
            address.Text = new Uri(args.Uri).Host; SetStatus("Loading…");
        };
        core.NavigationCompleted += delegate (object sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            back.Enabled = core.CanGoBack;
            // current stays null when Source is not absolute, and the previous host text is then
            // kept.
            Uri current; Uri.TryCreate(core.Source, UriKind.Absolute, out current);
            if (current != null) address.Text = current.Host;
            // Success clears the status for other sites, and on LinkedIn it shows sign-in guidance
            // where it applies.
            if (args.IsSuccess) SetStatus(isLinkedIn ? LinkedInSignInNotice(current) : "");
            else if (args.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                SetStatus("This page could not load. Try Reload or Open in browser.");
        };
        // A user-initiated popup, such as a sign-in window, opens in a window of its own that shares
        // this profile; the page that asked for it receives that window and may close it again.
        core.NewWindowRequested += async delegate (object sender, CoreWebView2NewWindowRequestedEventArgs args)
        {
            // Handled is set before any await so the operating system does not open the popup itself.
            args.Handled = true;
            // Handled is already set, so a rejected popup opens nowhere.
            if (!args.IsUserInitiated || !IsWebAddress(args.Uri)) return;
            // The deferral keeps the request pending across the awaits until NewWindow is assigned
            // or the attempt fails.
            CoreWebView2Deferral deferral = args.GetDeferral();
            SiteView popupContent = null; EventHandler<object> close = null;
            var popup = new Form { Text = "OutNet · Browser", StartPosition = FormStartPosition.CenterParent, Size = new Size(920, 700), MinimumSize = new Size(550, 400) };
            try
            {
                // A null home gives no handoff panel and no Feed button. Open is never called on
                // it, so it uses only this environment.
                popupContent = new SiteView(null, profileDirectory);
                popup.Controls.Add(popupContent);
                popup.Show(FindForm());
                await popupContent.Initialize(environment);
                // If either window closed while waiting, NewWindow stays unset and the deferral
                // still completes in finally.
                if (IsDisposed || popup.IsDisposed) return;
                CoreWebView2 created = popupContent.web.CoreWebView2;
                // Closes the popup form when its page calls window.close.
                close = delegate { popup.Close(); };
                created.WindowCloseRequested += close;
                // The requested page then loads in the popup's core and keeps its link to the page
                // that opened it.
                args.NewWindow = popupContent.web.CoreWebView2;
            }
            catch (Exception error)
            {
                // The form is disposed before the exception is classified, so no empty window
                // remains even when the exception is rethrown.
                popup.Dispose();
                if (!IsBrowserError(error)) throw;
                if (!IsDisposed)
                    SetStatus("This sign-in window could not open. Try signing in through the default browser.");
            }
            finally { deferral.Complete(); }
        };
        // The web view appears only once the core exists; until then the status strip explains the
        // state.
        web.Visible = true; reload.Enabled = true;
    }

    private static bool IsWebAddress(string value)
    {
        Uri parsed;
        return Uri.TryCreate(value, UriKind.Absolute, out parsed)
            && ((parsed.Scheme == Uri.UriSchemeHttps && parsed.UserInfo.Length == 0) || value == "about:blank");
    }

    // Returns guidance only while LinkedIn is inside a verification or sign-in screen presented in the
    // embedded browser. Ordinary search and profile pages deliberately receive no persistent notice.
    internal static string LinkedInSignInNotice(Uri current)
    {
        if (current == null || !IsLinkedInHost(current.Host)) return "";
        // Trimming makes /login/ match /login. A path like /checkpoint/challenge/x matches the
        // checkpoint prefix.
        string path = current.AbsolutePath.TrimEnd('/');
        if (path.Equals("/checkpoint", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/checkpoint/", StringComparison.OrdinalIgnoreCase))
            return "Complete any sign-in verification shown on the LinkedIn page below.";
        if (path.Equals("/login", StringComparison.OrdinalIgnoreCase)
            || path.Equals("/uas/login", StringComparison.OrdinalIgnoreCase)
            || path.Equals("/authwall", StringComparison.OrdinalIgnoreCase))
            return "Sign in on the LinkedIn page below to continue inside OutNet. OutNet keeps its own website session.";
        return "";
    }
    private static bool IsLinkedInHost(string host)
    {
        return host.Equals("linkedin.com", StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(".linkedin.com", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// These types are treated as expected failures of starting or driving the embedded browser.
    /// Callers rethrow everything else.
    /// </summary>
    private static bool IsBrowserError(Exception error)
    {
        return error is InvalidOperationException || error is System.IO.IOException
            || error is UnauthorizedAccessException || error is System.Runtime.InteropServices.COMException
            || error is DllNotFoundException || error is BadImageFormatException;
    }
    /// <summary>
    /// An empty text hides the strip, and the web view takes its space.
    /// </summary>
    private void SetStatus(string text) { status.Text = text; status.Visible = text.Length > 0; }
    /// <summary>
    /// Toolbar buttons fill their grid cell with a small right gap.
    /// </summary>
    private static Button ToolbarButton(string text)
    {
        var b = DesktopTheme.Button(text, false);
        b.Dock = DockStyle.Fill; b.Padding = new Padding(0); b.Margin = new Padding(0, 2, 6, 2);
        return b;
    }
}
