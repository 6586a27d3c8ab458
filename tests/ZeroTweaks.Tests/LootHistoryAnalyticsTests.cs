using ZeroTweaks.Modules;

namespace ZeroTweaks.Tests;

/// <summary>The per-player roll statistics shown in the Statistics window.</summary>
public class LootHistoryAnalyticsTests
{
    private static HistoricalLootDrop Drop(string winner, params (string Player, string Type, int Value)[] rolls) => new()
    {
        WinnerName = winner,
        Rolls = rolls.Select(roll => new HistoricalRollEntry { PlayerName = roll.Player, RollType = roll.Type, RollValue = roll.Value }).ToList(),
    };

    [Fact]
    public void Averages_highs_and_wins_are_counted_per_player()
    {
        var firstRun = new DutyLootHistory
        {
            Drops =
            [
                Drop("Alice Example", ("Alice Example", "Need", 80), ("Bob Example", "Greed", 90), ("Carol Example", "Pass", -1)),
                Drop("ALICE EXAMPLE", ("alice example", "Greed", 40), ("Bob Example", "Pass", 0)),
            ],
        };
        var secondRun = new DutyLootHistory
        {
            Drops =
            [
                Drop("Carol Example", ("Alice Example", "Need", 60), ("Dave Example", "Need", 60)),
                Drop("", ("Dave Example", "Greed", 60)),
            ],
        };

        var statistics = LootHistoryAnalytics.Calculate([firstRun, secondRun]);

        // Bob has the best average; Alice and Dave tie at 60 and Alice's 80 puts her first.
        // Carol never rolled above zero, so her win gives her no row.
        Assert.Equal(new[] { "Bob Example", "Alice Example", "Dave Example" }, statistics.Select(player => player.PlayerName));
        var alice = statistics[1];
        Assert.Equal(
            new LootPlayerStatistics("Alice Example", 3, 60, 80, 2, 70, 80, 1, 40, 40, 2),
            alice);
        Assert.Equal(
            new LootPlayerStatistics("Bob Example", 1, 90, 90, 0, 0, 0, 1, 90, 90, 0),
            statistics[0]);
        Assert.Equal(0, statistics[2].Wins);
    }
}
