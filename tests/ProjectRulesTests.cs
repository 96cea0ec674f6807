/*
 * Checks the outreach project rules through their public and private members: placeholder filling
 * in prompts, which stored template wins, ChatGPT project addresses, copy-on-write updates to
 * projects and the book, prompt slip warnings, the encrypted local store, button hint counts and
 * the guard in front of web research. Most tests call static or immutable methods directly. The
 * store and hint tests work in a temporary directory from TestData and reach private members by
 * name through Private.Call, so renaming those members breaks the tests. Both tests expect a key
 * to be stored as a file named after the key plus .bin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Xunit;

// Outreach projects and their book, prompt checks, the encrypted local store, button hints and Exa's local checks.
public class ProjectRulesTests
{
    /// <summary>
    /// Earlier default templates, kept word for word. CurrentTemplate swaps only an exact match for
    /// the current default, so any edit to these strings, even one space, stops the swap.
    /// </summary>
    const string OldFirst = "Please analyze {Name} using the exact LinkedIn profile {ProfileUrl}. Then draft a customized, professional LinkedIn message I can send directly. Follow the project's message rules.";
    const string OldNext = "Do the same analysis for {Name} using {ProfileUrl}, and draft a customized, professional LinkedIn message. Choose the next step based on the campaign goal and strength of fit.";
    /// <summary>
    /// WebsitePrompt adds this sentence when the contact has no profile link, and the test compares
    /// against it literally.
    /// </summary>
    const string NoLinkWarning = "Use the supplied details and avoid matching by name alone.";
    /// <summary>
    /// Ann's link has no www and carries a query string, and ResolvePrompt is expected to give the
    /// canonical form without either.
    /// </summary>
    static readonly LinkedInConnection Ann = new LinkedInConnection { FirstName = "Ann", LastName = "Lee", ProfileUrl = "https://linkedin.com/in/ann?trk=1" };

    [Fact]
    public void PromptTemplatesFillTheFourPlaceholdersAndTheWebsitePromptWarnsWithoutAProfileLink()
    {
        // Only {Name}, {FirstName}, {LastName} and {ProfileUrl} are replaced, and case matters, so
        // {Company} and lowercase {name} stay as written. {Name} is the first and last name joined
        // by one space.
        Assert.Equal("Ann Lee|Ann|Lee|https://www.linkedin.com/in/ann|{Company}|{name}", OutreachProject.ResolvePrompt("{Name}|{FirstName}|{LastName}|{ProfileUrl}|{Company}|{name}", Ann));
        // A link on a host other than LinkedIn is not put into the prompt; the placeholder becomes
        // a fixed "unavailable" notice instead.
        Assert.Equal("Hi Ann at (profile link unavailable)", OutreachProject.ResolvePrompt("Hi {FirstName} at {ProfileUrl}", new LinkedInConnection { FirstName = "Ann", ProfileUrl = "https://example.com/in/ann" }));
        // A null template gives an empty string, not null.
        Assert.Equal("", OutreachProject.ResolvePrompt(null, Ann));

        // The warning depends only on the profile link. Ann has one, so nothing is added; a
        // contact with just a first name gets the warning.
        Assert.DoesNotContain(NoLinkWarning, OutreachProject.WebsitePrompt("Assess {Name}", Ann, "", null));
        Assert.Contains(NoLinkWarning, OutreachProject.WebsitePrompt("Assess {Name}", new LinkedInConnection { FirstName = "Ann" }, "", null));
    }

    [Fact]
    public void OnlyBlankOrUntouchedOldTemplatesBecomeTheDefaultsAndAProjectsSettingsComeFirst()
    {
        // An untouched old first template becomes FirstContactPrompt and the old follow-up becomes
        // NextContactPrompt. Whitespace alone also takes the default for the kind the flag
        // selects.
        Assert.Equal(OutreachProject.FirstContactPrompt, OutreachProject.CurrentTemplate(OldFirst, false));
        Assert.Equal(OutreachProject.NextContactPrompt, OutreachProject.CurrentTemplate(OldNext, true));
        Assert.Equal(OutreachProject.NextContactPrompt, OutreachProject.CurrentTemplate(" ", true));
        // An old template upgrades only for its own kind: OldFirst passed as a follow-up is kept.
        // OldNext with a trailing space no longer matches exactly and is returned as given.
        Assert.Equal(OldFirst, OutreachProject.CurrentTemplate(OldFirst, true));
        Assert.Equal(OldNext + " ", OutreachProject.CurrentTemplate(OldNext + " ", true));

        // The setup is only a fallback and is used only where no project is given.
        OutreachSetup setup = new OutreachSetup { Prompt = "Setup {Name}", Rules = "Setup rules" };
        // The project's settings win over the setup. Its old first prompt still upgrades, its own
        // follow-up is kept, and its rules are built from the sales profile.
        ContactPromptSettings chosen = new ContactPromptSettings(new OutreachProject { FirstPrompt = OldFirst, NextPrompt = "Next {Name}", Rules = " Be brief ", ReferenceNotes = "Notes",
            SalesProfile = new SalesProfile { Sender = " Sam ", Goal = "A call", Company = " " } }, setup);
        // Rules join the trimmed Sender and Goal lines and the trimmed extra rules, separated by
        // blank lines. The blank Company produces no line at all, and the setup's rules are
        // ignored.
        Assert.Equal(new[] { OutreachProject.FirstContactPrompt, "Next {Name}", "Sender: Sam\n\nOutreach goal: A call\n\nAdditional message rules: Be brief", "Notes" }, new[] { chosen.First, chosen.FollowUp, chosen.Rules, chosen.ReferenceNotes });
        // Choose takes a supplied text even when it is empty: "" overrides the stored follow-up,
        // while null, as shown below, falls back to the stored template.
        Assert.Equal("", chosen.Choose(true, ""));

        // With no project, the setup supplies the first prompt and the rules. The follow-up falls
        // back to NextContactPrompt, and ReferenceNotes stays null.
        ContactPromptSettings fromSetup = new ContactPromptSettings(null, setup);
        Assert.Equal(new[] { "Setup {Name}", OutreachProject.NextContactPrompt, "Setup rules", null }, new[] { fromSetup.Choose(false, null), fromSetup.Choose(true, null), fromSetup.Rules, fromSetup.ReferenceNotes });
    }

    [Fact]
    public void ProjectAddressAcceptsOnlyAChatGptProjectPathOverHttps()
    {
        // Query and fragment are dropped and the path is kept, whether it ends in /project or in a
        // bare trailing slash.
        Assert.Equal("https://chatgpt.com/g/g-p-abc123-sales/project", OutreachProject.ProjectAddress("https://chatgpt.com/g/g-p-abc123-sales/project?model=x#top"));
        Assert.Equal("https://chatgpt.com/g/g-p-abc/", OutreachProject.ProjectAddress("https://chatgpt.com/g/g-p-abc/"));
        // Each refused form breaks one rule: plain http, another host, an explicit port, user
        // info, an id without g-p-, a deeper path, an underscore in the id, and null. Each one
        // gives null rather than throwing.
        foreach (string refused in new[] { "http://chatgpt.com/g/g-p-a", "https://chat.openai.com/g/g-p-a", "https://chatgpt.com:8443/g/g-p-a",
            "https://me@chatgpt.com/g/g-p-a", "https://chatgpt.com/g/g-a", "https://chatgpt.com/g/g-p-a/project/files", "https://chatgpt.com/g/g-p-a_b", null })
            Assert.Null(OutreachProject.ProjectAddress(refused));
    }

    [Fact]
    public void ProjectAndBookCopiesAddTurnsChatsAndProjectsWithoutChangingTheOriginal()
    {
        // Each With... call returns a new project, so project, answered and twoChats are checked
        // after the later calls to prove that none of them changed.
        OutreachProject project = new OutreachProject { Name = "Sales" };
        OutreachTurn first = new OutreachTurn { Summary = "1" }, second = new OutreachTurn { Summary = "2" };
        // WithNewChat opens an empty chat and makes it current (ChatIndex 1). The second turn
        // therefore lands there, and each chat ends up with exactly one turn.
        OutreachProject answered = project.WithTurn(first), twoChats = answered.WithNewChat(), latest = twoChats.WithTurn(second);
        Assert.Empty(project.Chat.Turns);
        Assert.Equal(new[] { 1, 0 }, new[] { answered.Chats.Count, twoChats.Chat.Turns.Count });
        Assert.Equal(1, twoChats.ChatIndex);
        Assert.Equal(new[] { first, second }, latest.Chats.Select(chat => chat.Turns.Single()));

        OutreachProjectBook empty = new OutreachProjectBook(), book = empty.WithProject(latest);
        Assert.Empty(empty.Projects);
        Assert.Null(empty.SelectedProject);
        // Edit keeps the Id, and WithProject matches on that Id. The arguments after the name are
        // not checked here.
        OutreachProject renamed = latest.Edit("Renamed", null, "", "a", "b", 0, null, null);
        Assert.Equal(latest.Id, renamed.Id);
        Assert.Equal("Sales", latest.Name);
        OutreachProject other = new OutreachProject { Name = "Other" };
        // Adding renamed again replaces its entry in place instead of duplicating it, so the order
        // stays Renamed then Other. The selection follows the project added last.
        OutreachProjectBook edited = book.WithProject(renamed).WithProject(other).WithProject(renamed);
        Assert.Equal(new[] { "Renamed", "Other" }, edited.Projects.Select(item => item.Name));
        Assert.Equal("Renamed", edited.SelectedProject.Name);
        Assert.Null(edited.WithoutSelection().SelectedProject);

        // The analysis goes only into the new book; the book it came from still has none.
        OutreachProjectBook analysed = edited.WithGeneralAnalysis(first);
        Assert.Equal(new[] { 0, 1 }, new[] { edited.GeneralAnalyses.Count, analysed.GeneralAnalyses.Count });
    }

    [Fact]
    public void PromptSuggestionsFlagEachKindOfSlipOnceAndLeaveOrdinaryText()
    {
        // Each kind of slip gives one message in a fixed order, however often it occurs: the empty
        // Goal label, the doubled word, the unknown placeholders (only {Company} is named, though
        // {Title} is also present), the TBD note, and one profile written two ways that differ
        // only by www and a trailing slash.
        Assert.Equal(new[] {
            "A label is empty. Add a detail if it helps the AI, or remove the label.",
            "Check the repeated wording “the the”.",
            "Check “{Company}”. OutNet only substitutes {Name}, {FirstName}, {LastName}, and {ProfileUrl}.",
            "Replace any unfinished notes with the detail you want the AI to use.",
            "The same LinkedIn profile link appears more than once. One copy is usually enough."
        }, PromptSuggestions.Check("- Goal: \r\nTell {Name} about the the offer at {Company} or {Title}. TBD (https://www.linkedin.com/in/ann), see https://linkedin.com/in/ann/.", true));
        // With the flag off, even a known placeholder is flagged, because that text is sent
        // without substitution.
        Assert.Equal(new[] { "Check “{Name}”. Context is sent as entered, including placeholders." }, PromptSuggestions.Check("Hi {Name}", false));

        Assert.Empty(PromptSuggestions.Check("Goal: growth\nSay a a thing to {{Company}} and {Name}. Today's todos. https://www.linkedin.com/in/ann https://www.linkedin.com/in/bob https://example.com/x https://example.com/x", true));
        Assert.Empty(PromptSuggestions.Check(null, false));
    }

    [Fact]
    public void LocalAccountsReadsBackASavedValueReturnsNullWhenMissingAndRefusesADamagedFile()
    {
        using (TestData data = new TestData())
        {
            // The subdirectory does not exist yet, and reading a key that was never saved gives
            // null rather than throwing.
            LocalAccounts store = new LocalAccounts(Path.Combine(data.Directory, "new"));
            Assert.Null(store.Read<OutreachProjectBook>(OutreachProjectBook.StorageKey));
            OutreachProject project = new OutreachProject { Name = "Sales" }.WithTurn(new OutreachTurn { Draft = "Hi Ann" });
            store.Save(OutreachProjectBook.StorageKey, new OutreachProjectBook().WithProject(project));
            // A second save of the same key overwrites the file rather than failing.
            store.Save(OutreachProjectBook.StorageKey, new OutreachProjectBook().WithProject(project));
            // The project name must not appear in the raw file, which shows the contents are not
            // stored as plain JSON.
            Assert.DoesNotContain("Sales", File.ReadAllText(Path.Combine(data.Directory, "new", "outreach-projects.bin")));
            // A new LocalAccounts on the same directory reads the data back, so the value lives on
            // disk and not in the instance.
            OutreachProjectBook read = new LocalAccounts(Path.Combine(data.Directory, "new")).Read<OutreachProjectBook>(OutreachProjectBook.StorageKey);
            Assert.Equal("Sales Hi Ann", read.SelectedProject.Name + " " + read.SelectedProject.Chat.Turns.Single().Draft);

            // Plain JSON written over the file cannot be decrypted, so Read throws a
            // CryptographicException instead of returning null.
            File.WriteAllText(Path.Combine(data.Directory, "new", "outreach-projects.bin"), "{\"Projects\":[]}");
            Assert.ThrowsAny<CryptographicException>(() => store.Read<OutreachProjectBook>(OutreachProjectBook.StorageKey));
            // Forget deletes the key, so afterwards the key reads as missing again.
            store.Forget(OutreachProjectBook.StorageKey);
            Assert.Null(store.Read<OutreachProjectBook>(OutreachProjectBook.StorageKey));
        }
    }

    [Fact]
    public void AButtonHintStopsAfterThreeShowingsAcrossRunsAndADamagedCountStartsAgain()
    {
        using (TestData data = new TestData())
        {
            // CanShow and RecordDisplay are private, so they are reached by name through
            // reflection.
            Func<ButtonHints, string, bool> canShow = (hints, action) => (bool)Private.Call(hints, "CanShow", action);
            using (ButtonHints hints = new ButtonHints(data.Directory))
            {
                // Three showings are allowed and the fourth is refused. Counts are kept per
                // action, so Help is still allowed.
                for (int shown = 0; shown < 3; shown++) { Assert.True(canShow(hints, "Outreach")); Private.Call(hints, "RecordDisplay", "Outreach"); }
                Assert.False(canShow(hints, "Outreach"));
                Assert.True(canShow(hints, "Help"));
            }
            // A new instance reads the saved count, so the limit holds across runs.
            using (ButtonHints again = new ButtonHints(data.Directory)) Assert.False(canShow(again, "Outreach"));

            // A count of -5 written straight to the hint file is treated as damaged: one
            // RecordDisplay stores 1, not -4.
            new LocalAccounts(data.Directory).Save("button-hints", new Dictionary<string, int> { { "Outreach", -5 } });
            using (ButtonHints negative = new ButtonHints(data.Directory)) Private.Call(negative, "RecordDisplay", "Outreach");
            Assert.Equal(1, new LocalAccounts(data.Directory).Read<Dictionary<string, int>>("button-hints")["Outreach"]);

            // A file that cannot be decrypted gives a fresh count instead of an error.
            File.WriteAllText(Path.Combine(data.Directory, "button-hints.bin"), "damaged");
            using (ButtonHints fresh = new ButtonHints(data.Directory)) Assert.True(canShow(fresh, "Outreach"));
        }
    }

    [Fact]
    public void WebResearchNeedsANameOrAProfileLinkBeforeAnySearch()
    {
        // There is no name, and the link is not a LinkedIn one, so Find refuses. GetResult unwraps
        // the task, which lets ThrowsAny see the SignInException itself.
        LinkedInConnection nobody = new LinkedInConnection { ProfileUrl = "https://example.com/in/ann" };
        Assert.Equal("Add a contact name or LinkedIn profile before running web research.",
            Assert.ThrowsAny<SignInException>(() => ProspectWebResearch.Find("key", nobody, CancellationToken.None).GetAwaiter().GetResult()).Message);
    }
}
