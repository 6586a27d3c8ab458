/*
 * Runs a scan over every page of the native Party Finder list and collects the listing ids seen on
 * each page, as a state machine that advances on the framework update tick. Start resets all state
 * and enters PreparingFirstPage. Each tick, throttled to 150 ms, first runs ValidatePagePosition,
 * then takes a finished page from the batch tracker into ProcessCompletedPage, or otherwise lets
 * DriveScan take the next step: rewind with Previous Page, refresh page 1, collect, wait, click
 * Next, confirm the page label, and collect again. Listing packets arrive through ReceiveListing,
 * and all mutable state is guarded by syncRoot. A scan ends through Complete, Fail or Cancel;
 * events are raised and the window is closed after the lock is released, and only a window that
 * Start opened is closed.
 */
using Dalamud.Game.Gui.PartyFinder.Types;
using Dalamud.Plugin.Services;
using FFXIVClientStructs.FFXIV.Client.UI;
using FFXIVClientStructs.FFXIV.Client.UI.Agent;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZeroTweaks.Modules;

internal sealed class PartyFinderFullScanCoordinator : IDisposable
{
    /// <summary>
    /// The phase cycle while running is PreparingFirstPage, then CollectingPage, AwaitingNextPage,
    /// TransitioningPage and back to CollectingPage for each further page; Idle holds whenever no
    /// scan runs.
    /// </summary>
    private enum ScanPhase
    {
        Idle,
        PreparingFirstPage,
        CollectingPage,
        AwaitingNextPage,
        TransitioningPage
    }

    /// <summary>
    /// Spacing between Show or Previous Page actions while the scan prepares page 1, so each action
    /// can take effect before the next check.
    /// </summary>
    private static readonly TimeSpan ActionDelay = TimeSpan.FromMilliseconds(800);
    /// <summary>
    /// Pause after a page is merged before the Next button is checked and clicked.
    /// </summary>
    private static readonly TimeSpan PageAdvanceDelay = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Wait before the next Next Page retry; the index is the attempt count minus one, clamped to
    /// the last entry. Attempt 1 waits 6 s, attempt 2 waits 12 s, and attempts 3 and above wait 20
    /// s, so all retries fit inside PageTransitionTimeout (6 + 12 + 20 = 38 s &lt; 50 s).
    /// </summary>
    private static readonly TimeSpan[] PageTransitionRetryDelays =
    [
        TimeSpan.FromSeconds(6),
        TimeSpan.FromSeconds(12),
        TimeSpan.FromSeconds(20)
    ];
    /// <summary>
    /// Counts the first Next click too, so a transition gets at most three retries.
    /// </summary>
    private const int MaximumPageTransitionAttempts = 4;
    /// <summary>
    /// A first page that shows no listings and receives no packets for this long is treated as an
    /// empty result, and the scan completes with zero ids.
    /// </summary>
    private static readonly TimeSpan EmptyPageSettleTime = TimeSpan.FromMilliseconds(1500);
    /// <summary>
    /// Measured from the first Next click; if the label has not reached the expected page by then,
    /// the scan fails.
    /// </summary>
    private static readonly TimeSpan PageTransitionTimeout = TimeSpan.FromSeconds(50);
    /// <summary>
    /// Limit for a CollectingPage phase, measured from pageStartedAt, for its packets to finish
    /// arriving.
    /// </summary>
    private static readonly TimeSpan PageTimeout = TimeSpan.FromSeconds(40);
    private static readonly TimeSpan TotalTimeout = TimeSpan.FromMinutes(5);
    private const int MaximumPages = 100;

    /// <summary>
    /// Taken by both the ReceiveListing handler and the framework tick; every read or write of the
    /// fields below happens inside it.
    /// </summary>
    private readonly object syncRoot = new();
    private readonly IPartyFinderGui partyFinderGui;
    private readonly IFramework framework;
    /// <summary>
    /// Filled by OnReceiveListing and queried by OnFrameworkUpdate; it is reset before each page so
    /// that ids from one page do not leak into the next.
    /// </summary>
    private readonly PartyFinderListingBatchTracker batchTracker = new();
    /// <summary>
    /// Union of every collected page; an id seen on several pages is counted once.
    /// </summary>
    private readonly HashSet<ulong> allListingIds = [];
    /// <summary>
    /// Sorted, comma-joined ids of each collected page, used to detect the same page coming back
    /// twice.
    /// </summary>
    private readonly HashSet<string> pageSignatures = [];

