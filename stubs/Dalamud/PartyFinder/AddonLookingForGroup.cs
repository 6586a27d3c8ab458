// Stand-in for FFXIVClientStructs' Party Finder window (the game and Dalamud are not available here).
using FFXIVClientStructs.FFXIV.Component.GUI;

namespace FFXIVClientStructs.FFXIV.Client.UI;

/// <summary>The native Party Finder browser window ("LookingForGroup").</summary>
public unsafe struct AddonLookingForGroup
{
    public AtkUnitBase AtkUnitBase;
    public AtkComponentButton* PreviousPageButton;
    public AtkComponentButton* NextPageButton;
    /// <summary>Shows the listings of the current page, e.g. "51-63 of 63".</summary>
    public AtkTextNode* CurrentPageTextNode;

    public readonly bool IsVisible => AtkUnitBase.IsVisible;
}
