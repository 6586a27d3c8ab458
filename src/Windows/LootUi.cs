/*
 * Supplies ImGui drawing helpers that give a window a shared theme: a block of colors and style
 * variables pushed before the window and popped after it, page and section headers, bordered cards
 * and panels, tinted buttons, badges, and an animated wave line drawn only under the crimson neon
 * theme. The push and pop methods must be called as a pair around the same window, with no
 * unbalanced pushes between them. Cards remember a measured height per id across frames in a
 * static dictionary, which a caller can clear to fall back to its own estimate.
 */
using System;
using System.Numerics;
using Dalamud.Bindings.ImGui;
using Dalamud.Interface.Utility.Raii;

namespace ZeroTweaks.Windows;

internal static class LootUi
{
    /// <summary>
    /// Must equal the number of PushStyleColor calls in PushWindowStyle (28), and the next constant
    /// the number of PushStyleVar calls (10), or PopWindowStyle leaves the ImGui stacks unbalanced.
    /// </summary>
    private const int WindowColorCount = 28;
    private const int WindowStyleCount = 10;

    public static void PushWindowStyle()
    {
        ImGui.PushStyleColor(ImGuiCol.WindowBg, LootTheme.Window);
        ImGui.PushStyleColor(ImGuiCol.ChildBg, LootTheme.Window);
        ImGui.PushStyleColor(ImGuiCol.PopupBg, LootTheme.CardElevated);
        ImGui.PushStyleColor(ImGuiCol.Border, LootTheme.Border);
        ImGui.PushStyleColor(ImGuiCol.Text, LootTheme.Text);
        ImGui.PushStyleColor(ImGuiCol.TextDisabled, LootTheme.Muted);
        ImGui.PushStyleColor(ImGuiCol.FrameBg, LootTheme.Input);
        ImGui.PushStyleColor(ImGuiCol.FrameBgHovered, LootTheme.CardElevated);
        ImGui.PushStyleColor(ImGuiCol.FrameBgActive, LootTheme.CardElevated);
        ImGui.PushStyleColor(ImGuiCol.Button, LootTheme.CardElevated);
        // Vector4 is a struct, so setting W changes only this local copy's alpha and leaves the
        // theme color untouched.
        var buttonHovered = LootTheme.Neon;
        buttonHovered.W = 0.20f;
        ImGui.PushStyleColor(ImGuiCol.ButtonHovered, buttonHovered);
        var buttonActive = LootTheme.Neon;
        buttonActive.W = 0.31f;
        ImGui.PushStyleColor(ImGuiCol.ButtonActive, buttonActive);
        var header = LootTheme.Neon;
        header.W = 0.12f;
        ImGui.PushStyleColor(ImGuiCol.Header, header);
        var headerHovered = LootTheme.Neon;
        headerHovered.W = 0.19f;
        ImGui.PushStyleColor(ImGuiCol.HeaderHovered, headerHovered);
        var headerActive = LootTheme.Neon;
        headerActive.W = 0.26f;
        ImGui.PushStyleColor(ImGuiCol.HeaderActive, headerActive);
        ImGui.PushStyleColor(ImGuiCol.CheckMark, LootTheme.Need);
        ImGui.PushStyleColor(ImGuiCol.SliderGrab, LootTheme.Need);
        ImGui.PushStyleColor(ImGuiCol.SliderGrabActive, LootTheme.Gold);
        ImGui.PushStyleColor(ImGuiCol.Separator, LootTheme.Border);
        var separatorHovered = LootTheme.Neon;
        separatorHovered.W = 0.50f;
        ImGui.PushStyleColor(ImGuiCol.SeparatorHovered, separatorHovered);
        ImGui.PushStyleColor(ImGuiCol.SeparatorActive, LootTheme.Neon);

        ImGui.PushStyleColor(ImGuiCol.TitleBg, LootTheme.Sidebar);
        ImGui.PushStyleColor(ImGuiCol.TitleBgActive, LootTheme.CardElevated);
        ImGui.PushStyleColor(ImGuiCol.TitleBgCollapsed, LootTheme.Sidebar);
        ImGui.PushStyleColor(ImGuiCol.TableHeaderBg, LootTheme.CardElevated);
        ImGui.PushStyleColor(ImGuiCol.Tab, LootTheme.Card);
        var tabHovered = LootTheme.Neon;
        tabHovered.W = 0.18f;
        ImGui.PushStyleColor(ImGuiCol.TabHovered, tabHovered);
        ImGui.PushStyleColor(ImGuiCol.TabSelected, LootTheme.CardElevated);

        ImGui.PushStyleVar(ImGuiStyleVar.WindowRounding, 14f);
        ImGui.PushStyleVar(ImGuiStyleVar.WindowPadding, new Vector2(14f, 13f));
        ImGui.PushStyleVar(ImGuiStyleVar.ChildRounding, 10f);
        ImGui.PushStyleVar(ImGuiStyleVar.FrameRounding, 7f);
        ImGui.PushStyleVar(ImGuiStyleVar.PopupRounding, 9f);
        ImGui.PushStyleVar(ImGuiStyleVar.GrabRounding, 7f);
        ImGui.PushStyleVar(ImGuiStyleVar.ScrollbarRounding, 9f);
        ImGui.PushStyleVar(ImGuiStyleVar.ItemSpacing, new Vector2(8f, 7f));
        ImGui.PushStyleVar(ImGuiStyleVar.ItemInnerSpacing, new Vector2(7f, 5f));
        ImGui.PushStyleVar(ImGuiStyleVar.FramePadding, new Vector2(9f, 6f));
    }

