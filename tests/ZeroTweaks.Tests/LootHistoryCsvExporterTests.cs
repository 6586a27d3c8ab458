/*
 * Checks LootHistoryCsvExporter. BuildCsv writes a header and one row per roll, with every field
 * quoted and inner quotes doubled. Rows are ordered by run start, then by resolve time, and a drop
 * with no rolls still gets one row with empty roll fields. Export writes the CSV as UTF-8 with a
 * byte order mark into an exports folder under the given directory and returns the path.
 */
using System.Text;
using ZeroTweaks.Modules;

namespace ZeroTweaks.Tests;

/// <summary>The CSV export of the loot history: one row per roll, every field quoted.</summary>
public class LootHistoryCsvExporterTests
{
    private static readonly DateTimeOffset Start = new(2024, 5, 1, 20, 0, 0, TimeSpan.Zero);

    private static DutyLootHistory Duty(string name, DateTimeOffset startedAt, params HistoricalLootDrop[] drops)
        => new() { DutyName = name, StartedAt = startedAt, Drops = [.. drops] };

    /// <summary>
    /// Resolve and completion times are the same, and ResolutionSeconds is fixed at 31.25 so every
    /// row can be matched exactly.
    /// </summary>
    private static HistoricalLootDrop Drop(string item, int minutes, string winner, params HistoricalRollEntry[] rolls)
        => new()
        {
            ItemName = item,
            WinnerName = winner,
            ResolvedAt = Start.AddMinutes(minutes),
            CompletedAt = Start.AddMinutes(minutes),
            ResolutionSeconds = 31.25,
            Rolls = [.. rolls],
        };

    private static HistoricalRollEntry Roll(string player, string type, int value, PassSource source = PassSource.None)
        => new() { PlayerName = player, RollType = type, RollValue = value, PassSource = source };

    [Fact]
    public void Each_roll_is_a_row_with_every_field_quoted()
    {
        // The comma and quotes in the names exercise quoting: Trial, "Extreme" is written as
        // "Trial, ""Extreme""".
        var duty = Duty("Trial, \"Extreme\"", Start,
            Drop("Ring of \"Truth\", Augmented", 5, "alice example",
                Roll("Alice Example", "Need", 87),
                Roll("Bob Example", "Pass", -1, PassSource.Reported)));

        // The CSV ends with a newline, so splitting leaves an empty last element.
        var lines = LootHistoryCsvExporter.BuildCsv([duty]).Split(Environment.NewLine);

        // The winner alice example matches the roll of Alice Example despite the case, so that row
        // has IsWinner true.
        Assert.Equal(
            new[]
            {
                "Duty,SessionStart,Item,Winner,Resolution,ResolvedAt,ResolutionSeconds,Player,RollType,RollValue,IsWinner,PassSource",
                "\"Trial, \"\"Extreme\"\"\",\"2024-05-01T20:00:00.0000000+00:00\",\"Ring of \"\"Truth\"\", Augmented\",\"alice example\",\"Awarded\",\"2024-05-01T20:05:00.0000000+00:00\",\"31.25\",\"Alice Example\",\"Need\",\"87\",\"true\",\"None\"",
                "\"Trial, \"\"Extreme\"\"\",\"2024-05-01T20:00:00.0000000+00:00\",\"Ring of \"\"Truth\"\", Augmented\",\"alice example\",\"Awarded\",\"2024-05-01T20:05:00.0000000+00:00\",\"31.25\",\"Bob Example\",\"Pass\",\"-1\",\"false\",\"Reported\"",
                "",
            },
            lines);
    }

    [Fact]
    public void Rows_follow_run_start_and_resolve_time_and_a_drop_without_rolls_keeps_one_row()
    {
        var later = Duty("Later run", Start.AddHours(1), Drop("Late item", 70, "Alice Example", Roll("Alice Example", "Greed", 3)));
        // The earlier run is passed second and its unclaimed drop is listed last, yet both are
        // expected first. Rows go by run start, then the drop at 2 minutes before the one at 9.
        var earlier = Duty("Earlier run", Start,
            Drop("Second item", 9, "Alice Example", Roll("Alice Example", "Need", 50)),
            Drop("Unclaimed item", 2, ""));

        var rows = LootHistoryCsvExporter.BuildCsv([later, earlier])
            .Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries)
            .Skip(1)
            .ToArray();

        // Splitting on the quote, comma, quote separator makes index 2 the item field.
        Assert.Equal(new[] { "Unclaimed item", "Second item", "Late item" }, rows.Select(row => row.Split("\",\"")[2]));
        Assert.EndsWith(",\"31.25\",\"\",\"\",\"\",\"\",\"\"", rows[0]);
    }

    [Fact]
    public void Export_writes_a_utf8_file_with_byte_order_mark_under_exports()
    {
        var directory = Path.Combine(Path.GetTempPath(), "zt-export-" + Guid.NewGuid().ToString("N"));
        try
        {
            var path = LootHistoryCsvExporter.Export([Duty("Trial", Start, Drop("Rîng", 1, ""))], directory);

            Assert.Equal(Path.Combine(directory, "exports"), Path.GetDirectoryName(path));
            var bytes = File.ReadAllBytes(path);
            // EF BB BF is the UTF-8 byte order mark, and Rîng checks that a non-ASCII letter
            // survives.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
            Assert.Contains("\"Rîng\"", Encoding.UTF8.GetString(bytes));
        }
        finally
        {
            Directory.Delete(directory, recursive: true);
        }
    }
}
