/*
 * Runs account-bound requests and long UI operations for this window, renewing the stored sign-in
 * session when it is due. UsePremiumClient may renew before a request. After a
 * ChatAccessRejectedException it renews once and retries once. RenewSession saves the refreshed or
 * cleared account. RunOperation sets the shared operation field to a watchdog token source and
 * turns failures into feedback text. Button handlers forward to async tasks, and FastTrackNext
 * checks its preconditions before drafting the oldest pending contact.
 */
using System;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed partial class AccountsWindow : Form {
    async Task<T> UsePremiumClient<T>(Func<Account, CancellationToken, Task<T>> request, CancellationToken token) {
        // Renews early only when due and either the retry time has passed or analysis is currently
        // blocked. While analysis still works, network, cancellation and sign-in failures are
        // swallowed, so the request proceeds with the current token.
        if (RenewalDue && (OAuth.Now >= renewalRetryAt || !CanAnalyze)) {
            try {
                await RenewSession(token);
            } catch (HttpRequestException) {
                if (!CanAnalyze) throw;
            } catch (OperationCanceledException) {
                if (token.IsCancellationRequested || !CanAnalyze) throw;
            } catch (SignInException) {
                // A sign-in failure also propagates when renewalNeedsSaving is set.
                if (!CanAnalyze || renewalNeedsSaving) throw;
            }
        }
        RequireAnalysisAccess();
        try {
            return await request(account, token);
        } catch (ChatAccessRejectedException) {
            // Clearing the token makes the account count as expired. Without a renewable session
            // the account is saved and the user must reconnect. If the earliest refresh time is
            // still ahead, it stops here; otherwise control falls through to the renewal below.
            account.AccessToken = null;
            account.ExpiresAt = 0;
            if (!CanRenew) {
                SaveRenewedAccount(false);
                throw new SignInException("OpenAI could not authorize this session. Reconnect ChatGPT to continue.");
            }
            if (account.EarliestRefreshAt > OAuth.Now)
                throw new SignInException("OpenAI could not authorize this session. OutNet will retry renewal automatically.");
        }
        // Reached only after the first request was rejected, since a successful call returns
        // above.
        await RenewSession(token);
        RequireAnalysisAccess();
        try {
            return await request(account, token);
        } catch (ChatAccessRejectedException) {
            account.AccessToken = null;
            account.ExpiresAt = 0;
            // A second rejection postpones renewal by 60 OAuth.Now units and gives up rather than
            // looping.
            renewalRetryAt = OAuth.Now + 60;
            throw new SignInException("OpenAI could not authorize the renewed session. OutNet will retry renewal automatically.");
        }
    }

    async Task RenewSession(CancellationToken token) {
        // Set before refreshing so a failed or canceled refresh still delays the next automatic
        // attempt; it is reset to 0 only after success.
        renewalRetryAt = OAuth.Now + 60;
        try {
            account = await OAuth.Refresh(account, token);
        } catch (ChatRenewalRejectedException) {
            // A rejected renewal wipes every token and the model list and saves that state before
            // rethrowing.
            account.AccessToken = null;
            account.RefreshToken = null;
            account.IdToken = null;
            account.ExpiresAt = 0;
            models.Items.Clear();
            SaveRenewedAccount(false);
            throw;
        }
        SaveRenewedAccount(true);
        renewalRetryAt = 0;
        if (!account.PlanEnabled) models.Items.Clear();
        RequireAnalysisAccess();
    }

    async Task RunOperation(string message, TimeSpan limit, Func<CancellationToken, Task> action) {
        // Returns without feedback while another operation is set or when the license or workspace
        // check fails.
        if (operation != null || !CheckLicenseAccess() || !FlushWorkspace()) return;
        // The watchdog cancels after limit; canceledByUser then tells a user cancel apart from a
        // timeout.
        using (CancellationTokenSource watchdog = new CancellationTokenSource(limit)) {
            try {
                operation = watchdog;
                canceledByUser = false;
                SetFeedback(message, Accent);
                UpdateControls();
                await action(watchdog.Token);
            } catch (SignInException exc) {
                SetFeedback(exc.Message, Red);
            } catch (OperationCanceledException) {
                SetFeedback(canceledByUser
                    ? "Canceled. Any previous draft and assessment are still available."
                    : "The request timed out. Any previous draft and assessment are still available.", Muted);
            } catch (HttpRequestException) {
                SetFeedback(ActiveProvider.IsLocal
                    ? "Could not reach Ollama on this PC. Start Ollama and try again."
                    : "Could not reach " + ActiveProvider.Name + ". Check your connection and try again.", Red);
            } catch (Exception exc) when (IsOperationError(exc)) {
                SetFeedback(watchdog.IsCancellationRequested
                    ? (canceledByUser ? "Canceled." : "The request timed out.")
                    : "The operation could not finish. Check your connection and try again.", Red);
            } finally {
                // Cleared in finally so a later operation can start whatever happened; UI work is
                // skipped while closing.
                operation = null;
                if (!closing) {
                    if (workspaceDirty) workspaceSaveTimer.Start();
                    UpdateControls();
                }
            }
        }
    }

    /// <summary>
    /// Event handlers must return void, so each just awaits its task.
    /// </summary>
    async void FindPeopleFrom(object sender, EventArgs e) { await FindPeople(); }
    async void BeginGuidedFrom(object sender, EventArgs e) { await FastTrackNext(); }
    async void AcceptGuidedFrom(object sender, EventArgs e) { await AcceptGuided(); }
    async void SkipGuidedFrom(object sender, EventArgs e) { await SkipGuided(); }
    async void ConfirmGuidedFrom(object sender, EventArgs e) { await ConfirmGuided(ReviewOutcome.Sent); }
    async void RestorePendingDraftFrom(object sender, EventArgs e) { await RestorePendingDraft(); }

    async Task FastTrackNext() {
        if (!CanUseFastTrack || operation != null || pendingSend != null || !FlushWorkspace()) return;
        ContactReview next = reviewView.OldestPending(null);
        if (next == null) {
            SetFeedback("No pending contacts in this range.", Muted);
            return;
        }
        // A local provider needs a web research key first. After the settings await, the window
        // may be closing or the provider changed, so all three are re-checked.
        if (ActiveProvider.IsLocal && webResearchKey == null) {
            await ConfigureWebResearch();
            if (closing || webResearchKey == null || !ActiveProvider.IsLocal) return;
        }
        if (!reviewView.EnsureFastTrackSetup(dataDirectory)) {
            SetFeedback("Fast Track could not prepare its Word files. Check Project → Fast Track settings.", Red);
            return;
        }
        await DraftNextGuided(false, next);
    }
}