    public static void PopWindowStyle()
    {
        // Colors and style variables live on separate ImGui stacks, so popping variables first is
        // fine; only the counts have to match the pushes.
        ImGui.PopStyleVar(WindowStyleCount);
        ImGui.PopStyleColor(WindowColorCount);
    }

    public static void DrawPageHeader(string title, string description, Vector4 accent, string? eyebrow = null)
    {
        // A blank or null eyebrow is skipped entirely, so no empty accent line takes up space.
        if (!string.IsNullOrWhiteSpace(eyebrow))
            ImGui.TextColored(accent, eyebrow.ToUpperInvariant());

        ImGui.TextColored(LootTheme.Text, title);
        if (!string.IsNullOrWhiteSpace(description))
        {
            // The scoped push is undone when this block ends, so only the description is muted and
            // the divider keeps its own colors.
            using var color = ImRaii.PushColor(ImGuiCol.Text, LootTheme.Muted);
            ImGui.TextWrapped(description);
        }

        DrawAccentDivider(accent);
        ImGui.Spacing();
    }

    public static void DrawSectionHeader(string title, string? description = null, Vector4? accent = null)
    {
        // Section titles fall back to gold when no accent is given.
        var color = accent ?? LootTheme.Gold;
        ImGui.TextColored(color, title.ToUpperInvariant());
        if (!string.IsNullOrWhiteSpace(description))
        {
            using var textColor = ImRaii.PushColor(ImGuiCol.Text, LootTheme.Muted);
            ImGui.TextWrapped(description);
        }

        ImGui.Spacing();
    }

    /// <summary>
    /// Keyed by card id with ordinal comparison and kept across frames; entries leave only through
    /// ResetMeasuredCardHeight.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, float> MeasuredCardHeights = new(StringComparer.Ordinal);

    public static void DrawCard(string id, float height, Action draw, Vector4? accent = null, bool noScrollbar = true)
    {
        // The card uses the larger of the caller's estimate and the last measured height, e.g. an
        // estimate of 120 with 180 stored gives a 180 pixel card.
        var cardHeight = MeasuredCardHeights.TryGetValue(id, out var measuredHeight)
            ? Math.Max(height, measuredHeight)
            : height;
        // An accent tints the border at 0.48 alpha, but under the crimson theme every card keeps
        // the plain border and gets the wave instead.
        var border = accent is { } accentValue && !LootTheme.IsCrimsonNeon
            ? accentValue with { W = 0.48f }
            : LootTheme.Border;
        ImGui.PushStyleColor(ImGuiCol.ChildBg, LootTheme.Card);
        ImGui.PushStyleColor(ImGuiCol.Border, border);
        ImGui.PushStyleVar(ImGuiStyleVar.ChildRounding, 10f);
        ImGui.PushStyleVar(ImGuiStyleVar.ChildBorderSize, 1f);
        ImGui.PushStyleVar(ImGuiStyleVar.WindowPadding, new Vector2(13f, 11f));
        // With noScrollbar set, both the scrollbar and mouse-wheel scrolling are off, so the
        // content must fit, which the measured height below provides.
        using (var child = ImRaii.Child(id, new Vector2(0f, cardHeight), true, noScrollbar ? ImGuiWindowFlags.NoScrollbar | ImGuiWindowFlags.NoScrollWithMouse : ImGuiWindowFlags.None))
        {
            draw();
            // Drawn after the content so the wave sits on top along the card's top edge.
            DrawCrimsonWaveOnCurrentWindow(10f);

            // Remember a larger height when the content needs more room than the estimate.
            var requiredHeight = MathF.Ceiling(ImGui.GetCursorPosY() + 13f);
            // Never below the caller's estimate, but it can shrink a stored value back down when
            // content gets smaller, e.g. stored 300, estimate 200, content 250 stores 250.
            var nextHeight = Math.Max(height, requiredHeight);
            // The one pixel tolerance avoids rewriting the dictionary every frame on sub-pixel
            // jitter.
            if (Math.Abs(nextHeight - cardHeight) > 1f)
                MeasuredCardHeights[id] = nextHeight;
        }
        // These undo the two colors and three variables pushed above, after the child is closed by
        // the end of the using block.
        ImGui.PopStyleVar(3);
        ImGui.PopStyleColor(2);
    }

