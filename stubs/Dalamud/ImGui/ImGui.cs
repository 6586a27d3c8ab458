// Stand-in for Dalamud's ImGui bindings (the game and Dalamud are not available here): every ImGui call src/ makes.
// Nothing is rendered: each drawn item prints one plain line (text as drawn, "[Button]", "[x] Checkbox",
// "Input: value", "Combo: preview", selectables and headers by their label), and queued clicks and inputs
// from HostStandIn.ImGuiHost activate the first widget with a matching label.
using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using Dalamud.Interface.Windowing;
using HostStandIn;

namespace Dalamud.Bindings.ImGui;

public static class ImGui
{
    private const float LineHeight = 16f;
    private const float ItemHeight = 23f;
    private static readonly Vector2 DefaultWindowSize = new(800f, 600f);
    private static readonly Vector2 WindowPadding = new(8f, 8f);
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static readonly Dictionary<string, bool> HeaderStates = new(StringComparer.Ordinal);
    private static readonly List<string> IdStack = [];
    private static readonly Stack<string> Scopes = new();
    private static readonly Stack<Vector2> CursorStack = new();
    private static readonly Stack<string> PopupIds = new();
    private static Window? currentWindow;
    private static string? lastItem;
    private static int colorDepth;
    private static int styleDepth;
    private static int wrapDepth;
    private static int disabledDepth;
    private static int tooltipDepth;
    private static bool sameLine;
    private static Vector2 cursor = WindowPadding;

    // ---- Text ----

    public static void Text(string text) => EmitText(text);

    public static void TextColored(Vector4 color, string text) => EmitText(text);

    public static void TextWrapped(string text) => EmitText(text);

    public static void TextDisabled(string text) => EmitText(text);

    public static void BulletText(string text) => EmitText("- " + text);

    /// <summary>Tooltips show only while an item is hovered (here only a drag's drop target): nothing is printed.</summary>
    public static void SetTooltip(string text)
    {
    }

    // ---- Widgets ----

    public static bool Button(string label, Vector2 size = default)
    {
        Emit($"[{Shown(label)}]{DisabledSuffix}");
        return Click(label);
    }

    public static bool Checkbox(string label, ref bool value)
    {
        var clicked = Click(label);
        if (clicked) value = !value;
        Emit($"[{(value ? "x" : " ")}] {Shown(label)}{DisabledSuffix}");
        return clicked;
    }

    /// <summary>A click on a selectable inside a popup also closes the popup (from the next frame).</summary>
    public static bool Selectable(string label, bool selected = false, ImGuiSelectableFlags flags = ImGuiSelectableFlags.None, Vector2 size = default)
    {
        Emit($"{Shown(label)}{(selected ? " (selected)" : string.Empty)}{DisabledSuffix}");
        if (!Click(label)) return false;
        if (PopupIds.TryPeek(out var popup) && popup.Length > 0) ImGuiHost.ClosePopup(popup);
        return true;
    }

    /// <summary>Open state is kept per window, ID stack and label; a click toggles it.</summary>
    public static bool CollapsingHeader(string label, ImGuiTreeNodeFlags flags = ImGuiTreeNodeFlags.None)
    {
        var key = $"{currentWindow?.WindowName}/{string.Join("/", IdStack)}/{label}";
        if (!HeaderStates.TryGetValue(key, out var open))
            open = flags.HasFlag(ImGuiTreeNodeFlags.DefaultOpen);
        if (Click(label))
            HeaderStates[key] = open = !open;
        Emit($"{Shown(label)} ({(open ? "open" : "closed")}){DisabledSuffix}");
        return open;
    }

    public static bool InputText(string label, ref string value, int maxLength, ImGuiInputTextFlags flags = ImGuiInputTextFlags.None) =>
        TextInput(label, null, ref value, maxLength, flags, false);

    public static bool InputTextWithHint(string label, string hint, ref string value, int maxLength, ImGuiInputTextFlags flags = ImGuiInputTextFlags.None) =>
        TextInput(label, hint, ref value, maxLength, flags, false);

    /// <summary>The value prints with line breaks as "\n"; an input's "\n" becomes a line break.</summary>
    public static bool InputTextMultiline(string label, ref string value, int maxLength, Vector2 size, ImGuiInputTextFlags flags = ImGuiInputTextFlags.None) =>
        TextInput(label, null, ref value, maxLength, flags, true);

    public static bool InputInt(string label, ref int value, int step = 1, int stepFast = 100)
    {
        var changed = TakeNumber(label, out var number);
        if (changed) value = number;
        Emit($"{Shown(label)}: {value.ToString(CultureInfo.InvariantCulture)}{DisabledSuffix}");
        return changed;
    }

