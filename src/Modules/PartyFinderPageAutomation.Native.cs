using FFXIVClientStructs.FFXIV.Client.UI;
using FFXIVClientStructs.FFXIV.Component.GUI;

namespace ZeroTweaks.Modules;

internal static partial class PartyFinderPageAutomation
{
    /// <summary>
    /// Next Page fires the addon's native callback directly, the way the button's own handler does.
    /// </summary>
    public static unsafe bool ClickNext(AddonLookingForGroup* addon)
    {
        if (addon is null || !addon->IsVisible)
        {
            LastActionDetails = "Next Page was not dispatched: the Party Finder window is not visible.";
            return false;
        }

        if (!CanGoNext(addon))
        {
            LastActionDetails = "Next Page was not dispatched: the native button is missing or disabled.";
            return false;
        }

        var page = TryGetCurrentPage(addon, out var pageNumber) ? pageNumber.ToString() : "unknown";
        addon->AtkUnitBase.FireCallbackInt(NextPageCallback);
        LastActionDetails = $"Dispatched native callback {NextPageCallback} (Next Page) from page {page}.";
        return true;
    }

    /// <summary>
    /// Sends a button-click event for the button's owner node to the addon, as a mouse click would.
    /// </summary>
    private static unsafe bool Click(AddonLookingForGroup* addon, AtkComponentButton* button, string name)
    {
        if (addon is null || !addon->IsVisible)
        {
            LastActionDetails = $"{name} was not dispatched: the Party Finder window is not visible.";
            return false;
        }

        if (!IsButtonAvailable(button))
        {
            LastActionDetails = $"{name} was not dispatched: the native button is missing or disabled.";
            return false;
        }

        var nodeId = button->AtkComponentBase.OwnerNode->NodeId;
        addon->AtkUnitBase.ReceiveEvent(AtkEventType.ButtonClick, (int)nodeId);
        LastActionDetails = $"Dispatched a native button click on {name} (node {nodeId}).";
        return true;
    }
}
