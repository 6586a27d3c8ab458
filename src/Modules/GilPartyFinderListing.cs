/*
 * Immutable record of one Party Finder listing offering Gil: parsed amount (null if unstated),
 * party slots, and when it was seen and expires.
 */
using System;

namespace ZeroTweaks.Modules;

public sealed record GilPartyFinderListing(
    ulong ListingId,
    string LeaderName,
    string WorldName,
    string DutyName,
    string Category,
    string Description,
    long? GilAmount,
    byte SlotsFilled,
    byte PartyCapacity,
    bool IsCrossWorld,
    DateTimeOffset SeenAt,
    DateTimeOffset ExpiresAt);
