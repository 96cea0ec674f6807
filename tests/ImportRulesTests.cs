/*
 * Tests ConnectionImport on its two inputs, LinkedIn connection CSV exports (plain or zipped) and
 * .docx Word files, and on its ProfileAddress normalizer and Filter search. Helpers write each
 * input to a fresh file under the TestData directory and build the Word package by hand from XML
 * strings. Refusal turns an expected InvalidDataException into its message, so tests compare the
 * exact text the user sees. Each reading test goes through ConnectionImport.Read and checks names,
 * order, normalized fields or the refusal message.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

public class ImportRulesTests
{
    /// <summary>
    /// Column row of a connections export; tests put it before their data rows, and each row's
    /// seven fields line up with these seven columns.
    /// </summary>
    const string Header = "First Name,Last Name,URL,Email Address,Company,Position,Connected On\n";
    /// <summary>
    /// Namespace URIs of WordprocessingML (prefix w) and Open XML relationships (prefix r); Docx
    /// declares both on the root, and Link builds the hyperlink relationship type from R.
    /// </summary>
    const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main", R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    static string Save(TestData data, string name, byte[] bytes) { string path = Path.Combine(data.Directory, name); File.WriteAllBytes(path, bytes); return path; }
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so every call gets its own file;
    /// Encoding.UTF8.GetBytes adds no byte-order mark.
    /// </summary>
    static string Csv(TestData data, string text) { return Save(data, Guid.NewGuid().ToString("N") + ".csv", Encoding.UTF8.GetBytes(text)); }
    /// <summary>
    /// Assert.Throws demands exactly InvalidDataException, so a normal return or any other
    /// exception type fails the test.
    /// </summary>
    static string Refusal(string path) { return Assert.Throws<InvalidDataException>(() => ConnectionImport.Read(path)).Message; }
    static string[] Names(LinkedInConnection[] rows) { return rows.Select(row => row.Name).ToArray(); }

    // A .docx holding only word/document.xml and its relationships part.
    static string Docx(TestData data, string document, string relationships = "")
    {
        string path = Path.Combine(data.Directory, Guid.NewGuid().ToString("N") + ".docx");
        // The zip's central directory is written when the archive is disposed, so the path is
        // returned only after the using block ends.
        using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            // Fragments may use the w: and r: prefixes without declaring them, because the root
            // element declares both.
            Part(zip, "word/document.xml", "<w:document xmlns:w='" + W + "' xmlns:r='" + R + "'>" + document + "</w:document>");
            Part(zip, "word/_rels/document.xml.rels", "<Relationships xmlns='http://schemas.openxmlformats.org/package/2006/relationships'>" + relationships + "</Relationships>");
        }
        return path;
    }
    /// <summary>
    /// Disposing the writer closes the entry before the next one is created, which Create mode
    /// needs because it writes one entry at a time.
    /// </summary>
    static void Part(ZipArchive zip, string name, string text) { using (StreamWriter writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(text); }
    /// <summary>
    /// Each argument becomes one paragraph, e.g. Body("a", "b") gives
    /// &lt;w:body&gt;&lt;w:p&gt;a&lt;/w:p&gt;&lt;w:p&gt;b&lt;/w:p&gt;&lt;/w:body&gt;.
    /// </summary>
    static string Body(params string[] paragraphs) { return "<w:body>" + string.Concat(paragraphs.Select(inner => "<w:p>" + inner + "</w:p>")) + "</w:body>"; }
    /// <summary>
    /// xml:space='preserve' keeps leading spaces such as in " 2 May 2024"; the text goes in
    /// unescaped, so it must hold no &lt; or &amp;.
    /// </summary>
    static string Run(string text) { return "<w:r><w:t xml:space='preserve'>" + text + "</w:t></w:r>"; }
    static string Link(string id, string target, bool external = true)
    {
        // external false drops TargetMode='External'; the Word test expects such an internal link
        // (Wu Dale) to be ignored.
        return "<Relationship Id='" + id + "' Type='" + R + "/hyperlink' Target='" + target + "'" + (external ? " TargetMode='External'" : "") + "/>";
    }

    [Fact]
    public void LinkedInExportKeepsQuotedCommasDropsRepeatedProfilesAndNamelessRowsAndSortsByNameIgnoringCase()
    {
        using (TestData data = new TestData())
        {
            // A notes block with a quoted line and a blank line comes before the header, so the
            // reader must find the header rather than take line one.
            LinkedInConnection[] rows = ConnectionImport.Read(Csv(data, "Notes:\n\"When exporting your connection data, some email addresses may be missing.\"\n\n" + Header +
                "Zoe,Hart,https://www.linkedin.com/in/zoe/,,\"Acme, Inc.\",\"Head of\nSales\",02 May 2024\n" +
                ",,https://www.linkedin.com/in/nobody,,Nil,None,02 May 2024\n" +
                "ann,Lee,https://uk.linkedin.com/in/ann?trk=x,,Beta,CEO,01 May 2024\n" +
                "Ann,Lee,https://www.linkedin.com/in/ANN/,,Copy,CEO,01 May 2024\n" +
                "Bob,Kim,,,Gamma,VP,03 May 2024\n" +
                "Bob,Kim,,,Gamma,VP,03 May 2024\n"));

            // Traced: the nameless row is dropped; the ANN/ row repeats ann's profile when
            // compared ignoring case, so only the first is kept; both Bob rows have no URL and
            // stay. Sorting ignores case, so "ann" comes before "Bob".
            Assert.Equal(new[] { "ann Lee", "Bob Kim", "Bob Kim", "Zoe Hart" }, Names(rows));
            // "Beta" rather than "Copy" shows that the first row of a repeated profile wins.
            Assert.Equal("Beta", rows[0].Company);
            // Zero-based positions among data rows counted before dropping: Zoe 0, nameless 1, ann
            // 2, repeat 3, Bobs 4 and 5; the equal Bob names keep export order.
            Assert.Equal(new[] { 2, 4, 5, 0 }, rows.Select(row => row.ExportOrder.Value).ToArray());
            LinkedInConnection zoe = rows[3];
            // The quoted line break in the position becomes a space, and the profile URL loses its
            // trailing slash.
            Assert.Equal(new[] { "Acme, Inc.", "Head of Sales", "02 May 2024", "https://www.linkedin.com/in/zoe" }, new[] { zoe.Company, zoe.Position, zoe.ConnectedOn, zoe.ProfileUrl });
        }
    }

    [Fact]
    public void ZipWithConnectionsCsvInsideAFolderIsRead()
    {
        using (TestData data = new TestData())
        {
            string path = Path.Combine(data.Directory, "Basic_LinkedInDataExport.zip");
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // Another CSV comes first in the archive, so Read has to find the entry named
                // Connections.csv, even inside a folder.
                Part(zip, "Export/Messages.csv", "FROM,TO\n");
                Part(zip, "Export/Connections.csv", Header + "Ann,Lee,https://www.linkedin.com/in/ann,,Beta,CEO,01 May 2024\n");
            }
            Assert.Equal("https://www.linkedin.com/in/ann", ConnectionImport.Read(path).Single().ProfileUrl);
        }
    }

    [Fact]
    public void BrokenCsvExportsAreRefusedWithTheLineOrTheReason()
    {
        using (TestData data = new TestData())
        {
            // The header has three columns and line three, counting the header as line one, has
            // four fields.
            Assert.Equal("The CSV could not be read near line 3. Try the original Connections.csv from LinkedIn.",
                Refusal(Csv(data, "First Name,Last Name,URL\nAnn,Lee,https://www.linkedin.com/in/ann\nBob,Kim,https://www.linkedin.com/in/bob,extra\n")));
            // The only row has no name, so once it is dropped nothing is left and Read refuses.
            Assert.Equal("This export has no connections to import.", Refusal(Csv(data, Header + ",,https://www.linkedin.com/in/x,,Acme,CTO,01 May 2024\n")));
            // Invalid UTF-8 in the parser's first read buffer and past it.
            string rows = string.Concat(Enumerable.Range(0, 200).Select(i => "Ann" + i + ",Lee,,,Acme,CTO,01 May 2024\n"));
            // 0xC3 opens a two-byte UTF-8 sequence but 0x28 is not a continuation byte, so the
            // tail is invalid; the same message is expected early or late.
            foreach (string text in new[] { Header + "Ann,Lee,,,Acme,CTO,01 May 2024\n", Header + rows })
                Assert.Equal("The CSV text could not be read. Try the original Connections.csv from LinkedIn.",
                    Refusal(Save(data, "bad.csv", Encoding.UTF8.GetBytes(text).Concat(new byte[] { 0xC3, 0x28, 0x0A }).ToArray())));
        }
    }

    [Fact]
    public void ProfileAddressNormalizesLinkedInProfilesAndRejectsEverythingElse()
    {
        Assert.Equal("https://www.linkedin.com/in/ann", ConnectionImport.ProfileAddress("https://www.linkedin.com/in/ann/"));
        Assert.Equal("https://www.linkedin.com/in/ann", ConnectionImport.ProfileAddress("https://www.linkedin.com/in/ann?trk=public_profile#top"));
        // A country subdomain becomes www, and /pub/ paths keep all their segments.
        Assert.Equal("https://www.linkedin.com/pub/ann-lee/1/2/3", ConnectionImport.ProfileAddress("https://de.linkedin.com/pub/ann-lee/1/2/3/"));
        Assert.Equal("https://www.linkedin.com/in/ann", ConnectionImport.ProfileAddress("https://linkedin.com/in/ann"));
        // Refused in turn: http, a host that only ends in linkedin.com, a port, user info, /in/
        // with no name, a company page, no scheme, and null.
        foreach (string other in new[] { "http://www.linkedin.com/in/ann", "https://notlinkedin.com/in/ann", "https://www.linkedin.com:8443/in/ann",
            "https://me@www.linkedin.com/in/ann", "https://www.linkedin.com/in/", "https://www.linkedin.com/company/acme", "linkedin.com/in/ann", null })
            Assert.Null(ConnectionImport.ProfileAddress(other));
    }

    [Fact]
    public void FilterMatchesEveryWordIgnoringCaseAndAccentsAcrossNameCompanyAndPosition()
    {
        LinkedInConnection[] rows = {
            new LinkedInConnection { FirstName = "José", LastName = "Ruiz", Company = "Acme", Position = "CTO" },
            new LinkedInConnection { FirstName = "Jose", LastName = "Diaz", Company = "Beta", Position = "CEO" },
            new LinkedInConnection { FirstName = "Ann", LastName = "Lee", Company = "ACME", Position = "Sales" } };
        // The row => row selector maps each item to the connection searched; output keeps input
        // order.
        Func<string, string[]> filter = search => Names(ConnectionImport.Filter(rows, search, row => row).ToArray());
        // The double space adds no empty word; "jose" matches José through accent folding, and
        // "acme" rules out Jose Diaz at Beta.
        Assert.Equal(new[] { "José Ruiz" }, filter("jose  acme"));
        Assert.Equal(new[] { "José Ruiz", "Jose Diaz" }, filter("JOSÉ"));
        // Words may match different fields: ACME is Ann's company and Sales her position; José
        // Ruiz has no "sales".
        Assert.Equal(new[] { "Ann Lee" }, filter("acme sales"));
        // Whitespace alone gives no words, so all three rows pass.
        Assert.Equal(3, filter(" \t").Length);
    }

    [Fact]
    public void WordListReadsHyperlinksAndBothFieldFormsWithTheirDatesAndRolesInDocumentOrder()
    {
        using (TestData data = new TestData())
        {
            // Zed is found by a relationship hyperlink, Yan by a simple HYPERLINK field with a
            // quoted URL, and Xia by a begin/separate/end field with an unquoted URL followed by
            // date and role paragraphs; then a repeat of Zed, an internal link for Wu, and Vic
            // with a numeric date.
            string path = Docx(data, Body(
                "<w:hyperlink r:id='z'>" + Run("Zed Ames") + "</w:hyperlink>" + Run(" 2 May 2024"),
                Run("Founder at Acme"),
                "<w:fldSimple w:instr=' HYPERLINK \"https://www.linkedin.com/in/yan\" '>" + Run("Yan Bell") + "</w:fldSimple>" + Run(" added 2024-05-03"),
                "<w:r><w:fldChar w:fldCharType='begin'/></w:r><w:r><w:instrText>HYPERLINK https://uk.linkedin.com/in/xia/?trk=1</w:instrText></w:r>" +
                    "<w:r><w:fldChar w:fldCharType='separate'/></w:r>" + Run("Xia Chen") + "<w:r><w:fldChar w:fldCharType='end'/></w:r>",
                Run("Connected on: May 4, 2024"),
                Run("CTO at Beta"),
                "<w:hyperlink r:id='z'>" + Run("Zed Ames") + "</w:hyperlink>",
                "<w:hyperlink r:id='in'>" + Run("Wu Dale") + "</w:hyperlink>",
                "<w:hyperlink r:id='v'>" + Run("Vic Eno") + "</w:hyperlink>" + Run(" 5/6/2024"),
                Run("Reviewed 7 May 2024"),
                Run("Not a role")),
                Link("z", "https://www.linkedin.com/in/zed") + Link("in", "https://www.linkedin.com/in/wu", false) + Link("v", "https://www.linkedin.com/in/vic"));

            LinkedInConnection[] rows = ConnectionImport.Read(path);
            // The second Zed is dropped as a repeat; Wu is skipped for lacking an External target.
            Assert.Equal(new[] { "Zed Ames", "Yan Bell", "Xia Chen", "Vic Eno" }, Names(rows));
            // Every date form comes back as yyyy-MM-dd; "5/6/2024" is read as May 6, and "Reviewed
            // 7 May 2024" doesn't replace it.
            Assert.Equal(new[] { "2024-05-02", "2024-05-03", "2024-05-04", "2024-05-06" }, rows.Select(row => row.ConnectedOn).ToArray());
            // Yan has no role because the next paragraph starts Xia's entry; "Not a role" isn't
            // taken for Vic.
            Assert.Equal(new[] { "Founder at Acme", "", "CTO at Beta", "" }, rows.Select(row => row.Position).ToArray());
            Assert.Equal("https://www.linkedin.com/in/xia", rows[2].ProfileUrl);
            Assert.True(rows.All(row => row.UsesDocumentOrder));
            // Unlike the CSV export, Word rows are not sorted by name: Zed stays ahead of Yan.
            Assert.Equal(rows.Select(row => row.ExportOrder).OrderBy(order => order), rows.Select(row => row.ExportOrder));
        }
    }

    [Fact]
    public void WordFilesWithoutProfileLinksABodyOrReadableXmlAreRefusedWithTheirMessages()
    {
        using (TestData data = new TestData())
        {
            // A company page is not a profile, and a name with a date but no link is not enough.
            Assert.Equal("No names with LinkedIn profile links were found in this Word document.", Refusal(Docx(data,
                Body("<w:hyperlink r:id='c'>" + Run("Acme") + "</w:hyperlink>", Run("Ann Lee 2 May 2024")), Link("c", "https://www.linkedin.com/company/acme"))));
            // An empty string gives a w:document root with no w:body.
            Assert.Equal("This file does not contain a Word document body.", Refusal(Docx(data, "")));
            // An unclosed body and paragraph make document.xml malformed XML.
            Assert.Equal("The Word document could not be read.", Refusal(Docx(data, "<w:body><w:p>")));
        }
    }
}
