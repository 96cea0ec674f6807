/*
 * Extracts connection records from a Word .docx by finding names hyperlinked to profile addresses.
 * Read opens the package and loads the body's top-level paragraphs plus a map of external
 * hyperlink ids to targets. FindContacts then finds link anchors in three forms: hyperlink
 * elements, simple fields and complex fields. The anchors are sorted by paragraph and handled in
 * turn: each unseen URL becomes one connection. Its date comes from text after the name or from
 * later date lines, and its position from the first other text line before the next anchor. XML
 * parse failures are rethrown as InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

internal static class WordConnectionImport
{
	private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
	private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
	private static readonly XNamespace Rel = "http://schemas.openxmlformats.org/package/2006/relationships";
	/// <summary>
	/// Captures a HYPERLINK field's target, either quoted in group 1 or as a bare token in group 2.
	/// </summary>
	private static readonly Regex LinkInstruction = new Regex("^\\s*HYPERLINK\\s+(?:\"([^\"]+)\"|(\\S+))", RegexOptions.IgnoreCase);
	/// <summary>
	/// Finds date-shaped candidates: day, month name and year; ISO; slashed numbers; or month name,
	/// day, comma, year. ReviewBook.TryConnectionDate decides which candidates are real dates.
	/// </summary>
	private static readonly Regex DateText = new Regex(@"\b(?:\d{1,2}\s+[A-Za-z]+\s+\d{4}|\d{4}-\d{2}-\d{2}|\d{1,2}/\d{1,2}/\d{4}|[A-Za-z]+\s+\d{1,2},\s+\d{4})\b");
	private static readonly Regex ConnectedLine = new Regex(@"^\s*Connected(?:\s+on)?\s*:?\s+", RegexOptions.IgnoreCase);

	internal static LinkedInConnection[] Read(string path)
	{
		try
		{
			// The sharing flags let the file be read while another program still has it open.
			using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
			using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
			{
				var document = LoadPart(zip, "word/document.xml");
				var body = document == null || document.Root == null ? null : document.Root.Element(W + "body");
				if (body == null) throw new InvalidDataException("This file does not contain a Word document body.");
				// Paragraphs nested inside another paragraph are skipped so each index maps to one
				// row. The outer paragraph's Text already includes their runs.
				var paragraphs = body.Descendants(W + "p").Where(paragraph => !paragraph.Ancestors(W + "p").Any()).ToArray();
				var relationships = LoadPart(zip, "word/_rels/document.xml.rels");
				// Only external hyperlink relationships with an Id are kept; a missing rels part
				// yields an empty map.
				var urls = relationships == null || relationships.Root == null
					? new Dictionary<string, string>(StringComparer.Ordinal)
					: relationships.Root.Elements(Rel + "Relationship")
						.Where(item => (string)item.Attribute("TargetMode") == "External" && (string)item.Attribute("Type") == R.NamespaceName + "/hyperlink" && item.Attribute("Id") != null)
						.ToDictionary(item => (string)item.Attribute("Id"), item => (string)item.Attribute("Target"), StringComparer.Ordinal);
				// A complex field is yielded only at its end marker, but it is tagged with an
				// earlier paragraph. Sorting restores document order, and the stable OrderBy keeps
				// same-paragraph anchors in discovery order.
				var anchors = FindContacts(paragraphs, urls).OrderBy(anchor => anchor.Paragraph).ToArray();
				var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				var contacts = new List<LinkedInConnection>();
				for (int index = 0; index < anchors.Length; index++)
				{
					var anchor = anchors[index];
					// Repeated profile URLs are skipped case-insensitively, but index still
					// advances, so ExportOrder can have gaps.
					if (!seen.Add(anchor.Url)) continue;
					string row = Text(paragraphs[anchor.Paragraph]);
					int nameOffset = row.IndexOf(anchor.Name, StringComparison.Ordinal);
					// When the name isn't found verbatim in the row, the date is left empty here
					// and may come from later lines.
					string date = nameOffset < 0 ? "" : ReadDate(row.Substring(nameOffset + anchor.Name.Length));
					string position = "";
					// Scanning stops at the next anchor's paragraph; if that anchor shares this
					// paragraph, the loop doesn't run at all.
					int limit = index + 1 < anchors.Length ? anchors[index + 1].Paragraph : paragraphs.Length;
					for (int current = anchor.Paragraph + 1; current < limit; current++)
					{
						string text = Text(paragraphs[current]);
						if (text.Length == 0) continue;
						DateTime parsed;
						// Lines that start with a Connected label, or that parse as a date, only
						// supply a date when none was found yet, and they never become the
						// position.
						if (ConnectedLine.IsMatch(text) || ReviewBook.TryConnectionDate(text, out parsed))
						{
							if (date.Length == 0) date = ReadDate(text);
						}
						else if (
							text.StartsWith("Reviewed ", StringComparison.OrdinalIgnoreCase) ||
							text.StartsWith("Assessment ", StringComparison.OrdinalIgnoreCase) ||
							text.StartsWith("Message sent", StringComparison.OrdinalIgnoreCase))
						{
							// These prefixes end the contact's block, so review notes after it
							// aren't read as position or date.
							break;
						}
						else if (position.Length == 0)
						{
							// Only the first remaining non-empty line becomes the position; later
							// lines are ignored.
							position = text;
						}
					}
					// The whole anchor text goes into FirstName with an empty LastName;
					// UsesDocumentOrder marks ExportOrder as the document's order.
					contacts.Add(new LinkedInConnection
					{
						FirstName = anchor.Name,
						LastName = "",
						Position = position,
						Company = "",
						ProfileUrl = anchor.Url,
						ConnectedOn = date,
						ExportOrder = index,
						UsesDocumentOrder = true,
					});
				}
				// An empty result is an error rather than an empty array.
				if (contacts.Count == 0) throw new InvalidDataException("No names with LinkedIn profile links were found in this Word document.");
				return contacts.ToArray();
			}
		}
		catch (XmlException exception)
		{
			// Other failures, such as a file that isn't a zip, propagate unchanged.
			throw new InvalidDataException("The Word document could not be read.", exception);
		}
	}

	/// <summary>
	/// Walks every descendant of each paragraph in document order. The field stack lives across
	/// paragraphs, so a complex field may span several of them, and nested fields go to the
	/// innermost entry. Begin pushes a field; instrText extends the instruction; separate starts
	/// the visible part; text after separate counts only in the paragraph of the first non-blank
	/// visible run; end pops the field and builds its anchor. Stray separate or end markers with an
	/// empty stack are ignored.
	/// </summary>
	private static IEnumerable<Anchor> FindContacts(XElement[] paragraphs, Dictionary<string, string> urls)
	{
		var stack = new Stack<Field>();
		for (int paragraph = 0; paragraph < paragraphs.Length; paragraph++)
		{
			foreach (var item in paragraphs[paragraph].Descendants())
			{
				if (item.Name == W + "hyperlink")
				{
					string relationship = (string)item.Attribute(R + "id");
					string target;
					if (relationship != null && urls.TryGetValue(relationship, out target))
					{
						var anchor = CreateAnchor(paragraph, Text(item), target);
						if (anchor != null) yield return anchor;
					}
				}
				else if (item.Name == W + "fldSimple")
				{
					// A simple field keeps its instruction in the instr attribute, and its visible
					// text is the element's own runs.
					var anchor = CreateAnchor(paragraph, Text(item), InstructionTarget((string)item.Attribute(W + "instr")));
					if (anchor != null) yield return anchor;
				}
				else if (item.Name == W + "fldChar")
				{
					string type = (string)item.Attribute(W + "fldCharType");
					if (type == "begin")
					{
						stack.Push(new Field());
					}
					else if (stack.Count != 0 && type == "separate")
					{
						stack.Peek().Visible = true;
					}
					else if (stack.Count != 0 && type == "end")
					{
						var field = stack.Pop();
						var anchor = CreateAnchor(field.Paragraph, field.Name.ToString().Trim(), InstructionTarget(field.Instruction.ToString()));
						if (anchor != null) yield return anchor;
					}
				}
				else if (stack.Count != 0 && item.Name == W + "instrText")
				{
					stack.Peek().Instruction.Append(item.Value);
				}
				else if (stack.Count != 0 && item.Name == W + "t" && stack.Peek().Visible)
				{
					var field = stack.Peek();
					if (field.Paragraph == -1 && !string.IsNullOrWhiteSpace(item.Value)) field.Paragraph = paragraph;
					if (field.Paragraph == paragraph) field.Name.Append(item.Value);
				}
			}
		}
	}

	/// <summary>
	/// Returns null when no paragraph was set (-1), the name is blank, or ProfileAddress returns
	/// null for the target.
	/// </summary>
	private static Anchor CreateAnchor(int paragraph, string name, string target)
	{
		string url = ConnectionImport.ProfileAddress(target);
		return paragraph >= 0 && !string.IsNullOrWhiteSpace(name) && url != null
			? new Anchor { Paragraph = paragraph, Name = name, Url = url }
			: null;
	}

	/// <summary>
	/// A null instruction is matched as empty and yields null.
	/// </summary>
	private static string InstructionTarget(string instruction)
	{
		var match = LinkInstruction.Match(instruction ?? "");
		if (!match.Success) return null;
		return match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value;
	}

	/// <summary>
	/// Returns the first candidate that TryConnectionDate accepts, normalised to yyyy-MM-dd in
	/// invariant culture; if none is accepted, it returns an empty string.
	/// </summary>
	private static string ReadDate(string text)
	{
		foreach (Match match in DateText.Matches(text))
		{
			DateTime date;
			if (ReviewBook.TryConnectionDate(match.Value, out date)) return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
		}
		return "";
	}

	private static string Text(XElement element)
	{
		// Runs are joined without separators, so tabs and breaks between runs add no spacing.
		return string.Concat(element.Descendants(W + "t").Select(run => run.Value)).Trim();
	}

	/// <summary>
	/// A missing part gives null. DTDs are refused, no resolver is used, and input is capped at 128
	/// × 1024 × 1024 = 134,217,728 characters; exceeding the cap throws an XmlException, which Read
	/// wraps.
	/// </summary>
	private static XDocument LoadPart(ZipArchive zip, string name)
	{
		var entry = zip.GetEntry(name);
		if (entry == null) return null;
		using (var stream = entry.Open())
		using (var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 128 * 1024 * 1024 })) return XDocument.Load(reader);
	}

	private sealed class Field
	{
		internal bool Visible;
		/// <summary>
		/// Stays -1 until the first non-blank visible text, so a field with only blank display text
		/// produces no anchor.
		/// </summary>
		internal int Paragraph = -1;
		internal readonly StringBuilder Instruction = new StringBuilder();
		internal readonly StringBuilder Name = new StringBuilder();
	}

	private sealed class Anchor
	{
		internal int Paragraph;
		internal string Name;
		internal string Url;
	}
}
