/*
 * Holds a fixed catalog that maps job ids to an abbreviation, a role and a single-bit mask, plus
 * the records that carry scan status and job data. SelectableJobs is built once from the catalog
 * when the type initializes. TryGet and CreateManualParty look jobs up in the same dictionary, so
 * a job missing from it is neither selectable nor accepted into a manual party.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZeroTweaks.Modules;

public sealed record PartyFinderSearchScanStatus(
    bool IsRunning,
    DateTimeOffset? StartedAt,
    DateTimeOffset? CompletedAt,
    int NativeListings,
    int ReceivedListings,
    string Message);

/// <summary>
/// Mask always has exactly one bit set, as built by Job below.
/// </summary>
public sealed record PartyFinderSearchJob(
    uint JobId,
    string Abbreviation,
    PartyFinderSearchRole Role,
    ulong Mask);

public static class PartyFinderSearchJobCatalog
{
    /// <summary>
    /// Each key repeats its entry's JobId. The flagBit values 1 to 31 are all distinct, so masks
    /// can be ORed together without overlap. For example, PLD with flagBit 8 gets mask 256.
    /// </summary>
    private static readonly Dictionary<uint, PartyFinderSearchJob> Jobs = new()
    {
        [1] = Job(1, "GLD", PartyFinderSearchRole.Tank, 1),
        [2] = Job(2, "PGL", PartyFinderSearchRole.MeleeDps, 2),
        [3] = Job(3, "MRD", PartyFinderSearchRole.Tank, 3),
        [4] = Job(4, "LNC", PartyFinderSearchRole.MeleeDps, 4),
        [5] = Job(5, "ARC", PartyFinderSearchRole.PhysicalRangedDps, 5),
        [6] = Job(6, "CNJ", PartyFinderSearchRole.Healer, 6),
        [7] = Job(7, "THM", PartyFinderSearchRole.MagicalRangedDps, 7),
        [19] = Job(19, "PLD", PartyFinderSearchRole.Tank, 8),
        [20] = Job(20, "MNK", PartyFinderSearchRole.MeleeDps, 9),
        [21] = Job(21, "WAR", PartyFinderSearchRole.Tank, 10),
        [22] = Job(22, "DRG", PartyFinderSearchRole.MeleeDps, 11),
        [23] = Job(23, "BRD", PartyFinderSearchRole.PhysicalRangedDps, 12),
        [24] = Job(24, "WHM", PartyFinderSearchRole.Healer, 13),
        [25] = Job(25, "BLM", PartyFinderSearchRole.MagicalRangedDps, 14),
        [26] = Job(26, "ACN", PartyFinderSearchRole.MagicalRangedDps, 15),
        [27] = Job(27, "SMN", PartyFinderSearchRole.MagicalRangedDps, 16),
        [28] = Job(28, "SCH", PartyFinderSearchRole.Healer, 17),
        [29] = Job(29, "ROG", PartyFinderSearchRole.MeleeDps, 18),
        [30] = Job(30, "NIN", PartyFinderSearchRole.MeleeDps, 19),
        [31] = Job(31, "MCH", PartyFinderSearchRole.PhysicalRangedDps, 20),
        [32] = Job(32, "DRK", PartyFinderSearchRole.Tank, 21),
        [33] = Job(33, "AST", PartyFinderSearchRole.Healer, 22),
        [34] = Job(34, "SAM", PartyFinderSearchRole.MeleeDps, 23),
        [35] = Job(35, "RDM", PartyFinderSearchRole.MagicalRangedDps, 24),
        [36] = Job(36, "BLU", PartyFinderSearchRole.LimitedJob, 25),
        [37] = Job(37, "GNB", PartyFinderSearchRole.Tank, 26),
        [38] = Job(38, "DNC", PartyFinderSearchRole.PhysicalRangedDps, 27),
        [39] = Job(39, "RPR", PartyFinderSearchRole.MeleeDps, 28),
        [40] = Job(40, "SGE", PartyFinderSearchRole.Healer, 29),
        [41] = Job(41, "VPR", PartyFinderSearchRole.MeleeDps, 30),
        [42] = Job(42, "PCT", PartyFinderSearchRole.MagicalRangedDps, 31),
    };
    /// <summary>
    /// The filter is numeric, not by role, so ACN (26) and ROG (29) are still included. Roles sort
    /// by their underlying enum values, and ties sort by ordinal abbreviation.
    /// </summary>
    public static IReadOnlyList<PartyFinderSearchJob> SelectableJobs { get; } = Jobs.Values
        .Where(job => job.JobId >= 19)
        .OrderBy(job => job.Role)
        .ThenBy(job => job.Abbreviation, StringComparer.Ordinal)
        .ToArray();

    /// <summary>
    /// On a miss, job is null despite its non-nullable type, so callers must check the return
    /// value.
    /// </summary>
    public static bool TryGet(uint jobId, out PartyFinderSearchJob job) => Jobs.TryGetValue(jobId, out job!);

    /// <summary>
    /// Undefined enum values fall through to "Other".
    /// </summary>
    public static string GetRoleLabel(PartyFinderSearchRole role) => role switch
    {
        PartyFinderSearchRole.Tank => "Tank",
        PartyFinderSearchRole.Healer => "Healer",
        PartyFinderSearchRole.MeleeDps => "Melee DPS",
        PartyFinderSearchRole.PhysicalRangedDps => "Physical Ranged",
        PartyFinderSearchRole.MagicalRangedDps => "Magical Ranged",
        PartyFinderSearchRole.LimitedJob => "Limited Job",
        _ => "Other",
    };

    public static IReadOnlyList<PartyFinderSearchPartyMember> CreateManualParty(IReadOnlyList<uint> jobIds)
    {
        // Unknown ids are dropped, but index still counts them. The synthetic ids count down from
        // ulong.MaxValue (index 0 gives MaxValue, index 1 gives MaxValue-1). Names can skip
        // numbers: for the ids [19, 999, 20], the result is "Manual 1" and "Manual 3".
        return jobIds
            .Select((jobId, index) => TryGet(jobId, out var job)
                ? new PartyFinderSearchPartyMember(
                    unchecked((ulong)(-1L - index)),
                    $"Manual {index + 1}",
                    string.Empty,
                    job.JobId,
                    job.Abbreviation,
                    job.Role,
                    job.Mask)
                : null)
            .Where(member => member != null)
            .Select(member => member!)
            .ToArray();
    }

    /// <summary>
    /// flagBit must stay below 64, or the shift wraps because C# masks ulong shift counts to six
    /// bits.
    /// </summary>
    private static PartyFinderSearchJob Job(uint jobId, string abbreviation, PartyFinderSearchRole role, int flagBit)
        => new(jobId, abbreviation, role, 1UL << flagBit);
}
