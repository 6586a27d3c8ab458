/*
 * Collects listing ids across the segments of one Party Finder batch series and decides when it is
 * finished: after a segment numbered 0 arrives, or after five quiet seconds. The first Observe
 * after completion or Reset starts a fresh set. TryComplete returns a copy of the ids and the
 * highest batch number, then resets.
 */
using System;
using System.Collections.Generic;

namespace ZeroTweaks.Modules;

internal sealed class PartyFinderListingBatchTracker
{
    private static readonly TimeSpan MissingTerminalSegmentFallback = TimeSpan.FromSeconds(5);

    private readonly HashSet<ulong> listingIds = new();
    private DateTimeOffset lastReceivedAt;

    public bool IsReceiving { get; private set; }
    public bool HasStarted => IsReceiving;
    public bool HasTerminalSegment { get; private set; }
    public int LastBatchNumber { get; private set; } = -1;

    public void Observe(int batchNumber, ulong listingId, DateTimeOffset now)
    {
        if (!IsReceiving)
        {
            listingIds.Clear();
            IsReceiving = true;
        }

        // Keeps the highest number seen, not the latest one.
        LastBatchNumber = Math.Max(LastBatchNumber, batchNumber);
        listingIds.Add(listingId);
        lastReceivedAt = now;
        // A segment numbered 0 is treated as terminal; the flag remains set until completion or
        // Reset.
        HasTerminalSegment |= batchNumber == 0;
    }

    public bool TryComplete(DateTimeOffset now,
        out IReadOnlySet<ulong> currentListingIds, out int lastBatchNumber)
    {
        // Without a terminal segment, a listing last received 3 s ago keeps the series open, while
        // one received 6 s ago lets it complete.
        if (!IsReceiving
            || (!HasTerminalSegment && now - lastReceivedAt < MissingTerminalSegmentFallback))
        {
            currentListingIds = new HashSet<ulong>();
            lastBatchNumber = LastBatchNumber;
            return false;
        }

        IsReceiving = false;
        HasTerminalSegment = false;
        currentListingIds = new HashSet<ulong>(listingIds);
        lastBatchNumber = LastBatchNumber;
        listingIds.Clear();
        LastBatchNumber = -1;
        return true;
    }

    public void Reset()
    {
        IsReceiving = false;
        HasTerminalSegment = false;
        listingIds.Clear();
        LastBatchNumber = -1;
    }
}