    /// <summary>
    /// Tick throttle; checks before this time return immediately.
    /// </summary>
    private DateTimeOffset nextFrameworkCheckAt;
    private DateTimeOffset nextActionAt;
    private DateTimeOffset pageStartedAt;
    private DateTimeOffset pageTransitionDeadline;
    private DateTimeOffset nextPageRetryAt;
    private DateTimeOffset? startedAt;
    private DateTimeOffset? completedAt;
    private ScanPhase phase;
    private string message = "No complete search has been started yet.";
    private int pagesCollected;
    /// <summary>
    /// One-based page the native label must show; it equals pagesCollected + 1 once a transition
    /// starts.
    /// </summary>
    private int expectedPageNumber = 1;
    private int pageTransitionAttempts;
    /// <summary>
    /// True only when Start had to show the window; Complete, Fail and Cancel hide the window just
    /// in that case.
    /// </summary>
    private bool openedWindow;
    private bool running;
    private bool disposed;

    /// <summary>
    /// Subscribes to both sources at once; Dispose removes both handlers again.
    /// </summary>
    public PartyFinderFullScanCoordinator(IPartyFinderGui partyFinderGui, IFramework framework)
    {
        this.partyFinderGui = partyFinderGui;
        this.framework = framework;
        this.partyFinderGui.ReceiveListing += this.OnReceiveListing;
        this.framework.Update += this.OnFrameworkUpdate;
    }

    public event Action? ScanStarted;
    public event Action<IReadOnlySet<ulong>>? ScanCompleted;
    public event Action<bool>? ScanAborted;

    /// <summary>
    /// Returns a snapshot taken under the lock, so the counts and message belong to the same
    /// moment.
    /// </summary>
    public PartyFinderSearchScanStatus GetStatus()
    {
        lock (this.syncRoot)
        {
            return new(
                this.running,
                this.startedAt,
                this.completedAt,
                this.allListingIds.Count,
                this.allListingIds.Count,
                this.message);
        }
    }

    /// <summary>
    /// Checks the agent before taking the lock and returns false with a reason when the game state
    /// or an already running scan prevents a start.
    /// </summary>
    public unsafe bool Start(out string statusMessage)
    {
        var agent = AgentLookingForGroup.Instance();

        if (this.disposed ||
            agent is null ||
            !agent->IsActivatable())
        {
            statusMessage = "Party Finder cannot be searched in the current game state.";
            return false;
        }

        lock (this.syncRoot)
        {
            if (this.running)
            {
                statusMessage = "A complete Party Finder search is already running.";
                return false;
            }

            var now = DateTimeOffset.UtcNow;
            // Read before the window is shown below, so it records whether this scan is
            // responsible for closing the window.
            this.openedWindow = !agent->IsAddonShown();
            this.running = true;
            this.phase = ScanPhase.PreparingFirstPage;
            this.startedAt = now;
            this.completedAt = null;
            this.nextActionAt = now;
            this.pageStartedAt = now;
            this.pagesCollected = 0;
            this.expectedPageNumber = 1;
            this.pageTransitionAttempts = 0;
            this.allListingIds.Clear();
            this.pageSignatures.Clear();
            this.batchTracker.Reset();
            // Clears action details left over from an earlier scan, so failure messages describe
            // only this scan's clicks.
            PartyFinderPageAutomation.ResetActionDetails();
            this.message = "Opening Party Finder and returning to the first result page...";
            statusMessage = this.message;
        }

        // Raised after the lock is released; a listener that throws is logged and does not stop
        // the start.
        this.RaiseScanStarted();

        if (this.openedWindow)
            agent->Show();

        return true;
    }

    /// <summary>
    /// Does nothing when no scan is running; the ids gathered so far stay in place, ScanCompleted
    /// is not raised, and listeners get ScanAborted with true.
    /// </summary>
    public void Cancel()
    {
        var closeWindow = false;

        lock (this.syncRoot)
        {
            if (!this.running)
                return;

            this.running = false;
            this.phase = ScanPhase.Idle;
            this.completedAt = DateTimeOffset.UtcNow;
            this.message = "Search cancelled. Existing results were kept and no cleanup was performed.";
            closeWindow = this.openedWindow;
            this.openedWindow = false;
            this.batchTracker.Reset();
        }

        this.RaiseScanAborted(cancelled: true);

        if (closeWindow)
            ClosePartyFinder();
    }

