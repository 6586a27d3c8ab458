/*
 * Draws the plugin's main settings window as a two-column ImGui table: a fixed sidebar of
 * navigation selectables and a stretching content pane that switches on the selected tab. Every
 * page reads and writes the shared plugin.Configuration object directly and usually saves at once.
 * Keyword text fields are the exception: they set a 500 ms deadline that Draw flushes on a later
 * frame and Dispose flushes on unload. Live data comes from scanner and module objects on the
 * plugin that may be null, so each read falls back to an empty array, zero or an unavailable card.
 * Per-window state such as the selected tab, pending scroll reset, edit buffers and the cached
 * duty list lives in private fields and survives between frames.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using Dalamud.Bindings.ImGui;
using Dalamud.Interface;
using Dalamud.Interface.ImGuiNotification;
using Dalamud.Interface.Utility.Raii;
using Dalamud.Interface.Windowing;
using ZeroTweaks.Modules;

namespace ZeroTweaks.Windows;

/// <summary>
/// Registered as a Dalamud Window, so the window system calls PreDraw, Draw and PostDraw each frame
/// while IsOpen is true. Dispose does nothing except flush a queued configuration save.
/// </summary>
public sealed class MainWindow : Window, IDisposable
{
    /// <summary>
    /// Owner of the configuration and of every scanner and module the pages read. It is set once in
    /// the constructor and never replaced.
    /// </summary>
    private readonly Plugin plugin;
    /// <summary>
    /// Page shown in the content pane. It starts on the dashboard and changes through a sidebar
    /// click or one of the public Open methods.
    /// </summary>
    private TabType selectedTab = TabType.Dashboard;
    /// <summary>
    /// Set after the first missing-logo error, so a missing image is logged once per window
    /// instance instead of on every frame.
    /// </summary>
    private bool missingLogoReported;

    /// <summary>
    /// Row id and trimmed display name of one duty sheet row, as used by the duty filter checklist.
    /// </summary>
    private readonly record struct PartyFinderSearchDutyOption(uint RowId, string Name);

    /// <summary>
    /// Raised on a tab change and consumed by the next DrawContentPane call, which scrolls the
    /// newly selected page back to its top.
    /// </summary>
    private bool contentScrollResetPending;
    /// <summary>
    /// Gil match count seen on the previous frame. A smaller count on the current frame resets the
    /// match card's stored height.
    /// </summary>
    private int previousPartyFinderMatchCount;
    /// <summary>
    /// Same role as the Gil counter, kept separately for the Party Finder Search match card so the
    /// two pages never reset each other's card.
    /// </summary>
    private int previousPartyFinderSearchMatchCount;
    /// <summary>
    /// Text typed into the duty search box. It is trimmed only when filtering, so the input itself
    /// keeps exactly what the user typed.
    /// </summary>
    private string partyFinderSearchDutyFilter = string.Empty;
    /// <summary>
    /// Lazily loaded duty list. Null means not loaded yet; an empty array means loading failed or
    /// found nothing, and loading is not retried.
    /// </summary>
    private PartyFinderSearchDutyOption[] partyFinderSearchDuties;
    /// <summary>
    /// Name buffer for the next saved search preset. It is kept after saving, so pressing Save
    /// again creates another preset with the same name.
    /// </summary>
    private string newPartyFinderSearchPresetName = "New search";
    /// <summary>
    /// Last export, import or backup message shown under the backup buttons. An empty or whitespace
    /// value hides the line.
    /// </summary>
    private string configurationTransferStatus = string.Empty;
    /// <summary>
    /// Name buffer for the next captured template. It goes back to its default only after a
    /// successful capture.
    /// </summary>
    private string newPartyFinderTemplateName = "New Party Finder";
    /// <summary>
    /// Latest message from a template capture, load, open or copy action. A non-blank value makes
    /// the status card appear.
    /// </summary>
    private string partyFinderTemplateStatus = string.Empty;
    /// <summary>
    /// Id of the preset whose name is being edited, or null when none is. Only one preset can be in
    /// rename mode at a time.
    /// </summary>
    private Guid? editingPartyFinderSearchPresetId;
    private string editingPartyFinderSearchPresetName = string.Empty;
    /// <summary>
    /// Id of the template in edit mode, compared with each template's id every frame; null when no
    /// template is being edited.
    /// </summary>
    private string editingPartyFinderTemplateId;
    /// <summary>
    /// Edit buffers for name and description, copied from the template when Edit is pressed and
    /// written back only by Save Edit.
    /// </summary>
    private string editingPartyFinderTemplateName = string.Empty;
    private string editingPartyFinderTemplateDescription = string.Empty;
    /// <summary>
    /// Deadline for a debounced configuration save, or null when nothing is pending. Each keystroke
    /// in a keyword field pushes it 500 ms further out.
    /// </summary>
    private DateTimeOffset? configurationSaveDueAt;

    public MainWindow(Plugin plugin)
        : base("ZeroTweaks###MainZeroTweaks")
    {
        this.plugin = plugin;
        // The 840 by 720 default applies only the first time the window is shown; later sessions
        // keep the size ImGui remembered.
        Size = new Vector2(840, 720);
        SizeCondition = ImGuiCond.FirstUseEver;
        // The window can shrink to 520 by 420 but has no practical upper bound.
        SizeConstraints = new WindowSizeConstraints
        {
            MinimumSize = new Vector2(520, 420),
            MaximumSize = new Vector2(float.MaxValue, float.MaxValue)
        };
        // The title bar heart button opens the support page in the system browser through
        // OpenBrowser, which logs and swallows any failure.
        TitleBarButtons.Add(new TitleBarButton
        {
            Click = _ => OpenBrowser("https://support.example/zerotweaks"),
            Icon = FontAwesomeIcon.Heart,
            ShowTooltip = () => ImGui.SetTooltip("Support ZeroTweaks")
        });
    }

    /// <summary>
    /// Flushes a debounced save that has not reached its deadline yet, so keyword edits typed just
    /// before unload are still written. Nothing else is released here.
    /// </summary>
    public void Dispose()
    {
        if (configurationSaveDueAt != null) plugin.Configuration.Save();
    }

    /// <summary>
    /// Pushes the shared window style before ImGui begins the window. PostDraw pops it, so the two
    /// overrides must stay paired or the style stack becomes unbalanced.
    /// </summary>
    public override void PreDraw() => LootUi.PushWindowStyle();

    public override void PostDraw() => LootUi.PopWindowStyle();

    /// <summary>
    /// Runs once per frame. It first flushes a due debounced save, then lays out the sidebar and
    /// content pane in one resizable two-column table.
    /// </summary>
    public override void Draw()
    {
        try
        {
            // The deadline is checked only here, so while the window is closed a pending save
            // waits until the window draws again or is disposed. Example: keystrokes at 0 and 300
            // ms move the deadline to 800 ms, and the first frame at or after that saves once.
            if (configurationSaveDueAt is { } dueAt &&
                DateTimeOffset.UtcNow >= dueAt)
            {
                plugin.Configuration.Save();
                configurationSaveDueAt = null;
            }

            // Cell padding of 7 by 0 is pushed for the table only and popped by the using block,
            // even on early return.
            using (ImRaii.PushStyle(
                ImGuiStyleVar.CellPadding, new Vector2(7, 0)))
            {
                // When BeginTable returns false nothing was begun, so the method leaves without
                // calling EndTable; the using block still pops the padding style.
                if (!ImGui.BeginTable(
                    "##MainTable",
                    2,
                    ImGuiTableFlags.Resizable | ImGuiTableFlags.BordersInnerV))
                    return;
                // EndTable sits in finally so an exception from a page still closes the table
                // before the outer catch logs it, keeping ImGui's table stack balanced.
                try
                {
                    // The sidebar starts 175 pixels wide. The Resizable flag lets the user drag
                    // the border, and the stretch column takes whatever width remains.
                    ImGui.TableSetupColumn(
                        "##Navigation",
                        ImGuiTableColumnFlags.WidthFixed,
                        175);
                    ImGui.TableSetupColumn(
                        "##Content",
                        ImGuiTableColumnFlags.WidthStretch,
                        0);
                    // TableNextColumn first enters the sidebar column and then the content column;
                    // this order decides which pane lands on which side.
                    ImGui.TableNextColumn();
                    DrawNavigationPane();
                    ImGui.TableNextColumn();
                    DrawContentPane();
                }
                finally
                {
                    ImGui.EndTable();
                }
            }
        }
        catch (Exception ex)
        {
            // Logs and swallows the error so one failing page does not break the frame. The same
            // error is logged again every frame until its cause goes away.
            Plugin.Log.Error(ex, "Could not draw the ZeroTweaks main window.");
        }
    }

    /// <summary>
    /// Sidebar body drawn inside a LootUi panel with the sidebar background: logo, title, API
    /// badge, theme picker, a separator and one selectable per tab.
    /// </summary>
    private void DrawNavigationPane()
    {
        LootUi.DrawPanel(
            "##NavigationPanel",
            () =>
            {
                DrawLogo();
                CenterText("ZERO TWEAKS", LootTheme.Text);
                CenterText("TOOLS FOR DALAMUD", LootTheme.Muted);
                ImGui.Spacing();
                CenterBadge("API 15");
                ImGui.Spacing();
                DrawThemeSelector();
                ImGui.Spacing();
                ImGui.Separator();
                ImGui.Spacing();

                // Each item passes its own accent colour; under the crimson neon theme
                // DrawNavigationItem replaces every accent with the single neon colour.
                DrawNavigationItem("Dashboard", TabType.Dashboard, LootTheme.Need);
                DrawNavigationItem("Loot Roll Tracker", TabType.LootTracker,
                    LootTheme.Gold);
                DrawNavigationItem("Gil Party Finder", TabType.PartyFinderGil,
                    LootTheme.Success);
                DrawNavigationItem("Party Finder Search", TabType.PartyFinderSearch,
                    LootTheme.Gold);
                DrawNavigationItem("PF Templates", TabType.PartyFinderTemplates,
                    LootTheme.Need);
                DrawNavigationItem("Local AI", TabType.LocalAi, LootTheme.Need);
                DrawNavigationItem("Lightless switcher", TabType.Lightless,
                    LootTheme.Greed);
                DrawNavigationItem("UI Builder", TabType.UiBuilder, LootTheme.Success);
                DrawNavigationItem("Changelog", TabType.Changelog, LootTheme.Muted);
                DrawNavigationItem("Commands", TabType.Commands, LootTheme.Gold);
            },
            background: LootTheme.Sidebar);
    }

    /// <summary>
    /// Picks the logo that matches the active theme and draws it centred inside a fixed 108-pixel
    /// child region.
    /// </summary>
    private void DrawLogo()
    {
        var logoFile = LootTheme.IsCrimsonNeon
            ? "logo-crimson.png"
            : "logo.png";
        // Images are looked up in an images folder beside the plugin assembly.
        var logoPath = Path.Combine(
            Plugin.PluginInterface.AssemblyLocation.DirectoryName!,
            "images",
            logoFile);
        // A missing file ends the method before the child region exists, so the sidebar simply has
        // no logo row on that frame.
        if (!File.Exists(logoPath))
        {
            if (!missingLogoReported)
            {
                Plugin.Log.Error($"Logo not found: {logoPath}");
                missingLogoReported = true;
            }

            return;
        }

        // The child is created before the texture is fetched, so its 108 pixels are reserved even
        // on frames where the texture is not ready.
        using var logoChild = ImRaii.Child(
            "##Logo",
            new Vector2(0, 108));
        // GetWrapOrDefault gives null while the texture is still loading or after it failed to
        // load; such frames leave the reserved space empty.
        var wrap = Plugin.TextureProvider
            .GetFromFile(logoPath)
            .GetWrapOrDefault();
        if (wrap == null) return;

        var logoSize = new Vector2(92f, 92f);
        var availableWidth = ImGui.GetContentRegionAvail().X;
        // Centres the 92-pixel image: with 160 pixels available the cursor moves right by (160 -
        // 92) / 2 = 34. When the region is narrower than the image the offset is clamped to 0.
        ImGui.SetCursorPosX(ImGui.GetCursorPosX() +
            Math.Max(0f, (availableWidth - logoSize.X) / 2f));
        ImGui.Image(wrap.Handle, logoSize);
        if (ImGui.IsItemHovered()) ImGui.SetTooltip("ZeroTweaks");
    }

    /// <summary>
    /// Draws the right column as a child window whose id includes the tab name, so every tab keeps
    /// its own scroll position and ImGui state.
    /// </summary>
    private void DrawContentPane()
    {
        // Vector2.Zero makes the child fill all remaining space; the using declaration ends the
        // child after the page has drawn.
        using var content = ImRaii.Child(
            $"##ContentChild{selectedTab}",
            Vector2.Zero,
            false);
        // The reset runs inside the new tab's child on the first frame after switching, then the
        // flag is cleared so the user can scroll freely afterwards.
        if (contentScrollResetPending)
        {
            ImGui.SetScrollY(0f);
            contentScrollResetPending = false;
        }
        ImGui.Spacing();

        // Each TabType maps to one draw method. A new enum member without a case here shows an
        // empty pane.
        switch (selectedTab)
        {
            case TabType.Dashboard:
                DrawDashboardContent();
                break;
            case TabType.LootTracker:
                DrawLootTrackerContent();
                break;
            case TabType.PartyFinderGil:
                DrawPartyFinderGilContent();
                break;
            case TabType.PartyFinderSearch:
                DrawPartyFinderSearchContent();
                break;
            case TabType.PartyFinderTemplates:
                DrawPartyFinderTemplatesContent();
                break;
            case TabType.LocalAi:
                DrawLocalAiContent();
                break;
            case TabType.Lightless:
                DrawLightlessContent();
                break;
            case TabType.UiBuilder:
                DrawUiBuilderContent();
                break;
            case TabType.Changelog:
                // The changelog page comes from a static helper and uses none of this window's
                // state.
                Changelog.DrawChangelog();
                break;
            case TabType.Commands:
                DrawCommandsContent();
                break;
        }
    }

    /// <summary>
    /// Draws one sidebar selectable with colours for its selected, hovered and pressed states, and
    /// switches the tab on click.
    /// </summary>
    private void DrawNavigationItem(
        string label,
        TabType tab,
        Vector4 accent)
    {
        var selected = selectedTab == tab;
        // The crimson neon theme overrides per-item accents so every item uses the same neon
        // colour.
        var visibleAccent = LootTheme.IsCrimsonNeon
            ? LootTheme.Neon
            : accent;
        // The four colour pushes and the style push are using declarations, so they are popped in
        // reverse order when the method returns, after the Selectable has used them.
        using var textColour = ImRaii.PushColor(
            ImGuiCol.Text,
            selected ? visibleAccent : LootTheme.Text);
        // The selected row gets a faint accent fill at 12% opacity; the other rows use the card
        // colour at 32% so they still read as buttons.
        using var selectedColour = ImRaii.PushColor(
            ImGuiCol.Header,
            selected
                ? visibleAccent with { W = 0.12f }
                : LootTheme.Card with { W = 0.32f });
        using var hovered = ImRaii.PushColor(
            ImGuiCol.HeaderHovered,
            visibleAccent with { W = 0.18f });
        using var active = ImRaii.PushColor(
            ImGuiCol.HeaderActive,
            visibleAccent with { W = 0.25f });
        // Vertical alignment of 0.5 centres the label inside the 38-pixel row; horizontal 0 keeps
        // it left aligned.
        using var text = ImRaii.PushStyle(
            ImGuiStyleVar.SelectableTextAlign,
            new Vector2(0, 0.5f));
        // ### gives an id built from the tab, independent of the label text. Clicking the tab that
        // is already selected does nothing, so it does not reset the scroll.
        if (ImGui.Selectable(
            $"{label}###Navigation{tab}",
            selected,
            ImGuiSelectableFlags.None,
            new Vector2(0, 38)) && selectedTab != tab)
        {
            selectedTab = tab;
            contentScrollResetPending = true;
        }
    }

    /// <summary>
    /// Moves the cursor so the text is centred in the remaining content width. Example: text 100
    /// pixels wide in 160 pixels moves the cursor 30 pixels right. Text wider than the region
    /// starts at the current cursor.
    /// </summary>
    private static void CenterText(string text, Vector4 color)
    {
        var textWidth = ImGui.CalcTextSize(text).X;
        var availableWidth = ImGui.GetContentRegionAvail().X;
        ImGui.SetCursorPosX(ImGui.GetCursorPosX() +
            Math.Max(0f, (availableWidth - textWidth) / 2f));
        ImGui.TextColored(color, text);
    }

    /// <summary>
    /// Same centring as CenterText, but using LootUi's badge size so the badge's padding counts
    /// towards the width.
    /// </summary>
    private static void CenterBadge(string label)
    {
        var badgeWidth = LootUi.GetBadgeSize(label).X;
        var availableWidth = ImGui.GetContentRegionAvail().X;
        ImGui.SetCursorPosX(ImGui.GetCursorPosX() +
            Math.Max(0f, (availableWidth - badgeWidth) / 2f));
        LootUi.DrawBadge(
            label,
            LootTheme.IsCrimsonNeon ? LootTheme.Neon : LootTheme.Need);
    }

    /// <summary>
    /// Combo listing every ZeroTweaksVisualTheme value. Choosing one saves the configuration and
    /// applies the theme at once, so colours change from the next draw call.
    /// </summary>
    private void DrawThemeSelector()
    {
        CenterText("INTERFACE THEME", LootTheme.Muted);

        var current = plugin.Configuration.VisualTheme;
        // Width -1 stretches the combo to the right edge of the sidebar column.
        ImGui.SetNextItemWidth(-1f);
        // BeginCombo returns false while the popup is closed; returning early skips EndCombo,
        // which ImGui expects in that case.
        if (!ImGui.BeginCombo(
            "##ZeroTweaksVisualTheme",
            LootTheme.GetDisplayName(current)))
            return;

        // Enum.GetValues lists every defined value, so a new theme appears here without extra
        // code; its label comes from LootTheme.GetDisplayName.
        foreach (var option in Enum.GetValues<ZeroTweaksVisualTheme>())
        {
            if (!ImGui.Selectable(
                LootTheme.GetDisplayName(option),
                current == option))
                continue;

            // The loop keeps going after a selection, but at most one Selectable reports a click
            // per frame, so only one theme is applied.
            plugin.Configuration.VisualTheme = option;
            plugin.Configuration.Save();
            LootTheme.Apply(option);
        }

        ImGui.EndCombo();
    }

    /// <summary>
    /// Public entry points that other parts of the plugin use to open the window on a given page.
    /// </summary>
    public void OpenDashboard() => OpenTab(TabType.Dashboard);

    public void OpenLootTracker() => OpenTab(TabType.LootTracker);

    public void OpenPartyFinder() => OpenTab(TabType.PartyFinderGil);

    public void OpenPartyFinderSearch() => OpenTab(TabType.PartyFinderSearch);

    public void OpenPartyFinderTemplates() => OpenTab(TabType.PartyFinderTemplates);

    public void OpenLocalAi() => OpenTab(TabType.LocalAi);

    public void OpenLightless() => OpenTab(TabType.Lightless);

    public void OpenChangelog() => OpenTab(TabType.Changelog);

    public void OpenCommands() => OpenTab(TabType.Commands);

    /// <summary>
    /// Selects the tab, requests a scroll reset and opens the window. Unlike a sidebar click,
    /// asking for the tab that is already shown also scrolls it back to the top.
    /// </summary>
    private void OpenTab(TabType tab)
    {
        selectedTab = tab;
        contentScrollResetPending = true;
        IsOpen = true;
    }

    /// <summary>
    /// Debounce for text inputs that change on every keystroke: each call replaces the deadline
    /// with now plus 500 ms, and Draw saves once that time has passed.
    /// </summary>
    private void QueueConfigurationSave() =>
        configurationSaveDueAt = DateTimeOffset.UtcNow.AddMilliseconds(500);

    /// <summary>
    /// Dashboard page made of six cards: overview counts, module status, search debug log,
    /// configuration backup, status-bar entry options and quick actions.
    /// </summary>
    private void DrawDashboardContent()
    {
        LootUi.DrawPageHeader(
            "ZeroTweaks Dashboard",
            "See every module at a glance and configure global quick access.",
            LootTheme.Need,
            "CONTROL CENTER");
        // Both match lists are read once per frame and shared by the cards below; a null scanner
        // yields an empty array.
        var matches = plugin.PartyFinderGilScanner?.GetMatches() ??
            Array.Empty<GilPartyFinderListing>();
        var searchMatches = plugin.PartyFinderSearchScanner?.GetMatches() ??
            Array.Empty<PartyFinderSearchListing>();
        // Largest Gil amount among matches that have one. DefaultIfEmpty(0) keeps Max from
        // throwing on an empty sequence. Example: amounts 500000, none and 1500000 give 1500000;
        // no amounts give 0, which hides the highest-offer line.
        var highestReward = matches
            .Where(match => match.GilAmount.HasValue)
            .Select(match => match.GilAmount!.Value)
            .DefaultIfEmpty(0L)
            .Max();

        // DrawCard gets an id, a height, a body callback, an accent colour and a flag; the body
        // callback draws the card's content.
        LootUi.DrawCard(
            "##DashboardOverview",
            150,
            () =>
            {
                LootUi.DrawSectionHeader(
                    "Overview",
                    "Live values from the currently enabled ZeroTweaks modules.",
                    LootTheme.Need);
                // The first row packs three counters with 4-pixel gaps between value and caption
                // and 22-pixel gaps between pairs; the search counter starts a second line.
                ImGui.TextColored(
                    LootTheme.Gold,
                    plugin.ActiveLootDropCount.ToString());
                ImGui.SameLine(0, 4);
                ImGui.TextColored(LootTheme.Muted, "ACTIVE LOOT");
                ImGui.SameLine(0, 22);
                ImGui.TextColored(
                    LootTheme.Success,
                    matches.Count.ToString());
                ImGui.SameLine(0, 4);
                ImGui.TextColored(LootTheme.Muted, "PF MATCHES");
                ImGui.SameLine(0, 22);
                ImGui.TextColored(
                    LootTheme.Need,
                    plugin.EnabledModuleCount.ToString());
                ImGui.SameLine(0, 4);
                ImGui.TextColored(LootTheme.Muted, "MODULES");
                ImGui.TextColored(
                    LootTheme.Gold,
                    searchMatches.Count.ToString());
                ImGui.SameLine(0, 4);
                ImGui.TextColored(LootTheme.Muted, "PARTY SEARCH MATCHES");
                // The highest-offer line appears only when at least one match carries a positive
                // amount.
                if (highestReward > 0)
                {
                    ImGui.TextColored(
                        LootTheme.Gold,
                        $"Highest current PF offer: {highestReward:N0} Gil");
                }
            },
            LootTheme.Need,
            true);

        ImGui.Spacing();

        LootUi.DrawCard(
            "##DashboardModules",
            190,
            () =>
            {
                LootUi.DrawSectionHeader(
                    "Module status",
                    "Disabled modules are not collecting new events.",
                    LootTheme.Success);

                // Four rows read configuration flags. The Local AI row instead reports whether the
                // local AI module object exists.
                DrawDashboardStatusRow(
                    "Loot Tracker",
                    plugin.Configuration.EnableLootRollTracker);
                DrawDashboardStatusRow(
                    "Gil Party Finder",
                    plugin.Configuration.EnablePartyFinderGilScanner);
                DrawDashboardStatusRow(
                    "Party Finder Search",
                    plugin.Configuration.EnablePartyFinderSearch);
                DrawDashboardStatusRow(
                    "Local AI",
                    plugin.ChatGptModule != null);
                DrawDashboardStatusRow(
                    "Lightless integration",
                    plugin.Configuration.EnableMareModule);
            },
            LootTheme.Success,
            true);

        ImGui.Spacing();

        LootUi.DrawCard(
            "##DashboardPartyFinderSearchDebug",
            230,
            () =>
            {
                LootUi.DrawSectionHeader(
                    "Party Finder Search debug log",
                    "Records native open-slot masks, jobs already present, One Player per Job and the exact match or rejection reason.",
                    LootTheme.Need);

                // Turning the debug log on clears earlier entries so the log starts fresh. Turning
                // it off keeps the captured entries so they can still be copied.
                var enabled = plugin.Configuration.PartyFinderSearchDebugLogging;
                if (ImGui.Checkbox("Enable PF Search debug log##Dashboard", ref enabled))
                {
                    plugin.Configuration.PartyFinderSearchDebugLogging = enabled;
                    plugin.Configuration.Save();
                    if (enabled)
                        plugin.PartyFinderSearchScanner?.ClearDebugLog();
                }

                // The name-hiding option is saved on its own, independent of the logging toggle.
                var anonymized = plugin.Configuration.PartyFinderSearchDebugAnonymize;
                if (ImGui.Checkbox("Hide player names in debug output##Dashboard", ref anonymized))
                {
                    plugin.Configuration.PartyFinderSearchDebugAnonymize = anonymized;
                    plugin.Configuration.Save();
                }

                // Zero when the scanner is null. The count also decides whether the copy and clear
                // buttons are disabled.
                var debugEntryCount = plugin.PartyFinderSearchScanner?.GetDebugEntryCount() ?? 0;
                // The message uses the local enabled value, which already reflects a click made on
                // this frame.
                ImGui.TextColored(
                    LootTheme.Muted,
                    enabled
                        ? $"{debugEntryCount} entries captured. Debug logging turns off automatically on the next plugin start."
                        : "Debug logging is off and turns off automatically after every restart.");

                // ImRaii.Disabled greys out both buttons while nothing is captured; the using
                // block ends the disabled state before the card ends.
                using (ImRaii.Disabled(debugEntryCount == 0))
                {
                    if (ImGui.Button("Copy debug log##PFSearchDashboard"))
                    {
                        // A null scanner copies an empty string.
                        ImGui.SetClipboardText(
                            plugin.PartyFinderSearchScanner?.GetDebugLog() ??
                            string.Empty);
                    }

                    ImGui.SameLine();
                    if (ImGui.Button("Clear debug log##PFSearchDashboard"))
                        plugin.PartyFinderSearchScanner?.ClearDebugLog();
                }
            },
            LootTheme.Need,
            true);

        ImGui.Spacing();

        LootUi.DrawCard(
            "##DashboardConfigurationTransfer",
            190,
            () =>
            {
                LootUi.DrawSectionHeader(
                    "Configuration backup",
                    "Copy all settings as JSON or restore them from clipboard. Imports and migrations create a local backup first.",
                    LootTheme.Success);

                // The exported text goes straight to the clipboard and the status line confirms
                // it.
                if (LootUi.PrimaryButton("Copy config JSON"))
                {
                    ImGui.SetClipboardText(
                        ConfigurationTransferService.Export(plugin.Configuration));
                    configurationTransferStatus = "Configuration copied to the clipboard.";
                }

                ImGui.SameLine();
                if (LootUi.GoldButton("Import from clipboard"))
                {
                    // Import reads whatever text is on the clipboard. The plugin decides whether
                    // it succeeds and writes its message straight into the status field through
                    // the out parameter.
                    plugin.TryImportConfiguration(
                        ImGui.GetClipboardText(),
                        out configurationTransferStatus);
                }

                ImGui.SameLine();
                if (ImGui.Button("Create backup now"))
                {
                    // TryBackup's result picks the message: on success it includes the path
                    // returned in createdBackupPath, otherwise it points the user to the plugin
                    // log.
                    configurationTransferStatus =
                        ConfigurationTransferService.TryBackup(
                            plugin.Configuration,
                            "manual",
                            out var createdBackupPath)
                            ? $"Backup created: {createdBackupPath}"
                            : "The backup could not be created. See the plugin log.";
                }

                // The status line stays until another transfer action replaces it.
                if (!string.IsNullOrWhiteSpace(configurationTransferStatus))
                    ImGui.TextWrapped(configurationTransferStatus);
            },
            LootTheme.Success,
            true);

        ImGui.Spacing();

        LootUi.DrawCard(
            "##DashboardDtr",
            370,
            () =>
            {
                LootUi.DrawSectionHeader(
                    "Status-bar entry",
                    "Choose exactly which live values appear and what a click opens.",
                    LootTheme.Gold);

                // The master toggle saves and then tells the plugin to add or remove the
                // status-bar entry.
                var enabled = plugin.Configuration.ShowDtrBarEntry;
                if (ImGui.Checkbox("Enable ZT status icon##Dashboard", ref enabled))
                {
                    plugin.Configuration.ShowDtrBarEntry = enabled;
                    plugin.Configuration.Save();
                    plugin.SetDtrBarEntryEnabled(enabled);
                }

                // Each toggle gets the current value and a setter lambda. DrawDtrValueToggle
                // writes, saves and refreshes the entry only on a frame where the checkbox
                // changed.
                DrawDtrValueToggle(
                    "Show ZT label",
                    plugin.Configuration.DtrShowLabel,
                    value => plugin.Configuration.DtrShowLabel = value);

                DrawDtrValueToggle(
                    "Show PF match count",
                    plugin.Configuration.DtrShowPartyFinderMatches,
                    value => plugin.Configuration.DtrShowPartyFinderMatches = value);

                DrawDtrValueToggle(
                    "Show PF Search match count",
                    plugin.Configuration.DtrShowPartyFinderSearchMatches,
                    value => plugin.Configuration.DtrShowPartyFinderSearchMatches = value);

                DrawDtrValueToggle(
                    "Show active loot count",
                    plugin.Configuration.DtrShowActiveLoot,
                    value => plugin.Configuration.DtrShowActiveLoot = value);

                DrawDtrValueToggle(
                    "Show enabled-module count",
                    plugin.Configuration.DtrShowEnabledModules,
                    value => plugin.Configuration.DtrShowEnabledModules = value);

                DrawDtrValueToggle(
                    "Use status colors",
                    plugin.Configuration.DtrUseStatusColors,
                    value => plugin.Configuration.DtrUseStatusColors = value);

                DrawDtrValueToggle(
                    "Right click opens quick menu",
                    plugin.Configuration.DtrRightClickQuickMenu,
                    value => plugin.Configuration.DtrRightClickQuickMenu = value);

                // Unlike the value toggles, changing the click action only saves; it does not call
                // RefreshDtrBarEntry.
                var action = plugin.Configuration.DtrClickAction;
                ImGui.SetNextItemWidth(250);
                if (ImGui.BeginCombo(
                    "Click opens",
                    GetDtrClickActionLabel(action)))
                {
                    foreach (var option in Enum.GetValues<DtrClickAction>())
                    {
                        if (ImGui.Selectable(
                            GetDtrClickActionLabel(option),
                            action == option))
                        {
                            plugin.Configuration.DtrClickAction = option;
                            plugin.Configuration.Save();
                            // Updating the local copy keeps the highlight right for the rest of
                            // this frame's loop.
                            action = option;
                        }
                    }

                    ImGui.EndCombo();
                }

                // The preview text is requested from the plugin every frame, so it follows each
                // toggle change at once.
                ImGui.TextColored(
                    LootTheme.Muted,
                    $"Preview: {plugin.GetDtrPreviewText()}");
            },
            LootTheme.Gold,
            true);

        ImGui.Spacing();

        LootUi.DrawCard(
            "##DashboardActions",
            150,
            () =>
            {
                LootUi.DrawSectionHeader(
                    "Quick actions",
                    "Jump directly to the tools you use most.",
                    LootTheme.Gold);

                // Quick actions delegate to plugin methods rather than calling OpenTab directly.
                if (LootUi.PrimaryButton("Loot Live Window"))
                    plugin.OpenLootLiveWindow();
                ImGui.SameLine();
                if (ImGui.Button("PF Templates"))
                    plugin.OpenPartyFinderTemplates();
                ImGui.SameLine();
                if (LootUi.GoldButton("Open History"))
                    plugin.OpenLootHistory();

                if (LootUi.GoldButton("Party Finder Search"))
                    plugin.OpenPartyFinderSearch();
                ImGui.SameLine();
                if (ImGui.Button("Open UI Builder"))
                    plugin.OpenUiBuilder();
            },
            LootTheme.Gold,
            true);
    }

    /// <summary>
    /// Draws a label with an ACTIVE or OFF marker near the right edge. The marker sits 80 pixels
    /// before the content edge but at least 12 pixels after the label: a label ending at x=300 with
    /// the content edge at 340 puts it at max(312, 260) = 312.
    /// </summary>
    private static void DrawDashboardStatusRow(
        string label,
        bool enabled)
    {
        ImGui.TextColored(LootTheme.Text, label);
        ImGui.SameLine(Math.Max(
            ImGui.GetCursorPosX() + 12f,
            ImGui.GetWindowContentRegionMax().X - 80f));
        ImGui.TextColored(
            enabled ? LootTheme.Success : LootTheme.Muted,
            enabled ? "ACTIVE" : "OFF");
    }

    /// <summary>
    /// Checkbox bound to a copy of the value. On change the setter writes the configuration, the
    /// configuration is saved and the status-bar entry is rebuilt; frames without a change do
    /// nothing.
    /// </summary>
    private void DrawDtrValueToggle(
        string label,
        bool current,
        Action<bool> update)
    {
        var value = current;
        if (!ImGui.Checkbox(label, ref value)) return;

        update(value);
        plugin.Configuration.Save();
        plugin.RefreshDtrBarEntry();
    }

    /// <summary>
    /// Readable names for the status-bar click actions; an unlisted value falls back to its enum
    /// name.
    /// </summary>
    private static string GetDtrClickActionLabel(DtrClickAction action) =>
        action switch
        {
            DtrClickAction.Dashboard => "Dashboard",
            DtrClickAction.LootTracker => "Loot Tracker settings",
            DtrClickAction.PartyFinder => "Gil Party Finder",
            DtrClickAction.PartyFinderTemplates => "PF Templates",
            DtrClickAction.History => "Loot history",
            DtrClickAction.UiBuilder => "UI Builder",
            DtrClickAction.LootLiveWindow => "Loot live window",
            DtrClickAction.PartyFinderSearch => "Party Finder Search",
            _ => action.ToString()
        };

    /// <summary>
    /// Loot tracker page: an enable toggle, window behaviour options, and buttons for the live,
    /// test and history windows.
    /// </summary>
    private void DrawLootTrackerContent()
    {
        LootUi.DrawPageHeader(
            "Loot Roll Tracker",
            "Track the five-minute loot window without revealing hidden rolls. The actual winner, result time and your comparison appear only after the game resolves the drop.",
            LootTheme.Gold,
            "ZERO LOOT");

        // The card accent and header follow the flag as read at the start of the frame, so a
        // toggle shows up in them on the next frame.
        LootUi.DrawCard(
            "##LootTrackerStatus",
            92,
            () =>
            {
                LootUi.DrawSectionHeader(
                    "Tracker status",
                    plugin.Configuration.EnableLootRollTracker
                        ? "Listening for new loot events."
                        : "Tracking is currently paused.",
                    plugin.Configuration.EnableLootRollTracker
                        ? LootTheme.Success
                        : LootTheme.Waiting);

                // The new value goes to plugin.SetLootTrackerEnabled; unlike the other checkboxes
                // on this page, no Configuration.Save call is made here.
                var enabled = plugin.Configuration.EnableLootRollTracker;
                if (ImGui.Checkbox("Enable Loot Tracker", ref enabled))
                    plugin.SetLootTrackerEnabled(enabled);
            },
            plugin.Configuration.EnableLootRollTracker
                ? LootTheme.Success
                : LootTheme.Waiting,
            true);

        ImGui.Spacing();

        LootUi.DrawCard(
            "##LootTrackerBehaviour",
            305,
            () =>
            {
                LootUi.DrawSectionHeader(
                    "Window behavior",
                    "Control when Zero Loot opens and how resolved cards are retained.",
                    LootTheme.Need);

                DrawLootAutoOpenSetting();
                DrawLootDisplayModeSetting();

                var showCountdown = plugin.Configuration.LootWindowShowCountdown;
                if (ImGui.Checkbox("Show five-minute countdown", ref showCountdown))
                {
                    plugin.Configuration.LootWindowShowCountdown = showCountdown;
                    plugin.Configuration.Save();
                }

                var collapseCompleted = plugin.Configuration
                    .LootWindowCollapseCompletedDrops;
                // Turning collapsing on also collapses drops that are already completed, before
                // saving. Turning it off triggers no extra call.
                if (ImGui.Checkbox("Collapse completed drops", ref collapseCompleted))
                {
                    plugin.Configuration.LootWindowCollapseCompletedDrops =
                        collapseCompleted;
                    if (collapseCompleted)
                        plugin.CollapseCompletedLootDrops();
                    plugin.Configuration.Save();
                }

                var collapseDelay =
                    plugin.Configuration.LootCompletedCollapseDelaySeconds;
                ImGui.SetNextItemWidth(260);
                // Collapse delay ranges from 0 to 30 seconds.
                if (ImGui.SliderInt(
                    "Collapse completed after",
                    ref collapseDelay,
                    0,
                    30,
                    "%d sec"))
                {
                    plugin.Configuration.LootCompletedCollapseDelaySeconds =
                        collapseDelay;
                    plugin.Configuration.Save();
                }

                var retention =
                    plugin.Configuration.LootCompletedDropRetentionMinutes;
                ImGui.SetNextItemWidth(260);
                // Retention ranges from 0 to 30 minutes; the hint below explains what 0 does.
                if (ImGui.SliderInt(
                    "Remove live card after",
                    ref retention,
                    0,
                    30,
                    "%d min"))
                {
                    plugin.Configuration.LootCompletedDropRetentionMinutes =
                        retention;
                    plugin.Configuration.Save();
                }

                // Uses the local value, so the hint appears on the same frame the slider reaches
                // 0.
                if (retention == 0)
                {
                    ImGui.TextColored(
                        LootTheme.Muted,
                        "0 minutes keeps completed drops until live data is reset.");
                }
            },
            LootTheme.Need,
            true);

        ImGui.Spacing();

        LootUi.DrawCard(
            "##LootTrackerActions",
            112,
            () =>
            {
                LootUi.DrawSectionHeader(
                    "Quick actions",
                    "History remains local and is grouped by duty.",
                    LootTheme.Gold);

                if (LootUi.GoldButton("Open Live Window"))
                    plugin.OpenLootLiveWindow();
                ImGui.SameLine();
                if (LootUi.PrimaryButton("Open Test View"))
                    plugin.OpenLootRollDemo();
                ImGui.SameLine();
                if (ImGui.Button("Open History"))
                    plugin.OpenLootHistory();
            },
            LootTheme.Gold,
            true);
    }

    /// <summary>
    /// Combo for the automatic opening mode. The label switch is written twice, once for the closed
    /// combo and once per option, so a new mode needs both entries or it shows its enum name.
    /// </summary>
    private void DrawLootAutoOpenSetting()
    {
        var current = plugin.Configuration.LootAutoOpenMode;
        var label = current switch
        {
            LootAutoOpenMode.Never => "Never",
            LootAutoOpenMode.WhenItemAppears =>
                "When an item appears",
            LootAutoOpenMode.WhenPlayerRolls => "When I roll",
            LootAutoOpenMode.WhenResolved => "When the result is known",
            LootAutoOpenMode.WhenDutyCompleted =>
                "After duty completion",
            _ => current.ToString()
        };

        // Returning without EndCombo matches ImGui's rule for a closed combo.
        if (!ImGui.BeginCombo("Automatic opening", label))
            return;

        foreach (var option in Enum.GetValues<LootAutoOpenMode>())
        {
            var optionLabel = option switch
            {
                LootAutoOpenMode.Never => "Never",
                LootAutoOpenMode.WhenItemAppears =>
                    "When an item appears",
                LootAutoOpenMode.WhenPlayerRolls => "When I roll",
                LootAutoOpenMode.WhenResolved =>
                    "When the result is known",
                LootAutoOpenMode.WhenDutyCompleted =>
                    "After duty completion",
                _ => option.ToString()
            };
            // The highlight compares with the value read before the loop, so a selection made on
            // this frame is highlighted from the next frame on.
            if (!ImGui.Selectable(optionLabel, option == current))
                continue;

            plugin.Configuration.LootAutoOpenMode = option;
            plugin.Configuration.Save();
        }

        ImGui.EndCombo();
    }

    /// <summary>
    /// Layout combo labelled with raw enum names; choosing a value saves it at once.
    /// </summary>
    private void DrawLootDisplayModeSetting()
    {
        var current = plugin.Configuration.LootDisplayMode;
        if (!ImGui.BeginCombo(
            "Loot window layout",
            current.ToString()))
            return;

        foreach (var option in Enum.GetValues<LootDisplayMode>())
        {
            if (!ImGui.Selectable(option.ToString(), option == current))
                continue;

            plugin.Configuration.LootDisplayMode = option;
            plugin.Configuration.Save();
        }

        ImGui.EndCombo();
    }

    /// <summary>
    /// Gil reward scanner page: status and full-search control, reward filter and open mode, then
    /// the match list sized by its length.
    /// </summary>
    private void DrawPartyFinderGilContent()
    {
        LootUi.DrawPageHeader(
            "Gil Party Finder",
            "Find Party Finder listings that offer Gil for help without revealing or modifying any listing.",
            LootTheme.Success,
            "REWARD SCANNER");

        // The local flag is captured by the card callback and passed by ref to the checkbox. The
        // header above it still shows the value from before the click, while the plugin receives
        // the new one.
        var isEnabled = plugin.Configuration.EnablePartyFinderGilScanner;
        LootUi.DrawCard(
            "##PartyFinderGilStatus",
            285,
            () =>
            {
                LootUi.DrawSectionHeader(
                    "Scanner status",
                    isEnabled
                        ? "Listening for Party Finder listings received by the game."
                        : "The reward scanner is currently paused.",
                    isEnabled ? LootTheme.Success : LootTheme.Muted);

                if (ImGui.Checkbox("Enable Gil reward scanner", ref isEnabled))
                    plugin.SetPartyFinderEnabled(isEnabled);

                // Status is read once before the buttons, so a search started on this frame shows
                // as running from the next frame.
                var scanner = plugin.PartyFinderGilScanner;
                var fullScanStatus = scanner?.GetFullScanStatus();
                if (scanner != null)
                {
                    // Start is offered when there is no status or the last search is not running;
                    // Cancel replaces it while a search runs. StartFullSearch's out message is
                    // discarded; the status line below shows the scanner's own message.
                    if (fullScanStatus?.IsRunning != true)
                    {
                        if (LootUi.PrimaryButton(
                            "Search all PF results##PartyFinderGil"))
                        {
                            scanner.StartFullSearch(out _);
                        }
                    }
                    else if (ImGui.Button("Cancel search##PartyFinderGil"))
                    {
                        scanner.CancelFullSearch();
                    }
                }

                if (fullScanStatus != null)
                {
                    // Running searches use the waiting colour. PushStyleColor and PopStyleColor
                    // must stay paired around the text.
                    ImGui.PushStyleColor(
                        ImGuiCol.Text,
                        fullScanStatus.IsRunning
                            ? LootTheme.Waiting
                            : LootTheme.Muted);
                    ImGui.TextWrapped(fullScanStatus.Message);
                    ImGui.PopStyleColor();
                }

                var notifications =
                    plugin.Configuration.PartyFinderGilNotifications;
                if (ImGui.Checkbox(
                    "Show a notification for new matches",
                    ref notifications))
                {
                    plugin.Configuration.PartyFinderGilNotifications =
                        notifications;
                    plugin.Configuration.Save();
                }

                // Sound ids 0 to 16 are offered; GetPartyFinderSoundLabel shows 0 as Off.
                var soundId =
                    plugin.Configuration.PartyFinderGilNotificationSoundId;
                ImGui.SetNextItemWidth(260);
                if (ImGui.BeginCombo(
                    "New match sound",
                    GetPartyFinderSoundLabel(soundId)))
                {
                    for (var option = 0; option <= 16; option++)
                    {
                        if (ImGui.Selectable(
                            GetPartyFinderSoundLabel(option),
                            option == soundId))
                        {
                            plugin.Configuration
                                .PartyFinderGilNotificationSoundId = option;
                            plugin.Configuration.Save();
                            soundId = option;
                        }
                    }

                    ImGui.EndCombo();
                }

                ImGui.SameLine();
                // The Preview button exists only for ids above 0, so choosing Off removes it.
                if (soundId > 0 && ImGui.Button("Preview"))
                    PartyFinderGilScanner.PlayNotificationSound(soundId);
            },
            isEnabled ? LootTheme.Success : LootTheme.Muted,
            true);

        ImGui.Spacing();

        LootUi.DrawCard(
            "##PartyFinderGilFilters",
            216,
            () =>
            {
                LootUi.DrawSectionHeader(
                    "Reward filter",
                    "Recognizes English and German help offers such as 500k, 1.5m or 250,000 Gil.",
                    LootTheme.Gold);

                var minimumReward = plugin.Configuration.PartyFinderGilMinimumReward;
                ImGui.SetNextItemWidth(260);
                // InputInt steps by 10000 with the arrow buttons and by 100000 with Ctrl held.
                // Typed values are clamped to 0 through 999999999 before saving.
                if (ImGui.InputInt(
                    "Minimum reward (Gil)",
                    ref minimumReward,
                    10000,
                    100000))
                {
                    plugin.Configuration.PartyFinderGilMinimumReward =
                        Math.Clamp(minimumReward, 0, 999999999);
                    plugin.Configuration.Save();
                }

                // The open mode decides both what each match's button does and the hint line below
                // the combo.
                var openMode = plugin.Configuration.PartyFinderGilOpenMode;
                ImGui.SetNextItemWidth(260);
                if (ImGui.BeginCombo(
                    "Open listing action",
                    GetPartyFinderOpenModeLabel(openMode)))
                {
                    foreach (var option in
                        Enum.GetValues<PartyFinderListingOpenMode>())
                    {
                        if (!ImGui.Selectable(
                            GetPartyFinderOpenModeLabel(option),
                            option == openMode))
                        {
                            continue;
                        }

                        openMode = option;
                        plugin.Configuration.PartyFinderGilOpenMode = option;
                        plugin.Configuration.Save();
                    }

                    ImGui.EndCombo();
                }

                ImGui.TextColored(
                    LootTheme.Muted,
                    openMode == PartyFinderListingOpenMode.Direct
                        ? "Open Listing goes straight to the native Party Finder detail window."
                        : "Open Listing creates a clickable native link in game chat.");
                ImGui.TextColored(
                    LootTheme.Muted,
                    "Search walks every native Party Finder result page automatically; no manual page switching is needed.");
            },
            LootTheme.Gold,
            true);

        // The match list is read after the filter card. A shrinking count resets LootUi's stored
        // height for the match card before it is drawn, because the height passed in depends on
        // the count.
        var matches = plugin.PartyFinderGilScanner?.GetMatches() ??
            Array.Empty<GilPartyFinderListing>();
        if (matches.Count < previousPartyFinderMatchCount)
            LootUi.ResetMeasuredCardHeight("##PartyFinderGilMatches");
        previousPartyFinderMatchCount = matches.Count;
        ImGui.Spacing();
        // Height is 92 plus 102 per match with a floor of 125: no matches give 125, one gives 194,
        // three give 398.
        LootUi.DrawCard(
            "##PartyFinderGilMatches",
            Math.Max(125, 92 + matches.Count * 102),
            () =>
            {
                LootUi.DrawSectionHeader(
                    $"Matches ({matches.Count})",
                    matches.Count == 0
                        ? "No matching Gil offers have been received yet."
                        : "Results are reconciled only after a complete PF search succeeds.",
                    LootTheme.Success);

                // The test and clear buttons exist only while a scanner exists.
                if (plugin.PartyFinderGilScanner != null)
                {
                    if (LootUi.PrimaryButton("Add Test Match"))
                        plugin.PartyFinderGilScanner.AddDemoMatch();
                    ImGui.SameLine();
                    if (ImGui.Button("Clear Results"))
                        plugin.PartyFinderGilScanner.Clear();
                }

                if (matches.Count > 0) ImGui.Spacing();
                // Separators go between matches, never after the last one.
                for (var index = 0; index < matches.Count; index++)
                {
                    DrawPartyFinderGilMatch(matches[index]);
                    if (index < matches.Count - 1)
                    {
                        ImGui.Spacing();
                        ImGui.Separator();
                        ImGui.Spacing();
                    }
                }
            },
            LootTheme.Success,
            true);
    }

    /// <summary>
    /// Sound labels: 1 to 16 become numbered sound effects, while 0, negatives and anything above
    /// 16 read Off.
    /// </summary>
    private static string GetPartyFinderSoundLabel(int soundId) =>
        soundId switch
        {
            < 1 or > 16 => "Off",
            _ => $"Sound effect {soundId}"
        };

    /// <summary>
    /// Draws one Gil match with reward, leader, duty, fill state, remaining time and description.
    /// An open button appears when the listing id suits the chosen open mode.
    /// </summary>
    private void DrawPartyFinderGilMatch(GilPartyFinderListing match)
    {
        // Listings without a parsed amount still show as a generic reward.
        var rewardText = match.GilAmount.HasValue
            ? $"{match.GilAmount.Value:N0} Gil"
            : "Gil reward";
        // The shown total is at least the number of filled slots, so a listing reporting 9 filled
        // of 8 displays 9/9.
        var totalSlots = Math.Max(
            match.PartyCapacity,
            match.SlotsFilled);
        // Remaining minutes round up and never go below 0: 4 minutes 10 seconds left shows 5, and
        // an expired listing shows 0.
        var remainingTime = match.ExpiresAt - DateTimeOffset.UtcNow;
        var remainingMinutes = Math.Max(
            0,
            (int)Math.Ceiling(remainingTime.TotalMinutes));

        ImGui.TextColored(LootTheme.Gold, rewardText);
        ImGui.SameLine();
        ImGui.TextColored(
            LootTheme.Text,
            $"{match.LeaderName} @ {match.WorldName}");
        ImGui.TextColored(
            LootTheme.Muted,
            $"{match.DutyName}  •  {match.SlotsFilled}/{totalSlots} players" +
            $"  •  about {remainingMinutes} min remaining");
        ImGui.TextWrapped(match.Description);

        var openMode = plugin.Configuration.PartyFinderGilOpenMode;
        // Direct opening accepts any id except ulong.MaxValue; a chat link needs the id to fit in
        // 32 bits. Example: id 5000000000 is above uint.MaxValue (4294967295), so in chat-link
        // mode it gets the no-link note instead of a button.
        var hasOpenTarget = openMode == PartyFinderListingOpenMode.Direct
            ? match.ListingId != ulong.MaxValue
            : match.ListingId <= uint.MaxValue;
        if (hasOpenTarget)
        {
            // The listing id inside the ImGui id keeps the buttons of different matches apart.
            if (LootUi.GoldButton(
                $"Open Listing##PartyFinderLink{match.ListingId}"))
            {
                var opened = openMode == PartyFinderListingOpenMode.Direct
                    ? plugin.PartyFinderGilScanner
                        .OpenListingDirectly(match)
                    : plugin.PartyFinderGilScanner
                        .SendListingLinkToChat(match);
                // A false result from the scanner becomes a warning notification; the match list
                // itself is left unchanged.
                if (!opened)
                {
                    Plugin.NotificationManager.AddNotification(
                        new Notification
                        {
                            Title = "Party Finder listing unavailable",
                            Content = "The listing has expired or is no longer available. Refresh Party Finder and try again.",
                            Type = NotificationType.Warning
                        });
                }
            }

            ImGui.SameLine();
            ImGui.TextColored(
                LootTheme.Muted,
                openMode == PartyFinderListingOpenMode.Direct
                    ? "Opens the listing directly without writing to chat."
                    : "Creates a clickable link in game chat.");
        }
        else
        {
            ImGui.TextColored(
                LootTheme.Muted,
                "Test matches do not have a live Party Finder link.");
        }
    }

    /// <summary>
    /// Labels for the two open modes, with the enum name as fallback.
    /// </summary>
    private static string GetPartyFinderOpenModeLabel(
        PartyFinderListingOpenMode mode) =>
        mode switch
        {
            PartyFinderListingOpenMode.Direct => "Directly in Party Finder",
            PartyFinderListingOpenMode.ChatLink => "Clickable chat link",
            _ => mode.ToString()
        };

    /// <summary>
    /// Party Finder Search page: status and full search, then scanner health and presets, the job
    /// list used for matching, match rules, categories, duties, recruitment fields, alerts,
    /// optional rejection reasons and the match list. All edits go to the options object held in
    /// plugin.Configuration.PartyFinderSearch.
    /// </summary>
    private void DrawPartyFinderSearchContent()
    {
        LootUi.DrawPageHeader(
            "Party Finder Search",
            "Match normal and Cross-World party jobs against the open role slots in Party Finder listings.",
            LootTheme.Gold,
            "PARTY ROLE MATCHER");

        var isEnabled = plugin.Configuration.EnablePartyFinderSearch;
        var options = plugin.Configuration.PartyFinderSearch;
        // The live party snapshot is read every frame, even in manual mode, because the manual
        // editor offers Copy current party from it.
        var currentParty = plugin.PartyFinderSearchScanner?.GetPartySnapshot() ??
            Array.Empty<PartyFinderSearchPartyMember>();
        // Manual mode builds the job list from stored job ids. The job card's header count uses
        // this list, while the rows below show the list that matches the source.
        var searchParty = options.JobSource == PartyFinderSearchJobSource.Manual
            ? PartyFinderSearchJobCatalog.CreateManualParty(options.ManualJobIds)
            : currentParty;

        // The status card mirrors the Gil page: enable toggle, rejection-detail toggle,
        // full-search start or cancel, and the scanner's message.
        LootUi.DrawCard(
            "##PartyFinderSearchStatus",
            210,
            () =>
            {
                LootUi.DrawSectionHeader(
                    "Search status",
                    isEnabled
                        ? "Listening for listings received by the game and comparing every open slot with the configured search jobs."
                        : "Party Finder Search is currently paused.",
                    isEnabled ? LootTheme.Success : LootTheme.Muted);

                // SetPartyFinderSearchEnabled receives the change; the Why rejected checkbox below
                // saves on its own.
                if (ImGui.Checkbox("Enable Party Finder Search", ref isEnabled))
                    plugin.SetPartyFinderSearchEnabled(isEnabled);
                var showRejected =
                    plugin.Configuration.PartyFinderSearchShowRejected;
                if (ImGui.Checkbox("Show Why rejected details", ref showRejected))
                {
                    plugin.Configuration.PartyFinderSearchShowRejected =
                        showRejected;
                    plugin.Configuration.Save();
                }

                // Status is read once before the buttons, so a search started on this frame shows
                // as running from the next frame.
                var scanner = plugin.PartyFinderSearchScanner;
                var fullScanStatus = scanner?.GetFullScanStatus();
                if (scanner != null)
                {
                    if (fullScanStatus?.IsRunning != true)
                    {
                        if (LootUi.PrimaryButton(
                            "Search all PF results##PFSearch"))
                        {
                            scanner.StartFullSearch(out _);
                        }
                    }
                    else if (ImGui.Button("Cancel search##PFSearch"))
                    {
                        scanner.CancelFullSearch();
                    }
                }

                if (fullScanStatus != null)
                {
                    ImGui.PushStyleColor(
                        ImGuiCol.Text,
                        fullScanStatus.IsRunning
                            ? LootTheme.Waiting
                            : LootTheme.Muted);
                    ImGui.TextWrapped(fullScanStatus.Message);
                    ImGui.PopStyleColor();
                }

                ImGui.TextColored(
                    LootTheme.Muted,
                    "Search walks every native Party Finder result page automatically; no manual page switching is needed.");
            },
            isEnabled ? LootTheme.Success : LootTheme.Muted,
            true);
        // Scanner health and preset cards come between the status card and the job card.
        DrawPartyFinderSearchHealthAndPresets(options);

        ImGui.Spacing();

        // Height depends on the source. Manual mode uses 142 plus 40 per job with a floor of 174,
        // so four jobs give 302. Live mode uses 112 plus 27 per member with a floor of 150, so
        // eight members give 328.
        LootUi.DrawCard(
            "##PartyFinderSearchParty",
            options.JobSource == PartyFinderSearchJobSource.Manual
                ? Math.Max(174, 142 + options.ManualJobIds.Count * 40)
                : Math.Max(150, 112 + currentParty.Count * 27),
            () =>
            {
                // In live mode the header reports a cross-world party when members come from at
                // least two distinct worlds, compared without regard to case; Skip(1).Any() is
                // true only when a second distinct world exists.
                LootUi.DrawSectionHeader(
                    $"Search jobs ({searchParty.Count})",
                    options.JobSource == PartyFinderSearchJobSource.Manual
                        ? "The manual list replaces the live party snapshot. Duplicate jobs can be added when needed."
                        : currentParty.Count == 0
                            ? "No party jobs are available yet. Enable the module and join or update a party."
                            : currentParty
                                .Select(member => member.WorldName)
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .Skip(1)
                                .Any()
                            ? "Cross-World party detected. Every member is matched to a separate accepted slot."
                            : "Normal party detected. Every member is matched to a separate accepted slot.",
                    LootTheme.Need);

                var jobSource = options.JobSource;
                ImGui.SetNextItemWidth(285);
                if (ImGui.BeginCombo(
                    "Job source",
                    GetPartyFinderSearchJobSourceLabel(jobSource)))
                {
                    foreach (var option in
                        Enum.GetValues<PartyFinderSearchJobSource>())
                    {
                        if (ImGui.Selectable(
                            GetPartyFinderSearchJobSourceLabel(option),
                            option == jobSource))
                        {
                            // Switching source changes which list the card shows, so its stored
                            // height is reset.
                            options.JobSource = option;
                            plugin.Configuration.Save();
                            LootUi.ResetMeasuredCardHeight(
                                "##PartyFinderSearchParty");
                            jobSource = option;
                        }
                    }

                    ImGui.EndCombo();
                }

                // Live mode lists members read-only and leaves the callback early; the manual
                // editor below runs only in manual mode.
                if (options.JobSource == PartyFinderSearchJobSource.CurrentParty)
                {
                    foreach (var member in currentParty)
                    {
                        ImGui.TextColored(
                            LootTheme.Text,
                            $"{member.Name} @ {member.WorldName}");
                        // The job and role text sit 190 pixels before the content edge, or 12
                        // pixels after the name when the name is longer.
                        ImGui.SameLine(Math.Max(
                            ImGui.GetCursorPosX() + 12f,
                            ImGui.GetWindowContentRegionMax().X - 190f));
                        ImGui.TextColored(
                            LootTheme.Need,
                            $"{member.JobAbbreviation} • {PartyFinderSearchJobCatalog.GetRoleLabel(member.Role)}");
                    }

                    return;
                }

                if (LootUi.GoldButton("Add job##PFSearchManual"))
                {
                    // New rows start with job id 19; the user changes it through the row's combo.
                    options.ManualJobIds.Add(19);
                    plugin.Configuration.Save();
                    LootUi.ResetMeasuredCardHeight("##PartyFinderSearchParty");
                }

                if (currentParty.Count > 0)
                {
                    ImGui.SameLine();
                    if (ImGui.Button("Copy current party##PFSearchManual"))
                    {
                        // Replaces the manual list with up to 48 job ids taken from the live
                        // party.
                        options.ManualJobIds = currentParty
                            .Select(member => member.JobId)
                            .Take(48)
                            .ToList();
                        plugin.Configuration.Save();
                        LootUi.ResetMeasuredCardHeight(
                            "##PartyFinderSearchParty");
                    }
                }

                if (options.ManualJobIds.Count > 0)
                {
                    ImGui.SameLine();
                    if (ImGui.Button("Clear##PFSearchManual"))
                    {
                        options.ManualJobIds.Clear();
                        plugin.Configuration.Save();
                        LootUi.ResetMeasuredCardHeight(
                            "##PartyFinderSearchParty");
                    }
                }

                // Removal waits until after the loop because removing inside it would shift
                // indexes and skip the next row. If several Remove buttons reported a click, the
                // last one wins.
                var removeIndex = -1;
                for (var index = 0; index < options.ManualJobIds.Count; index++)
                {
                    var jobId = options.ManualJobIds[index];
                    // TryGet's result is not checked; an unknown id leaves job null, which shows
                    // the raw id in the combo and Unknown as the role.
                    PartyFinderSearchJobCatalog.TryGet(jobId, out var job);
                    ImGui.SetNextItemWidth(180);
                    // Combo ids include the row index because the same job may appear in several
                    // rows.
                    if (ImGui.BeginCombo(
                        $"##PFSearchManualJob{index}",
                        job?.Abbreviation ?? $"Job {jobId}"))
                    {
                        // Selectable jobs are grouped by role, each group under a disabled
                        // heading, in the order the catalog lists them.
                        foreach (var roleGroup in
                            PartyFinderSearchJobCatalog.SelectableJobs
                                .GroupBy(option => option.Role))
                        {
                            ImGui.TextDisabled(
                                PartyFinderSearchJobCatalog.GetRoleLabel(
                                    roleGroup.Key));
                            foreach (var option in roleGroup)
                            {
                                if (ImGui.Selectable(
                                    $"{option.Abbreviation}##PFSearchManualJob{index}_{option.JobId}",
                                    option.JobId == jobId))
                                {
                                    // Writing by index changes only this row; updating job and
                                    // jobId keeps the role label and highlight right for the rest
                                    // of the frame.
                                    options.ManualJobIds[index] = option.JobId;
                                    plugin.Configuration.Save();
                                    job = option;
                                    jobId = option.JobId;
                                }
                            }
                        }

                        ImGui.EndCombo();
                    }

                    ImGui.SameLine();
                    ImGui.TextColored(
                        LootTheme.Need,
                        job == null
                            ? "Unknown"
                            : PartyFinderSearchJobCatalog.GetRoleLabel(job.Role));
                    ImGui.SameLine();
                    if (ImGui.Button($"Remove##PFSearchManualJob{index}"))
                        removeIndex = index;
                }

                if (removeIndex >= 0)
                {
                    options.ManualJobIds.RemoveAt(removeIndex);
                    plugin.Configuration.Save();
                    LootUi.ResetMeasuredCardHeight("##PartyFinderSearchParty");
                }
            },
            LootTheme.Need,
            true);

        ImGui.Spacing();

        // Every rule in this card is stored in the options object; keyword fields use the
        // debounced save, all others save at once.
        LootUi.DrawCard(
            "##PartyFinderSearchFilters",
            435,
            () =>
            {
                LootUi.DrawSectionHeader(
                    "Match settings",
                    "All enabled rules must match before a listing appears.",
                    LootTheme.Gold);

                var partyMode = options.PartyMode;
                ImGui.SetNextItemWidth(285);
                // Party fit chooses whether every member or at least one member must fit a
                // listing.
                if (ImGui.BeginCombo(
                    "Party fit",
                    GetPartyFinderSearchPartyModeLabel(partyMode)))
                {
                    foreach (var option in
                        Enum.GetValues<PartyFinderSearchPartyMode>())
                    {
                        if (ImGui.Selectable(
                            GetPartyFinderSearchPartyModeLabel(option),
                            option == partyMode))
                        {
                            options.PartyMode = option;
                            plugin.Configuration.Save();
                            partyMode = option;
                        }
                    }

                    ImGui.EndCombo();
                }

                var areaMode = options.AreaMode;
                ImGui.SetNextItemWidth(285);
                if (ImGui.BeginCombo(
                    "Search area",
                    GetPartyFinderSearchAreaLabel(areaMode)))
                {
                    foreach (var option in
                        Enum.GetValues<PartyFinderSearchAreaMode>())
                    {
                        if (ImGui.Selectable(
                            GetPartyFinderSearchAreaLabel(option),
                            option == areaMode))
                        {
                            options.AreaMode = option;
                            plugin.Configuration.Save();
                            areaMode = option;
                        }
                    }

                    ImGui.EndCombo();
                }

                var minimumOpenSlots = options.MinimumOpenSlots;
                ImGui.SetNextItemWidth(285);
                if (ImGui.InputInt(
                    "Minimum open slots",
                    ref minimumOpenSlots,
                    1,
                    4))
                {
                    // Typed values are clamped to 1 through 48 open slots.
                    options.MinimumOpenSlots = Math.Clamp(minimumOpenSlots, 1, 48);
                    plugin.Configuration.Save();
                }

                var minimumRemainingMinutes =
                    options.MinimumRemainingMinutes;
                ImGui.SetNextItemWidth(285);
                if (ImGui.InputInt(
                    "Minimum remaining minutes",
                    ref minimumRemainingMinutes,
                    1,
                    5))
                {
                    // Remaining minutes are clamped to 0 through 60.
                    options.MinimumRemainingMinutes =
                        Math.Clamp(minimumRemainingMinutes, 0, 60);
                    plugin.Configuration.Save();
                }

                var minimumItemLevelRequirement =
                    options.MinimumItemLevelRequirement;
                ImGui.SetNextItemWidth(285);
                if (ImGui.InputInt(
                    "Minimum required average item level",
                    ref minimumItemLevelRequirement,
                    5,
                    25))
                {
                    // Both item level bounds are clamped to 0 through 9999; the hints beside them
                    // say 0 disables the bound.
                    options.MinimumItemLevelRequirement =
                        Math.Clamp(
                            minimumItemLevelRequirement,
                            0,
                            9999);
                    plugin.Configuration.Save();
                }

                ImGui.SameLine();
                ImGui.TextColored(LootTheme.Muted, "0 = no minimum");

                var maximumItemLevelRequirement =
                    options.MaximumItemLevelRequirement;
                ImGui.SetNextItemWidth(285);
                if (ImGui.InputInt(
                    "Maximum required average item level",
                    ref maximumItemLevelRequirement,
                    5,
                    25))
                {
                    options.MaximumItemLevelRequirement =
                        Math.Clamp(
                            maximumItemLevelRequirement,
                            0,
                            9999);
                    plugin.Configuration.Save();
                }

                ImGui.SameLine();
                ImGui.TextColored(LootTheme.Muted, "0 = no maximum");

                var beginnersWelcomeOnly = options.BeginnersWelcomeOnly;
                if (ImGui.Checkbox(
                    "Only beginner-friendly listings",
                    ref beginnersWelcomeOnly))
                {
                    options.BeginnersWelcomeOnly = beginnersWelcomeOnly;
                    plugin.Configuration.Save();
                }

                var requiredKeywords = options.RequiredKeywords;
                ImGui.SetNextItemWidth(420);
                // Keyword fields accept up to 240 bytes and use the debounced save, because
                // InputText reports a change on every keystroke.
                if (ImGui.InputText(
                    "Required keywords",
                    ref requiredKeywords,
                    240))
                {
                    options.RequiredKeywords = requiredKeywords;
                    QueueConfigurationSave();
                }

                var excludedKeywords = options.ExcludedKeywords;
                ImGui.SetNextItemWidth(420);
                if (ImGui.InputText(
                    "Excluded keywords",
                    ref excludedKeywords,
                    240))
                {
                    options.ExcludedKeywords = excludedKeywords;
                    QueueConfigurationSave();
                }

                // The hint states the matching rule; this window stores only the raw
                // comma-separated text.
                ImGui.TextColored(
                    LootTheme.Muted,
                    "Separate keywords with commas. Every required term must occur; any excluded term rejects the listing.");
            },
            LootTheme.Gold,
            true);

        // The remaining filter cards are separate helpers, each editing the same options object.
        ImGui.Spacing();
        DrawPartyFinderSearchCategories(options);
        ImGui.Spacing();
        DrawPartyFinderSearchDuties(options);
        ImGui.Spacing();
        DrawPartyFinderSearchRecruitmentDetails(options);
        ImGui.Spacing();
        DrawPartyFinderSearchNativeRules(options);
        ImGui.Spacing();

        // Search alerts keep their own notification flag, sound and open mode, separate from the
        // Gil scanner settings.
        LootUi.DrawCard(
            "##PartyFinderSearchAlerts",
            210,
            () =>
            {
                LootUi.DrawSectionHeader(
                    "Alerts and listing action",
                    "Choose how a new result is announced and opened.",
                    LootTheme.Success);

                var notifications = options.Notifications;
                if (ImGui.Checkbox(
                    "Show a notification for new matches##PFSearch",
                    ref notifications))
                {
                    options.Notifications = notifications;
                    plugin.Configuration.Save();
                }

                var soundId = options.NotificationSoundId;
                ImGui.SetNextItemWidth(260);
                if (ImGui.BeginCombo(
                    "New match sound##PFSearch",
                    GetPartyFinderSoundLabel(soundId)))
                {
                    for (var option = 0; option <= 16; option++)
                    {
                        if (ImGui.Selectable(
                            GetPartyFinderSoundLabel(option),
                            option == soundId))
                        {
                            options.NotificationSoundId = option;
                            plugin.Configuration.Save();
                            soundId = option;
                        }
                    }

                    ImGui.EndCombo();
                }

                ImGui.SameLine();
                // The preview reuses the Gil scanner's static sound player.
                if (soundId > 0 && ImGui.Button("Preview##PFSearch"))
                    PartyFinderGilScanner.PlayNotificationSound(soundId);

                // This open mode is the one DrawPartyFinderSearchMatch reads for every search
                // result button.
                var openMode = options.OpenMode;
                ImGui.SetNextItemWidth(260);
                if (ImGui.BeginCombo(
                    "Open listing action##PFSearch",
                    GetPartyFinderOpenModeLabel(openMode)))
                {
                    foreach (var option in
                        Enum.GetValues<PartyFinderListingOpenMode>())
                    {
                        if (ImGui.Selectable(
                            GetPartyFinderOpenModeLabel(option),
                            option == openMode))
                        {
                            options.OpenMode = option;
                            plugin.Configuration.Save();
                            openMode = option;
                        }
                    }

                    ImGui.EndCombo();
                }
            },
            LootTheme.Success,
            true);

        // The rejection card appears only when the option is on. The header counts every cached
        // rejection, while at most 12 are listed, each allotted 62 pixels.
        if (plugin.Configuration.PartyFinderSearchShowRejected)
        {
            var rejections = plugin.PartyFinderSearchScanner?.GetRecentRejections() ??
                Array.Empty<PartyFinderSearchRejection>();
            var visibleRejections = rejections.Take(12).ToArray();
            ImGui.Spacing();
            LootUi.DrawCard(
                "##PartyFinderSearchRejections",
                Math.Max(126, 92 + visibleRejections.Length * 62),
                () =>
                {
                    LootUi.DrawSectionHeader(
                        $"Why rejected? ({rejections.Count})",
                        "The most recently received listings that failed at least one active rule.",
                        LootTheme.Waiting);
                    if (visibleRejections.Length == 0)
                    {
                        ImGui.TextColored(
                            LootTheme.Muted,
                            "No rejected listings are cached.");
                        return;
                    }

                    foreach (var rejection in visibleRejections)
                    {
                        ImGui.TextColored(
                            LootTheme.Text,
                            $"{rejection.DutyName} • {rejection.LeaderName}");
                        ImGui.TextWrapped(rejection.Reason);
                    }
                },
                LootTheme.Waiting,
                true);
        }

        // Same shrink check as the Gil list, using its own previous count.
        var matches = plugin.PartyFinderSearchScanner?.GetMatches() ??
            Array.Empty<PartyFinderSearchListing>();
        if (matches.Count < previousPartyFinderSearchMatchCount)
            LootUi.ResetMeasuredCardHeight("##PartyFinderSearchMatches");
        previousPartyFinderSearchMatchCount = matches.Count;
        ImGui.Spacing();
        // Each search match is allotted 168 pixels, so two matches give 92 + 336 = 428.
        LootUi.DrawCard(
            "##PartyFinderSearchMatches",
            Math.Max(126, 92 + matches.Count * 168),
            () =>
            {
            LootUi.DrawSectionHeader(
                $"Matches ({matches.Count})",
                matches.Count == 0
                    ? "No received listing currently fits your party and filters."
                    : "Listings are reconciled only after Search has collected the complete native result set.",
                LootTheme.Success);

            if (plugin.PartyFinderSearchScanner != null)
            {
                if (LootUi.PrimaryButton("Add Test Match##PFSearch"))
                    plugin.PartyFinderSearchScanner.AddDemoMatch();
                ImGui.SameLine();
                if (ImGui.Button("Clear Results##PFSearch"))
                    plugin.PartyFinderSearchScanner.Clear();
            }

            if (matches.Count > 0) ImGui.Spacing();
            for (var index = 0; index < matches.Count; index++)
            {
                DrawPartyFinderSearchMatch(matches[index]);
                if (index < matches.Count - 1)
                {
                    ImGui.Spacing();
                    ImGui.Separator();
                    ImGui.Spacing();
                }
            }
            },
            LootTheme.Success,
            true);
    }

    /// <summary>
    /// Draws two cards: scanner health counters, and the preset list. Presets are saved copies of
    /// the whole options object that can be loaded back, overwritten, renamed, duplicated or
    /// deleted.
    /// </summary>
    private void DrawPartyFinderSearchHealthAndPresets(
        PartyFinderSearchOptions options)
    {
        // Health may be null when the scanner is missing; every field then falls back to a
        // placeholder.
        var health = plugin.PartyFinderSearchScanner?.GetHealth();
        ImGui.Spacing();
        LootUi.DrawCard(
            "##PartyFinderSearchHealth",
            142,
            () =>
            {
                // A non-empty last error turns the accent to the waiting colour. With null health
                // the comparison is false and the success colour is used.
                LootUi.DrawSectionHeader(
                    "Scanner health",
                    "Manual page changes only add or update entries. Cleanup happens after a complete Search run.",
                    health?.LastError.Length > 0
                        ? LootTheme.Waiting : LootTheme.Success);
                ImGui.TextColored(
                    LootTheme.Muted,
                    $"Last listing: {FormatPartyFinderTimestamp(health?.LastListingReceivedAt)} • last refresh: {FormatPartyFinderTimestamp(health?.LastBatchCompletedAt)}");
                // Batch -1 marks that no health data is available.
                ImGui.TextColored(
                    LootTheme.Muted,
                    $"Inspected: {health?.ListingsInspected ?? 0} • cached listings: {health?.ActiveListings ?? 0} • batch: {health?.LastBatchNumber ?? -1}");
                if (!string.IsNullOrWhiteSpace(health?.LastError))
                    ImGui.TextColored(LootTheme.Waiting, health.LastError);
            },
            health?.LastError.Length > 0 ? LootTheme.Waiting : LootTheme.Success,
            true);

        var presets = plugin.Configuration.PartyFinderSearchPresets;
        ImGui.Spacing();
        // Height is 126 plus 82 per preset with a floor of 152, so three presets give 372.
        LootUi.DrawCard(
            "##PartyFinderSearchPresets",
            Math.Max(152, 126 + presets.Count * 82),
            () =>
            {
                LootUi.DrawSectionHeader(
                    $"Search presets ({presets.Count})",
                    "Save and switch complete job, duty and filter setups without rebuilding the search.",
                    LootTheme.Gold);

                // The new-preset name field allows up to 80 bytes.
                ImGui.SetNextItemWidth(300);
                ImGui.InputText(
                    "Preset name##PFSearch",
                    ref newPartyFinderSearchPresetName,
                    80);
                ImGui.SameLine();
                if (LootUi.GoldButton("Save current search##PFSearch"))
                {
                    // The preset gets a clone of the options, so later edits to the live search
                    // leave it untouched.
                    var preset = new PartyFinderSearchPreset
                    {
                        Name = newPartyFinderSearchPresetName,
                        Options = options.Clone()
                    };
                    preset.Normalize();
                    presets.Add(preset);
                    plugin.Configuration.Save();
                    LootUi.ResetMeasuredCardHeight("##PartyFinderSearchPresets");
                }

                // Duplicate and delete are only recorded inside the loop and applied after it,
                // because adding or removing items while enumerating a List throws.
                Guid? deleteId = null;
                PartyFinderSearchPreset duplicate = null;
                foreach (var preset in presets)
                {
                    // Normalize runs on every preset every frame before it is drawn.
                    preset.Normalize();
                    ImGui.Separator();
                    // Only the preset whose id matches the edit field shows the rename box.
                    // Pressing Edit on another preset moves editing there and drops the unsaved
                    // name.
                    if (editingPartyFinderSearchPresetId == preset.Id)
                    {
                        ImGui.SetNextItemWidth(300);
                        ImGui.InputText(
                            $"##PFSearchPresetName{preset.Id}",
                            ref editingPartyFinderSearchPresetName,
                            80);
                        ImGui.SameLine();
                        if (LootUi.GoldButton(
                            $"Save##PFSearchPresetEdit{preset.Id}"))
                        {
                            // The name is normalised right after assignment and saved before
                            // rename mode ends.
                            preset.Name = editingPartyFinderSearchPresetName;
                            preset.Normalize();
                            plugin.Configuration.Save();
                            editingPartyFinderSearchPresetId = null;
                        }
                        ImGui.SameLine();
                        if (ImGui.Button(
                            $"Cancel##PFSearchPresetEdit{preset.Id}"))
                        {
                            editingPartyFinderSearchPresetId = null;
                        }
                    }
                    else
                    {
                        ImGui.TextColored(LootTheme.Text, preset.Name);
                        ImGui.SameLine();
                        if (ImGui.Button(
                            $"Edit##PFSearchPresetEdit{preset.Id}"))
                        {
                            editingPartyFinderSearchPresetId = preset.Id;
                            editingPartyFinderSearchPresetName = preset.Name;
                        }
                    }

                    // Load copies the preset into the live options, saves, asks the scanner to
                    // re-read its configuration, and resets the job and duty card heights because
                    // their content depends on the loaded values.
                    if (LootUi.PrimaryButton(
                        $"Load##PFSearchPreset{preset.Id}"))
                    {
                        options.CopyFrom(preset.Options);
                        plugin.Configuration.Save();
                        plugin.PartyFinderSearchScanner?.RefreshConfiguration();
                        LootUi.ResetMeasuredCardHeight("##PartyFinderSearchParty");
                        LootUi.ResetMeasuredCardHeight("##PartyFinderSearchDuties");
                    }

                    ImGui.SameLine();
                    if (ImGui.Button(
                        $"Update##PFSearchPreset{preset.Id}"))
                    {
                        // Update overwrites the preset's options with a fresh clone of the current
                        // search; its id and name stay as they were.
                        preset.Options = options.Clone();
                        plugin.Configuration.Save();
                    }

                    ImGui.SameLine();
                    if (ImGui.Button(
                        $"Duplicate##PFSearchPreset{preset.Id}"))
                    {
                        duplicate = preset.Duplicate();
                    }

                    ImGui.SameLine();
                    if (ImGui.Button(
                        $"Delete##PFSearchPreset{preset.Id}"))
                    {
                        deleteId = preset.Id;
                    }
                }

                // A duplicate is appended at the end of the list and the card height is reset to
                // fit the new row.
                if (duplicate != null)
                {
                    presets.Add(duplicate);
                    plugin.Configuration.Save();
                    LootUi.ResetMeasuredCardHeight("##PartyFinderSearchPresets");
                }

                if (deleteId != null)
                {
                    // Removal is by id. If the deleted preset was being renamed, rename mode ends
                    // as well.
                    presets.RemoveAll(
                        preset => preset.Id == deleteId.Value);
                    if (editingPartyFinderSearchPresetId == deleteId.Value)
                        editingPartyFinderSearchPresetId = null;
                    plugin.Configuration.Save();
                    LootUi.ResetMeasuredCardHeight("##PartyFinderSearchPresets");
                }
            },
            LootTheme.Gold,
            true);
    }

    /// <summary>
    /// Checkbox grid of duty categories stored as names in AllowedCategories and compared without
    /// regard to case. An empty list accepts every category.
    /// </summary>
    private void DrawPartyFinderSearchCategories(
        PartyFinderSearchOptions options)
    {
        // Names come from the DutyCategory enum; Distinct drops any name that occurs more than
        // once.
        var categories = Enum.GetValues<Dalamud.Game.Gui.PartyFinder.Types.DutyCategory>()
            .Select(category => category.ToString())
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Two columns, so rows are half the category count rounded up: 15 categories give 8 rows
        // and a height of 102 + 8 * 28 = 326.
        LootUi.DrawCard(
            "##PartyFinderSearchCategories",
            Math.Max(
                150,
                102 + (int)Math.Ceiling(categories.Length / 2f) * 28),
            () =>
            {
                LootUi.DrawSectionHeader(
                    "Duty categories",
                    options.AllowedCategories.Count == 0
                        ? "All Party Finder categories are currently accepted."
                        : "Only checked categories are accepted.",
                    LootTheme.Need);

                // Clearing the list goes back to accepting all categories.
                if (LootUi.GoldButton("Use all categories##PFSearch"))
                {
                    options.AllowedCategories.Clear();
                    plugin.Configuration.Save();
                }

                // A table that failed to begin returns without EndTable, as ImGui expects.
                if (!ImGui.BeginTable(
                    "##PartyFinderSearchCategoryTable",
                    2,
                    ImGuiTableFlags.SizingStretchSame))
                {
                    return;
                }

                foreach (var category in categories)
                {
                    ImGui.TableNextColumn();
                    var selected = options.AllowedCategories.Contains(
                        category,
                        StringComparer.OrdinalIgnoreCase);
                    // Checking adds the name only if it is absent; unchecking removes every
                    // case-variant of it, so this grid never creates duplicates.
                    if (ImGui.Checkbox($"{category}##PFSearchCategory{category}", ref selected))
                    {
                        if (selected)
                        {
                            if (!options.AllowedCategories.Contains(
                                category,
                                StringComparer.OrdinalIgnoreCase))
                            {
                                options.AllowedCategories.Add(category);
                            }
                        }
                        else
                        {
                            options.AllowedCategories.RemoveAll(
                                value => value.Equals(
                                    category,
                                    StringComparison.OrdinalIgnoreCase));
                        }

                        plugin.Configuration.Save();
                    }
                }

                ImGui.EndTable();
            },
            LootTheme.Need,
            true);
    }

    /// <summary>
    /// Searchable duty checklist that restricts results to selected duty sheet rows. An empty
    /// selection accepts every duty, and at most 24 rows are drawn per frame.
    /// </summary>
    private void DrawPartyFinderSearchDuties(
        PartyFinderSearchOptions options)
    {
        var duties = GetPartyFinderSearchDuties();
        var filter = partyFinderSearchDutyFilter.Trim();
        // The filter matches the name or the row id as text, ignoring case. Selected duties sort
        // first, then by name. Example: filter 17 matches every duty whose name or row id contains
        // 17.
        var filteredDuties = duties
            .Where(duty =>
                string.IsNullOrWhiteSpace(filter) ||
                duty.Name.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                duty.RowId.ToString().Contains(
                    filter,
                    StringComparison.OrdinalIgnoreCase))
            .OrderBy(duty => options.AllowedDutyIds.Contains(duty.RowId) ? 0 : 1)
            .ThenBy(duty => duty.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Only the first 24 rows are drawn; the rest are counted in a hint at the bottom.
        var visibleDuties = filteredDuties.Take(24).ToArray();

        // Height is 158 plus 31 per visible row with a floor of 176, so a full page of 24 rows
        // gives 902.
        LootUi.DrawCard(
            "##PartyFinderSearchDuties",
            Math.Max(176, 158 + visibleDuties.Length * 31),
            () =>
            {
                // The header switches between "duty is" and "duties are" based on the selected
                // count.
                LootUi.DrawSectionHeader(
                    "Individual duties",
                    options.AllowedDutyIds.Count == 0
                        ? "All duties are accepted. Search by duty name or row ID, then check individual duties to restrict results."
                        : $"Only {options.AllowedDutyIds.Count} selected dut{(options.AllowedDutyIds.Count == 1 ? "y is" : "ies are")} accepted.",
                    LootTheme.Need);

                ImGui.SetNextItemWidth(420);
                // Typing changes how many rows are visible, so the stored card height is reset on
                // every edit.
                if (ImGui.InputTextWithHint(
                    "##PFSearchDutyFilter",
                    "Search duty...",
                    ref partyFinderSearchDutyFilter,
                    120))
                {
                    LootUi.ResetMeasuredCardHeight("##PartyFinderSearchDuties");
                }

                ImGui.SameLine();
                if (LootUi.GoldButton("Use all duties##PFSearch"))
                {
                    options.AllowedDutyIds.Clear();
                    plugin.Configuration.Save();
                    LootUi.ResetMeasuredCardHeight("##PartyFinderSearchDuties");
                }

                // An empty duty list means the sheet failed to load or had no usable rows;
                // otherwise no row matches the filter.
                if (visibleDuties.Length == 0)
                {
                    ImGui.TextColored(
                        LootTheme.Muted,
                        duties.Count == 0
                            ? "The Content Finder duty sheet is not available yet."
                            : "No duty matches this search.");
                    return;
                }

                ImGui.Spacing();

                foreach (var duty in visibleDuties)
                {
                    var allowed = options.AllowedDutyIds.Contains(duty.RowId);
                    // The checkbox has only a hidden id; the duty name follows it as wrapped text
                    // so long names wrap.
                    if (ImGui.Checkbox($"##PFSearchDuty{duty.RowId}", ref allowed))
                    {
                        if (allowed)
                            options.AllowedDutyIds.Add(duty.RowId);
                        else
                            options.AllowedDutyIds.Remove(duty.RowId);

                        // Normalize runs after each change, before saving. Because selected duties
                        // sort first, a change can reorder the rows on the next frame.
                        options.Normalize();
                        plugin.Configuration.Save();
                        LootUi.ResetMeasuredCardHeight("##PartyFinderSearchDuties");
                    }

                    ImGui.SameLine();
                    ImGui.TextWrapped($"{duty.Name}  [#{duty.RowId}]");
                }

                if (filteredDuties.Length > visibleDuties.Length)
                {
                    ImGui.TextColored(
                        LootTheme.Muted,
                        $"{filteredDuties.Length - visibleDuties.Length} more duties match. Narrow the search to show them.");
                }
            },
            LootTheme.Need,
            true);
    }

    /// <summary>
    /// Two single-choice combos for objective and completion status. The stored lists could hold
    /// several values, but these combos keep zero or one: empty means any value, otherwise the list
    /// is replaced by the chosen value.
    /// </summary>
    private void DrawPartyFinderSearchRecruitmentDetails(
        PartyFinderSearchOptions options)
    {
        LootUi.DrawCard(
            "##PartyFinderSearchRecruitmentDetails",
            158,
            () =>
            {
                LootUi.DrawSectionHeader(
                    "Objective and completion status",
                    "Choose one native recruitment rule per field, or accept any value.",
                    LootTheme.Gold);

                // A table that failed to begin returns without EndTable.
                if (!ImGui.BeginTable(
                    "##PFSearchRecruitmentDetailsTable",
                    2,
                    ImGuiTableFlags.SizingStretchSame))
                {
                    return;
                }

                ImGui.TableNextColumn();
                ImGui.TextColored(LootTheme.Gold, "OBJECTIVE");
                // The closed combo shows the first stored value. A list holding two or more values
                // highlights no option in the popup.
                var selectedObjective = options.AllowedObjectives.Count == 0
                    ? "Any objective"
                    : GetPartyFinderSearchObjectiveLabel(options.AllowedObjectives[0]);
                ImGui.SetNextItemWidth(-1f);
                if (ImGui.BeginCombo(
                    "##PFSearchObjective",
                    selectedObjective))
                {
                    if (ImGui.Selectable(
                        "Any objective",
                        options.AllowedObjectives.Count == 0))
                    {
                        options.AllowedObjectives.Clear();
                        plugin.Configuration.Save();
                    }

                    foreach (var option in Enum.GetValues<
                        PartyFinderSearchObjective>())
                    {
                        if (ImGui.Selectable(
                            GetPartyFinderSearchObjectiveLabel(option),
                            options.AllowedObjectives.Count == 1 &&
                                options.AllowedObjectives[0] == option))
                        {
                            // Assigning a new one-element collection replaces the list instead of
                            // adding to it.
                            options.AllowedObjectives = [option];
                            plugin.Configuration.Save();
                        }
                    }

                    ImGui.EndCombo();
                }

                ImGui.TableNextColumn();
                ImGui.TextColored(LootTheme.Need, "COMPLETION STATUS");
                // Completion status follows the same single-choice rules as the objective combo.
                var selectedStatus = options.AllowedCompletionStatuses.Count == 0
                    ? "Any status"
                    : GetPartyFinderSearchCompletionStatusLabel(
                        options.AllowedCompletionStatuses[0]);
                ImGui.SetNextItemWidth(-1f);
                if (ImGui.BeginCombo(
                    "##PFSearchCompletionStatus",
                    selectedStatus))
                {
                    if (ImGui.Selectable(
                        "Any status",
                        options.AllowedCompletionStatuses.Count == 0))
                    {
                        options.AllowedCompletionStatuses.Clear();
                        plugin.Configuration.Save();
                    }

                    foreach (var option in Enum.GetValues<
                        PartyFinderSearchCompletionStatus>())
                    {
                        if (ImGui.Selectable(
                            GetPartyFinderSearchCompletionStatusLabel(option),
                            options.AllowedCompletionStatuses.Count == 1 &&
                                options.AllowedCompletionStatuses[0] == option))
                        {
                            options.AllowedCompletionStatuses = [option];
                            plugin.Configuration.Save();
                        }
                    }

                    ImGui.EndCombo();
                }

                ImGui.EndTable();
            },
            LootTheme.Gold,
            true);
    }

    /// <summary>
    /// Loot rule checkboxes, four flag requirements and the result sort order.
    /// </summary>
    private void DrawPartyFinderSearchNativeRules(
        PartyFinderSearchOptions options)
    {
        LootUi.DrawCard(
            "##PartyFinderSearchNativeRules",
            360,
            () =>
            {
                LootUi.DrawSectionHeader(
                    "Native recruitment rules",
                    "Filter the remaining Party Finder fields and choose how matching results are ordered.",
                    LootTheme.Greed);

                ImGui.TextColored(LootTheme.Gold, "LOOT RULE");
                // Any loot rule clears the list; an empty list accepts every rule.
                if (ImGui.Button("Any loot rule##PFSearch"))
                {
                    options.AllowedLootRules.Clear();
                    plugin.Configuration.Save();
                }

                foreach (var option in
                    Enum.GetValues<PartyFinderSearchLootRule>())
                {
                    // Each checkbox follows the previous item on the same line; adding or removing
                    // is followed by Normalize and a save.
                    var selected = options.AllowedLootRules.Contains(option);
                    ImGui.SameLine();
                    if (ImGui.Checkbox(
                        $"{GetPartyFinderSearchLootRuleLabel(option)}##PFSearchLoot{option}",
                        ref selected))
                    {
                        if (selected)
                            options.AllowedLootRules.Add(option);
                        else
                            options.AllowedLootRules.Remove(option);

                        options.Normalize();
                        plugin.Configuration.Save();
                    }
                }

                // Each flag requirement is a three-way combo; the lambdas write the chosen value
                // back into the options object.
                DrawPartyFinderFlagRequirement(
                    "Unrestricted Party",
                    options.UnrestrictedParty,
                    value => options.UnrestrictedParty = value);
                DrawPartyFinderFlagRequirement(
                    "Minimum Item Level",
                    options.MinimumItemLevelSync,
                    value => options.MinimumItemLevelSync = value);
                DrawPartyFinderFlagRequirement(
                    "Silence Echo",
                    options.SilenceEcho,
                    value => options.SilenceEcho = value);
                DrawPartyFinderFlagRequirement(
                    "One Player per Job",
                    options.OnePlayerPerJob,
                    value => options.OnePlayerPerJob = value);

                var sortMode = options.SortMode;
                ImGui.SetNextItemWidth(285);
                if (ImGui.BeginCombo(
                    "Result order##PFSearch",
                    GetPartyFinderSearchSortLabel(sortMode)))
                {
                    foreach (var option in
                        Enum.GetValues<PartyFinderSearchSortMode>())
                    {
                        if (ImGui.Selectable(
                            GetPartyFinderSearchSortLabel(option),
                            option == sortMode))
                        {
                            // Changing the order saves and also asks the scanner to re-read its
                            // configuration, unlike the other settings on this card, which only
                            // save.
                            options.SortMode = option;
                            plugin.Configuration.Save();
                            plugin.PartyFinderSearchScanner?.RefreshConfiguration();
                            sortMode = option;
                        }
                    }

                    ImGui.EndCombo();
                }
            },
            LootTheme.Greed,
            true);
    }

    /// <summary>
    /// Loads the duty sheet once per window instance and caches it. Rows with id 0 or a blank name
    /// are dropped, repeated row ids are kept once, and names are sorted without regard to case.
    /// </summary>
    private IReadOnlyList<PartyFinderSearchDutyOption> GetPartyFinderSearchDuties()
    {
        if (partyFinderSearchDuties != null) return partyFinderSearchDuties;

        try
        {
            // ExtractText turns the sheet's rich-text name into plain text before trimming.
            partyFinderSearchDuties = Plugin.DataManager
                .GetExcelSheet<Lumina.Excel.Sheets.ContentFinderCondition>()
                .Select(row => new PartyFinderSearchDutyOption(
                    row.RowId,
                    row.Name.ExtractText().Trim()))
                .Where(duty => duty.RowId > 0 && !string.IsNullOrWhiteSpace(duty.Name))
                .DistinctBy(duty => duty.RowId)
                .OrderBy(duty => duty.Name, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        catch (Exception ex)
        {
            Plugin.Log.Warning(ex, "Could not load Party Finder Search duties.");
            // Caching an empty array on failure means later frames get the empty list without
            // retrying or logging again until the window is recreated.
            partyFinderSearchDuties = [];
        }

        return partyFinderSearchDuties;
    }

    /// <summary>
    /// Draws one search match with duty, leader, fill state, native settings and the members that
    /// fit. The open button is gated by listing id exactly as in the Gil list.
    /// </summary>
    private void DrawPartyFinderSearchMatch(PartyFinderSearchListing match)
    {
        var remaining = match.ExpiresAt - DateTimeOffset.UtcNow;
        var remainingMinutes = Math.Max(
            0,
            (int)Math.Ceiling(remaining.TotalMinutes));
        ImGui.TextColored(LootTheme.Gold, match.DutyName);
        ImGui.SameLine();
        ImGui.TextColored(
            LootTheme.Text,
            $"{match.LeaderName} @ {match.WorldName}");
        // Item level is appended only when above 0.
        ImGui.TextColored(
            LootTheme.Muted,
            $"{match.Category} • {match.SlotsFilled}/{match.PartyCapacity} players" +
            $" • {match.OpenSlots} open • about {remainingMinutes} min" +
            (match.MinimumItemLevel > 0
                ? $" • avg iLvl {match.MinimumItemLevel}"
                : string.Empty));
        // Duty finder flags come from FormatDutyFinderSettings, which returns an empty string when
        // no flag is set.
        ImGui.TextColored(
            LootTheme.Muted,
            $"Objective: {GetPartyFinderSearchObjectiveLabel(match.Objective)} • Completion: {GetPartyFinderSearchCompletionStatusLabel(match.CompletionStatus)} • Loot: {GetPartyFinderSearchLootRuleLabel(match.LootRule)}" +
            (match.OnePlayerPerJob ? " • One player per job" : string.Empty) +
            FormatDutyFinderSettings(match.DutyFinderSettings));
        // MatchingMembers are joined with commas; an empty collection leaves the Fits label with
        // nothing after it.
        ImGui.TextColored(
            LootTheme.Need,
            "Fits: " + string.Join(", ", match.MatchingMembers));
        ImGui.TextWrapped(match.Description);

        // The open mode comes from the search options, not from the Gil scanner's setting.
        var openMode = plugin.Configuration.PartyFinderSearch.OpenMode;
        var hasOpenTarget = openMode == PartyFinderListingOpenMode.Direct
            ? match.ListingId != ulong.MaxValue
            : match.ListingId <= uint.MaxValue;
        if (!hasOpenTarget)
        {
            ImGui.TextColored(
                LootTheme.Muted,
                "Test matches do not have a live Party Finder link.");
            return;
        }

        // The method returns unless the button was clicked. Opening goes through the search
        // scanner, and a failure shows a warning notification.
        if (!LootUi.GoldButton(
            $"Open Listing##PFSearch{match.ListingId}")) return;

        var opened = openMode == PartyFinderListingOpenMode.Direct
            ? plugin.PartyFinderSearchScanner.OpenListingDirectly(match)
            : plugin.PartyFinderSearchScanner.SendListingLinkToChat(match);
        if (!opened)
        {
            Plugin.NotificationManager.AddNotification(new Notification
            {
                Title = "Party Finder listing unavailable",
                Content = "The listing expired or is no longer available. Refresh Party Finder and try again.",
                Type = NotificationType.Warning
            });
        }
    }

    /// <summary>
    /// Labels for the party fit modes; an unlisted value uses its enum name, as in the label
    /// helpers that follow.
    /// </summary>
    private static string GetPartyFinderSearchPartyModeLabel(
        PartyFinderSearchPartyMode mode) =>
        mode switch
        {
            PartyFinderSearchPartyMode.EveryMember =>
                "Every party member must fit",
            PartyFinderSearchPartyMode.AnyMember =>
                "At least one party member fits",
            _ => mode.ToString()
        };

    private static string GetPartyFinderSearchJobSourceLabel(
        PartyFinderSearchJobSource source) =>
        source switch
        {
            PartyFinderSearchJobSource.CurrentParty =>
                "Read jobs from current party",
            PartyFinderSearchJobSource.Manual =>
                "Choose jobs manually",
            _ => source.ToString()
        };

    private static string GetPartyFinderSearchAreaLabel(
        PartyFinderSearchAreaMode mode) =>
        mode switch
        {
            PartyFinderSearchAreaMode.Any =>
                "World and Data Center",
            PartyFinderSearchAreaMode.DataCenter => "Data Center only",
            PartyFinderSearchAreaMode.WorldOnly => "World only",
            _ => mode.ToString()
        };

    private static string GetPartyFinderSearchObjectiveLabel(
        PartyFinderSearchObjective objective) =>
        objective switch
        {
            PartyFinderSearchObjective.None => "None",
            PartyFinderSearchObjective.DutyCompletion =>
                "Duty completion",
            PartyFinderSearchObjective.Practice => "Practice",
            PartyFinderSearchObjective.Loot => "Loot",
            _ => objective.ToString()
        };

    private static string GetPartyFinderSearchCompletionStatusLabel(
        PartyFinderSearchCompletionStatus status) =>
        status switch
        {
            PartyFinderSearchCompletionStatus.None => "No requirement",
            PartyFinderSearchCompletionStatus.DutyComplete =>
                "Duty complete",
            PartyFinderSearchCompletionStatus.DutyIncomplete =>
                "Duty incomplete",
            PartyFinderSearchCompletionStatus.DutyCompleteWeeklyUnclaimed =>
                "Duty complete + weekly reward unclaimed",
            _ => status.ToString()
        };

    private static string GetPartyFinderSearchLootRuleLabel(
        PartyFinderSearchLootRule lootRule) =>
        lootRule switch
        {
            PartyFinderSearchLootRule.Normal => "Normal",
            PartyFinderSearchLootRule.GreedOnly => "Greed Only",
            PartyFinderSearchLootRule.Lootmaster => "Lootmaster",
            _ => lootRule.ToString()
        };

    /// <summary>
    /// Requirement labels; every value other than Required and Excluded reads Any value.
    /// </summary>
    private static string GetPartyFinderSearchRequirementLabel(
        PartyFinderSearchFlagRequirement requirement) =>
        requirement switch
        {
            PartyFinderSearchFlagRequirement.Required => "Required",
            PartyFinderSearchFlagRequirement.Excluded => "Must be off",
            _ => "Any value"
        };

    /// <summary>
    /// Generic combo for one flag requirement. The caller passes the current value and a setter,
    /// and this method saves after calling the setter. The ##PFSearchNative suffix keeps these ids
    /// apart from other widgets with the same label.
    /// </summary>
    private void DrawPartyFinderFlagRequirement(
        string label,
        PartyFinderSearchFlagRequirement current,
        Action<PartyFinderSearchFlagRequirement> update)
    {
        ImGui.SetNextItemWidth(285);
        if (!ImGui.BeginCombo(
            $"{label}##PFSearchNative",
            GetPartyFinderSearchRequirementLabel(current)))
        {
            return;
        }

        foreach (var option in Enum.GetValues<PartyFinderSearchFlagRequirement>())
        {
            if (!ImGui.Selectable(
                GetPartyFinderSearchRequirementLabel(option),
                option == current))
            {
                continue;
            }

            update(option);
            plugin.Configuration.Save();
            // Updating the local copy keeps the highlight consistent for later options in the same
            // loop.
            current = option;
        }

        ImGui.EndCombo();
    }

    /// <summary>
    /// Sort labels; any value not listed here reads Best role match.
    /// </summary>
    private static string GetPartyFinderSearchSortLabel(
        PartyFinderSearchSortMode sortMode) =>
        sortMode switch
        {
            PartyFinderSearchSortMode.MostRemainingTime => "Most remaining time",
            PartyFinderSearchSortMode.MostOpenSlots => "Most open slots",
            PartyFinderSearchSortMode.LowestItemLevel => "Lowest required item level",
            PartyFinderSearchSortMode.HighestItemLevel => "Highest required item level",
            PartyFinderSearchSortMode.Newest => "Newest received first",
            _ => "Best role match"
        };

    /// <summary>
    /// Builds a suffix from the set flags in a fixed order. Example: UnrestrictedParty with
    /// SilenceEcho gives " • Unrestricted • Silence Echo"; no flags give an empty string, so
    /// nothing is appended.
    /// </summary>
    private static string FormatDutyFinderSettings(PartyFinderSearchDutyFinderSetting settings)
    {
        var values = new List<string>();
        if (settings.HasFlag(PartyFinderSearchDutyFinderSetting.UnrestrictedParty))
            values.Add("Unrestricted");
        if (settings.HasFlag(PartyFinderSearchDutyFinderSetting.MinimumItemLevel))
            values.Add("Minimum iLvl");
        if (settings.HasFlag(PartyFinderSearchDutyFinderSetting.SilenceEcho))
            values.Add("Silence Echo");
        return values.Count == 0 ? string.Empty : " • " + string.Join(" • ", values);
    }

    /// <summary>
    /// Formats a timestamp in local time as hours, minutes and seconds; null reads "not received
    /// yet".
    /// </summary>
    private static string FormatPartyFinderTimestamp(
        DateTimeOffset? value) =>
        value == null
            ? "not received yet"
            : value.Value.ToLocalTime().ToString("HH:mm:ss");

    /// <summary>
    /// Template page: capture the open recruitment editor into a named template, show the latest
    /// status, and list saved templates with edit, load, copy, update, duplicate and delete
    /// actions.
    /// </summary>
    private void DrawPartyFinderTemplatesContent()
    {
        LootUi.DrawPageHeader(
            "Party Finder Templates",
            "Save complete native recruitment setups and load them again without rebuilding every field.",
            LootTheme.Need,
            "QUICK RECRUITMENT");

        LootUi.DrawCard(
            "##PartyFinderTemplateCapture",
            192,
            () =>
            {
                LootUi.DrawSectionHeader(
                    "Save current setup",
                    "Open Recruit Members, configure the complete recruitment and capture it while that editor stays visible.",
                    LootTheme.Gold);
                ImGui.SetNextItemWidth(330);
                ImGui.InputText(
                    "Template name",
                    ref newPartyFinderTemplateName,
                    80);
                // The && means capture runs only when the button is clicked. The status field
                // receives the service's message whether or not capture succeeds, and only success
                // adds the template and resets the name.
                if (LootUi.GoldButton(
                    "Capture Current PF Setup") &&
                    plugin.PartyFinderTemplateService.TryCapture(
                        newPartyFinderTemplateName,
                        out var capturedTemplate,
                        out partyFinderTemplateStatus))
                {
                    plugin.Configuration.PartyFinderTemplates.Add(
                        capturedTemplate);
                    plugin.Configuration.Save();
                    newPartyFinderTemplateName = "New Party Finder";
                }

                ImGui.SameLine();
                if (ImGui.Button(
                    "Open Recruit Editor"))
                {
                    // The editor opener gets a callback that can set the status later, as well as
                    // an immediate status through the out parameter.
                    plugin.PartyFinderTemplateService
                        .TryOpenRecruitmentEditor(
                            status => partyFinderTemplateStatus = status,
                            out partyFinderTemplateStatus);
                }

                ImGui.TextColored(
                    LootTheme.Muted,
                    "Keep Recruit Members open while capturing. Loading fills that editor; FFXIV still requires you to review and publish.");
            },
            LootTheme.Gold,
            true);

        // The status card is drawn only for a non-blank message.
        if (!string.IsNullOrWhiteSpace(partyFinderTemplateStatus))
        {
            ImGui.Spacing();
            LootUi.DrawCard(
                "##PartyFinderTemplateStatus",
                72,
                () => LootUi.DrawSectionHeader(
                    "Status",
                    partyFinderTemplateStatus,
                    LootTheme.Success),
                LootTheme.Success,
                true);
        }

        ImGui.Spacing();
        var templates = plugin.Configuration.PartyFinderTemplates;
        // Height is 75 plus 150 per template with a floor of 130, so two templates give 375.
        LootUi.DrawCard(
            "##PartyFinderTemplateList",
            Math.Max(130, 75 + templates.Count * 150),
            () =>
            {
                LootUi.DrawSectionHeader(
                    $"Saved templates ({templates.Count})",
                    templates.Count == 0
                        ? "No Party Finder templates have been saved yet."
                        : "Use Edit to change a name or description; native criteria stay attached to the template.",
                    LootTheme.Need);

                // An indexed for loop is used because Update replaces items by index, while
                // Duplicate and Delete change the list and then break out of the loop for this
                // frame.
                for (var index = 0; index < templates.Count; index++)
                {
                    var template = templates[index];
                    // Normalize runs on each template every frame before it is drawn.
                    template.Normalize();
                    // PushID scopes the repeated labels such as Edit, Delete and Load into Recruit
                    // Editor to this template; every path out of the iteration must call PopID.
                    ImGui.PushID(template.Id);
                    // Only the template whose id matches the edit field shows the editable name
                    // and description.
                    if (editingPartyFinderTemplateId == template.Id)
                    {
                        ImGui.SetNextItemWidth(330);
                        ImGui.InputText(
                            "Name",
                            ref editingPartyFinderTemplateName,
                            80);
                        ImGui.SetNextItemWidth(-1);
                        ImGui.InputTextMultiline(
                            "Description",
                            ref editingPartyFinderTemplateDescription,
                            192,
                            new Vector2(-1, 62));
                        if (LootUi.GoldButton("Save Edit"))
                        {
                            template.Name = editingPartyFinderTemplateName;
                            // The description is cut to the service's maximum comment size in
                            // UTF-8 bytes before it is stored.
                            template.Comment = PartyFinderTemplateService.TrimUtf8(
                                editingPartyFinderTemplateDescription, PartyFinderTemplateService.MaximumCommentBytes);
                            template.Normalize();
                            plugin.Configuration.Save();
                            editingPartyFinderTemplateId = null;
                            LootUi.ResetMeasuredCardHeight("##PartyFinderTemplateList");
                        }
                        ImGui.SameLine();
                        // Cancel drops the edit buffers' changes by leaving edit mode; the
                        // template keeps its stored values.
                        if (ImGui.Button("Cancel Edit"))
                        {
                            editingPartyFinderTemplateId = null;
                            LootUi.ResetMeasuredCardHeight("##PartyFinderTemplateList");
                        }
                    }
                    else
                    {
                        ImGui.TextColored(LootTheme.Text, template.Name);
                        ImGui.TextColored(LootTheme.Muted, "Description");
                        if (string.IsNullOrWhiteSpace(template.Comment))
                            ImGui.TextColored(LootTheme.Muted, "No description.");
                        else
                            ImGui.TextWrapped(template.Comment);
                        // Pressing Edit copies the stored name and comment into the buffers,
                        // replacing any unsaved edit of another template.
                        if (ImGui.Button("Edit"))
                        {
                            editingPartyFinderTemplateId = template.Id;
                            editingPartyFinderTemplateName = template.Name;
                            editingPartyFinderTemplateDescription = template.Comment;
                            LootUi.ResetMeasuredCardHeight("##PartyFinderTemplateList");
                        }
                    }

                    ImGui.TextColored(
                        LootTheme.Muted,
                        GetPartyFinderTemplateSummary(template));
                    // Templates captured with an older capture version show a hint to update them
                    // from the current editor.
                    if (template.NativeCaptureVersion < PartyFinderTemplateService.CurrentCaptureVersion)
                    {
                        ImGui.TextColored(
                            LootTheme.Waiting,
                            "Legacy capture: open Recruit Members and use Update from Current once to store the exact duty and role/class slots.");
                    }
                    if (LootUi.PrimaryButton(
                        "Load into Recruit Editor"))
                    {
                        // Loading passes a callback for later status updates and also sets the
                        // status immediately through the out parameter.
                        plugin.PartyFinderTemplateService.TryApplyAndOpen(
                            template,
                            status => partyFinderTemplateStatus = status,
                            out partyFinderTemplateStatus);
                    }

                    ImGui.SameLine();
                    if (ImGui.Button(
                        "Copy Description"))
                    {
                        ImGui.SetClipboardText(template.Comment);
                        partyFinderTemplateStatus =
                            "Template description copied to the clipboard.";
                    }

                    ImGui.SameLine();
                    // Update from Current captures again under the template's name. The new
                    // capture takes over the old id and the same position in the list.
                    if (ImGui.Button("Update from Current") &&
                        plugin.PartyFinderTemplateService.TryCapture(
                            template.Name,
                            out var replacement,
                            out partyFinderTemplateStatus))
                    {
                        replacement.Id = template.Id;
                        templates[index] = replacement;
                        plugin.Configuration.Save();
                    }

                    ImGui.SameLine();
                    if (ImGui.Button("Duplicate"))
                    {
                        // The clone is inserted right after the original; PopID and break end this
                        // frame's loop because the list has changed.
                        templates.Insert(index + 1, template.Clone());
                        plugin.Configuration.Save();
                        ImGui.PopID();
                        break;
                    }

                    ImGui.SameLine();
                    if (ImGui.Button("Delete"))
                    {
                        // Deleting the template that is in edit mode also ends edit mode. The loop
                        // stops because later indexes have shifted.
                        if (editingPartyFinderTemplateId == template.Id)
                            editingPartyFinderTemplateId = null;
                        templates.RemoveAt(index);
                        plugin.Configuration.Save();
                        ImGui.PopID();
                        break;
                    }

                    ImGui.PopID();
                    // Separators go only between templates, not after the last one.
                    if (index < templates.Count - 1)
                    {
                        ImGui.Spacing();
                        ImGui.Separator();
                        ImGui.Spacing();
                    }
                }
            },
            LootTheme.Need,
            true);
    }

    /// <summary>
    /// Builds a one-line template summary from category, duty, area, slot count, configured slot
    /// rules and optional item level.
    /// </summary>
    private static string GetPartyFinderTemplateSummary(
        PartyFinderTemplate template)
    {
        // The switch matches single values only, so a SelectedCategory that combines several
        // values, or is 0, reads Other.
        var categories = template.SelectedCategory switch
        {
            2 => "Duty Roulette",
            4 => "Dungeons",
            8 => "Guildhests",
            16 => "Trials",
            32 => "Raids",
            64 => "High-end Duty",
            128 => "PvP",
            256 => "Gold Saucer",
            512 => "FATEs",
            1024 => "Treasure Hunt",
            2048 => "The Hunt",
            4096 =>
                "Gathering Forays",
            8192 => "Deep Dungeons",
            16384 =>
                "Field Operations",
            32768 =>
                "Variant & Criterion",
            _ => "Other"
        };
        // A duty id of 0 or below reads as no specific duty.
        var specificDuty = template.SelectedDutyId > 0
            ? $"Duty #{template.SelectedDutyId}"
            : "No specific duty";
        var areaMode = template.LimitRecruitingToWorld
            ? "World only" : "Data Center";
        // Item level is shown only when its requirement is enabled.
        var itemLevel = template.AverageItemLevelEnabled
            ? $" • iLvl {template.AverageItemLevel}" : string.Empty;
        // Counts slot entries with a non-zero flag value as configured role or class rules.
        // Example: flags 0, 5, 0, 3 count as 2.
        var configuredSlots = template.SlotFlags.Count(flag => flag != 0);
        return $"{categories} • {specificDuty} • {areaMode} • " +
            $"{template.NumberOfSlotsInMainParty} slots" +
            $" • {configuredSlots} role/class rules{itemLevel}";
    }

    /// <summary>
    /// Hands the whole page body to the local AI module when it exists; otherwise shows an
    /// unavailable card.
    /// </summary>
    private void DrawLocalAiContent()
    {
        LootUi.DrawPageHeader(
            "Local AI",
            "Run prompts through a local Ollama model and keep responses on your own machine.",
            LootTheme.Need,
            "OLLAMA");

        if (plugin.ChatGptModule != null)
        {
            plugin.ChatGptModule.Draw();
        }
        else
        {
            LootUi.DrawCard("##LocalAiUnavailable", 86, () =>
                LootUi.DrawSectionHeader(
                    "Module unavailable",
                    "The local AI module could not be loaded.",
                    LootTheme.Waiting),
                LootTheme.Waiting,
                true);
        }
    }

    /// <summary>
    /// Switcher integration page. The toggle saves the flag and enables or disables the module
    /// through the plugin; the settings themselves are drawn by the module.
    /// </summary>
    private void DrawLightlessContent()
    {
        LootUi.DrawPageHeader(
            "Lightless switcher",
            "Automatically toggle Lightless for selected duty content types. Newer zone transitions replace pending actions.",
            LootTheme.Greed,
            "INTEGRATION");

        // The flag is a captured local shared with the status card's callback, so when that
        // callback runs during DrawCard a click there also changes the check further down.
        var mareEnabled = plugin.Configuration.EnableMareModule;
        LootUi.DrawCard("##LightlessStatus", 92, () =>
        {
            LootUi.DrawSectionHeader(
                "Integration status",
                mareEnabled
                    ? "Automatic content-type switching is active."
                    : "Lightless automation is disabled.",
                mareEnabled ? LootTheme.Success : LootTheme.Muted);

            if (ImGui.Checkbox("Enable Lightless integration", ref mareEnabled))
            {
                plugin.Configuration.EnableMareModule = mareEnabled;
                plugin.Configuration.Save();
                if (mareEnabled) plugin.EnableMareModule();
                else plugin.DisableMareModule();
            }
        }, mareEnabled ? LootTheme.Success : LootTheme.Muted, true);

        ImGui.Spacing();

        // Settings need both the flag and a module object; otherwise a placeholder card is shown.
        // The settings card height is supplied by the module.
        if (mareEnabled && plugin.MareModule != null)
        {
            LootUi.DrawCard(
                "##LightlessSettings",
                plugin.MareModule.GetSettingsPanelHeight(),
                plugin.MareModule.Draw,
                LootTheme.Greed,
                true);
        }
        else
        {
            LootUi.DrawCard("##LightlessDisabled", 82, () =>
                LootUi.DrawSectionHeader(
                    "No active rules",
                    "Enable the integration to configure content types.",
                    LootTheme.Muted),
                LootTheme.Muted,
                true);
        }
    }

    /// <summary>
    /// Static description of the UI builder and a button that opens it in its own window through
    /// the plugin.
    /// </summary>
    private void DrawUiBuilderContent()
    {
        LootUi.DrawPageHeader(
            "Dalamud UI Builder",
            "Create ImGui layouts visually, test them live and export a ready-to-use Dalamud Window class.",
            LootTheme.Success,
            "VISUAL TOOL");

        LootUi.DrawCard("##UiBuilderFeatures", 248, () =>
        {
            LootUi.DrawSectionHeader(
                "Build windows faster",
                "The Zero Loot template already uses the same cards, colors and status accents as this interface.",
                LootTheme.Success);
            ImGui.BulletText("Add text, buttons, inputs, sliders, dropdowns and layout elements.");
            ImGui.BulletText("Use styled cards, metrics, status rows, progress bars and badges.");
            ImGui.BulletText("Undo, redo, drag-reorder, snap to a grid and auto-align controls.");
            ImGui.BulletText("Preview Standard, Zero Loot and Crimson Neon themes.");
            ImGui.BulletText("Save custom component templates and reuse them across projects.");
            ImGui.BulletText("Import or export project JSON and copy complete or component-level C#.");
        }, LootTheme.Success, true);

        ImGui.Spacing();

        LootUi.DrawCard("##UiBuilderAction", 120, () =>
        {
            LootUi.DrawSectionHeader(
                "Separate workspace",
                "The builder opens in its own resizable window.",
                LootTheme.Gold);
            if (LootUi.GoldButton("Open UI Builder"))
                plugin.OpenUiBuilder();
        }, LootTheme.Gold, true);
    }

    /// <summary>
    /// Static reference of chat commands. Every row is a literal string, so command changes made
    /// elsewhere show up here only if these rows are edited too.
    /// </summary>
    private void DrawCommandsContent()
    {
        LootUi.DrawPageHeader(
            "ZeroTweaks Commands",
            "Every slash command is case-insensitive and also works with /zerotweaks instead of /zt.",
            LootTheme.Gold,
            "COMMAND REFERENCE");

        LootUi.DrawCard("##CommandBasics", 185, () =>
        {
            LootUi.DrawSectionHeader(
                "Basics",
                "Open ZeroTweaks pages and inspect the current state.",
                LootTheme.Gold);
            DrawCommandRow("/zt", "Toggle the main ZeroTweaks window.");
            DrawCommandRow("/zt dashboard", "Open the central dashboard.");
            DrawCommandRow("/zt help", "Print a compact command list in game chat.");
            DrawCommandRow("/zt status", "Print module, PF, loot, DTR and theme status.");
            DrawCommandRow("/zt commands", "Open this complete command reference.");
        }, LootTheme.Gold, true);

        ImGui.Spacing();

        LootUi.DrawCard("##CommandWindows", 260, () =>
        {
            LootUi.DrawSectionHeader(
                "Windows and tools",
                "Open a specific module without navigating through the sidebar.",
                LootTheme.Need);
            DrawCommandRow("/zt loot", "Open Loot Tracker settings.");
            DrawCommandRow("/zt pf", "Open Gil Party Finder. Aliases: gil, partyfinder, party-finder.");
            DrawCommandRow("/zt pf templates", "Open saved Party Finder templates. Aliases: templates, pftemplates, pf-templates.");
            DrawCommandRow("/zt pf search", "Open party-role-aware Party Finder Search. Aliases: search, pfsearch, partyfindersearch.");
            DrawCommandRow("/zt ai", "Open Local AI. Aliases: localai, local-ai.");
            DrawCommandRow("/zt lightless", "Open Lightless integration settings.");
            DrawCommandRow("/zt builder", "Open the UI Builder. Aliases: ui, uibuilder.");
            DrawCommandRow("/zt history", "Open the local loot history.");
            DrawCommandRow("/zt stats", "Open average and highest player-roll statistics.");
            DrawCommandRow("/zt changelog", "Open release notes. Alias: changes.");
        }, LootTheme.Need, true);

        ImGui.Spacing();

        LootUi.DrawCard("##CommandControls", 260, () =>
        {
            LootUi.DrawSectionHeader(
                "Direct controls",
                "Change settings immediately from chat.",
                LootTheme.Success);
            DrawCommandRow("/zt loot on|off", "Enable or disable the Loot Tracker.");
            DrawCommandRow("/zt pf on|off", "Enable or disable the Gil Party Finder scanner.");
            DrawCommandRow("/zt pf clear", "Remove all current PF matches.");
            DrawCommandRow("/zt pf min <amount>", "Set the minimum reward; formats such as 500k, 1.5m and 1000000 are accepted.");
            DrawCommandRow("/zt pf search on|off|clear", "Enable, disable or clear Party Finder Search.");
            DrawCommandRow("/zt dtr on|off", "Show or remove the ZeroTweaks status-bar entry.");
            DrawCommandRow("/zt theme zero|crimson", "Switch directly to the selected interface theme.");
            DrawCommandRow("/zt theme toggle", "Toggle between Zero Loot and Crimson Neon.");
        }, LootTheme.Success, true);

        ImGui.Spacing();
        ImGui.TextColored(
            LootTheme.Muted,
            "Tip: /zt ?, /zt home, /zt statusbar and /zt statistics are also supported aliases.");
    }

    /// <summary>
    /// Draws a command and its description in two columns. The description starts 46% of the
    /// available width after the command, kept between 145 and 250 pixels: width 400 gives 184,
    /// width 700 gives 250, width 250 gives 145.
    /// </summary>
    private static void DrawCommandRow(
        string command,
        string description)
    {
        var commandColumn = ImGui.GetCursorPosX();
        var width = ImGui.GetContentRegionAvail().X;
        var descriptionColumn = Math.Min(
            250f,
            Math.Max(145f, width * 0.46f));
        ImGui.TextColored(LootTheme.Gold, command);
        ImGui.SameLine(commandColumn + descriptionColumn);
        ImGui.TextWrapped(description);
    }

    /// <summary>
    /// Opens a URL through the shell, so the system's default handler chooses the program. A
    /// failure is logged as a warning and not rethrown, so a failed click only produces a log
    /// entry.
    /// </summary>
    private static void OpenBrowser(string url)
    {
        try
        {
            // Disposing the Process object releases only the handle; the program it launched keeps
            // running.
            using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            }
        };
            process.Start();
        }
        catch (Exception ex)
        {
            Plugin.Log.Warning(ex, $"Could not open {url}");
        }
    }

    /// <summary>
    /// Pages of the content pane. Member names appear in the ImGui ids of the sidebar items and the
    /// content child, so renaming a member changes those ids.
    /// </summary>
    private enum TabType
    {
        Dashboard,
        LootTracker,
        PartyFinderGil,
        PartyFinderSearch,
        PartyFinderTemplates,
        LocalAi,
        Lightless,
        UiBuilder,
        Changelog,
        Commands
    }
}
