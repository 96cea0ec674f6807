/*
 * Represents one connection row from an exported contact list and merges fallback company and role
 * details into it. FillMissingDetails keeps existing values and fills only gaps, returning a copy
 * when anything changes. WithAssessmentDetails pulls those details out of stored assessment text,
 * but only when the assessment's selected profile matches this one. Detail filters out
 * placeholders, and DraftContext turns the result into lines for a message draft.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public sealed class LinkedInConnection
{
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Company { get; set; }
    public string Position { get; set; }
    public string ConnectedOn { get; set; }
    public string ProfileUrl { get; set; }
    public int? ExportOrder { get; set; }
    public bool UsesDocumentOrder { get; set; }
    public bool Prospect { get; set; } // Saved with Add prospect; an import keeps it unless it holds the same profile.
    /// <summary>
    /// Trimming handles a missing first or last name; when both are missing, Name is empty.
    /// </summary>
    internal string Name { get { return (FirstName + " " + LastName).Trim(); } }

    internal LinkedInConnection FillMissingDetails(string company, string position, string connectedOn = null)
    {
        // Local extension data is only a fallback; this file remains authoritative when it has values
        string updatedCompany = Detail(Company) ?? Detail(company);
        string updatedPosition = Detail(Position) ?? Detail(position);
        // The connection date is not filtered by Detail. A non-blank own value wins, then the
        // argument, and a null argument keeps the current value.
        string updatedConnectedOn = !string.IsNullOrWhiteSpace(ConnectedOn)
            ? ConnectedOn : connectedOn ?? ConnectedOn;
        // When nothing changes, the same instance is returned. Otherwise a shallow copy takes the
        // new values and the original is left untouched. For example, Position "Unknown" with
        // argument "Engineer" makes Detail(Position) null, so a copy with "Engineer" is returned.
        if (updatedCompany == Detail(Company) && updatedPosition == Detail(Position)
            && updatedConnectedOn == ConnectedOn)
            return this;
        var profile = (LinkedInConnection)MemberwiseClone();
        profile.Company = updatedCompany;
        profile.Position = updatedPosition;
        profile.ConnectedOn = updatedConnectedOn;
        return profile;
    }

    // A prior match is another local assessment, not a substitute for this LinkedIn Export
    internal LinkedInConnection WithAssessmentDetails(string assessment)
    {
        // A blank assessment leaves the connection unchanged.
        if (string.IsNullOrWhiteSpace(assessment)) return this;
        string matchedProfile = AnalysisPresentation.AssessmentField(
            assessment, "Selected LinkedIn profile");
        string currentProfile = ConnectionImport.ProfileAddress(ProfileUrl);
        // If the assessment names a profile, that profile must normalize to the same address as
        // this connection's, compared without regard to case. A connection with no profile address
        // never takes details from an assessment that names one.
        if (matchedProfile.Length > 0 && (currentProfile == null
            || !string.Equals(ConnectionImport.ProfileAddress(matchedProfile), currentProfile,
                StringComparison.OrdinalIgnoreCase)))
            return this; // Never put an unshown profile's role in this recipient's draft
        // Current role is used only when Position is empty or a placeholder. Passing null keeps
        // the stored connection date.
        string position = AnalysisPresentation.AssessmentField(assessment, "Position");
        if (Detail(position) == null)
            position = AnalysisPresentation.AssessmentField(assessment, "Current role");
        return FillMissingDetails(
            AnalysisPresentation.AssessmentField(assessment, "Company"),
            position,
            null);
    }

    /// <summary>
    /// Returns the trimmed value with surrounding asterisks removed, or null for empty text, text
    /// over 180 characters, or placeholder text. For example, "**Engineer**" gives "Engineer",
    /// while "Not available." becomes NOT AVAILABLE and is rejected by the NOT prefix.
    /// </summary>
    private static string Detail(string value)
    {
        string detail = (value ?? "").Trim().Trim(new[] { '*' }).Trim();
        string comparable = detail.TrimEnd('.').ToUpperInvariant();
        return detail.Length != 0 && detail.Length <= 180 && comparable != "-" && comparable != "—"
            && comparable != "N/A" && comparable != "NA" && comparable != "NONE"
            && comparable != "UNAVAILABLE" && !comparable.StartsWith("UNKNOWN", StringComparison.Ordinal)
            && !comparable.StartsWith("NOT ", StringComparison.Ordinal) ? detail : null;
    }

    internal string DraftContext(string instruction = null)
    {
        // The contact and selected profile identify this entry even when their names are anonymized
        var values = new List<string>();
        instruction = instruction ?? "";
        // Name and profile are left out when the instruction already contains them (ignoring
        // case), so they are not repeated. Role and company are added whenever they are non-blank.
        if (Name.Length > 0 && instruction.IndexOf(Name, StringComparison.OrdinalIgnoreCase) < 0)
            values.Add("Contact: " + Name);
        string profile = ConnectionImport.ProfileAddress(ProfileUrl);
        if (profile != null && instruction.IndexOf(profile, StringComparison.OrdinalIgnoreCase) < 0)
            values.Add("LinkedIn profile: " + profile);
        if (!string.IsNullOrWhiteSpace(Position)) values.Add("Role: " + Position);
        if (!string.IsNullOrWhiteSpace(Company)) values.Add("Company: " + Company);
        return string.Join(Environment.NewLine, values);
    }
}