    /// <summary>
    /// Unsubscribes once; after this, OnFrameworkUpdate returns early on the disposed flag and
    /// Start refuses to run.
    /// </summary>
    public void Dispose()
    {
        if (this.disposed)
            return;

        this.disposed = true;
        this.partyFinderGui.ReceiveListing -= this.OnReceiveListing;
        this.framework.Update -= this.OnFrameworkUpdate;
    }

    /// <summary>
    /// Only packets arriving during CollectingPage or TransitioningPage reach the tracker, so
    /// packets produced while rewinding to page 1 or waiting between pages are dropped.
    /// </summary>
    private void OnReceiveListing(IPartyFinderListing listing, IPartyFinderListingEventArgs args)
    {
        lock (this.syncRoot)
        {
            if (!this.running ||
                this.phase is not (ScanPhase.CollectingPage or ScanPhase.TransitioningPage))
            {
                return;
            }

            this.batchTracker.Observe(
                args.BatchNumber,
                listing.Id,
                DateTimeOffset.UtcNow);
        }
    }

    /// <summary>
    /// Each tick runs validation, then page completion, then DriveScan, and at most one of the last
    /// two.
    /// </summary>
    private void OnFrameworkUpdate(IFramework frameworkInstance)
    {
        var now = DateTimeOffset.UtcNow;

        if (this.disposed || now < this.nextFrameworkCheckAt)
            return;

        this.nextFrameworkCheckAt = now.AddMilliseconds(150);

        // False means this tick is skipped: a retry is pending, the scan just failed, or the
        // window is missing during a transition.
        if (!this.ValidatePagePosition(now))
            return;

        IReadOnlySet<ulong>? completedPage = null;

        lock (this.syncRoot)
        {
            if (!this.running)
                return;

            // TryComplete is evaluated first, so a batch that finishes outside CollectingPage
            // yields ids that are ignored here.
            if (this.batchTracker.TryComplete(now, out var ids, out _) &&
                this.phase == ScanPhase.CollectingPage)
            {
                completedPage = ids;
            }
        }

        // Merges outside the lock and returns, so DriveScan does not also act on this tick.
        if (completedPage is not null)
        {
            this.ProcessCompletedPage(now, completedPage);
            return;
        }

        this.DriveScan(now);
    }

