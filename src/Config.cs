/*
 * Declares serializable enumerations for the theme, when loot opens automatically, how dense the
 * loot display is, what a status-bar click opens and how Party Finder listings open.
 */
namespace ZeroTweaks;

[Serializable]
public enum ZeroTweaksVisualTheme
{
    ZeroLoot,
    CrimsonNeon
}

[Serializable]
public enum LootAutoOpenMode
{
    Never,
    WhenItemAppears,
    WhenPlayerRolls,
    WhenResolved,
    WhenDutyCompleted
}

[Serializable]
public enum LootDisplayMode
{
    Full,
    Compact,
    Minimal
}

[Serializable]
public enum DtrClickAction
{
    Dashboard,
    LootTracker,
    PartyFinder,
    PartyFinderTemplates,
    History,
    UiBuilder,
    LootLiveWindow,
    PartyFinderSearch
}

[Serializable]
public enum PartyFinderListingOpenMode
{
    Direct,
    ChatLink
}
