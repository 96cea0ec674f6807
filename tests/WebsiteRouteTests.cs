/*
 * Exercises the clipboard route for AI work when no provider API is connected. Each test opens a
 * licensed window, imports one contact, and waits for the feedback saying web chat is ready. It
 * then invokes the window's private handlers by reflection. A timer answers the dialogs those
 * handlers open: it pastes the clipboard into an input dialog field, or answers a message box Yes
 * and records its text. The tests check the prompt put on the clipboard, how a pasted reply is
 * split into analysis, assessment and draft, and what is saved to the project history.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// The website route: no provider API is connected, so Outreach works through the AI website and the clipboard.
public class WebsiteRouteTests
{
    /// <summary>
    /// A reply in the three headed sections that the import splits apart; each section's text is
    /// what its editor should end up holding.
    /// </summary>
    const string Reply = "## AI analysis\nAnn runs Beta.\n## Final assessment\nGood fit.\n## Message draft\nHi Ann";

    // A licensed window with Ann Lee loaded from the queue, as "Next pending" loads her.
    static AccountsWindow Loaded(TestData data)
    {
        AccountsWindow window = TestQueue.Window(data);
        TestQueue.LoadContact(window, data, "Ann,Lee,https://www.linkedin.com/in/ann,,Beta,CEO,01 May 2024");
        Assert.True(StartTests.Until(() => Text(window, "feedback") == "Select Copy prompt & open AI to use web chat."));
        return window;
    }

    static string Text(AccountsWindow window, string control) { return Private.Field<Control>(window, control).Text; }

    // Runs a menu item's handler. A timer answers its dialogs as a user would: the input dialog gets the clipboard
    // pasted into the given field, a question is answered Yes; the last message box text is returned.
    static string Run(AccountsWindow window, string handler, int field = 0)
    {
        string message = null;
        using (Timer timer = new Timer { Interval = 50 })
        {
            timer.Tick += delegate
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form != window);
                if (dialog is SalesInputDialog) { Private.Field<TextBoxBase[]>(dialog, "inputs")[field].Paste(); dialog.DialogResult = DialogResult.OK; }
                else if (dialog != null) { message = Private.Field<string>(dialog, "msgbox_text"); dialog.DialogResult = DialogResult.Yes; }
            };
            timer.Start();
            MethodInfo method = typeof(AccountsWindow).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic);
            // A handler that declares a parameter receives a single null argument, so
            // parameterless and one-argument handlers both run through this helper.
            Task job = (Task)method.Invoke(window, method.GetParameters().Length == 0 ? null : new object[] { null });
            Assert.True(StartTests.Until(() => job.IsCompleted));
            // GetResult rethrows a handler's exception as itself rather than wrapped in an
            // AggregateException, so a failure shows its own message.
            job.GetAwaiter().GetResult();
        }
        return message;
    }

    [Fact]
    public void CopyPromptPutsTheContactsPromptOnTheClipboardPlainly()
    {
        using (TestData data = new TestData())
        using (AccountsWindow window = Loaded(data))
        {
            Run(window, "CopyToActiveAi");
            string copied = Clipboard.GetText();
            Assert.StartsWith(Text(window, "notes"), copied);
            Assert.Contains("Contact: Ann Lee", copied);
            Assert.EndsWith(WebsiteAiResult.Instructions, copied);
            Assert.Equal("Paste and submit the prompt. Copy the full reply and choose Import copied response.", Text(window, "pageDetail"));
        }
    }

    [Fact]
    public void ImportCopiedResponseFillsTheThreeEditorsAndAsksForAResponseWhenTheClipboardIsEmpty()
    {
        using (TestData data = new TestData())
        using (AccountsWindow window = Loaded(data))
        {
            Clipboard.Clear();
            Assert.Equal("Copy the AI response from your browser first.", Run(window, "ImportWebsiteResult"));
            Assert.Equal("", Text(window, "draft"));

            Clipboard.SetText(Reply);
            Run(window, "ImportWebsiteResult");
            Assert.Equal("Ann runs Beta.", Private.Field<WorkspaceTextBox>(window, "evidence").Source);
            Assert.Equal("Good fit.", Text(window, "assessmentEditor"));
            Assert.Equal("Hi Ann", Text(window, "draft"));

            // The analysis as typed, Markdown and all, is shown plainly once the same analysis is imported.
            Private.Field<Control>(window, "evidence").Text = "Ann runs **Beta**.";
            Clipboard.SetText(Reply.Replace("Ann runs Beta.", "Ann runs **Beta**."));
            Run(window, "ImportWebsiteResult");
            Assert.Equal("Ann runs Beta.", Text(window, "evidence"));
        }
    }

    [Fact]
    public void PasteAiResultReplacesOnlyThePartsGiven()
    {
        using (TestData data = new TestData())
        using (AccountsWindow window = Loaded(data))
        {
            Clipboard.SetText(Reply);
            Run(window, "ImportWebsiteResult");
            Clipboard.SetText("Hello Ann");
            // Field 0 of the paste dialog receives the clipboard text, and the timer answers the
            // replace question Yes. The analysis and assessment imported earlier must stay
            // unchanged.
            Assert.Equal("Replace the current message draft?", Run(window, "PasteWebsiteResult", 0));
            Assert.Equal("Hello Ann", Text(window, "draft"));
            Assert.Equal("Ann runs Beta.", Private.Field<WorkspaceTextBox>(window, "evidence").Source);
            Assert.Equal("Good fit.", Text(window, "assessmentEditor"));
        }
    }

    [Fact]
    public void PasteAnalysisOnlySavesItToTheHistoryAndGenerateCopiesTheFollowUpPrompt()
    {
        using (TestData data = new TestData())
        using (AccountsWindow window = Loaded(data))
        {
            Clipboard.SetText("Ann leads Beta's data team.");
            Run(window, "PasteResearchText", 0);
            Assert.Equal("Ann leads Beta's data team.", Private.Field<WorkspaceTextBox>(window, "evidence").Source);
            // Reads the project book back from the data folder to confirm that the pasted analysis
            // was stored, under the loaded contact's name, as the latest general analysis.
            OutreachTurn saved = new LocalAccounts(data.Directory).Read<OutreachProjectBook>(OutreachProjectBook.StorageKey).GeneralAnalyses.Last();
            Assert.Equal("Ann leads Beta's data team.", saved.Analysis);
            Assert.Equal("Ann Lee", saved.ContactName);

            // No provider API is connected, so the follow-up prompt goes to the AI website.
            Run(window, "GenerateFromResearch");
            Assert.Contains("Pasted analysis:\nAnn leads Beta's data team.\n\nReturn exactly two sections", Clipboard.GetText());
        }
    }
}
