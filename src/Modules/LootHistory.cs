/*
 * Keeps a capped list of duty sessions, each holding snapshots of resolved loot drops, and
 * persists it as indented JSON in the config directory. The store loads the file once when
 * constructed. StartDuty opens a session, and RecordDrop copies a LootDropState into a historical
 * drop on that session, then trims the oldest sessions and saves. A session joins the list only
 * once it has at least one drop, so EndCurrentDuty discards sessions that stay empty.
 */
namespace ZeroTweaks.Modules;


/// <summary>
/// Stable item facts retained so a historical drop survives client restarts.
/// </summary>
public sealed class LootItemInfo
{
    public uint ItemId { get; set; }

    public uint IconId { get; set; }

    public string Description { get; set; } = string.Empty;
}

public sealed class DutyLootHistory
{
    public string SessionId { get; set; } = Guid.NewGuid().ToString("N");

    public uint TerritoryId { get; set; }

    public string DutyName { get; set; } = string.Empty;

    public DateTimeOffset StartedAt { get; set; }

    public DateTimeOffset? EndedAt { get; set; }

    public List<HistoricalLootDrop> Drops { get; set; } = [];
}

public sealed class HistoricalLootDrop
{
    public string ItemName { get; set; } = string.Empty;

    public uint ItemId { get; set; }

    public uint IconId { get; set; }

    public string Description { get; set; } = string.Empty;

    public DateTimeOffset? OpenedAt { get; set; }

    public DateTimeOffset? ResolvedAt { get; set; }

    public DateTimeOffset CompletedAt { get; set; }

    public double? ResolutionSeconds { get; set; }

    public string WinnerName { get; set; } = string.Empty;

    public LootResolution Resolution { get; set; } = LootResolution.Awarded;

    public HistoricalRollEntry? OwnRoll { get; set; }

    public List<HistoricalRollEntry> Rolls { get; set; } = [];
}

public sealed class HistoricalRollEntry
{
    public string PlayerName { get; set; } = string.Empty;

    public string RollType { get; set; } = string.Empty;

    public int RollValue { get; set; }

    public PassSource PassSource { get; set; }
}

public sealed class LootHistoryStore
{
    private readonly string historyPath;
    private readonly int maxDuties;
    private readonly List<DutyLootHistory> duties;
    private DutyLootHistory? currentDuty;

    public LootHistoryStore(string configDirectory, int maxDuties)
    {
        // Out-of-range limits are clamped, so 0 keeps one duty and 500 keeps 250.
        this.maxDuties = Math.Clamp(maxDuties, 1, 250);
        this.historyPath = Path.Combine(configDirectory, "loot-history.json");
        // After this single load, the in-memory list is the source of truth, and each Save
        // rewrites the whole file from it.
        this.duties = this.Load();
    }

    public IReadOnlyList<DutyLootHistory> Duties => this.duties;

    public void StartDuty(uint territoryId, string dutyName)
    {
        // Closing the previous session first means one with drops is stamped and saved, while an
        // empty one is dropped.
        this.EndCurrentDuty();
        this.currentDuty = new DutyLootHistory
        {
            TerritoryId = territoryId,
            DutyName = string.IsNullOrWhiteSpace(dutyName) ? $"Territory {territoryId}" : dutyName,
            StartedAt = DateTimeOffset.UtcNow,
        };
    }

