// Stand-in for Dalamud's ImRaii helpers (the game and Dalamud are not available here): ImGui push/begin calls whose end comes with Dispose.
using System.Numerics;
using Dalamud.Bindings.ImGui;

namespace Dalamud.Interface.Utility.Raii;

public static class ImRaii
{
    /// <summary>A child window; like ImGui's, it is ended whatever BeginChild returned.</summary>
    public static Scope Child(string id, Vector2 size = default, bool border = false, ImGuiWindowFlags flags = ImGuiWindowFlags.None)
    {
        ImGui.BeginChild(id, size, border, flags);
        return new Scope(ImGui.EndChild);
    }

    /// <summary>Items drawn inside print "(disabled)" and ignore clicks and inputs.</summary>
    public static Scope Disabled(bool disabled = true)
    {
        if (!disabled) return new Scope(null);
        ImGui.BeginDisabled();
        return new Scope(ImGui.EndDisabled);
    }

    public static Scope PushColor(ImGuiCol idx, Vector4 color, bool condition = true)
    {
        if (!condition) return new Scope(null);
        ImGui.PushStyleColor(idx, color);
        return new Scope(() => ImGui.PopStyleColor());
    }

    public static Scope PushStyle(ImGuiStyleVar idx, float value, bool condition = true)
    {
        if (!condition) return new Scope(null);
        ImGui.PushStyleVar(idx, value);
        return new Scope(() => ImGui.PopStyleVar());
    }

    public static Scope PushStyle(ImGuiStyleVar idx, Vector2 value, bool condition = true)
    {
        if (!condition) return new Scope(null);
        ImGui.PushStyleVar(idx, value);
        return new Scope(() => ImGui.PopStyleVar());
    }

    /// <summary>One pushed or begun ImGui state; Dispose pops or ends it once.</summary>
    public sealed class Scope(Action? end) : IDisposable
    {
        private Action? end = end;

        public void Dispose()
        {
            end?.Invoke();
            end = null;
        }
    }
}
