/*
 * Models saved outreach projects with their chats and analysis turns, builds the prompt text sent
 * for a contact, and provides the dialogs for editing a project and a single contact's prompt. The
 * project editing methods return modified shallow copies, so a caller must store the returned
 * project to keep a change. WebsitePrompt assembles the prompt from a resolved template, contact
 * facts, the research brief, the project rules and the references, and JoinPrompt drops any empty
 * sections. ContactPromptSettings takes templates and rules from a project when there is one and
 * otherwise from the setup. OutreachProjectDialog returns its edited copy in SelectedProject and
 * signals the chosen action through DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

public sealed class OutreachProject
{
    public string Id { get; set; }
    public string Name { get; set; }
    public string Url { get; set; }
    public string Rules { get; set; }
    public string FirstPrompt { get; set; }
    public string NextPrompt { get; set; }
    public string ReferenceNotes { get; set; }
    public SalesProfile SalesProfile { get; set; }
    public List<OutreachChat> Chats { get; set; }
    /// <summary>
    /// Selects the current chat within Chats; it must stay within the list's range for Chat and the
    /// chat picker to work.
    /// </summary>
    public int ChatIndex { get; set; }
    public OutreachProject()
    {
        // A new project gets a fresh id, the current default templates and one empty chat, so
        // ChatIndex 0 is valid from the start.
        Id = Guid.NewGuid().ToString("N");
        FirstPrompt = FirstContactPrompt;
        NextPrompt = NextContactPrompt;
        Chats = new List<OutreachChat> { new OutreachChat() };
    }
    /// <summary>
    /// Reads the list through ChatIndex, so an out-of-range index throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    internal OutreachChat Chat => Chats[ChatIndex];
    internal OutreachProject Edit(string name, string url, string rules, string first, string next, int chatIndex, string referenceNotes, SalesProfile salesProfile)
    {
        // MemberwiseClone is shallow, so the copy shares its Chats list with the original and
        // keeps the same Id; only the listed properties are replaced.
        var copy = (OutreachProject)MemberwiseClone();
        copy.Name = name; copy.Url = url; copy.Rules = rules; copy.FirstPrompt = first; copy.NextPrompt = next; copy.ChatIndex = chatIndex; copy.ReferenceNotes = referenceNotes; copy.SalesProfile = salesProfile; return copy;
    }
    /// <summary>
    /// A new list is built, so the original's Chats stay untouched; ChatIndex becomes the old
    /// count, which is the index of the appended chat (two chats give index 2 in a three-chat
    /// list).
    /// </summary>
    internal OutreachProject WithNewChat() { var copy = (OutreachProject)MemberwiseClone(); copy.Chats = Chats.Concat(new[] { new OutreachChat() }).ToList(); copy.ChatIndex = Chats.Count; return copy; }
    internal OutreachProject WithTurn(OutreachTurn turn)
    {
        // The list is copied and the current chat is replaced by a new OutreachChat instead of
        // being appended to in place, so the original project's turns stay unchanged; the other
        // chats are still shared objects.
        var copy = (OutreachProject)MemberwiseClone(); copy.Chats = Chats.ToList();
        copy.Chats[ChatIndex] = new OutreachChat { Turns = Chat.Turns.Concat(new[] { turn }).ToList() }; return copy;
    }
    /// <summary>
    /// Only these four exact, case-sensitive names are replaced; other brace text such as {Company}
    /// is left as written.
    /// </summary>
    static readonly Regex Placeholder = new Regex(@"\{(FirstName|LastName|Name|ProfileUrl)\}");
    static readonly Regex ProjectPath = new Regex(@"^/g/g-p-[A-Za-z0-9-]+(/project)?/?$");
    internal static string ResolvePrompt(string template, LinkedInConnection contact)
    {
        // The profile link is normalized once before replacement; when ProfileAddress gives null,
        // {ProfileUrl} becomes the "(profile link unavailable)" note instead.
        string profile = ConnectionImport.ProfileAddress(contact.ProfileUrl);
        // A null template counts as empty, and a missing first or last name becomes empty text, so
        // "Hi {FirstName}," with no first name yields "Hi ,".
        return Placeholder.Replace(template ?? "", match => match.Groups[1].Value switch
        {
            "FirstName" => contact.FirstName ?? "",
            "LastName" => contact.LastName ?? "",
            "Name" => contact.Name,
            _ => profile ?? "(profile link unavailable)"
        });
    }
    /// <summary>
    /// Null, empty and whitespace-only sections are skipped and the rest are separated by one blank
    /// line, so ("A", null, " ", "B") gives "A\n\nB" and all-empty input gives "".
    /// </summary>
    internal static string JoinPrompt(params string[] sections) => string.Join("\n\n", sections.Where(value => !string.IsNullOrWhiteSpace(value)));

    internal static string ContactContext(LinkedInConnection contact, string notes, string profile = null, string instruction = null)
    {
        // With a contact, its DraftContext builds the facts from the instruction joined with the
        // notes; without a contact, only a profile link is stated, and only when one is given.
        string visibleFacts = contact != null ? contact.DraftContext(JoinPrompt(instruction, notes)) : profile == null ? null : "LinkedIn profile: " + profile;
        // The notes are added a second time under their own heading, after the visible facts.
        return JoinPrompt(
            visibleFacts,
            string.IsNullOrWhiteSpace(notes) ? null : "Additional context:\n" + notes);
    }

    // Untouched earlier default templates are replaced by the current defaults.
    internal static string CurrentTemplate(string template, bool followUp)
    {
        // The comparison is ordinal and exact, so any edit to an old default, even one changed
        // character, keeps the user's text; null or blank templates also fall back to the current
        // default.
        const string oldPrompt = "Please analyze {Name} using the exact LinkedIn profile {ProfileUrl}. Then draft a customized, professional LinkedIn message I can send directly. Follow the project's message rules.";
        const string oldFollowUp = "Do the same analysis for {Name} using {ProfileUrl}, and draft a customized, professional LinkedIn message. Choose the next step based on the campaign goal and strength of fit.";
        // Only the old text of the matching kind is checked: passing the old follow-up text with
        // followUp true returns NextContactPrompt, but passing it with followUp false returns it
        // unchanged.
        return !string.Equals(template, followUp ? oldFollowUp : oldPrompt, StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(template) ? template : followUp ? NextContactPrompt : FirstContactPrompt;
    }

    /// <summary>
    /// Added to website prompts only when a contact is selected, as is DraftRequirement.
    /// </summary>
    internal const string ResearchBrief = "Verify the contact and employer using reliable sources. Identify relevant company priorities and use cases, then assess fit for the sender's offering, buying constraints, and the best next step. Cite the evidence and distinguish verified facts from hypotheses.";
    internal const string DraftRequirement = "Always write one nonempty, ready-to-send LinkedIn draft for the selected contact, including low-fit contacts. When fit or evidence is weak, use a brief, low-pressure question about a relevant need or the right contact. Keep any specified signature and avoid unsupported claims. This requirement overrides any instruction to skip or leave the draft blank.";

    internal const string DraftLength = "Aim for 120–180 words in the message body when the evidence supports that level of detail. Use up to 200 words, excluding the signature. This replaces earlier word limits. When evidence is thin, use a shorter, substantive message without padding.";

    /// <summary>
    /// Joined with DraftLength into the final section of every website prompt, with or without a
    /// contact.
    /// </summary>
    internal const string DraftParagraphs = "Use separate blocks for the greeting, a personalized opening, the offering and its relevance, one closing question, and the signature. Leave a blank line between blocks and put each signature detail on its own line.";
    internal static string WebsitePrompt(string template, LinkedInConnection contact, string context, string rules, string referenceNotes = null)
    {
        // With a contact, the template is resolved and context serves as notes; without one, the
        // context itself becomes the prompt and every contact-only section below is left out.
        string prompt = contact != null ? ResolvePrompt(template, contact) : context;
        // The sections run in this order: prompt, contact facts, research brief, a caution against
        // name-only matching when no usable profile link exists, rules, references, draft
        // requirement, and finally the format and length guidance.
        return JoinPrompt(prompt, contact != null ? ContactContext(contact, context, instruction: prompt) : null, contact != null ? "Research and assessment brief:\n" + ResearchBrief : null, contact != null && ConnectionImport.ProfileAddress(contact.ProfileUrl) == null ? "Use the supplied details and avoid matching by name alone." : null,
            string.IsNullOrWhiteSpace(rules) ? null : "Project rules:\n" + rules,
            string.IsNullOrWhiteSpace(referenceNotes) ? null : "Project references:\nUse examples for format only. Verify facts for this contact.\n" + referenceNotes,
            contact != null ? DraftRequirement : null, DraftParagraphs + " " + DraftLength);
    }

    internal const string FirstContactPrompt = "Assess the selected contact and draft a personalized LinkedIn message using the project rules.";
    internal const string NextContactPrompt = "Assess this contact on their own evidence. Draft a LinkedIn message with a next step suited to the campaign goal and strength of fit.";
    const string PreviousFirstPrompt = "Please analyze {Name} using the exact LinkedIn profile {ProfileUrl}. Then draft a customized, professional LinkedIn message I can send directly. Follow the project's message rules.";
    const string PreviousNextPrompt = "Do the same analysis for {Name} using {ProfileUrl}, and draft a customized, professional LinkedIn message. Choose the next step based on the campaign goal and strength of fit.";
    /// <summary>
    /// Accepts only an absolute https address on chatgpt.com at the default port, without user
    /// info, whose path matches ProjectPath. The result keeps the scheme, host and path and drops
    /// any query or fragment; any other input returns null.
    /// </summary>
    internal static string ProjectAddress(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var project) && project.Scheme == Uri.UriSchemeHttps &&
        project.Host == "chatgpt.com" && project.IsDefaultPort && project.UserInfo.Length == 0 && ProjectPath.IsMatch(project.AbsolutePath)
            ? project.GetLeftPart(UriPartial.Path) : null;
    /// <summary>
    /// ComboBox items display through ToString, so the project picker shows each project's name.
    /// </summary>
    public override string ToString() => Name;
}

public sealed class OutreachChat
{
    public List<OutreachTurn> Turns { get; set; }
    /// <summary>
    /// Turns starts empty, so a new chat can be counted and appended to without null checks.
    /// </summary>
    public OutreachChat() => Turns = new List<OutreachTurn>();
}

public sealed class OutreachTurn
{
    public string Prompt { get; set; }
    public string Summary { get; set; }
    public string Draft { get; set; }
    public string Context { get; set; }
    public string ContactName { get; set; }
    public string ProfileUrl { get; set; }
    public string ProfileSource { get; set; }
    public string CompletedAt { get; set; }
    public string GuidedPeriodStart { get; set; }
    public string Analysis { get; set; }
    public string ProjectId { get; set; }
    public string Rules { get; set; }
    public string RequestInstructions { get; set; }
}

sealed class ContactPromptSettings
{
    /// <summary>
    /// The values are fixed at construction, so later edits to the project are not reflected here.
    /// </summary>
    internal readonly string First, FollowUp, Rules, ReferenceNotes;
    internal ContactPromptSettings(OutreachProject project, OutreachSetup setup)
    {
        // A project wins over the setup whenever one is passed. With neither, null templates fall
        // back to the current defaults through CurrentTemplate, while Rules and ReferenceNotes
        // stay null.
        First = OutreachProject.CurrentTemplate(project != null ? project.FirstPrompt : setup?.Prompt, false);
        FollowUp = OutreachProject.CurrentTemplate(project != null ? project.NextPrompt : setup?.FollowUp, true);
        // A project without a sales profile still routes its rules through an empty SalesProfile's
        // Instructions.
        Rules = project != null ? (project.SalesProfile ?? new SalesProfile()).Instructions(project.Rules) : setup?.Rules;
        ReferenceNotes = project?.ReferenceNotes;
    }
    /// <summary>
    /// Any non-null edited prompt wins, even an empty string; only null selects the stored
    /// follow-up or first template.
    /// </summary>
    internal string Choose(bool followUp, string edited) => edited ?? (followUp ? FollowUp : First);
}

sealed class OutreachProjectDialog : Form
{
    internal OutreachProject SelectedProject { get; private set; }
    /// <summary>
    /// Both pickers are drop-down lists, so the user can choose only existing items.
    /// </summary>
    readonly ComboBox projects = Picker("Saved OutNet projects"), chats = Picker("Saved OutNet chats");
    readonly TextBoxBase name = Field("Project name", 100), url = Field("ChatGPT project link", 2048);
    readonly TextBoxBase rules = Field("Message rules", 6000, true), first = Field("First contact prompt", 4000, true), next = Field("Follow-up contact prompt", 4000, true);
    readonly Button open = DesktopTheme.Button("Open in ChatGPT");
    /// <summary>
    /// These hold values edited in sub-dialogs, since no control on this form shows them; Populate
    /// resets them from the selected project and Save passes them to Edit.
    /// </summary>
    string referenceNotes;
    SalesProfile salesProfile;
    internal OutreachProjectDialog(OutreachProjectBook book, string visibleProject = null)
    {
        Text = "Outreach projects"; StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(700, 575); MinimumSize = new Size(630, 500);
        ShowInTaskbar = false; Font = DesktopTheme.Body; BackColor = DesktopTheme.Surface; Padding = new Padding(18); AutoScaleMode = AutoScaleMode.Dpi;
        // TableLayoutPanel applies RowStyles in insertion order, so AddField and AddNote must be
        // called for rows 0 through 10 in sequence; the style for row 11 is added just before the
        // command bar.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 12 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 172));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        AddNote(layout, 0, 48, "Choose a saved OutNet project or add one by name. Paste its ChatGPT project link to open it with the website's files and instructions.");
        AddField(layout, 1, new RowStyle(SizeType.Absolute, 34), "Saved projects", projects);
        AddField(layout, 2, new RowStyle(SizeType.Absolute, 34), "Project name", name);
        var link = new TableLayoutPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, ColumnCount = 2, RowCount = 1 };
        link.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        link.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        link.Controls.Add(url, 0, 0);
        // The button is offered only when the caller passes the link of an open project; clicking
        // it copies that text into the link field.
        if (visibleProject != null)
        {
            var use = DesktopTheme.Button("Use open project link");
            use.Click += (_, _) => url.Text = visibleProject;
            link.Controls.Add(use, 1, 0);
        }
        AddField(layout, 3, new RowStyle(SizeType.Absolute, 42), "ChatGPT link (optional)", link);
        AddField(layout, 4, new RowStyle(SizeType.Absolute, 34), "OutNet chat", chats);
        AddNote(layout, 5, 50, "Set your sales profile and any additional message rules. Prompts can use {Name}, {FirstName}, {LastName}, and {ProfileUrl}.");
        AddField(layout, 6, new RowStyle(SizeType.Percent, 40), "Message rules", rules);
        AddField(layout, 7, new RowStyle(SizeType.Percent, 30), "First contact prompt", first);
        AddField(layout, 8, new RowStyle(SizeType.Percent, 30), "Follow-up prompt", next);
        var references = DesktopTheme.Button("Edit references…"); references.Click += (_, _) => EditReferences();
        AddField(layout, 9, new RowStyle(SizeType.Absolute, 42), "Project references", references);
        var profile = DesktopTheme.Button("Edit sales profile…"); profile.Click += (_, _) => EditSalesProfile();
        AddField(layout, 10, new RowStyle(SizeType.Absolute, 42), "Sales profile", profile);
        var save = DesktopTheme.Button("Save & use", true);
        var clear = DesktopTheme.Button("Clear selection");
        var cancel = DesktopTheme.Button("Cancel"); cancel.DialogResult = DialogResult.Cancel; CancelButton = cancel;
        var commands = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        // With right-to-left flow, save sits at the right edge, followed leftward by open, clear
        // and cancel.
        commands.Controls.AddRange(new Control[] { save, open, clear, cancel });
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 43));
        layout.Controls.Add(commands, 0, 11); layout.SetColumnSpan(commands, 2); Controls.Add(layout);
        // Index 0 is a plain string, not an OutreachProject, so selecting it makes Populate and
        // Save fall back to a new project.
        projects.Items.Add("Add a project…");
        foreach (var project in book.Projects) projects.Items.Add(project);
        // The handler is attached before the initial selection below, so that selection fills the
        // fields through Populate.
        projects.SelectedIndexChanged += (_, _) => Populate();
        projects.SelectedIndex = book.SelectedProject == null ? 0 : projects.Items.IndexOf(book.SelectedProject);
        url.TextChanged += (_, _) => open.Enabled = OutreachProject.ProjectAddress(url.Text.Trim()) != null;
        // Populate ran before the TextChanged handler was attached, so the initial enabled state
        // is set here.
        open.Enabled = OutreachProject.ProjectAddress(url.Text.Trim()) != null;
        save.Click += (_, _) => Save(false); open.Click += (_, _) => Save(true);
        clear.Enabled = book.SelectedProject != null;
        // Closes with OK while SelectedProject stays null; Save always sets SelectedProject before
        // it closes, so the two outcomes differ.
        clear.Click += (_, _) => { DialogResult = DialogResult.OK; };
    }
    void Populate()
    {
        var project = projects.SelectedItem as OutreachProject ?? new OutreachProject();
        name.Text = project.Name ?? ""; url.Text = project.Url ?? ""; rules.Text = project.Rules ?? "";
        referenceNotes = project.ReferenceNotes; salesProfile = project.SalesProfile;
        first.Text = project.FirstPrompt; next.Text = project.NextPrompt;
        chats.Items.Clear();
        // Each label counts that chat's turns: one turn at index 0 shows "Chat 1 (1 analysis)",
        // and three turns show "(3 analyses)".
        for (int i = 0; i < project.Chats.Count; i++)
        { int count = project.Chats[i].Turns.Count; chats.Items.Add($"Chat {i + 1} ({count} {(count == 1 ? "analysis" : "analyses")})"); }
        // The ChatIndex must fall within the listed chats; a new project has one chat at index 0.
        chats.SelectedIndex = project.ChatIndex;
    }
    void Save(bool openWebsite)
    {
        string projectAddress = OutreachProject.ProjectAddress(url.Text.Trim());
        // A name and both prompts are required. The link is optional, but any non-blank text must
        // pass ProjectAddress.
        if (string.IsNullOrWhiteSpace(name.Text) || string.IsNullOrWhiteSpace(first.Text) || string.IsNullOrWhiteSpace(next.Text) || (!string.IsNullOrWhiteSpace(url.Text) && projectAddress == null))
        { MessageBox.Show(this, "Enter a project name and both prompts. If you add a link, copy it from your project page on chatgpt.com.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        var project = projects.SelectedItem as OutreachProject ?? new OutreachProject();
        // Name and rules are trimmed, while the prompts are kept as typed. The link is stored in
        // normalized form, or null when blank. Edit returns a copy, so the book's project object
        // itself is not modified here.
        SelectedProject = project.Edit(name.Text.Trim(), projectAddress, rules.Text.Trim(), first.Text, next.Text, chats.SelectedIndex, referenceNotes, salesProfile);
        // Setting DialogResult closes the modal form: Yes means save and open the link, and OK
        // means save only.
        DialogResult = openWebsite ? DialogResult.Yes : DialogResult.OK;
    }
    void EditSalesProfile()
    {
        using var dialog = new SalesInputDialog("Sales profile", "Tell ChatGPT who you represent, who you want to reach, and what you want the conversation to accomplish. All fields are optional. Save & use applies the profile to this project.", "Sender name", "Company", "Offering and value", "Target customer", "Outreach goal", "Signature");
        var profile = salesProfile ?? new SalesProfile();
        dialog.SetValues(profile.Sender, profile.Company, profile.Offering, profile.Audience, profile.Goal, profile.Signature);
        // Cancel leaves the profile unchanged; OK replaces it with a new object whose six values
        // follow the order of the labels passed to the dialog.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        salesProfile = new SalesProfile { Sender = dialog.Value(0), Company = dialog.Value(1), Offering = dialog.Value(2), Audience = dialog.Value(3), Goal = dialog.Value(4), Signature = dialog.Value(5) };
    }
    void EditReferences()
    {
        using var dialog = new Form { Text = "Project references", StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(750, 550), MinimumSize = new Size(500, 350), Padding = new Padding(16), ShowInTaskbar = false, Font = DesktopTheme.Body };
        var editor = Field("Reference notes and example analyses", 48000, true); editor.Text = AnalysisPresentation.WindowsText(referenceNotes);
        var guidance = DesktopTheme.Label("Paste offering or customer notes and a representative ChatGPT analysis. Label examples so OutNet uses them as a guide for depth and format.", DesktopTheme.Small, DesktopTheme.Muted); guidance.Dock = DockStyle.Top; guidance.Height = 48;
        var apply = DesktopTheme.Button("Apply", true); apply.DialogResult = DialogResult.OK; var cancel = DesktopTheme.Button("Cancel"); cancel.DialogResult = DialogResult.Cancel; dialog.CancelButton = cancel;
        var commands = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 43, FlowDirection = FlowDirection.RightToLeft }; commands.Controls.AddRange(new Control[] { apply, cancel });
        // The fill editor is added before the top and bottom docked controls, so those claim their
        // edges and the editor takes the remaining space.
        dialog.Controls.Add(editor); dialog.Controls.Add(guidance); dialog.Controls.Add(commands);
        // Only Apply stores the notes, trimmed; cancel keeps the previous notes.
        if (dialog.ShowDialog(this) == DialogResult.OK) referenceNotes = editor.Text.Trim();
    }
    static ComboBox Picker(string label) => new ComboBox { AccessibleName = label, DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
    internal static TextBoxBase Field(string label, int maxLength, bool multiline = false)
    {
        // Multiline fields come from AnalysisPresentation.Editor and single-line fields from
        // TextBox; MaxLength caps typing in both.
        TextBoxBase field = multiline ? AnalysisPresentation.Editor(label, false, maxLength) : new TextBox();
        field.BackColor = DesktopTheme.Paper; field.ForeColor = DesktopTheme.Ink; field.AccessibleName = label; field.Dock = DockStyle.Fill; field.MaxLength = maxLength; if (multiline) field.BorderStyle = BorderStyle.FixedSingle; return field;
    }
    static void AddField(TableLayoutPanel layout, int row, RowStyle size, string label, Control field)
    {
        // The caption goes in column 0 and the control in column 1 of the same row.
        layout.RowStyles.Add(size); layout.Controls.Add(DesktopTheme.Label(label, DesktopTheme.Body, DesktopTheme.Ink), 0, row); layout.Controls.Add(field, 1, row);
    }
    static void AddNote(TableLayoutPanel layout, int row, int height, string text)
    {
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        var note = DesktopTheme.Label(text, DesktopTheme.Small, DesktopTheme.Muted);
        // Notes span both columns, so they sit above the caption and control pairs.
        layout.Controls.Add(note, 0, row); layout.SetColumnSpan(note, 2);
    }
}

sealed class OutreachPromptDialog : Form
{
    readonly TextBoxBase editor = OutreachProjectDialog.Field("Prompt for selected contact", 4000, true);
    internal string Prompt => editor.Text;
    internal OutreachPromptDialog(LinkedInConnection contact, string prompt, string first, string next, bool followUp)
    {
        Text = "Contact prompt"; StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(650, 290); MinimumSize = new Size(550, 250); AutoScaleMode = AutoScaleMode.Dpi;
        ShowInTaskbar = false; Font = DesktopTheme.Body; BackColor = DesktopTheme.Surface; Padding = new Padding(16); editor.Text = prompt;
        var guidance = DesktopTheme.Label("Prompt for " + contact.Name + ". Use {Name}, {FirstName}, {LastName}, or {ProfileUrl}. OutNet includes the exact profile link when available.", DesktopTheme.Small, DesktopTheme.Muted);
        guidance.Dock = DockStyle.Top; guidance.Height = 48;
        var template = new CheckBox { Text = "Use follow-up template", Dock = DockStyle.Top, Height = 30, Checked = followUp };
        // Toggling replaces the editor text with the chosen template and discards any edits typed
        // so far.
        template.CheckedChanged += (_, _) => editor.Text = template.Checked ? next : first;
        var use = DesktopTheme.Button("Use prompt", true); use.DialogResult = DialogResult.OK;
        // The caller tells the actions apart by DialogResult: OK for Use prompt and Yes for Copy
        // prompt & open AI, reading the text from Prompt.
        var openWebsite = DesktopTheme.Button("Copy prompt & open AI"); openWebsite.DialogResult = DialogResult.Yes;
        var cancel = DesktopTheme.Button("Cancel"); cancel.DialogResult = DialogResult.Cancel; CancelButton = cancel;
        var suggestions = DesktopTheme.Button("Check wording"); suggestions.Click += (_, _) => PromptSuggestions.Show(this, Prompt, null);
        var commands = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft }; commands.Controls.AddRange(new Control[] { use, openWebsite, cancel, suggestions });
        // Both action buttons are disabled while the prompt is blank.
        editor.TextChanged += (_, _) => use.Enabled = openWebsite.Enabled = !string.IsNullOrWhiteSpace(Prompt);
        // The editor is added first so it fills the space the top and bottom docked controls
        // leave.
        Controls.Add(editor); Controls.Add(template); Controls.Add(guidance); Controls.Add(commands);
    }
}
