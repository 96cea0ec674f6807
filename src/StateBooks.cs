/*
 * Holds two persisted state objects. OutreachProjectBook keeps the project list, the selected
 * project id and general analyses; its With methods return modified shallow copies instead of
 * changing the current instance. SalesProfile stores the sender's pitch details and turns the
 * non-blank ones into labelled instruction text.
 */
using System.Collections.Generic;
using System.Linq;

public sealed class OutreachProjectBook
{
	internal const string StorageKey = "outreach-projects";
	public List<OutreachProject> Projects { get; set; }
	public string SelectedProjectId { get; set; }
	public List<OutreachTurn> GeneralAnalyses { get; set; }

	public OutreachProjectBook()
	{
		Projects = new List<OutreachProject>();
		GeneralAnalyses = new List<OutreachTurn>();
	}

	/// <summary>
	/// Returns null when no project has the selected id, including when SelectedProjectId is null.
	/// </summary>
	internal OutreachProject SelectedProject
	{
		get { return Projects.Find(project => project.Id == SelectedProjectId); }
	}

	internal OutreachProjectBook WithProject(OutreachProject project)
	{
		// MemberwiseClone shares the list references, so Projects is copied before it is edited
		// and the original book keeps its list; GeneralAnalyses stays shared.
		var next = (OutreachProjectBook)MemberwiseClone();
		next.SelectedProjectId = project.Id;
		next.Projects = Projects.ToList();
		int index = next.Projects.FindIndex(item => item.Id == project.Id);
		// A project with an existing Id replaces that entry in place; an unknown Id is appended.
		// Either way the project becomes the selection.
		if (index < 0) next.Projects.Add(project); else next.Projects[index] = project;
		return next;
	}

	internal OutreachProjectBook WithoutSelection()
	{
		// Only the id changes here, so both books keep pointing at the same Projects and
		// GeneralAnalyses lists.
		var next = (OutreachProjectBook)MemberwiseClone();
		next.SelectedProjectId = null;
		return next;
	}

	internal OutreachProjectBook WithGeneralAnalysis(OutreachTurn turn)
	{
		var next = (OutreachProjectBook)MemberwiseClone();
		// Concat builds a new list, so appending never touches the list the previous book holds.
		next.GeneralAnalyses = GeneralAnalyses.Concat(new[] { turn }).ToList();
		return next;
	}
}

public sealed class SalesProfile
{
	public string Sender { get; set; }
	public string Company { get; set; }
	public string Offering { get; set; }
	public string Audience { get; set; }
	public string Goal { get; set; }
	public string Signature { get; set; }

	/// <summary>
	/// Blank or null fields are dropped, and the rest are joined with blank lines. With only Sender
	/// and Goal set, the result is "Sender: …" and "Outreach goal: …" separated by an empty line;
	/// with nothing set, it is an empty string.
	/// </summary>
	internal string Instructions(string rules)
	{
		var lines = new[] {
			Describe("Sender", Sender),
			Describe("Company", Company),
			Describe("Offering and value", Offering),
			Describe("Target customer", Audience),
			Describe("Outreach goal", Goal),
			Describe("Signature", Signature),
			Describe("Additional message rules", rules)
		};
		return string.Join("\n\n", lines.Where(value => value != null));
	}

	private static string Describe(string label, string value)
	{
		return string.IsNullOrWhiteSpace(value) ? null : label + ": " + value.Trim();
	}
}
