/*
 * Tests window jobs reached through menus, the sidebar and the AI tools page. It calls private
 * methods or clicks buttons while a timer answers each dialog they open. Answer is the core
 * helper: each tick takes the newest visible form other than the window and handles it only once.
 * It keeps message box text, and posts any other dialog to the test's callback with BeginInvoke,
 * so the tick returns and can still answer a message box the callback opens. Callback exceptions
 * are held and rethrown after the wait. The tests cover projects and analysis history, help and
 * about text from embedded resources, and per-provider pages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// Jobs of the main window that are reached through its menus, sidebar and AI tools page.
public class WindowJobTests
{
    static string Text(object owner, string control) { return Private.Field<Control>(owner, control).Text; }

    static Button Button(Control root, string text) { return Private.All<Button>(root).First(button => button.Text == text); }

    // Runs start (a button click or a private method of the window) while a timer hands each dialog it
    // opens, once, to answer; a message box is answered OK and its text is kept in the returned list.
    static List<string> Answer(AccountsWindow window, Func<object> start, Action<Form> answer)
    {
        List<string> messages = new List<string>();
        HashSet<Form> seen = new HashSet<Form>();
        Exception failure = null;
        using (Timer timer = new Timer { Interval = 50 })
        {
            timer.Tick += delegate
            {
                // Taking the last visible form picks the top dialog, so a message box over another
                // dialog is answered first. The seen set stops a dialog that is still open on the
                // next tick from being handled twice.
                Form dialog = Application.OpenForms.Cast<Form>().LastOrDefault(form => form != window && form.Visible);
                if (dialog == null || !seen.Add(dialog)) return;
                // A message box is recognised by its type name. Its text is read from msgbox_text,
                // and it is closed with OK without reaching the callback.
                if (dialog.GetType().Name == "MessageBoxForm") { messages.Add(Private.Field<string>(dialog, "msgbox_text")); dialog.DialogResult = DialogResult.OK; return; }
                // Answered outside the tick, so the timer can also answer a message box the answer opens.
                dialog.BeginInvoke((Action)delegate {
                    try { answer(dialog); }
                    catch (Exception error) { failure = failure ?? error; dialog.DialogResult = DialogResult.Cancel; }
                });
            };
            timer.Start();
            // A start that returns a Task is waited on for up to ten seconds. A start that returns
            // null, as a button click does here, is covered only by the call itself.
            if (start() is Task job) Assert.True(StartTests.Until(() => job.IsCompleted, 10000));
        }
        if (failure != null) throw failure;
        return messages;
    }

    static object Invoke(AccountsWindow window, string method, params object[] args)
    {
        return typeof(AccountsWindow).GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(window, args);
    }

    static string Resource(string name)
    {
        using (StreamReader reader = new StreamReader(typeof(AccountsWindow).Assembly.GetManifestResourceStream(name))) return reader.ReadToEnd();
    }

    static string[] Tabs(Form dialog) { return Private.All<TabControl>(dialog).Single().TabPages.Cast<TabPage>().Select(page => page.Text).ToArray(); }
    /// <summary>
    /// Finds the single tab with the given title and returns the Source of its one AnalysisReader,
    /// with CRLF turned into LF so it can be compared with resource text.
    /// </summary>
    static string Tab(Form dialog, string title) { return Private.All<AnalysisReader>(Private.All<TabControl>(dialog).Single().TabPages.Cast<TabPage>().Single(page => page.Text == title)).Single().Source.Replace("\r\n", "\n"); }
    static string Flat(string text) { return Regex.Replace(text, @"\s+", " ").Trim(); }

    [Fact]
    public void ASavedProjectSetsTheContactsPromptAndRulesAndAPastedAnalysisShowsInItsHistory()
    {
        using (TestData data = new TestData())
        using (AccountsWindow window = TestQueue.Window(data))
        {
            TestQueue.LoadContact(window, data, "Ann,Lee,https://www.linkedin.com/in/ann,,Beta,CEO,01 May 2024");
            Assert.True(StartTests.Until(() => Text(window, "pageTitle") == "Ann Lee"));
            Answer(window, () => Invoke(window, "ChooseProject"), dialog =>
            {
                Private.Field<TextBoxBase>(dialog, "name").Text = "Beta push";
                Private.Field<TextBoxBase>(dialog, "rules").Text = "Mention the Lisbon office.";
                Private.Field<TextBoxBase>(dialog, "first").Text = "Write to {FirstName} about analytics.";
                Button(dialog, "Save & use").PerformClick();
            });
            Assert.Equal("Outreach project saved.", Text(window, "feedback"));
            Assert.StartsWith("Write to Ann about analytics.", Text(window, "notes"));

            string request = null;
            Answer(window, () => Invoke(window, "PreviewAnalysisRequest"), dialog =>
            {
                request = Private.All<AnalysisReader>(dialog).Single().Source;
                dialog.DialogResult = DialogResult.Cancel;
            });
            Assert.StartsWith("Write to Ann about analytics.", request);
            Assert.Contains("Additional message rules: Mention the Lisbon office.", request);

            Clipboard.SetText("Ann leads Beta's data team.");
            string chat = null, analysis = null;
            Answer(window, () => Invoke(window, "PasteResearchText", new object[] { null }), dialog =>
            {
                Private.Field<TextBoxBase[]>(dialog, "inputs")[0].Paste();
                dialog.DialogResult = DialogResult.OK;
            });
            Answer(window, () => Invoke(window, "ShowAnalysisHistory"), dialog =>
            {
                chat = Private.Field<ComboBox>(dialog, "chats").Text;
                analysis = Private.Field<AnalysisReader>(dialog, "analysis").Source;
                dialog.DialogResult = DialogResult.Cancel;
            });
            // The history labels a chat with the project name and a chat number, so the analysis
            // pasted under the saved project appears as its first chat.
            Assert.Equal("Beta push · Chat 1", chat);
            Assert.Equal("Ann leads Beta's data team.", analysis);
            window.Close();
        }
    }

    [Fact]
    public void HelpShowsTheSalesGuideSectionsAsTabsAndAboutShowsTheLegalNoticeAndTheWebView2Licence()
    {
        using (TestData data = new TestData())
        using (AccountsWindow window = TestQueue.Window(data))
        {
            // The guide's sections start with lines "=== Title"; each becomes a tab holding the text below it.
            string[] sections = Regex.Split(Resource("OutNet.SalesGuide").Replace("\r\n", "\n"), @"^=== ", RegexOptions.Multiline).Where(s => s.Length > 0).ToArray();
            string[] helpTabs = null; string[] helpTexts = null;
            Answer(window, () => { Button(window, "Help").PerformClick(); return null; }, dialog =>
            {
                helpTabs = Tabs(dialog);
                helpTexts = sections.Select(s => Tab(dialog, s.Substring(0, s.IndexOf('\n')))).ToArray();
                dialog.DialogResult = DialogResult.Cancel;
            });
            // The help tabs are the guide's titles in order plus one extra Support tab, and each
            // tab holds its section body with the surrounding whitespace trimmed.
            Assert.Equal(sections.Select(s => s.Substring(0, s.IndexOf('\n'))).Concat(new[] { "Support" }), helpTabs);
            Assert.Equal(sections.Select(s => s.Substring(s.IndexOf('\n')).Trim()), helpTexts);

            string legal = null, licence = null;
            Answer(window, () => { Button(window, "About").PerformClick(); return null; }, dialog =>
            {
                legal = Tab(dialog, "Legal & privacy");
                licence = Tab(dialog, "Third-party license");
                dialog.DialogResult = DialogResult.Cancel;
            });
            Assert.Equal(Resource("OutNet.Legal").Replace("\r\n", "\n"), legal);
            // The licence tab must be a heading followed by the embedded licence text; both sides
            // are flattened, so line wrapping and indentation do not matter.
            Assert.Equal("## Microsoft Edge WebView2 SDK " + Flat(Resource("OutNet.WebView2License")), Flat(licence));
            window.Close();
        }
    }

    [Fact]
    public void AiToolsShowsEachProvidersPageAndButtonsOffersOpenInBrowserAndFindPeopleNeedsKeywords()
    {
        using (TestData data = new TestData())
        using (AccountsWindow window = TestQueue.Window(data))
        {
            Private.Field<Button>(window, "chatNav").PerformClick();
            ComboBox picker = Private.Field<ComboBox>(window, "providerPicker");
            picker.SelectedItem = AiProvider.Find("claude");
            // Claude embeds its website; WebView2 cannot start here, so its page offers the browser instead.
            SiteView site = null;
            // Waits until the page exists in extraSites and its status text offers the browser.
            Assert.True(StartTests.Until(() => Private.Field<Dictionary<string, SiteView>>(window, "extraSites").TryGetValue("claude", out site) && Text(site, "status").Contains("Open in browser")));
            Assert.True(site.Visible && Button(site, "Open in browser").Enabled);
            Assert.Equal("Claude", Text(window, "pageTitle"));
            Assert.Equal("Connect to Claude", Text(window, "connectProvider"));
            Assert.Equal("Open website", Text(window, "openProvider"));

            picker.SelectedItem = AiProvider.Find("gemini");
            Assert.True(StartTests.Until(() => Text(window, "pageTitle") == "Gemini"));
            Assert.Equal("Get API key", Text(window, "connectProvider"));
            Assert.False(site.Visible);
            Assert.Equal("Gemini web chat opens in your browser.", Text(window, "browserHandoff"));

            // Find people keeps its dialog open with a message until keywords are entered.
            List<string> messages = Answer(window, () => Invoke(window, "FindPeople"), dialog =>
            {
                Button(dialog, "Search LinkedIn").PerformClick();
                // The first click with empty keywords shows a message box, which the timer answers
                // on a later tick because this callback runs outside the tick; the dialog must
                // still be open afterwards.
                Assert.True(dialog.Visible);
                Private.Field<TextBoxBase[]>(dialog, "inputs")[0].Text = "data engineer";
                Button(dialog, "Search LinkedIn").PerformClick();
            });
            // Exactly one message was shown, and the search with keywords switched the window to
            // the LinkedIn page.
            Assert.Equal(new[] { "Enter keywords to search." }, messages);
            Assert.Equal("LinkedIn", Text(window, "pageTitle"));
            window.Close();
        }
    }
}
