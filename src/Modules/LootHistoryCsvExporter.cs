/*
 * Writes duty loot history as CSV with one row per roll, or one row with empty roll columns for a
 * drop nobody rolled on. Export builds the text through BuildCsv, saves it in an exports folder
 * under the config directory and returns the file path.
 */
using System.Globalization;

namespace ZeroTweaks.Modules;

public static class LootHistoryCsvExporter
{
    public static string Export(IEnumerable<DutyLootHistory> duties, string configDirectory)
    {
        var exportDirectory = Path.Combine(configDirectory, "exports");
        Directory.CreateDirectory(exportDirectory);
        // The name is stamped with local time to the second, so two exports in the same second
        // share a name and the later one overwrites the earlier.
        var path = Path.Combine(exportDirectory, $"loot-history-{DateTime.Now:yyyyMMdd-HHmmss}.csv");
        // The true argument makes the encoding write a UTF-8 byte order mark at the start of the
        // file.
        File.WriteAllText(path, BuildCsv(duties), new System.Text.UTF8Encoding(true));
        return path;
    }

    public static string BuildCsv(IEnumerable<DutyLootHistory> duties)
    {
        var builder = new System.Text.StringBuilder();
        builder.AppendLine("Duty,SessionStart,Item,Winner,Resolution,ResolvedAt,ResolutionSeconds,Player,RollType,RollValue,IsWinner,PassSource");

        foreach (var duty in duties.OrderBy(duty => duty.StartedAt))
        {
            // Drops without a ResolvedAt are placed by CompletedAt, and the same fallback fills
            // the ResolvedAt column.
            foreach (var drop in duty.Drops.OrderBy(drop => drop.ResolvedAt ?? drop.CompletedAt))
            {
                if (drop.Rolls.Count == 0)
                {
                    AppendRow(builder, duty, drop, null);
                    continue;
                }

                foreach (var roll in drop.Rolls)
                {
                    AppendRow(builder, duty, drop, roll);
                }
            }
        }

        return builder.ToString();
    }

    private static void AppendRow(System.Text.StringBuilder builder, DutyLootHistory duty, HistoricalLootDrop drop, HistoricalRollEntry? roll)
    {
        // Timestamps use the round-trip O format and numbers use the invariant culture, so output
        // does not vary with locale. ResolutionSeconds keeps up to three decimals, so 12.34567
        // becomes 12.346. IsWinner compares names ignoring case.
        string[] values =
        [
            duty.DutyName,
            duty.StartedAt.ToString("O", CultureInfo.InvariantCulture),
            drop.ItemName,
            drop.WinnerName,
            drop.Resolution.ToString(),
            (drop.ResolvedAt ?? drop.CompletedAt).ToString("O", CultureInfo.InvariantCulture),
            drop.ResolutionSeconds?.ToString("0.###", CultureInfo.InvariantCulture) ?? string.Empty,
            roll?.PlayerName ?? string.Empty,
            roll?.RollType ?? string.Empty,
            roll?.RollValue.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            roll is null ? string.Empty : roll.PlayerName.Equals(drop.WinnerName, StringComparison.OrdinalIgnoreCase) ? "true" : "false",
            roll?.PassSource.ToString() ?? string.Empty
        ];

        builder.AppendLine(string.Join(",", values.Select(Escape)));
    }

    /// <summary>
    /// Every field is quoted and inner quotes are doubled, so commas and quotes stay inside one
    /// field: a "b" becomes "a ""b""", and null becomes an empty quoted field.
    /// </summary>
    private static string Escape(string value) => "\"" + (value ?? string.Empty).Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
}
