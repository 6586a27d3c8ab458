// Stand-in for the game and Dalamud (neither is available here): the Party Finder service and its listings.
using System.Text.Json;
using Dalamud.Game.Gui.PartyFinder;
using Dalamud.Game.Gui.PartyFinder.Types;
using Dalamud.Plugin.Services;
using Dalamud.Game.Text.SeStringHandling;
using Lumina.Excel;
using Lumina.Excel.Sheets;

namespace HostStandIn;

/// <summary>The IPartyFinderGui service: every listing the stand-in game sends reaches its ReceiveListing.</summary>
public sealed class PartyFinderStandIn : IPartyFinderGui
{
    /// <inheritdoc />
    public event PartyFinderListingEventDelegate ReceiveListing
    {
        add => PartyFinderBoard.ReceiveListing += value;
        remove => PartyFinderBoard.ReceiveListing -= value;
    }
}

internal sealed record ListingEventArgs(int BatchNumber, bool Visible) : IPartyFinderListingEventArgs;

/// <summary>
/// One listing of the stand-in game, read from JSON. Every field is optional:
/// id (number), leader (text), world (world name or row id), duty (duty name or ContentFinderCondition row id),
/// category (DutyCategory name such as "HighEndDuty"; default: the duty's category, else None), description (text),
/// slots (the open slots: a number of slots open to any job, or an array whose items are job lists such as
/// ["PLD","WAR"] or "WHM SCH" or "any"), filled (slots already taken, default 1), capacity (party size, default
/// filled + open slots, or 8 when slots is not given), itemLevel (minimum average item level), beginners (bool),
/// objective (None|DutyCompletion|Practice|Loot or the raw byte), conditions (None|DutyComplete|DutyIncomplete|
/// DutyCompleteWeeklyRewardUnclaimed or the raw byte), loot (None|GreedOnly|Lootmaster or the raw byte),
/// dutyFinder ("UnrestrictedParty, MinimumItemLevel, SilenceEcho" or the raw byte), dataCentre (bool, default true),
/// onePlayerPerJob (bool), jobsPresent (job abbreviations or ids of the members), secondsRemaining (default 3600).
/// </summary>
internal sealed class StandInListing : IPartyFinderListing
{
    private static ulong nextId = 1_000_000;

    public ulong Id { get; init; }
    public string Leader { get; init; } = "Unknown Leader";
    public string Text { get; init; } = string.Empty;
    public SeString Name => Leader;
    public SeString Description => Text;
    public RowRef<World> World { get; init; }
    public RowRef<ContentFinderCondition> Duty => PartyFinderData.DutyRef(RawDuty);
    public ushort RawDuty { get; init; }
    public DutyCategory Category { get; init; }
    public ObjectiveFlags Objective { get; init; } = ObjectiveFlags.None;
    public ConditionFlags Conditions { get; init; } = ConditionFlags.None;
    public LootRuleFlags LootRules { get; init; }
    public DutyFinderSettingsFlags DutyFinderSettings { get; init; }
    public SearchAreaFlags SearchArea { get; init; }
    public ushort MinimumItemLevel { get; init; }
    public byte SlotsAvailable { get; init; }
    public byte SlotsFilled { get; init; }
    public IEnumerable<PartyFinderSlot> Slots { get; init; } = [];
    public IEnumerable<byte> RawJobsPresent { get; init; } = [];
    public ushort SecondsRemaining => (ushort)Math.Clamp((ExpiresAt - DateTimeOffset.UtcNow).TotalSeconds, 0, ushort.MaxValue);
    public bool BeginnersWelcome { get; init; }
    public DateTimeOffset ExpiresAt { get; init; }

    public bool this[SearchAreaFlags flag] => (SearchArea & flag) != 0;

    /// <summary>One line describing the listing as the game's detail window shows it.</summary>
    public string Summary =>
        $"{Leader} @ {PartyFinderData.WorldName(World.RowId)}, {PartyFinderData.DutyName(RawDuty, Category)} ({Category}), " +
        $"{SlotsFilled}/{SlotsAvailable} filled: \"{Text}\"";