    /// <summary>An input is clamped to the slider's range; the value prints through the format ("%d px", "%d%%").</summary>
    public static bool SliderInt(string label, ref int value, int min, int max, string format = "%d")
    {
        var changed = TakeNumber(label, out var number);
        if (changed) value = Math.Clamp(number, Math.Min(min, max), Math.Max(min, max));
        Emit($"{Shown(label)}: {format.Replace("%d", value.ToString(CultureInfo.InvariantCulture)).Replace("%%", "%")}{DisabledSuffix}");
        return changed;
    }

    /// <summary>Prints "Label: preview"; the combo is open (true) only in a frame where its label was clicked.</summary>
    public static bool BeginCombo(string label, string previewValue)
    {
        Emit($"{Shown(label)}: {previewValue}{DisabledSuffix}");
        if (!Click(label)) return false;
        Scopes.Push("Combo");
        PopupIds.Push(string.Empty); // a selectable in the combo closes the combo, not an enclosing popup
        return true;
    }

    public static void EndCombo()
    {
        if (PopScope("Combo")) PopupIds.Pop();
    }

    /// <summary>Prints the overlay, or the percentage; bars 3 px high or less are drawn lines and print nothing.</summary>
    public static void ProgressBar(float fraction, Vector2 size, string overlay)
    {
        if (!string.IsNullOrEmpty(overlay))
            Emit(overlay);
        else if (size.Y > 3f)
            Emit($"{MathF.Round(Math.Clamp(fraction, 0f, 1f) * 100f).ToString(CultureInfo.InvariantCulture)}%");
        else
            Advance();
    }

    public static void Image(ImTextureID textureId, Vector2 size) => Advance();

    public static void Dummy(Vector2 size) => Advance();

    public static void Bullet() => sameLine = true;

    public static void Separator() => Advance();

    public static void Spacing() => Advance();

    public static void SameLine(float offsetFromStartX = 0f, float spacing = -1f) => sameLine = true;

    public static void SetNextItemWidth(float width)
    {
    }

    // ---- Windows, children, groups, tables, popups, tooltips ----

    public static bool BeginChild(string id, Vector2 size, bool border = false, ImGuiWindowFlags flags = ImGuiWindowFlags.None)
    {
        Scopes.Push("Child");
        CursorStack.Push(cursor);
        cursor = WindowPadding;
        return true;
    }

    public static void EndChild()
    {
        if (!PopScope("Child")) return;
        cursor = CursorStack.Pop();
        Advance();
    }

    public static void BeginGroup() => Scopes.Push("Group");

    public static void EndGroup() => PopScope("Group");

    public static bool BeginTable(string id, int columns, ImGuiTableFlags flags = ImGuiTableFlags.None)
    {
        Scopes.Push("Table");
        return true;
    }

    public static void EndTable() => PopScope("Table");

    public static void TableSetupColumn(string label, ImGuiTableColumnFlags flags = ImGuiTableColumnFlags.None, float initWidthOrWeight = 0f)
    {
    }

    public static bool TableNextColumn() => true;

    /// <summary>Marks the popup open; it stays open until a frame passes with no click or input.</summary>
    public static void OpenPopup(string id) => ImGuiHost.OpenPopup(id);

    public static bool BeginPopup(string id)
    {
        if (!ImGuiHost.IsPopupOpen(id)) return false;
        Scopes.Push("Popup");
        PopupIds.Push(id);
        return true;
    }

    public static void EndPopup()
    {
        if (PopScope("Popup")) PopupIds.Pop();
    }

    /// <summary>What a tooltip draws is not printed (nothing is ever hovered here).</summary>
    public static void BeginTooltip()
    {
        Scopes.Push("Tooltip");
        tooltipDepth++;
    }

    public static void EndTooltip()
    {
        if (PopScope("Tooltip")) tooltipDepth--;
    }

    public static void SetScrollY(float scrollY)
    {
    }

    // ---- Style and ID stacks ----

    public static void PushStyleColor(ImGuiCol idx, Vector4 color) => colorDepth++;

    public static void PopStyleColor(int count = 1) => Pop(ref colorDepth, count, "PopStyleColor");

    public static void PushStyleVar(ImGuiStyleVar idx, float value) => styleDepth++;

    public static void PushStyleVar(ImGuiStyleVar idx, Vector2 value) => styleDepth++;

    public static void PopStyleVar(int count = 1) => Pop(ref styleDepth, count, "PopStyleVar");

