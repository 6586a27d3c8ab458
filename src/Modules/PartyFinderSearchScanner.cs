/*
 * Collects Party Finder listings as the game delivers them, stores them by listing id, and matches
 * each one against a party. That party comes either from the live party list or from manually
 * configured job ids. Each listing event builds a matcher candidate and feeds a batch tracker. A
 * framework tick, throttled to every 200 ms, notices when a batch has finished, rebuilds the
 * cached match and rejection lists, and raises notifications for matches whose fingerprint
 * changed. While the coordinator runs a full scan, those incremental rebuilds are held back, and
 * when the scan completes, stored listings missing from its id set are dropped. One lock object
 * guards all shared state, public getters hand out copies, and notifications are shown only after
 * the lock is released.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Dalamud.Game.Gui.PartyFinder;
using Dalamud.Game.Gui.PartyFinder.Types;
using Dalamud.Game.Text.SeStringHandling.Payloads;
using Dalamud.Interface.ImGuiNotification;
using Dalamud.Plugin.Services;
using FFXIVClientStructs.FFXIV.Client.UI.Agent;
using Lumina.Excel.Sheets;
using NotificationType = Dalamud.Interface.ImGuiNotification.NotificationType;

namespace ZeroTweaks.Modules;

public sealed class PartyFinderSearchScanner : IDisposable
{
    /// <summary>
    /// Upper bound on debugEntries; AddDebugLocked drops the oldest lines once the list grows past
    /// this count.
    /// </summary>
    private const int MaximumDebugEntries = 600;
    /// <summary>
    /// RebuildCacheLocked keeps only this many rejections, choosing the most recently seen ones
    /// first.
    /// </summary>
    private const int MaximumRejections = 80;

    /// <summary>
    /// Fallback party, used only when GetConfiguredParty is asked for it and the configured party
    /// is empty; in practice that means the demo listing during a rebuild or AddDemoMatch.
    /// </summary>
    private static readonly PartyFinderSearchPartyMember[] DemoParty =
    [
        CreateDemoMember(1, "Raiden Example", 19),
        CreateDemoMember(2, "Alisaie Example", 35)
    ];

    /// <summary>
    /// Every listing seen so far, keyed by listing id, with the demo listing under ulong.MaxValue.
    /// Entries leave only on expiry, on Clear, or when a completed full scan does not report their
    /// id.
    /// </summary>
    private readonly Dictionary<ulong, StoredListing> receivedListings = new();
    /// <summary>
    /// Last notification hash per listing id. A match is queued for notification only when its hash
    /// is new or differs, so unchanged listings seen again in later batches stay quiet.
    /// </summary>
    private readonly Dictionary<ulong, int> notificationFingerprints = new();
    private readonly List<string> debugEntries = [];
    private readonly PartyFinderListingBatchTracker batchTracker = new();
    /// <summary>
    /// Listing events, framework ticks and scan coordinator events all read and write the fields
    /// below, so each of those accesses goes through this lock.
    /// </summary>
    private readonly object syncRoot = new();
    private readonly IPartyFinderGui partyFinderGui;
    private readonly IPartyList partyList;
    private readonly IFramework framework;
    private readonly IChatGui chatGui;
    private readonly INotificationManager notificationManager;
    private readonly Configuration configuration;
    private readonly PartyFinderFullScanCoordinator fullScanCoordinator;

    /// <summary>
    /// Replaced as a whole on every party refresh and copied out by GetPartySnapshot.
    /// </summary>
    private PartyFinderSearchPartyMember[] partySnapshot = [];
    /// <summary>
    /// Both caches are swapped for new arrays by RebuildCacheLocked rather than mutated, and the
    /// getters return copies taken under the lock.
    /// </summary>
    private PartyFinderSearchListing[] cachedMatches = [];
    private PartyFinderSearchRejection[] cachedRejections = [];
    /// <summary>
    /// OnFrameworkUpdate does no work before this instant; each pass pushes it 200 ms ahead.
    /// </summary>
    private DateTimeOffset nextFrameworkCheckAt;
    /// <summary>
    /// The party list is read at most once a second.
    /// </summary>
    private DateTimeOffset nextPartyRefreshAt;
    /// <summary>
    /// Earliest future moment when a stored listing's match result can change purely because time
    /// passed: either it expires or its remaining time drops below the configured minimum. MaxValue
    /// means nothing is pending.
    /// </summary>
    private DateTimeOffset nextTimerRecalculationAt = DateTimeOffset.MaxValue;
    private DateTimeOffset? lastListingReceivedAt;
    private DateTimeOffset? lastBatchCompletedAt;
    /// <summary>
    /// Stays at -1 until the first batch completes.
    /// </summary>
    private int lastCompletedBatchNumber = -1;
    private int listingsInspected;
    /// <summary>
    /// Compared against fresh values on each party refresh; a difference triggers a rebuild.
    /// </summary>
    private int optionsFingerprint;
    private int partyFingerprint;
    /// <summary>
    /// True between ScanStarted and ScanCompleted or ScanAborted. While set, batch completion and
    /// party refresh skip rebuilding, so partial scan data produces no matches or notifications.
    /// </summary>
    private bool participatingInFullScan;
    private string lastError = string.Empty;
    private bool disposed;

    internal PartyFinderSearchScanner(
        IPartyFinderGui partyFinderGui,
        IPartyList partyList,
        IFramework framework,
        IChatGui chatGui,
        INotificationManager notificationManager,
        Configuration configuration,
        PartyFinderFullScanCoordinator fullScanCoordinator)
    {
        this.partyFinderGui = partyFinderGui;
        this.partyList = partyList;
        this.framework = framework;
        this.chatGui = chatGui;
        this.notificationManager = notificationManager;
        this.configuration = configuration;
        this.fullScanCoordinator = fullScanCoordinator;
        // Normalize runs before fingerprinting, so the stored fingerprint is computed over the
        // same normalized values that later ticks compare against.
        configuration.PartyFinderSearch.Normalize();
        optionsFingerprint = configuration.PartyFinderSearch.GetMatchFingerprint();
        partyFinderGui.ReceiveListing += OnReceiveListing;
        framework.Update += OnFrameworkUpdate;
        fullScanCoordinator.ScanStarted += OnFullScanStarted;
        fullScanCoordinator.ScanCompleted += OnFullScanCompleted;
        fullScanCoordinator.ScanAborted += OnFullScanAborted;
    }

    public IReadOnlyList<PartyFinderSearchPartyMember> GetPartySnapshot()
    {
        lock (syncRoot)
            return partySnapshot.ToArray();
    }

    public IReadOnlyList<PartyFinderSearchListing> GetMatches()
    {
        lock (syncRoot)
            return cachedMatches.ToArray();
    }

    public IReadOnlyList<PartyFinderSearchRejection> GetRecentRejections()
    {
        lock (syncRoot)
            return cachedRejections.ToArray();
    }

    /// <summary>
    /// Both counts leave out the demo listing: by its IsDemo flag for stored listings and by its
    /// ulong.MaxValue id for matches.
    /// </summary>
    public PartyFinderSearchHealth GetHealth()
    {
        lock (syncRoot)
        {
            return new PartyFinderSearchHealth(
                lastListingReceivedAt,
                lastBatchCompletedAt,
                lastCompletedBatchNumber,
                listingsInspected,
                receivedListings.Count(pair => !pair.Value.IsDemo),
                cachedMatches.Count(match => match.ListingId != ulong.MaxValue),
                lastError);
        }
    }

    public PartyFinderSearchScanStatus GetFullScanStatus()
    {
        return fullScanCoordinator.GetStatus();
    }

    /// <summary>
    /// Refuses once disposed, because the listing and framework handlers are unsubscribed by then
    /// and a scan would feed nothing here.
    /// </summary>
    public bool StartFullSearch(out string message)
    {
        if (disposed)
        {
            message = "Party Finder Search is disabled.";
            return false;
        }

        return fullScanCoordinator.Start(out message);
    }

    public void CancelFullSearch()
    {
        fullScanCoordinator.Cancel();
    }

    public string GetDebugLog()
    {
        lock (syncRoot)
            return string.Join(Environment.NewLine, debugEntries);
    }

    public int GetDebugEntryCount()
    {
        lock (syncRoot)
            return debugEntries.Count;
    }

    public void ClearDebugLog()
    {
        lock (syncRoot)
            debugEntries.Clear();
    }

    /// <summary>
    /// Drops stored listings and caches but keeps the debug log, party snapshot and health
    /// counters. Because notification fingerprints are cleared too, any listing that matches again
    /// afterwards notifies again.
    /// </summary>
    public void Clear()
    {
        lock (syncRoot)
        {
            receivedListings.Clear();
            notificationFingerprints.Clear();
            batchTracker.Reset();
            cachedMatches = [];
            cachedRejections = [];
            nextTimerRecalculationAt = DateTimeOffset.MaxValue;
        }
    }

    /// <summary>
    /// Rebuilds at once instead of waiting for the once-a-second fingerprint check. It also stores
    /// the new options fingerprint, so the next tick does not rebuild a second time for the same
    /// change.
    /// </summary>
    public void RefreshConfiguration()
    {
        lock (syncRoot)
        {
            configuration.PartyFinderSearch.Normalize();
            optionsFingerprint = configuration.PartyFinderSearch.GetMatchFingerprint();
            RebuildCacheLocked(DateTimeOffset.UtcNow);
        }
    }

    /// <summary>
    /// Builds a synthetic listing from the current options, taking the first allowed value of each
    /// list or a fixed default when the list is empty. It is stored under ulong.MaxValue with
    /// IsDemo set.
    /// </summary>
    public void AddDemoMatch()
    {
        var now = DateTimeOffset.UtcNow;
        var options = configuration.PartyFinderSearch;
        options.Normalize();
        var party = GetConfiguredParty(options, allowDemoFallback: true);
        var masks = party.Select(member => member.JobMask).ToArray();
        // FirstOrDefault on an empty list of strings yields null, so a fixed category name is used
        // instead.
        var category = options.AllowedCategories.FirstOrDefault() ?? "High-end Duty";
        // Duty is 0 when no duties are configured; the display name below then falls back to a
        // fixed duty title.
        var duty = options.AllowedDutyIds.FirstOrDefault();
        var objective = options.AllowedObjectives.FirstOrDefault();
        // For enum lists, FirstOrDefault on an empty list returns the enum's default value, so an
        // explicit fallback is set whenever the list is empty.
        if (options.AllowedObjectives.Count == 0)
            objective = PartyFinderSearchObjective.Practice;

        var completion = options.AllowedCompletionStatuses.FirstOrDefault();
        if (options.AllowedCompletionStatuses.Count == 0)
            completion = PartyFinderSearchCompletionStatus.None;

        var loot = options.AllowedLootRules.FirstOrDefault();
        if (options.AllowedLootRules.Count == 0)
            loot = PartyFinderSearchLootRule.Normal;

        var settings = PartyFinderSearchDutyFinderSetting.None;
        if (options.UnrestrictedParty == PartyFinderSearchFlagRequirement.Required)
            settings |= PartyFinderSearchDutyFinderSetting.UnrestrictedParty;

        if (options.MinimumItemLevelSync == PartyFinderSearchFlagRequirement.Required)
            settings |= PartyFinderSearchDutyFinderSetting.MinimumItemLevel;

        if (options.SilenceEcho == PartyFinderSearchFlagRequirement.Required)
            settings |= PartyFinderSearchDutyFinderSetting.SilenceEcho;

        var onePlayerPerJob = options.OnePlayerPerJob == PartyFinderSearchFlagRequirement.Required;
        // At least 700 and at least the configured minimum, then capped by a positive maximum. For
        // example, minimum 0 and maximum 690 gives 690, while minimum 720 and no maximum gives
        // 720.
        var itemLevel = Math.Max(700, options.MinimumItemLevelRequirement);
        if (options.MaximumItemLevelRequirement > 0)
            itemLevel = Math.Min(itemLevel, options.MaximumItemLevelRequirement);

        // Open slots are at least 2, at least the party size and at least the configured minimum.
        // For example, a party of 3 with a minimum of 5 gives 5 open slots, and capacity becomes 2
        // + 5 = 7, clamped to 1..48.
        var openSlots = Math.Max(Math.Max(2, party.Count), options.MinimumOpenSlots);
        var filled = 2;
        var capacity = (byte)Math.Clamp(filled + openSlots, 1, 48);
        // At least 25 minutes; a MinimumRemainingMinutes of 40 gives 2400 seconds.
        var remainingSeconds = Math.Max(25 * 60, options.MinimumRemainingMinutes * 60);
        var description = "Practice from start. Your configured search jobs are welcome.";
        // Required keywords are appended to the description, with commas, semicolons and newlines
        // turned into spaces.
        if (!string.IsNullOrWhiteSpace(options.RequiredKeywords))
            description += " " + options.RequiredKeywords.Replace(',', ' ').Replace(';', ' ').Replace('\n', ' ');

        // Arguments follow the same positions as in OnReceiveListing. The data-center flag is set
        // unless the area mode is WorldOnly, and no present jobs are given (null).
        var candidate = new PartyFinderSearchCandidate(
            category,
            description,
            options.AreaMode != PartyFinderSearchAreaMode.WorldOnly,
            true,
            itemLevel,
            openSlots,
            remainingSeconds,
            masks,
            duty,
            objective,
            completion,
            null,
            onePlayerPerJob,
            loot,
            settings);

        // The final true marks the entry as IsDemo. That excludes it from health counts and
        // snapshot pruning and lets rebuilds give it the demo party fallback, while its
        // ulong.MaxValue id keeps it out of notifications.
        var listing = new StoredListing(
            ulong.MaxValue,
            "Zero Example",
            "Light",
            duty > 0 ? $"Selected duty #{duty}" : "Futures Rewritten (Ultimate)",
            category,
            description,
            (byte)filled,
            capacity,
            candidate.IsDataCenter,
            true,
            (ushort)Math.Clamp(itemLevel, 0, ushort.MaxValue),
            now,
            now.AddSeconds(remainingSeconds),
            candidate,
            true);

        lock (syncRoot)
        {
            // The fixed key means a repeated call replaces the previous demo instead of adding
            // another.
            receivedListings[ulong.MaxValue] = listing;
            RebuildCacheLocked(now);
        }
    }

    /// <summary>
    /// The chat link takes a uint id. Ids above uint.MaxValue, which include the demo's
    /// ulong.MaxValue, are refused, as are expired matches; both cases return false without
    /// printing.
    /// </summary>
    public bool SendListingLinkToChat(PartyFinderSearchListing match)
    {
        if (match.ListingId > uint.MaxValue || match.ExpiresAt <= DateTimeOffset.UtcNow)
            return false;

        try
        {
            var message = new Dalamud.Game.Text.SeStringHandling.SeString(
                new TextPayload("[ZeroTweaks] "));
            message.Append(Dalamud.Game.Text.SeStringHandling.SeString.CreatePartyFinderLink(
                (uint)match.ListingId,
                match.LeaderName,
                match.IsCrossWorld));
            chatGui.Print(message);
            return true;
        }
        catch (Exception ex)
        {
            SetError("Could not create a Party Finder Search chat link.", ex);
            return false;
        }
    }

    /// <summary>
    /// Returns false for the demo id, for an expired match, when the agent is unavailable, or when
    /// OpenListing reports failure. Exceptions are recorded through SetError rather than thrown.
    /// </summary>
    public unsafe bool OpenListingDirectly(PartyFinderSearchListing match)
    {
        if (match.ListingId == ulong.MaxValue || match.ExpiresAt <= DateTimeOffset.UtcNow)
            return false;

        try
        {
            var agent = AgentLookingForGroup.Instance();
            return agent != null && agent->OpenListing(match.ListingId);
        }
        catch (Exception ex)
        {
            SetError("Could not open a Party Finder Search result.", ex);
            return false;
        }
    }

    /// <summary>
    /// Only unsubscribes; stored state stays readable. The disposed flag makes StartFullSearch
    /// refuse and makes a late framework callback return at once.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
            return;

        disposed = true;
        partyFinderGui.ReceiveListing -= OnReceiveListing;
        framework.Update -= OnFrameworkUpdate;
        fullScanCoordinator.ScanStarted -= OnFullScanStarted;
        fullScanCoordinator.ScanCompleted -= OnFullScanCompleted;
        fullScanCoordinator.ScanAborted -= OnFullScanAborted;
    }

    /// <summary>
    /// Called every frame, but the throttle below limits real work to one pass every 200 ms.
    /// </summary>
    private void OnFrameworkUpdate(IFramework _)
    {
        var now = DateTimeOffset.UtcNow;
        if (disposed || now < nextFrameworkCheckAt)
            return;

        nextFrameworkCheckAt = now.AddMilliseconds(200);
        try
        {
            var notifications = new List<PartyFinderSearchListing>();

            lock (syncRoot)
            {
                // The tracker decides from the batches it has observed and the current time
                // whether a batch has finished. When one has and no full scan is running, the
                // cache is rebuilt once per batch rather than once per listing.
                if (batchTracker.TryComplete(now, out var previousBatchIds, out var batchNumber))
                {
                    lastBatchCompletedAt = now;
                    lastCompletedBatchNumber = batchNumber;
                    AddDebugLocked(
                        $"BATCH COMPLETE batch={batchNumber} received={previousBatchIds.Count} " +
                        $"scanRunning={participatingInFullScan}");
                    if (!participatingInFullScan)
                    {
                        RebuildCacheLocked(now);
                        notifications.AddRange(FindChangedNotificationsLocked());
                    }
                }
            }

            // nextPartyRefreshAt is only touched on this path, and the party list is read and
            // hashed before taking the lock; only the swap and the comparison happen under it.
            if (now >= nextPartyRefreshAt)
            {
                nextPartyRefreshAt = now.AddSeconds(1);
                var freshParty = ReadPartyMembers();
                var freshFingerprint = GetPartyFingerprint(freshParty);
                lock (syncRoot)
                {
                    partySnapshot = freshParty;
                    // Recomputed here on every party refresh, so option edits that bypass
                    // RefreshConfiguration still lead to a rebuild within about a second.
                    var freshOptionsFingerprint = configuration.PartyFinderSearch.GetMatchFingerprint();
                    // Any of three triggers rebuilds: a party change, an option change, or
                    // reaching the timer. During a full scan the stored fingerprints are not
                    // updated, so a change made meanwhile still registers on the first refresh
                    // after the scan.
                    if (!participatingInFullScan &&
                        (freshFingerprint != partyFingerprint ||
                        freshOptionsFingerprint != optionsFingerprint ||
                        now >= nextTimerRecalculationAt))
                    {
                        partyFingerprint = freshFingerprint;
                        optionsFingerprint = freshOptionsFingerprint;
                        RebuildCacheLocked(now);
                        notifications.AddRange(FindChangedNotificationsLocked());
                    }
                }
            }

            // The list is filled under the lock but shown only after release, so notification and
            // sound calls run without holding syncRoot.
            foreach (var match in notifications)
                ShowNotification(match);
        }
        catch (Exception ex)
        {
            SetError("Could not refresh Party Finder Search state.", ex);
        }
    }

    /// <summary>
    /// Converts one listing into a stored record with a matcher candidate. Matching here happens
    /// only for the debug decision line; cache rebuilds wait for batch completion or scan
    /// completion.
    /// </summary>
    private void OnReceiveListing(IPartyFinderListing listing, IPartyFinderListingEventArgs eventArgs)
    {
        try
        {
            var now = DateTimeOffset.UtcNow;
            // Every listing is kept at least 60 seconds; one reporting 30 seconds remaining
            // expires 60 seconds from now.
            var expiresAt = now.AddSeconds(Math.Max(60, (int)listing.SecondsRemaining));
            // Capacity is the larger of filled and available, so openSlots never goes negative.
            // Filled 3 with 8 available gives capacity 8 and 5 open; filled 5 with 3 available
            // gives capacity 5 and 0 open.
            var capacity = (byte)Math.Max(listing.SlotsFilled, (int)listing.SlotsAvailable);
            var openSlots = Math.Max(0, capacity - listing.SlotsFilled);
            var slots = listing.Slots.ToArray();
            // Each slot's accepted job flags are ORed into one mask. Slots whose mask is 0 accept
            // no job and are left out of canFill.
            var slotMasks = slots
                .Select(slot => slot.Accepting.Aggregate(0UL, (mask, job) => mask | (ulong)job))
                .ToArray();
            var canFill = slotMasks.Where(mask => mask != 0).ToArray();
            // Zero entries are skipped and repeated job ids are kept once.
            var jobsPresent = listing.RawJobsPresent
                .Where(jobId => jobId > 0)
                .Select(jobId => (uint)jobId)
                .Distinct()
                .ToArray();
            var onePlayerPerJob = listing[SearchAreaFlags.OnePlayerPerJob];
            var description = listing.Description.TextValue.Trim();
            var category = listing.Category.ToString();
            var dataCenterSearch = listing[SearchAreaFlags.DataCentre];
            var candidate = new PartyFinderSearchCandidate(
                category,
                description,
                dataCenterSearch,
                listing.BeginnersWelcome,
                listing.MinimumItemLevel,
                openSlots,
                listing.SecondsRemaining,
                canFill,
                listing.RawDuty,
                (PartyFinderSearchObjective)listing.Objective,
                (PartyFinderSearchCompletionStatus)listing.Conditions,
                jobsPresent,
                onePlayerPerJob,
                (PartyFinderSearchLootRule)listing.LootRules,
                (PartyFinderSearchDutyFinderSetting)listing.DutyFinderSettings);

            var stored = new StoredListing(
                listing.Id,
                listing.Name.TextValue,
                ResolveWorldName(listing),
                ResolveDutyName(listing),
                category,
                description,
                listing.SlotsFilled,
                capacity,
                dataCenterSearch,
                listing.BeginnersWelcome,
                listing.MinimumItemLevel,
                now,
                expiresAt,
                candidate);

            // Runs before the lock is taken; AddDebug then locks separately for each line it
            // writes.
            WriteReceivedListingDebug(
                listing,
                eventArgs,
                slots,
                slotMasks,
                jobsPresent,
                onePlayerPerJob,
                capacity,
                openSlots);

            lock (syncRoot)
            {
                // The tracker sees every listing with its batch number, which is what later lets
                // TryComplete report a finished batch.
                batchTracker.Observe(eventArgs.BatchNumber, listing.Id, now);
                listingsInspected++;
                lastListingReceivedAt = now;
                // A successfully received listing clears any earlier error shown by GetHealth.
                lastError = string.Empty;
                // Expired entries are pruned before insertion, so the dictionary is trimmed on
                // each received listing as well as on each rebuild.
                RemoveExpiredListingsLocked(now);
                receivedListings[listing.Id] = stored;
                // The debug decision matches against the current party without demo fallback, and
                // uses the remaining seconds as received rather than a recalculated value.
                if (configuration.PartyFinderSearchDebugLogging)
                {
                    var options = configuration.PartyFinderSearch;
                    var configuredParty = GetConfiguredParty(options, allowDemoFallback: false);
                    var matched = PartyFinderSearchMatcher.TryMatch(
                        options,
                        configuredParty,
                        candidate,
                        out _,
                        out var outcome);
                    AddDebugLocked(
                        $"DECISION id={stored.ListingId} duty=\"{stored.DutyName}\" " +
                        $"result={(matched ? "MATCH" : "REJECT")} " +
                        $"configured=[{FormatConfiguredParty(configuredParty)}] reason=\"{outcome}\"");
                }
            }
        }
        catch (Exception ex)
        {
            SetError("Could not inspect a Party Finder Search listing.", ex);
        }
    }

    /// <summary>
    /// The tracker is reset so that batches received before the scan do not complete during it.
    /// </summary>
    private void OnFullScanStarted()
    {
        lock (syncRoot)
        {
            participatingInFullScan = true;
            batchTracker.Reset();
            lastError = string.Empty;
            AddDebugLocked("FULL SCAN START");
        }
    }

    /// <summary>
    /// A completion without a preceding start is ignored. Otherwise every stored non-demo listing
    /// whose id is absent from the scan's set is removed before the rebuild, and notifications are
    /// shown after the lock is released.
    /// </summary>
    private void OnFullScanCompleted(IReadOnlySet<ulong> listingIds)
    {
        List<PartyFinderSearchListing> notifications;
        var now = DateTimeOffset.UtcNow;
        lock (syncRoot)
        {
            if (!participatingInFullScan)
                return;

            participatingInFullScan = false;
            var removed = RemoveListingsMissingFromSnapshotLocked(listingIds);
            lastBatchCompletedAt = now;
            RebuildCacheLocked(now);
            notifications = FindChangedNotificationsLocked().ToList();
            AddDebugLocked($"FULL SCAN COMPLETE native={listingIds.Count} removed={removed}");
        }
        foreach (var match in notifications)
            ShowNotification(match);
    }

    /// <summary>
    /// No listings are pruned on abort; the cache is rebuilt from whatever is stored. On failure,
    /// as opposed to cancellation, the coordinator's status message becomes lastError.
    /// </summary>
    private void OnFullScanAborted(bool cancelled)
    {
        var now = DateTimeOffset.UtcNow;
        lock (syncRoot)
        {
            if (!participatingInFullScan)
                return;

            participatingInFullScan = false;
            RebuildCacheLocked(now);
            if (cancelled)
                AddDebugLocked("FULL SCAN CANCELLED");
            else
            {
                lastError = fullScanCoordinator.GetStatus().Message;
                AddDebugLocked($"FULL SCAN FAILED message=\"{lastError}\"");
            }
        }
    }

    /// <summary>
    /// Must be called with syncRoot held. Drops expired listings, rematches every stored listing
    /// with its remaining time recomputed, and resets nextTimerRecalculationAt to the soonest
    /// future moment when any listing's result can change.
    /// </summary>
    private void RebuildCacheLocked(DateTimeOffset now)
    {
        RemoveExpiredListingsLocked(now);
        var options = configuration.PartyFinderSearch;
        options.Normalize();
        var matches = new List<PartyFinderSearchListing>();
        var rejections = new List<PartyFinderSearchRejection>();
        nextTimerRecalculationAt = DateTimeOffset.MaxValue;

        foreach (var stored in receivedListings.Values)
        {
            // Only the demo listing gets the demo party fallback; real listings are matched
            // against an empty party when none is configured.
            var party = GetConfiguredParty(options, stored.IsDemo);
            // Rounding up counts 0.2 seconds left as 1 second, and a negative value (already past
            // expiry) is clamped to 0.
            var remainingSeconds = Math.Max(0, (int)Math.Ceiling((stored.ExpiresAt - now).TotalSeconds));
            var live = stored.Candidate with { RemainingSeconds = remainingSeconds };
            if (PartyFinderSearchMatcher.TryMatch(options, party, live, out var matchingMembers, out var outcome))
            {
                matches.Add(CreateMatch(stored, matchingMembers));
            }
            else
            {
                rejections.Add(new PartyFinderSearchRejection(
                    stored.ListingId,
                    stored.DutyName,
                    stored.LeaderName,
                    outcome,
                    stored.SeenAt));
            }

            // The next check is when remaining time falls to MinimumRemainingMinutes, or at expiry
            // if that point has passed. Expiry in 30 min with a minimum of 20 schedules the check
            // in 10 min; expiry in 15 min with a minimum of 20 schedules it at expiry.
            var recalculatedExpiry = stored.ExpiresAt;
            if (options.MinimumRemainingMinutes > 0)
            {
                var requiredExpiry = stored.ExpiresAt.AddMinutes(-options.MinimumRemainingMinutes);
                if (requiredExpiry > now)
                    recalculatedExpiry = requiredExpiry;
            }

            if (recalculatedExpiry > now && recalculatedExpiry < nextTimerRecalculationAt)
                nextTimerRecalculationAt = recalculatedExpiry;
        }

        cachedMatches = SortMatches(matches, options.SortMode).ToArray();
        // Newest-seen rejections come first, capped at MaximumRejections.
        cachedRejections = rejections
            .OrderByDescending(rejection => rejection.SeenAt)
            .Take(MaximumRejections)
            .ToArray();
    }

    /// <summary>
    /// Copies the stored record into the public result type, adding the matched member names; open
    /// slots are the count computed when the listing was received.
    /// </summary>
    private PartyFinderSearchListing CreateMatch(
        StoredListing stored,
        IReadOnlyList<string> matchingMembers)
    {
        return new PartyFinderSearchListing(
            stored.ListingId,
            stored.LeaderName,
            stored.WorldName,
            stored.DutyName,
            stored.Category,
            stored.Description,
            stored.SlotsFilled,
            stored.PartyCapacity,
            stored.Candidate.OpenSlots,
            stored.IsCrossWorld,
            stored.BeginnersWelcome,
            stored.MinimumItemLevel,
            matchingMembers,
            stored.SeenAt,
            stored.ExpiresAt,
            stored.Candidate.DutyId,
            stored.Candidate.Objective,
            stored.Candidate.CompletionStatus,
            stored.Candidate.OnePlayerPerJob,
            stored.Candidate.LootRule,
            stored.Candidate.DutyFinderSettings);
    }

    /// <summary>
    /// Every mode except Newest breaks ties by the number of matching members. The default mode
    /// orders by matching members, then open slots, then most recently seen. LINQ ordering is
    /// stable, so remaining ties keep dictionary enumeration order.
    /// </summary>
    private static IEnumerable<PartyFinderSearchListing> SortMatches(
        IEnumerable<PartyFinderSearchListing> matches,
        PartyFinderSearchSortMode sortMode)
    {
        return sortMode switch
        {
            PartyFinderSearchSortMode.MostRemainingTime => matches
                .OrderByDescending(match => match.ExpiresAt)
                .ThenByDescending(match => match.MatchingMembers.Count),
            PartyFinderSearchSortMode.MostOpenSlots => matches
                .OrderByDescending(match => match.OpenSlots)
                .ThenByDescending(match => match.MatchingMembers.Count),
            PartyFinderSearchSortMode.LowestItemLevel => matches
                .OrderBy(match => match.MinimumItemLevel)
                .ThenByDescending(match => match.MatchingMembers.Count),
            PartyFinderSearchSortMode.HighestItemLevel => matches
                .OrderByDescending(match => match.MinimumItemLevel)
                .ThenByDescending(match => match.MatchingMembers.Count),
            PartyFinderSearchSortMode.Newest => matches.OrderByDescending(match => match.SeenAt),
            _ => matches
                .OrderByDescending(match => match.MatchingMembers.Count)
                .ThenByDescending(match => match.OpenSlots)
                .ThenByDescending(match => match.SeenAt)
        };
    }

    /// <summary>
    /// Fingerprints are recorded for every real match even when notifications and sound are both
    /// off. Turning notifications on later therefore only alerts for listings that change
    /// afterwards.
    /// </summary>
    private PartyFinderSearchListing[] FindChangedNotificationsLocked()
    {
        var changed = new List<PartyFinderSearchListing>();
        foreach (var match in cachedMatches.Where(match => match.ListingId != ulong.MaxValue))
        {
            var fingerprint = GetNotificationFingerprint(match);
            if (!notificationFingerprints.TryGetValue(match.ListingId, out var previous) || previous != fingerprint)
            {
                notificationFingerprints[match.ListingId] = fingerprint;
                if (configuration.PartyFinderSearch.Notifications ||
                    configuration.PartyFinderSearch.NotificationSoundId > 0)
                    changed.Add(match);
            }
        }

        return changed.ToArray();
    }

    /// <summary>
    /// Covers listing content and the matched member names in order. Remaining time and seen time
    /// are left out, so a listing whose only difference is its clock does not notify again.
    /// </summary>
    private static int GetNotificationFingerprint(PartyFinderSearchListing match)
    {
        var hash = new HashCode();
        hash.Add(match.DutyId);
        hash.Add(match.Description, StringComparer.Ordinal);
        hash.Add(match.SlotsFilled);
        hash.Add(match.PartyCapacity);
        hash.Add(match.OpenSlots);
        hash.Add(match.MinimumItemLevel);
        hash.Add(match.Objective);
        hash.Add(match.CompletionStatus);
        hash.Add(match.OnePlayerPerJob);
        hash.Add(match.LootRule);
        hash.Add(match.DutyFinderSettings);
        foreach (var member in match.MatchingMembers)
            hash.Add(member, StringComparer.Ordinal);

        return hash.ToHashCode();
    }

    /// <summary>
    /// Demo entries are kept; the removed count is returned for the scan-complete debug line.
    /// </summary>
    private int RemoveListingsMissingFromSnapshotLocked(IReadOnlySet<ulong> currentIds)
    {
        var removed = receivedListings
            .Where(pair => !pair.Value.IsDemo && !currentIds.Contains(pair.Key))
            .Select(pair => pair.Key)
            .ToArray();
        foreach (var id in removed)
        {
            receivedListings.Remove(id);
            notificationFingerprints.Remove(id);
        }

        return removed.Length;
    }

    /// <summary>
    /// Uses &lt;= now, so a listing expires at its exact expiry instant. Its fingerprint is dropped
    /// too, so if the same id arrives again it can notify again.
    /// </summary>
    private void RemoveExpiredListingsLocked(DateTimeOffset now)
    {
        foreach (var id in receivedListings
            .Where(pair => pair.Value.ExpiresAt <= now)
            .Select(pair => pair.Key)
            .ToArray())
        {
            receivedListings.Remove(id);
            notificationFingerprints.Remove(id);
        }
    }

    /// <summary>
    /// Skips members whose job is not in the catalog or whose name is blank. Duplicates are removed
    /// by content id, or by name@world when the content id is 0. Runs outside the lock from the
    /// framework tick.
    /// </summary>
    private PartyFinderSearchPartyMember[] ReadPartyMembers()
    {
        return partyList
            .Select(member =>
            {
                var jobId = member.ClassJob.RowId;
                if (!PartyFinderSearchJobCatalog.TryGet(jobId, out var job))
                    return null;

                var name = member.Name.TextValue.Trim();
                if (string.IsNullOrWhiteSpace(name))
                    return null;

                return new PartyFinderSearchPartyMember(
                    member.ContentId,
                    name,
                    ResolvePartyWorldName(member),
                    jobId,
                    job.Abbreviation,
                    job.Role,
                    job.Mask);
            })
            .Where(member => member != null)
            .Select(member => member!)
            .DistinctBy(member => member.ContentId == 0
                ? $"{member.Name}@{member.WorldName}"
                : member.ContentId.ToString())
            .ToArray();
    }

    /// <summary>
    /// The hash depends on member order, so a reordered party list also counts as a change and
    /// triggers a rebuild.
    /// </summary>
    private static int GetPartyFingerprint(IEnumerable<PartyFinderSearchPartyMember> party)
    {
        var hash = new HashCode();
        foreach (var member in party)
        {
            hash.Add(member.ContentId);
            hash.Add(member.JobId);
            hash.Add(member.Name, StringComparer.Ordinal);
            hash.Add(member.WorldName, StringComparer.Ordinal);
        }

        return hash.ToHashCode();
    }

    /// <summary>
    /// Manual mode builds the party from ManualJobIds; otherwise the last party snapshot is used.
    /// The demo party replaces an empty result only when allowDemoFallback is true.
    /// </summary>
    private IReadOnlyList<PartyFinderSearchPartyMember> GetConfiguredParty(
        PartyFinderSearchOptions options,
        bool allowDemoFallback)
    {
        var party = options.JobSource == PartyFinderSearchJobSource.Manual
            ? PartyFinderSearchJobCatalog.CreateManualParty(options.ManualJobIds)
            : partySnapshot;

        return allowDemoFallback && party.Count == 0 ? DemoParty : party;
    }

    /// <summary>
    /// Writes nothing unless debug logging is enabled. The leader name is replaced when anonymizing
    /// is on, and one SLOT line is written per slot with its computed mask, or 0 if no mask exists
    /// at that index.
    /// </summary>
    private void WriteReceivedListingDebug(
        IPartyFinderListing listing,
        IPartyFinderListingEventArgs eventArgs,
        IReadOnlyList<PartyFinderSlot> slots,
        IReadOnlyList<ulong> slotMasks,
        IReadOnlyList<uint> jobsPresent,
        bool onePlayerPerJob,
        byte capacity,
        int openSlots)
    {
        if (!configuration.PartyFinderSearchDebugLogging)
            return;

        var leader = configuration.PartyFinderSearchDebugAnonymize
            ? "<hidden>"
            : listing.Name.TextValue;
        AddDebug(
            $"RECEIVE batch={eventArgs.BatchNumber} visible={eventArgs.Visible} " +
            $"id={listing.Id} leader=\"{leader}\" duty=\"{ResolveDutyName(listing)}\" " +
            $"dutyId={listing.RawDuty} category={listing.Category} searchArea={listing.SearchArea} " +
            $"onePlayerPerJob={onePlayerPerJob} loot={listing.LootRules} " +
            $"dutyFinder={listing.DutyFinderSettings} filled={listing.SlotsFilled} " +
            $"slotsAvailable={listing.SlotsAvailable} capacity={capacity} calculatedOpen={openSlots} " +
            $"receivedOpenSlotCount={slots.Count} jobsPresent=[{FormatJobIds(jobsPresent)}]");
        for (var index = 0; index < slots.Count; index++)
        {
            var accepted = string.Join(", ", slots[index].Accepting
                .Select(job => $"{job}=0x{(ulong)job:X}"));
            var mask = index < slotMasks.Count ? slotMasks[index] : 0;
            AddDebug(
                $"SLOT id={listing.Id} index={index} mask=0x{mask:X} accepting=[{accepted}]");
        }
    }

    /// <summary>
    /// Lock-taking wrapper for callers that do not already hold syncRoot.
    /// </summary>
    private void AddDebug(string message)
    {
        lock (syncRoot)
            AddDebugLocked(message);
    }

    /// <summary>
    /// Requires syncRoot to be held. Entries are stamped with local time, and once the count
    /// exceeds MaximumDebugEntries the oldest are removed: at 601 entries the first one goes.
    /// </summary>
    private void AddDebugLocked(string message)
    {
        if (!configuration.PartyFinderSearchDebugLogging)
            return;

        debugEntries.Add($"[{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz}] {message}");
        if (debugEntries.Count > MaximumDebugEntries)
            debugEntries.RemoveRange(0, debugEntries.Count - MaximumDebugEntries);

        Plugin.Log.Debug($"[PartyFinderSearch] {message}");
    }

    /// <summary>
    /// Member names are hidden when anonymizing; job abbreviation, id and mask are always shown.
    /// </summary>
    private string FormatConfiguredParty(IReadOnlyList<PartyFinderSearchPartyMember> party)
    {
        return string.Join(", ", party.Select(member =>
        {
            var name = configuration.PartyFinderSearchDebugAnonymize ? "<hidden>" : member.Name;
            return $"{name}:{member.JobAbbreviation}(id={member.JobId},mask=0x{member.JobMask:X})";
        }));
    }

    /// <summary>
    /// Ids unknown to the catalog are printed without an abbreviation.
    /// </summary>
    private static string FormatJobIds(IReadOnlyList<uint> jobIds)
    {
        return string.Join(", ", jobIds.Select(jobId =>
            PartyFinderSearchJobCatalog.TryGet(jobId, out var job)
                ? $"{job.Abbreviation}(id={jobId})"
                : $"id={jobId}"));
    }

    /// <summary>
    /// The popup depends on Notifications, but the sound call is made with the configured id either
    /// way. FindChangedNotificationsLocked only queues matches when at least one of the two is
    /// enabled.
    /// </summary>
    private void ShowNotification(PartyFinderSearchListing match)
    {
        var options = configuration.PartyFinderSearch;
        if (options.Notifications)
        {
            notificationManager.AddNotification(new Notification
            {
                Title = "Party Finder Search match",
                Content = $"{match.DutyName} • {string.Join(", ", match.MatchingMembers)}\n{match.Description}",
                Type = NotificationType.Success,
                InitialDuration = TimeSpan.FromSeconds(10)
            });
        }

        PartyFinderGilScanner.PlayNotificationSound(options.NotificationSoundId);
    }

    /// <summary>
    /// lastError is reported through GetHealth and cleared by the next received listing or scan
    /// start; the full exception goes to the plugin log.
    /// </summary>
    private void SetError(string message, Exception ex)
    {
        lock (syncRoot)
            lastError = message + " " + ex.Message;

        Plugin.Log.Warning(ex, message);
    }

    /// <summary>
    /// Falls back to "World &lt;row id&gt;" when the sheet lookup throws or yields a blank name.
    /// </summary>
    private static string ResolvePartyWorldName(Dalamud.Game.ClientState.Party.IPartyMember member)
    {
        try
        {
            var worldName = member.World.Value.Name.ExtractText();
            return string.IsNullOrWhiteSpace(worldName)
                ? $"World {member.World.RowId}"
                : worldName;
        }
        catch
        {
            return $"World {member.World.RowId}";
        }
    }

    /// <summary>
    /// Same fallback as ResolvePartyWorldName, applied to the listing's world.
    /// </summary>
    private static string ResolveWorldName(IPartyFinderListing listing)
    {
        try
        {
            var worldName = listing.World.Value.Name.ExtractText();
            return string.IsNullOrWhiteSpace(worldName)
                ? $"World {listing.World.RowId}"
                : worldName;
        }
        catch
        {
            return $"World {listing.World.RowId}";
        }
    }

    /// <summary>
    /// Falls back to the category text when the duty row cannot be read or has a blank name.
    /// </summary>
    private static string ResolveDutyName(IPartyFinderListing listing)
    {
        try
        {
            var name = listing.Duty.Value.Name.ExtractText();
            return string.IsNullOrWhiteSpace(name) ? listing.Category.ToString() : name;
        }
        catch
        {
            return listing.Category.ToString();
        }
    }

    /// <summary>
    /// Builds a DemoParty member on the fixed world "Light", taking abbreviation, role and mask
    /// from the catalog entry for the given job id.
    /// </summary>
    private static PartyFinderSearchPartyMember CreateDemoMember(ulong contentId, string name, uint jobId)
    {
        PartyFinderSearchJobCatalog.TryGet(jobId, out var job);
        return new PartyFinderSearchPartyMember(
            contentId,
            name,
            "Light",
            jobId,
            job.Abbreviation,
            job.Role,
            job.Mask);
    }

    /// <summary>
    /// Internal snapshot of one received listing. Candidate holds the matcher input as received,
    /// and IsDemo marks the synthetic entry from AddDemoMatch.
    /// </summary>
    private sealed record StoredListing(
        ulong ListingId,
        string LeaderName,
        string WorldName,
        string DutyName,
        string Category,
        string Description,
        byte SlotsFilled,
        byte PartyCapacity,
        bool IsCrossWorld,
        bool BeginnersWelcome,
        ushort MinimumItemLevel,
        DateTimeOffset SeenAt,
        DateTimeOffset ExpiresAt,
        PartyFinderSearchCandidate Candidate,
        bool IsDemo = false);
}
