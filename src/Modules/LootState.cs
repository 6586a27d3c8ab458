/*
 * Holds the tracked state of one loot drop and the roll lines recorded for it. RollEntry is
 * immutable, while LootDropState is a mutable record whose name sets compare case-sensitively.
 * GetRemaining derives a countdown from ExpiresAt, and Clone makes an independent copy, so a
 * snapshot can be kept or handed out without sharing its collections.
 */
using System;
using System.Collections.Generic;

namespace ZeroTweaks.Modules;

public sealed class RollEntry
{
    public string PlayerName { get; }
    public string RollType { get; }
    public string ItemName { get; }
    public int RollValue { get; }
    public PassSource PassSource { get; }

    public RollEntry(string playerName, string rollType, string itemName, int rollValue, PassSource passSource = PassSource.None)
    {
        PlayerName = playerName;
        RollType = rollType;
        ItemName = itemName;
        RollValue = rollValue;
        PassSource = passSource;
    }
}

public sealed class LootDropState
{
    public long DropId { get; init; }
    public string ItemName { get; init; } = string.Empty;
    public LootItemInfo ItemInfo { get; set; } = new();
    public DateTimeOffset OpenedAt { get; set; }
    public DateTimeOffset ExpiresAt { get; set; }
    public bool HasReliableOpenedAt { get; set; }
    public ulong? NativeLootKey { get; set; }
    public DateTimeOffset? NativeMissingSince { get; set; }
    public bool HasItemAddedNotice { get; set; }
    public LootDropPhase Phase { get; set; }
    public LootResolution Resolution { get; set; }
    /// <summary>
    /// Ordinal comparison makes these player-name sets case-sensitive, and Clone keeps the same
    /// comparer on its copies.
    /// </summary>
    public HashSet<string> LotCastMembers { get; init; } = new(StringComparer.Ordinal);
    public List<RollEntry> PendingRolls { get; init; } = new();
    public List<RollEntry> FinalRolls { get; init; } = new();
    public HashSet<string> PartySnapshot { get; init; } = new(StringComparer.Ordinal);
    public RollEntry? OwnRoll { get; set; }
    public string? WinnerName { get; set; }
    public DateTimeOffset? ResolvedAt { get; set; }

    /// <summary>
    /// Gives no countdown for a drop whose opening time is not reliable or that is already
    /// resolved. Otherwise an ExpiresAt 30 seconds after now gives 30 seconds, and a time already
    /// passed gives zero instead of a negative span.
    /// </summary>
    public TimeSpan? GetRemaining(DateTimeOffset now)
    {
        if (!HasReliableOpenedAt || Phase == LootDropPhase.Resolved)
        {
            return null;
        }

        return ExpiresAt > now ? ExpiresAt - now : TimeSpan.Zero;
    }

    /// <summary>
    /// Copies every property into new objects: new sets and lists holding new RollEntry copies, and
    /// a new LootItemInfo with ItemId, IconId and Description copied. Changes to the clone's
    /// collections therefore do not reach this instance.
    /// </summary>
    public LootDropState Clone()
    {
        return new LootDropState
        {
            DropId = DropId,
            ItemName = ItemName,
            ItemInfo = new LootItemInfo
            {
                ItemId = ItemInfo.ItemId,
                IconId = ItemInfo.IconId,
                Description = ItemInfo.Description
            },
            OpenedAt = OpenedAt,
            ExpiresAt = ExpiresAt,
            HasReliableOpenedAt = HasReliableOpenedAt,
            NativeLootKey = NativeLootKey,
            NativeMissingSince = NativeMissingSince,
            HasItemAddedNotice = HasItemAddedNotice,
            Phase = Phase,
            Resolution = Resolution,
            OwnRoll = OwnRoll == null ? null : CloneRoll(OwnRoll),
            LotCastMembers = new HashSet<string>(LotCastMembers, StringComparer.Ordinal),
            PendingRolls = PendingRolls.ConvertAll(CloneRoll),
            FinalRolls = FinalRolls.ConvertAll(CloneRoll),
            PartySnapshot = new HashSet<string>(PartySnapshot, StringComparer.Ordinal),
            WinnerName = WinnerName,
            ResolvedAt = ResolvedAt
        };
    }

    private static RollEntry CloneRoll(RollEntry roll)
        => new(roll.PlayerName, roll.RollType, roll.ItemName, roll.RollValue, roll.PassSource);
}
