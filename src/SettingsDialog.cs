/*
 * A modal form that shows a copy of the stored preferences in pickers and check boxes, then hands
 * the edited values back through Selection. The constructor lays out two-column label and field
 * rows through Add and fills every control from current. It also hooks the model picker so that a
 * model change rebuilds the effort list through ListEfforts. Selection builds a fresh copy from
 * the controls each time it is read, so the caller reads it after ShowDialog returns OK or Yes.
 * The Word-folder and data-folder buttons hand control back to caller-supplied delegates.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// Edits a copy of the preferences. OK is "Save settings" and Yes is "Save &amp; open AI tools";
/// the caller saves Selection, so Cancel leaves the stored preferences untouched.
/// </summary>
internal sealed class SettingsDialog : Form
{
    /// <summary>
    /// All six pickers use DropDownList style, so SelectedItem is always one of the items the
    /// constructor added, never typed text.
    /// </summary>
    readonly ComboBox theme = Picker("Theme"), font = Picker("Reading font"), size = Picker("Reading size"),
        provider = Picker("AI provider"), model = Picker("Model"), effort = Picker("Reasoning effort");
    readonly CheckBox linkedInBrowser = Option("Open LinkedIn in my default browser"),
        chatGptBrowser = Option("Open the ChatGPT website in my default browser"),
        importReply = Option("Import an AI reply when I copy it"),
        confirmReplace = Option("Ask before replacing a message draft"),
        continueQueue = Option("Fast Track: draft the next contact after a send or skip"),
        generateAfterImport = Option("Generate a draft and assessment after importing analysis");
    readonly Label folder = DesktopTheme.Label("", DesktopTheme.Small, DesktopTheme.Muted);
    /// <summary>
    /// These are the caller's built-in models; an empty array disables the model picker.
    /// </summary>
    readonly ChatModel[] models;
    /// <summary>
    /// Effort values behind the effort picker's labels; index 0 is always null (model default).
    /// </summary>
    string[] efforts = new string[0];

    /// <summary>
    /// Selection copies this object and writes only onto the copy.
    /// </summary>
    readonly AppPreferences current;

    /// <summary>
    /// A copy of the preferences with the dialog's choices; the model is kept when none is listed.
    /// </summary>
    internal AppPreferences Selection
    {
        get
        {
            var selection = current.Copy();
            // Each cast matches the item type the constructor put into that picker: palettes,
            // family strings, boxed ints and providers.
            selection.Theme = ((AppearancePalette)theme.SelectedItem).Id;
            selection.ReadingFont = (string)font.SelectedItem;
            selection.FontPoints = (int)size.SelectedItem;
            selection.AiProvider = ((AiProvider)provider.SelectedItem).Id;
            // With no models listed, SelectedItem is null, so the copy keeps the stored Model
            // slug.
            if (model.SelectedItem != null) selection.Model = ((ChatModel)model.SelectedItem).Slug;
            // Selected maps the picker index back into efforts, so index 0 yields null, meaning
            // the model default.
            selection.Effort = Selected(efforts, effort);
            selection.LinkedInInBrowser = linkedInBrowser.Checked;
            selection.ChatGPTInBrowser = chatGptBrowser.Checked;
            selection.ImportReplyOnCopy = importReply.Checked;
            selection.ConfirmDraftReplacement = confirmReplace.Checked;
            selection.ContinueGuidedQueue = continueQueue.Checked;
            selection.GenerateFromImportedAnalysis = generateAfterImport.Checked;
            return selection;
        }
    }

    internal SettingsDialog(AppPreferences current, ChatModel[] builtInModels, string wordFolder,
        Action chooseWordFolder, Func<string> readWordFolder, Action openDataFolder)
    {
        this.current = current;
        models = builtInModels;
        Text = "Settings"; StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;
        // Sizes below are given for 96 DPI and scale with the screen's DPI.
        AutoScaleMode = AutoScaleMode.Dpi; AutoScaleDimensions = new SizeF(96, 96);
        ClientSize = new Size(640, 540); MinimumSize = new Size(560, 580); MaximizeBox = MinimizeBox = false;
        Font = DesktopTheme.Body; BackColor = DesktopTheme.Surface; Padding = new Padding(18);

        // The first column holds 150-pixel labels and the second takes the remaining width.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The font picker stretches and the size picker keeps a fixed 80 pixels beside it.
        var reading = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        reading.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); reading.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));
        reading.Controls.Add(font, 0, 0); reading.Controls.Add(size, 1, 0);
        var change = DesktopTheme.Button("Change Word folder…");
        var wordRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        wordRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); wordRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        wordRow.Controls.Add(folder, 0, 0); wordRow.Controls.Add(change, 1, 0);
        var dataFolder = DesktopTheme.Button("Open local data folder");
        var legal = DesktopTheme.Button("Legal and privacy notice");
        var links = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };
        links.Controls.AddRange(new Control[] { dataFolder, legal });
        // Each button's DialogResult closes the form with that result, which lets the caller tell
        // a plain save (OK) from save-and-open (Yes).
        var save = DesktopTheme.Button("Save settings", true); save.DialogResult = DialogResult.OK;
        var openAi = DesktopTheme.Button("Save & open AI tools"); openAi.DialogResult = DialogResult.Yes;
        var cancel = DesktopTheme.Button("Cancel"); cancel.DialogResult = DialogResult.Cancel;
        // RightToLeft puts the first control added at the right edge, so the row reads Cancel,
        // Save & open AI tools, Save settings.
        var commands = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        commands.Controls.AddRange(new Control[] { save, openAi, cancel });
        AcceptButton = save; CancelButton = cancel;

        // Each Add call appends one row, so the order of these calls is the order on screen. Check
        // boxes get 30-pixel rows instead of 39.
        Add(layout, "Theme", theme);
        Add(layout, "Reading font", reading);
        Add(layout, "AI provider", provider);
        Add(layout, "Model", model);
        Add(layout, "Reasoning effort", effort);
        Add(layout, "Websites", linkedInBrowser, 30); Add(layout, "", chatGptBrowser, 30);
        Add(layout, "Behaviour", importReply, 30); Add(layout, "", confirmReplace, 30);
        Add(layout, "", continueQueue, 30); Add(layout, "", generateAfterImport, 30);
        Add(layout, "Word folder", wordRow);
        Add(layout, "Local data", links);
        // The 13 rows added above occupy indexes 0 to 12. A percent row then takes up spare
        // height, and the 45-pixel row at index 14 (RowStyles.Count - 1) holds the command buttons
        // across both columns.
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
        layout.Controls.Add(commands, 0, layout.RowStyles.Count - 1); layout.SetColumnSpan(commands, 2);
        Controls.Add(layout);

        theme.Items.AddRange(DesktopTheme.Palettes);
        theme.SelectedItem = DesktopTheme.Find(current.Theme);
        font.Items.AddRange(DesktopTheme.ReadingFamilies);
        // No saved family means the UI family, which SetReadingFont also falls back to.
        font.SelectedIndex = Math.Max(0, Array.IndexOf(DesktopTheme.ReadingFamilies, current.ReadingFont ?? DesktopTheme.Body.Name));
        // ReadingSizes are ints, so they are boxed for AddRange. A stored size that is not listed,
        // for example 99, selects 11 instead.
        size.Items.AddRange(DesktopTheme.ReadingSizes.Cast<object>().ToArray());
        size.SelectedItem = DesktopTheme.ReadingSizes.Contains(current.FontPoints) ? current.FontPoints : 11;
        provider.Items.AddRange(AiProvider.Available);
        provider.SelectedItem = AiProvider.Find(current.AiProvider);
        model.Items.AddRange(models);
        model.Enabled = models.Length > 0;
        // A stored slug missing from the list gives FindIndex -1, so the first model is selected.
        if (models.Length > 0) model.SelectedIndex = Math.Max(0, Array.FindIndex(models, item => item.Slug == current.Model));
        // The handler is attached after the initial model selection, so it does not fire during
        // setup. On a later change it carries the current effort over, and ListEfforts drops it to
        // the default if the new model lacks it.
        model.SelectedIndexChanged += delegate { ListEfforts(Selected(efforts, effort)); };
        ListEfforts(current.Effort);
        linkedInBrowser.Checked = current.LinkedInInBrowser;
        chatGptBrowser.Checked = current.ChatGPTInBrowser;
        importReply.Checked = current.ImportReplyOnCopy;
        confirmReplace.Checked = current.ConfirmDraftReplacement;
        continueQueue.Checked = current.ContinueGuidedQueue;
        generateAfterImport.Checked = current.GenerateFromImportedAnalysis;
        ShowFolder(wordFolder);

        // The label is refreshed from readWordFolder rather than from anything chooseWordFolder
        // returns, so it shows whatever folder is stored after the chooser closes.
        change.Click += delegate { chooseWordFolder(); ShowFolder(readWordFolder()); };
        dataFolder.Click += delegate { openDataFolder(); };
        legal.Click += delegate { using (var about = new AboutDialog(true)) about.ShowDialog(this); };
    }

    /// <summary>
    /// Lists the selected model's efforts, or every known effort when no model is listed; an
    /// effort the list lacks falls back to the model default.
    /// </summary>
    void ListEfforts(string chosen)
    {
        var selected = model.SelectedItem as ChatModel;
        // A null entry is put first, so index 0 is the model default. Example: EffortOptions
        // {"low","high"} gives efforts [null, "low", "high"].
        efforts = new string[] { null }.Concat(selected == null ? ChatModel.EffortOrder : selected.EffortOptions).ToArray();
        // efforts is replaced before the items are rebuilt, so Selected always indexes an array
        // aligned with the labels.
        effort.Items.Clear();
        effort.Items.AddRange(efforts.Select(AccountsWindow.EffortLabel).ToArray());
        // Array.IndexOf finds null at 0. An unlisted choice such as "medium" against [null, "low",
        // "high"] gives -1, which becomes 0, the default.
        effort.SelectedIndex = Math.Max(0, Array.IndexOf(efforts, chosen));
    }

    static string Selected(string[] values, ComboBox picker)
    {
        // An index of -1 (nothing selected) gives null. Otherwise values must be aligned item for
        // item with the picker.
        return picker.SelectedIndex < 0 ? null : values[picker.SelectedIndex];
    }

    void ShowFolder(string path)
    {
        // A null or empty path shows the explanatory text instead of a blank label.
        folder.Text = string.IsNullOrEmpty(path) ? "Not chosen yet; OutNet asks on the first Word export." : path;
    }

    static ComboBox Picker(string label)
    {
        // AccessibleName carries the label because the visible caption is a separate Label control
        // in the other column.
        return new ComboBox { AccessibleName = label, DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, Margin = new Padding(0, 6, 0, 0) };
    }

    static CheckBox Option(string text)
    {
        return new CheckBox { Text = text, Dock = DockStyle.Fill, ForeColor = DesktopTheme.Ink };
    }

    /// <summary>
    /// A height of 0 means the usual 39-pixel field row.
    /// </summary>
    static void Add(TableLayoutPanel layout, string label, Control field, int height = 0)
    {
        // The new row's index equals the number of row styles so far, which relies on each row
        // being added only through this method until the final two styles.
        int row = layout.RowStyles.Count;
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height == 0 ? 39 : height));
        // An empty caption still adds a Label, so continuation rows keep their label cell.
        layout.Controls.Add(DesktopTheme.Label(label, DesktopTheme.Body, DesktopTheme.Ink), 0, row);
        layout.Controls.Add(field, 1, row);
    }
}

namespace OutNet.UI { }