    public static void PushTextWrapPos(float wrapLocalPosX = 0f) => wrapDepth++;

    public static void PopTextWrapPos() => Pop(ref wrapDepth, 1, "PopTextWrapPos");

    public static void PushID(string id) => IdStack.Add(id);

    public static void PopID()
    {
        if (IdStack.Count == 0)
            ImGuiHost.Note($"{Title}: PopID with nothing pushed");
        else
            IdStack.RemoveAt(IdStack.Count - 1);
    }

    // ---- Queries ----

    /// <summary>Nothing is hovered, except the target item of a queued drag in the frame it is released.</summary>
    public static bool IsItemHovered(ImGuiHoveredFlags flags = ImGuiHoveredFlags.None) => lastItem != null && ImGuiHost.IsDropTarget(lastItem);

    /// <summary>Only the item of a queued drag is active, in the frame it is held and moved.</summary>
    public static bool IsItemActive() => lastItem != null && ImGuiHost.IsDragSource(lastItem);

    public static bool IsMouseDragging(ImGuiMouseButton button, float lockThreshold = -1f) => button == ImGuiMouseButton.Left && ImGuiHost.DragStage == 1;

    public static bool IsMouseReleased(ImGuiMouseButton button) => button == ImGuiMouseButton.Left && ImGuiHost.DragStage == 2;

    public static ImGuiIOPtr GetIO() => default;

    public static ImDrawListPtr GetWindowDrawList() => default;

    /// <summary>Real seconds since the library was loaded.</summary>
    public static double GetTime() => Clock.Elapsed.TotalSeconds;

    public static float GetFontSize() => LineHeight;

    public static float GetTextLineHeight() => LineHeight;

    /// <summary>7 px a character, 16 px a line; wrapped at <paramref name="wrapWidth"/> when it is positive.</summary>
    public static Vector2 CalcTextSize(string text, bool hideTextAfterDoubleHash = false, float wrapWidth = -1f)
    {
        if (hideTextAfterDoubleHash) text = ImGuiHost.VisibleLabel(text);
        var width = 0f;
        var lines = 0;
        foreach (var line in text.Split('\n'))
        {
            var lineWidth = line.Length * 7f;
            var wrapped = wrapWidth > 0f && lineWidth > wrapWidth;
            lines += wrapped ? (int)MathF.Ceiling(lineWidth / wrapWidth) : 1;
            width = Math.Max(width, wrapped ? wrapWidth : lineWidth);
        }

        return new Vector2(width, lines * LineHeight);
    }

    public static uint ColorConvertFloat4ToU32(Vector4 color)
    {
        static uint Channel(float value) => (uint)(Math.Clamp(value, 0f, 1f) * 255f + 0.5f);
        return Channel(color.W) << 24 | Channel(color.Z) << 16 | Channel(color.Y) << 8 | Channel(color.X);
    }

    /// <summary>The window's Size (800x600 when unset), kept within its SizeConstraints.</summary>
    public static Vector2 GetWindowSize()
    {
        var size = currentWindow?.Size ?? DefaultWindowSize;
        if (currentWindow?.SizeConstraints is { } constraints)
            size = Vector2.Clamp(size, constraints.MinimumSize, Vector2.Max(constraints.MinimumSize, constraints.MaximumSize));
        return size;
    }

    public static Vector2 GetWindowPos() => new(100f, 100f);

    public static Vector2 GetContentRegionAvail() => Vector2.Max(Vector2.Zero, GetWindowSize() - WindowPadding * 2f);

    public static Vector2 GetWindowContentRegionMin() => WindowPadding;

    public static Vector2 GetWindowContentRegionMax() => GetWindowSize() - WindowPadding;

    public static float GetCursorPosX() => cursor.X;

    public static float GetCursorPosY() => cursor.Y;

    public static void SetCursorPosX(float x) => cursor.X = x;

    public static void SetCursorPos(Vector2 position) => cursor = position;

    public static Vector2 GetCursorScreenPos() => GetWindowPos() + cursor;

    // ---- Clipboard ----

    public static void SetClipboardText(string text) => ImGuiHost.Clipboard = text;

    public static string GetClipboardText() => ImGuiHost.Clipboard;

    // ---- Stand-in machinery (not ImGui calls) ----

    /// <summary>Starts drawing a window (or loose drawing when null): clears the stacks.</summary>
    internal static void BeginDrawing(Window? window)
    {
        currentWindow = window;
        colorDepth = styleDepth = wrapDepth = disabledDepth = tooltipDepth = 0;
        IdStack.Clear();
        Scopes.Clear();
        CursorStack.Clear();
        PopupIds.Clear();
        cursor = WindowPadding;
        sameLine = false;
        lastItem = null;
    }