    /// <summary>
    /// Copies the phase and times under the lock, then acts on the copies; every later state change
    /// takes the lock again.
    /// </summary>
    private unsafe void DriveScan(DateTimeOffset now)
    {
        ScanPhase phase;
        DateTimeOffset nextActionAt;
        DateTimeOffset pageStartedAt;
        DateTimeOffset startedAt;

        lock (this.syncRoot)
        {
            if (!this.running)
                return;

            phase = this.phase;
            nextActionAt = this.nextActionAt;
            pageStartedAt = this.pageStartedAt;
            startedAt = this.startedAt ?? now;
        }

        // Scan-wide limit, checked before any native call.
        if (now - startedAt >= TotalTimeout)
        {
            this.Fail(now, $"Search stopped after {this.pagesCollected} page(s): the five-minute safety limit was reached. Existing results were kept.");
            return;
        }

        var agent = AgentLookingForGroup.Instance();
        if (agent is null || !agent->IsActivatable())
        {
            this.Fail(now, "Party Finder became unavailable. Existing results were kept.");
            return;
        }

        var addon = PartyFinderPageAutomation.GetAddon();
        if (addon is null || !addon->IsVisible)
        {
            // Outside PreparingFirstPage a hidden window ends the scan; during preparation the
            // window is shown again at most once per ActionDelay.
            if (phase != ScanPhase.PreparingFirstPage)
            {
                this.Fail(now, "The native Party Finder window was closed during the search. Existing results were kept.");
                return;
            }

            if (now >= nextActionAt)
            {
                agent->Show();

                lock (this.syncRoot)
                {
                    this.nextActionAt = now.Add(ActionDelay);
                    this.message = "Waiting for the native Party Finder window...";
                }
            }

            return;
        }

        if (phase == ScanPhase.PreparingFirstPage)
        {
            if (now < nextActionAt)
                return;

            // Rewinds one page per ActionDelay until Previous is no longer available; starting on
            // page 3 takes two clicks 800 ms apart.
            if (PartyFinderPageAutomation.CanGoPrevious(addon))
            {
                if (!PartyFinderPageAutomation.ClickPrevious(addon))
                {
                    this.Fail(now, $"The native Previous Page button could not be activated. {PartyFinderPageAutomation.LastActionDetails} Existing results were kept.");
                    return;
                }

                lock (this.syncRoot)
                {
                    this.nextActionAt = now.Add(ActionDelay);
                    this.message = "Returning to the first Party Finder page...";
                }

                return;
            }

            // Resets all results right before the page-1 refresh, and the phase becomes
            // CollectingPage before the request so that packets answering it are accepted.
            lock (this.syncRoot)
            {
                this.allListingIds.Clear();
                this.pageSignatures.Clear();
                this.pagesCollected = 0;
                this.batchTracker.Reset();
                this.phase = ScanPhase.CollectingPage;
                this.pageStartedAt = now;
                this.expectedPageNumber = 1;
                this.message = "Loading Party Finder page 1...";
            }

            // A refused refresh puts the scan back into preparation and tries again 500 ms later.
            if (!agent->RequestListingsUpdate())
            {
                lock (this.syncRoot)
                {
                    this.phase = ScanPhase.PreparingFirstPage;
                    this.nextActionAt = now.AddMilliseconds(500);
                    this.message = "Waiting for Party Finder to accept the first-page refresh...";
                }
            }

            return;
        }

        if (phase == ScanPhase.AwaitingNextPage)
        {
            if (now < nextActionAt)
                return;

            // No usable Next button means the last page has been collected, which completes the
            // scan.
            if (!PartyFinderPageAutomation.CanGoNext(addon))
            {
                this.Complete(now);
                return;
            }

            // State is switched before the click, so packets caused by the click are already
            // accepted; after two collected pages, page 3 is expected.
            lock (this.syncRoot)
            {
                this.batchTracker.Reset();
                this.phase = ScanPhase.TransitioningPage;
                this.pageStartedAt = now;
                this.expectedPageNumber = this.pagesCollected + 1;
                this.pageTransitionAttempts = 1;
                this.nextPageRetryAt = now.Add(PageTransitionRetryDelays[0]);
                this.pageTransitionDeadline = now.Add(PageTransitionTimeout);
                this.message = $"Page {this.pagesCollected} collected ({this.allListingIds.Count} listings). Loading page {this.pagesCollected + 1}...";
            }

            // If the first click fails, the scan ends at once; retries happen only in
            // ValidatePagePosition.
            if (!PartyFinderPageAutomation.ClickNext(addon))
            {
                this.Fail(now, $"The native Next Page button could not be activated. {PartyFinderPageAutomation.LastActionDetails} Existing results were kept.");
            }

            return;
        }

        if (phase == ScanPhase.TransitioningPage)
        {
            // Page validation handles retries and the timeout of a transition.
            return;
        }

        // Reached only in CollectingPage, since every other phase has returned above.
        if (now - pageStartedAt >= PageTimeout)
        {
            this.Fail(now, $"Party Finder page {this.expectedPageNumber} did not finish loading. Existing results were kept.");
            return;
        }

        // Empty-first-page case: nothing collected, no packet in progress, zero listings
        // displayed, and 1.5 s elapsed since page 1 began.
        if (this.pagesCollected == 0 &&
            !this.batchTracker.IsReceiving &&
            agent->NumberOfListingsDisplayed == 0 &&
            now - pageStartedAt >= EmptyPageSettleTime)
        {
            this.Complete(now);
        }
    }

    /// <summary>
    /// The signature does not depend on order: ids {30, 10, 20} give "10,20,30", so a repeated page
    /// is caught even when its ids arrive in a different order.
    /// </summary>
    private void ProcessCompletedPage(DateTimeOffset now, IReadOnlySet<ulong> listingIds)
    {
        var signature = string.Join(',', listingIds.OrderBy(id => id));
        string? failure = null;

        lock (this.syncRoot)
        {
            // Rechecked because the lock was released after TryComplete, and a cancel or failure
            // could have happened in between.
            if (!this.running || this.phase != ScanPhase.CollectingPage)
                return;

            if (!this.pageSignatures.Add(signature))
            {
                failure = "Party Finder returned the same result page twice. The search was stopped without deleting existing results.";
            }
            else
            {
                this.allListingIds.UnionWith(listingIds);
                this.pagesCollected++;

                // The page is merged before the limit check, so the 100th page's ids remain in
                // allListingIds while the scan ends as a failure.
                if (this.pagesCollected >= MaximumPages)
                    failure = $"Search stopped at the {MaximumPages}-page safety limit. Existing results were kept.";
            }
        }

        if (failure is not null)
        {
            this.Fail(now, failure);
            return;
        }

        lock (this.syncRoot)
        {
            this.phase = ScanPhase.AwaitingNextPage;
            this.nextActionAt = now.Add(PageAdvanceDelay);
            this.message = $"Page {this.pagesCollected} collected ({this.allListingIds.Count} listings). Checking for another page...";
        }
    }

