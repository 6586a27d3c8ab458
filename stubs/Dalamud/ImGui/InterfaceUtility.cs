// Stand-in for Dalamud's interface utility namespace (the game and Dalamud are not available here).
namespace Dalamud.Interface.Utility;

/// <summary>src/ imports Dalamud.Interface.Utility but calls nothing in it; this keeps the namespace.</summary>
internal static class UtilityNamespace
{
}
