// Stand-in for Dalamud's style namespace (the game and Dalamud are not available here).
namespace Dalamud.Interface.Style;

/// <summary>src/ imports Dalamud.Interface.Style but calls nothing in it; this keeps the namespace.</summary>
internal static class StyleNamespace
{
}
