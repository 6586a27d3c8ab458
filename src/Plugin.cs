/*
 * Entry point of the Dalamud plug-in. It loads and migrates the configuration, builds the windows,
 * creates the modules the configuration switches on, and wires chat commands, UI callbacks,
 * territory changes and a per-frame status-bar refresh. Modules that can be switched at run time
 * live in nullable fields and are created or disposed by the Set…Running methods, which do nothing
 * when a module is already in the wanted state. ApplyModuleFlags calls those methods from the
 * constructor and after an import. Both Party Finder scanners share one full-scan coordinator that
 * lives as long as the plug-in, and Dispose unhooks every callback before disposing the modules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalamud.Game;
using Dalamud.Game.Command;
using Dalamud.Game.Gui.Dtr;
using Dalamud.Game.Text.SeStringHandling;
using Dalamud.Interface.Windowing;
using Dalamud.IoC;
using Dalamud.Plugin;
using Dalamud.Plugin.Services;
using Lumina.Excel.Sheets;
using ZeroTweaks.Modules;
using ZeroTweaks.Windows;

namespace ZeroTweaks;

public sealed class Plugin : IDalamudPlugin
{
    private const string CommandName = "/zt";
    private const string CommandAlias = "/zerotweaks";
    private const string GptCommandName = "/gpt";
    private const string DtrTitle = "ZeroTweaks";

    /// <summary>
    /// Dalamud fills these static properties, and the constructor already uses them, so they are
    /// set before its body runs. Other classes read them through Plugin, as the template service
    /// does with SigScanner and Log.
    /// </summary>
    [PluginService] internal static IDalamudPluginInterface PluginInterface { get; private set; } = null!;
    [PluginService] internal static IPluginLog Log { get; private set; } = null!;
    [PluginService] internal static IFramework Framework { get; private set; } = null!;
    [PluginService] internal static IGameGui GameGui { get; private set; } = null!;
    [PluginService] internal static IDataManager DataManager { get; private set; } = null!;
    [PluginService] internal static ITextureProvider TextureProvider { get; private set; } = null!;
    [PluginService] internal static INotificationManager NotificationManager { get; private set; } = null!;
    [PluginService] internal static IObjectTable ObjectTable { get; private set; } = null!;
    [PluginService] internal static IChatGui ChatGui { get; private set; } = null!;
    [PluginService] internal static IPartyList PartyList { get; private set; } = null!;
    [PluginService] internal static IClientState ClientState { get; private set; } = null!;
    [PluginService] internal static ICondition Condition { get; private set; } = null!;
    [PluginService] internal static IDutyState DutyState { get; private set; } = null!;
    [PluginService] internal static IPartyFinderGui PartyFinderGui { get; private set; } = null!;
    [PluginService] internal static ICommandManager CommandManager { get; private set; } = null!;
    [PluginService] internal static IDtrBar DtrBar { get; private set; } = null!;
    [PluginService] internal static ISigScanner SigScanner { get; private set; } = null!;

    /// <summary>
    /// All six windows are registered with this one system in the constructor, and its Draw is
    /// hooked to the UiBuilder draw event.
    /// </summary>
    private readonly WindowSystem windowSystem = new("ZeroTweaks");
    private readonly MainWindow mainWindow;
    private readonly RollWindow rollWindow;
    private readonly UiBuilderWindow uiBuilderWindow;
    private readonly UiBuilderPreviewWindow uiBuilderPreviewWindow;
    private readonly LootStatisticsWindow lootStatisticsWindow;
    private readonly DtrQuickAccessWindow dtrQuickAccessWindow;
    private readonly PartyFinderFullScanCoordinator partyFinderFullScanCoordinator;
    /// <summary>
    /// This field is null whenever the Loot Tracker is off. ActiveLootDropCount and the reset
    /// callback handed to RollWindow both check it.
    /// </summary>
    private Roll? roll;
    private IDtrBarEntry? dtrBarEntry;

    public Configuration Configuration { get; }
    public PartyFinderGilScanner? PartyFinderGilScanner { get; private set; }
    public PartyFinderSearchScanner? PartyFinderSearchScanner { get; private set; }
    internal PartyFinderTemplateService PartyFinderTemplateService { get; }
    public ChatGPTModule? ChatGptModule { get; private set; }
    public Mare? MareModule { get; private set; }

    /// <summary>
    /// While the tracker is off this reports 0 without asking the roll window.
    /// </summary>
    public int ActiveLootDropCount => roll == null ? 0 : rollWindow.ActiveLootDropCount;

    /// <summary>
    /// Counts the true entries among five values: four configuration flags and whether the Local AI
    /// module loaded, which has no flag here. With loot and search on, the AI loaded and the other
    /// two off, the count is 3.
    /// </summary>
    public int EnabledModuleCount =>
        new[]
        {
            Configuration.EnableLootRollTracker,
            Configuration.EnablePartyFinderGilScanner,
            Configuration.EnablePartyFinderSearch,
            ChatGptModule != null,
            Configuration.EnableMareModule,
        }.Count(enabled => enabled);

    public Plugin()
    {
        // If GetPluginConfig returns null or an object of another type, a fresh default
        // Configuration is used instead.
        Configuration = PluginInterface.GetPluginConfig() as Configuration ?? new Configuration();
        // An older file is backed up before Migrate changes it, as the changelog promises.
        if (Configuration.Version < new Configuration().Version)
            ConfigurationTransferService.TryBackup(Configuration, "before-migration", out _);
        // Migrate reports whether it changed anything. The changed variable also collects the
        // debug-log reset below, so the file is saved at most once.
        var changed = Configuration.Migrate();
        // The PF Search debug log lasts one session (MainWindow's debug card says so).
        if (Configuration.PartyFinderSearchDebugLogging)
        {
            Configuration.PartyFinderSearchDebugLogging = false;
            changed = true;
        }
        if (changed) Configuration.Save();
        // The theme is applied before any window exists, so the first draw already uses it.
        LootTheme.Apply(Configuration.VisualTheme);

        mainWindow = new MainWindow(this);
        // The reset callback goes through roll?, so resetting rolls does nothing while the tracker
        // is off.
        rollWindow = new RollWindow(Configuration, () => roll?.ResetRolls(), OpenLootStatistics);
        uiBuilderWindow = new UiBuilderWindow(this);
        // The preview window is built from the builder window and then attached back to it, so
        // each holds the other. This is why the two steps must run in this order.
        uiBuilderPreviewWindow = new UiBuilderPreviewWindow(uiBuilderWindow);
        uiBuilderWindow.AttachPreviewWindow(uiBuilderPreviewWindow);
        // The statistics window takes the roll window, so the roll window must be built first.
        lootStatisticsWindow = new LootStatisticsWindow(rollWindow);
        dtrQuickAccessWindow = new DtrQuickAccessWindow(this);
        windowSystem.AddWindow(mainWindow);
        windowSystem.AddWindow(rollWindow);
        windowSystem.AddWindow(uiBuilderWindow);
        windowSystem.AddWindow(uiBuilderPreviewWindow);
        windowSystem.AddWindow(lootStatisticsWindow);
        windowSystem.AddWindow(dtrQuickAccessWindow);

        // This single coordinator is passed to both scanners, so it must exist before
        // ApplyModuleFlags can start either one.
        partyFinderFullScanCoordinator = new PartyFinderFullScanCoordinator(PartyFinderGui, Framework);
        PartyFinderTemplateService = new PartyFinderTemplateService();
        // If the Local AI module fails to construct, the error is logged and the field stays null
        // rather than stopping the plug-in. /gpt, the status line and EnabledModuleCount all treat
        // null as off.
        try
        {
            ChatGptModule = new ChatGPTModule(ChatGui, Configuration);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Could not load the Local AI module.");
        }
        // This runs only after the windows, the coordinator and the AI module exist, because the
        // modules it may create take rollWindow and the coordinator.
        ApplyModuleFlags();

        var help = new CommandInfo(OnCommand) { HelpMessage = "Open ZeroTweaks. /zt help lists every command." };
        CommandManager.AddHandler(CommandName, help);
        // The alias shares the handler and help text but is hidden from the help list, so only /zt
        // is listed there.
        CommandManager.AddHandler(CommandAlias, new CommandInfo(OnCommand) { HelpMessage = help.HelpMessage, ShowInHelp = false });
        CommandManager.AddHandler(GptCommandName, new CommandInfo(OnGptCommand) { HelpMessage = "Send a prompt to the local AI." });

        // Callbacks are hooked last, after every field they touch is set, so no draw, frame update
        // or territory change sees a half-built plug-in.
        PluginInterface.UiBuilder.Draw += windowSystem.Draw;
        PluginInterface.UiBuilder.OpenMainUi += mainWindow.OpenDashboard;
        PluginInterface.UiBuilder.OpenConfigUi += mainWindow.OpenDashboard;
        ClientState.TerritoryChanged += OnTerritoryChanged;
        Framework.Update += OnFrameworkUpdate;
    }

    /// <summary>
    /// Creates or disposes each flag-driven module and the status-bar entry to match the
    /// configuration, at start and after an import.
    /// </summary>
    private void ApplyModuleFlags()
    {
        SetLootTrackerRunning(Configuration.EnableLootRollTracker);
        SetPartyFinderRunning(Configuration.EnablePartyFinderGilScanner);
        SetPartyFinderSearchRunning(Configuration.EnablePartyFinderSearch);
        // EnableMareModule uses ??= and DisableMareModule only clears the field when it is null,
        // so repeated calls leave Mare as it is when its flag has not changed.
        if (Configuration.EnableMareModule) EnableMareModule();
        else DisableMareModule();
        SetDtrBarEntryEnabled(Configuration.ShowDtrBarEntry);
    }

    /// <summary>
    /// When TryImport refuses the JSON, this returns false with TryImport's status before anything
    /// is applied.
    /// </summary>
    public bool TryImportConfiguration(string json, out string status)
    {
        if (!ConfigurationTransferService.TryImport(json, Configuration, out status)) return false;
        LootTheme.Apply(Configuration.VisualTheme);
        ChatGptModule?.ReloadConfiguration();
        // Mare copies its rules when it starts, so it is restarted to read the imported ones, and
        // is then told the territory the player is in.
        DisableMareModule();
        ApplyModuleFlags();
        // OnTerritoryChanged returns at once when Mare stayed off, so this only matters for a
        // restarted module.
        OnTerritoryChanged(ClientState.TerritoryType);
        // The search scanner rereads its settings, whether it kept running or was just created.
        // The gil scanner and the loot tracker are not restarted here.
        PartyFinderSearchScanner?.RefreshConfiguration();
        return true;
    }

    /// <summary>
    /// Each public setter saves the flag first and then starts or stops the module, so the saved
    /// file matches even when the module was already in that state.
    /// </summary>
    public void SetLootTrackerEnabled(bool enabled)
    {
        Configuration.EnableLootRollTracker = enabled;
        Configuration.Save();
        SetLootTrackerRunning(enabled);
    }

    public void SetPartyFinderEnabled(bool enabled)
    {
        Configuration.EnablePartyFinderGilScanner = enabled;
        Configuration.Save();
        SetPartyFinderRunning(enabled);
    }

    public void SetPartyFinderSearchEnabled(bool enabled)
    {
        Configuration.EnablePartyFinderSearch = enabled;
        Configuration.Save();
        SetPartyFinderSearchRunning(enabled);
    }

    private void SetLootTrackerRunning(bool enabled)
    {
        // A Roll is created or disposed only on a real change, so enabling a running tracker or
        // disabling a stopped one does nothing.
        if (enabled && roll == null)
        {
            roll = new Roll(ChatGui, PartyList, rollWindow, ClientState, Condition, Framework, DataManager,
                DutyState, Configuration);
        }
        else if (!enabled && roll != null)
        {
            // Disposing the Roll and clearing the field means the next enable builds a fresh Roll
            // rather than reusing this one.
            roll.Dispose();
            roll = null;
        }
    }

    private void SetPartyFinderRunning(bool enabled)
    {
        if (enabled && PartyFinderGilScanner == null)
        {
            // The gil scanner gets the shared coordinator. Plugin disposes the coordinator itself,
            // in Dispose, after both scanners.
            PartyFinderGilScanner = new PartyFinderGilScanner(PartyFinderGui, Framework, ChatGui,
                NotificationManager, Configuration, partyFinderFullScanCoordinator);
        }
        else if (!enabled && PartyFinderGilScanner != null)
        {
            PartyFinderGilScanner.Dispose();
            PartyFinderGilScanner = null;
        }
    }

    private void SetPartyFinderSearchRunning(bool enabled)
    {
        if (enabled && PartyFinderSearchScanner == null)
        {
            PartyFinderSearchScanner = new PartyFinderSearchScanner(PartyFinderGui, PartyList, Framework, ChatGui,
                NotificationManager, Configuration, partyFinderFullScanCoordinator);
        }
        else if (!enabled && PartyFinderSearchScanner != null)
        {
            PartyFinderSearchScanner.Dispose();
            PartyFinderSearchScanner = null;
        }
    }

    /// <summary>
    /// ??= keeps an existing module, so enabling twice creates only one.
    /// </summary>
    public void EnableMareModule() => MareModule ??= new Mare(DataManager, Framework, Configuration);

    public void DisableMareModule()
    {
        MareModule?.Dispose();
        MareModule = null;
    }

    public void CollapseCompletedLootDrops() => rollWindow.QueueCompletedDropsForCollapse();

    public void OpenLootLiveWindow()
    {
        rollWindow.ShowLiveData();
        rollWindow.IsOpen = true;
    }

    public void OpenLootHistory() => rollWindow.ShowHistoryData();

    public void OpenLootRollDemo() => rollWindow.ShowDemoData();

    public void OpenLootStatistics() => lootStatisticsWindow.IsOpen = true;

    public void OpenPartyFinderTemplates() => mainWindow.OpenPartyFinderTemplates();

    public void OpenPartyFinderSearch() => mainWindow.OpenPartyFinderSearch();

    public void OpenUiBuilder() => uiBuilderWindow.IsOpen = true;

    public void OpenMainWindow() => mainWindow.IsOpen = true;

    public void SetDtrBarEntryEnabled(bool enabled)
    {
        if (enabled && dtrBarEntry == null)
        {
            // DtrBar.Get registers the entry under the title. The click handler is set and the
            // text filled at once, so the entry is not blank until the next frame update.
            dtrBarEntry = DtrBar.Get(DtrTitle);
            dtrBarEntry.OnClick = OnDtrClick;
            RefreshDtrBarEntry();
        }
        else if (!enabled && dtrBarEntry != null)
        {
            // Remove takes the entry off the bar, and clearing the field lets a later enable
            // register it again.
            dtrBarEntry.Remove();
            dtrBarEntry = null;
        }
    }

    public void RefreshDtrBarEntry()
    {
        // This runs on every frame through OnFrameworkUpdate and returns at once while the entry
        // is off.
        if (dtrBarEntry == null) return;
        // The gil count is computed here and passed in, so GetDtrPreviewText can reuse the same
        // part builder with its own count.
        var gilMatches = PartyFinderGilScanner?.GetMatches().Count ?? 0;
        var builder = new SeStringBuilder();
        // Green (45) marks a value worth a look, grey (4) an idle one.
        foreach (var (text, active) in GetDtrParts(gilMatches))
        {
            if (Configuration.DtrUseStatusColors) builder.AddUiForeground(active ? (ushort)45 : (ushort)4);
            builder.AddText(text);
            if (Configuration.DtrUseStatusColors) builder.AddUiForegroundOff();
            // Each part is followed by a space, so the built text ends with one trailing space.
            builder.AddText(" ");
        }
        dtrBarEntry.Text = builder.Build();
        dtrBarEntry.Tooltip = "ZeroTweaks: click to open, right-click for quick access.";
    }

    /// <summary>
    /// Returns an uncoloured preview of the same parts, joined by single spaces. With the label and
    /// PF shown and 2 gil matches, it returns "ZT PF 2".
    /// </summary>
    public string GetDtrPreviewText() =>
        string.Join(" ", GetDtrParts(PartyFinderGilScanner?.GetMatches().Count ?? 0).Select(part => part.Text));

    /// <summary>
    /// The parts are built in a fixed order: label, gil PF, search, loot, modules. Each value part
    /// is marked active when its count is above 0, so 0 search matches gives ("Search 0", false),
    /// drawn grey when status colours are on.
    /// </summary>
    private (string Text, bool Active)[] GetDtrParts(int gilMatches)
    {
        var searchMatches = PartyFinderSearchScanner?.GetMatches().Count ?? 0;
        var activeLoot = ActiveLootDropCount;
        var modules = EnabledModuleCount;
        var parts = new List<(string, bool)>();
        if (Configuration.DtrShowLabel) parts.Add(("ZT", true));
        if (Configuration.DtrShowPartyFinderMatches) parts.Add(($"PF {gilMatches}", gilMatches > 0));
        if (Configuration.DtrShowPartyFinderSearchMatches) parts.Add(($"Search {searchMatches}", searchMatches > 0));
        if (Configuration.DtrShowActiveLoot) parts.Add(($"Loot {activeLoot}", activeLoot > 0));
        if (Configuration.DtrShowEnabledModules) parts.Add(($"Modules {modules}", modules > 0));
        // With every value hidden the entry still needs something to click.
        if (parts.Count == 0) parts.Add(("ZT", true));
        return parts.ToArray();
    }

    private void OnDtrClick(DtrInteractionEvent interaction)
    {
        // A right click never falls through to the left-click action, and with the quick-menu
        // option off it does nothing.
        if (interaction.ClickType == MouseClickType.Right)
        {
            if (Configuration.DtrRightClickQuickMenu) dtrQuickAccessWindow.Toggle();
            return;
        }

        // Any value that is not matched below opens the dashboard.
        switch (Configuration.DtrClickAction)
        {
            case DtrClickAction.LootTracker: mainWindow.OpenLootTracker(); break;
            case DtrClickAction.PartyFinder: mainWindow.OpenPartyFinder(); break;
            case DtrClickAction.PartyFinderTemplates: OpenPartyFinderTemplates(); break;
            case DtrClickAction.History: OpenLootHistory(); break;
            case DtrClickAction.UiBuilder: OpenUiBuilder(); break;
            case DtrClickAction.LootLiveWindow: OpenLootLiveWindow(); break;
            case DtrClickAction.PartyFinderSearch: OpenPartyFinderSearch(); break;
            default: mainWindow.OpenDashboard(); break;
        }
    }

    /// <summary>
    /// The status-bar text is rebuilt on every frame, so count changes show up by the next frame.
    /// </summary>
    private void OnFrameworkUpdate(IFramework framework) => RefreshDtrBarEntry();

    private void OnTerritoryChanged(ushort territoryId)
    {
        // Only Mare reacts to territory changes, so with it off nothing is looked up.
        if (MareModule == null) return;
        // Outside a duty the territory has no ContentFinderCondition row, which Mare reads as default.
        var condition = DataManager.GetExcelSheet<TerritoryType>().TryGetRow(territoryId, out var territory) &&
                        territory.ContentFinderCondition.RowId != 0
            ? territory.ContentFinderCondition.Value
            : default;
        MareModule.CheckCurrentContentType(condition);
    }

    private void OnGptCommand(string command, string args)
    {
        if (ChatGptModule == null)
        {
            ChatGui.PrintError("[ZeroTweaks] The Local AI module is not available.");
            return;
        }
        ChatGptModule.GPTCommand(command, args);
    }

    private void OnCommand(string command, string args)
    {
        // The parser turns the argument text into an action plus optional Theme, Enabled and
        // Number values, and each case below reads only the one it needs.
        var request = ZeroTweaksCommandParser.Parse(args);
        switch (request.Action)
        {
            case ZeroTweaksCommandAction.ToggleMain: mainWindow.Toggle(); break;
            case ZeroTweaksCommandAction.OpenDashboard: mainWindow.OpenDashboard(); break;
            case ZeroTweaksCommandAction.OpenLoot: mainWindow.OpenLootTracker(); break;
            case ZeroTweaksCommandAction.OpenPartyFinder: mainWindow.OpenPartyFinder(); break;
            case ZeroTweaksCommandAction.OpenPartyFinderTemplates: OpenPartyFinderTemplates(); break;
            case ZeroTweaksCommandAction.OpenPartyFinderSearch: OpenPartyFinderSearch(); break;
            case ZeroTweaksCommandAction.OpenLocalAi: mainWindow.OpenLocalAi(); break;
            case ZeroTweaksCommandAction.OpenLightless: mainWindow.OpenLightless(); break;
            case ZeroTweaksCommandAction.OpenBuilder: OpenUiBuilder(); break;
            case ZeroTweaksCommandAction.OpenHistory: OpenLootHistory(); break;
            case ZeroTweaksCommandAction.OpenStatistics: OpenLootStatistics(); break;
            case ZeroTweaksCommandAction.OpenChangelog: mainWindow.OpenChangelog(); break;
            case ZeroTweaksCommandAction.OpenCommands: mainWindow.OpenCommands(); break;
            case ZeroTweaksCommandAction.SetTheme:
                // Without an explicit theme the command toggles. ZeroLoot becomes CrimsonNeon, and
                // any other theme, CrimsonNeon included, becomes ZeroLoot.
                Configuration.VisualTheme = request.Theme ??
                    (Configuration.VisualTheme == ZeroTweaksVisualTheme.ZeroLoot
                        ? ZeroTweaksVisualTheme.CrimsonNeon
                        : ZeroTweaksVisualTheme.ZeroLoot);
                Configuration.Save();
                LootTheme.Apply(Configuration.VisualTheme);
                ChatGui.Print($"[ZeroTweaks] Theme: {LootTheme.GetDisplayName(Configuration.VisualTheme)}.");
                break;
            case ZeroTweaksCommandAction.SetLootEnabled:
                // A missing Enabled value counts as off, since only true switches the module on.
                SetLootTrackerEnabled(request.Enabled == true);
                // The printed state is read back from the configuration after the change, not
                // taken from the request.
                PrintSwitch("Loot Tracker", Configuration.EnableLootRollTracker);
                break;
            case ZeroTweaksCommandAction.SetPartyFinderEnabled:
                SetPartyFinderEnabled(request.Enabled == true);
                PrintSwitch("Gil Party Finder scanner", Configuration.EnablePartyFinderGilScanner);
                break;
            case ZeroTweaksCommandAction.SetPartyFinderSearchEnabled:
                SetPartyFinderSearchEnabled(request.Enabled == true);
                PrintSwitch("Party Finder Search", Configuration.EnablePartyFinderSearch);
                break;
            case ZeroTweaksCommandAction.SetDtrEnabled:
                Configuration.ShowDtrBarEntry = request.Enabled == true;
                Configuration.Save();
                SetDtrBarEntryEnabled(Configuration.ShowDtrBarEntry);
                PrintSwitch("Status-bar entry", Configuration.ShowDtrBarEntry);
                break;
            case ZeroTweaksCommandAction.ClearPartyFinder:
                // With the scanner off the clear call is skipped, but the cleared message is still
                // printed.
                PartyFinderGilScanner?.Clear();
                ChatGui.Print("[ZeroTweaks] Gil Party Finder matches cleared.");
                break;
            case ZeroTweaksCommandAction.ClearPartyFinderSearch:
                PartyFinderSearchScanner?.Clear();
                ChatGui.Print("[ZeroTweaks] Party Finder Search matches cleared.");
                break;
            case ZeroTweaksCommandAction.SetPartyFinderMinimum:
                // A missing number sets the minimum to 0. N0 formats it with group separators, so
                // 1500000 prints as 1,500,000 in an English culture.
                Configuration.PartyFinderGilMinimumReward = request.Number ?? 0;
                Configuration.Save();
                ChatGui.Print($"[ZeroTweaks] Minimum Party Finder reward: {Configuration.PartyFinderGilMinimumReward:N0} Gil.");
                break;
            case ZeroTweaksCommandAction.ShowStatus: PrintStatus(); break;
            case ZeroTweaksCommandAction.ShowHelp: PrintHelp(); break;
            default:
                // The arguments are trimmed so stray spaces stay out of the quoted text.
                ChatGui.PrintError($"[ZeroTweaks] Unknown command \"{args.Trim()}\". Type /zt help for the list.");
                break;
        }
    }

    private void PrintSwitch(string name, bool enabled) =>
        ChatGui.Print($"[ZeroTweaks] {name} {(enabled ? "enabled" : "disabled")}.");

    private void PrintHelp()
    {
        ChatGui.Print("[ZeroTweaks] /zt: toggle the main window. /zt dashboard | help | status | commands");
        ChatGui.Print("/zt loot | pf | pf templates | pf search | ai | lightless | builder | history | stats | changelog");
        ChatGui.Print("/zt loot on|off, /zt pf on|off|clear, /zt pf min <amount>, /zt pf search on|off|clear");
        ChatGui.Print("/zt dtr on|off, /zt theme zero|crimson|toggle. /zerotweaks works the same.");
    }

    private void PrintStatus()
    {
        static string OnOff(bool enabled) => enabled ? "on" : "off";
        ChatGui.Print(
            $"[ZeroTweaks] Loot Tracker {OnOff(Configuration.EnableLootRollTracker)} ({ActiveLootDropCount} active), " +
            $"Gil PF {OnOff(Configuration.EnablePartyFinderGilScanner)} ({PartyFinderGilScanner?.GetMatches().Count ?? 0} matches, " +
            $"min {Configuration.PartyFinderGilMinimumReward:N0}), " +
            $"PF Search {OnOff(Configuration.EnablePartyFinderSearch)} ({PartyFinderSearchScanner?.GetMatches().Count ?? 0} matches), " +
            $"Local AI {OnOff(ChatGptModule != null)}, Lightless {OnOff(Configuration.EnableMareModule)}, " +
            $"DTR {OnOff(Configuration.ShowDtrBarEntry)}, theme {LootTheme.GetDisplayName(Configuration.VisualTheme)}.");
    }

    public void Dispose()
    {
        // Frame, territory and draw callbacks are removed first, so none of them runs against a
        // module that is about to be disposed.
        Framework.Update -= OnFrameworkUpdate;
        ClientState.TerritoryChanged -= OnTerritoryChanged;
        PluginInterface.UiBuilder.Draw -= windowSystem.Draw;
        PluginInterface.UiBuilder.OpenMainUi -= mainWindow.OpenDashboard;
        PluginInterface.UiBuilder.OpenConfigUi -= mainWindow.OpenDashboard;
        CommandManager.RemoveHandler(CommandName);
        CommandManager.RemoveHandler(CommandAlias);
        CommandManager.RemoveHandler(GptCommandName);
        // Removes the status-bar entry through the same path as switching it off.
        SetDtrBarEntryEnabled(false);

        roll?.Dispose();
        PartyFinderGilScanner?.Dispose();
        PartyFinderSearchScanner?.Dispose();
        // The shared coordinator is disposed only after both scanners that use it.
        partyFinderFullScanCoordinator.Dispose();
        PartyFinderTemplateService.Dispose();
        ChatGptModule?.Dispose();
        MareModule?.Dispose();

        // Windows are unregistered before mainWindow is disposed, and mainWindow is the only
        // window disposed here.
        windowSystem.RemoveAllWindows();
        mainWindow.Dispose();
    }
}
