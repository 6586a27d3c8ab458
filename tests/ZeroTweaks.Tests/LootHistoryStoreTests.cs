/*
 * Checks LootHistoryStore against loot-history.json in a separate directory per test. A drop
 * recorded in a started duty is written at once, and a new store over the same directory reads it
 * back. The second constructor argument caps how many runs are kept. A run ending with no drops
 * writes nothing. A file that does not parse loads as empty history, is renamed aside and logged,
 * and is left alone by the next save.
 */
using ZeroTweaks.Modules;

namespace ZeroTweaks.Tests;

/// <summary>The local loot history file: what is written, what loads back, and what survives a bad file.</summary>
public sealed class LootHistoryStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own directory, created in the
    /// constructor and deleted in Dispose.
    /// </summary>
    private readonly string directory = Path.Combine(Path.GetTempPath(), "zt-history-" + Guid.NewGuid().ToString("N"));
    private string HistoryPath => Path.Combine(directory, "loot-history.json");

    public LootHistoryStoreTests() => Directory.CreateDirectory(directory);

    public void Dispose() => Directory.Delete(directory, recursive: true);

    /// <summary>
    /// Opened 30 s before it resolved, with HasReliableOpenedAt set, so the stored
    /// ResolutionSeconds is 30.
    /// </summary>
    private static LootDropState Drop(string item, DateTimeOffset resolvedAt) => new()
    {
        ItemName = item,
        ItemInfo = new LootItemInfo { ItemId = 4321, IconId = 55, Description = "A ring." },
        OpenedAt = resolvedAt.AddSeconds(-30),
        HasReliableOpenedAt = true,
        Resolution = LootResolution.Awarded,
        WinnerName = "Alice Example",
        ResolvedAt = resolvedAt,
        FinalRolls =
        {
            new RollEntry("Alice Example", "Need", item, 87),
            new RollEntry("Me Myself", "Greed", item, 12),
            new RollEntry("Bob Example", "Pass", item, -1, PassSource.Inferred),
        },
    };

    [Fact]
    public void A_recorded_drop_loads_back_from_the_file()
    {
        var resolvedAt = new DateTimeOffset(2024, 5, 1, 20, 15, 0, TimeSpan.Zero);
        var store = new LootHistoryStore(directory, 50);
        store.StartDuty(1234, "The Test Trial");
        // The second argument names the local player; OwnRoll is the roll under that name, here
        // Greed 12.
        store.RecordDrop(Drop("Augmented Ring", resolvedAt), "Me Myself");

        // A new store reads the file, so the drop was saved without ending the duty.
        var duty = Assert.Single(new LootHistoryStore(directory, 50).Duties);
        Assert.Equal(1234u, duty.TerritoryId);
        Assert.Equal("The Test Trial", duty.DutyName);
        var drop = Assert.Single(duty.Drops);
        Assert.Equal("Augmented Ring", drop.ItemName);
        Assert.Equal(4321u, drop.ItemId);
        Assert.Equal(resolvedAt, drop.ResolvedAt);
        Assert.Equal(30d, drop.ResolutionSeconds!.Value);
        Assert.Equal("Alice Example", drop.WinnerName);
        Assert.Equal(new[] { "Alice Example", "Me Myself", "Bob Example" }, drop.Rolls.Select(roll => roll.PlayerName));
        Assert.Equal(PassSource.Inferred, drop.Rolls[2].PassSource);
        Assert.NotNull(drop.OwnRoll);
        Assert.Equal(12, drop.OwnRoll.RollValue);
    }

    [Fact]
    public void Only_the_newest_runs_are_kept_and_a_run_without_drops_is_not_saved()
    {
        var store = new LootHistoryStore(directory, 2);
        store.StartDuty(1, "Empty run");
        store.EndCurrentDuty();
        Assert.False(File.Exists(HistoryPath));

        // Each StartDuty follows the last run without EndCurrentDuty. With a cap of 2, Run 1 is
        // expected gone and the two newest kept, oldest first.
        for (var run = 1; run <= 3; run++)
        {
            store.StartDuty((uint)run, $"Run {run}");
            store.RecordDrop(Drop("Augmented Ring", DateTimeOffset.UtcNow), "Me Myself");
            store.RecordDrop(Drop("Augmented Bracelet", DateTimeOffset.UtcNow), "Someone Else");
        }
        store.EndCurrentDuty();

        var duties = new LootHistoryStore(directory, 2).Duties;
        Assert.Equal(new[] { "Run 2", "Run 3" }, duties.Select(duty => duty.DutyName));
        Assert.All(duties, duty => Assert.Equal(2, duty.Drops.Count));
        // Someone Else has no roll in the drop, so no own roll is stored.
        Assert.Null(duties[1].Drops[1].OwnRoll);
    }

    [Fact]
    public void A_corrupt_file_loads_empty_and_is_preserved_beside_it()
    {
        var lines = HostServices.UseLogStandIn();
        // JSON cut off in the middle of an object, so it cannot parse.
        File.WriteAllText(HistoryPath, "[{\"DutyName\": \"Half a run\", ");

        var store = new LootHistoryStore(directory, 50);

        Assert.Empty(store.Duties);
        Assert.False(File.Exists(HistoryPath));
        var backup = Assert.Single(Directory.GetFiles(directory, "loot-history.json.corrupt-*.json"));
        Assert.Equal("[{\"DutyName\": \"Half a run\", ", File.ReadAllText(backup));
        Assert.Contains(lines, line => line.StartsWith("[log Warning]", StringComparison.Ordinal) && line.Contains(backup, StringComparison.Ordinal));

        // The next save starts a new file and leaves the preserved one alone.
        store.RecordDrop(Drop("Augmented Ring", DateTimeOffset.UtcNow), "Me Myself");
        Assert.Single(new LootHistoryStore(directory, 50).Duties);
        Assert.Equal("[{\"DutyName\": \"Half a run\", ", File.ReadAllText(backup));
    }
}
