// Stand-in for Dalamud's ImGui (the game and Dalamud are not available here): the host's controls for frames, clicks, inputs and the clipboard.
using Dalamud.Bindings.ImGui;

namespace HostStandIn;

/// <summary>
/// Plays the player's mouse and keyboard for the stand-in ImGui. Queue clicks and inputs, then draw one
/// frame between <see cref="BeginFrame"/> and <see cref="EndFrame"/> (WindowSystem.Draw does both itself
/// when no frame is open). What the windows draw is printed through <see cref="HostOutput"/>.
/// </summary>
public static class ImGuiHost
{
    private static readonly List<string> QueuedClicks = [];
    private static readonly List<string> QueuedInputs = [];
    private static readonly List<string> Clicks = [];
    private static readonly List<string> Inputs = [];
    private static readonly List<string> Notes = [];
    private static readonly HashSet<string> OpenPopups = new(StringComparer.Ordinal);
    private static (string Source, string Target)? queuedDrag;
    private static (string Source, string Target) drag;
    private static bool dragSourceSeen;
    private static bool dropTargetSeen;

    /// <summary>The clipboard: ImGui.SetClipboardText writes it, ImGui.GetClipboardText reads it.</summary>
    public static string Clipboard { get; set; } = string.Empty;

    /// <summary>True between BeginFrame and EndFrame.</summary>
    public static bool InFrame { get; private set; }

    /// <summary>On the next frame, the first widget drawn whose full or visible label is <paramref name="label"/> is activated.</summary>
    public static void QueueClick(string label) => QueuedClicks.Add(label);

    /// <summary>On the next frame, the first text/number/slider widget whose label starts the typed "label text" line takes the rest and reports a change.</summary>
    public static void QueueInputLine(string line) => QueuedInputs.Add(line);

    /// <summary>Over the next two frames, the item labelled <paramref name="source"/> is held and dragged, then the mouse is released over the item labelled <paramref name="target"/>.</summary>
    public static void QueueDrag(string source, string target) => queuedDrag = (source, target);

    /// <summary>1 in the frame a queued drag is held and moved, 2 in the frame it is released, else 0.</summary>
    internal static int DragStage { get; private set; }

    /// <summary>Starts a frame: the queued clicks and inputs apply to it. A frame with none closes every open popup.</summary>
    public static void BeginFrame()
    {
        if (InFrame) EndFrame();
        Clicks.AddRange(QueuedClicks);
        Inputs.AddRange(QueuedInputs);
        QueuedClicks.Clear();
        QueuedInputs.Clear();
        DragStage = DragStage == 1 ? 2 : 0;
        if (DragStage == 0 && queuedDrag is { } queued)
        {
            (drag, queuedDrag, DragStage, dragSourceSeen, dropTargetSeen) = (queued, null, 1, false, false);
        }

        if (Clicks.Count == 0 && Inputs.Count == 0) OpenPopups.Clear();
        ImGui.BeginDrawing(null);
        InFrame = true;
    }

    /// <summary>Ends the frame: prints the host notes of the frame and one line per click, input or drag nothing took.</summary>
    public static void EndFrame()
    {
        ImGui.EndDrawing();
        foreach (var note in Notes) HostOutput.WriteLine(note);
        foreach (var label in Clicks) HostOutput.WriteLine($"[host] nothing to click: {label}");
        foreach (var line in Inputs) HostOutput.WriteLine($"[host] nothing to input: {line}");
        if (DragStage == 1 && !dragSourceSeen)
        {
            HostOutput.WriteLine($"[host] nothing to drag: {drag.Source}");
            DragStage = 0;
        }

        if (DragStage == 2 && !dropTargetSeen) HostOutput.WriteLine($"[host] nothing to drop on: {drag.Target}");
        Notes.Clear();
        Clicks.Clear();
        Inputs.Clear();
        InFrame = false;
    }

    /// <summary>Forgets queued clicks and inputs, open popups, header states and the clipboard (for tests).</summary>
    public static void Reset()
    {
        QueuedClicks.Clear();
        QueuedInputs.Clear();
        Clicks.Clear();
        Inputs.Clear();
        Notes.Clear();
        OpenPopups.Clear();
        queuedDrag = null;
        DragStage = 0;
        InFrame = false;
        Clipboard = string.Empty;
        ImGui.ResetState();
    }

    /// <summary>The label ImGui shows: the part before "##".</summary>
    internal static string VisibleLabel(string label)
    {
        var index = label.IndexOf("##", StringComparison.Ordinal);
        return index < 0 ? label : label[..index];
    }

    /// <summary>Takes the first queued click for this widget label, if any.</summary>
    internal static bool TakeClick(string label)
    {
        var index = Clicks.FindIndex(click => Matches(click, label));
        if (index < 0) return false;
        Clicks.RemoveAt(index);
        return true;
    }

    /// <summary>Takes the first queued input for this widget label, if any.</summary>
    internal static bool TakeInput(string label, out string text)
    {
        var index = Inputs.FindIndex(line => LineText(line, label) != null);
        text = index < 0 ? string.Empty : LineText(Inputs[index], label)!;
        if (index < 0) return false;
        Inputs.RemoveAt(index);
        return true;
    }

    /// <summary>True for the dragged item in the frame it is held and moved.</summary>
    internal static bool IsDragSource(string label)
    {
        var source = DragStage == 1 && Matches(drag.Source, label);
        dragSourceSeen |= source;
        return source;
    }

    /// <summary>True for the target item in the frame the drag is released.</summary>
    internal static bool IsDropTarget(string label)
    {
        var target = DragStage == 2 && Matches(drag.Target, label);
        dropTargetSeen |= target;
        return target;
    }

    /// <summary>Queues a "[host]" line printed at the end of the frame.</summary>
    internal static void Note(string line) => Notes.Add($"[host] {line}");

    internal static void OpenPopup(string id) => OpenPopups.Add(id);

    internal static void ClosePopup(string id) => OpenPopups.Remove(id);

    internal static bool IsPopupOpen(string id) => OpenPopups.Contains(id);

    private static string? LineText(string line, string label)
    {
        foreach (var prefix in new[] { label, VisibleLabel(label) })
        {
            if (prefix.Length > 0 && line == prefix) return string.Empty;
            if (prefix.Length > 0 && line.StartsWith(prefix + " ", StringComparison.Ordinal)) return line[(prefix.Length + 1)..];
        }
        return null;
    }

    private static bool Matches(string queued, string label) =>
        queued == label || queued == VisibleLabel(label);
}
