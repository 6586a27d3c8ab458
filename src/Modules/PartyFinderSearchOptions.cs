/*
 * Holds the settings for one party-finder search. Normalize repairs them in place: null lists
 * become empty, invalid or duplicate entries are removed, and numbers are clamped to range. Clone
 * gives a deep copy, and CopyFrom clones a source into this instance and then normalizes the
 * result. GetMatchFingerprint hashes the settings that decide matching and sorting, so within one
 * run equal settings give equal values regardless of list order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace ZeroTweaks.Modules;

[Serializable]
public sealed class PartyFinderSearchOptions
{
    public PartyFinderSearchJobSource JobSource { get; set; }
    public List<uint> ManualJobIds { get; set; } = [];
    public PartyFinderSearchPartyMode PartyMode { get; set; }
    public PartyFinderSearchAreaMode AreaMode { get; set; }
    public List<string> AllowedCategories { get; set; } = [];
    public List<uint> AllowedDutyIds { get; set; } = [];
    public List<PartyFinderSearchObjective> AllowedObjectives { get; set; } = [];
    public List<PartyFinderSearchCompletionStatus> AllowedCompletionStatuses { get; set; } = [];
    public List<PartyFinderSearchLootRule> AllowedLootRules { get; set; } = [];
    public PartyFinderSearchFlagRequirement UnrestrictedParty { get; set; }
    public PartyFinderSearchFlagRequirement MinimumItemLevelSync { get; set; }
    public PartyFinderSearchFlagRequirement SilenceEcho { get; set; }
    public PartyFinderSearchFlagRequirement OnePlayerPerJob { get; set; }
    public PartyFinderSearchSortMode SortMode { get; set; }
    public int MinimumOpenSlots { get; set; } = 1;
    public int MinimumRemainingMinutes { get; set; }
    /// <summary>
    /// Zero turns this bound off in the matcher; the same holds for the maximum.
    /// </summary>
    public int MinimumItemLevelRequirement { get; set; }
    public int MaximumItemLevelRequirement { get; set; }
    public bool BeginnersWelcomeOnly { get; set; }
    public string RequiredKeywords { get; set; } = string.Empty;
    public string ExcludedKeywords { get; set; } = string.Empty;
    /// <summary>
    /// This property and the two after it govern what happens on a match, not which listings match,
    /// so GetMatchFingerprint leaves them out.
    /// </summary>
    public bool Notifications { get; set; } = true;
    public int NotificationSoundId { get; set; }
    public PartyFinderListingOpenMode OpenMode { get; set; }

    /// <summary>
    /// Several lists are replaced with new instances, so references to the old lists stop tracking
    /// these settings.
    /// </summary>
    public void Normalize()
    {
        ManualJobIds ??= [];
        // Job ids unknown to the catalog are dropped first; then at most the first 48 remaining
        // ids are kept.
        ManualJobIds.RemoveAll(jobId => !PartyFinderSearchJobCatalog.TryGet(jobId, out _));
        if (ManualJobIds.Count > 48)
            ManualJobIds.RemoveRange(48, ManualJobIds.Count - 48);

        AllowedCategories ??= [];
        AllowedCategories.RemoveAll(string.IsNullOrWhiteSpace);
        // Distinct keeps the first spelling, so ["Raids", "raids"] becomes ["Raids"].
        AllowedCategories = AllowedCategories.Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        AllowedDutyIds ??= [];
        AllowedDutyIds = AllowedDutyIds.Where(dutyId => dutyId != 0).Distinct().ToList();

        AllowedObjectives ??= [];
        // Enum.IsDefined drops values that have no named member, including unnamed flag
        // combinations.
        AllowedObjectives = AllowedObjectives
            .Where(value => Enum.IsDefined(value))
            .Distinct()
            .ToList();
        // Objectives are single-choice: only the first surviving entry is kept. Completion
        // statuses follow the same rule, while loot rules stay multi-choice.
        if (AllowedObjectives.Count > 1)
        {
            var selectedObjective = AllowedObjectives[0];
            AllowedObjectives = [selectedObjective];
        }

        AllowedCompletionStatuses ??= [];
        AllowedCompletionStatuses = AllowedCompletionStatuses
            .Where(value => Enum.IsDefined(value))
            .Distinct()
            .ToList();
        if (AllowedCompletionStatuses.Count > 1)
        {
            var selectedCompletionStatus = AllowedCompletionStatuses[0];
            AllowedCompletionStatuses = [selectedCompletionStatus];
        }

        AllowedLootRules ??= [];
        AllowedLootRules = AllowedLootRules.Where(value => Enum.IsDefined(value)).Distinct().ToList();

        MinimumOpenSlots = Math.Clamp(MinimumOpenSlots, 1, 48);
        MinimumRemainingMinutes = Math.Clamp(MinimumRemainingMinutes, 0, 60);
        MinimumItemLevelRequirement = Math.Clamp(MinimumItemLevelRequirement, 0, 9999);
        MaximumItemLevelRequirement = Math.Clamp(MaximumItemLevelRequirement, 0, 9999);
        RequiredKeywords ??= string.Empty;
        ExcludedKeywords ??= string.Empty;
        NotificationSoundId = Math.Clamp(NotificationSoundId, 0, 16);
    }

    /// <summary>
    /// Deep copy: every list is copied into a new list (a null list gives an empty one), so edits
    /// to the clone leave this instance unchanged.
    /// </summary>
    public PartyFinderSearchOptions Clone()
        => new()
        {
            JobSource = JobSource,
            ManualJobIds = [.. ManualJobIds ?? []],
            PartyMode = PartyMode,
            AreaMode = AreaMode,
            AllowedCategories = [.. AllowedCategories ?? []],
            AllowedDutyIds = [.. AllowedDutyIds ?? []],
            AllowedObjectives = [.. AllowedObjectives ?? []],
            AllowedCompletionStatuses = [.. AllowedCompletionStatuses ?? []],
            AllowedLootRules = [.. AllowedLootRules ?? []],
            UnrestrictedParty = UnrestrictedParty,
            MinimumItemLevelSync = MinimumItemLevelSync,
            SilenceEcho = SilenceEcho,
            OnePlayerPerJob = OnePlayerPerJob,
            SortMode = SortMode,
            MinimumOpenSlots = MinimumOpenSlots,
            MinimumRemainingMinutes = MinimumRemainingMinutes,
            MinimumItemLevelRequirement = MinimumItemLevelRequirement,
            MaximumItemLevelRequirement = MaximumItemLevelRequirement,
            BeginnersWelcomeOnly = BeginnersWelcomeOnly,
            RequiredKeywords = RequiredKeywords,
            ExcludedKeywords = ExcludedKeywords,
            Notifications = Notifications,
            NotificationSoundId = NotificationSoundId,
            OpenMode = OpenMode,
        };

    /// <summary>
    /// Cloning first keeps list objects unshared with the source, even when the source is this
    /// instance. The following Normalize discards anything out of range.
    /// </summary>
    public void CopyFrom(PartyFinderSearchOptions source)
    {
        var value = source.Clone();
        JobSource = value.JobSource;
        ManualJobIds = value.ManualJobIds;
        PartyMode = value.PartyMode;
        AreaMode = value.AreaMode;
        AllowedCategories = value.AllowedCategories;
        AllowedDutyIds = value.AllowedDutyIds;
        AllowedObjectives = value.AllowedObjectives;
        AllowedCompletionStatuses = value.AllowedCompletionStatuses;
        AllowedLootRules = value.AllowedLootRules;
        UnrestrictedParty = value.UnrestrictedParty;
        MinimumItemLevelSync = value.MinimumItemLevelSync;
        SilenceEcho = value.SilenceEcho;
        OnePlayerPerJob = value.OnePlayerPerJob;
        SortMode = value.SortMode;
        MinimumOpenSlots = value.MinimumOpenSlots;
        MinimumRemainingMinutes = value.MinimumRemainingMinutes;
        MinimumItemLevelRequirement = value.MinimumItemLevelRequirement;
        MaximumItemLevelRequirement = value.MaximumItemLevelRequirement;
        BeginnersWelcomeOnly = value.BeginnersWelcomeOnly;
        RequiredKeywords = value.RequiredKeywords;
        ExcludedKeywords = value.ExcludedKeywords;
        Notifications = value.Notifications;
        NotificationSoundId = value.NotificationSoundId;
        OpenMode = value.OpenMode;
        Normalize();
    }

    /// <summary>
    /// Filter lists are hashed in sorted order, so [2, 1] and [1, 2] hash alike, and categories and
    /// keywords ignore case. ManualJobIds keep their stored order. HashCode is seeded per process,
    /// so the value is only comparable within one run. The lists must be non-null, as Normalize
    /// ensures.
    /// </summary>
    public int GetMatchFingerprint()
    {
        var hash = new HashCode();
        hash.Add(JobSource);
        foreach (var jobId in ManualJobIds)
            hash.Add(jobId);
        hash.Add(PartyMode);
        hash.Add(AreaMode);
        foreach (var category in AllowedCategories.OrderBy(value => value, StringComparer.OrdinalIgnoreCase))
            hash.Add(category, StringComparer.OrdinalIgnoreCase);
        foreach (var dutyId in AllowedDutyIds.Order())
            hash.Add(dutyId);
        foreach (var objective in AllowedObjectives.Order())
            hash.Add(objective);
        foreach (var status in AllowedCompletionStatuses.Order())
            hash.Add(status);
        foreach (var loot in AllowedLootRules.Order())
            hash.Add(loot);
        hash.Add(UnrestrictedParty);
        hash.Add(MinimumItemLevelSync);
        hash.Add(SilenceEcho);
        hash.Add(OnePlayerPerJob);
        hash.Add(SortMode);
        hash.Add(MinimumOpenSlots);
        hash.Add(MinimumRemainingMinutes);
        hash.Add(MinimumItemLevelRequirement);
        hash.Add(MaximumItemLevelRequirement);
        hash.Add(BeginnersWelcomeOnly);
        hash.Add(RequiredKeywords, StringComparer.OrdinalIgnoreCase);
        hash.Add(ExcludedKeywords, StringComparer.OrdinalIgnoreCase);
        return hash.ToHashCode();
    }
}
