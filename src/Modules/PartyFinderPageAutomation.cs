/*
 * Wraps the native LookingForGroup window: it finds the window by name, reports whether the
 * Previous and Next page buttons exist and are enabled, clicks Previous, and reads the current
 * page number from the page label. LastActionDetails holds a text about the latest page action;
 * the coordinator resets it when a scan starts and includes it in failure messages.
 */
using FFXIVClientStructs.FFXIV.Client.UI;
using FFXIVClientStructs.FFXIV.Component.GUI;

namespace ZeroTweaks.Modules;

internal static partial class PartyFinderPageAutomation
{
    public static string LastActionDetails { get; private set; } = "No native page action was dispatched.";

    private const int NextPageCallback = 22;

    public static void ResetActionDetails() => LastActionDetails = "No native page action was dispatched.";

    public static unsafe AddonLookingForGroup* GetAddon() =>
        (AddonLookingForGroup*)Plugin.GameGui.GetAddonByName("LookingForGroup", 1).Address;

    public static unsafe bool CanGoNext(AddonLookingForGroup* addon) =>
        IsButtonAvailable(addon is null ? null : addon->NextPageButton);

    public static unsafe bool CanGoPrevious(AddonLookingForGroup* addon) =>
        IsButtonAvailable(addon is null ? null : addon->PreviousPageButton);

    public static unsafe bool ClickPrevious(AddonLookingForGroup* addon)
    {
        return addon is not null && Click(addon, addon->PreviousPageButton, "Previous Page");
    }

    public static unsafe bool TryGetCurrentPage(AddonLookingForGroup* addon, out int pageNumber)
    {
        pageNumber = 0;

        // A missing window or label node returns false with page 0, so callers treat the page as
        // unknown.
        if (addon is null || addon->CurrentPageTextNode is null)
            return false;

        return PartyFinderPageTextParser.TryParse(addon->CurrentPageTextNode->NodeText.ToString(), out pageNumber);
    }

    /// <summary>
    /// A null button, a button without an owner node, or a disabled button counts as unavailable; a
    /// null window therefore gives false as well.
    /// </summary>
    private static unsafe bool IsButtonAvailable(AtkComponentButton* button)
    {
        return button is not null &&
               button->AtkComponentBase.OwnerNode is not null &&
               button->IsEnabled;
    }
}
