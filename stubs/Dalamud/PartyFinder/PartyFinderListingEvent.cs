// Stand-in for Dalamud's Party Finder event types (the game and Dalamud are not available here).
using Dalamud.Game.Gui.PartyFinder.Types;

namespace Dalamud.Game.Gui.PartyFinder;

/// <summary>The handler of one received Party Finder listing.</summary>
public delegate void PartyFinderListingEventDelegate(IPartyFinderListing listing, IPartyFinderListingEventArgs args);
