/*
 * Keeps a fixed catalog of AI providers and derives each provider's capabilities, help text and
 * key page by comparing its lowercase id against literal strings. Adding a provider therefore
 * means adding its entry to Available and checking every id comparison below. Lookups go through
 * Find, which falls back to the first catalog entry. AiApiConnection is a separate holder of
 * per-connection API settings.
 */
using System;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net.Http;
using System.Windows.Forms;

// Provider catalog.  ChatGPT works through its web chat; OpenAI, Gemini and
// Claude offer API connections; Ollama runs models locally.
internal sealed class AiProvider {
    internal const string ChatWebHelp =
        "Use ChatGPT web chat. Submit your prompt, copy the reply, and import it into Outreach.";

    internal readonly string Id, Name, Url;

    /// <summary>
    /// Only the "chatgpt" entry is built in; it is also the first entry in Available, which Find
    /// uses as its fallback.
    /// </summary>
    internal bool BuiltIn { get { return Id == "chatgpt"; } }
    internal bool HasApi { get { return Id == "openai" || Id == "gemini" || Id == "claude"; } }
    internal bool IsLocal { get { return Id == "ollama"; } }
    /// <summary>
    /// The "openai" entry counts as using the ChatGPT website, and its Url matches the built-in
    /// entry's.
    /// </summary>
    internal bool UsesChatGptWebsite { get { return BuiltIn || Id == "openai"; } }

    // Gemini and local providers do not open their chat page in the embedded panel.
    internal bool SupportsEmbeddedChat {
        get { return Id != "gemini" && !IsLocal; }
    }

    internal string OutreachSetupHelp {
        // Checks run in order; any id that matches none of them gets the Copilot text, which in
        // Available is only "copilot".
        get {
            if (BuiltIn)
                return OAuth.PlanConnectionAvailable ? "Choose Connect to ChatGPT in AI tools to authorize analysis with your ChatGPT plan."
                                                     : ChatWebHelp;
            if (Id == "openai")
                return "Connect your OpenAI project API key. A project in an eligible linked organization can use claimed ChatGPT API credits.";
            if (IsLocal)
                return "Install Ollama, then run ollama pull qwen3:4b in PowerShell to download a starter model. Choose Load local models to find it.";
            if (Id == "gemini")
                return "Gemini uses an API key from a Google Cloud project with active billing. Validate it under API connection.";
            if (Id == "claude")
                return "Claude uses a Claude Console API key. Choose Connect to Claude to enter and validate it.";
            return "Use your work or school account in Copilot Chat. Copy its response and choose Import copied response.";
        }
    }

    // Page for creating a new API key.
    internal string KeyPage {
        get {
            if (Id == "openai") return "https://platform.openai.com/api-keys";
            if (Id == "gemini") return "https://aistudio.google.com/apikey";
            // Every id other than openai and gemini reaches this line, including providers whose
            // HasApi is false.
            return "https://platform.claude.com/settings/keys";
        }
    }

    /// <summary>
    /// Only an unverified Gemini entry needs key setup; every other provider returns false whatever
    /// verified is.
    /// </summary>
    internal bool NeedsKeySetup(bool verified) { return Id == "gemini" && !verified; }

    private AiProvider(string id, string name, string url) {
        Id = id; Name = name; Url = url;
    }

    /// <summary>
    /// Order matters, because index 0 is the fallback for unknown ids.
    /// </summary>
    internal static readonly AiProvider[] Available = new[] {
        new AiProvider("chatgpt", "ChatGPT", "https://chatgpt.com/"),
        new AiProvider("openai", "OpenAI API", "https://chatgpt.com/"),
        new AiProvider("ollama", "Ollama (local)", "https://ollama.com/download/windows"),
        new AiProvider("gemini", "Gemini", "https://gemini.google.com/"),
        new AiProvider("claude", "Claude", "https://claude.ai/"),
        new AiProvider("copilot", "Microsoft Copilot Chat", "https://m365.cloud.microsoft/chat")
    };

    internal static AiProvider Find(string id) {
        // An unknown or null id, such as Find("x"), returns the ChatGPT entry rather than null.
        return Available.FirstOrDefault(provider => provider.Id == id) ?? Available[0];
    }

    public override string ToString() { return Name; }
}

/// <summary>
/// Plain settable properties with no validation.
/// </summary>
public sealed class AiApiConnection {
    public bool BillingConfirmed { get; set; }
    public string Key { get; set; }
    public bool WebSearch { get; set; }
}
