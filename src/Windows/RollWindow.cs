/*
 * Renders a loot-roll window with three views: live drops pushed in through UpdateDrops, a
 * built-in demo set, and per-duty history pushed in through UpdateHistory. On each frame, PreDraw
 * applies any pending size request, the opacity, and the title-bar and background flags, then
 * pushes the shared window style. Draw renders the current view, and PostDraw pops that style.
 * Per-drop UI state is kept in sets keyed by DropId, and UpdateDrops prunes the positive ids that
 * have left the live list. Expanded cards estimate their height, measure their real content, and
 * request a taller window for the next frame when the content overflows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Dalamud.Interface;
using Dalamud.Interface.Utility;
using Dalamud.Interface.Utility.Raii;
using Dalamud.Interface.Windowing;
using Dalamud.Bindings.ImGui;
using ZeroTweaks.Modules;

namespace ZeroTweaks.Windows;

public sealed class RollWindow : Window
{
    /// <summary>
    /// Chooses which data Draw renders: Live and Demo share the card layout over different lists,
    /// and History switches to the duty list.
    /// </summary>
    private enum ViewMode
    {
        Live,
        Demo,
        History
    }

    /// <summary>
    /// Local player name used only by the demo view, so demo cards highlight a fixed party member
    /// as "you".
    /// </summary>
    private const string DemoLocalPlayerName = "Raiden Example";
    /// <summary>
    /// Full roll window length (five minutes). It scales the countdown bar and rebuilds ExpiresAt
    /// for history placeholders.
    /// </summary>
    private const double LootDurationSeconds = 300.0;
    /// <summary>
    /// Fixed height of the "your roll" box. RequestWindowHeight also subtracts it from the display
    /// height as a bottom margin.
    /// </summary>
    private const float OwnPendingRollCardHeight = 70.0f;

    private readonly Configuration configuration;
    private readonly Action resetLiveData;
    private readonly Action openStatistics;
    /// <summary>
    /// Ids of cards currently drawn expanded. New live drops and all demo drops are added, and the
    /// toggle button or automatic collapse removes them.
    /// </summary>
    private readonly HashSet<long> expandedDropIds = new();
    /// <summary>
    /// Drops whose automatic collapse has already run, so a card the user re-expands afterwards
    /// stays open.
    /// </summary>
    private readonly HashSet<long> autoCollapseHandled = new();
    /// <summary>
    /// Drops to collapse on their next draw regardless of the delay, filled by
    /// QueueCompletedDropsForCollapse.
    /// </summary>
    private readonly HashSet<long> forceCollapsePending = new();
    /// <summary>
    /// Heights measured from drawn content that exceeded the estimate. They act as a lower bound
    /// for the card height while the drop stays expanded.
    /// </summary>
    private readonly Dictionary<long, float> measuredCardHeights = new();
    private ViewMode viewMode;
    private List<LootDropState> liveDrops = new();
    private List<LootDropState> demoDrops = new();
    private List<DutyLootHistory> dutyHistory = new();
    private string liveLocalPlayerName = string.Empty;
    private string searchTerm = string.Empty;
    private string historyStatusMessage = string.Empty;
    /// <summary>
    /// Size captured at the start of Draw, read by RequestWindowHeight so a growth request keeps
    /// the current width.
    /// </summary>
    private Vector2 lastWindowSize;
    /// <summary>
    /// One-shot size request, consumed by the next PreDraw.
    /// </summary>
    private Vector2? requestedWindowSize;

    /// <summary>
    /// Counts only live drops that are not yet resolved. Demo drops are not included.
    /// </summary>
    public int ActiveLootDropCount => liveDrops.Count(drop => drop.Phase != LootDropPhase.Resolved);

    /// <summary>
    /// The text after "###" is the ImGui window id, so the visible title can differ without losing
    /// saved position and size.
    /// </summary>
    public RollWindow(Configuration configuration, Action resetLiveData, Action openStatistics)
        : base("Zero Loot###ZeroTweaksLootRolls")
    {
        this.configuration = configuration;
        this.resetLiveData = resetLiveData;
        this.openStatistics = openStatistics;

        // Applied only the first time the window appears. After that, ImGui keeps the user's size.
        Size = new Vector2(780f, 620f);
        SizeCondition = ImGuiCond.FirstUseEver;
        BgAlpha = configuration.LootWindowOpacity;
        AllowBackgroundBlur = configuration.LootWindowBackgroundBlur;
        AllowPinning = true;
        AllowClickthrough = true;
        // Minimum size depends on the display mode and is rebuilt in every PreDraw, so a layout
        // change takes effect on the next frame.
        SizeConstraints = CreateSizeConstraints();
    }

    public override void PreDraw()
    {
        // A pending size request is applied with ImGuiCond.Always for exactly one frame; the next
        // frame switches back to FirstUseEver (None would act as Always) so the user can resize
        // freely again.
        if (requestedWindowSize.HasValue)
        {
            Size = requestedWindowSize.Value;
            SizeCondition = ImGuiCond.Always;
            requestedWindowSize = null;
        }
        else if (SizeCondition == ImGuiCond.Always)
        {
            SizeCondition = ImGuiCond.FirstUseEver;
        }

        // Opacity below 45% is lifted to 0.45, matching the lower end of the opacity slider.
        var baseOpacity = Math.Clamp(configuration.LootWindowOpacity, 0.45f, 1f);
        var shouldFade = configuration.LootWindowAdaptiveOpacity && !IsFocused;

        var showTitleBar = configuration.LootWindowShowTitleBar;
        // Live view with an empty list (resolved drops count as content) hides the window body
        // instead of closing it.
        var shouldHide = viewMode == ViewMode.Live && liveDrops.Count == 0;

        if (showTitleBar)
            Flags &= ~ImGuiWindowFlags.NoTitleBar;
        else
            Flags |= ImGuiWindowFlags.NoTitleBar;
        // Background and blur are dropped together with a zero alpha, so an empty live window
        // leaves only its title bar, if shown.
        if (shouldHide)
            Flags |= ImGuiWindowFlags.NoBackground;
        else
            Flags &= ~ImGuiWindowFlags.NoBackground;

        // Fading subtracts 0.18 but does not go under 0.45. For example, 0.90 becomes 0.72 and
        // 0.55 becomes 0.45.
        BgAlpha = shouldHide ? 0f : shouldFade ? Math.Max(0.45f, baseOpacity - 0.18f) : baseOpacity;
        AllowBackgroundBlur = !shouldHide && configuration.LootWindowBackgroundBlur;
        SizeConstraints = CreateSizeConstraints();
        // Pushed here and popped in PostDraw, so the style covers everything Draw emits; the two
        // calls must stay paired.
        LootUi.PushWindowStyle();
    }

    public override void PostDraw()
    {
        LootUi.PopWindowStyle();
    }

    /// <summary>
    /// Replaces the live list with clones, so later changes by the caller do not reach the window
    /// until the next update.
    /// </summary>
    public void UpdateDrops(IReadOnlyList<LootDropState> drops, string localPlayerName)
    {
        // Ids from before the update identify which drops are new. For example, previous {1,2} and
        // incoming {2,3} auto-expand 3 and leave 2 as the user set it.
        var previousIds = liveDrops.Select(drop => drop.DropId).ToHashSet();
        liveDrops = drops.Select(drop => drop.Clone()).ToList();
        liveLocalPlayerName = localPlayerName;

        foreach (var newDrop in liveDrops.Where(drop => !previousIds.Contains(drop.DropId)))
            expandedDropIds.Add(newDrop.DropId);

        var activeIds = liveDrops.Select(drop => drop.DropId).ToHashSet();
        // Only positive ids are pruned, so demo drops (negative ids) keep their expand and
        // collapse state across live updates. With the example above, id 1 is cleared from every
        // set.
        expandedDropIds.RemoveWhere(id => !activeIds.Contains(id) && id > 0);
        autoCollapseHandled.RemoveWhere(id => !activeIds.Contains(id) && id > 0);
        forceCollapsePending.RemoveWhere(id => !activeIds.Contains(id) && id > 0);
        // Keys are copied to a list first because the dictionary cannot be modified while it is
        // being enumerated.
        foreach (var id in measuredCardHeights.Keys.Where(id => !activeIds.Contains(id) && id > 0).ToList())
            measuredCardHeights.Remove(id);
    }

    public void UpdateHistory(IReadOnlyList<DutyLootHistory> history)
    {
        // Newest duty first, which is the order DrawHistory lists them.
        dutyHistory = history.OrderByDescending(duty => duty.StartedAt).ToList();
    }

    public IReadOnlyList<DutyLootHistory> GetHistorySnapshot()
    {
        // Returns a copy, so callers cannot change the list the window draws.
        return dutyHistory.ToArray();
    }

    /// <summary>
    /// Builds three fixed demo drops covering the Open, Resolved-awarded and Revealing states,
    /// timed relative to now.
    /// </summary>
    public void ShowDemoData()
    {
        var now = DateTimeOffset.UtcNow;
        // Ordinal comparer, so the party set matches names exactly as the roll entries spell them.
        var party = new HashSet<string>(StringComparer.Ordinal)
        {
            DemoLocalPlayerName,
            "Alisaie Example",
            "Estinien Example",
            "G'raha Example",
            "Thancred Example",
            "Urianger Example",
            "Y'shtola Example",
            "Zero Example"
        };

        demoDrops =
        [
            new LootDropState
            {
                // Negative ids keep demo cards apart from live ids and out of the pruning in
                // UpdateDrops.
                DropId = -1,
                ItemName = "Augmented Lunar Envoy's Ring",
                OpenedAt = now.AddSeconds(-36),
                ExpiresAt = now.AddMinutes(4).AddSeconds(24),
                HasReliableOpenedAt = true,
                Phase = LootDropPhase.Open,
                Resolution = LootResolution.Pending,
                OwnRoll = new RollEntry(DemoLocalPlayerName, "Need", "Augmented Lunar Envoy's Ring", 74),
                LotCastMembers = new HashSet<string>(StringComparer.Ordinal)
                {
                    DemoLocalPlayerName,
                    "Alisaie Example",
                    "Estinien Example"
                },
                PendingRolls = new List<RollEntry>
                {
                    new(DemoLocalPlayerName, "Need", "Augmented Lunar Envoy's Ring", 74)
                },
                PartySnapshot = new HashSet<string>(party, StringComparer.Ordinal)
            },
            new LootDropState
            {
                DropId = -2,
                ItemName = "Savage Aim Materia XII",
                OpenedAt = now.AddMinutes(-2),
                ExpiresAt = now.AddMinutes(3),
                HasReliableOpenedAt = true,
                Phase = LootDropPhase.Resolved,
                Resolution = LootResolution.Awarded,
                WinnerName = DemoLocalPlayerName,
                ResolvedAt = now.AddSeconds(-3),
                OwnRoll = new RollEntry(DemoLocalPlayerName, "Greed", "Savage Aim Materia XII", 88),
                FinalRolls = new List<RollEntry>
                {
                    new(DemoLocalPlayerName, "Greed", "Savage Aim Materia XII", 88),
                    new("Zero Example", "Greed", "Savage Aim Materia XII", 76),
                    new("G'raha Example", "Greed", "Savage Aim Materia XII", 64),
                    new("Estinien Example", "Greed", "Savage Aim Materia XII", 51),
                    new("Alisaie Example", "Pass", "Savage Aim Materia XII", -1, PassSource.Inferred)
                },
                PartySnapshot = new HashSet<string>(party, StringComparer.Ordinal)
            },
            new LootDropState
            {
                DropId = -3,
                ItemName = "Faded Copy of A Long Fall",
                OpenedAt = now.AddMinutes(-5),
                ExpiresAt = now,
                HasReliableOpenedAt = true,
                Phase = LootDropPhase.Revealing,
                Resolution = LootResolution.Pending,
                OwnRoll = new RollEntry(DemoLocalPlayerName, "Greed", "Faded Copy of A Long Fall", 37),
                PendingRolls = new List<RollEntry>
                {
                    new(DemoLocalPlayerName, "Greed", "Faded Copy of A Long Fall", 37),
                    new("Alisaie Example", "Greed", "Faded Copy of A Long Fall", 62)
                },
                PartySnapshot = new HashSet<string>(party, StringComparer.Ordinal)
            }
        ];

        // Demo cards start expanded so every state is visible at once.
        foreach (var drop in demoDrops)
            expandedDropIds.Add(drop.DropId);
        viewMode = ViewMode.Demo;
        // The search term is shared by all views, so each view switch clears it.
        searchTerm = string.Empty;
        // Demo opening forces the window visible, while ShowLiveData leaves visibility as it is.
        IsOpen = true;
    }

    public void ShowLiveData()
    {
        viewMode = ViewMode.Live;
        searchTerm = string.Empty;
    }

    public void ShowHistoryData()
    {
        viewMode = ViewMode.History;
        searchTerm = string.Empty;
        IsOpen = true;
    }

    public override void Draw()
    {
        // Recorded before any drawing, so a height request made by a card this frame uses the
        // current width and height.
        lastWindowSize = ImGui.GetWindowSize();

        // History has its own header and filter and skips the card pipeline entirely.
        if (viewMode == ViewMode.History)
        {
            DrawHistory();
            return;
        }

        var source = viewMode == ViewMode.Demo ? demoDrops : liveDrops;
        var localPlayerName = viewMode == ViewMode.Demo ? DemoLocalPlayerName : liveLocalPlayerName;

        DrawHeader(source);
        DrawToolbar();

        // Unresolved drops sort first (false before true), then by id. Demo data shows -3
        // (Revealing) and -1 (Open) before -2 (Resolved).
        var visibleDrops = source
            .Where(drop => string.IsNullOrWhiteSpace(searchTerm) ||
                           drop.ItemName.Contains(searchTerm, StringComparison.OrdinalIgnoreCase))
            .OrderBy(drop => drop.Phase == LootDropPhase.Resolved)
            .ThenBy(drop => drop.DropId)
            .ToList();

        if (visibleDrops.Count == 0)
        {
            // The flag selects between "nothing tracked" and "search matched nothing".
            DrawEmptyState(source.Count == 0);
            return;
        }

        ImGui.Spacing();
        // The scrolling child fills the remaining space, so header and toolbar stay fixed while
        // cards scroll.
        using var child = ImRaii.Child("##ZeroLootContent", Vector2.Zero, false);
        foreach (var drop in visibleDrops)
            DrawDropCard(drop, localPlayerName);
    }

    private void DrawHeader(IReadOnlyCollection<LootDropState> drops)
    {
        ImGui.TextColored(LootTheme.Text, "ZERO LOOT");
        ImGui.SameLine();
        ImGui.TextColored(viewMode == ViewMode.Demo ? LootTheme.Gold : LootTheme.Need, viewMode == ViewMode.Demo ? "  DEMO" : "  LIVE");

        // Everything not resolved counts as active, including drops in the Revealing phase.
        var active = drops.Count(drop => drop.Phase != LootDropPhase.Resolved);
        var resolved = drops.Count - active;
        ImGui.TextColored(LootTheme.Muted,
            active > 0
                ? $"{active} active drop{(active == 1 ? string.Empty : "s")}  •  hidden rolls stay hidden"
                : "Waiting for loot-list events");

        ImGui.Spacing();
        DrawMetricChip("ITEMS", drops.Count, LootTheme.Gold);
        ImGui.SameLine();
        DrawMetricChip("OPEN", active, active > 0 ? LootTheme.Need : LootTheme.Muted);
        ImGui.SameLine();
        DrawMetricChip("RESOLVED", resolved, LootTheme.Success);
        LootUi.DrawAccentDivider(LootTheme.Need);
    }

    private void DrawToolbar()
    {
        // The search box takes what is left after about 310 px of buttons, but stays at least 180
        // px wide.
        ImGui.SetNextItemWidth(Math.Max(180f, ImGui.GetContentRegionAvail().X - 310f));
        ImGui.InputTextWithHint("##LootSearch", "Search item...", ref searchTerm, 100);
        ImGui.SameLine();

        // One button toggles between live and demo. From demo, the button returns to live.
        if (viewMode == ViewMode.Live)
        {
            if (ImGui.Button("Demo"))
                ShowDemoData();
        }
        else if (ImGui.Button("Live"))
        {
            ShowLiveData();
        }

        ImGui.SameLine();
        if (ImGui.Button("History"))
            ShowHistoryData();

        ImGui.SameLine();
        // Only marks the popup open. DrawAppearancePopup, called at the end of every toolbar pass,
        // does the drawing.
        if (ImGui.Button("Style"))
            ImGui.OpenPopup("##LootAppearance");

        // Reset is offered only in the live view because it calls back into the live data owner.
        if (viewMode == ViewMode.Live)
        {
            ImGui.SameLine();
            if (ImGui.Button("Reset"))
                resetLiveData();
        }

        // The Close button stands in for the title bar's close control when that bar is hidden.
        if (!configuration.LootWindowShowTitleBar)
        {
            ImGui.SameLine();
            if (ImGui.Button("Close"))
                IsOpen = false;
        }

        DrawAppearancePopup();
    }

    private void DrawAppearancePopup()
    {
        // BeginPopup is false while the popup is closed, which makes this a no-op on most frames.
        if (!ImGui.BeginPopup("##LootAppearance"))
            return;

        ImGui.TextColored(LootTheme.Gold, "ZERO LOOT APPEARANCE");
        ImGui.Separator();
        DrawThemeSelector();
        DrawDisplayModeSelector();
        DrawAutoOpenSelector();

        // The stored 0-1 opacity is shown as a whole percentage. For example, 0.72 shows as 72,
        // and choosing 80 stores 0.8.
        var opacity = (int)Math.Round(configuration.LootWindowOpacity * 100f);
        ImGui.SetNextItemWidth(250f);
        // The 45-100 range matches the floor PreDraw clamps to. The value is saved on each change.
        if (ImGui.SliderInt("Opacity", ref opacity, 45, 100, "%d%%"))
        {
            configuration.LootWindowOpacity = opacity / 100f;
            configuration.Save();
        }

        // Each checkbox writes through its setter and saves only when the user toggles it.
        DrawBooleanSetting("Fade when inactive", configuration.LootWindowAdaptiveOpacity, value =>
        {
            configuration.LootWindowAdaptiveOpacity = value;
        });
        DrawBooleanSetting("Allow background blur", configuration.LootWindowBackgroundBlur, value =>
        {
            configuration.LootWindowBackgroundBlur = value;
        });
        DrawBooleanSetting("Show title bar", configuration.LootWindowShowTitleBar, value =>
        {
            configuration.LootWindowShowTitleBar = value;
        });
        DrawBooleanSetting("Show five-minute countdown", configuration.LootWindowShowCountdown, value =>
        {
            configuration.LootWindowShowCountdown = value;
        });
        DrawBooleanSetting("Enable animations", configuration.LootWindowAnimations, value =>
        {
            configuration.LootWindowAnimations = value;
        });
        DrawBooleanSetting("Reduced motion", configuration.LootWindowReducedMotion, value =>
        {
            configuration.LootWindowReducedMotion = value;
        });

        ImGui.Separator();
        DrawBooleanSetting("Collapse completed drops", configuration.LootWindowCollapseCompletedDrops, value =>
        {
            configuration.LootWindowCollapseCompletedDrops = value;
            // Turning the option on queues every resolved drop for collapse on its next draw,
            // bypassing the delay.
            if (value)
                QueueCompletedDropsForCollapse();
        });

        var delay = configuration.LootCompletedCollapseDelaySeconds;
        ImGui.SetNextItemWidth(250f);
        // The 0-30 second range matches the clamp in ApplyAutomaticCollapse.
        if (ImGui.SliderInt("Collapse after", ref delay, 0, 30, "%d sec"))
        {
            configuration.LootCompletedCollapseDelaySeconds = delay;
            configuration.Save();
        }

        var retention = configuration.LootCompletedDropRetentionMinutes;
        ImGui.SetNextItemWidth(250f);
        if (ImGui.SliderInt("Remove live card after", ref retention, 0, 30, "%d min"))
        {
            configuration.LootCompletedDropRetentionMinutes = retention;
            configuration.Save();
        }

        // The hint is shown only for zero, where live cards are kept until the next reset.
        if (retention == 0)
            ImGui.TextColored(LootTheme.Muted, "0 keeps cards until the next reset.");

        ImGui.EndPopup();
    }

    private void DrawDisplayModeSelector()
    {
        var currentMode = configuration.LootDisplayMode;

        // A closed combo returns early, so EndCombo runs only when BeginCombo succeeded.
        if (!ImGui.BeginCombo("Layout", currentMode.ToString()))
            return;

        foreach (var mode in Enum.GetValues<LootDisplayMode>())
        {
            if (ImGui.Selectable(mode.ToString(), currentMode == mode))
            {
                configuration.LootDisplayMode = mode;
                configuration.Save();
            }
        }

        ImGui.EndCombo();
    }

    private void DrawThemeSelector()
    {
        var currentTheme = configuration.VisualTheme;

        ImGui.SetNextItemWidth(250f);
        if (!ImGui.BeginCombo("Interface theme", LootTheme.GetDisplayName(currentTheme)))
            return;

        foreach (var theme in Enum.GetValues<ZeroTweaksVisualTheme>())
        {
            if (ImGui.Selectable(LootTheme.GetDisplayName(theme), currentTheme == theme))
            {
                configuration.VisualTheme = theme;
                configuration.Save();
                // Applies the theme immediately, so the rest of this frame already uses the new
                // colours.
                LootTheme.Apply(theme);
            }
        }

        ImGui.EndCombo();
    }

    private void DrawAutoOpenSelector()
    {
        var currentMode = configuration.LootAutoOpenMode;

        if (!ImGui.BeginCombo("Automatic opening", FormatAutoOpenMode(currentMode)))
            return;

        foreach (var mode in Enum.GetValues<LootAutoOpenMode>())
        {
            if (ImGui.Selectable(FormatAutoOpenMode(mode), currentMode == mode))
            {
                configuration.LootAutoOpenMode = mode;
                configuration.Save();
            }
        }

        ImGui.EndCombo();
    }

    /// <summary>
    /// Works on a local copy because Checkbox needs a ref. The setter and Save run only on a
    /// change, not every frame.
    /// </summary>
    private void DrawBooleanSetting(string label, bool currentValue, Action<bool> setter)
    {
        var value = currentValue;
        if (ImGui.Checkbox(label, ref value))
        {
            setter(value);
            configuration.Save();
        }
    }

    /// <summary>
    /// Draws one drop as a card sized to its content. In minimal layout, it draws a fixed one-line
    /// summary instead.
    /// </summary>
    private void DrawDropCard(LootDropState drop, string localPlayerName)
    {
        // Runs before the expanded state is read, so a collapse that is due takes effect in this
        // same frame.
        ApplyAutomaticCollapse(drop);

        // Minimal layout ignores expansion and measured heights.
        if (configuration.LootDisplayMode == LootDisplayMode.Minimal)
        {
            DrawMinimalDrop(drop);
            return;
        }

        var expanded = expandedDropIds.Contains(drop.DropId);
        // The estimate is the floor, and a larger measured height from an earlier frame replaces
        // it while the card is expanded.
        var cardHeight = CalculateCardHeight(drop, expanded);
        if (expanded && measuredCardHeights.TryGetValue(drop.DropId, out var measuredHeight))
            cardHeight = Math.Max(cardHeight, measuredHeight);
        // Pulse is null except shortly after resolution. When present, it tints the card and
        // border toward the resolution accent.
        var pulse = GetResolutionPulse(drop);
        var accent = GetResolutionAccent(drop);
        var cardColor = drop.Phase == LootDropPhase.Resolved ? LootTheme.CardElevated : LootTheme.Card;
        var cardBorder = LootTheme.Border;
        if (pulse.HasValue)
        {
            // The card keeps its own alpha, and only its colour moves 5-13% toward the accent as
            // the pulse swings between 0 and 1.
            cardColor = Vector4.Lerp(cardColor, accent with { W = cardColor.W }, 0.05f + pulse.Value * 0.08f);
            cardBorder = accent with { W = 0.55f + pulse.Value * 0.35f };
        }

        // Two colours and three style vars are pushed, and the pops after the child must match
        // these counts.
        ImGui.PushStyleColor(ImGuiCol.ChildBg, cardColor);
        ImGui.PushStyleColor(ImGuiCol.Border, cardBorder);
        ImGui.PushStyleVar(ImGuiStyleVar.ChildRounding, 10f);
        ImGui.PushStyleVar(ImGuiStyleVar.ChildBorderSize, 1f);
        ImGui.PushStyleVar(ImGuiStyleVar.WindowPadding, new Vector2(12f, 11f));
        // Child ids include the drop id, so cards keep separate ImGui state. Scrolling is disabled
        // because the height is meant to fit the content.
        using (var child = ImRaii.Child($"##LootCard{drop.DropId}", new Vector2(0f, cardHeight), true,
                   ImGuiWindowFlags.NoScrollbar | ImGuiWindowFlags.NoScrollWithMouse))
        {
            DrawCardHeader(drop, expanded);

            if (expanded)
            {
                // A thin full bar flashes in the accent colour during the pulse.
                if (pulse.HasValue)
                {
                    ImGui.PushStyleColor(ImGuiCol.PlotHistogram, accent with { W = 0.6f + pulse.Value * 0.4f });
                    ImGui.ProgressBar(1f, new Vector2(-1f, 3f), string.Empty);
                    ImGui.PopStyleColor();
                }

                ImGui.Spacing();
                DrawTimer(drop);

                if (drop.Phase == LootDropPhase.Resolved)
                    DrawResolvedDrop(drop, localPlayerName);
                else
                    DrawPendingDrop(drop, localPlayerName);
            }

            if (expanded)
            {
                // Cursor Y after the content, plus about 13 px of bottom padding, rounded up, is
                // the height the content actually needs.
                var contentBottomY = MathF.Ceiling(ImGui.GetCursorPosY() + 13f);
                // Stored only when the content exceeds the current height by more than a pixel, so
                // measured heights grow and do not shrink while the drop stays tracked.
                if (contentBottomY > cardHeight + 1f)
                {
                    measuredCardHeights[drop.DropId] = contentBottomY;
                    // The window is asked to grow for the next frame, and the card itself uses the
                    // new height from the next frame on.
                    RequestWindowHeight(contentBottomY);
                }
            }

            LootUi.DrawCrimsonWaveOnCurrentWindow();
        }

        // Pops match the three style vars and two colours pushed before the child.
        ImGui.PopStyleVar(3);
        ImGui.PopStyleColor(2);
        ImGui.Spacing();
    }

    private void DrawCardHeader(LootDropState drop, bool expanded)
    {
        DrawItemIcon(drop);
        ImGui.SameLine();
        ImGui.BeginGroup();
        ImGui.TextColored(LootTheme.Text, drop.ItemName);
        ImGui.TextColored(GetPhaseColor(drop), GetPhaseLabel(drop));
        ImGui.EndGroup();

        // Labels show "-" or "+" and carry the drop id after "##", so every card's button has its
        // own id.
        var toggleLabel = expanded ? $"-##Collapse{drop.DropId}" : $"+##Expand{drop.DropId}";
        const float buttonSize = 30f;
        // The button is placed against the right edge, but at least 8 px past the item text when
        // the text is wide.
        ImGui.SameLine(Math.Max(ImGui.GetCursorPosX() + 8f, ImGui.GetWindowContentRegionMax().X - buttonSize));
        if (ImGui.Button(toggleLabel, new Vector2(buttonSize, 28f)))
        {
            if (expanded)
                expandedDropIds.Remove(drop.DropId);
            else
            {
                expandedDropIds.Add(drop.DropId);
                // Expanding asks for enough window height using the estimate, before any
                // measurement exists.
                RequestWindowHeightForExpandedDrop(drop);
            }
        }
    }

    private void DrawTimer(LootDropState drop)
    {
        // No countdown for resolved drops or when it is turned off in settings.
        if (!configuration.LootWindowShowCountdown || drop.Phase == LootDropPhase.Resolved)
            return;

        var remaining = drop.GetRemaining(DateTimeOffset.UtcNow);
        // No remaining time is available when the drop's open time could not be established, as
        // the message says.
        if (!remaining.HasValue)
        {
            ImGui.TextColored(LootTheme.Muted, "Timer unavailable — tracker joined after the item appeared.");
            return;
        }

        // The remaining time as a share of five minutes. For example, 4:24 left is 264 s, giving
        // 0.88, and it turns to the warning colour at 20% (one minute) or less.
        var fraction = Math.Clamp((float)(remaining.Value.TotalSeconds / LootDurationSeconds), 0f, 1f);
        var color = fraction > 0.2f ? LootTheme.Need : LootTheme.Waiting;
        ImGui.PushStyleColor(ImGuiCol.PlotHistogram, color);
        ImGui.ProgressBar(fraction, new Vector2(-1f, 7f), string.Empty);
        ImGui.PopStyleColor();
        ImGui.TextColored(fraction > 0.2f ? LootTheme.Muted : LootTheme.Waiting,
            $"Result in at most {FormatRemaining(remaining.Value)}");
    }

    private void DrawPendingDrop(LootDropState drop, string localPlayerName)
    {
        // The revealing notice sits above the usual pending content.
        if (drop.Phase == LootDropPhase.Revealing)
        {
            // The dot count cycles 1, 2, 3 at two steps per second. With animations off or reduced
            // motion on, it stays at three.
            var dots = configuration.LootWindowAnimations && !configuration.LootWindowReducedMotion
                ? new string('.', 1 + (int)(ImGui.GetTime() * 2.0) % 3)
                : "...";
            ImGui.TextColored(LootTheme.Gold, $"REVEALING ROLLS{dots}");
            ImGui.TextColored(LootTheme.Muted,
                "Values stay buffered until the game announces the actual result.");
            ImGui.Spacing();
        }

        // The dedicated own-roll field wins, and otherwise the local player's entry in the pending
        // rolls is used.
        var ownRoll = drop.OwnRoll ??
                      drop.PendingRolls.FirstOrDefault(roll =>
                          roll.PlayerName.Equals(localPlayerName, StringComparison.Ordinal));
        // A recorded lot without a value still lets the box show that a decision was submitted.
        var ownDecisionSubmitted = drop.LotCastMembers.Contains(localPlayerName);
        DrawOwnPendingRoll(ownRoll, ownDecisionSubmitted);

        // Party size is at least 1, and detected decisions are capped at it. In the open demo
        // drop, 8 members and 3 lots give "3 decisions detected • 5 unknown".
        var partyCount = Math.Max(drop.PartySnapshot.Count, 1);
        var detected = Math.Min(drop.LotCastMembers.Count, partyCount);
        var remainingSlots = Math.Max(0, partyCount - detected);
        ImGui.TextColored(LootTheme.Muted,
            $"{detected} decision{(detected == 1 ? string.Empty : "s")} detected  •  {remainingSlots} unknown");
        ImGui.Spacing();

        // Members appear alphabetically, each with a status but no roll value except the local
        // player's.
        foreach (var member in drop.PartySnapshot.OrderBy(member => member))
            DrawHiddenPlayerRow(drop, member, localPlayerName, ownRoll);
    }

    /// <summary>
    /// Shows the local player's own roll when known, otherwise only whether a decision was
    /// recorded.
    /// </summary>
    private void DrawOwnPendingRoll(RollEntry? ownRoll, bool ownDecisionSubmitted)
    {
        ImGui.PushStyleColor(ImGuiCol.ChildBg, LootTheme.Need with { W = 0.16f });
        ImGui.PushStyleColor(ImGuiCol.Border, LootTheme.Need with { W = 0.4f });
        ImGui.PushStyleVar(ImGuiStyleVar.ChildRounding, 8f);
        // The id is not per drop, which works because each card is its own child window and scopes
        // the id.
        using (var child = ImRaii.Child("##OwnPendingRoll", new Vector2(0f, OwnPendingRollCardHeight), true,
                   ImGuiWindowFlags.NoScrollbar | ImGuiWindowFlags.NoScrollWithMouse))
        {
            if (ownRoll is not null)
            {
                ImGui.TextColored(LootTheme.Need, "YOUR ROLL");
                ImGui.SameLine();
                ImGui.TextColored(GetRollColor(ownRoll.RollType), FormatRoll(ownRoll.RollType, ownRoll.RollValue).ToUpperInvariant());
                ImGui.TextColored(LootTheme.Muted, "Other roll values are still hidden.");
            }
            else
            {
                ImGui.TextColored(LootTheme.Muted, "YOUR DECISION");
                ImGui.TextColored(ownDecisionSubmitted ? LootTheme.Gold : LootTheme.Text,
                    ownDecisionSubmitted ? "SUBMITTED - VALUE HIDDEN" : "Not recorded yet");
            }
        }

        ImGui.PopStyleVar();
        ImGui.PopStyleColor(2);
        ImGui.Spacing();
    }

    /// <summary>
    /// Draws one party member row in a pending drop, revealing only lock status for others.
    /// </summary>
    private void DrawHiddenPlayerRow(
        LootDropState drop,
        string member,
        string localPlayerName,
        RollEntry? ownRoll)
    {
        // Ordinal comparison, the same as the other name matches in this window.
        var isLocalPlayer = member.Equals(localPlayerName, StringComparison.Ordinal);
        var didCastLot = drop.LotCastMembers.Contains(member);
        ImGui.PushStyleColor(ImGuiCol.ChildBg, isLocalPlayer
            ? LootTheme.Need with { W = 0.13f }
            : LootTheme.Input with { W = 0.42f });
        // The id joins the drop id and member name, so rows stay distinct across cards.
        using (var child = ImRaii.Child($"##HiddenPlayer{drop.DropId}{member}", new Vector2(0f, 27f), false, ImGuiWindowFlags.NoScrollbar))
        {
            // Text is centred vertically in the 27 px row, which is also the per-member height
            // CalculateCardHeight assumes.
            var rowY = ImGui.GetCursorPosY() + Math.Max(0f, (27f - ImGui.GetTextLineHeight()) / 2f);
            var left = ImGui.GetWindowContentRegionMin().X;
            var right = ImGui.GetWindowContentRegionMax().X;
            // The status column starts 140 px before the right edge, but not left of the content
            // start.
            var statusX = Math.Max(left, right - 140f);
            ImGui.SetCursorPos(new Vector2(left, rowY));
            ImGui.TextColored(isLocalPlayer ? LootTheme.Need : LootTheme.Text, member);
            ImGui.SetCursorPos(new Vector2(statusX, rowY));

            // Status precedence is the local player's value first, then "decision locked", then
            // unknown.
            if (isLocalPlayer && ownRoll is not null)
                ImGui.TextColored(GetRollColor(ownRoll.RollType), FormatRoll(ownRoll.RollType, ownRoll.RollValue).ToUpperInvariant());
            else if (didCastLot)
                ImGui.TextColored(LootTheme.Gold, "DECISION LOCKED");
            else
                ImGui.TextColored(LootTheme.Muted, "UNKNOWN");
        }
        ImGui.PopStyleColor();
    }

    /// <summary>
    /// Draws the result box, the local player's comparison line and one row per final roll.
    /// </summary>
    private void DrawResolvedDrop(LootDropState drop, string localPlayerName)
    {
        var pulse = GetResolutionPulse(drop);
        var accent = GetResolutionAccent(drop);
        // Result text moves between gold and the success colour as the pulse swings.
        var resultColor = pulse.HasValue ? Vector4.Lerp(LootTheme.Gold, LootTheme.Success, pulse.Value) : LootTheme.Gold;
        // Awarded drops get a faint gold box, and other outcomes a neutral one. The pulse then
        // tints either toward the accent.
        var winnerColor = drop.Resolution == LootResolution.Awarded
            ? LootTheme.Gold with { W = 0.18f }
            : LootTheme.CardElevated with { W = 0.68f };
        if (pulse.HasValue)
            winnerColor = Vector4.Lerp(winnerColor, accent with { W = winnerColor.W }, 0.08f + pulse.Value * 0.12f);

        ImGui.PushStyleColor(ImGuiCol.ChildBg, winnerColor);
        ImGui.PushStyleColor(ImGuiCol.Border,
            pulse.HasValue
                ? accent with { W = 0.6f + pulse.Value * 0.35f }
                : drop.Resolution == LootResolution.Awarded ? LootTheme.Gold with { W = 0.62f } : LootTheme.Pass);
        ImGui.PushStyleVar(ImGuiStyleVar.ChildRounding, 9f);
        using (var winnerBox = ImRaii.Child($"##Winner{drop.DropId}", new Vector2(0f, 62f), true,
                   ImGuiWindowFlags.NoScrollbar))
        {
            // Awarded, all-passed and any other resolution each get their own wording.
            if (drop.Resolution == LootResolution.Awarded)
            {
                ImGui.TextColored(resultColor, "ACTUAL WINNER");
                ImGui.TextColored(LootTheme.Text, drop.WinnerName ?? "Unknown");
                ImGui.SameLine();
                // With no ResolvedAt, the interpolation yields an empty string after the bullet.
                ImGui.TextColored(LootTheme.Muted, $"• {drop.ResolvedAt?.ToLocalTime():T}");
            }
            else if (drop.Resolution == LootResolution.AllPassed)
            {
                ImGui.TextColored(LootTheme.Pass, "NO WINNER");
                ImGui.TextColored(LootTheme.Muted, "The item was lost after all players passed.");
            }
            else
            {
                // Every resolution other than Awarded and AllPassed lands here.
                ImGui.TextColored(LootTheme.Waiting, "CLOSED WITHOUT A RESULT");
                ImGui.TextColored(LootTheme.Muted, "The loot slot disappeared or the duty was left.");
            }
        }

        ImGui.PopStyleVar();
        ImGui.PopStyleColor(2);
        ImGui.Spacing();

        DrawOwnResolvedComparison(drop, localPlayerName);

        // Materialised once, so the sort is not re-run while drawing rows.
        foreach (var roll in SortFinalRolls(drop).ToList())
            DrawFinalRollRow(drop, roll, localPlayerName);
    }

    /// <summary>
    /// Shows the local player's outcome: won, a placing among numeric rolls, and the winner's roll
    /// if someone else won.
    /// </summary>
    private void DrawOwnResolvedComparison(LootDropState drop, string localPlayerName)
    {
        // A final roll for the local player is preferred, with the stored own roll as the
        // fallback.
        var ownRoll = drop.FinalRolls.FirstOrDefault(roll =>
                          roll.PlayerName.Equals(localPlayerName, StringComparison.Ordinal)) ??
                      drop.OwnRoll;
        if (ownRoll is null)
            return;

        var youWon = drop.WinnerName?.Equals(localPlayerName, StringComparison.Ordinal) == true;
        // Passes (negative values) are left out, so they never get a placing.
        var rolledValues = SortFinalRolls(drop)
            .Where(roll => roll.RollValue >= 0)
            .ToList();
        // FindIndex gives -1 when the local player has no numeric roll, so the rank becomes 0 and
        // no placing is shown. In the demo, Greed 88 is first, giving rank 1.
        var ownRank = rolledValues.FindIndex(roll =>
            roll.PlayerName.Equals(localPlayerName, StringComparison.Ordinal)) + 1;

        var resultColor = youWon ? LootTheme.Success : LootTheme.Need;
        ImGui.TextColored(resultColor, "YOUR RESULT");
        ImGui.SameLine();
        ImGui.TextColored(GetRollColor(ownRoll.RollType), FormatRoll(ownRoll.RollType, ownRoll.RollValue).ToUpperInvariant());

        if (youWon)
        {
            ImGui.SameLine();
            ImGui.TextColored(LootTheme.Success, "• WON");
        }
        else if (ownRank > 0)
        {
            ImGui.SameLine();
            ImGui.TextColored(LootTheme.Muted, $"• PLACE {ownRank}");
        }

        // The winner line needs both another winner and that winner's entry in the final rolls.
        if (!youWon && drop.WinnerName is not null)
        {
            var winningRoll = drop.FinalRolls.FirstOrDefault(roll =>
                roll.PlayerName.Equals(drop.WinnerName, StringComparison.Ordinal));
            if (winningRoll is not null)
                ImGui.TextColored(LootTheme.Muted,
                    $"Winner: {drop.WinnerName}  •  {FormatRoll(winningRoll.RollType, winningRoll.RollValue)}");
        }

        ImGui.Spacing();
    }

    /// <summary>
    /// Draws one final-roll row: name, a value bar and the value or PASS, with winner and local
    /// highlighting.
    /// </summary>
    private void DrawFinalRollRow(LootDropState drop, RollEntry roll, string localPlayerName)
    {
        // Null winner makes the comparison false, so no row is marked as the winner.
        var isWinner = drop.WinnerName?.Equals(roll.PlayerName, StringComparison.Ordinal) == true;
        var isLocal = roll.PlayerName.Equals(localPlayerName, StringComparison.Ordinal);
        var label = $"{roll.PlayerName}{(isLocal ? "  YOU" : string.Empty)}";

        // Winner highlight takes precedence over the local-player highlight.
        ImGui.PushStyleColor(ImGuiCol.ChildBg, isWinner
            ? LootTheme.Gold with { W = 0.15f }
            : isLocal ? LootTheme.Need with { W = 0.13f } :
            LootTheme.Input with { W = 0.38f });
        using (var child = ImRaii.Child($"##FinalRoll{drop.DropId}{roll.PlayerName}", new Vector2(0f, 31f), false,
                   ImGuiWindowFlags.NoScrollbar | ImGuiWindowFlags.NoScrollWithMouse))
        {
            var startY = ImGui.GetCursorPosY();
            // The label and value are centred in the 31 px row, which matches the per-roll height
            // in CalculateCardHeight. The bar sits 12 px down.
            var textY = startY + Math.Max(0f, (31f - ImGui.GetTextLineHeight()) / 2f);
            var barY = startY + 12f;
            var left = ImGui.GetWindowContentRegionMin().X;
            var right = ImGui.GetWindowContentRegionMax().X;
            const float valueColumnWidth = 112f;
            // The last 112 px is reserved for the value text.
            var valueStart = right - valueColumnWidth;
            // The bar starts after the label plus 12 px or at 43% of the right edge, whichever is
            // further.
            var barStart = Math.Max(left + ImGui.CalcTextSize(label).X + 12f, right * 0.43f);
            // Bar width fills up to 12 px before the value column, but not below 42 px. For
            // example, with right 500, left 0 and a 100 px label, the bar runs from 215 to 376
            // (161 px).
            var barWidth = Math.Max(42f, valueStart - barStart - 12f);

            ImGui.SetCursorPos(new Vector2(left, textY));
            ImGui.TextColored(isWinner ? LootTheme.Gold : isLocal ? LootTheme.Need : LootTheme.Text, label);

            ImGui.SetCursorPos(new Vector2(barStart, barY));
            DrawRollProgressBar(roll, barWidth);

            ImGui.SetCursorPos(new Vector2(valueStart, textY));
            // Negative values mean a pass and show as PASS without a number.
            ImGui.TextColored(GetRollColor(roll.RollType), roll.RollValue >= 0 ? $"{roll.RollType.ToUpperInvariant()}  {roll.RollValue}" : "PASS");
            if (roll.PassSource == PassSource.Inferred && ImGui.IsItemHovered())
                ImGui.SetTooltip("Pass inferred because no roll result was reported.");
        }
        ImGui.PopStyleColor();
    }

    /// <summary>
    /// Fixed 62 px one-line summary of a drop, used by the minimal layout.
    /// </summary>
    private void DrawMinimalDrop(LootDropState drop)
    {
        var pulse = GetResolutionPulse(drop);
        // Only the border pulses in this layout, and the background stays the plain card colour.
        var cardBorder = pulse.HasValue
            ? GetResolutionAccent(drop) with { W = 0.55f + pulse.Value * 0.35f }
            : LootTheme.Border;

        ImGui.PushStyleColor(ImGuiCol.ChildBg, LootTheme.Card);
        ImGui.PushStyleColor(ImGuiCol.Border, cardBorder);
        ImGui.PushStyleVar(ImGuiStyleVar.ChildRounding, 10f);
        using (var child = ImRaii.Child($"##MinimalDrop{drop.DropId}", new Vector2(0f, 62f), true,
                   ImGuiWindowFlags.NoScrollbar))
        {
            DrawItemIcon(drop, 38f);
            ImGui.SameLine();
            ImGui.BeginGroup();
            ImGui.TextColored(LootTheme.Text, drop.ItemName);
            if (drop.Phase == LootDropPhase.Resolved)
            {
                ImGui.TextColored(drop.Resolution == LootResolution.Awarded
                    ? LootTheme.Success
                    : LootTheme.Pass,
                    drop.Resolution == LootResolution.Awarded
                        ? $"Winner: {drop.WinnerName}"
                        : drop.Resolution == LootResolution.AllPassed
                            ? "No winner"
                            : "Closed without a result");
            }
            else
            {
                // Open drops show the countdown when it can be computed, and otherwise "Result
                // pending".
                var remaining = drop.GetRemaining(DateTimeOffset.UtcNow);
                ImGui.TextColored(drop.Phase == LootDropPhase.Revealing ? LootTheme.Gold : LootTheme.Need,
                    drop.Phase == LootDropPhase.Revealing
                        ? "Revealing rolls..."
                        : remaining.HasValue ? $"{FormatRemaining(remaining.Value)} remaining" : "Result pending");
            }
            ImGui.EndGroup();
            LootUi.DrawCrimsonWaveOnCurrentWindow();
        }
        ImGui.PopStyleVar();
        ImGui.PopStyleColor(2);
        ImGui.Spacing();
    }

    /// <summary>
    /// Collapses a drop once, either because it was queued or because it resolved long enough ago.
    /// </summary>
    private void ApplyAutomaticCollapse(LootDropState drop)
    {
        // A queued collapse is consumed here and marked handled, so the timed path does not
        // collapse the card again after the user reopens it.
        if (forceCollapsePending.Remove(drop.DropId))
        {
            expandedDropIds.Remove(drop.DropId);
            autoCollapseHandled.Add(drop.DropId);
            return;
        }

        // The timed collapse needs the option enabled, a resolved drop with a resolution time, and
        // no earlier automatic collapse.
        if (!configuration.LootWindowCollapseCompletedDrops ||
            drop.Phase != LootDropPhase.Resolved ||
            drop.ResolvedAt is null ||
            autoCollapseHandled.Contains(drop.DropId))
            return;

        // The delay is clamped to 0-30 s, the same range as the slider.
        var delay = TimeSpan.FromSeconds(Math.Clamp(
            configuration.LootCompletedCollapseDelaySeconds,
            0,
            30));
        if (DateTimeOffset.UtcNow - drop.ResolvedAt.Value < delay)
            return;

        // Marking the drop handled lets the user re-expand it without it collapsing again.
        expandedDropIds.Remove(drop.DropId);
        autoCollapseHandled.Add(drop.DropId);
    }

    /// <summary>
    /// Estimates card height for sizing before the content has been measured.
    /// </summary>
    private float CalculateCardHeight(LootDropState drop, bool expanded)
    {
        // Collapsed cards show only the header row.
        if (!expanded)
            return 68f;

        // Resolved cards use a 230 px base plus one 31 px row per final roll. For example, 5 rolls
        // give 385.
        if (drop.Phase == LootDropPhase.Resolved)
            return 230f + drop.FinalRolls.Count * 31f;

        // Pending cards use a 262 px base plus one 27 px row per party member (minimum one), plus
        // 48 when revealing. With 8 members that is 478, or 526 while revealing.
        return 262f + Math.Max(1, drop.PartySnapshot.Count) * 27f +
               (drop.Phase == LootDropPhase.Revealing ? 48f : 0f);
    }

    private void RequestWindowHeightForExpandedDrop(LootDropState drop)
    {
        RequestWindowHeight(CalculateCardHeight(drop, expanded: true));
    }

    /// <summary>
    /// Queues a window resize tall enough for a card, without shrinking the window or exceeding the
    /// display.
    /// </summary>
    private void RequestWindowHeight(float requiredCardHeight)
    {
        // Before the first Draw, the constructor's default size stands in for the window size.
        var currentWidth = lastWindowSize.X > 0 ? lastWindowSize.X : 780f;
        var currentHeight = lastWindowSize.Y > 0 ? lastWindowSize.Y : 620f;
        var displayHeight = ImGui.GetIO().DisplaySize.Y;
        // Maximum height leaves a 70 px margin below the display height, but is not less than 420.
        var maximumHeight = Math.Max(420f, displayHeight - OwnPendingRollCardHeight);

        // The header, toolbar, card padding, internal spacing and stable bottom gap.
        const float verticalOverhead = 185f;
        var requiredHeight = requiredCardHeight + verticalOverhead;
        // The target never drops below the current height. For example, a 478 px card needs 663,
        // and with a window 620 tall and a 1080 display (maximum 1010) it becomes 663.
        var targetHeight = Math.Clamp(Math.Max(currentHeight, requiredHeight), 420f, maximumHeight);

        // Requests are made only for growth of more than a pixel. PreDraw applies them on the next
        // frame.
        if (targetHeight > currentHeight + 1f)
            requestedWindowSize = new Vector2(currentWidth, targetHeight);
    }

    /// <summary>
    /// History view: a searchable list of duties, each with collapsible resolved drops, plus CSV
    /// export and a link to statistics.
    /// </summary>
    private void DrawHistory()
    {
        ImGui.TextColored(LootTheme.Text, "ZERO LOOT");
        ImGui.SameLine();
        ImGui.TextColored(LootTheme.Gold, "  LOCAL HISTORY");
        ImGui.TextColored(LootTheme.Muted,
            $"{dutyHistory.Count} dut{(dutyHistory.Count == 1 ? "y" : "ies")} stored locally");
        ImGui.Separator();

        // A width of -1 stretches the search box to the full row.
        ImGui.SetNextItemWidth(-1f);
        ImGui.InputTextWithHint("##HistorySearch", "Search duty, item or winner...", ref searchTerm, 100);

        if (ImGui.Button("Back to live"))
            ShowLiveData();
        ImGui.SameLine();
        if (LootUi.GoldButton("Export CSV"))
        {
            try
            {
                // The export writes into the plugin config directory, and the returned path is
                // shown and copied to the clipboard.
                var path = LootHistoryCsvExporter.Export(
                    dutyHistory,
                    Plugin.PluginInterface.GetPluginConfigDirectory());
                historyStatusMessage = $"CSV saved: {path}";
                ImGui.SetClipboardText(path);
            }
            catch (Exception exception)
            {
                // Failures are logged and summarised in the status line instead of being thrown
                // out of the draw call.
                Plugin.Log.Error(exception, "Could not export the loot history as CSV.");
                historyStatusMessage = "CSV export failed. See the plugin log for details.";
            }
        }
        ImGui.SameLine();
        if (LootUi.PrimaryButton("Player statistics"))
            openStatistics();
        if (!configuration.LootWindowShowTitleBar)
        {
            ImGui.SameLine();
            if (ImGui.Button("Close"))
                IsOpen = false;
        }

        // The status message remains until another export replaces it.
        if (!string.IsNullOrWhiteSpace(historyStatusMessage))
        {
            ImGui.TextColored(LootTheme.Muted, historyStatusMessage);
            if (ImGui.IsItemHovered())
                ImGui.SetTooltip("The export path was copied to the clipboard.");
        }

        ImGui.Spacing();
        // A drop is kept when the duty name, item name or winner matches. A duty-name match keeps
        // all its drops, and duties left with no drops are dropped.
        var visibleDuties = dutyHistory
            .Select(duty => new
            {
                Duty = duty,
                Drops = duty.Drops
                    .Where(drop => string.IsNullOrWhiteSpace(searchTerm) ||
                                   duty.DutyName.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) ||
                                   drop.ItemName.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) ||
                                   drop.WinnerName.Contains(searchTerm, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(drop => drop.ResolvedAt ?? drop.CompletedAt)
                    .ToList()
            })
            .Where(entry => entry.Drops.Count > 0)
            .ToList();

        if (visibleDuties.Count == 0)
        {
            DrawEmptyHistoryState();
            return;
        }

        using var child = ImRaii.Child("##LootHistoryContent", Vector2.Zero, false);
        foreach (var entry in visibleDuties)
        {
            var startedAt = entry.Duty.StartedAt.ToLocalTime();
            var header = $"{entry.Duty.DutyName}  •  {startedAt:g}  •  {entry.Drops.Count} drops";

            // The id after "##" is the session id, so duties with the same name and time still get
            // separate headers.
            if (ImGui.CollapsingHeader($"{header}##Duty{entry.Duty.SessionId}",
                    ImGuiTreeNodeFlags.DefaultOpen))
            {
                for (var index = 0; index < entry.Drops.Count; index++)
                {
                    DrawHistoricalDrop(entry.Duty.SessionId, entry.Drops[index], index);
                }

                ImGui.Spacing();
            }
        }
    }

    /// <summary>
    /// Draws one stored drop as an icon plus a collapsible header with its rolls.
    /// </summary>
    private void DrawHistoricalDrop(string sessionId, HistoricalLootDrop drop, int index)
    {
        // Completion time stands in when no resolution time was stored.
        var timestamp = (drop.ResolvedAt ?? drop.CompletedAt).ToLocalTime();
        var winner = drop.Resolution switch
        {
            LootResolution.AllPassed => "No winner",
            LootResolution.Unclaimed => "Closed without a result",
            _ => drop.WinnerName
        };
        // Duration is appended only when it was recorded, formatted as m:ss.
        var resolution = drop.ResolutionSeconds.HasValue
            ? $"  •  {FormatDuration(drop.ResolutionSeconds.Value)}"
            : string.Empty;

        // Wraps the stored drop in a LootDropState only so the live icon and tooltip code can be
        // reused. The index serves as its id.
        var placeholder = new LootDropState
        {
            DropId = index,
            ItemName = drop.ItemName,
            ItemInfo = new LootItemInfo
            {
                ItemId = drop.ItemId,
                IconId = drop.IconId,
                Description = drop.Description
            },
            OpenedAt = drop.OpenedAt ?? drop.CompletedAt,
            ExpiresAt = (drop.OpenedAt ?? drop.CompletedAt).AddSeconds(LootDurationSeconds),
            HasReliableOpenedAt = drop.OpenedAt is not null,
            Phase = LootDropPhase.Resolved,
            Resolution = drop.Resolution,
            WinnerName = string.IsNullOrWhiteSpace(drop.WinnerName) ? null : drop.WinnerName,
            ResolvedAt = drop.ResolvedAt ?? drop.CompletedAt
        };
        DrawItemIcon(placeholder, 34f);
        ImGui.SameLine();

        var label = $"{drop.ItemName}  •  {winner}  •  {timestamp:T}{resolution}";
        // The id combines session and index, so rows with identical labels stay distinct.
        if (!ImGui.CollapsingHeader($"{label}##HistoryDrop{sessionId}{index}", ImGuiTreeNodeFlags.None))
            return;

        if (drop.OwnRoll is not null)
        {
            // The win check compares the stored winner with the name on the own roll.
            var ownWon = drop.WinnerName.Equals(drop.OwnRoll.PlayerName, StringComparison.Ordinal);
            ImGui.TextColored(ownWon ? LootTheme.Success : LootTheme.Need,
                $"Your result: {FormatRoll(drop.OwnRoll.RollType, drop.OwnRoll.RollValue)}{(ownWon ? " • WON" : string.Empty)}");
        }

        // Same ordering as SortFinalRolls: winner first, then Need over Greed over others, then
        // higher value.
        foreach (var roll in drop.Rolls
                     .OrderByDescending(roll => roll.PlayerName.Equals(drop.WinnerName, StringComparison.Ordinal))
                     .ThenByDescending(roll => GetRollPriority(roll.RollType))
                     .ThenByDescending(roll => roll.RollValue))
        {
            var isWinner = roll.PlayerName.Equals(drop.WinnerName, StringComparison.Ordinal);
            ImGui.Bullet();
            ImGui.SameLine();
            var color = isWinner ? LootTheme.Gold : GetRollColor(roll.RollType);
            ImGui.TextColored(color,
                $"{roll.PlayerName}: {FormatRoll(roll.RollType, roll.RollValue)}{(isWinner ? " • WINNER" : string.Empty)}");
            if (roll.PassSource == PassSource.Inferred && ImGui.IsItemHovered())
                ImGui.SetTooltip("Pass inferred because no roll result was reported.");
        }

        ImGui.Spacing();
    }

    /// <summary>
    /// Orders final rolls: winner first, then roll type priority, then value, highest first. The
    /// result is lazy, so callers materialise it.
    /// </summary>
    private static IEnumerable<RollEntry> SortFinalRolls(LootDropState drop)
    {
        return drop.FinalRolls
            .OrderByDescending(roll =>
                drop.WinnerName?.Equals(roll.PlayerName, StringComparison.Ordinal) == true)
            .ThenByDescending(roll => GetRollPriority(roll.RollType))
            .ThenByDescending(roll => roll.RollValue);
    }

    /// <summary>
    /// Draws a coloured number followed by a muted label 4 px to its right.
    /// </summary>
    private static void DrawMetricChip(string label, int value, Vector4 color)
    {
        ImGui.TextColored(color, value.ToString());
        ImGui.SameLine(0f, 4f);
        ImGui.TextColored(LootTheme.Muted, label);
    }

    /// <summary>
    /// Draws the game icon when it is loaded, otherwise a boxed "?" of the same size. Both show the
    /// item tooltip on hover.
    /// </summary>
    private static void DrawItemIcon(LootDropState drop, float size = 40f)
    {
        if (drop.ItemInfo.IconId > 0)
        {
            // GetWrapOrDefault returns null while the texture is not ready, which falls through to
            // the placeholder.
            var texture = Plugin.TextureProvider
                .GetFromGameIcon(new Dalamud.Interface.Textures.GameIconLookup { IconId = drop.ItemInfo.IconId })
                .GetWrapOrDefault();

            if (texture is not null)
            {
                ImGui.Image(texture.Handle, new Vector2(size, size));
                if (ImGui.IsItemHovered())
                    DrawItemTooltip(drop);
                return;
            }
        }

        ImGui.PushStyleColor(ImGuiCol.ChildBg, LootTheme.CardElevated with { W = 0.8f });
        // The id includes the size, so the same drop drawn at different sizes gets separate child
        // windows.
        using (var child = ImRaii.Child($"##Icon{drop.DropId}{size}", new Vector2(size, size), true,
                   ImGuiWindowFlags.NoScrollbar))
        {
            var fallback = "?";
            var fallbackSize = ImGui.CalcTextSize(fallback);
            // The "?" is centred and nudged 2 px up and left, without going past the box origin.
            ImGui.SetCursorPos(new Vector2(
                Math.Max(0f, (size - fallbackSize.X) / 2f - 2f),
                Math.Max(0f, (size - fallbackSize.Y) / 2f - 2f)));
            ImGui.TextColored(LootTheme.Gold, fallback);
        }

        ImGui.PopStyleColor();
        if (ImGui.IsItemHovered())
            DrawItemTooltip(drop);
    }

    private static void DrawItemTooltip(LootDropState drop)
    {
        ImGui.BeginTooltip();
        ImGui.TextColored(LootTheme.Gold, drop.ItemName);
        if (!string.IsNullOrWhiteSpace(drop.ItemInfo.Description))
        {
            ImGui.Separator();
            // Descriptions wrap at about 28 font-size widths, so long text does not make a very
            // wide tooltip.
            ImGui.PushTextWrapPos(ImGui.GetFontSize() * 28f);
            ImGui.TextWrapped(drop.ItemInfo.Description);
            ImGui.PopTextWrapPos();
        }
        // Each optional line appears only when its value is known: a positive item id, a reliable
        // open time, or a resolution time.
        if (drop.ItemInfo.ItemId > 0)
            ImGui.TextColored(LootTheme.Muted, $"Item ID: {drop.ItemInfo.ItemId}");
        if (drop.HasReliableOpenedAt)
            ImGui.TextColored(LootTheme.Muted, $"Opened: {drop.OpenedAt.ToLocalTime():T}");
        if (drop.ResolvedAt.HasValue)
            ImGui.TextColored(LootTheme.Muted, $"Resolved: {drop.ResolvedAt.Value.ToLocalTime():T}");
        ImGui.EndTooltip();
    }

    /// <summary>
    /// Open and Revealing have fixed colours. Any other phase is coloured by the resolution.
    /// </summary>
    private static Vector4 GetPhaseColor(LootDropState drop)
    {
        return drop.Phase switch
        {
            LootDropPhase.Open => LootTheme.Need,
            LootDropPhase.Revealing => LootTheme.Gold,
            _ when drop.Resolution == LootResolution.Awarded => LootTheme.Success,
            _ => LootTheme.Pass
        };
    }

    /// <summary>
    /// Returns a 0-1 pulse for the first four seconds after resolution, or null when animation is
    /// off, motion is reduced, or the drop is not freshly resolved.
    /// </summary>
    private float? GetResolutionPulse(LootDropState drop)
    {
        if (!configuration.LootWindowAnimations ||
            configuration.LootWindowReducedMotion ||
            drop.Phase != LootDropPhase.Resolved ||
            drop.ResolvedAt is null ||
            DateTimeOffset.UtcNow - drop.ResolvedAt.Value >= TimeSpan.FromSeconds(4))
            return null;

        // Sine of time times 7, mapped from -1..1 to 0..1, completes a cycle about every 0.9 s.
        return (float)((Math.Sin(ImGui.GetTime() * 7) + 1) / 2);
    }

    /// <summary>
    /// Awarded, all passed and every other resolution each map to their own colour.
    /// </summary>
    private static Vector4 GetResolutionAccent(LootDropState drop)
    {
        return drop.Resolution switch
        {
            LootResolution.Awarded => LootTheme.Success,
            LootResolution.AllPassed => LootTheme.Pass,
            _ => LootTheme.Waiting
        };
    }

    /// <summary>
    /// Header label for each phase. Resolved-like phases are labelled by their resolution.
    /// </summary>
    private static string GetPhaseLabel(LootDropState drop)
    {
        return drop.Phase switch
        {
            LootDropPhase.Open => "OPEN • ROLLS HIDDEN",
            LootDropPhase.Revealing => "REVEALING • RESULT PENDING",
            _ when drop.Resolution == LootResolution.Awarded => $"AWARDED • {drop.WinnerName}",
            _ when drop.Resolution == LootResolution.AllPassed => "RESOLVED • NO WINNER",
            _ => "CLOSED • UNCLAIMED"
        };
    }

    /// <summary>
    /// Matching ignores case, and unknown types fall back to the text colour.
    /// </summary>
    private static Vector4 GetRollColor(string rollType)
    {
        return rollType.ToUpperInvariant() switch
        {
            "NEED" => LootTheme.Need,
            "GREED" => LootTheme.Greed,
            "PASS" => LootTheme.Pass,
            _ => LootTheme.Text
        };
    }

    /// <summary>
    /// Draws a value bar scaled to 99, with the value on hover.
    /// </summary>
    private static void DrawRollProgressBar(RollEntry roll, float width)
    {
        // Rolls map to value/99. For example, 74 gives about 0.75, and passes show an empty bar.
        var fraction = roll.RollValue >= 0 ? Math.Clamp(roll.RollValue / 99f, 0f, 1f) : 0f;
        var color = GetRollColor(roll.RollType);

        // The ImRaii pushes are undone when the method returns.
        using var background = ImRaii.PushColor(ImGuiCol.FrameBg, LootTheme.Input);
        using var plot = ImRaii.PushColor(ImGuiCol.PlotHistogram, color with { W = 0.84f });
        using var rounding = ImRaii.PushStyle(ImGuiStyleVar.FrameRounding, 6f);
        ImGui.ProgressBar(fraction, new Vector2(width, 7f), string.Empty);
        if (ImGui.IsItemHovered())
            ImGui.SetTooltip(roll.RollValue >= 0 ? $"{roll.RollType} {roll.RollValue} / 99" : "Pass");
    }

    /// <summary>
    /// Need ranks 2, Greed 1, and anything else, including null, 0. Both roll sorts use this.
    /// </summary>
    private static int GetRollPriority(string rollType)
    {
        return rollType?.ToUpperInvariant() switch
        {
            "NEED" => 2,
            "GREED" => 1,
            _ => 0
        };
    }

    /// <summary>
    /// Negative values mean no number, so only the type is shown.
    /// </summary>
    private static string FormatRoll(string rollType, int rollValue)
    {
        return rollValue < 0 ? rollType : $"{rollType} {rollValue}";
    }

    /// <summary>
    /// Rounded up, so 0.2 s left still reads 0:01, and 264 s reads 4:24. Negative time shows 0:00.
    /// </summary>
    private static string FormatRemaining(TimeSpan remaining)
    {
        var seconds = Math.Max(0, (int)Math.Ceiling(remaining.TotalSeconds));
        return $"{seconds / 60}:{seconds % 60:00}";
    }

    private static string FormatDuration(double totalSeconds)
    {
        // Rounded to the nearest second. For example, 89.6 s gives 1:30.
        var seconds = Math.Max(0, (int)Math.Round(totalSeconds));
        return $"{seconds / 60}:{seconds % 60:00}";
    }

    /// <summary>
    /// Readable labels for the auto-open modes, falling back to the enum name for any other value.
    /// </summary>
    private static string FormatAutoOpenMode(LootAutoOpenMode mode)
    {
        return mode switch
        {
            LootAutoOpenMode.Never => "Never",
            LootAutoOpenMode.WhenItemAppears => "When an item appears",
            LootAutoOpenMode.WhenPlayerRolls => "When I roll",
            LootAutoOpenMode.WhenResolved => "When the result is known",
            LootAutoOpenMode.WhenDutyCompleted => "After duty completion",
            _ => mode.ToString()
        };
    }

    /// <summary>
    /// Centred notice for an empty card view. A demo hint is added only when nothing is tracked at
    /// all.
    /// </summary>
    private static void DrawEmptyState(bool noData)
    {
        ImGui.Spacing();
        ImGui.Spacing();
        var primary = noData ? "No shared loot is active." : "No items match your search.";
        var primarySize = ImGui.CalcTextSize(primary);
        // Centring offsets the cursor by half the spare width, and by nothing when the text is
        // wider than the region.
        ImGui.SetCursorPosX(ImGui.GetCursorPosX() + Math.Max(0f, (ImGui.GetContentRegionAvail().X - primarySize.X) / 2f));
        ImGui.TextColored(LootTheme.Muted, primary);
        if (noData)
        {
            var secondary = "Open Demo to preview every tracker state.";
            var size = ImGui.CalcTextSize(secondary);
            ImGui.SetCursorPosX(ImGui.GetCursorPosX() + Math.Max(0f, (ImGui.GetContentRegionAvail().X - size.X) / 2f));
            ImGui.TextColored(LootTheme.Gold, secondary);
        }
    }

    private static void DrawEmptyHistoryState()
    {
        ImGui.Spacing();
        var text = "No completed drops match this view yet.";
        var size = ImGui.CalcTextSize(text);
        ImGui.SetCursorPosX(ImGui.GetCursorPosX() + Math.Max(0f, (ImGui.GetContentRegionAvail().X - size.X) / 2f));
        ImGui.TextColored(LootTheme.Muted, text);
    }

    /// <summary>
    /// Minimum size per layout, with Full's size as the fallback. There is no real maximum.
    /// </summary>
    private WindowSizeConstraints CreateSizeConstraints()
    {
        var minimumSize = configuration.LootDisplayMode switch
        {
            LootDisplayMode.Full => new Vector2(620f, 420f),
            LootDisplayMode.Compact => new Vector2(430f, 300f),
            LootDisplayMode.Minimal => new Vector2(360f, 190f),
            _ => new Vector2(620f, 420f)
        };

        return new WindowSizeConstraints
        {
            MinimumSize = minimumSize,
            MaximumSize = new Vector2(float.MaxValue, float.MaxValue)
        };
    }

    /// <summary>
    /// Marks every resolved live and demo drop for collapse on its next draw, whatever the delay
    /// setting.
    /// </summary>
    public void QueueCompletedDropsForCollapse()
    {
        foreach (var drop in liveDrops.Where(drop => drop.Phase == LootDropPhase.Resolved))
            forceCollapsePending.Add(drop.DropId);

        // Demo ids are queued too, because pruning in UpdateDrops leaves negative ids alone.
        foreach (var drop in demoDrops.Where(drop => drop.Phase == LootDropPhase.Resolved))
            forceCollapsePending.Add(drop.DropId);
    }
}
