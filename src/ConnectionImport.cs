/*
 * Turns a connections export into an array of LinkedInConnection records sorted by name, and
 * filters such records by search text. Read chooses the input by file extension: .docx goes to
 * WordConnectionImport, a .zip must hold exactly one Connections.csv entry, and any other path is
 * read as a CSV file. ReadCsv skips to the first row that looks like a header, maps columns by
 * name, cleans each field and profile address, and drops rows with no name or with a repeated
 * profile address. Parser and decoding errors are rethrown as InvalidDataException with a message
 * for the user.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Microsoft.VisualBasic.FileIO;

static class ConnectionImport
{
    internal const string StorageKey = "linkedin-connections";
    internal const string ExportHelp = "https://www.linkedin.com/help/linkedin/answer/a566336/exporting-connections-from-linkedin";

    /// <summary>
    /// The extension test ignores case. Both size caps are 32L &lt;&lt; 20, which is 33,554,432
    /// bytes. For a zip, the cap applies to the entry's uncompressed Length, not to the archive's
    /// size.
    /// </summary>
    internal static LinkedInConnection[] Read(string path)
    {
        if (Path.GetExtension(path).Equals(".docx", StringComparison.OrdinalIgnoreCase))
            return WordConnectionImport.Read(path);
        if (Path.GetExtension(path).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            using (var file = File.OpenRead(path))
            using (var archive = new ZipArchive(file, ZipArchiveMode.Read))
            {
                // Name is the entry's file name without its folder, so a match in any folder
                // counts, and two copies in different folders are rejected below.
                var entries = archive.Entries
                    .Where(entry => entry.Name.Equals("Connections.csv", StringComparison.OrdinalIgnoreCase))
                    .ToArray();
                if (entries.Length != 1 || entries[0].Length > 32L << 20)
                {
                    throw new InvalidDataException(
                        "Choose a LinkedIn archive containing a single Connections.csv, or import that CSV directly.");
                }
                using (var stream = entries[0].Open())
                    return ReadCsv(stream);
            }
        using (var stream = File.OpenRead(path))
        {
            if (stream.Length > 32L << 20)
                throw new InvalidDataException("The connections CSV exceeds 32 MB.");
            return ReadCsv(stream);
        }
    }

    static LinkedInConnection[] ReadCsv(Stream stream)
    {
        try
        {
            // The UTF8Encoding is built to throw on invalid bytes instead of substituting
            // characters, which is what produces the DecoderFallbackException caught below.
            using (var csv = new TextFieldParser(
                stream, new UTF8Encoding(false, true), true) {
                TextFieldType = FieldType.Delimited,
                HasFieldsEnclosedInQuotes = true,
                TrimWhiteSpace = true
            })
            {
                csv.SetDelimiters(",");
                var header = ReadHeader(csv);
                var rows = new List<LinkedInConnection>();
                var seen = new HashSet<string>(
                    StringComparer.OrdinalIgnoreCase);
                // A column missing from the header gives -1, and Field then returns empty text for
                // every row.
                int first = Find(header, "First Name");
                int last = Find(header, "Last Name");
                int company = Find(header, "Company");
                int position = Find(header, "Position");
                int connected = Find(header, "Connected On");
                int url = Find(header, "URL", "Profile URL");
                // order counts every parsed row, including rows dropped below, so ExportOrder
                // keeps each contact's position in the file after the name sort.
                int order = 0;
                while (!csv.EndOfData)
                {
                    // Read before ReadFields advances the parser, so the error names the line
                    // where the bad row starts.
                    long lineNumber = csv.LineNumber;
                    var fields = csv.ReadFields();
                    if (fields == null) break;
                    // A row with fewer fields than the header is accepted, and its missing
                    // trailing values read as empty; a row with more fields is rejected.
                    if (fields.Length > header.Length)
                        throw InvalidRow(lineNumber);
                    var contact = new LinkedInConnection {
                        FirstName = Field(fields, first),
                        LastName = Field(fields, last),
                        Company = Field(fields, company),
                        Position = Field(fields, position),
                        ConnectedOn = Field(fields, connected),
                        ProfileUrl = ProfileAddress(Field(fields, url)),
                        ExportOrder = order++
                    };
                    // For example, of two named rows with the same /in/ address, only the first is
                    // kept.
                    if (contact.Name.Length != 0
                        && (contact.ProfileUrl == null
                            || seen.Add(contact.ProfileUrl)))
                        rows.Add(contact);
                }
                if (rows.Count == 0)
                    throw new InvalidDataException(
                        "This export has no connections to import.");
                // Ties keep file order because OrderBy is a stable sort.
                return rows
                    .OrderBy(contact => contact.Name,
                        StringComparer.CurrentCultureIgnoreCase)
                    .ToArray();
            }
        }
        catch (MalformedLineException error)
        {
            throw InvalidRow(error.LineNumber);
        }
        catch (DecoderFallbackException)
        {
            throw new InvalidDataException(
                "The CSV text could not be read. Try the original " +
                "Connections.csv from LinkedIn.");
        }
    }

    /// <summary>
    /// A null separator splits on whitespace, so a blank search returns rows unchanged. Otherwise a
    /// row passes only when every term occurs in its name, company and position, ignoring case and
    /// diacritics; "jose acme" matches José at Acme Corp.
    /// </summary>
    internal static IEnumerable<T> Filter<T>(
        IEnumerable<T> rows,
        string search,
        Func<T, LinkedInConnection> contactForRow)
    {
        var terms = search.Split(
            (char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (terms.Length == 0) return rows;
        var compare = CultureInfo.CurrentCulture.CompareInfo;
        return rows.Where(row => {
            var contact = contactForRow(row);
            string fields = string.Join(
                " ", contact.Name, contact.Company, contact.Position);
            return terms.All(term => compare.IndexOf(fields, term,
                CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace)
                >= 0);
        });
    }

    /// <summary>
    /// The leading dot in the suffix test rejects hosts such as notlinkedin.com. Any rejection
    /// returns null.
    /// </summary>
    internal static string ProfileAddress(string value)
    {
        Uri address;
        if (!Uri.TryCreate(value, UriKind.Absolute, out address)
            || address.Scheme != Uri.UriSchemeHttps
            || !address.IsDefaultPort
            || !string.IsNullOrEmpty(address.UserInfo)
            || (!address.Host.Equals(
                    "linkedin.com", StringComparison.OrdinalIgnoreCase)
                && !address.Host.EndsWith(
                    ".linkedin.com", StringComparison.OrdinalIgnoreCase)))
            return null;
        string path = address.AbsolutePath.TrimEnd('/');
        if (!path.StartsWith("/in/", StringComparison.OrdinalIgnoreCase)
            && !path.StartsWith("/pub/", StringComparison.OrdinalIgnoreCase))
            return null;
        return "https://www.linkedin.com" + path;
    }

    /// <summary>
    /// Consumes rows until one names First Name, Last Name and one of URL, Profile URL or Connected
    /// On. Lines before the header are skipped, and data rows follow it.
    /// </summary>
    static string[] ReadHeader(TextFieldParser csv)
    {
        while (!csv.EndOfData)
        {
            var header = csv.ReadFields();
            if (header == null) break;
            if (Find(header, "First Name") >= 0
                && Find(header, "Last Name") >= 0
                && Find(header, "URL", "Profile URL", "Connected On") >= 0)
                return header;
        }
        throw new InvalidDataException(
            "Choose the Connections.csv file from your LinkedIn archive. " +
            "OutNet expects English column names.");
    }

    /// <summary>
    /// Returns the index of the first column whose name equals any of names, ignoring case, or -1
    /// if there is none.
    /// </summary>
    static int Find(string[] header, params string[] names)
    {
        return Array.FindIndex(header,
            column => names.Contains(column, StringComparer.OrdinalIgnoreCase));
    }

    static string Field(string[] row, int column)
    {
        if (column < 0 || column >= row.Length) return "";
        // Line breaks inside quoted multi-line fields become spaces.
        return row[column].Replace('\r', ' ').Replace('\n', ' ').Trim();
    }

    /// <summary>
    /// Returns the exception rather than throwing it, so callers write throw InvalidRow(...).
    /// </summary>
    static InvalidDataException InvalidRow(long line)
    {
        return new InvalidDataException(
            "The CSV could not be read near line " + line +
            ". Try the original Connections.csv from LinkedIn.");
    }
}
