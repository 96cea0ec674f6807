/*
 * Runs the guided Fast Track outreach loop. It loads the oldest pending contact, analyses it and
 * drafts a message, then saves an accepted draft as a pending send and opens the contact's
 * LinkedIn profile with the draft on the clipboard. Afterwards it records a send, skip or restore.
 * A pending send is written to the store before it is held in the pendingSend field, and while
 * that field is set no new draft starts. ConfirmGuided and SkipGuided call back into
 * DraftNextGuided, so each recorded outcome can start the next contact.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;

internal sealed partial class AccountsWindow : Form
{
    private async System.Threading.Tasks.Task DraftNextGuided(bool advanceOnly, ContactReview next = null)
    {
        // Returns silently while the window is closing, another operation runs, a send awaits
        // confirmation, or Fast Track is unavailable.
        if (closing || operation != null || pendingSend != null || !CanUseFastTrack) return;
        // A contact passed in takes priority over the queue order.
        ContactReview contact = next ?? reviewView.OldestPending();
        if (contact == null)
        {
            SetFeedback(reviewView.QueueAvailable ? "No pending contacts in this range." : "The contact queue is busy. Try again shortly.", Muted);
            return;
        }
        await StartAnalysis(contact, true);
        // With advanceOnly the contact's analysis is loaded but nothing is drafted.
        if (advanceOnly) return;
        // The awaited analysis may have changed the window state, so drafting goes on only if the
        // same contact is still shown in guided mode and the draft box is empty, which keeps typed
        // text from being overwritten.
        if (currentReview == null || currentReview.Key != contact.Key || !guidedContact || closing || !string.IsNullOrWhiteSpace(draft.Text)) return;
        if (UsesWebsiteForAnalysis) { await RunOutreachAnalysis(true); return; }
        // The provider is captured so that a switch during the model load below stops this run.
        var provider = ActiveProvider;
        if (models.SelectedItem == null) await LoadModels();
        if (closing || ActiveProvider != provider || currentReview == null || currentReview.Key != contact.Key || !guidedContact) return;
        if (models.SelectedItem == null) { SetFeedback("Connect your AI tool or reload its models to continue.", Red); return; }
        if (provider.BuiltIn)
        {
            if (account == null) return;
            // Consent is keyed to the account's client id and subject, so signing in with a
            // different account asks again.
            string expected = account.ClientId + "\n" + account.Subject;
            // Declining leaves the stored consent unchanged and no draft is produced.
            if (fastTrackChatGptConsent != expected && MessageBox.Show(this, "Allow Fast Track to use your ChatGPT plan for background research and drafting during this OutNet session? It starts each contact after you confirm a send or skip. You can stop a request with Cancel.", "Use your ChatGPT plan in Fast Track", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            fastTrackChatGptConsent = expected;
        }
        await RunOutreachAnalysis(true);
    }
    private async System.Threading.Tasks.Task AcceptGuided()
    {
        if (!guidedAccept.Enabled || !CheckLicenseAccess() || !FlushWorkspace()) return;
        // Snapshots the contact, draft, assessment and analysis evidence so RestorePendingDraft
        // can rebuild the view later.
        PendingSend saved = new PendingSend(); saved.Contact = currentReview; saved.Message = draft.Text; saved.Assessment = reviewAssessment; saved.Source = reviewAssessmentSource; saved.Analysis = evidence.Source;
        // Only operation errors are reported here; others are rethrown. On failure pendingSend
        // stays null, so nothing is half-committed.
        try { store.Save(PendingSend.StorageKey, saved); } catch (Exception error) { if (!IsOperationError(error)) throw; SetFeedback("The pending send could not be saved. Try accepting the draft again.", Red); return; }
        pendingSend = saved;
        UpdateControls();
        await OpenPendingSend();
    }
    private async System.Threading.Tasks.Task OpenPendingSend()
    {
        if (pendingSend == null || !CheckLicenseAccess()) return;
        // The profile opens even if the copy fails; the page text tells the user how to retry.
        bool copied = CopyToClipboard(pendingSend.Message);
        SelectPage(linkedInPage); pageDetail.Text = copied ? "Draft copied. Choose Message, paste it, and send." : "Clipboard busy. Select LinkedIn again to retry, or return to the draft.";
        await linkedInSite.OpenProfile(pendingSend.Contact.Contact.ProfileUrl);
    }
    private async System.Threading.Tasks.Task ConfirmGuided(ReviewOutcome outcome)
    {
        if (pendingSend == null || operation != null || !FlushWorkspace()) return;
        var resolved = pendingSend;
        // The outcome is recorded only while the contact is still pending; an already-recorded
        // contact goes straight to clearing.
        if (reviewView.IsPending(resolved.Contact.Key) && !reviewView.RecordGuided(resolved.Contact, outcome, resolved.Message, resolved.Assessment, resolved.Source)) { pageDetail.Text = "Send confirmation could not be saved. Close the Word output files and retry here."; return; }
        // If the stored pending send cannot be cleared, the window stays on it.
        if (!ClearPendingSend()) return;
        ClearCurrentAnalysis();
        SelectPage(analysisPage);
        // The preference is inverted into advanceOnly: with continuing turned off, the next
        // contact is loaded but not drafted.
        await DraftNextGuided(!preferences.ContinueGuidedQueue);
    }
    private async System.Threading.Tasks.Task SkipGuided()
    {
        if (!guidedSkip.Enabled || !FlushWorkspace()) return;
        // A skip is recorded with an empty message.
        if (!reviewView.RecordGuided(currentReview, ReviewOutcome.Skipped, "", reviewAssessment, reviewAssessmentSource)) { SetFeedback("Skip could not be saved. Check the contact queue before trying again.", Red); return; }
        ClearCurrentAnalysis();
        await DraftNextGuided(!preferences.ContinueGuidedQueue);
    }
    private async System.Threading.Tasks.Task RestorePendingDraft()
    {
        PendingSend saved = pendingSend;
        // The local copy keeps the pending data after ClearPendingSend removes it.
        if (saved == null || !FlushWorkspace() || !ClearPendingSend()) return;
        ClearCurrentAnalysis(); SelectPage(analysisPage);
        await StartAnalysis(saved.Contact, CanUseFastTrack);
        // The saved message, assessment and evidence are applied after StartAnalysis, so they
        // replace what that call put on screen.
        draft.Text = AnalysisPresentation.WindowsText(saved.Message); reviewAssessment = saved.Assessment; SetAssessmentText(saved.Assessment);
        evidence.ShowAnalysis(saved.Analysis, false); reviewAssessmentSource = saved.Source; UpdateControls();
    }
    private async System.Threading.Tasks.Task FindPeople()
    {
        using (SalesInputDialog dialog=new SalesInputDialog("Find people on LinkedIn", "Enter a name, job title, or industry. Use LinkedIn's filters to narrow results by location or company.", new[] { "Keywords" }))
        {
            // Blank keywords keep the dialog open with this message.
            dialog.ValidateInput=delegate { return string.IsNullOrWhiteSpace(dialog.Value(0))?"Enter keywords to search.":null; };
            if (dialog.ShowDialog(this)==DialogResult.OK && CheckLicenseAccess()) { SelectPage(linkedInPage); await linkedInSite.OpenPeopleSearch(dialog.Value(0)); }
        }
    }
    /// <summary>
    /// These async void wrappers exist so awaited tasks can be started from handlers that return
    /// nothing.
    /// </summary>
    private async void ChangeSetupProvider()
    {
        await ChangeProvider(providerPicker);
    }

    private async void ChangeOutreachProvider()
    {
        await ChangeProvider(outreachProviderPicker);
    }
    private async void ImportCopiedResult()
    {
        await ImportWebsiteResult();
    }

    private async void ConnectAi()
    {
        await ConfigureProvider();
    }

    private async void ConfigureResearch()
    {
        await ConfigureWebResearch();
    }

    private async void OpenApiConnection()
    {
        await ConnectSelectedProvider();
    }
}
