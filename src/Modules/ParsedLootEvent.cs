/*
 * Parsed loot chat event; unset fields default to empty, -1, or 0.
 */
namespace ZeroTweaks.Modules;

internal sealed record ParsedLootEvent(ParsedLootEventKind Kind, DateTimeOffset OccurredAt, string ItemName, string PlayerName = "", string RollType = "", int RollValue = -1, uint ItemId = 0);
