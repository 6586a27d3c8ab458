// Stand-in for Dalamud's Party Finder service (the game and Dalamud are not available here).
using Dalamud.Game.Gui.PartyFinder;

namespace Dalamud.Plugin.Services;

/// <summary>Reports the Party Finder listings the game receives.</summary>
public interface IPartyFinderGui
{
    /// <summary>Raised once for every listing the game receives.</summary>
    event PartyFinderListingEventDelegate ReceiveListing;
}