    public void RecordDrop(LootDropState drop, string localPlayerName)
    {
        // A drop with no resolution time is stamped with the current time, which then fills both
        // ResolvedAt and CompletedAt.
        var resolvedAt = drop.ResolvedAt ?? DateTimeOffset.UtcNow;
        // A drop recorded without a prior StartDuty gets a fallback session whose TerritoryId
        // stays 0.
        this.currentDuty ??= new DutyLootHistory
        {
            DutyName = "Unknown duty",
            StartedAt = resolvedAt,
        };
        // The session is added on its first drop, and this guard keeps later drops from adding it
        // again.
        if (!this.duties.Contains(this.currentDuty))
            this.duties.Add(this.currentDuty);
        // The match is exact and case-sensitive, so OwnRoll is null when the local player did not
        // roll or the names differ.
        var ownRoll = drop.FinalRolls.FirstOrDefault(roll =>
            roll.PlayerName.Equals(localPlayerName, StringComparison.Ordinal));
        this.currentDuty.Drops.Add(new HistoricalLootDrop
        {
            ItemName = drop.ItemName,
            ItemId = drop.ItemInfo.ItemId,
            IconId = drop.ItemInfo.IconId,
            Description = drop.ItemInfo.Description,
            OpenedAt = drop.HasReliableOpenedAt ? drop.OpenedAt : null,
            ResolvedAt = resolvedAt,
            CompletedAt = resolvedAt,
            ResolutionSeconds = drop.HasReliableOpenedAt
                ? Math.Max(0, (resolvedAt - drop.OpenedAt).TotalSeconds)
                : null,
            WinnerName = drop.WinnerName ?? string.Empty,
            Resolution = drop.Resolution,
            OwnRoll = ToHistoricalRollOrNull(ownRoll),
            Rolls = drop.FinalRolls.Select(ToHistoricalRoll).ToList(),
        });
        // Trimming and saving after every drop keeps the file current even if the duty never ends
        // cleanly.
        this.Trim();
        this.Save();
    }

    public void EndCurrentDuty()
    {
        if (this.currentDuty is null) return;
        this.currentDuty.EndedAt = DateTimeOffset.UtcNow;
        // A session without drops is never added or saved.
        if (this.currentDuty.Drops.Count > 0)
        {
            if (!this.duties.Contains(this.currentDuty))
                this.duties.Add(this.currentDuty);
            this.Trim();
            this.Save();
        }
        this.currentDuty = null;
    }

    private List<DutyLootHistory> Load()
    {
        try
        {
            // A missing file simply means no history yet, and no backup is made.
            if (!File.Exists(this.historyPath)) return [];
            return Newtonsoft.Json.JsonConvert.DeserializeObject<List<DutyLootHistory>>(File.ReadAllText(this.historyPath)) ?? [];
        }
        catch (Exception ex)
        {
            // The millisecond UTC timestamp gives each unreadable file its own backup name.
            var backupPath = $"{this.historyPath}.corrupt-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmssfff}.json";
            try
            {
                if (File.Exists(this.historyPath))
                    File.Move(this.historyPath, backupPath, overwrite: true);
                Plugin.Log.Warning(ex, "Could not load the local loot history. The unreadable file was preserved at {BackupPath}.", backupPath);
            }
            catch (Exception moveEx)
            {
                Plugin.Log.Error(moveEx, "Could not preserve the unreadable loot history file.");
                Plugin.Log.Warning(ex, "Could not load the local loot history.");
            }
            // An empty history is returned either way, so the next Save writes a fresh file in
            // place of the moved one.
            return [];
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(this.historyPath)!);
            // Writing to a temporary file and then moving it over the real path means a failed
            // write leaves the previous history file intact.
            var temporaryPath = this.historyPath + ".tmp";
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(this.duties, Newtonsoft.Json.Formatting.Indented);
            File.WriteAllText(temporaryPath, json);
            File.Move(temporaryPath, this.historyPath, overwrite: true);
        }
        catch (Exception ex)
        {
            // Failures are only logged; the in-memory list survives, and the next Save writes it
            // all again.
            Plugin.Log.Error(ex, "Could not save the local loot history.");
        }
    }

    private void Trim()
    {
        // Duties are appended at the end, so removing from index 0 drops the oldest; with 252
        // stored and a limit of 250, the first two go.
        var overflow = this.duties.Count - this.maxDuties;
        if (overflow > 0)
            this.duties.RemoveRange(0, overflow);
    }

    private static HistoricalRollEntry ToHistoricalRoll(RollEntry roll) => new()
    {
        PlayerName = roll.PlayerName,
        RollType = roll.RollType,
        RollValue = roll.RollValue,
        PassSource = roll.PassSource,
    };

    private static HistoricalRollEntry? ToHistoricalRollOrNull(RollEntry? roll)
    {
        if (roll is null) return null;
        return ToHistoricalRoll(roll);
    }
}

/// <summary>
/// Per-player roll totals, broken down by Need and Greed, plus a win count.
/// </summary>
public sealed record LootPlayerStatistics(
    string PlayerName,
    int RollCount,
    double AverageRoll,
    int HighestRoll,
    int NeedCount,
    double NeedAverage,
    int NeedHighest,
    int GreedCount,
    double GreedAverage,
    int GreedHighest,
    int Wins);