    /// <summary>Reads one listing object.</summary>
    public static StandInListing FromJson(JsonElement json)
    {
        string? Text(string name) => Get(json, name) is { } value
            ? value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString()
            : null;
        long Number(string name, long fallback) => Get(json, name) is { } value
            ? value.ValueKind == JsonValueKind.Number ? value.GetInt64() : long.Parse(value.GetString()!)
            : fallback;
        bool Flag(string name, bool fallback) => Get(json, name) is { } value
            ? value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : Text(name) is "1" or "true" or "yes"
            : fallback;

        var duty = PartyFinderData.FindDuty(Text("duty"));
        var filled = (int)Number("filled", 1);
        var openSlots = new List<JobFlags>();
        if (Get(json, "slots") is { } slots)
        {
            if (slots.ValueKind == JsonValueKind.Array)
                openSlots.AddRange(slots.EnumerateArray().Select(slot => PartyFinderData.ParseJobs(
                    slot.ValueKind == JsonValueKind.Array ? string.Join(' ', slot.EnumerateArray()) : slot.ToString())));
            else
                openSlots.AddRange(Enumerable.Repeat(PartyFinderData.AllJobs, (int)Number("slots", 0)));
        }
        var capacity = (int)Number("capacity", Get(json, "slots") is null ? 8 : filled + openSlots.Count);
        while (filled + openSlots.Count < capacity)
            openSlots.Add(PartyFinderData.AllJobs);
        var slotList = Enumerable.Repeat(JobFlags.None, filled).Concat(openSlots).Take(Math.Max(capacity, filled))
            .Select(jobs => new PartyFinderSlot(PartyFinderData.Split(jobs)))
            .ToArray();
        var jobsPresent = Get(json, "jobsPresent") is { ValueKind: JsonValueKind.Array } present
            ? present.EnumerateArray().Select(job => PartyFinderData.JobId(job.ToString())).ToArray()
            : [];
        var category = Text("category") is { } categoryText
            ? PartyFinderData.ParseEnum<DutyCategory>(categoryText)
            : PartyFinderData.CategoryOf(duty);

        return new StandInListing
        {
            Id = (ulong)Number("id", (long)Interlocked.Increment(ref nextId)),
            Leader = Text("leader") ?? "Unknown Leader",
            Text = Text("description") ?? string.Empty,
            World = PartyFinderData.WorldRef(Text("world")),
            RawDuty = (ushort)duty,
            Category = category,
            Objective = Text("objective") is { } objective ? PartyFinderData.ParseEnum<ObjectiveFlags>(objective) : ObjectiveFlags.None,
            Conditions = Text("conditions") is { } conditions ? PartyFinderData.ParseEnum<ConditionFlags>(conditions) : ConditionFlags.None,
            LootRules = Text("loot") is { } loot ? PartyFinderData.ParseEnum<LootRuleFlags>(loot) : LootRuleFlags.None,
            DutyFinderSettings = Text("dutyFinder") is { } settings ? PartyFinderData.ParseEnum<DutyFinderSettingsFlags>(settings) : DutyFinderSettingsFlags.None,
            SearchArea = (Flag("dataCentre", true) ? SearchAreaFlags.DataCentre : 0) |
                         (Flag("onePlayerPerJob", false) ? SearchAreaFlags.OnePlayerPerJob : 0),
            MinimumItemLevel = (ushort)Number("itemLevel", 0),
            SlotsAvailable = (byte)slotList.Length,
            SlotsFilled = (byte)filled,
            Slots = slotList,
            RawJobsPresent = jobsPresent,
            BeginnersWelcome = Flag("beginners", false),
            ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(Number("secondsRemaining", 3600)),
        };
    }

    /// <summary>The field by name, ignoring case; null when absent or null.</summary>
    private static JsonElement? Get(JsonElement json, string name) =>
        json.EnumerateObject().Where(property => property.Name.Equals(name, StringComparison.OrdinalIgnoreCase)
                                                 && property.Value.ValueKind != JsonValueKind.Null)
            .Select(property => (JsonElement?)property.Value).FirstOrDefault();
}
