/*
 * Turns an English loot chat line into a ParsedLootEvent by trying a fixed series of anchored
 * patterns and keeping the first one that matches. The message is first stripped of private-use
 * characters and trimmed, and every captured item name goes through NormalizeItemName. Roll lines
 * also carry the roll type and an optional number. AreItemNamesEquivalent lets callers match names
 * that differ only by a leading "pair of".
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZeroTweaks.Modules;

internal static class LootChatParser
{
    /// <summary>
    /// Only the capitalised articles The, A and An are stripped, because no ignore-case option is
    /// set.
    /// </summary>
    private static readonly Regex ItemAddedRegex = new(
        @"^(?:(?:The|An?) )?(?<item>.+?) (?:has|have) been added to the loot list\.$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The item group is lazy, so an optional trailing ". 57!" is captured as the value instead of
    /// becoming part of the item name.
    /// </summary>
    private static readonly Regex SelfRollRegex = new(
        @"^You roll (?<type>Need|Greed|Pass) (?:on the|on) (?<item>.+?)(?:\. (?<value>\d+)!)?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex RollRegex = new(
        @"^(?<player>.+?) rolls (?<type>Need|Greed|Pass) (?:on the|on) (?<item>.+?)(?:\. (?<value>\d+)!)?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex SelfLotCastRegex = new(
        @"^You cast your lot (?:for the|for) (?<item>.+?)\.$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex LotCastRegex = new(
        @"^(?<player>.+?) casts? (?:his|her|their|your) lot (?:for the|for) (?<item>.+?)\.$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// "obtains?" also accepts "You obtain a Potion.", which gives an Obtained event with player
    /// You, since there is no separate self pattern. Only lowercase a, an and the are stripped from
    /// the item.
    /// </summary>
    private static readonly Regex ObtainedItemRegex = new(
        @"^(?<player>.+?) obtains? (?:(?:an?|the) )?(?<item>.+?)\.$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex LostItemRegex = new(
        @"^(?:(?:The|An?) )?(?<item>.+?) (?:is lost|is discarded|has been lost)\.$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Patterns are tried in a fixed order and the first match wins. A line that matches none
    /// leaves parsedEvent null and returns false.
    /// </summary>
    public static bool TryParse(string rawMessage, DateTimeOffset occurredAt, out ParsedLootEvent? parsedEvent)
    {
        var message = NormalizeMessage(rawMessage);

        var match = ItemAddedRegex.Match(message);
        if (match.Success)
        {
            parsedEvent = new ParsedLootEvent(
                ParsedLootEventKind.ItemAdded,
                occurredAt,
                NormalizeItemName(match.Groups["item"].Value));
            return true;
        }

        match = SelfRollRegex.Match(message);
        if (match.Success)
        {
            parsedEvent = CreateRollEvent(ParsedLootEventKind.SelfRoll, occurredAt, match);
            return true;
        }

        match = RollRegex.Match(message);
        if (match.Success)
        {
            parsedEvent = CreateRollEvent(ParsedLootEventKind.Roll, occurredAt, match, match.Groups["player"].Value);
            return true;
        }

        // This must run before LotCastRegex. That pattern also accepts cast and your, so "You cast
        // your lot for the Sword." would otherwise become a LotCast with player You.
        match = SelfLotCastRegex.Match(message);
        if (match.Success)
        {
            parsedEvent = new ParsedLootEvent(
                ParsedLootEventKind.SelfLotCast,
                occurredAt,
                NormalizeItemName(match.Groups["item"].Value));
            return true;
        }

        match = LotCastRegex.Match(message);
        if (match.Success)
        {
            parsedEvent = new ParsedLootEvent(
                ParsedLootEventKind.LotCast,
                occurredAt,
                NormalizeItemName(match.Groups["item"].Value),
                match.Groups["player"].Value.Trim());
            return true;
        }

        match = ObtainedItemRegex.Match(message);
        if (match.Success)
        {
            parsedEvent = new ParsedLootEvent(
                ParsedLootEventKind.Obtained,
                occurredAt,
                NormalizeItemName(match.Groups["item"].Value),
                match.Groups["player"].Value.Trim());
            return true;
        }

        match = LostItemRegex.Match(message);
        if (match.Success)
        {
            parsedEvent = new ParsedLootEvent(
                ParsedLootEventKind.Lost,
                occurredAt,
                NormalizeItemName(match.Groups["item"].Value));
            return true;
        }

        parsedEvent = null;
        return false;
    }

    private static ParsedLootEvent CreateRollEvent(
        ParsedLootEventKind kind,
        DateTimeOffset occurredAt,
        Match match,
        string playerName = "")
    {
        var valueGroup = match.Groups["value"];
        // A line without the number suffix gets -1. For example, "You roll Greed on the Potion.
        // 57!" gives type Greed, item Potion and value 57.
        var rollValue = valueGroup.Success ? int.Parse(valueGroup.Value, System.Globalization.CultureInfo.InvariantCulture) : -1;
        var rollType = match.Groups["type"].Value;
        return new ParsedLootEvent(
            kind,
            occurredAt,
            NormalizeItemName(match.Groups["item"].Value),
            playerName.Trim(),
            rollType,
            rollValue);
    }

    private static string NormalizeMessage(string message)
    {
        // Removes every character in the Unicode private-use category before trimming, so such
        // characters cannot stop the anchored patterns from matching.
        var cleaned = new string(message.Where(character => System.Globalization.CharUnicodeInfo.GetUnicodeCategory(character) != System.Globalization.UnicodeCategory.PrivateUse).ToArray());
        return cleaned.Trim();
    }

    public static string NormalizeItemName(string itemName)
    {
        // Trims whitespace first, then every trailing dot, so "Potion. " becomes "Potion". Dots
        // inside the name are kept.
        return itemName.Trim().TrimEnd('.');
    }

    /// <summary>
    /// Treats the addon's native item text and the chat name as the same item
    /// even when chat adds a "pair of" quantity prefix in front of it.
    /// </summary>
    public static bool AreItemNamesEquivalent(string left, string right)
    {
        var normalizedLeft = NormalizeItemName(left);
        var normalizedRight = NormalizeItemName(right);
        if (normalizedLeft.Equals(normalizedRight, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Strips the prefix from one side and compares it with the other, in both directions. The
        // prefix test ignores case, so "Pair of Iron Gloves" matches "Iron Gloves".
        return RemoveChatQuantityPrefix(normalizedLeft).Equals(normalizedRight, StringComparison.OrdinalIgnoreCase)
            || RemoveChatQuantityPrefix(normalizedRight).Equals(normalizedLeft, StringComparison.OrdinalIgnoreCase);
    }

    private static string RemoveChatQuantityPrefix(string itemName)
    {
        const string pairPrefix = "pair of ";
        return itemName.StartsWith(pairPrefix, StringComparison.OrdinalIgnoreCase)
            ? itemName[pairPrefix.Length..].TrimStart()
            : itemName;
    }
}
