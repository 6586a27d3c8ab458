// Stand-in for Dalamud's signature scanner service (the game and Dalamud are not available here).
namespace Dalamud.Game;

/// <summary>Finds native game routines by their byte signature.</summary>
public interface ISigScanner
{
    /// <summary>Finds the routine whose code matches the signature; false when none does.</summary>
    bool TryScanText(string signature, out nint result);
}
