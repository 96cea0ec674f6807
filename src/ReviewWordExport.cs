/*
 * Builds Word .docx files from contact review and outreach data, creating the XML parts with LINQ
 * to XML and zipping them into a temporary file beside the target. Each public entry point first
 * prepares every file it needs as a PendingWordFile, then installs them in order by replacing or
 * moving the temporary file over the target. If a later install or the caller's commit callback
 * throws, files already installed are restored in reverse order. Hyperlink relationships are added
 * to a shared links element while the body is built, so body and links for one document must be
 * built together.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Linq;

static class ReviewWordExport {
	static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
	static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
	static readonly XNamespace Rel = "http://schemas.openxmlformats.org/package/2006/relationships";
	static readonly XNamespace Types = "http://schemas.openxmlformats.org/package/2006/content-types";
	internal static string WorkingPath(string folder, DateTime from, DateTime through) {
		return Path.Combine(folder, "OutNet LinkedIn review " + from.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + " to " + through.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".docx");
	}
	internal static string ArchivePath(string folder) { return Path.Combine(folder, "OutNet LinkedIn reviewed contacts.docx"); }
	/// <summary>
	/// The hash input is prefixed with the first key's length so that key pairs ("ab","c") and
	/// ("a","bc") hash differently ("2:abc" vs "1:abc"); only the first 6 digest bytes are kept,
	/// giving 12 hex characters in the name.
	/// </summary>
	internal static string NamedWorkingPath(string folder, string firstKey, string lastKey) {
		using (var sha = SHA256.Create()) {
			string value = firstKey.Length + ":" + firstKey + lastKey;
			string hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value)), 0, 6).Replace("-", "");
			return Path.Combine(folder, "OutNet LinkedIn review names " + hash + ".docx");
		}
	}
	/// <summary>
	/// The pending file is disposed after Install, which deletes any leftover temporary file and
	/// the backup of the replaced document.
	/// </summary>
	internal static void WriteWorking(string path, string detail, ContactReview[] rows) { using (var pending = PrepareWorking(path, detail, rows)) pending.Install(); }
	/// <summary>
	/// Both documents are prepared before either is installed, so a build failure leaves both
	/// targets untouched. Installs run archive first, then working file, then commit. On failure
	/// the working file is restored before the archive, and the finally still restores the archive
	/// if the working restore throws.
	/// </summary>
	internal static void ArchivePeriod(string folder, string workingPath, string detail, ContactReview[] records, ContactReview[] remaining, Action commit) {
		using (var archive = Prepare(ArchivePath(folder), "Reviewed LinkedIn Connections", null,
			ReviewBook.Ordered(records.Where(row => row.Archived)).ToArray(), true))
		using (var working = workingPath == null ? null : PrepareWorking(workingPath, detail, remaining)) {
			try { archive.Install(); if (working != null) working.Install(); commit(); }
			catch { try { if (working != null) working.Restore(); } finally { archive.Restore(); } throw; }
		}
	}
	static PendingWordFile PrepareWorking(string path, string detail, ContactReview[] rows) {
		return Prepare(path, "LinkedIn Connections for Review", detail, rows, false);
	}
	/// <summary>
	/// Entries are numbered from 1; that number also makes each contact hyperlink id ("contact1",
	/// "contact2", …) unique within the document.
	/// </summary>
	static PendingWordFile Prepare(string target, string title, string detail, ContactReview[] rows, bool archive) {
		var links = DocumentLinks();
		var body = DocumentBody(title);
		if (detail != null) body.Add(Paragraph(detail, 140));
		// An empty row set still produces a readable document with a single explanatory paragraph.
		if (rows.Length == 0) body.Add(Paragraph(archive ? "No reviewed connections have been archived." : "No connections remain in this review period.", 0));
		for (int index = 0; index < rows.Length; index++) AddEntry(body, links, rows[index], index + 1, archive);
		return PrepareDocument(target, body, links);
	}
	/// <summary>
	/// Every document's part relationships start with the "styles" entry; hyperlinks are appended
	/// later with ids prefixed "contact", "initial" or "exchange", so they never collide with it.
	/// </summary>
	static XElement DocumentLinks() {
		return new XElement(Rel + "Relationships", Relationship("styles", "styles", "styles.xml"));
	}
	static XElement DocumentBody(string title) {
		return new XElement(W + "body", new XElement(W + "p", new XElement(W + "pPr", Property("pStyle", "Title")), Run(title)));
	}
	internal static void WriteOutreach(string target, OutreachReport report) {
		using (var pending = PrepareOutreach(target, report)) pending.Install();
	}
	/// <summary>
	/// Every optional file is prepared only when its path is given; all are built before any
	/// install.
	/// </summary>
	internal static void SaveGuided(string archivePath, string resultsPath, ContactReview[] records, OutreachReport results,
			Action commit, string reportPath = null, OutreachReport closedReport = null,
			string previousArchive = null, ContactReview[] previousRecords = null,
			string previousResults = null, OutreachReport previousReport = null) {
		using (var archive = Prepare(archivePath, "Reviewed LinkedIn Connections", null,
				ReviewBook.Ordered(records.Where(row => row.Archived)).ToArray(), true))
		using (var resultsFile = PrepareOutreach(resultsPath, results))
		using (var report = reportPath == null ? null : PrepareOutreach(reportPath, closedReport))
		using (var previousArchived = previousArchive == null ? null : Prepare(previousArchive,
				"Reviewed LinkedIn Connections", null, ReviewBook.Ordered(previousRecords).ToArray(), true))
		using (var previousResultsFile = previousResults == null ? null : PrepareOutreach(previousResults, previousReport)) {
			// Install order is previous archive, previous results, archive, results, closed
			// report; null slots for omitted files are dropped.
			var pending = new[] { previousArchived, previousResultsFile, archive, resultsFile, report }.Where(file => file != null).ToArray();
			try {
				foreach (var file in pending) file.Install();
				commit();
			} catch {
				Exception rewindError = null;
				// Rollback runs in reverse install order; PendingWordFile.Restore does nothing for
				// files never installed.
				foreach (var file in pending.Reverse()) {
					try { file.Restore(); }
					catch (Exception error) { if (!ReviewView.IsFileError(error)) throw; rewindError = error; }
				}
				// Only the last remembered restore error becomes the inner exception; otherwise
				// the original failure is rethrown.
				if (rewindError != null) throw new IOException("One or more Word files could not be restored.", rewindError);
				throw;
			}
		}
	}
	static PendingWordFile PrepareOutreach(string target, OutreachReport report) {
		var links = DocumentLinks();
		var body = DocumentBody("LinkedIn Outreach Report");
		// An ongoing period shows only its start; a closed one shows "From to Through", both in
		// invariant month-name format.
		body.Add(Paragraph(report.Ongoing
			? "Period started " + report.From.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture)
			: report.From.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture) + " to " + report.Through.ToString("MMMM d, yyyy", CultureInfo.InvariantCulture), 85));
		// Counts use "N0", so 1234 becomes "1,234"; keepNext keeps this summary on the same page
		// as the table.
		body.Add(new XElement(W + "p", new XElement(W + "pPr", new XElement(W + "keepNext"), new XElement(W + "spacing", new XAttribute(W + "after", 160))),
			Run(report.Initial.Length.ToString("N0", CultureInfo.InvariantCulture) + " contacts messaged", true),
			Run("   ·   " + report.Skipped.ToString("N0", CultureInfo.InvariantCulture) + " skipped"),
			Run("   ·   " + report.Exchanges.Length.ToString("N0", CultureInfo.InvariantCulture) + " replies and follow-ups")));
		// Column widths are in dxa and sum to 10800, which is used as the fixed table width and as
		// the span for section rows.
		int[] widths = { 640, 2520, 1360, 6280 };
		int tableWidth = widths.Sum();
		var borders = new XElement(W + "tblBorders", new[] { "top", "left", "bottom", "right", "insideH", "insideV" }.Select(edge => new XElement(W + edge,
			new XAttribute(W + "val", "single"), new XAttribute(W + "sz", 6), new XAttribute(W + "color", "D9D9D9"))));
		var margins = new XElement(W + "tblCellMar", new[] { "top", "left", "bottom", "right" }.Select(edge => new XElement(W + edge,
			new XAttribute(W + "w", 105), new XAttribute(W + "type", "dxa"))));
		var table = new XElement(W + "tbl", new XElement(W + "tblPr", Width("tblW", tableWidth), borders, new XElement(W + "tblLayout", new XAttribute(W + "type", "fixed")), margins),
			new XElement(W + "tblGrid", widths.Select(value => new XElement(W + "gridCol", new XAttribute(W + "w", value)))));
		string[] header = { "No.", "Contact", "Date", "Message" };
		table.Add(new XElement(W + "tr", new XElement(W + "trPr", new XElement(W + "tblHeader")),
			header.Select((label, index) => ReportCell(widths[index], "DCE8F4", index == 0 || index == 2, Run(label, true)))));
		for (int index = 0; index < report.Initial.Length; index++) {
			var row = report.Initial[index];
			// Rows alternate shading: the first, third, … rows have no fill and the second,
			// fourth, … get the light fill.
			string fill = index % 2 == 0 ? null : "F6F8FA";
			// Company prefers the contact's own value and falls back to the assessment; position
			// does the reverse, preferring the assessment unless it is blank or "Unknown" in any
			// letter case.
			string company = string.IsNullOrWhiteSpace(row.Contact.Company) ? AnalysisPresentation.AssessmentField(row.Assessment, "Company") : row.Contact.Company;
			string position = AnalysisPresentation.AssessmentField(row.Assessment, "Position");
			if (string.IsNullOrWhiteSpace(position) || string.Equals(position, "Unknown", StringComparison.OrdinalIgnoreCase)) position = row.Contact.Position;
			// The name comes first, then each non-blank detail as its own run starting with "\n",
			// which Run turns into a line break inside the same cell.
			XElement[] lines = new[] { ReportName(links, row.Contact, "initial" + index) }.Concat(new[] { company, position, row.ReportLocation }.Where(detail => !string.IsNullOrWhiteSpace(detail)).Select(detail => Run("\n" + detail))).ToArray();
			table.Add(new XElement(W + "tr",
				ReportCell(widths[0], fill, true, Run((index + 1).ToString(CultureInfo.InvariantCulture))),
				ReportCell(widths[1], fill, false, lines),
				ReportCell(widths[2], fill, true, Run(row.MessageDate.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))),
				ReportCell(widths[3], fill, false, Run(row.Message))));
		}
		// An empty initial list becomes one unshaded row spanning all four columns.
		if (report.Initial.Length == 0) table.Add(ReportSection(tableWidth, "No initial messages recorded for this period.", null, false));
		if (report.Exchanges.Length > 0) {
			table.Add(ReportSection(tableWidth, "Replies and follow-ups", "DCE8F4", true));
			for (int index = 0; index < report.Exchanges.Length; index++) {
				var row = report.Exchanges[index];
				string fill = index % 2 == 0 ? null : "F6F8FA";
				// Exchange rows leave the number cell blank and put a bold "Reply received" or
				// "Follow-up sent" label above the text.
				table.Add(new XElement(W + "tr", ReportCell(widths[0], fill, true, Run("")),
					ReportCell(widths[1], fill, false, ReportName(links, row.Contact, "exchange" + index)),
					ReportCell(widths[2], fill, true, Run(row.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))),
					ReportCell(widths[3], fill, false, Run((row.Received ? "Reply received" : "Follow-up sent") + "\n", true), Run(row.Text))));
			}
		}
		body.Add(table);
		return PrepareDocument(target, body, links);
	}
	/// <summary>
	/// When ProfileAddress yields no address the name is plain bold text; otherwise an external
	/// hyperlink relationship with the given id is added to links, so callers must pass ids unique
	/// within the document.
	/// </summary>
	static XElement ReportName(XElement links, LinkedInConnection contact, string id) {
		string target = ConnectionImport.ProfileAddress(contact.ProfileUrl);
		if (target == null) return Run(contact.Name, true);
		var link = Relationship(id, "hyperlink", target);
		link.Add(new XAttribute("TargetMode", "External"));
		links.Add(link);
		return new XElement(W + "hyperlink", new XAttribute(R + "id", id), Run(contact.Name, true, "15548B", true));
	}
	static XElement Width(string element, int width) {
		return new XElement(W + element, new XAttribute(W + "w", width), new XAttribute(W + "type", "dxa"));
	}
	/// <summary>
	/// Null children such as a missing fill or centring are skipped by the XElement constructor, so
	/// the shading and jc elements appear only when requested.
	/// </summary>
	static XElement ReportCell(int width, string fill, bool centered, params XElement[] content) {
		return new XElement(W + "tc", new XElement(W + "tcPr", Width("tcW", width),
			fill == null ? null : new XElement(W + "shd", new XAttribute(W + "val", "clear"), new XAttribute(W + "fill", fill)),
			Property("vAlign", "center")),
			new XElement(W + "p", new XElement(W + "pPr", new XElement(W + "spacing", new XAttribute(W + "after", 0)), centered ? Property("jc", "center") : null), content));
	}
	static XElement ReportSection(int width, string label, string fill, bool heading) {
		var cell = ReportCell(width, fill, false, new[] { Run(label, heading) });
		// gridSpan is inserted right after tcW to keep tcPr children in schema order, and makes
		// the single cell cover all four grid columns.
		cell.Element(W + "tcPr").Element(W + "tcW").AddAfterSelf(Property("gridSpan", "4"));
		// A heading section row keeps with the next row so it is not left alone at a page bottom.
		if (heading) cell.Element(W + "p").Element(W + "pPr").AddFirst(new XElement(W + "keepNext"));
		return new XElement(W + "tr", cell);
	}
	static PendingWordFile PrepareDocument(string target, XElement body, XElement links) {
		// sectPr is appended last because the section properties must close the body; margins here
		// are 720 dxa on each side.
		body.Add(new XElement(W + "sectPr", new XElement(W + "pgSz", new XAttribute(W + "w", 12240), new XAttribute(W + "h", 15840)),
			new XElement(W + "pgMar", new XAttribute(W + "top", 720), new XAttribute(W + "right", 720), new XAttribute(W + "bottom", 720), new XAttribute(W + "left", 720), new XAttribute(W + "header", 360), new XAttribute(W + "footer", 360), new XAttribute(W + "gutter", 0))));
		// The temporary file sits in the target's folder so that the later File.Replace or
		// File.Move stays on the same volume; the random name with CreateNew avoids reusing an
		// existing file.
		string temporary = Path.Combine(Path.GetDirectoryName(target), ".outnet-" + Guid.NewGuid().ToString("N") + ".tmp");
		try {
			using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
			using (var zip = new ZipArchive(output, ZipArchiveMode.Create)) {
				Part(zip, "[Content_Types].xml", new XElement(Types + "Types",
					ContentType("Default", "Extension", "rels", "application/vnd.openxmlformats-package.relationships+xml"),
					ContentType("Default", "Extension", "xml", "application/xml"),
					ContentType("Override", "PartName", "/word/document.xml", "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml"),
					ContentType("Override", "PartName", "/word/styles.xml", "application/vnd.openxmlformats-officedocument.wordprocessingml.styles+xml")));
				Part(zip, "_rels/.rels", new XElement(Rel + "Relationships", Relationship("document", "officeDocument", "word/document.xml")));
				Part(zip, "word/document.xml", new XElement(W + "document", new XAttribute(XNamespace.Xmlns + "w", W), new XAttribute(XNamespace.Xmlns + "r", R), body));
				Part(zip, "word/_rels/document.xml.rels", links);
				Part(zip, "word/styles.xml", Styles());
			}
			return new PendingWordFile(temporary, target);
		} catch { File.Delete(temporary); throw; }
	}
	/// <summary>
	/// Owns one prepared temporary file and, after installation over an existing document, the
	/// backup of that document.
	/// </summary>
	sealed class PendingWordFile : IDisposable {
		readonly string temporary, target; string backup;
		bool installed, keepBackup;
		internal PendingWordFile(string temporary, string target) {
			this.temporary = temporary; this.target = target;
		}
		internal void Install() {
			// File.Replace moves the temporary file over the target and keeps the old document as
			// temporary + ".bak"; a new target is simply moved into place.
			if (File.Exists(target)) {
				backup = temporary + ".bak"; File.Replace(temporary, target, backup);
			} else File.Move(temporary, target);
			// Set only after the move succeeds, so Restore after a failed Install does nothing.
			installed = true;
		}
		internal void Restore() {
			if (!installed) return;
			// keepBackup stays true if the restoring Replace throws, so Dispose keeps the backup
			// and the old document is not lost; without a backup the target was new and is
			// deleted.
			keepBackup = true;
			if (backup != null) File.Replace(backup, target, null); else File.Delete(target);
			keepBackup = false;
		}
		/// <summary>
		/// After a successful install the temporary path no longer exists and deleting it is
		/// harmless; the backup is discarded unless a restore failed.
		/// </summary>
		public void Dispose() {
			DeleteIfPossible(temporary);
			if (backup != null && !keepBackup) DeleteIfPossible(backup);
		}
		static void DeleteIfPossible(string path) {
			try { File.Delete(path); } catch (IOException) {} catch (UnauthorizedAccessException) {}
		}
	}
	/// <summary>
	/// Writes one contact as a shaded heading paragraph followed by optional company, reviewed,
	/// assessment and message paragraphs.
	/// </summary>
	static void AddEntry(XElement body, XElement links, ContactReview row, int index, bool archive) {
		string fill = ReviewBook.Fill(row.Outcome); bool dark = row.Outcome == ReviewOutcome.Skipped;
		var heading = new XElement(W + "p", new XElement(W + "pPr", new XElement(W + "keepNext"), new XElement(W + "keepLines"),
			fill == null ? null : new XElement(W + "shd", new XAttribute(W + "val", "clear"), new XAttribute(W + "color", "auto"), new XAttribute(W + "fill", fill)),
			new XElement(W + "spacing", new XAttribute(W + "after", 0))));
		string profile = ConnectionImport.ProfileAddress(row.Contact.ProfileUrl);
		// Skipped outcomes get white text on their fill; linked names get the link colour and
		// underline, unlinked names keep the default colour.
		var name = Run(row.Contact.Name, true, profile == null ? dark ? "FFFFFF" : null : dark ? "FFFFFF" : "15548B", profile != null);
		if (profile == null) heading.Add(name); else {
			string id = "contact" + index.ToString(CultureInfo.InvariantCulture);
			var relationship = Relationship(id, "hyperlink", profile);
			relationship.Add(new XAttribute("TargetMode", "External"));
			links.Add(relationship);
			heading.Add(new XElement(W + "hyperlink", new XAttribute(R + "id", id), name));
		}
		// The connection date appears only when the row has one, so the separator then directly
		// follows the name.
		string date = row.HasConnectionDate ? "   " + row.ConnectedDate.ToString("d MMM yyyy", CultureInfo.InvariantCulture) : "";
		heading.Add(Run(date + "   ·   " + ReviewBook.OutcomeLabel(row.Outcome), false, dark ? "FFFFFF" : "404750"));
		body.Add(heading);
		string company = string.Join(" · ", new[] { row.Contact.Position, row.Contact.Company }.Where(value => !string.IsNullOrWhiteSpace(value)));
		bool hasAssessment = archive && !string.IsNullOrWhiteSpace(row.Assessment), hasMessage = archive && !string.IsNullOrWhiteSpace(row.Message);
		// Spacing after is 60 when more lines follow for this entry and 150 when this is the
		// entry's last line, giving a larger gap between entries.
		if (company.Length > 0) body.Add(Paragraph(company, hasAssessment || hasMessage || archive ? 60 : 150));
		DateTimeOffset reviewed;
		// The review time is shown only if ReviewedAt parses in round-trip "o" format; otherwise
		// the line is omitted.
		if (archive && DateTimeOffset.TryParseExact(row.ReviewedAt, "o", CultureInfo.InvariantCulture, DateTimeStyles.None, out reviewed))
			body.Add(Paragraph("Reviewed " + reviewed.ToString("d MMM yyyy h:mm tt zzz", CultureInfo.InvariantCulture), hasAssessment || hasMessage ? 60 : 150));
		if (hasAssessment) body.Add(Paragraph("Assessment  " + row.Assessment, hasMessage ? 70 : 150));
		if (hasMessage) body.Add(Paragraph("Message sent" + Environment.NewLine + row.Message, 150));
		// A working entry with nothing beneath its heading drops keepNext and takes the 150 gap
		// itself so it ends the entry like a last line.
		if (company.Length == 0 && !hasAssessment && !hasMessage && !archive) { heading.Element(W + "pPr").Element(W + "keepNext").Remove(); heading.Element(W + "pPr").Element(W + "spacing").SetAttributeValue(W + "after", 150); }
	}
	static XElement Paragraph(string text, int after) { return new XElement(W + "p", new XElement(W + "pPr", new XElement(W + "spacing", new XAttribute(W + "after", after))), Run(text)); }
	static XElement Run(string text, bool bold = false, string color = null, bool underline = false) {
		var run = new XElement(W + "r", new XElement(W + "rPr", bold ? new XElement(W + "b") : null, color == null ? null : Property("color", color), underline ? Property("u", "single") : null));
		// Invalid XML characters are removed first, then "\r\n" and lone "\r" become "\n";
		// "a\r\nb" yields text "a", a br, and text "b".
		string[] lines = Clean(text).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
		// xml:space="preserve" keeps leading and trailing spaces such as the "   ·   " separators.
		for (int i = 0; i < lines.Length; i++) { if (i > 0) run.Add(new XElement(W + "br")); run.Add(new XElement(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), lines[i])); }
		return run;
	}
	/// <summary>
	/// Keeps surrogate pairs intact and drops any single character XmlConvert rejects, including
	/// control characters and unpaired surrogates, so document.xml stays well formed.
	/// </summary>
	static string Clean(string value) {
		StringBuilder result = new StringBuilder();
		for (int index = 0; index < value.Length; index++) {
			if (char.IsSurrogatePair(value, index)) result.Append(value[index]).Append(value[++index]);
			else if (XmlConvert.IsXmlChar(value[index])) result.Append(value[index]);
		}
		return result.ToString();
	}
	/// <summary>
	/// Sets the default run font and size (sz is in half-points, so 21 is 10.5 points) and a bold
	/// Title paragraph style with keepNext.
	/// </summary>
	static XElement Styles() {
		return new XElement(W + "styles", new XAttribute(XNamespace.Xmlns + "w", W), new XElement(W + "docDefaults", new XElement(W + "rPrDefault", new XElement(W + "rPr",
			new XElement(W + "rFonts", new XAttribute(W + "ascii", "Segoe UI"), new XAttribute(W + "hAnsi", "Segoe UI")), Property("sz", "21"), Property("szCs", "21")))), new XElement(W + "style", new XAttribute(W + "type", "paragraph"), new XAttribute(W + "styleId", "Title"),
			Property("name", "Title"), new XElement(W + "pPr", new XElement(W + "keepNext"), new XElement(W + "spacing", new XAttribute(W + "after", 140))),
			new XElement(W + "rPr", new XElement(W + "b"), Property("color", "000000"), Property("sz", "34"))));
	}
	static XElement Property(string name, string value) { return new XElement(W + name, new XAttribute(W + "val", value)); }
	/// <summary>
	/// Relationship types are built from the relationships namespace, e.g.
	/// ".../relationships/hyperlink".
	/// </summary>
	static XElement Relationship(string id, string type, string target) { return new XElement(Rel + "Relationship", new XAttribute("Id", id), new XAttribute("Type", R.NamespaceName + "/" + type), new XAttribute("Target", target)); }
	static XElement ContentType(string name, string field, string value, string type) { return new XElement(Types + name, new XAttribute(field, value), new XAttribute("ContentType", type)); }
	/// <summary>
	/// Each part is written as one compressed zip entry containing the serialized XML.
	/// </summary>
	static void Part(ZipArchive zip, string path, XElement content) { using (var stream = zip.CreateEntry(path, CompressionLevel.Optimal).Open()) content.Save(stream); }
}
