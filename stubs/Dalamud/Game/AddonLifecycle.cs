// Stand-in for Dalamud's addon lifecycle namespace (the game and Dalamud are not available here):
// src imports it but calls nothing in it, so it only has to exist.
namespace Dalamud.Game.Addon.Lifecycle;

internal static class AddonLifecycleNamespace;
