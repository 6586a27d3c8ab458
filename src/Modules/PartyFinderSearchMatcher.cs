/*
 * Decides whether one party-finder listing suits a configured search and, if not, says why.
 * TryMatch applies a fixed sequence of filters and stops at the first one that fails, returning
 * through Reject. A listing that passes every filter then goes through a slot check. In AnyMember
 * mode a member matches when any open slot mask shares a bit with its job mask. In any other mode
 * each remaining member needs its own compatible slot, which CanAssignEveryMember finds by
 * backtracking. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZeroTweaks.Modules;

internal static class PartyFinderSearchMatcher
{
    /// <summary>
    /// For callers that need only the verdict and the matched names; the reason is discarded.
    /// </summary>
    public static bool TryMatch(
        PartyFinderSearchOptions options,
        IReadOnlyList<PartyFinderSearchPartyMember> party,
        PartyFinderSearchCandidate candidate,
        out IReadOnlyList<string> matchingMembers)
        => TryMatch(options, party, candidate, out matchingMembers, out _);

    public static bool TryMatch(
        PartyFinderSearchOptions options,
        IReadOnlyList<PartyFinderSearchPartyMember> party,
        PartyFinderSearchCandidate candidate,
        out IReadOnlyList<string> matchingMembers,
        out string decisionReason)
    {
        matchingMembers = [];
        decisionReason = string.Empty;

        // An empty party can never match, so this is tested before any listing field.
        if (party.Count == 0)
            return Reject("No configured search jobs.", out matchingMembers, out decisionReason);

        if (candidate.OpenSlots < options.MinimumOpenSlots)
            return Reject($"Only {candidate.OpenSlots} open slots; {options.MinimumOpenSlots} required.", out matchingMembers, out decisionReason);

        // Minutes are compared as seconds: with 5 configured the threshold is 300, so a listing
        // with 299 seconds left is rejected and one with 300 passes.
        if (candidate.RemainingSeconds < options.MinimumRemainingMinutes * 60)
            return Reject("The remaining-time filter was not met.", out matchingMembers, out decisionReason);

        // A bound of zero is ignored. Both bounds test the listing's own required level, so with a
        // minimum of 600 a listing asking for 590 is rejected.
        if (options.MinimumItemLevelRequirement > 0 && candidate.MinimumItemLevel < options.MinimumItemLevelRequirement)
            return Reject("The listing's required average item level is below the configured minimum.", out matchingMembers, out decisionReason);

        if (options.MaximumItemLevelRequirement > 0 && candidate.MinimumItemLevel > options.MaximumItemLevelRequirement)
            return Reject("The listing's required average item level is above the configured maximum.", out matchingMembers, out decisionReason);

        if (options.BeginnersWelcomeOnly && !candidate.BeginnersWelcome)
            return Reject("Beginners Welcome is not enabled.", out matchingMembers, out decisionReason);

        // Only these two modes restrict; any other area mode accepts both kinds of listing.
        if (options.AreaMode == PartyFinderSearchAreaMode.DataCenter && !candidate.IsDataCenter)
            return Reject("The listing is not Data Center-wide.", out matchingMembers, out decisionReason);

        if (options.AreaMode == PartyFinderSearchAreaMode.WorldOnly && candidate.IsDataCenter)
            return Reject("The listing is not World-only.", out matchingMembers, out decisionReason);

        // An empty list accepts every category; otherwise names compare case-insensitively.
        if (options.AllowedCategories.Count > 0 &&
            !options.AllowedCategories.Contains(candidate.Category, StringComparer.OrdinalIgnoreCase))
        {
            return Reject($"Category '{candidate.Category}' is not selected.", out matchingMembers, out decisionReason);
        }

        if (options.AllowedDutyIds.Count > 0 && !options.AllowedDutyIds.Contains(candidate.DutyId))
            return Reject($"Duty #{candidate.DutyId} is not selected.", out matchingMembers, out decisionReason);

        if (!MatchesFlagFilter(options.AllowedObjectives, candidate.Objective))
            return Reject($"Objective '{candidate.Objective}' is not selected.", out matchingMembers, out decisionReason);

        if (!MatchesFlagFilter(options.AllowedCompletionStatuses, candidate.CompletionStatus))
            return Reject($"Completion status '{candidate.CompletionStatus}' is not selected.", out matchingMembers, out decisionReason);

        if (options.AllowedLootRules.Count > 0 && !options.AllowedLootRules.Contains(candidate.LootRule))
            return Reject($"Loot rule '{candidate.LootRule}' is not selected.", out matchingMembers, out decisionReason);

        // Each of these four checks fails only when the requirement is Required and the setting is
        // off, or Excluded and it is on.
        if (!MatchesRequirement(
                options.UnrestrictedParty,
                candidate.DutyFinderSettings.HasFlag(PartyFinderSearchDutyFinderSetting.UnrestrictedParty)))
        {
            return Reject("The Unrestricted Party requirement was not met.", out matchingMembers, out decisionReason);
        }

        if (!MatchesRequirement(
                options.MinimumItemLevelSync,
                candidate.DutyFinderSettings.HasFlag(PartyFinderSearchDutyFinderSetting.MinimumItemLevel)))
        {
            return Reject("The Minimum Item Level requirement was not met.", out matchingMembers, out decisionReason);
        }

        if (!MatchesRequirement(
                options.SilenceEcho,
                candidate.DutyFinderSettings.HasFlag(PartyFinderSearchDutyFinderSetting.SilenceEcho)))
        {
            return Reject("The Silence Echo requirement was not met.", out matchingMembers, out decisionReason);
        }

        if (!MatchesRequirement(options.OnePlayerPerJob, candidate.OnePlayerPerJob))
            return Reject("The One Player per Job requirement was not met.", out matchingMembers, out decisionReason);

        if (!MatchesKeywords(options, candidate.Description))
            return Reject("The required/excluded keyword filters were not met.", out matchingMembers, out decisionReason);

        // A null job list counts as no jobs present, which skips the One Player per Job handling.
        var presentJobIds = candidate.JobsPresentJobIds ?? [];
        IReadOnlyList<PartyFinderSearchPartyMember> candidateParty = party;

        // When the listing forbids duplicate jobs, EveryMember mode rejects outright, and other
        // modes drop members whose job is already present. For example, a party of WHM and SCH
        // facing a listing that already has SCH keeps only WHM.
        if (candidate.OnePlayerPerJob && presentJobIds.Count > 0)
        {
            var alreadyPresent = party
                .Where(member => presentJobIds.Contains(member.JobId))
                .ToArray();

            if (options.PartyMode == PartyFinderSearchPartyMode.EveryMember && alreadyPresent.Length > 0)
            {
                var names = string.Join(", ", alreadyPresent.Select(member => member.JobAbbreviation));
                return Reject($"One Player per Job is enabled and these jobs are already present: {names}", out matchingMembers, out decisionReason);
            }

            candidateParty = party.Where(member => !presentJobIds.Contains(member.JobId)).ToArray();
            if (candidateParty.Count == 0)
                return Reject("One Player per Job is enabled and every configured job is already present.", out matchingMembers, out decisionReason);
        }

        // Zero masks accept no job, so they are dropped before either slot check.
        var slots = candidate.SlotMasks.Where(mask => mask != 0).ToArray();
        if (slots.Length == 0)
            return Reject("The listing has no non-empty open slot masks.", out matchingMembers, out decisionReason);

        // Slots may be shared here: one mask of 0b0101 accepts both a 0b0001 job and a 0b0100 job.
        if (options.PartyMode == PartyFinderSearchPartyMode.AnyMember)
        {
            var matchingNames = candidateParty
                .Where(member => slots.Any(slot => (slot & member.JobMask) != 0))
                .Select(FormatMember)
                .ToArray();

            // This is set before the empty check, but Reject clears it again, so a rejection
            // returns an empty list.
            matchingMembers = matchingNames;
            if (matchingNames.Length == 0)
                return Reject("No configured job is accepted by an open slot.", out matchingMembers, out decisionReason);

            decisionReason = $"Matched {matchingNames.Length} configured job(s) to at least one open slot.";
            return true;
        }

        // Pigeonhole precheck: three members can never fit into two slots.
        if (candidate.OpenSlots < candidateParty.Count || slots.Length < candidateParty.Count)
            return Reject($"There are not enough distinct open slots for all {candidateParty.Count} configured jobs.", out matchingMembers, out decisionReason);

        // Members accepted by the fewest slots are placed first. For example, if X fits slots 0
        // and 1 and Y fits only slot 0, Y takes 0 and X takes 1 without backtracking. The order
        // changes only the amount of work, not the result.
        var orderedParty = candidateParty.OrderBy(member => slots.Count(slot => (slot & member.JobMask) != 0)).ToArray();
        var used = new bool[slots.Length];
        if (!CanAssignEveryMember(orderedParty, slots, used, 0))
            return Reject("The configured jobs cannot be assigned to separate compatible open slots.", out matchingMembers, out decisionReason);

        matchingMembers = candidateParty.Select(FormatMember).ToArray();
        decisionReason = $"All {candidateParty.Count} configured job(s) fit separate open slots.";
        return true;
    }

    /// <summary>
    /// Single failure exit: the member list is empty and the reason is set.
    /// </summary>
    private static bool Reject(string reason, out IReadOnlyList<string> matchingMembers, out string decisionReason)
    {
        matchingMembers = [];
        decisionReason = reason;
        return false;
    }

    /// <summary>
    /// Assigns party[memberIndex..] to unused compatible slots, depth first. A slot is marked
    /// before recursing and unmarked when that branch fails. The first complete assignment ends the
    /// search.
    /// </summary>
    private static bool CanAssignEveryMember(
        IReadOnlyList<PartyFinderSearchPartyMember> party,
        IReadOnlyList<ulong> slots,
        bool[] usedSlots,
        int memberIndex)
    {
        if (memberIndex >= party.Count)
            return true;

        var member = party[memberIndex];
        for (var slotIndex = 0; slotIndex < slots.Count; slotIndex++)
        {
            if (usedSlots[slotIndex] || (slots[slotIndex] & member.JobMask) == 0)
                continue;

            usedSlots[slotIndex] = true;
            if (CanAssignEveryMember(party, slots, usedSlots, memberIndex + 1))
                return true;
            usedSlots[slotIndex] = false;
        }

        return false;
    }

    /// <summary>
    /// Every required keyword must occur and no excluded keyword may occur, each matched as a
    /// case-insensitive substring. For example, required "clear" with excluded "farm" accepts
    /// "Clear party" but rejects "clear farm".
    /// </summary>
    private static bool MatchesKeywords(PartyFinderSearchOptions options, string description)
    {
        var required = SplitKeywords(options.RequiredKeywords);
        if (required.Length > 0 && required.Any(keyword => !description.Contains(keyword, StringComparison.OrdinalIgnoreCase)))
            return false;

        var excluded = SplitKeywords(options.ExcludedKeywords);
        return excluded.All(keyword => !description.Contains(keyword, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Splits on commas, semicolons and newlines, then trims and drops empty pieces, so "savage,
    /// ;clear" yields two keywords and null yields none.
    /// </summary>
    private static string[] SplitKeywords(string keywords)
        => (keywords ?? string.Empty).Split([',', ';', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// An empty list allows everything. Otherwise any bit overlap passes, so a value of zero on
    /// either side never matches.
    /// </summary>
    private static bool MatchesFlagFilter<TFlag>(IReadOnlyList<TFlag> allowedValues, TFlag candidateValue)
        where TFlag : struct, Enum
    {
        if (allowedValues.Count == 0)
            return true;

        var candidateBits = Convert.ToUInt64(candidateValue);
        return allowedValues.Any(value => (candidateBits & Convert.ToUInt64(value)) != 0);
    }

    private static bool MatchesRequirement(PartyFinderSearchFlagRequirement requirement, bool enabled)
        => requirement switch
        {
            PartyFinderSearchFlagRequirement.Required => enabled,
            PartyFinderSearchFlagRequirement.Excluded => !enabled,
            _ => true,
        };

    private static string FormatMember(PartyFinderSearchPartyMember member)
        => $"{member.Name} ({member.JobAbbreviation})";
}
