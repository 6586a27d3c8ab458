/*
 * Declares enumerations shared by loot tracking, Party Finder search and command handling.
 * LootDropPhase, LootResolution and PassSource describe a drop's progress and outcome. The
 * PartyFinderSearch enums hold filter and sort choices. ZeroTweaksCommandAction is the action
 * ZeroTweaksCommandParser returns.
 */
namespace ZeroTweaks.Modules;

public enum LootDropPhase
{
    Open,
    Revealing,
    Resolved,
}

public enum LootResolution
{
    Pending,
    Awarded,
    AllPassed,
    Unclaimed,
}

public enum PassSource
{
    None,
    Reported,
    Inferred,
}

public enum PartyFinderSearchRole
{
    Tank,
    Healer,
    MeleeDps,
    PhysicalRangedDps,
    MagicalRangedDps,
    LimitedJob,
    Other,
}

[Serializable]
public enum PartyFinderSearchAreaMode
{
    Any,
    DataCenter,
    WorldOnly,
}

[Serializable]
public enum PartyFinderSearchSortMode
{
    BestRoleMatch,
    MostRemainingTime,
    MostOpenSlots,
    LowestItemLevel,
    HighestItemLevel,
    Newest,
}

[Serializable]
public enum PartyFinderSearchPartyMode
{
    EveryMember,
    AnyMember,
}

[Serializable]
public enum PartyFinderSearchJobSource
{
    CurrentParty,
    Manual,
}

[Serializable]
public enum PartyFinderSearchFlagRequirement
{
    Any,
    Required,
    Excluded,
}

/// <summary>
/// Each member, None included, is its own bit, so one byte can hold any combination and 0 has no
/// name.
/// </summary>
[Flags]
[Serializable]
public enum PartyFinderSearchObjective : byte
{
    None = 1 << 0,
    DutyCompletion = 1 << 1,
    Practice = 1 << 2,
    Loot = 1 << 3,
}

/// <summary>
/// Same layout as PartyFinderSearchObjective: None is bit 0, with value 1.
/// </summary>
[Flags]
[Serializable]
public enum PartyFinderSearchCompletionStatus : byte
{
    None = 1 << 0,
    DutyComplete = 1 << 1,
    DutyIncomplete = 1 << 2,
    DutyCompleteWeeklyUnclaimed = 1 << 3,
}

[Flags]
[Serializable]
public enum PartyFinderSearchDutyFinderSetting : byte
{
    /// <summary>
    /// Here, unlike the two flag enums above, None is 0, meaning no setting bit is set.
    /// </summary>
    None = 0,
    UnrestrictedParty = 1 << 0,
    MinimumItemLevel = 1 << 1,
    SilenceEcho = 1 << 2,
}

/// <summary>
/// This enum is not marked Flags, so a value names one rule, and the members have explicit byte
/// values 0 to 2.
/// </summary>
[Serializable]
public enum PartyFinderSearchLootRule : byte
{
    Normal = 0,
    GreedOnly = 1,
    Lootmaster = 2,
}

internal enum ZeroTweaksCommandAction
{
    ToggleMain,
    OpenDashboard,
    OpenLoot,
    OpenPartyFinder,
    OpenPartyFinderTemplates,
    OpenPartyFinderSearch,
    OpenLocalAi,
    OpenLightless,
    OpenBuilder,
    OpenHistory,
    OpenStatistics,
    OpenChangelog,
    OpenCommands,
    SetTheme,
    SetLootEnabled,
    SetPartyFinderEnabled,
    ClearPartyFinder,
    SetPartyFinderMinimum,
    SetPartyFinderSearchEnabled,
    ClearPartyFinderSearch,
    SetDtrEnabled,
    ShowStatus,
    ShowHelp,
    /// <summary>
    /// The parser returns this for unmatched words or malformed arguments.
    /// </summary>
    Unknown,
}

internal enum ParsedLootEventKind
{
    ItemAdded,
    Roll,
    SelfRoll,
    LotCast,
    SelfLotCast,
    Obtained,
    Lost,
}
