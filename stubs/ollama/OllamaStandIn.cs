// Stand-in for the Ollama server (a model server cannot be had on this machine). It listens where OutNet calls
// Ollama, http://127.0.0.1:11434/api/, and answers the three calls ProviderAnalysis makes: GET tags (one local
// model), POST show (its details and capabilities) and POST chat (stream false, a JSON schema in "format").
// The chat reply is not a fixed text: it is a JSON object with exactly the fields the schema requires, written
// from the prompt it was sent (the Contact:, Role: and Company: lines OutNet puts in it). No model runs here.
// Build and start: dotnet build stubs/ollama/OllamaStandIn.csproj && mono stubs/ollama/bin/Debug/net48/OllamaStandIn.exe &
// The tests call OllamaStandIn.Start() in-process instead.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

public sealed class OllamaStandIn : IDisposable
{
    public const string Model = "stand-in:latest";
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    readonly HttpListener listener = new HttpListener();

    static void Main()
    {
        using (Start())
        {
            Console.WriteLine("Ollama stand-in listening on http://127.0.0.1:11434/ (model " + Model + ")");
            Thread.Sleep(Timeout.Infinite);
        }
    }

    // Listens on 127.0.0.1:11434 until disposed.
    public static OllamaStandIn Start()
    {
        OllamaStandIn server = new OllamaStandIn();
        server.listener.Prefixes.Add("http://127.0.0.1:11434/");
        server.listener.Start();
        new Thread(server.Serve) { IsBackground = true, Name = "Ollama stand-in" }.Start();
        return server;
    }

    public void Dispose() { listener.Close(); }

    void Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); }
            catch (Exception error) when (error is HttpListenerException || error is ObjectDisposedException || error is InvalidOperationException) { return; }
            ThreadPool.QueueUserWorkItem(delegate { try { Answer(context); } catch (Exception) { context.Response.Abort(); } });
        }
    }

    static void Answer(HttpListenerContext context)
    {
        string path = context.Request.Url.AbsolutePath, method = context.Request.HttpMethod;
        Dictionary<string, object> body = null;
        if (method == "POST")
            using (StreamReader reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                try { body = Json.DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>; } catch (ArgumentException) { }
        int status = 200;
        object reply;
        string model = body != null && body.ContainsKey("model") ? body["model"] as string : null;
        if (method == "GET" && path == "/api/tags")
            reply = new { models = new[] { new { name = Model, model = Model, size = 0, details = Details() } } };
        else if (method == "POST" && (path == "/api/show" || path == "/api/chat") && model != Model)
        { status = 404; reply = new { error = "model '" + model + "' not found" }; }
        else if (method == "POST" && path == "/api/show")
            reply = new { details = Details(), capabilities = new[] { "completion" } };
        else if (method == "POST" && path == "/api/chat")
            reply = new { model, created_at = DateTime.UtcNow.ToString("o"), message = new { role = "assistant", content = Json.Serialize(Fields(body)) }, done = true, done_reason = "stop" };
        else { status = 404; reply = new { error = "not found" }; }
        byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(reply));
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        context.Response.Close();
    }

    static object Details() { return new { format = "gguf", family = "stand-in", parameter_size = "0B" }; }

    // One string per field the request's "format" schema requires, written from the last user message.
    static Dictionary<string, string> Fields(Dictionary<string, object> body)
    {
        object[] messages = body.ContainsKey("messages") ? body["messages"] as object[] : null;
        string prompt = messages == null ? "" : messages.OfType<Dictionary<string, object>>().Select(m => m.ContainsKey("content") ? m["content"] as string : null).LastOrDefault(c => c != null) ?? "";
        Dictionary<string, object> format = body.ContainsKey("format") ? body["format"] as Dictionary<string, object> : null;
        IEnumerable<string> required = format != null && format.ContainsKey("required") ? ((object[])format["required"]).OfType<string>() : new[] { "analysis", "assessment", "draft" };
        string name = Line(prompt, "Contact") ?? "the contact", role = Line(prompt, "Role") ?? Line(prompt, "Position") ?? "Unknown", company = Line(prompt, "Company") ?? "Unknown";
        string first = name.Split(' ')[0];
        Dictionary<string, string> fields = new Dictionary<string, string>();
        foreach (string field in required)
            fields[field] =
                field == "analysis" ? "Supplied facts: " + name + ", " + role + " at " + company + ".\n\nThis reply comes from the Ollama stand-in, built from the " + prompt.Length + "-character prompt it was sent; nothing was verified." :
                field == "assessment" ? "Company: " + company + "\nPosition: " + role + "\n\nFit: unknown until " + name + "'s needs are checked." :
                field == "draft" ? "Hi " + first + ",\n\nI noticed your work as " + role + " at " + company + ".\n\nWould a short call next week be useful?\n\nBest regards" :
                "";
        return fields;
    }

    // The value of the first "Key: value" line in the prompt.
    static string Line(string prompt, string key)
    {
        Match match = Regex.Match(prompt, @"^" + key + @":[ \t]*(\S[^\r\n]*)", RegexOptions.Multiline);
        return match.Success ? match.Groups[1].Value.Trim() : null;
    }
}