    /// <summary>
    /// The next DrawCard for this id uses only the caller's estimate, then measures again.
    /// </summary>
    public static void ResetMeasuredCardHeight(string id) => MeasuredCardHeights.Remove(id);

    public static void DrawAccentDivider(Vector4 accent)
    {
        if (!LootTheme.IsCrimsonNeon)
        {
            // A full progress bar (fraction 1, width -1 meaning all available width, 3 pixels
            // tall) serves as a solid accent line.
            ImGui.PushStyleColor(ImGuiCol.PlotHistogram, accent);
            ImGui.ProgressBar(1f, new Vector2(-1f, 3f), string.Empty);
            ImGui.PopStyleColor();
            return;
        }

        // Dummy reserves the 3 pixel row so the layout advances; the wave is drawn in screen
        // coordinates one pixel below the row's top, and width is at least 1.
        var width = Math.Max(1f, ImGui.GetContentRegionAvail().X);
        var origin = ImGui.GetCursorScreenPos();
        ImGui.Dummy(new Vector2(width, 3f));
        DrawCrimsonWave(new Vector2(origin.X, origin.Y + 1f), new Vector2(origin.X + width, origin.Y + 1f));
    }

    public static void DrawCrimsonWaveOnCurrentWindow(float horizontalInset = 10f)
    {
        if (!LootTheme.IsCrimsonNeon) return;
        var origin = ImGui.GetWindowPos();
        var size = ImGui.GetWindowSize();
        // With the default inset of 10, a window must be wider than 28 pixels or no wave is drawn.
        if (size.X <= horizontalInset * 2f + 8f) return;
        DrawCrimsonWave(new Vector2(origin.X + horizontalInset, origin.Y + 1f), new Vector2(origin.X + size.X - horizontalInset, origin.Y + 1f));
    }

    private static void DrawCrimsonWave(Vector2 start, Vector2 end)
    {
        // Draws on the current window's draw list: a faint baseline, then 48 short segments whose
        // alpha follows a moving sine wave.
        var draw = ImGui.GetWindowDrawList();
        var baseline = LootTheme.Border with { W = 0.48f };
        draw.AddLine(start, end, ImGui.ColorConvertFloat4ToU32(baseline), 1f);

        var width = end.X - start.X;
        var time = (float)ImGui.GetTime();
        const int segments = 48;
        // Phase depends on the line's screen Y, so waves at different heights do not pulse in
        // step.
        var phase = start.Y * 0.0045f;
        for (var index = 0; index < segments; index++)
        {
            var startT = index / (float)segments;
            var endT = (index + 1) / (float)segments;
            // The wave spans 1.35 cycles across the line whatever its width and drifts with ImGui
            // time at 1.45 radians per second.
            var wave = MathF.Sin(startT * MathF.Tau * 1.35f - time * 1.45f + phase);
            // Raising to the 7th power keeps only a narrow bright crest: wave 1 gives brightness
            // 1, wave 0 gives about 0.0078, which the next check skips.
            var brightness = MathF.Pow((wave + 1f) * 0.5f, 7f);
            if (brightness < 0.025f) continue;

            var p1 = new Vector2(start.X + width * startT, start.Y);
            // The extra half pixel overlaps neighbouring segments so no gaps show between them.
            var p2 = new Vector2(start.X + width * endT + 0.5f, end.Y);
            var glow = LootTheme.Neon with { W = 0.045f + brightness * 0.11f };
            draw.AddLine(p1, p2, ImGui.ColorConvertFloat4ToU32(glow), 4.5f);
            var line = LootTheme.Neon with { W = 0.12f + brightness * 0.70f };
            draw.AddLine(p1, p2, ImGui.ColorConvertFloat4ToU32(line), 1.25f);
        }
    }

