/*
 * Turns stored duty loot histories into per-player roll statistics. Positive rolls from every drop
 * are grouped by player name ignoring case, wins are counted separately from each drop's winner,
 * and the two are joined per player and ranked by average roll, then highest roll, then name.
 */
namespace ZeroTweaks.Modules;

public static class LootHistoryAnalytics
{
    public static IReadOnlyList<LootPlayerStatistics> Calculate(IEnumerable<DutyLootHistory> duties)
    {
        // Materialized because the drops are enumerated twice, once for rolls and once for wins.
        var drops = duties.SelectMany(duty => duty.Drops).ToArray();
        // Rolls of zero or less are left out of every count and average.
        var rollGroups = drops
            .SelectMany(drop => drop.Rolls)
            .Where(roll => roll.RollValue > 0)
            .GroupBy(roll => roll.PlayerName, StringComparer.OrdinalIgnoreCase);
        // Wins come from WinnerName alone, so a player with no positive roll gets no row even if
        // they won drops.
        var wins = drops
            .Where(drop => !string.IsNullOrWhiteSpace(drop.WinnerName))
            .GroupBy(drop => drop.WinnerName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase);

        return rollGroups
            .Select(group =>
            {
                var rolls = group.ToArray();
                var needRolls = rolls.Where(roll => roll.RollType.Equals("Need", StringComparison.OrdinalIgnoreCase)).ToArray();
                var greedRolls = rolls.Where(roll => roll.RollType.Equals("Greed", StringComparison.OrdinalIgnoreCase)).ToArray();
                // GroupBy groups are never empty, so the overall Average and Max cannot throw.
                // Empty Need or Greed subsets fall back to 0, and other roll types count only
                // toward the total. Example: Need 60 and Greed 80 give average 70, highest 80 and
                // need average 60.
                return new LootPlayerStatistics(
                    group.First().PlayerName,
                    rolls.Length,
                    rolls.Average(roll => roll.RollValue),
                    rolls.Max(roll => roll.RollValue),
                    needRolls.Length,
                    needRolls.Length == 0 ? 0 : needRolls.Average(roll => roll.RollValue),
                    needRolls.Length == 0 ? 0 : needRolls.Max(roll => roll.RollValue),
                    greedRolls.Length,
                    greedRolls.Length == 0 ? 0 : greedRolls.Average(roll => roll.RollValue),
                    greedRolls.Length == 0 ? 0 : greedRolls.Max(roll => roll.RollValue),
                    wins.GetValueOrDefault(group.Key));
            })
            .OrderByDescending(statistics => statistics.AverageRoll)
            .ThenByDescending(statistics => statistics.HighestRoll)
            .ThenBy(statistics => statistics.PlayerName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }
}
