// Stand-in for Dalamud's window system (the game and Dalamud are not available here): plug-in windows and the WindowSystem that draws them.
using System.Numerics;
using Dalamud.Bindings.ImGui;
using HostStandIn;

namespace Dalamud.Interface.Windowing;

/// <summary>A plug-in window. WindowSystem.Draw prints "== title ==" and then what Draw draws.</summary>
public abstract class Window
{
    protected Window(string name)
    {
        WindowName = name;
    }

    /// <summary>The ImGui name: the title before "##", the ID after it.</summary>
    public string WindowName { get; set; }

    public bool IsOpen { get; set; }

    /// <summary>Always false here: no window has the player's focus.</summary>
    public bool IsFocused => false;

    public Vector2? Size { get; set; }

    public ImGuiCond SizeCondition { get; set; }

    public WindowSizeConstraints? SizeConstraints { get; set; }

    public ImGuiWindowFlags Flags { get; set; }

    public float? BgAlpha { get; set; }

    public bool AllowPinning { get; set; } = true;

    public bool AllowClickthrough { get; set; } = true;

    public bool AllowBackgroundBlur { get; set; }

    public List<TitleBarButton> TitleBarButtons { get; set; } = [];

    public void Toggle() => IsOpen = !IsOpen;

    /// <summary>Called before the window begins (style pushes go here).</summary>
    public virtual void PreDraw()
    {
    }

    public abstract void Draw();

    /// <summary>Called after the window ends.</summary>
    public virtual void PostDraw()
    {
    }
}

public struct WindowSizeConstraints
{
    public Vector2 MinimumSize { get; set; }

    public Vector2 MaximumSize { get; set; }
}

/// <summary>An extra icon button in a window's title bar, drawn after the title as a button named after its icon.</summary>
public sealed class TitleBarButton
{
    public FontAwesomeIcon Icon { get; set; }

    public Action<ImGuiMouseButton>? Click { get; set; }

    public Action? ShowTooltip { get; set; }
}

/// <summary>Draws its open windows, in the order they were added.</summary>
public sealed class WindowSystem
{
    private readonly List<Window> windows = [];

    /// <summary>Creates the system; the ImGui ID namespace is not needed here.</summary>
    public WindowSystem(string? imNamespace = null)
    {
    }

    /// <summary>Adds a window; a second window with the same name is refused, as ImGui IDs must be unique.</summary>
    public void AddWindow(Window window)
    {
        if (windows.Any(other => other.WindowName == window.WindowName))
            throw new ArgumentException($"A window named {window.WindowName} is already added.", nameof(window));
        windows.Add(window);
    }

    public void RemoveAllWindows() => windows.Clear();

    /// <summary>
    /// Draws every open window (PreDraw, Draw, PostDraw) and prints
    /// it. Opens and ends an ImGuiHost frame itself when none is open.
    /// </summary>
    public void Draw()
    {
        var ownFrame = !ImGuiHost.InFrame;
        if (ownFrame) ImGuiHost.BeginFrame();
        try
        {
            foreach (var window in windows.ToArray())
                DrawWindow(window);
        }
        finally
        {
            if (ownFrame) ImGuiHost.EndFrame();
        }
    }

    private static void DrawWindow(Window window)
    {
        if (!window.IsOpen) return;

        var title = ImGuiHost.VisibleLabel(window.WindowName);
        ImGui.BeginDrawing(window);
        try
        {
            window.PreDraw();
            HostOutput.WriteLine($"== {title} ==");
            foreach (var button in window.TitleBarButtons)
                if (ImGui.Button(button.Icon.ToString())) button.Click?.Invoke(ImGuiMouseButton.Left);
            window.Draw();
            window.PostDraw();
        }
        catch (Exception exception)
        {
            // Dalamud keeps drawing the other windows when one throws; the error is reported instead.
            ImGuiHost.Note($"{title}: {exception.GetType().Name}: {exception.Message}");
        }
        finally
        {
            ImGui.EndDrawing();
        }
    }
}
