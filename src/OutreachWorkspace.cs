/*
 * Holds the state of one outreach review in a plain property bag, and checks prompt or context
 * text for common mistakes. Check returns warning sentences, which Show merges and displays in a
 * message box.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using OutNet.UI;

/// <summary>
/// Mutable holder with no validation; each property is independent and may be null.
/// </summary>
public sealed class OutreachWorkspace
{
    public string ContactKey { get; set; }
    public bool Guided { get; set; }
    public string Prompt { get; set; }
    public string Draft { get; set; }
    public string Analysis { get; set; }
    public string AnalysisDisplay { get; set; }
    public string Assessment { get; set; }
    public string Source { get; set; }
}

static class PromptSuggestions
{
    // Detect common mistakes without trying to "improve" or infer sales intent.
    static readonly Regex EmptyLabel = new Regex(
        @"^[ \t]*(?:[-*][ \t]+)?(?:Reason for reaching out|Additional evidence or instructions|Goal|Evidence|Context|Audience|Company|Role|Signature):[ \t]*\r?$",
        RegexOptions.IgnoreCase | RegexOptions.Multiline);
    /// <summary>
    /// Matches a word of two or more letters followed directly by the same word, ignoring case, so
    /// "the The" is caught but "a a" is not.
    /// </summary>
    static readonly Regex RepeatedWord = new Regex(
        @"\b(?<word>[a-z]{2,})[ \t]+\k<word>\b", RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches single-braced names that start with a letter and are up to 40 characters long; the
    /// lookarounds skip doubled braces such as {{Name}}.
    /// </summary>
    static readonly Regex Placeholder = new Regex(
        @"(?<!\{)\{([A-Za-z][A-Za-z0-9_ ]{0,39})\}(?!\})");

    internal static string[] Check(string text, bool template)
    {
        var warnings = new System.Collections.Generic.List<string>();
        text = text ?? "";
        // Null, empty and whitespace-only text yield no warnings.
        if (string.IsNullOrWhiteSpace(text)) return warnings.ToArray();
        if (EmptyLabel.IsMatch(text))
            warnings.Add("A label is empty. Add a detail if it helps the AI, or remove the label.");
        var duplicate = RepeatedWord.Match(text);
        // Only the first repeat is reported.
        if (duplicate.Success) warnings.Add("Check the repeated wording “" + duplicate.Value + "”.");
        foreach (Match match in Placeholder.Matches(text))
        {
            string name = match.Groups[1].Value;
            if (!template || (name != "Name" && name != "FirstName" &&
                name != "LastName" && name != "ProfileUrl"))
            {
                // In template mode only names outside the four substituted ones trigger a warning;
                // in context mode every placeholder does. The loop stops after the first warning.
                warnings.Add("Check “" + match.Value + "”. " + (template
                    ? "OutNet only substitutes {Name}, {FirstName}, {LastName}, and {ProfileUrl}."
                    : "Context is sent as entered, including placeholders."));
                break;
            }
        }
        if (Regex.IsMatch(text, @"(?i)\b(tbd|todo|insert here|fill in here)\b"))
            warnings.Add("Replace any unfinished notes with the detail you want the AI to use.");
        var seenLinks = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match link in Regex.Matches(text, @"https://[^\s<>""\]]+", RegexOptions.IgnoreCase))
        {
            // Trailing punctuation is trimmed before the address is normalised, and addresses that
            // ProfileAddress maps to null are ignored; the first repeat ends the scan.
            string address = ConnectionImport.ProfileAddress(link.Value.TrimEnd('.', ',', ')', ';'));
            if (address != null && !seenLinks.Add(address))
            {
                warnings.Add("The same LinkedIn profile link appears more than once. One copy is usually enough.");
                break;
            }
        }
        return warnings.ToArray();
    }

    internal static void Show(IWin32Window owner, string template, string context = null)
    {
        var warnings = new System.Collections.Generic.List<string>(Check(template, true));
        foreach (string warning in Check(context, false))
            if (!warnings.Contains(warning)) warnings.Add(warning);
        string message = warnings.Count == 0
            ? "No common issues found. For a more focused reply, state the goal, evidence, and desired output."
            : "• " + string.Join("\r\n\r\n• ", warnings.ToArray());
        MessageBox.Show(owner, message, "Prompt suggestions", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
