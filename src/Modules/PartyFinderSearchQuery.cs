/*
 * Declares two immutable positional records for party finder data: one for a party member with job
 * and role, and one for a listing with its filters and slot masks.
 */
using System.Collections.Generic;

namespace ZeroTweaks.Modules;

/// <summary>
/// JobMask is a 64-bit mask kept alongside the single JobId.
/// </summary>
public sealed record PartyFinderSearchPartyMember(
    ulong ContentId,
    string Name,
    string WorldName,
    uint JobId,
    string JobAbbreviation,
    PartyFinderSearchRole Role,
    ulong JobMask);

/// <summary>
/// Every parameter after SlotMasks has a default, so callers need to pass only the first eight
/// values.
/// </summary>
internal sealed record PartyFinderSearchCandidate(
    string Category,
    string Description,
    bool IsDataCenter,
    bool BeginnersWelcome,
    int MinimumItemLevel,
    int OpenSlots,
    int RemainingSeconds,
    IReadOnlyList<ulong> SlotMasks,
    uint DutyId = 0,
    PartyFinderSearchObjective Objective = PartyFinderSearchObjective.None,
    PartyFinderSearchCompletionStatus CompletionStatus = PartyFinderSearchCompletionStatus.None,
    IReadOnlyList<uint> JobsPresentJobIds = null!,
    bool OnePlayerPerJob = false,
    PartyFinderSearchLootRule LootRule = PartyFinderSearchLootRule.Normal,
    PartyFinderSearchDutyFinderSetting DutyFinderSettings = PartyFinderSearchDutyFinderSetting.None);