    /// <summary>Ends drawing a window: notes whatever was pushed or begun and not popped or ended.</summary>
    internal static void EndDrawing()
    {
        if (colorDepth > 0) ImGuiHost.Note($"{Title}: {colorDepth} style colour(s) left pushed");
        if (styleDepth > 0) ImGuiHost.Note($"{Title}: {styleDepth} style var(s) left pushed");
        if (wrapDepth > 0) ImGuiHost.Note($"{Title}: {wrapDepth} text wrap position(s) left pushed");
        if (disabledDepth > 0) ImGuiHost.Note($"{Title}: {disabledDepth} disabled scope(s) left open");
        if (IdStack.Count > 0) ImGuiHost.Note($"{Title}: {IdStack.Count} ID(s) left pushed");
        foreach (var scope in Scopes) ImGuiHost.Note($"{Title}: Begin{scope} without End{scope}");
        BeginDrawing(null);
    }

    /// <summary>Forgets header states and drawing state (for tests).</summary>
    internal static void ResetState()
    {
        HeaderStates.Clear();
        BeginDrawing(null);
    }

    internal static void BeginDisabled() => disabledDepth++;

    internal static void EndDisabled() => Pop(ref disabledDepth, 1, "EndDisabled");

    private static string Title => currentWindow is null ? "ImGui" : ImGuiHost.VisibleLabel(currentWindow.WindowName);

    private static string DisabledSuffix => disabledDepth > 0 ? " (disabled)" : string.Empty;

    /// <summary>The label to print: the visible part, or the whole ID when nothing is visible.</summary>
    private static string Shown(string label)
    {
        lastItem = label;
        var visible = ImGuiHost.VisibleLabel(label);
        return visible.Length > 0 ? visible : label;
    }

    private static string OneLine(string value) => value.Replace("\r\n", "\n").Replace("\n", "\\n");

    private static bool Click(string label)
    {
        if (!ImGuiHost.TakeClick(label)) return false;
        if (disabledDepth == 0) return true;
        ImGuiHost.Note($"disabled, not clicked: {label}");
        return false;
    }

    private static bool TakeText(string label, bool readOnly, out string text)
    {
        if (!ImGuiHost.TakeInput(label, out text)) return false;
        if (disabledDepth == 0 && !readOnly) return true;
        ImGuiHost.Note($"{(readOnly ? "read-only" : "disabled")}, no input: {label}");
        return false;
    }

    private static bool TextInput(string label, string? hint, ref string value, int maxLength, ImGuiInputTextFlags flags, bool multiline)
    {
        var changed = TakeText(label, flags.HasFlag(ImGuiInputTextFlags.ReadOnly), out var text);
        if (changed)
        {
            if (multiline) text = text.Replace("\\n", "\n");
            value = maxLength > 0 && text.Length > maxLength ? text[..maxLength] : text;
        }

        var shownValue = value.Length == 0 && !string.IsNullOrEmpty(hint) ? $"({hint})" : OneLine(value);
        Emit($"{Shown(label)}: {shownValue}{DisabledSuffix}");
        return changed;
    }

    private static bool TakeNumber(string label, out int number)
    {
        number = 0;
        if (!TakeText(label, false, out var text)) return false;
        if (int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) return true;
        ImGuiHost.Note($"not a whole number for {label}: {text}");
        return false;
    }

    private static void EmitText(string text)
    {
        lastItem = null;
        if (string.IsNullOrWhiteSpace(text))
        {
            Advance();
            return;
        }

        foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
            Emit(line);
    }

    private static void Emit(string line)
    {
        if (tooltipDepth == 0) HostOutput.WriteLine(line);
        Advance();
    }

    private static void Advance()
    {
        if (!sameLine) cursor = cursor with { X = WindowPadding.X, Y = cursor.Y + ItemHeight };
        sameLine = false;
    }

    private static bool PopScope(string kind)
    {
        if (Scopes.Count > 0 && Scopes.Peek() == kind)
        {
            Scopes.Pop();
            return true;
        }

        ImGuiHost.Note($"{Title}: End{kind} without Begin{kind}");
        return false;
    }

    private static void Pop(ref int depth, int count, string call)
    {
        if (count > depth) ImGuiHost.Note($"{Title}: {call}({count}) with only {depth} pushed");
        depth = Math.Max(0, depth - count);
    }
}