    /// <summary>
    /// Copies the ids into a new set, so listeners keep their result even after a later Start
    /// clears allListingIds.
    /// </summary>
    private void Complete(DateTimeOffset now)
    {
        IReadOnlySet<ulong> ids;
        bool closeWindow;

        lock (this.syncRoot)
        {
            if (!this.running)
                return;

            ids = new HashSet<ulong>(this.allListingIds);
            var pages = this.pagesCollected;
            this.running = false;
            this.phase = ScanPhase.Idle;
            this.completedAt = now;
            this.message = $"Complete search finished: {pages} page(s), {ids.Count} listings collected.";
            closeWindow = this.openedWindow;
            this.openedWindow = false;
            this.batchTracker.Reset();
        }

        this.RaiseScanCompleted(ids);

        if (closeWindow)
            ClosePartyFinder();
    }

    /// <summary>
    /// Returns when the scan has already stopped, so the first failure message is the one that
    /// stays.
    /// </summary>
    private void Fail(DateTimeOffset now, string failureMessage)
    {
        bool closeWindow;

        lock (this.syncRoot)
        {
            if (!this.running)
                return;

            this.running = false;
            this.phase = ScanPhase.Idle;
            this.completedAt = now;
            this.message = failureMessage;
            closeWindow = this.openedWindow;
            this.openedWindow = false;
            this.batchTracker.Reset();
        }

        this.RaiseScanAborted(cancelled: false);

        if (closeWindow)
            ClosePartyFinder();
    }

    /// <summary>
    /// Checks that the native page label matches the page the scan expects
    /// before its packets are trusted, retrying or aborting the scan otherwise.
    /// </summary>
    private unsafe bool ValidatePagePosition(DateTimeOffset now)
    {
        ScanPhase phase;
        int expectedPage;
        int attempts;
        bool hasStarted;
        DateTimeOffset deadline, nextRetry;

        lock (this.syncRoot)
        {
            if (!this.running)
                return false;

            phase = this.phase;
            expectedPage = this.expectedPageNumber;
            attempts = this.pageTransitionAttempts;
            hasStarted = this.batchTracker.HasStarted;
            deadline = this.pageTransitionDeadline;
            nextRetry = this.nextPageRetryAt;
        }

        // These phases need no label check; the first-page rewind and the page-1 collection are
        // handled in DriveScan.
        if (phase is ScanPhase.PreparingFirstPage or ScanPhase.CollectingPage)
            return true;

        // When packets for the new page have already started during a transition, that counts as
        // arrival and the label is not read.
        if (phase == ScanPhase.TransitioningPage && hasStarted)
        {
            this.ConfirmPageTransition(now, expectedPage);
            return true;
        }

        var addon = PartyFinderPageAutomation.GetAddon();
        // While transitioning, a missing window blocks the tick until the transition deadline; in
        // other phases, and from then on, DriveScan handles it.
        if (addon is null || !addon->IsVisible)
            return phase != ScanPhase.TransitioningPage || now >= deadline;

        // With no readable label, a transition waits until its deadline and then fails;
        // AwaitingNextPage lets the tick go on.
        if (!PartyFinderPageAutomation.TryGetCurrentPage(addon, out var pageNumber))
        {
            if (phase == ScanPhase.TransitioningPage && now >= deadline)
            {
                this.Fail(now, $"Search stopped because native Party Finder page {expectedPage} produced neither a page label nor listing data. Existing results were kept and no cleanup was performed.");
                return false;
            }

            return phase != ScanPhase.TransitioningPage;
        }

        if (pageNumber == expectedPage)
        {
            if (phase == ScanPhase.TransitioningPage)
                this.ConfirmPageTransition(now, expectedPage);

            return true;
        }

        // The label still shows the previous page, so the Next click has not taken effect yet;
        // every branch below returns false and skips the rest of the tick.
        if (phase == ScanPhase.TransitioningPage && pageNumber == expectedPage - 1)
        {
            if (now >= deadline)
            {
                this.Fail(now, $"Search stopped because the native Party Finder did not reach page {expectedPage} (currently page {pageNumber}). {PartyFinderPageAutomation.LastActionDetails} Existing results were kept and no cleanup was performed.");
                return false;
            }

            if (now < nextRetry)
                return false;

            // After four clicks no more are sent, and the scan waits for the deadline check above
            // to fail it.
            if (attempts >= MaximumPageTransitionAttempts)
                return false;

            // A missing or disabled button delays the next check by 3 s without using up an
            // attempt.
            if (!PartyFinderPageAutomation.CanGoNext(addon))
            {
                lock (this.syncRoot)
                {
                    this.nextPageRetryAt = now.AddSeconds(3);
                    this.message = $"Waiting for the native Next Page button for page {expectedPage}...";
                }

                return false;
            }

            // A successful retry increments the count and picks the next delay; the second click
            // waits 12 s.
            if (PartyFinderPageAutomation.ClickNext(addon))
            {
                lock (this.syncRoot)
                {
                    this.pageTransitionAttempts++;
                    var delayIndex = Math.Min(this.pageTransitionAttempts - 1, PageTransitionRetryDelays.Length - 1);
                    this.nextPageRetryAt = now.Add(PageTransitionRetryDelays[delayIndex]);
                    this.message = $"Retrying native page {expectedPage} ({this.pageTransitionAttempts}/{MaximumPageTransitionAttempts}) without forcing a listing refresh...";
                }

                return false;
            }

            // A refused click is also retried after 3 s and does not count as an attempt.
            lock (this.syncRoot)
            {
                this.nextPageRetryAt = now.AddSeconds(3);
                this.message = $"Waiting to activate the native Next Page button for page {expectedPage}...";
            }

            return false;
        }

        // Any other page number ends the scan; for example, expecting page 3 and finding page 5,
        // or a label that moves while the scan waits between pages.
        this.Fail(now, phase == ScanPhase.TransitioningPage
            ? $"Search stopped because the native Party Finder did not reach page {expectedPage} (currently page {pageNumber}). {PartyFinderPageAutomation.LastActionDetails} Existing results were kept and no cleanup was performed."
            : $"Search stopped because the native Party Finder page changed unexpectedly (expected page {expectedPage}, found page {pageNumber}). Existing results were kept and no cleanup was performed.");

        return false;
    }

