/*
 * Shows a per-player roll table. Each frame it snapshots the roll window's history, runs
 * LootHistoryAnalytics.Calculate over it and draws one seven-cell row per player. The header line
 * always shows the player count.
 */
using System.Numerics;
using Dalamud.Bindings.ImGui;
using Dalamud.Interface.Windowing;
using ZeroTweaks.Modules;

namespace ZeroTweaks.Windows;

/// <summary>
/// Average and highest rolls and wins per player, calculated over the stored loot history.
/// </summary>
public sealed class LootStatisticsWindow : Window
{
    private readonly RollWindow rollWindow;

    public LootStatisticsWindow(RollWindow rollWindow)
        : base("Player Statistics###ZeroTweaksLootStatistics")
    {
        this.rollWindow = rollWindow;
        Size = new Vector2(720f, 420f);
        // FirstUseEver applies the 720x420 size only when the window has no saved size, so a size
        // the user picks is kept.
        SizeCondition = ImGuiCond.FirstUseEver;
    }

    public override void PreDraw() => LootUi.PushWindowStyle();

    public override void PostDraw() => LootUi.PopWindowStyle();

    public override void Draw()
    {
        var statistics = LootHistoryAnalytics.Calculate(rollWindow.GetHistorySnapshot());
        LootUi.DrawSectionHeader("Player statistics", $"{statistics.Count} players in the loot history.");
        // With zero players, BeginTable is never called, and the early return also skips EndTable,
        // so the pair stays matched.
        if (statistics.Count == 0 || !ImGui.BeginTable("##LootStatistics", 7, ImGuiTableFlags.SizingStretchSame))
            return;

        // This array names the columns and fills the header row, so its seven entries must match
        // the column count given to BeginTable.
        var headers = new[] { "Player", "Rolls", "Average", "Highest", "Need avg", "Greed avg", "Wins" };
        foreach (var header in headers)
            ImGui.TableSetupColumn(header, ImGuiTableColumnFlags.WidthStretch, 0);
        foreach (var header in headers)
        {
            ImGui.TableNextColumn();
            ImGui.TextColored(LootTheme.Muted, header);
        }
        // Each row calls TableNextColumn before each of its seven cells; one call too many or too
        // few shifts every later row.
        foreach (var player in statistics)
        {
            ImGui.TableNextColumn();
            ImGui.TextColored(LootTheme.Gold, player.PlayerName);
            ImGui.TableNextColumn();
            ImGui.Text(player.RollCount.ToString());
            ImGui.TableNextColumn();
            ImGui.Text(player.AverageRoll.ToString("0.0"));
            ImGui.TableNextColumn();
            ImGui.Text(player.HighestRoll.ToString());
            ImGui.TableNextColumn();
            // Shows the average to one decimal, then the count and the highest roll, for example
            // "45.5 (2, max 71)".
            ImGui.TextColored(LootTheme.Need, $"{player.NeedAverage:0.0} ({player.NeedCount}, max {player.NeedHighest})");
            ImGui.TableNextColumn();
            ImGui.TextColored(LootTheme.Greed, $"{player.GreedAverage:0.0} ({player.GreedCount}, max {player.GreedHighest})");
            ImGui.TableNextColumn();
            ImGui.TextColored(LootTheme.Success, player.Wins.ToString());
        }
        ImGui.EndTable();
    }
}
