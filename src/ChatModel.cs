/*
 * Holds model choices with the reasoning effort levels each slug accepts, a plain record of
 * assessment results, and a lock-guarded progress object. ChatModel uses a per-slug effort list
 * when none is reported and drops any effort that list lacks. AnalysisProgress needs BeginSearch
 * before each FinishSearch, keeps previews of searches that ended without a result, and Read joins
 * research, those previews and the live preview while returning the stage label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class ChatModel {
	internal readonly string Slug, Effort;
	internal readonly string[] EffortOptions;
	readonly string name;

	internal ChatModel(string slug, string name, string[] reportedEfforts = null, string effort = null) {
		Slug = slug;
		this.name = name;
		EffortOptions = reportedEfforts ?? DocumentedEfforts(slug);
		// An effort missing from the list becomes null, so "max" for a slug given EarlierEfforts
		// ends up null.
		Effort = EffortOptions.Contains(effort) ? effort : null;
	}
	/// <summary>
	/// Passing EffortOptions keeps a reported list instead of recomputing the documented one.
	/// </summary>
	internal ChatModel WithEffort(string effort) { return new ChatModel(Slug, name, EffortOptions, effort); }

	static readonly string[] AdjustableEfforts = { "low", "medium", "high", "xhigh", "max" };
	static readonly string[] EarlierEfforts = { "none", "low", "medium", "high", "xhigh" };
	static string[] DocumentedEfforts(string slug) {
		switch (slug) {
			case "gpt-6.1-sol": case "gpt-6-astra": return AdjustableEfforts;
			case "gpt-6.1-terra": case "gpt-6-sol": case "gpt-6-luna":
			case "gpt-5.6": case "gpt-5.6-sol":
				return new[] { "none" }.Concat(AdjustableEfforts).ToArray();
			case "gpt-5.5": case "gpt-5.5-2026-04-23":
			case "gpt-5.4": case "gpt-5.4-2026-03-05": return EarlierEfforts;
			// With an empty list, every effort given to the constructor becomes null.
			default: return new string[0];
		}
	}
	internal static readonly string[] EffortOrder = { "none", "minimal", "low", "medium", "high", "xhigh", "max" };
	public override string ToString() { return name; }
}

internal sealed class ContactAssessment {
	internal string Summary { get; set; }
	internal string Draft { get; set; }
	internal string ProfileSource { get; set; }
	internal string Analysis { get; set; }
	internal bool HasPublicResearch { get; set; }
	internal string ResearchStatus { get; set; }
	internal string RequestInstructions { get; set; }
	internal string DraftError { get; set; }
}

internal sealed class AnalysisProgress {
	readonly object gate = new object();
	string searchStage;
	string stage = "Connecting to ChatGPT…", preview = "", research = "";
	readonly System.Collections.Generic.List<string> incompleteResearch = new System.Collections.Generic.List<string>();
	internal void BeginSearch() { lock (gate) { searchStage = stage; preview = ""; } }
	internal void FinishSearch(string result) {
		lock (gate) {
			// A search is kept only when it returned blank yet streamed a preview not starting
			// with UNAVAILABLE; its heading is the stage captured at BeginSearch minus the
			// trailing ellipsis.
			if (string.IsNullOrWhiteSpace(result) && !string.IsNullOrWhiteSpace(preview)
					&& !preview.TrimStart().StartsWith("UNAVAILABLE", StringComparison.OrdinalIgnoreCase))
				incompleteResearch.Add("### " + searchStage.TrimEnd('…') + "\n\n" + preview.Trim());
			preview = ""; searchStage = null;
		}
	}
	internal string IncompleteResearchSection() { lock (gate) return FormatIncompleteResearch(); }
	string FormatIncompleteResearch() {
		// Distinct drops repeated entries.
		return incompleteResearch.Count == 0 ? ""
			: "## Unverified research previews\n\n" +
			"These searches did not return usable completed citations.\n\n" +
			string.Join("\n\n", incompleteResearch.Distinct()) + "\n\n";
	}
	internal void Stage(string value) { lock (gate) stage = value; }
	internal void Text(string value) {
		// Blank updates are ignored, so the last nonblank preview stays visible.
		if (!string.IsNullOrWhiteSpace(value))
			lock (gate) preview = value;
	}
	internal void BeginAssessment(string publicResearch) {
		lock (gate) {
			stage = "Writing the assessment…";
			research = ResearchSection(publicResearch);
			preview = "";
		}
	}
	internal static string ResearchSection(string value) {
		return string.IsNullOrWhiteSpace(value) ? "" : "## Public research\n\n" + value.Trim() + "\n\n";
	}
	internal string Read(out string text) {
		lock (gate) {
			var research = this.research + FormatIncompleteResearch();
			// The analysis heading appears only with research, a preview and no search running;
			// research "R" and preview "Y" outside a search give "R## ChatGPT analysis\n\nY".
			text = research + (research.Length>0 && preview.Length>0 && searchStage==null ? "## ChatGPT analysis\n\n" : "") + preview;
			return stage;
		}
	}
}
