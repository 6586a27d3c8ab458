// Stand-in for the game's state as Dalamud reports it (the game and Dalamud are not available here): the host sets it and raises its events.
using Dalamud.Game.ClientState.Conditions;
using Dalamud.Game.ClientState.Objects.SubKinds;
using Dalamud.Game.ClientState.Party;
using Dalamud.Game.DutyState;
using Dalamud.Game.Text.SeStringHandling;
using Dalamud.Plugin.Services;
using FFXIVClientStructs.FFXIV.Client.Game.UI;
using Lumina.Excel;
using Lumina.Excel.Sheets;

namespace HostStandIn;

/// <summary>The game's condition flags.</summary>
public sealed class ConditionStandIn : ICondition
{
    private readonly HashSet<ConditionFlag> set = [];

    public event Action<ConditionFlag, bool>? ConditionChange;

    public bool this[ConditionFlag flag] => set.Contains(flag);

    /// <summary>Sets a flag; ConditionChange is raised when the value changes.</summary>
    public void Set(ConditionFlag flag, bool value)
    {
        if (value ? set.Add(flag) : set.Remove(flag)) ConditionChange?.Invoke(flag, value);
    }
}

/// <summary>Where the player is.</summary>
public sealed class ClientStateStandIn : IClientState
{
    public event Action<ushort>? TerritoryChanged;

    public ushort TerritoryType { get; private set; }

    /// <summary>The player moves to that territory; raises TerritoryChanged.</summary>
    public void ChangeTerritory(ushort territoryId)
    {
        TerritoryType = territoryId;
        TerritoryChanged?.Invoke(territoryId);
    }
}

/// <summary>Duty events.</summary>
public sealed class DutyStateStandIn : IDutyState
{
    public event Action<IDutyStateEventArgs>? DutyCompleted;

    /// <summary>The duty with that ContentFinderCondition id is completed; raises DutyCompleted.</summary>
    public void Complete(uint contentFinderConditionId) =>
        DutyCompleted?.Invoke(new DutyEventArgs(new RowRef<ContentFinderCondition>(contentFinderConditionId)));

    private sealed record DutyEventArgs(RowRef<ContentFinderCondition> ContentFinderCondition) : IDutyStateEventArgs;
}

/// <summary>The party list.</summary>
public sealed class PartyListStandIn : IPartyList
{
    private List<IPartyMember> members = [];

    public int Count => members.Count;

    /// <summary>Replaces the party; worlds are found by name in the World sheet (0 when unknown), content ids are 1, 2, ...</summary>
    public void Set(IEnumerable<(string Name, string World, uint JobId)> party) =>
        members = party.Select((member, index) => (IPartyMember)new Member(
            (ulong)index + 1, member.Name, new RowRef<World>(WorldId(member.World)), new RowRef<ClassJob>(member.JobId))).ToList();

    public IEnumerator<IPartyMember> GetEnumerator() => members.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>The World row id with that name, 0 when there is none.</summary>
    public static uint WorldId(string name) =>
        GameData.Sheet<World>().FirstOrDefault(world => world.Name.ExtractText().Equals(name, StringComparison.OrdinalIgnoreCase)).RowId;

    private sealed record Member(ulong ContentId, SeString Name, RowRef<World> World, RowRef<ClassJob> ClassJob) : IPartyMember;
}

/// <summary>The game objects; only the local player.</summary>
public sealed class ObjectTableStandIn : IObjectTable
{
    public IPlayerCharacter? LocalPlayer { get; private set; }

    /// <summary>Sets the local player.</summary>
    public void SetLocalPlayer(string name) => LocalPlayer = new Player(name);

    private sealed record Player(SeString Name) : IPlayerCharacter;
}

/// <summary>The game's data sheets, from <see cref="GameData"/>.</summary>
public sealed class DataManagerStandIn : IDataManager
{
    public ExcelSheet<T> GetExcelSheet<T>() where T : struct, IExcelRow => GameData.Sheet<T>();
}

/// <summary>The game's Need/Greed loot slots; the timers count down in real time and a slot empties when its time runs out.</summary>
public static unsafe class LootStandIn
{
    private static readonly DateTime[] ExpiresAt = new DateTime[Loot.SlotCount];
    private static uint nextChestId = 0x1000;

    /// <summary>An item appears in (or updates) a slot with that many seconds left of a 300 s roll.</summary>
    public static void Set(int slot, uint itemId, float secondsLeft)
    {
        ref LootItem item = ref Loot.Instance()->Items[slot];
        if (item.ItemId != itemId) item = new LootItem { ChestObjectId = nextChestId++, ChestItemIndex = (uint)slot, ItemId = itemId, MaxTime = 300 };
        item.Time = secondsLeft;
        ExpiresAt[slot] = DateTime.UtcNow.AddSeconds(secondsLeft);
    }

    /// <summary>Empties a slot.</summary>
    public static void Clear(int slot) => Loot.Instance()->Items[slot] = default;

    /// <summary>Counts the timers down (called by FrameworkStandIn.Tick).</summary>
    public static void Update()
    {
        Span<LootItem> items = Loot.Instance()->Items;
        for (int slot = 0; slot < items.Length; slot++)
        {
            if (items[slot].ItemId == 0) continue;
            items[slot].Time = (float)(ExpiresAt[slot] - DateTime.UtcNow).TotalSeconds;
            if (items[slot].Time <= 0) items[slot] = default;
        }
    }
}
