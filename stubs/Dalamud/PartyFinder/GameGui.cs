// Stand-in for Dalamud's game UI service (the game and Dalamud are not available here).
namespace Dalamud.Plugin.Services;

/// <summary>Finds the game's native windows (addons).</summary>
public unsafe interface IGameGui
{
    /// <summary>The named window's address (0 when it is not loaded).</summary>
    AtkUnitBasePtr GetAddonByName(string name, int index = 1);

    /// <summary>The named window as a pointer (null when it is not loaded).</summary>
    T* GetAddonByName<T>(string name, int index = 1) where T : unmanaged;
}

/// <summary>The address of a native window (0 when none).</summary>
public readonly record struct AtkUnitBasePtr(nint Address);
