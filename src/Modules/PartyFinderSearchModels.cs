/*
 * Immutable positional records carry party finder search data: matching listings, rejected
 * listings with a reason, and a health snapshot of batch progress and counts. Being records, they
 * compare by value and can be copied with with-expressions.
 */
using System;
using System.Collections.Generic;

namespace ZeroTweaks.Modules;

/// <summary>
/// The trailing parameters from DutyId onward have defaults (0, None, false, Normal), so callers
/// may omit them. OpenSlots is stored independently of SlotsFilled and PartyCapacity.
/// </summary>
public sealed record PartyFinderSearchListing(
    ulong ListingId,
    string LeaderName,
    string WorldName,
    string DutyName,
    string Category,
    string Description,
    byte SlotsFilled,
    byte PartyCapacity,
    int OpenSlots,
    bool IsCrossWorld,
    bool BeginnersWelcome,
    ushort MinimumItemLevel,
    IReadOnlyList<string> MatchingMembers,
    DateTimeOffset SeenAt,
    DateTimeOffset ExpiresAt,
    uint DutyId = 0,
    PartyFinderSearchObjective Objective = PartyFinderSearchObjective.None,
    PartyFinderSearchCompletionStatus CompletionStatus = PartyFinderSearchCompletionStatus.None,
    bool OnePlayerPerJob = false,
    PartyFinderSearchLootRule LootRule = PartyFinderSearchLootRule.Normal,
    PartyFinderSearchDutyFinderSetting DutyFinderSettings = PartyFinderSearchDutyFinderSetting.None)
{
}

/// <summary>
/// Reason is free text, not an enum.
/// </summary>
public sealed record PartyFinderSearchRejection(
    ulong ListingId,
    string DutyName,
    string LeaderName,
    string Reason,
    DateTimeOffset SeenAt);

/// <summary>
/// Both timestamps are nullable, so readers must handle a missing value.
/// </summary>
public sealed record PartyFinderSearchHealth(
    DateTimeOffset? LastListingReceivedAt,
    DateTimeOffset? LastBatchCompletedAt,
    int LastBatchNumber,
    int ListingsInspected,
    int ActiveListings,
    int MatchCount,
    string LastError);
