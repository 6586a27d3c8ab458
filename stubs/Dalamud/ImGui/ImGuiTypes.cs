// Stand-in for Dalamud's ImGui bindings (the game and Dalamud are not available here): texture handles, IO and draw lists.
using System.Numerics;

namespace Dalamud.Bindings.ImGui;

/// <summary>A texture handle as ImGui.Image takes it.</summary>
public readonly record struct ImTextureID(nint Handle);

/// <summary>ImGui's input/output state; only the display size is read.</summary>
public readonly struct ImGuiIOPtr
{
    /// <summary>The size of the game's screen (1920x1080 here).</summary>
    public Vector2 DisplaySize => new(1920f, 1080f);
}

/// <summary>A window's draw list. Shapes are not recorded: nothing is drawn here.</summary>
public readonly struct ImDrawListPtr
{
    public void AddLine(Vector2 p1, Vector2 p2, uint col, float thickness = 1f)
    {
    }
}
