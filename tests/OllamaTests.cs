/*
 * Runs AccountsWindow's AI analysis against an Ollama HTTP server on port 11434 and checks the
 * text the window shows afterwards. Window selects the provider and loads models while a server is
 * up, then switches to the analysis view. Idle waits for the window's private operation field to
 * clear, which marks the end of each asynchronous step. The last test listens on the port itself
 * to produce a failed connection, malformed replies and a reply held back long enough to cancel.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// AI analysis through Ollama, the provider API that runs on this machine (stubs/ollama stands in for the server).
public class OllamaTests
{
    static T Field<T>(AccountsWindow window, string name) { return Private.Field<T>(window, name); }
    static string Text(AccountsWindow window, string name) { return Field<Control>(window, name).Text; }
    /// <summary>
    /// Fails if the operation is still running when the 10000 limit passes.
    /// </summary>
    static void Idle(AccountsWindow window) { Assert.True(StartTests.Until(() => Field<object>(window, "operation") == null, 10000)); }

    // The window past its licence: on AI tools, choose "Ollama (local)" and "Load local models", then back to Outreach.
    static AccountsWindow Window(TestData data)
    {
        AccountsWindow window = TestQueue.Window(data);
        Field<Button>(window, "chatNav").PerformClick();
        Field<ComboBox>(window, "providerPicker").SelectedItem = AiProvider.Find("ollama");
        // Choosing a provider can start work of its own, so the caption is read only after it
        // finishes.
        Idle(window);
        Assert.Equal("Load local models", Text(window, "connectProvider"));
        Field<Button>(window, "connectProvider").PerformClick();
        Idle(window);
        Assert.Equal("stand-in:latest", ((ChatModel)Field<ComboBox>(window, "models").SelectedItem).Slug);
        Field<Button>(window, "analysisNav").PerformClick();
        return window;
    }

    static void Run(AccountsWindow window, string prompt)
    {
        Field<Control>(window, "notes").Text = prompt;
        Field<Button>(window, "run").PerformClick();
        Idle(window);
    }

    [Fact]
    public void RunAnalysisThroughOllamaFillsAnalysisAssessmentAndDraftFromTheReply()
    {
        using (TestData data = new TestData())
        using (OllamaStandIn.Start())
        using (AccountsWindow window = Window(data))
        {
            // The Contact, Role and Company lines are the facts expected back in the evidence, the
            // assessment and the greeting.
            Run(window, "Assess this prospect for our analytics service.\nContact: Ann Lee\nRole: CEO\nCompany: Beta");
            Assert.Equal("Ollama (local) returned an analysis, assessment, and draft. Review before sending.", Text(window, "feedback"));
            Assert.Contains("Supplied facts: Ann Lee, CEO at Beta.", Text(window, "evidence"));
            Assert.Contains("Analysis based on supplied material.", Text(window, "evidence"));
            Assert.Contains("Company: Beta", Text(window, "assessmentEditor"));
            Assert.Contains("Position: CEO", Text(window, "assessmentEditor"));
            Assert.StartsWith("Hi Ann,", Text(window, "draft"));
            window.Close();
        }
    }

    [Fact]
    public void AQueueContactNeedsWebResearchToRunButGetsDraftAndAssessmentFromAPastedAnalysis()
    {
        using (TestData data = new TestData())
        using (OllamaStandIn.Start())
        using (AccountsWindow window = Window(data))
        {
            TestQueue.LoadContact(window, data, "Cara,Diaz,https://www.linkedin.com/in/cara,,Acme,CTO,03 May 2024");
            Assert.True(StartTests.Until(() => Text(window, "pageTitle") == "Cara Diaz"));
            // A local model assesses a queue contact only with Exa web research (api.exa.ai), so Run asks for it.
            Assert.Equal("Set up web research", Text(window, "run"));

            // ImportResearch is private and asynchronous; its Task must complete before
            // generating.
            Task pasted = (Task)Private.Call(window, "ImportResearch", "Cara Diaz leads Acme's platform team.");
            Assert.True(StartTests.Until(() => pasted.IsCompleted));
            Field<ToolStripMenuItem>(window, "generateFromResearch").PerformClick();
            Idle(window);
            // The evidence is exactly the pasted text.
            Assert.Equal("Cara Diaz leads Acme's platform team.", Text(window, "evidence"));
            Assert.Contains("Company: Acme", Text(window, "assessmentEditor"));
            Assert.Contains("Position: CTO", Text(window, "assessmentEditor"));
            Assert.StartsWith("Hi Cara,", Text(window, "draft"));
            window.Close();
        }
    }

    [Fact]
    public void OllamaNotRunningAnUnreadableReplyAndCancelEndWithTheirMessages()
    {
        using (TestData data = new TestData())
        using (AccountsWindow window = WindowWithStandInStopped(data))
        {
            Run(window, "Contact: Ann Lee");
            // The server stopped once setup finished, so this run cannot connect.
            Assert.Equal("Could not reach Ollama on this PC. Start Ollama and try again.", Text(window, "feedback"));

            // A server of the test's own on the port: show answers as Ollama does, chat as given.
            string chat = null;
            // release holds back an /api/chat reply while chat is null, so the run stays busy and
            // Cancel can be clicked.
            using (ManualResetEventSlim release = new ManualResetEventSlim())
            using (HttpListener server = new HttpListener())
            {
                server.Prefixes.Add("http://127.0.0.1:11434/");
                server.Start();
                // Serves one request at a time; GetContext throws once the listener is disposed,
                // and the catch lets the thread end.
                new Thread(() => {
                    try {
                        while (true) {
                            HttpListenerContext context = server.GetContext();
                            if (context.Request.Url.AbsolutePath == "/api/chat" && chat == null) release.Wait();
                            // /api/show reports a gguf model able to do completion; any other path
                            // gets chat, or {} when chat is null.
                            byte[] body = Encoding.UTF8.GetBytes(context.Request.Url.AbsolutePath == "/api/show" ? "{\"details\":{\"format\":\"gguf\"},\"capabilities\":[\"completion\"]}" : chat ?? "{}");
                            context.Response.OutputStream.Write(body, 0, body.Length);
                            context.Response.Close();
                        }
                    } catch (Exception) { }
                }) { IsBackground = true }.Start();

                // Plain text rather than JSON, so the reply is unreadable.
                chat = "Sure! Ann Lee is the CEO of Beta.";
                Run(window, "Contact: Ann Lee");
                Assert.Equal("Ollama (local) returned an unreadable response.", Text(window, "feedback"));
                // Well-formed JSON, but the content lacks the three sections.
                chat = "{\"done\":true,\"message\":{\"content\":\"Ann Lee is the CEO of Beta. Hi Ann!\"}}";
                Run(window, "Contact: Ann Lee");
                Assert.Equal("Ollama (local) did not return all three sections. Try again or choose another model.", Text(window, "feedback"));

                chat = null;
                // No Idle here, so the run is still waiting when Cancel is checked.
                Field<Button>(window, "run").PerformClick();
                Assert.True(Field<Button>(window, "cancel").Visible);
                Field<Button>(window, "cancel").PerformClick();
                Idle(window);
                Assert.Equal("Canceled. Any previous draft and assessment are still available.", Text(window, "feedback"));
                // Frees the blocked server thread before the listener is disposed.
                release.Set();
            }
            window.Close();
        }
    }

    /// <summary>
    /// The server runs only while Window loads models and is disposed when it returns.
    /// </summary>
    static AccountsWindow WindowWithStandInStopped(TestData data) { using (OllamaStandIn.Start()) return Window(data); }
}
