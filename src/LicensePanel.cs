/*
 * Shows the licence screen as a single-column table inside a scrolling panel and keeps its labels
 * in step with the OutNetLicense passed in and the current LicensePricing. The constructor lays
 * out the rows and wires the buttons. RefreshStatus rereads access and the device code, then calls
 * ShowTerm, which redraws the price, banner and request code for the selected term. Pricing starts
 * from the built-in values and is replaced at most once, asynchronously, after the window handle
 * first exists. A successful activation refreshes the status, clears the key box and calls
 * licenseChanged; failures and clipboard or mail problems appear in red in the feedback label.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// The licence screen: status, device code, offered terms with prices, request by email, and key
/// activation. It fills its parent, in front of the locked window or inside the licence dialog.
/// </summary>
internal sealed class LicensePanel : Control
{
    private readonly OutNetLicense license;
    /// <summary>
    /// Called only after a key activates, never after a refused key.
    /// </summary>
    private readonly Action licenseChanged;
    private readonly Label status = DesktopTheme.Label("", DesktopTheme.Strong, DesktopTheme.Ink);
    private readonly Label device = DesktopTheme.Label("", DesktopTheme.Body, DesktopTheme.Ink);
    private readonly Label price = DesktopTheme.Label("", DesktopTheme.Strong, DesktopTheme.Ink);
    private readonly Label banner = DesktopTheme.Label("", DesktopTheme.Small, DesktopTheme.AccentText);
    private readonly Label request = DesktopTheme.Label("", DesktopTheme.Body, DesktopTheme.Muted);
    private readonly Label feedback = DesktopTheme.Label("", DesktopTheme.Small, DesktopTheme.Muted);
    /// <summary>
    /// The items are LicenseTerm objects, not strings; the Format handler below decides the text
    /// the list shows.
    /// </summary>
    private readonly ComboBox terms = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, FormattingEnabled = true, Width = 300, Margin = new Padding(0, 5, 12, 0) };
    /// <summary>
    /// The same limit bounds what OpenLicenseFile reads, so a typed key and a key from a file are
    /// capped alike.
    /// </summary>
    private readonly TextBox key = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, MaxLength = OutNetLicense.MaxKeyLength, Dock = DockStyle.Fill };
    private readonly Button copyRequest = DesktopTheme.Button("Copy request code"), emailRequest = DesktopTheme.Button("Email license request");
    /// <summary>
    /// Built-in prices with the "Confirm current pricing" banner until the portal answers; they
    /// stay when it cannot be reached.
    /// </summary>
    private LicensePricing pricing = LicensePricing.Parse(null);
    /// <summary>
    /// OnHandleCreated can run again when WinForms recreates the handle; this flag keeps the
    /// pricing fetch to one request per panel.
    /// </summary>
    private bool pricingRequested;

    internal LicensePanel(OutNetLicense license, Action licenseChanged, Action openChatGpt)
    {
        this.license = license;
        this.licenseChanged = licenseChanged;
        Dock = DockStyle.Fill;
        BackColor = DesktopTheme.Canvas;
        ForeColor = DesktopTheme.Ink;
        Font = DesktopTheme.Body;
        var scroller = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24), AutoScroll = true, AutoScrollMinSize = new Size(460, 560) };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 12 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Twelve heights for the twelve rows; -1 marks row 8, the key box, which takes all
        // leftover height as 100 percent, while the others are fixed pixel heights.
        foreach (int height in new[] { 46, 32, 28, 40, 26, 28, 42, 30, -1, 42, 30, 42 })
            layout.RowStyles.Add(height < 0 ? new RowStyle(SizeType.Percent, 100) : new RowStyle(SizeType.Absolute, height));
        terms.Items.AddRange(LicenseTerm.Offered);
        // The picker names plan and length only; the price beside it follows the current pricing.
        terms.Format += (sender, e) => { var term = (LicenseTerm)e.ListItem; e.Value = term.Plan + " · " + term.Name; };
        // Selecting index 0 before any refresh means SelectedTerm is never null when RefreshStatus
        // runs at the end of the constructor; it needs LicenseTerm.Offered to hold at least one
        // term, or this assignment throws.
        terms.SelectedIndex = 0;
        terms.SelectedIndexChanged += delegate { ShowTerm(); };
        var termRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0) };
        price.Dock = DockStyle.None; price.AutoSize = true; price.Margin = new Padding(0, 9, 0, 0);
        termRow.Controls.AddRange(new Control[] { terms, price });
        Button activate = DesktopTheme.Button("Activate key", true), open = DesktopTheme.Button("Open license file…");
        Button emailSupport = DesktopTheme.Button("Email support"), copySupport = DesktopTheme.Button("Copy support details");
        FlowLayoutPanel requests = Row(copyRequest, emailRequest), keys = Row(activate, open), support = Row(emailSupport, copySupport);
        // The website button is only added when a callback is supplied, and it sits after Activate
        // and Open in the key row.
        if (openChatGpt != null)
        {
            Button chat = DesktopTheme.Button("Open ChatGPT website");
            chat.Click += delegate { openChatGpt(); };
            keys.Controls.Add(chat);
        }
        layout.Controls.Add(DesktopTheme.Label(ProductInfo.Name + " license", DesktopTheme.Title, DesktopTheme.Ink), 0, 0);
        layout.Controls.Add(status, 0, 1);
        layout.Controls.Add(device, 0, 2);
        layout.Controls.Add(termRow, 0, 3);
        layout.Controls.Add(banner, 0, 4);
        layout.Controls.Add(request, 0, 5);
        layout.Controls.Add(requests, 0, 6);
        layout.Controls.Add(DesktopTheme.Label("Product key", DesktopTheme.Strong, DesktopTheme.Ink), 0, 7);
        layout.Controls.Add(key, 0, 8);
        layout.Controls.Add(keys, 0, 9);
        layout.Controls.Add(feedback, 0, 10);
        layout.Controls.Add(support, 0, 11);
        scroller.Controls.Add(layout);
        Controls.Add(scroller);

        copyRequest.Click += delegate { Copy(RequestCode(), "Request code copied."); };
        emailRequest.Click += delegate
        {
            // The price line is computed at click time, so the email carries whichever pricing is
            // loaded then, built-in or fetched.
            LicenseTerm selected = SelectedTerm;
            Email(ProductInfo.Name + " license request · " + selected.Plan + " · " + selected.Name,
                "Term: " + selected.Plan + " · " + selected.Name + Environment.NewLine +
                "Price: " + pricing.PriceLine(selected, DateTimeOffset.UtcNow) + Environment.NewLine +
                "Request code: " + RequestCode());
        };
        activate.Click += delegate { Activate(key.Text); };
        open.Click += delegate { OpenLicenseFile(); };
        emailSupport.Click += delegate { Email(ProductInfo.Name + " support", InformationDialog.SupportDetails()); };
        copySupport.Click += delegate { Copy(InformationDialog.SupportDetails(), "Support details copied."); };
        // Fills every label with the built-in pricing before the handle exists and the fetch
        // starts.
        RefreshStatus();
    }

    private LicenseTerm SelectedTerm { get { return (LicenseTerm)terms.SelectedItem; } }

    /// <summary>
    /// Callers run this only when a device code exists: both request buttons are disabled without
    /// one and ShowTerm checks it first.
    /// </summary>
    private string RequestCode() { return SelectedTerm.RequestCode(license.DeviceCode); }

    internal void RefreshStatus()
    {
        string message;
        // One call gives both the access flag, which picks accent or red, and the message shown.
        bool active = license.CheckAccess(out message);
        status.Text = message;
        status.ForeColor = active ? DesktopTheme.AccentText : DesktopTheme.Red;
        device.Text = "Device code: " + (license.DeviceCode ?? "not available");
        // Without a device code there is no request code to copy or email.
        copyRequest.Enabled = emailRequest.Enabled = license.DeviceCode != null;
        ShowTerm();
    }

    /// <summary>
    /// Error feedback is always red; success messages in Activate and Copy set their own colour
    /// instead.
    /// </summary>
    internal void ShowFeedback(string message)
    {
        feedback.ForeColor = DesktopTheme.Red;
        feedback.Text = message;
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        if (!pricingRequested) { pricingRequested = true; LoadPricing(); }
    }

    private async void LoadPricing()
    {
        // The request runs off the UI thread so a slow name lookup cannot hold the window.
        try { pricing = await Task.Run(() => LicensePricing.FetchCurrent()); }
        catch (Exception error) when (error is HttpRequestException || error is TaskCanceledException || error is InvalidDataException) { return; }
        ShowTerm();
    }

    private void ShowTerm()
    {
        // One timestamp for both calls so the price line and the banner judge the same moment.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        price.Text = pricing.PriceLine(SelectedTerm, now);
        banner.Text = pricing.Banner(now);
        request.Text = license.DeviceCode == null ? "" : "Request code: " + RequestCode();
    }

    private void Activate(string text)
    {
        string message;
        bool activated = license.Activate(text, out message);
        // Status is refreshed whether or not the key worked, before the feedback is written.
        RefreshStatus();
        if (!activated) { ShowFeedback(message); return; }
        feedback.ForeColor = DesktopTheme.AccentText;
        feedback.Text = message;
        // The key box is cleared only on success, so a refused key stays there to be corrected.
        key.Clear();
        licenseChanged();
    }

    private void OpenLicenseFile()
    {
        using (var dialog = new OpenFileDialog { Title = "Open license file" })
        {
            if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
            // One character past the limit is enough for Activate to refuse an oversized file.
            var buffer = new char[OutNetLicense.MaxKeyLength + 1];
            int read;
            // ReadBlock stops at the buffer length, so a longer file yields exactly MaxKeyLength +
            // 1 characters and a shorter one yields its whole text.
            try { using (var reader = new StreamReader(dialog.FileName)) read = reader.ReadBlock(buffer, 0, buffer.Length); }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { ShowFeedback("OutNet could not read that file. " + error.Message); return; }
            Activate(new string(buffer, 0, read));
        }
    }

    private void Copy(string text, string done)
    {
        // Clipboard.SetText throws ExternalException when another program holds the clipboard
        // open.
        try { Clipboard.SetText(text); feedback.ForeColor = DesktopTheme.Muted; feedback.Text = done; }
        catch (ExternalException) { ShowFeedback("The clipboard is busy. Try again."); }
    }

    private void Email(string subject, string body)
    {
        // EscapeDataString percent-encodes spaces, line breaks and the "·" separators so they
        // survive inside the mailto query.
        try { OAuth.OpenBrowser("mailto:" + ProductInfo.SupportEmail + "?subject=" + Uri.EscapeDataString(subject) + "&body=" + Uri.EscapeDataString(body)); }
        catch (Win32Exception) { ShowFeedback("Windows could not open a mail app. Write to " + ProductInfo.SupportEmail + "."); }
    }

    /// <summary>
    /// Buttons stay on one line; the row never wraps.
    /// </summary>
    private static FlowLayoutPanel Row(params Control[] buttons)
    {
        var row = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0) };
        row.Controls.AddRange(buttons);
        return row;
    }
}
