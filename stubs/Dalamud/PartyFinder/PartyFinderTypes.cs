// Stand-in for Dalamud's Party Finder listing types (the game and Dalamud are not available here).
using Dalamud.Game.Text.SeStringHandling;
using Lumina.Excel;
using Lumina.Excel.Sheets;

namespace Dalamud.Game.Gui.PartyFinder.Types;

/// <summary>One Party Finder listing as the game received it.</summary>
public interface IPartyFinderListing
{
    ulong Id { get; }
    SeString Name { get; }
    SeString Description { get; }
    RowRef<World> World { get; }
    RowRef<ContentFinderCondition> Duty { get; }
    ushort RawDuty { get; }
    DutyCategory Category { get; }
    ObjectiveFlags Objective { get; }
    ConditionFlags Conditions { get; }
    LootRuleFlags LootRules { get; }
    DutyFinderSettingsFlags DutyFinderSettings { get; }
    SearchAreaFlags SearchArea { get; }
    ushort MinimumItemLevel { get; }
    byte SlotsAvailable { get; }
    byte SlotsFilled { get; }
    IEnumerable<PartyFinderSlot> Slots { get; }
    IEnumerable<byte> RawJobsPresent { get; }
    ushort SecondsRemaining { get; }
    bool BeginnersWelcome { get; }

    /// <summary>Whether the listing's search area has the flag.</summary>
    bool this[SearchAreaFlags flag] { get; }
}

/// <summary>How a listing arrived: in which batch of the refresh (the last numbered 0) and whether it is shown.</summary>
public interface IPartyFinderListingEventArgs
{
    int BatchNumber { get; }
    bool Visible { get; }
}

/// <summary>One slot of a listing: the jobs it accepts (none when the slot is filled).</summary>
public sealed class PartyFinderSlot
{
    public PartyFinderSlot(IReadOnlyList<JobFlags> accepting) => Accepting = accepting;

    public IReadOnlyList<JobFlags> Accepting { get; }
}

/// <summary>
/// The Party Finder categories; single bits, the bit position being the category's index in Recruit Members
/// (index 0 is no category), as the PF Templates summary reads them.
/// </summary>
[Flags]
public enum DutyCategory : uint
{
    None = 0,
    DutyRoulette = 1 << 1,
    Dungeon = 1 << 2,
    Guildhest = 1 << 3,
    Trial = 1 << 4,
    Raid = 1 << 5,
    HighEndDuty = 1 << 6,
    PvP = 1 << 7,
    GoldSaucer = 1 << 8,
    Fates = 1 << 9,
    TreasureHunt = 1 << 10,
    TheHunt = 1 << 11,
    GatheringForays = 1 << 12,
    DeepDungeons = 1 << 13,
    FieldOperations = 1 << 14,
    VariantAndCriterion = 1 << 15,
}

[Flags]
public enum ObjectiveFlags : byte
{
    None = 1 << 0,
    DutyCompletion = 1 << 1,
    Practice = 1 << 2,
    Loot = 1 << 3,
}

[Flags]
public enum ConditionFlags : byte
{
    None = 1 << 0,
    DutyComplete = 1 << 1,
    DutyIncomplete = 1 << 2,
    DutyCompleteWeeklyRewardUnclaimed = 1 << 3,
}

public enum LootRuleFlags : byte
{
    None = 0,
    GreedOnly = 1,
    Lootmaster = 2,
}

[Flags]
public enum DutyFinderSettingsFlags : byte
{
    None = 0,
    UnrestrictedParty = 1 << 0,
    MinimumItemLevel = 1 << 1,
    SilenceEcho = 1 << 2,
}

[Flags]
public enum SearchAreaFlags : byte
{
    None = 0,
    DataCentre = 1 << 0,
    OnePlayerPerJob = 1 << 1,
}

/// <summary>The jobs a slot accepts, one bit each.</summary>
[Flags]
public enum JobFlags : ulong
{
    None = 0,
    Gladiator = 1UL << 1,
    Pugilist = 1UL << 2,
    Marauder = 1UL << 3,
    Lancer = 1UL << 4,
    Archer = 1UL << 5,
    Conjurer = 1UL << 6,
    Thaumaturge = 1UL << 7,
    Paladin = 1UL << 8,
    Monk = 1UL << 9,
    Warrior = 1UL << 10,
    Dragoon = 1UL << 11,
    Bard = 1UL << 12,
    WhiteMage = 1UL << 13,
    BlackMage = 1UL << 14,
    Arcanist = 1UL << 15,
    Summoner = 1UL << 16,
    Scholar = 1UL << 17,
    Rogue = 1UL << 18,
    Ninja = 1UL << 19,
    Machinist = 1UL << 20,
    DarkKnight = 1UL << 21,
    Astrologian = 1UL << 22,
    Samurai = 1UL << 23,
    RedMage = 1UL << 24,
    BlueMage = 1UL << 25,
    Gunbreaker = 1UL << 26,
    Dancer = 1UL << 27,
    Reaper = 1UL << 28,
    Sage = 1UL << 29,
    Viper = 1UL << 30,
    Pictomancer = 1UL << 31,
}