    public static void DrawPanel(string id, Action draw, Vector4? background = null, Vector4? borderColor = null)
    {
        ImGui.PushStyleColor(ImGuiCol.ChildBg, background ?? LootTheme.Card);
        ImGui.PushStyleColor(ImGuiCol.Border, borderColor ?? LootTheme.Border);
        ImGui.PushStyleVar(ImGuiStyleVar.ChildRounding, 10f);
        ImGui.PushStyleVar(ImGuiStyleVar.ChildBorderSize, 1f);
        ImGui.PushStyleVar(ImGuiStyleVar.WindowPadding, new Vector2(12f, 11f));
        // A zero size makes the child fill the remaining content region in both directions.
        using (var child = ImRaii.Child(id, Vector2.Zero, true))
            draw();
        ImGui.PopStyleVar(3);
        ImGui.PopStyleColor(2);
    }

    public static bool PrimaryButton(string label, Vector2 size = default)
    {
        using var bg = ImRaii.PushColor(ImGuiCol.Button, LootTheme.Need with { W = 0.16f });
        using var hover = ImRaii.PushColor(ImGuiCol.ButtonHovered, LootTheme.Neon with { W = 0.25f });
        using var active = ImRaii.PushColor(ImGuiCol.ButtonActive, LootTheme.Neon with { W = 0.34f });
        using var border = ImRaii.PushColor(ImGuiCol.Border, LootTheme.Need with { W = 0.42f });
        using var borderSize = ImRaii.PushStyle(ImGuiStyleVar.FrameBorderSize, 1f);
        // A default size lets ImGui size the button to its label; the scoped colors and border are
        // popped when the method returns, after the button is drawn.
        return size == default ? ImGui.Button(label) : ImGui.Button(label, size);
    }

    public static bool GoldButton(string label, Vector2 size = default)
    {
        using var bg = ImRaii.PushColor(ImGuiCol.Button, LootTheme.Gold with { W = 0.22f });
        using var hover = ImRaii.PushColor(ImGuiCol.ButtonHovered, LootTheme.Gold with { W = 0.36f });
        using var active = ImRaii.PushColor(ImGuiCol.ButtonActive, LootTheme.Gold with { W = 0.49f });
        using var border = ImRaii.PushColor(ImGuiCol.Border, LootTheme.Gold with { W = 0.55f });
        using var borderSize = ImRaii.PushStyle(ImGuiStyleVar.FrameBorderSize, 1f);
        return size == default ? ImGui.Button(label) : ImGui.Button(label, size);
    }

    public static bool DangerButton(string label, Vector2 size = default)
    {
        using var bg = ImRaii.PushColor(ImGuiCol.Button, LootTheme.Waiting with { W = 0.19f });
        using var hover = ImRaii.PushColor(ImGuiCol.ButtonHovered, LootTheme.Waiting with { W = 0.34f });
        using var active = ImRaii.PushColor(ImGuiCol.ButtonActive, LootTheme.Waiting with { W = 0.47f });
        using var border = ImRaii.PushColor(ImGuiCol.Border, LootTheme.Waiting with { W = 0.50f });
        using var borderSize = ImRaii.PushStyle(ImGuiStyleVar.FrameBorderSize, 1f);
        return size == default ? ImGui.Button(label) : ImGui.Button(label, size);
    }

    public static Vector2 GetBadgeSize(string label)
    {
        var upper = label.ToUpperInvariant();
        var textSize = ImGui.CalcTextSize(upper);
        // Width is the uppercase label's text width plus 20 pixels of padding; height is fixed at
        // 28.
        return new Vector2(textSize.X + 20f, 28f);
    }

    public static void DrawBadge(string label, Vector4 accent)
    {
        var upper = label.ToUpperInvariant();
        var badgeSize = GetBadgeSize(upper);
        using var text = ImRaii.PushColor(ImGuiCol.Text, accent);
        using var badgeBg = ImRaii.PushColor(ImGuiCol.Button, accent with { W = 0.14f });
        using var badgeHover = ImRaii.PushColor(ImGuiCol.ButtonHovered, accent with { W = 0.14f });
        using var badgeActive = ImRaii.PushColor(ImGuiCol.ButtonActive, accent with { W = 0.14f });
        using var badgeBorder = ImRaii.PushColor(ImGuiCol.Border, accent with { W = 0.45f });
        using var borderSize = ImRaii.PushStyle(ImGuiStyleVar.FrameBorderSize, 1f);
        using var rounding = ImRaii.PushStyle(ImGuiStyleVar.FrameRounding, 7f);
        // Hover and active colors equal the base color and the click result is dropped, so the
        // badge is a static button; the text after ### sets the ImGui id from the original label,
        // apart from the uppercase text shown.
        ImGui.Button($"{upper}###Badge{label}", badgeSize);
    }
}
