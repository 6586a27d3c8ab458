/*
 * Shows a small window of six equal-width buttons. Each click runs one of the plugin's open
 * methods, then sets IsOpen to false so the window closes. PreDraw and PostDraw push and pop the
 * shared loot window style around each draw.
 */
using System.Numerics;
using Dalamud.Bindings.ImGui;
using Dalamud.Interface.Windowing;

namespace ZeroTweaks.Windows;

/// <summary>
/// Opened by a right click on the status-bar entry: the dashboard's quick actions and the main
/// window. Each action closes the menu.
/// </summary>
public sealed class DtrQuickAccessWindow : Window
{
    private readonly Plugin plugin;

    public DtrQuickAccessWindow(Plugin plugin)
        : base("ZeroTweaks Quick Access###ZeroTweaksDtrQuickAccess")
    {
        this.plugin = plugin;
    }

    public override void PreDraw() => LootUi.PushWindowStyle();

    public override void PostDraw() => LootUi.PopWindowStyle();

    public override void Draw()
    {
        var actions = new (string Label, Action Open)[]
        {
            ("Open ZeroTweaks", plugin.OpenMainWindow),
            ("Loot Live Window", plugin.OpenLootLiveWindow),
            ("PF Templates", plugin.OpenPartyFinderTemplates),
            ("Open History", plugin.OpenLootHistory),
            ("Party Finder Search", plugin.OpenPartyFinderSearch),
            ("Open UI Builder", plugin.OpenUiBuilder),
        };
        foreach (var (label, open) in actions)
        {
            // ImGui hides the "##Quick" suffix but keeps it in the button ID. Width 220 with
            // height 0 gives equal-width buttons of default height.
            if (!ImGui.Button($"{label}##Quick", new Vector2(220f, 0f))) continue;
            open();
            IsOpen = false;
        }
    }
}
