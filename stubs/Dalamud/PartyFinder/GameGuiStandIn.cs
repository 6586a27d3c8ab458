// Stand-in for the game and Dalamud (neither is available here): the game UI and signature scanner services.
using Dalamud.Game;
using Dalamud.Plugin.Services;

namespace HostStandIn;

/// <summary>The IGameGui service: finds the Party Finder's native windows while they are open.</summary>
public sealed unsafe class GameGuiStandIn : IGameGui
{
    /// <inheritdoc />
    public AtkUnitBasePtr GetAddonByName(string name, int index = 1) => new(PartyFinderBoard.FindAddon(name));

    /// <inheritdoc />
    public T* GetAddonByName<T>(string name, int index = 1) where T : unmanaged => (T*)PartyFinderBoard.FindAddon(name);
}

/// <summary>The ISigScanner service: knows the game routines the stand-in game provides.</summary>
public sealed class SigScannerStandIn : ISigScanner
{
    /// <inheritdoc />
    public bool TryScanText(string signature, out nint result)
    {
        result = PartyFinderBoard.FindRoutine(signature);
        return result != 0;
    }
}
