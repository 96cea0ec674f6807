/*
 * Talks to a local Ollama server on the loopback address and to the hosted OpenAI, Gemini and
 * Anthropic APIs, both to list usable text models and to run one contact analysis that must come
 * back as a JSON object. ListModels and Analyze each build a provider-specific path and body and
 * pass it to Request. Request picks the base URL and auth header, maps HTTP failures to
 * SignInException messages, and parses the reply into a dictionary. ReadResult pulls the text out
 * of each provider's reply shape, strips a code fence, parses it again as JSON, and either hands
 * it to the research brief or checks the three assessment fields. The Child, Values and Items
 * helpers let all of this walk parsed JSON without null checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal static class ProviderAnalysis {
	/// <summary>
	/// Client for the hosted APIs, with redirects off and a three-minute timeout.
	/// </summary>
	static readonly System.Net.Http.HttpClient Http = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false }) {
		Timeout = System.TimeSpan.FromMinutes(3)
	};
	/// <summary>
	/// Client for the local server, with the proxy bypassed and a longer eight-minute timeout.
	/// </summary>
	static readonly System.Net.Http.HttpClient Ollama = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false, UseProxy = false }) { Timeout = System.TimeSpan.FromMinutes(8) };
	/// <summary>
	/// Default field names for the JSON schema and for the checks in ReadResult.
	/// </summary>
	static readonly string[] AssessmentFields = { "analysis", "assessment", "draft" };
	/// <summary>
	/// Accepts a slug only when it starts with gpt-4o, gpt-4.1 or gpt- plus a digit from 5 to 9 and
	/// more digits, followed by '-', '.' or the end. So "gpt-4o-mini" and "gpt-5" pass, while
	/// "gpt-4-turbo" and "gpt-3.5-turbo" fail.
	/// </summary>
	static readonly System.Text.RegularExpressions.Regex OpenAiTextModel = new System.Text.RegularExpressions.Regex(@"\Agpt-(?:4o|4\.1|[5-9]\d*)(?:[-.]|\z)");

	internal static async System.Threading.Tasks.Task<ChatModel[]> ListModels(AiProvider provider, string key, System.Threading.CancellationToken token) {
		if (provider.IsLocal) {
			// The local tags listing needs no key.
			var local = await Request(provider, null, "tags", null, token).ConfigureAwait(false);
			// Keeps only local GGUF models, takes "name" or else "model", and drops blank names
			// and exact duplicates. Each name serves as both slug and display name.
			return Items(local, "models")
				.Where(IsLocalModel)
				.Select(item => OAuth.Get(item, "name") ?? OAuth.Get(item, "model"))
				.Where(name => !string.IsNullOrWhiteSpace(name))
				.Distinct(System.StringComparer.Ordinal)
				.Select(name => new ChatModel(name, name, null, null))
				.ToArray();
		}
		var models = new System.Collections.Generic.List<ChatModel>();
		// Stops paging if a provider repeats a cursor, so a looping cursor cannot spin forever.
		var seenTokens = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
		string nextToken = null;
		do {
			var gemini = provider.Id == "gemini";
			var openai = provider.Id == "openai";
			// OpenAI's list is fetched in one request, Gemini pages with pageSize, and the
			// remaining provider pages with limit. Every paged path already has a query string, so
			// the cursor is appended with '&'.
			var path = gemini ? "models?pageSize=100" : openai ? "models" : "models?limit=100";
			if (nextToken != null) path += (gemini ? "&pageToken=" : "&after_id=") + System.Uri.EscapeDataString(nextToken);
			var response = await Request(provider, key, path, null, token).ConfigureAwait(false);
			foreach (var element in Items(response, gemini ? "models" : "data")) {
				var slug = OAuth.Get(element, gemini ? "name" : "id");
				if (string.IsNullOrEmpty(slug)) continue;
				// OpenAI slugs must pass the text-model pattern and must contain none of the
				// excluded media or tool words.
				if (openai && !OpenAiTextModel.IsMatch(slug)) continue;
				if (openai && new[] { "audio", "realtime", "transcribe", "tts", "search", "image", "codex" }.Any(slug.Contains)) continue;
				if (gemini) {
					// A Gemini model is kept only if it supports generateContent and its slug is
					// exactly "models/<id>" with no further slash. Analyze depends on this form
					// when it cuts off the seven-character prefix.
					if (!System.Linq.Enumerable.Contains(Values(element, "supportedGenerationMethods"), "generateContent")) continue;
					if (!slug.StartsWith("models/", System.StringComparison.Ordinal) || slug.Substring(7).Contains("/")) continue;
					if (new[] { "image", "tts", "embedding", "robotics", "audio", "computer-use" }.Any(slug.Contains)) continue;
				}
				models.Add(new ChatModel(slug, OAuth.Get(element, gemini ? "displayName" : "display_name") ?? slug, new string[0], null));
			}
			// The cursor comes from nextPageToken for Gemini. For the remaining provider it is
			// last_id, but only when has_more is the boolean true. OpenAI never gets a cursor, so
			// its loop ends after one page.
			nextToken = openai ? null : gemini ? OAuth.Get(response, "nextPageToken") : response.ContainsKey("has_more") && Equals(response["has_more"], true) ? OAuth.Get(response, "last_id") : null;
		} while (!string.IsNullOrEmpty(nextToken) && seenTokens.Add(nextToken));
		// Removes duplicate slugs across pages, keeping the first occurrence.
		return models.GroupBy(model => model.Slug).Select(group => group.First()).ToArray();
	}

	internal static async System.Threading.Tasks.Task<ContactAssessment> Analyze(AiProvider provider, string key, ChatModel model, string prompt, bool search, System.Threading.CancellationToken token, ProspectResearchBrief research = null) {
		var gemini = provider.Id == "gemini";
		// Web search is forced off for Gemini and local models, so search only ever reaches the
		// OpenAI and Anthropic branches.
		search = search && !gemini && !provider.IsLocal;
		// A research brief supplies its own full prompt in place of the generic instructions.
		var requestPrompt = research == null ? BuildRequestPrompt(prompt, search) : research.Prompt(prompt);
		string path;
		object body;
		if (gemini) {
			// Expects the "models/<id>" slug kept by ListModels. A slug shorter than seven
			// characters makes Substring throw.
			path = "models/" + System.Uri.EscapeDataString(model.Slug.Substring(7)) + ":generateContent";
			body = new {
				contents = new[] { new { parts = new[] { new { text = requestPrompt } } } },
				generationConfig = new { responseMimeType = "application/json" }
			};
		} else if (provider.IsLocal) {
			// Before generating, asks the local server about the model and rejects it unless it is
			// a local GGUF model that lists the completion capability.
			var capability = await Request(provider, null, "show", new { model = model.Slug }, token).ConfigureAwait(false);
			if (!IsLocalModel(capability) || !System.Linq.Enumerable.Contains(Values(capability, "capabilities"), "completion")) throw new SignInException("Choose a downloaded Ollama text model. Cloud and embedding models are unavailable for local analysis.");
			path = "chat";
			// The "format" schema asks Ollama to constrain its output to a JSON object with the
			// required string fields.
			body = new Dictionary<string, object> {
				{ "model", model.Slug }, { "stream", false },
				{ "format", AssessmentSchema(research == null ? AssessmentFields : ProspectResearchBrief.Fields) },
				{ "messages", new[] { new { role = "user", content = requestPrompt } } }
			};
			// Research requests get a 12288-token context and a low temperature.
			if (research != null) ((Dictionary<string, object>)body).Add("options", new {
				num_ctx = 12288,
				temperature = 0.1
			});
			// Sends think=false only when the model's details report the qwen3 family.
			if (string.Equals(OAuth.Get(Child(capability, "details"), "family"), "qwen3", System.StringComparison.Ordinal)) ((Dictionary<string, object>)body).Add("think", false);
		} else if (provider.Id == "openai") {
			path = "responses";
			// Uses a strict json_schema output, and store=false asks OpenAI not to keep the
			// response.
			body = new Dictionary<string, object> {
				{ "model", model.Slug }, { "input", requestPrompt }, { "store", false },
				{ "text", new { format = new { type = "json_schema", name = "outreach_assessment", strict = true, schema = AssessmentSchema() } } }
			};
			if (search) ((Dictionary<string, object>)body).Add("tools", new[] { new { type = "web_search" } });
		} else {
			path = "messages";
			// This branch sends no schema, so the JSON shape rests on the prompt's instructions
			// alone. Output is capped at 4096 tokens.
			body = new Dictionary<string, object> {
				{ "model", model.Slug }, { "max_tokens", 4096 }, { "messages", new[] { new { role = "user", content = requestPrompt } } }
			};
			// The search tool is limited to three uses per request.
			if (search) ((Dictionary<string, object>)body).Add("tools", new[] { new { type = "web_search_20250305", name = "web_search", max_uses = 3 } });
		}
		var response = await Request(provider, key, path, body, token).ConfigureAwait(false);
		return ReadResult(provider, response, search, research);
	}

	/// <summary>
	/// With the defaults this yields properties analysis, assessment and draft, each of type
	/// string, all of them required, with no extra properties allowed.
	/// </summary>
	static object AssessmentSchema(string[] fields = null) {
		var names = fields ?? AssessmentFields;
		return new { type = "object", properties = names.ToDictionary(field => field, field => new { type = "string" }), required = names, additionalProperties = false };
	}

	static bool IsLocalModel(System.Collections.Generic.Dictionary<string, object> model) {
		var name = OAuth.Get(model, "name") ?? OAuth.Get(model, "model") ?? "";
		// Rejects a model that has a remote host or remote model, or whose name ends in "-cloud"
		// or ":cloud" in any case.
		if (!string.IsNullOrWhiteSpace(OAuth.Get(model, "remote_host")) || !string.IsNullOrWhiteSpace(OAuth.Get(model, "remote_model")) || name.EndsWith("-cloud", System.StringComparison.OrdinalIgnoreCase) || name.EndsWith(":cloud", System.StringComparison.OrdinalIgnoreCase)) return false;
		// A missing details object is read as empty, so such a model fails the GGUF check and is
		// rejected.
		return string.Equals(OAuth.Get(Child(model, "details") ?? new System.Collections.Generic.Dictionary<string, object>(), "format"), "gguf", System.StringComparison.OrdinalIgnoreCase);
	}

	internal static string BuildRequestPrompt(string prompt, bool search) =>
		prompt + "\n\nSeparate supplied facts, inferences, and independently verified facts. " +
		(search ? "Use the provider's web search to check the contact and company. Cite the sources you actually used. " : "Base this result on the supplied material. Identify what would need verification. ") +
		"Return a JSON object with exactly three nonempty string values: analysis, assessment, and draft. In assessment, put Company: and Position: on separate lines for supported facts about this contact. Use Unknown for missing facts. Use paragraph breaks in the strings. Include only the message in draft. Return the JSON without Markdown fences.";

	internal static ContactAssessment ReadResult(AiProvider provider, System.Collections.Generic.Dictionary<string, object> response, bool search, ProspectResearchBrief research = null) {
		// Only Gemini replies carry candidates, and only the first one is read.
		var candidate = System.Linq.Enumerable.FirstOrDefault(Items(response, "candidates"));
		var openai = provider.Id == "openai";
		if (openai && OAuth.Get(response, "status") != "completed") throw new SignInException("OpenAI did not complete the analysis. Try again or choose another model.");
		if (provider.IsLocal && !Equals(ChildValue(response, "done"), true)) throw new SignInException("Ollama did not finish the analysis. Try again or choose another model.");
		// Chooses the text parts for each reply shape. Local replies use the single message
		// object, OpenAI uses output_text parts inside message outputs, Gemini uses the
		// candidate's content parts, and Anthropic uses text blocks.
		var parts = provider.IsLocal ? new[] { Child(response, "message") }.Where(item => item != null) :
			openai ? Items(response, "output").Where(item => OAuth.Get(item, "type") == "message").SelectMany(item => Items(item, "content")).Where(part => OAuth.Get(part, "type") == "output_text") :
			provider.Id == "gemini" ? Items(Child(candidate, "content"), "parts") :
			Items(response, "content").Where(item => OAuth.Get(item, "type") == "text");
		// Parts flagged as thoughts are skipped. Local messages keep their text under "content",
		// and every other provider uses "text".
		var text = string.Concat(parts.Where(item => !Equals(ChildValue(item, "thought"), true)).Select(item => OAuth.Get(item, provider.IsLocal ? "content" : "text"))).Trim();
		// Removes one surrounding code fence. For "```json\n{...}\n```" the first newline sits at
		// index 7, so the text from index 8 is kept minus the last three characters. The bounds
		// check needs that newline to come before the closing fence.
		if (text.StartsWith("```", System.StringComparison.Ordinal) && text.EndsWith("```", System.StringComparison.Ordinal)) {
			var newline = text.IndexOf('\n');
			if (newline >= 0 && newline < text.Length - 3) text = text.Substring(newline + 1, text.Length - newline - 4).Trim();
		}
		// Parse returns null for malformed JSON or a non-object value, which the section check
		// below reports.
		var structured = Parse(text);
		if (research != null) return research.ReadAssessment(structured);
		var analysis = structured == null ? null : OAuth.Get(structured, "analysis");
		var assessment = structured == null ? null : OAuth.Get(structured, "assessment");
		var draft = structured == null ? null : OAuth.Get(structured, "draft");
		if (new[] { analysis, assessment, draft }.Any(string.IsNullOrWhiteSpace)) throw new SignInException(provider.Name + " did not return all three sections. Try again or choose another model.");
		// Collects cited URLs: url_citation annotations for OpenAI and "citations" on each part
		// otherwise. A URL is kept only when AnalysisClient.IsPublicSource accepts it, and
		// duplicates are removed ignoring case.
		var sources = parts.SelectMany(item => openai ? Items(item, "annotations").Where(note => OAuth.Get(note, "type") == "url_citation") : Items(item, "citations"))
			.Select(item => OAuth.Get(item, "url")).Where(AnalysisClient.IsPublicSource).Distinct(System.StringComparer.OrdinalIgnoreCase).ToArray();
		var sourceNote = sources.Length > 0 ? "Search sources returned by " + provider.Name : search ? provider.Name + " returned no independently linked search sources." : "Analysis based on supplied material.";
		// The source note and any URLs become a heading and list appended to the analysis text.
		return new ContactAssessment { Analysis = analysis.Trim() + "\n\n## " + sourceNote + (sources.Length == 0 ? "" : "\n\n" + string.Join("\n", sources)), Summary = assessment.Trim(), Draft = draft.Trim() };
	}

	static async System.Threading.Tasks.Task<System.Collections.Generic.Dictionary<string, object>> Request(AiProvider provider, string key, string path, object body, System.Threading.CancellationToken token) {
		// Rejects any hosted provider id other than gemini, openai and claude before a URL is
		// built.
		if (!provider.IsLocal && provider.Id != "gemini" && provider.Id != "openai" && provider.Id != "claude") throw new System.ArgumentException("Provider API unavailable.");
		var root = provider.IsLocal ? "http://127.0.0.1:11434/api/" : provider.Id == "openai" ? "https://api.openai.com/v1/" : provider.Id == "gemini" ? "https://generativelanguage.googleapis.com/v1beta/" : "https://api.anthropic.com/v1/";
		// A null body means a GET request, and any body means a POST with serialized JSON.
		using (var request = new System.Net.Http.HttpRequestMessage(body == null ? System.Net.Http.HttpMethod.Get : System.Net.Http.HttpMethod.Post, root + path)) {
			if (provider.Id == "openai") request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", key);
			else if (!provider.IsLocal) request.Headers.Add(provider.Id == "gemini" ? "x-goog-api-key" : "x-api-key", key);
			if (provider.Id == "claude") request.Headers.Add("anthropic-version", "2026-10-21");
			if (body != null) request.Content = new System.Net.Http.StringContent(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(body), System.Text.Encoding.UTF8, "application/json");
			using (var response = await (provider.IsLocal ? Ollama : Http).SendAsync(request, token).ConfigureAwait(false)) {
				// Rethrows if cancellation arrives just as the response completes.
				token.ThrowIfCancellationRequested();
				var status = (int)response.StatusCode;
				// Every local failure gets the Ollama message before the generic status checks
				// run.
				if (provider.IsLocal && !response.IsSuccessStatusCode) throw new SignInException("Ollama returned HTTP " + status + ". Check that your text model is downloaded and Ollama is running.");
				if (status == 401 || status == 403) throw new SignInException(provider.Name + " denied access. Check the API key and its permissions.");
				if (status == 429) throw new SignInException(provider.Id == "openai" ? "OpenAI reached an API limit. Check your linked organization's API credit balance and usage limits." : provider.Name + " reached an API quota or rate limit.");
				// A 400 on a request that carried tools is reported as a rejected search. This
				// applies only to dictionary bodies, which covers the OpenAI and Anthropic
				// branches.
				if (status == 400 && body is System.Collections.Generic.Dictionary<string, object> requestBody && requestBody.ContainsKey("tools")) throw new SignInException(provider.Name + " rejected the search request. Check tool access, choose another model, or turn off web search.");
				if (!response.IsSuccessStatusCode) throw new SignInException(provider.Name + " returned HTTP " + status + ". Check model access and API billing.");
				var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
				// A successful status with a body that is not a JSON object still fails, as an
				// unreadable response.
				var parsed = Parse(text);
				if (parsed == null) throw new SignInException(provider.Name + " returned an unreadable response.");
				return parsed;
			}
		}
	}

	/// <summary>
	/// Returns null for invalid JSON and for JSON whose top level is not an object, such as an
	/// array.
	/// </summary>
	static System.Collections.Generic.Dictionary<string, object> Parse(string text) {
		try { return new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(text) as System.Collections.Generic.Dictionary<string, object>; } catch (System.ArgumentException) { return null; } catch (System.InvalidOperationException) { return null; }
	}

	/// <summary>
	/// Each helper treats a null parent or a missing key as absent: ChildValue and Child return
	/// null, and Values and Items return nothing. This lets callers chain them directly.
	/// </summary>
	static object ChildValue(System.Collections.Generic.Dictionary<string, object> parent, string key) { object child; return parent != null && parent.TryGetValue(key, out child) ? child : null; }
	static System.Collections.Generic.Dictionary<string, object> Child(System.Collections.Generic.Dictionary<string, object> parent, string key) { return ChildValue(parent, key) as System.Collections.Generic.Dictionary<string, object>; }
	static object[] Values(System.Collections.Generic.Dictionary<string, object> parent, string key) { return ChildValue(parent, key) as object[] ?? new object[0]; }
	static System.Collections.Generic.IEnumerable<System.Collections.Generic.Dictionary<string, object>> Items(System.Collections.Generic.Dictionary<string, object> parent, string key) { return Values(parent, key).OfType<System.Collections.Generic.Dictionary<string, object>>(); }
}
