/*
 * Watches incoming Party Finder listings and keeps those whose trimmed description the Gil matcher
 * accepts and whose amount meets the configured minimum, stored by listing id until they expire.
 * Outside a full scan, a listing goes straight into the live set and can notify the player. While
 * the coordinator runs a full scan, listings are staged separately. When the scan completes, the
 * staged set replaces the live set. When it aborts without being cancelled, the staged set is
 * merged into the live set. A framework tick sweeps expired entries, and every dictionary and the
 * scan flag are touched only under one lock. Notifications are shown after that lock is released.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalamud.Game.Gui.PartyFinder.Types;
using Dalamud.Game.Text.SeStringHandling;
using Dalamud.Plugin.Services;
using Dalamud.Interface.ImGuiNotification;
using FFXIVClientStructs.FFXIV.Client.UI;
using FFXIVClientStructs.FFXIV.Client.UI.Agent;

namespace ZeroTweaks.Modules;

/// <summary>
/// Observes normal Party Finder batches and retains active listings containing Gil rewards.
/// </summary>
public sealed class PartyFinderGilScanner : IDisposable
{
    /// <summary>
    /// Every read or write of the three dictionaries and participatingInFullScan in this class
    /// happens inside a lock on this object.
    /// </summary>
    private readonly object syncRoot = new();
    private readonly IPartyFinderGui partyFinderGui;
    private readonly IChatGui chatGui;
    private readonly INotificationManager notificationManager;
    private readonly IFramework framework;
    private readonly Configuration configuration;
    private readonly PartyFinderFullScanCoordinator fullScanCoordinator;
    /// <summary>
    /// Live matches keyed by listing id; ulong.MaxValue is used only by the demo entry, which a
    /// completed full scan leaves in place.
    /// </summary>
    private readonly Dictionary<ulong, GilPartyFinderListing> matches = new();
    /// <summary>
    /// Hash of each listing's last stored content; a notification fires only for an id that is new
    /// or whose hash changed, so repeated batches of an unchanged listing stay silent.
    /// </summary>
    private readonly Dictionary<ulong, int> notificationFingerprints = new();
    /// <summary>
    /// Matches staged during a full scan; GetMatches does not see them until a completion or
    /// uncancelled abort merges them.
    /// </summary>
    private readonly Dictionary<ulong, GilPartyFinderListing> fullScanMatches = new();
    /// <summary>
    /// Earliest time of the next expiry sweep, which limits OnFrameworkUpdate to one sweep per 200
    /// ms.
    /// </summary>
    private DateTimeOffset nextFrameworkCheckAt;
    /// <summary>
    /// While true, OnReceiveListing stages or unstages listings in fullScanMatches instead of
    /// touching the live set.
    /// </summary>
    private bool participatingInFullScan;
    private bool disposed;

    internal PartyFinderGilScanner(IPartyFinderGui partyFinderGui, IFramework framework,
        IChatGui chatGui, INotificationManager notificationManager, Configuration configuration,
        PartyFinderFullScanCoordinator fullScanCoordinator)
    {
        this.partyFinderGui = partyFinderGui;
        this.framework = framework;
        this.chatGui = chatGui;
        this.notificationManager = notificationManager;
        this.configuration = configuration;
        this.fullScanCoordinator = fullScanCoordinator;

        // Dispose removes exactly these five subscriptions.
        partyFinderGui.ReceiveListing += OnReceiveListing;
        framework.Update += OnFrameworkUpdate;
        fullScanCoordinator.ScanStarted += OnFullScanStarted;
        fullScanCoordinator.ScanCompleted += OnFullScanCompleted;
        fullScanCoordinator.ScanAborted += OnFullScanAborted;
    }

    /// <summary>
    /// Purges expired entries first, then filters again by the current minimum, because the setting
    /// may have been raised after entries were stored. An unknown amount counts as 0, so it is
    /// hidden whenever a minimum is set: with a minimum of 500000, entries of 1.5m, null and 200k
    /// leave only 1.5m. The result is sorted by amount, then by most recently seen, and copied to
    /// an array so callers iterate outside the lock.
    /// </summary>
    public IReadOnlyList<GilPartyFinderListing> GetMatches()
    {
        lock (syncRoot)
        {
            RemoveExpiredMatches(DateTimeOffset.UtcNow);
            return matches.Values
                .Where(match => configuration.PartyFinderGilMinimumReward <= 0
                    || (match.GilAmount ?? 0) >= configuration.PartyFinderGilMinimumReward)
                .OrderByDescending(match => match.GilAmount ?? 0)
                .ThenByDescending(match => match.SeenAt)
                .ToArray();
        }
    }

    public PartyFinderSearchScanStatus GetFullScanStatus() => fullScanCoordinator.GetStatus();

    public bool StartFullSearch(out string message)
    {
        // Only the disposed flag is checked here; the coordinator decides whether a scan may start
        // and fills in the message.
        if (disposed)
        {
            message = "The Gil Party Finder scanner is disabled.";
            return false;
        }

        return fullScanCoordinator.Start(out message);
    }

    public void CancelFullSearch() => fullScanCoordinator.Cancel();

    /// <summary>
    /// Staged full-scan results and the scan flag are left alone, so a scan in progress still
    /// merges its results afterwards.
    /// </summary>
    public void Clear()
    {
        lock (syncRoot)
        {
            matches.Clear();
            notificationFingerprints.Clear();
        }
    }

    /// <summary>
    /// The demo uses id ulong.MaxValue, so OpenListingDirectly refuses it and a completed full scan
    /// keeps it; it still expires after ten minutes like a real match.
    /// </summary>
    public void AddDemoMatch()
    {
        var now = DateTimeOffset.UtcNow;
        var match = new GilPartyFinderListing(
            ulong.MaxValue,
            "Raiden Example",
            "Light",
            "The Unending Coil of Bahamut",
            "High-end Duty",
            "Need one helper for a clear. Paying 1.5m Gil after completion.",
            1_500_000,
            7,
            8,
            true,
            now,
            now.AddMinutes(10));

        lock (syncRoot)
        {
            matches[match.ListingId] = match;
        }
    }

    public bool SendListingLinkToChat(GilPartyFinderListing match)
    {
        // The link takes a 32-bit id, so ids above uint.MaxValue are rejected instead of
        // truncated; this includes the demo id, along with any expired listing.
        if (match.ListingId > uint.MaxValue || match.ExpiresAt <= DateTimeOffset.UtcNow)
            return false;

        try
        {
            var message = (SeString)"[ZeroTweaks] ";
            message.Append(SeString.CreatePartyFinderLink((uint)match.ListingId, match.LeaderName,
                match.IsCrossWorld));
            chatGui.Print(message);
            return true;
        }
        catch (Exception exception)
        {
            Plugin.Log.Warning(exception, "Could not create a Party Finder chat link.");
            return false;
        }
    }

    public unsafe bool OpenListingDirectly(GilPartyFinderListing match)
    {
        // The demo id and expired listings are refused; a null agent instance also yields false.
        if (match.ListingId == ulong.MaxValue || match.ExpiresAt <= DateTimeOffset.UtcNow)
            return false;

        try
        {
            var agent = AgentLookingForGroup.Instance();
            return agent is not null && agent->OpenListing(match.ListingId);
        }
        catch (Exception exception)
        {
            Plugin.Log.Warning(exception, "Could not open the Party Finder listing directly.");
            return false;
        }
    }

    /// <summary>
    /// Calling this again does nothing. It only unsubscribes and keeps stored matches; the disposed
    /// flag also stops frame sweeps and new full searches.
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

    private void OnFrameworkUpdate(IFramework frameworkInstance)
    {
        var now = DateTimeOffset.UtcNow;
        // Runs every frame; the 200 ms gate keeps the expiry sweep cheap, and the disposed check
        // covers a tick arriving after Dispose.
        if (disposed || now < nextFrameworkCheckAt)
            return;
        nextFrameworkCheckAt = now.AddMilliseconds(200);

        lock (syncRoot)
        {
            RemoveExpiredMatches(now);
        }
    }

    private void OnReceiveListing(IPartyFinderListing listing, IPartyFinderListingEventArgs args)
    {
        try
        {
            var now = DateTimeOffset.UtcNow;
            var description = listing.Description.TextValue.Trim();
            // No Gil offer means any earlier entry for this id is dropped, or unstaged during a
            // scan, so editing the offer out of a description removes the match.
            if (!PartyFinderGilMatcher.TryMatch(description, out var gilAmount))
            {
                lock (syncRoot)
                {
                    if (participatingInFullScan)
                        fullScanMatches.Remove(listing.Id);
                    else
                        RemoveListingLocked(listing.Id);
                }

                return;
            }

            // With a minimum set, a listing with no parsed amount or a smaller amount is removed
            // the same way.
            if (configuration.PartyFinderGilMinimumReward > 0
                && (!gilAmount.HasValue
                    || gilAmount.Value < configuration.PartyFinderGilMinimumReward))
            {
                lock (syncRoot)
                {
                    if (participatingInFullScan)
                        fullScanMatches.Remove(listing.Id);
                    else
                        RemoveListingLocked(listing.Id);
                }

                return;
            }

            // Expiry is at least 60 seconds away: 20 seconds remaining gives 60, while 1800 gives
            // 1800.
            var expiration = now.AddSeconds(Math.Max(60, (int)listing.SecondsRemaining));
            // Capacity comes from SlotsAvailable and the cross-world flag from the listing's
            // DataCentre search-area flag; world and duty names use fallbacks when lookups fail.
            var match = new GilPartyFinderListing(
                listing.Id,
                listing.Name.TextValue,
                ResolveWorldName(listing),
                ResolveDutyName(listing),
                listing.Category.ToString(),
                description,
                gilAmount,
                listing.SlotsFilled,
                listing.SlotsAvailable,
                listing[SearchAreaFlags.DataCentre],
                now,
                expiration);

            var shouldNotify = false;
            lock (syncRoot)
            {
                // A staged listing gets no expiry sweep, fingerprint update or notification here;
                // ApplyStagedMatchesLocked handles those when the scan ends.
                if (participatingInFullScan)
                {
                    fullScanMatches[listing.Id] = match;
                    return;
                }

                RemoveExpiredMatches(now);
                matches[listing.Id] = match;
                var fingerprint = GetNotificationFingerprint(match);
                // A notification needs either the popup or a sound enabled. The fingerprint is
                // stored even when both are off, so enabling them later does not announce listings
                // already seen unchanged.
                shouldNotify = (configuration.PartyFinderGilNotifications
                    || configuration.PartyFinderGilNotificationSoundId > 0)
                    && (!notificationFingerprints.TryGetValue(listing.Id, out var previous)
                        || previous != fingerprint);
                notificationFingerprints[listing.Id] = fingerprint;
            }

            // Shown after the lock is released, so notification and sound calls never run while
            // the lock is held.
            if (shouldNotify)
                ShowNotification(match);
        }
        catch (Exception exception)
        {
            // Any failure is logged and only this listing is skipped.
            Plugin.Log.Warning(exception, "Could not inspect a Party Finder listing.");
        }
    }

    private void OnFullScanStarted()
    {
        lock (syncRoot)
        {
            // Clearing the staging set keeps leftovers from an earlier scan out of this one.
            participatingInFullScan = true;
            fullScanMatches.Clear();
        }
    }

    private void OnFullScanCompleted(IReadOnlySet<ulong> currentListingIds)
    {
        var notifications = new List<GilPartyFinderListing>();
        lock (syncRoot)
        {
            // A scan whose start this instance did not observe is ignored.
            if (!participatingInFullScan)
                return;

            participatingInFullScan = false;
            // A completed scan replaces every live match except the demo entry with what the scan
            // found.
            ApplyStagedMatchesLocked(removePreviousMatches: true, notifications);
            fullScanMatches.Clear();
        }

        foreach (var match in notifications)
            ShowNotification(match);
    }

    private void OnFullScanAborted(bool cancelled)
    {
        var notifications = new List<GilPartyFinderListing>();
        lock (syncRoot)
        {
            if (!participatingInFullScan)
                return;

            participatingInFullScan = false;
            // A cancelled scan discards its staged matches; any other abort merges them without
            // removing existing matches.
            if (!cancelled)
                ApplyStagedMatchesLocked(removePreviousMatches: false, notifications);

            fullScanMatches.Clear();
        }

        foreach (var match in notifications)
            ShowNotification(match);
    }

    /// <summary>
    /// The caller must hold the lock. Fingerprints are snapshotted before removal, so a listing
    /// already known with unchanged content does not notify again even though its entry is deleted
    /// and re-added. For example, with live A (hash 1) and B, and staged A (hash 1) and C, B is
    /// removed, A stays silent and C is queued for notification.
    /// </summary>
    private void ApplyStagedMatchesLocked(bool removePreviousMatches,
        ICollection<GilPartyFinderListing> notifications)
    {
        var previousFingerprints = new Dictionary<ulong, int>(notificationFingerprints);
        if (removePreviousMatches)
        {
            // The keys are copied to an array because the dictionary is modified inside the loop,
            // and the demo id is kept.
            foreach (var listingId in matches.Keys.Where(id => id != ulong.MaxValue).ToArray())
            {
                matches.Remove(listingId);
                notificationFingerprints.Remove(listingId);
            }
        }

        foreach (var match in fullScanMatches.Values)
        {
            matches[match.ListingId] = match;
            var fingerprint = GetNotificationFingerprint(match);
            notificationFingerprints[match.ListingId] = fingerprint;
            if ((configuration.PartyFinderGilNotifications
                || configuration.PartyFinderGilNotificationSoundId > 0)
                && (!previousFingerprints.TryGetValue(match.ListingId, out var previous)
                    || previous != fingerprint))
            {
                notifications.Add(match);
            }
        }
    }

    /// <summary>
    /// Leader name and timestamps are left out, so seeing a listing again with only new SeenAt or
    /// ExpiresAt values does not notify. HashCode values differ between process runs and are only
    /// compared in memory.
    /// </summary>
    private static int GetNotificationFingerprint(GilPartyFinderListing match) =>
        HashCode.Combine(match.Description, match.GilAmount, match.SlotsFilled, match.PartyCapacity);

    /// <summary>
    /// Requires the lock; the expired ids are copied to an array before removal because the
    /// dictionary changes during the loop.
    /// </summary>
    private void RemoveExpiredMatches(DateTimeOffset now)
    {
        foreach (var listingId in matches
            .Where(pair => pair.Value.ExpiresAt <= now)
            .Select(pair => pair.Key)
            .ToArray())
        {
            matches.Remove(listingId);
            notificationFingerprints.Remove(listingId);
        }
    }

    private void RemoveListingLocked(ulong listingId)
    {
        matches.Remove(listingId);
        notificationFingerprints.Remove(listingId);
    }

    private void ShowNotification(GilPartyFinderListing match)
    {
        // A known amount is formatted with the current culture's digit grouping, for example
        // 1,500,000 Gil.
        var rewardText = match.GilAmount is { } gil ? $"{gil:N0} Gil" : "Gil reward";
        // The popup depends only on its own setting; the sound is always attempted, and
        // PlayNotificationSound ignores id 0.
        if (configuration.PartyFinderGilNotifications)
        {
            notificationManager.AddNotification(new Notification
            {
                Title = "Gil Party Finder match",
                Content = $"{rewardText} • {match.LeaderName}\n{match.Description}",
                Type = NotificationType.Success,
                InitialDuration = TimeSpan.FromSeconds(10)
            });
        }

        PlayNotificationSound(configuration.PartyFinderGilNotificationSoundId);
    }

    public static bool PlayNotificationSound(int soundId)
    {
        // Only ids 1 to 16 are played; any other id returns false without a call, and a failing
        // call is logged and also returns false.
        if (soundId is < 1 or > 16)
            return false;

        try
        {
            UIGlobals.PlayChatSoundEffect((uint)soundId);
            return true;
        }
        catch (Exception exception)
        {
            Plugin.Log.Warning(exception,
                "Could not play Party Finder notification sound {SoundId}.", soundId);
            return false;
        }
    }

    private static string ResolveWorldName(IPartyFinderListing listing)
    {
        try
        {
            var world = listing.World.Value.Name.ExtractText();
            // An empty name or a failed lookup both fall back to the text World followed by the
            // row id.
            return string.IsNullOrWhiteSpace(world) ? $"World {listing.World.RowId}" : world;
        }
        catch
        {
            return $"World {listing.World.RowId}";
        }
    }

    private static string ResolveDutyName(IPartyFinderListing listing)
    {
        try
        {
            var duty = listing.Duty.Value.Name.ExtractText();
            // An empty duty name or a failed lookup falls back to the listing's category text.
            return string.IsNullOrWhiteSpace(duty) ? listing.Category.ToString() : duty;
        }
        catch
        {
            return listing.Category.ToString();
        }
    }
}