    /// <summary>
    /// Rechecks phase and page under the lock, so a confirmation meant for an earlier page is
    /// ignored.
    /// </summary>
    private void ConfirmPageTransition(DateTimeOffset now, int expectedPage)
    {
        lock (this.syncRoot)
        {
            if (!this.running || this.phase != ScanPhase.TransitioningPage || this.expectedPageNumber != expectedPage)
                return;

            this.phase = ScanPhase.CollectingPage;
            this.pageStartedAt = now;
            this.message = $"Native Party Finder page {expectedPage} confirmed. Receiving its complete listing packet...";
        }
    }

    /// <summary>
    /// Hides the window only when it is still shown; an exception is logged instead of being passed
    /// to the tick or to Cancel.
    /// </summary>
    private static unsafe void ClosePartyFinder()
    {
        try
        {
            var agent = AgentLookingForGroup.Instance();
            if (agent is not null && agent->IsAddonShown())
                agent->Hide();
        }
        catch (Exception ex)
        {
            Plugin.Log.Warning(ex, "Could not close the Party Finder window after a scan.");
        }
    }

    /// <summary>
    /// Calls each listener on its own, so one that throws does not keep the later ones from
    /// running.
    /// </summary>
    private void RaiseScanStarted()
    {
        var handler = this.ScanStarted;
        if (handler is null)
            return;

        foreach (Action listener in handler.GetInvocationList())
        {
            try { listener(); }
            catch (Exception ex) { Plugin.Log.Warning(ex, "A Party Finder scan-start listener failed."); }
        }
    }

    private void RaiseScanCompleted(IReadOnlySet<ulong> listingIds)
    {
        var handler = this.ScanCompleted;
        if (handler is null)
            return;

        foreach (Action<IReadOnlySet<ulong>> listener in handler.GetInvocationList())
        {
            try { listener(listingIds); }
            catch (Exception ex) { Plugin.Log.Warning(ex, "A Party Finder scan-completion listener failed."); }
        }
    }

    private void RaiseScanAborted(bool cancelled)
    {
        var handler = this.ScanAborted;
        if (handler is null)
            return;

        foreach (Action<bool> listener in handler.GetInvocationList())
        {
            try { listener(cancelled); }
            catch (Exception ex) { Plugin.Log.Warning(ex, "A Party Finder scan-abort listener failed."); }
        }
    }
}
