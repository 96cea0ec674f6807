/*
 * Shows a short description tooltip under a button when the pointer rests on it, and stops showing
 * each action's hint after three displays, keeping per-action counts in a local store. The
 * constructor loads the counts and publishes the instance through Current. Attach then looks up or
 * accepts a description and wires the button's events through Register. A qualifying hover hides
 * any other hint, shows this one and records the display, while leave, press, click, visibility,
 * enablement and handle events hide or forget it. One ToolTip and one active button are shared, so
 * at most one hint is tracked at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Windows.Forms;

sealed class ButtonHints : IDisposable
{
    /// <summary>
    /// Single key under which the whole action-to-count dictionary is read and saved.
    /// </summary>
    const string StorageKey = "button-hints";
    /// <summary>
    /// Displays allowed per action: counts 0, 1 and 2 still pass CanShow, and 3 does not.
    /// </summary>
    const int ShowLimit = 3;
    /// <summary>
    /// Display time in milliseconds passed to ToolTip.Show.
    /// </summary>
    const int Duration = 4500;

    /// <summary>
    /// Built-in hint texts keyed by the button's visible label with ordinal, case-sensitive
    /// matching, so a label must match a key exactly, including any ellipsis character.
    /// </summary>
    static readonly Dictionary<string, string> Descriptions = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        { "Outreach", "Open the contact queue, AI analysis, assessment, and editable message draft." },
        { "AI tools", "Choose a provider to open its web chat and see connection instructions." },
        { "LinkedIn", "Open LinkedIn to review profiles and send messages yourself." },
        { "Settings", "Change appearance, AI defaults, Word output, and browser preferences." },
        { "Help", "Open the OutNet sales guide and support information." },
        { "About", "See the OutNet version, legal notice, and third-party license." },
        { "License", "Check your expiry, request a license, or apply a product key." },

        { "Import", "Import a LinkedIn export or Word contact list, or watch a Word file for updates." },
        { "Status", "Apply a queue status to two or more checked rows." },
        { "Prospects", "Find people on LinkedIn or add a profile to the queue." },
        { "Word", "Export an outreach report or manage the Word review and archive files." },
        { "Project", "Manage campaign instructions, chats, and Fast Track settings." },
        { "Model", "Reload models or choose the reasoning effort for supported ChatGPT models." },
        { "Prompt", "Preview the request, restore the generated prompt, or import a website response." },
        { "Analysis", "Import research or use it to generate a draft and assessment." },
        { "Next pending", "Load the next pending contact in the current review range." },
        { "Load contact", "Open the selected contact in Outreach for review and drafting." },
        { "Profile", "Open the selected contact’s LinkedIn profile." },
        { "Name range…", "Choose the first and last names to include in the review queue." },
        { "Date range", "Filter the queue by the selected connection dates." },
        { "All contacts", "Show all imported and saved contacts regardless of date or name range." },
        { "Continue with ChatGPT", "Authorize OutNet’s built-in ChatGPT analysis in your default browser." },
        { "Disconnect", "Remove the saved AI connection from OutNet." },
        { "Run analysis", "Send the current prompt to the selected model to research and draft." },
        { "Copy draft", "Copy the current message draft so you can paste it yourself." },
        { "Analysis history", "Review and copy saved analyses, prompts, assessments, and drafts." },
        { "Open profile", "Open the contact’s LinkedIn profile and copy the draft if one is ready." },
        { "Record outcome", "Log whether you sent the message, skipped the contact, or chose another outcome." },

        { "Start Fast Track", "Load the oldest pending contact and prepare a draft using your connected AI tool." },
        { "Approve & open LinkedIn", "Copy the approved draft and open LinkedIn for you to send it." },
        { "Skip & next", "Record this contact as skipped and move to the next pending contact." },
        { "Report & start new session", "Export this Fast Track session to Word and start a fresh session today." },
        { "Confirm sent", "Record the send after you have sent the message on LinkedIn." },
        { "Return to draft", "Clear the pending send and reopen the draft for editing." },
        { "Find people…", "Enter keywords and open a LinkedIn people search." },
        { "Add prospect…", "Save a person’s name and LinkedIn profile link to the contact queue." },

        { "Connect to ChatGPT", "Set up the selected AI provider for built-in analysis, where available." },
        { "Open website", "Open the selected AI provider in your default browser." },
        { "Open Gemini chat", "Open Gemini in your browser with the current prompt ready to paste." },
        { "Import copied response", "Read the AI response you copied and fill the matching Outreach sections." },
        { "API connection…", "Manage the API key and options for the selected built-in provider." },
        { "Validate & save", "Check the API key by loading available models, then save the connection." },
        { "Open API key page", "Open the provider’s page for creating or managing API keys." },
        { "Save & open AI tools", "Save these settings and open the selected provider’s setup page." },
        { "Save settings", "Apply your settings and return to the workspace." },
        { "Change Word folder…", "Choose where OutNet saves Word review and archive files." },
        { "Open local data folder", "Open this Windows profile’s OutNet files in File Explorer." },
        { "Legal and privacy notice", "Read how OutNet handles data and which third-party terms apply." },

        { "Copy request code", "Copy the device code and selected term together for a license request." },
        { "Email license request", "Prepare an email with the selected term, price, and request code for Jalnorix." },
        { "Activate key", "Verify the pasted key for this PC and unlock Outreach if it is valid." },
        { "Open license file…", "Choose the license attachment from Jalnorix and apply it to this PC." },
        { "Email support", "Open a draft email to OutNet support for you to review and send." },
        { "Export saved reports", "Export previously recorded outreach activity to a Word report." },
        { "Copy support details", "Copy information you can include when contacting OutNet support." },

        { "Use range", "Apply the chosen name range to the review queue." },
        { "Open in ChatGPT", "Open the associated website project in ChatGPT." },
        { "Use open project link", "Use the link from the ChatGPT project currently open in OutNet." },
        { "Edit references…", "Edit the reference notes OutNet can include in analysis prompts." },
        { "Edit sales profile…", "Set your offering, audience, goals, and signature for this campaign." },
        { "Save & use", "Save the project settings and make this the active Outreach project." },
        { "Clear selection", "Remove the active project selection from Outreach." },
        { "Apply", "Use these edits in the current settings dialog." },
        { "Use prompt", "Use the edited prompt for the current contact." },
        { "Check wording", "Show suggestions for unfinished or repeated wording in your prompt." },
        { "Copy prompt & open AI", "Copy the edited prompt and open the selected AI website." },
        { "Copy current tab", "Copy the full saved text shown on the selected history tab." },
        { "Open ChatGPT history", "Open ChatGPT to find conversations saved in your website account." },
        { "Copy assessment", "Copy the assessment so you can paste it elsewhere." },
        { "Open public source", "Open the public LinkedIn source used for this assessment." },
        { "Export Word report", "Save a Word report for the selected date range." },
        { "Log reply or follow-up", "Add a received reply or sent follow-up to the report records." },
        { "Edit selected", "Change the selected reply or follow-up record." },
        { "Save message", "Save this reply or follow-up in the local report records." },
        { "Search LinkedIn", "Open LinkedIn people search using the keywords you entered." },
        { "Import analysis", "Save the pasted AI research to history and use it for the current contact." },
        { "Save", "Use the information you entered and return to the previous screen." },
        { "Browse…", "Choose a folder for guided outreach Word output." },
        { "Save setup", "Save the guided outreach schedule and Word output settings." },
        { "Save outcome", "Save the selected outreach outcome for this contact." },
        { "Save and archive", "Save the outcome and move this contact to the Word archive." },
        { "Save and next", "Save the outcome and load the next pending contact." },

        { "Open in browser", "Open the current website in your default browser." },
        { "Use inside OutNet", "Open the website in OutNet’s embedded browser." },
        { "Back", "Go back to the previous page in OutNet’s embedded browser." },
        { "Reload", "Refresh the current page in OutNet’s embedded browser." },
        { "Feed", "Return to the LinkedIn feed." },

        { "Close", "Close this window and return to the previous screen." },
        { "Cancel", "Cancel the current action." }
    };

    /// <summary>
    /// With ShowAlways false, a hint only appears while the owning form is active.
    /// </summary>
    readonly ToolTip tip = new ToolTip { ShowAlways = false };
    readonly LocalAccounts store;
    /// <summary>
    /// Per-action display counts, shared by every button registered with the same action label.
    /// </summary>
    readonly Dictionary<string, int> shown;
    /// <summary>
    /// The button whose hint is on screen, or null; the hide handlers compare against it.
    /// </summary>
    Button active;

    /// <summary>
    /// The most recently constructed instance; Attach does nothing while it is null, including
    /// after Dispose.
    /// </summary>
    internal static ButtonHints Current { get; private set; }

    internal ButtonHints(string dataDirectory)
    {
        store = new LocalAccounts(dataDirectory);
        // A read that throws one of the exceptions accepted by IsStorageError leaves shown null,
        // as does a stored null, and counting then starts empty; other exceptions escape the
        // constructor.
        try { shown = store.Read<Dictionary<string, int>>(StorageKey); }
        catch (Exception error) { if (!IsStorageError(error)) throw; }
        if (shown == null) shown = new Dictionary<string, int>();
        Current = this;
    }

    internal static void Attach(Button button, string action, string description = null)
    {
        if (Current == null) return;
        // An explicit description wins; an action with no entry in Descriptions leaves the button
        // untouched, with no hint and no accessible description.
        if (description == null && !Descriptions.TryGetValue(action, out description)) return;
        Current.Register(button, action, description);
    }

    void Register(Button button, string action, string description)
    {
        // Set even when the show limit is spent, so screen readers keep the text after the tooltip
        // stops appearing.
        button.AccessibleDescription = description;
        // Captured per button and reset on each pointer entry, so the hover logic runs at most
        // once per entry.
        bool hovered = false;
        button.MouseEnter += delegate { hovered = false; };
        button.MouseHover += delegate
        {
            // Ignores hovers on disabled, hidden or handle-less buttons, and hovers reported after
            // the pointer has left the client area.
            if (hovered || !button.Enabled || !button.Visible || !button.IsHandleCreated ||
                !button.ClientRectangle.Contains(button.PointToClient(Control.MousePosition))) return;
            hovered = true;
            // hovered is already true here, so a spent action is not rechecked until the pointer
            // re-enters.
            if (!CanShow(action)) return;
            HideActive();
            // Places the hint at the button's left edge, three pixels below its bottom.
            tip.Show(description, button, 0, button.Height + 3, Duration);
            active = button;
            // Counted at display time, so a hint hidden at once still uses one of its showings.
            RecordDisplay(action);
        };
        // Acts only when this button owns the visible hint, so events on one button cannot close
        // another's hint.
        EventHandler hide = delegate
        {
            if (ReferenceEquals(active, button)) HideActive();
        };
        button.MouseLeave += hide;
        // Wrapped because MouseDown takes a MouseEventHandler, to which the EventHandler delegate
        // cannot be attached directly.
        button.MouseDown += delegate (object sender, MouseEventArgs args) { hide(sender, args); };
        button.Click += hide;
        button.VisibleChanged += hide;
        button.EnabledChanged += hide;
        button.HandleDestroyed += delegate
        {
            // Only drops the reference; Hide is not called for a control whose handle is going
            // away.
            if (ReferenceEquals(active, button)) active = null;
        };
    }

    bool CanShow(string action)
    {
        int count;
        // A missing entry means the hint was never shown. For example, a count of 2 gives 2 < 3
        // and shows, while 3 stops it.
        return !shown.TryGetValue(action, out count) || count < ShowLimit;
    }

    void RecordDisplay(string action)
    {
        int count;
        shown.TryGetValue(action, out count);
        // Math.Max treats a negative stored count as zero, so it becomes 1; a stored 2 becomes 3.
        shown[action] = Math.Max(count, 0) + 1;
        // Saves the whole dictionary after each display; a storage failure still leaves the
        // in-memory count in effect.
        try { store.Save(StorageKey, shown); }
        catch (Exception error) { if (!IsStorageError(error)) throw; }
    }

    void HideActive()
    {
        if (active == null) return;
        // ToolTip.Hide can throw for a destroyed owner control.
        if (active.IsHandleCreated) tip.Hide(active);
        // Cleared even when the handle is gone and Hide was skipped.
        active = null;
    }

    public void Dispose()
    {
        // Later Attach calls do nothing, but handlers already attached to buttons still hold this
        // instance.
        Current = null;
        tip.Dispose();
    }

    static bool IsStorageError(Exception error)
    {
        // Exceptions treated as recoverable storage problems for both reading and saving; any
        // other type is rethrown.
        return error is IOException || error is UnauthorizedAccessException ||
            error is SecurityException || error is CryptographicException ||
            error is ArgumentException || error is InvalidOperationException;
    }
}
