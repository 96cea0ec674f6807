/*
 * Tests for reading AI replies and applying them to contacts. They cover splitting pasted website
 * replies into analysis, assessment and draft, and reading assessment fields. They also cover
 * filling LinkedIn connection details, filtering provider and plan model lists, and reading
 * provider and plan replies, including research source filtering. JSON literals are written with
 * single quotes and converted with Replace before use. Calls that go to a server are run through
 * TestReply.Serve with the client type and field to answer. Plan-reply tests feed text to
 * AnalysisClient.ReadResponse through a StringReader.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

// Reading AI replies. No network: a model list is answered in process by the test's own HttpClient.
public class AnalysisRulesTests
{
    /// <summary>
    /// Tests append "/", "-lee-2" or a query to this URL to check which forms count as the same
    /// profile.
    /// </summary>
    const string Ann = "https://www.linkedin.com/in/ann";
    // JSON written with ' for " to keep the literals short.
    static Dictionary<string, object> Json(string text) { return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(text.Replace('\'', '"')); }

    static TestReply Reply(string body) { return new TestReply(body.Replace('\'', '"')); }
    /// <summary>
    /// GetAwaiter().GetResult() blocks on the task and rethrows its exception unwrapped. The call
    /// runs inside reply.Serve, which gets the client type and field name to answer.
    /// </summary>
    static T Answered<T>(Type type, string field, TestReply reply, Func<Task<T>> call) { return reply.Serve(type, field, () => call().GetAwaiter().GetResult()); }

    static string Read(string body, string profile = null, List<string> sources = null, string type = null)
    {
        // " Request r1." is the suffix that every failure message checked below ends with.
        // profile, type and sources pass straight through.
        return AnalysisClient.ReadResponse(new StringReader(body.Replace('\'', '"')), CancellationToken.None, profile, type, " Request r1.", sources).GetAwaiter().GetResult();
    }

    // A plan reply's output text part with its cited URLs, and a completed plain reply holding parts.
    static string Part(string text, string urls = "") { return "{'type':'output_text','text':'" + text + "','annotations':[" + string.Join(",", urls.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(url => "{'type':'url_citation','url':'" + url + "'}")) + "]}"; }
    /// <summary>
    /// Wraps the given parts in a completed response with one assistant message, the shape a plain,
    /// non-streamed plan reply takes.
    /// </summary>
    static string Done(string parts) { return "{'object':'response','status':'completed','output':[{'type':'message','role':'assistant','content':[" + parts + "]}]}"; }
    /// <summary>
    /// ThrowsAny accepts SignInException or any subclass and returns its message for comparison.
    /// </summary>
    static string Fails(Action action) { return Assert.ThrowsAny<SignInException>(action).Message; }

    [Fact]
    public void WebsiteReplyWithBoldNumberedOrPartHeadingsSplitsIntoItsThreeSections()
    {
        // A line like "Assessment: strong." with text after the colon stays in the analysis. Bold
        // headings, an indented bold heading followed by a colon, and headings worded "ChatGPT
        // analysis", "Contact assessment" and "LinkedIn message" all start sections.
        WebsiteAiResult bold = WebsiteAiResult.Parse("**ChatGPT analysis:**\nAnn runs Beta.\nAssessment: strong.\n**Contact assessment**\nGood fit.\n   **LinkedIn message**:\nHi Ann");
        Assert.Equal(new[] { "Ann runs Beta.\nAssessment: strong.", "Good fit.", "Hi Ann" }, new[] { bold.Analysis, bold.Assessment, bold.Draft });

        // Lettered, numbered and Markdown heading forms are accepted. CRLF comes back as "\n", and
        // a blank line inside the draft is kept.
        WebsiteAiResult numbered = WebsiteAiResult.Parse("Part A - Prospect analysis\r\nAnn runs Beta.\r\n2) Final assessment:\r\nGood fit.\r\n### 3. Draft\r\nHi Ann\r\n\r\nSam");
        Assert.Equal(new[] { "Ann runs Beta.", "Good fit.", "Hi Ann\n\nSam" }, new[] { numbered.Analysis, numbered.Assessment, numbered.Draft });
    }

    [Fact]
    public void WebsiteReplyWithARepeatedEmptyOrMissingSectionIsRefusedAndAHandoffNeedsItsReference()
    {
        // A repeated section, a whitespace-only section and a missing analysis each give null.
        // Passing true lets a missing analysis through as "".
        Assert.Null(WebsiteAiResult.Parse("Analysis\nA\nAssessment\nB\nAssessment\nC\nDraft\nD"));
        Assert.Null(WebsiteAiResult.Parse("Analysis\nA\nAssessment\n \nDraft\nD"));
        Assert.Null(WebsiteAiResult.Parse("Assessment\nB\nDraft\nD"));
        Assert.Equal("", WebsiteAiResult.Parse("Assessment\nB\nDraft\nD", true).Analysis);

        const string body = "## Analysis\nA\n## Assessment\nB\n## Draft\nD";
        // A handoff needs its exact reference: a different one or none gives null. A reference
        // wrapped in bold and code marks after a blank first line is accepted.
        Assert.Null(WebsiteAiResult.ParseHandoff("OUTNET-7\n" + body, "OUTNET-8", false));
        Assert.Null(WebsiteAiResult.ParseHandoff(body, "OUTNET-7", false));
        Assert.Equal("D", WebsiteAiResult.ParseHandoff("\n**`OUTNET-7`**\n" + body, "OUTNET-7", false).Draft);
    }

    [Fact]
    public void AssessmentFieldsAreReadFromTheStartOfALineInPlainBulletedOrBoldForm()
    {
        // "Former Company" is skipped because the field must open the line. The bulleted bold
        // "Company:" line gives Beta rather than the later "company: Delta". "Location" in the
        // middle of a line is ignored, while "Personal location: Lyon" is read.
        const string text = "Former Company: Gamma\n- **Company:** Beta\n**Position**: CEO\ncompany: Delta\nOpportunity: High. Location: Paris\nPersonal location: Lyon";
        Assert.Equal("Beta", AnalysisPresentation.AssessmentField(text, "Company"));
        Assert.Equal("CEO", AnalysisPresentation.AssessmentField(text, "Position"));
        Assert.Equal("", AnalysisPresentation.AssessmentField(text, "Product fit"));
        Assert.Equal("Lyon", AnalysisPresentation.AssessmentLocation(text));
    }

    [Fact]
    public void FillMissingDetailsKeepsTheExportsValuesAndReplacesOnlyBlanksAndPlaceholders()
    {
        // "**N/A.**" counts as blank and is replaced, the existing Position CEO is kept over CTO,
        // and the empty ConnectedOn is filled.
        LinkedInConnection row = new LinkedInConnection { FirstName = "Ann", Company = "**N/A.**", Position = "CEO", ConnectedOn = "" };
        LinkedInConnection filled = row.FillMissingDetails("Beta", "CTO", "01 May 2024");
        Assert.Equal(new[] { "Beta", "CEO", "01 May 2024" }, new[] { filled.Company, filled.Position, filled.ConnectedOn });
        // The original row is left unchanged; the filled values live on a new instance.
        Assert.Equal("**N/A.**", row.Company);
        // Placeholder-like company values with null, dash or empty details, and a 181-character
        // company, each return the same instance.
        Assert.Same(row, row.FillMissingDetails("Unknown employer", "—", null));
        Assert.Same(row, row.FillMissingDetails("Not stated", null, ""));
        Assert.Same(row, row.FillMissingDetails(new string('x', 181), "CTO"));

        // When nothing is blank, the row comes back as the same instance.
        LinkedInConnection dated = new LinkedInConnection { Company = "Beta", Position = "CEO", ConnectedOn = "02 May 2024" };
        Assert.Same(dated, dated.FillMissingDetails("Gamma", "VP", "03 May 2024"));
    }

    [Fact]
    public void AssessmentDetailsApplyOnlyWhenTheAssessmentNamesThisProfileOrNone()
    {
        LinkedInConnection row = new LinkedInConnection { FirstName = "Ann", ProfileUrl = Ann + "/" };
        // An assessment naming a different profile, or a blank assessment, returns the row
        // untouched.
        Assert.Same(row, row.WithAssessmentDetails("Selected LinkedIn profile: https://www.linkedin.com/in/bob\nCompany: Gamma\nPosition: VP"));
        Assert.Same(row, row.WithAssessmentDetails(" "));

        LinkedInConnection same = row.WithAssessmentDetails("**Selected LinkedIn profile:** https://linkedin.com/in/ANN?trk=x\nCompany: Beta\nPosition: Unknown\nCurrent role: CEO");
        Assert.Equal("Beta CEO", same.Company + " " + same.Position);
        // With no profile named, the explicit Position CTO wins over Current role.
        LinkedInConnection unnamed = row.WithAssessmentDetails("- Company: Beta\n- Position: CTO\nCurrent role: CEO");
        Assert.Equal("Beta CTO", unnamed.Company + " " + unnamed.Position);

        LinkedInConnection noLink = new LinkedInConnection { FirstName = "Ann" };
        // A row with no ProfileUrl is never matched to a named profile.
        Assert.Same(noLink, noLink.WithAssessmentDetails("Selected LinkedIn profile: " + Ann + "\nCompany: Beta"));
    }

    [Fact]
    public void ProviderModelListsKeepOnlyLocalOllamaModelsAndOpenAiTextModels()
    {
        // Kept: qwen3:4b once despite the duplicate, and llama3:8b read from "model" with format
        // "GGUF" in any case. Dropped: names ending in cloud, remote_host or remote_model entries,
        // safetensors, and a model with no details.
        TestReply ollama = Reply(("{'models':[{'name':'qwen3:4b',@},{'name':'qwen3:4b',@},{'model':'llama3:8b','details':{'format':'GGUF'}},{'name':'a-cloud',@},{'name':'b:Cloud',@}," +
            "{'name':'c','remote_host':'h',@},{'name':'d','remote_model':'x',@},{'name':'e','details':{'format':'safetensors'}},{'name':'f'}]}").Replace("@", "'details':{'format':'gguf'}"));
        ChatModel[] local = Answered(typeof(ProviderAnalysis), "Ollama", ollama, () => ProviderAnalysis.ListModels(AiProvider.Find("ollama"), null, CancellationToken.None));
        Assert.Equal(new[] { "qwen3:4b", "llama3:8b" }, local.Select(model => model.Slug));

        // Only gpt-4o-mini, gpt-4.1, gpt-5.5 (once) and gpt-9.1 survive; gpt-4, gpt-4.10,
        // chatgpt-, o-suffixed, audio and codex ids are dropped. has_more is true, yet the Asked
        // check confirms only one page was requested.
        TestReply openai = Reply("{'has_more':true,'last_id':'x','data':[{'id':'gpt-4o-mini'},{'id':'gpt-4.1'},{'id':'gpt-5.5','display_name':'GPT 5.5'},{'id':'gpt-5.5'},{'id':'gpt-4'},{'id':'gpt-4.10'}," +
            "{'id':'chatgpt-4o-latest'},{'id':'gpt-5o'},{'id':'gpt-4o-audio'},{'id':'gpt-5-codex'},{'id':'gpt-9.1'}]}");
        ChatModel[] api = Answered(typeof(ProviderAnalysis), "Http", openai, () => ProviderAnalysis.ListModels(AiProvider.Find("openai"), "key", CancellationToken.None));
        Assert.Equal(new[] { "gpt-4o-mini", "gpt-4.1", "gpt-5.5", "gpt-9.1" }, api.Select(model => model.Slug));
        Assert.Equal("GPT 5.5", api[2].ToString());
        Assert.Equal(new[] { "https://api.openai.com/v1/models" }, openai.Asked);
    }

    [Fact]
    public void ProviderReplyIsRefusedUnfinishedAndOtherwiseReadWithoutFenceThoughtsOrPrivateSources()
    {
        // An OpenAI reply without a completed status is refused, and so is an Ollama reply whose
        // done is the string "true" rather than a boolean.
        Assert.Equal("OpenAI did not complete the analysis. Try again or choose another model.", Fails(() => ProviderAnalysis.ReadResult(AiProvider.Find("openai"), Json("{'output':[]}"), false)));
        Assert.Equal("Ollama did not finish the analysis. Try again or choose another model.", Fails(() => ProviderAnalysis.ReadResult(AiProvider.Find("ollama"), Json("{'done':'true','message':{'content':'{}'}}"), false)));

        // The quotes are backslash-escaped because this JSON sits inside a JSON string; after
        // Replace they become \".
        const string answer = "{\\'analysis\\':\\' A \\',\\'assessment\\':\\'B\\',\\'draft\\':\\'C\\'}";
        // The reasoning item and the ```json fence are skipped, and " A " is trimmed. Of the
        // citations, the upper-case duplicate, the http link and the file_citation are dropped,
        // leaving one source.
        ContactAssessment openai = ProviderAnalysis.ReadResult(AiProvider.Find("openai"), Json("{'status':'completed','output':[{'type':'reasoning','content':[{'type':'output_text','text':'x'}]},{'type':'message','content':[{'type':'output_text','text':'```json\\n" + answer + "\\n```'," +
            "'annotations':[{'type':'url_citation','url':'https://example.com/a'},{'type':'url_citation','url':'https://EXAMPLE.com/a'},{'type':'url_citation','url':'http://example.com/b'},{'type':'file_citation','url':'https://example.com/d'}]}]}]}"), true);
        Assert.Equal("A\n\n## Search sources returned by OpenAI API\n\nhttps://example.com/a", openai.Analysis);
        Assert.Equal("B C", openai.Summary + " " + openai.Draft);

        // Gemini's thought part is skipped. With false the analysis gets the supplied-material
        // note. Claude with true but no citations gets the no-sources note.
        ContactAssessment gemini = ProviderAnalysis.ReadResult(AiProvider.Find("gemini"), Json("{'candidates':[{'content':{'parts':[{'text':'Thinking','thought':true},{'text':'" + answer + "'}]}}]}"), false);
        Assert.Equal("A\n\n## Analysis based on supplied material.", gemini.Analysis);
        ContactAssessment claude = ProviderAnalysis.ReadResult(AiProvider.Find("claude"), Json("{'content':[{'type':'text','text':'" + answer + "'}]}"), true);
        Assert.Equal("A\n\n## Claude returned no independently linked search sources.", claude.Analysis);
    }

    [Fact]
    public void PlanModelListKeepsListedModelsWithTheirKnownEfforts()
    {
        // Hidden and slugless models are dropped. Efforts are lowercased, "turbo" is discarded and
        // the rest follow the known order, so HIGH, low becomes low, high. Object-form entries are
        // read, a missing list gives all five efforts, and an empty list gives none.
        TestReply listed = Reply("{'models':[{'slug':'gpt-5.5','visibility':'list','supported_reasoning_efforts':['HIGH','low','turbo']},{'slug':'gpt-6-astra','visibility':'list','supported_reasoning_efforts':[{'reasoning_effort':'medium'}]}," +
            "{'slug':'hidden','visibility':'hide'},{'display_name':'No slug','visibility':'list'},{'slug':'gpt-5.4','visibility':'list'},{'slug':'gpt-6-sol','visibility':'list','supported_reasoning_efforts':[]}]}");
        ChatModel[] models = Answered(typeof(AnalysisClient), "Http", listed, () => AnalysisClient.ListModels(new Account { AccessToken = "token" }, CancellationToken.None));
        Assert.Equal(new[] { "gpt-5.5", "gpt-6-astra", "gpt-5.4", "gpt-6-sol" }, models.Select(model => model.Slug));
        Assert.Equal(new[] { "low", "high" }, models[0].EffortOptions);
        Assert.Equal(new[] { "medium" }, models[1].EffortOptions);
        Assert.Equal(new[] { "none", "low", "medium", "high", "xhigh" }, models[2].EffortOptions);
        Assert.Empty(models[3].EffortOptions);

    }

    [Fact]
    public void PlanReplyGivesTheCompletedTextFromAStreamOrAPlainBody()
    {
        // The completed event's text wins over earlier deltas and is trimmed.
        string completed = "{'type':'response.completed','response':" + Done(Part(" Final ")) + "}";
        Assert.Equal("Final", Read("event: delta\ndata: {'type':'response.output_text.delta','delta':'Hi'}\n\ndata: " + completed + "\n\n"));
        // One event split over two data: lines is joined. A completed event with empty output
        // falls back to the deltas, giving "Hi Ann".
        Assert.Equal("Hi Ann", Read("\ndata: {'type':'response.output_text.delta','delta':'Hi '}\n\ndata: {'type':'response.output_text.delta',\ndata: 'delta':'Ann'}\n\ndata: {'type':'response.completed','response':{'output':[]}}\n\n"));
        Assert.Equal("Final", Read(Done(Part("Final"))));
        Assert.Equal("Final", Read(completed));
    }

    [Fact]
    public void PlanReplyThatEndsUnfinishedGivesItsMessageOrNoResearch()
    {
        // A [DONE] marker without a completed event, an incomplete event, an error body, an HTML
        // content type and a completed reply with no text each throw their own message.
        Assert.Equal("The connection ended before OpenAI confirmed completion. Try again. Request r1.", Fails(() => Read("data: {'type':'response.output_text.delta','delta':'Hi'}\n\ndata: [DONE]\n\n")));
        Assert.Equal("OpenAI marked the response incomplete. Try again with shorter notes. Request r1.", Fails(() => Read("data: {'type':'response.incomplete'}\n\n")));
        Assert.Equal("OpenAI could not complete the analysis (server_error). Request r1.", Fails(() => Read("{'type':'error','error':{'code':'server_error'}}")));
        Assert.Equal("OpenAI did not return a usable analysis (text/html). Request r1.", Fails(() => Read("<html>", type: "text/html")));
        Assert.Equal("OpenAI completed the request without returning a draft. Request r1.", Fails(() => Read(Done(""))));

        // In research mode (a profile given), a failed status yields null instead of throwing, but
        // a plan usage-limit failure still throws.
        Assert.Null(Read("{'status':'failed','error':{'code':'server_error'}}", Ann));
        Assert.Equal("Your ChatGPT plan usage limit was reached. Check ChatGPT usage. Request r1.", Fails(() => Read("{'type':'response.failed','response':{'error':{'code':'subscription_sharing_usage_limit_exceeded'}}}", Ann)));
    }

    [Fact]
    public void ResearchKeepsOnlyPartsCitedByPublicSourcesAndNeverAnotherProfile()
    {
        // Parts: the first is cited by a public page and the exact profile, and is kept. The
        // second cites another profile and is dropped. The third cites only http, an IP and a
        // userinfo URL, and is dropped. "UNAVAILABLE" is dropped. The fifth repeats a source in
        // another case and is kept without adding a source.
        string body = Done(string.Join(",", Part("Ann leads Beta.", "https://beta.example/team " + Ann + "/"), Part("Ann Lee joined Gamma.", Ann + "-lee-2 https://gamma.example/"),
            Part("Uncited claim.", "http://beta.example/ https://127.0.0.1/x https://user@beta.example/"), Part("UNAVAILABLE", "https://beta.example/"), Part("Beta ships sensors.", "https://BETA.example/team")));
        List<string> sources = new List<string>();
        Assert.Equal("Ann leads Beta.\n\nBeta ships sensors.", Read(body, Ann, sources));
        Assert.Equal(new[] { "https://beta.example/team", Ann + "/" }, sources);

        // The exact-profile check: one citation of anything but the profile discards the whole reply.
        string exact = Part("Ann is CEO of Beta.", Ann + "/?trk=1");
        // A citation of the profile itself with a query string counts as the exact profile, so its
        // text is returned.
        Assert.Equal("Ann is CEO of Beta.", Read(Done(exact), Ann));
        Assert.Null(Read(Done(exact + "," + Part("Beta site.", "https://beta.example/")), Ann));
    }
}
