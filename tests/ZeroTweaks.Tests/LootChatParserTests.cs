/*
 * Feeds LootChatParser.TryParse single chat lines and checks the event kind, item, player, roll
 * type and value it extracts, and also tests AreItemNamesEquivalent. Parse asserts success, a
 * non-null event and the kept time, so each test checks only the fields.
 */
using ZeroTweaks.Modules;

namespace ZeroTweaks.Tests;

/// <summary>The loot chat lines the Loot Roll Tracker turns into events.</summary>
public class LootChatParserTests
{
    /// <summary>
    /// A fixed time, so OccurredAt can be compared exactly.
    /// </summary>
    private static readonly DateTimeOffset At = new(2024, 5, 1, 20, 0, 0, TimeSpan.Zero);

    private static ParsedLootEvent Parse(string line)
    {
        Assert.True(LootChatParser.TryParse(line, At, out var parsed), line);
        Assert.NotNull(parsed);
        Assert.Equal(At, parsed.OccurredAt);
        return parsed;
    }

    [Fact]
    public void ItemAdded_drops_the_article_and_the_games_inline_icons()
    {
        // The private-use character before the name and the leading The are both expected to be
        // absent from ItemName.
        var parsed = Parse("The \uE0BBAugmented Ring of Healing has been added to the loot list.");

        Assert.Equal(ParsedLootEventKind.ItemAdded, parsed.Kind);
        Assert.Equal("Augmented Ring of Healing", parsed.ItemName);
    }

    /// <summary>
    /// Your own roll gives an empty player name; a Pass line has no number, so RollValue is -1.
    /// </summary>
    [Theory]
    [InlineData("You roll Need on the Augmented Ring. 87!", nameof(ParsedLootEventKind.SelfRoll), "", "Need", 87)]
    [InlineData("Alice Example rolls Greed on the Augmented Ring. 42!", nameof(ParsedLootEventKind.Roll), "Alice Example", "Greed", 42)]
    [InlineData("Alice Example rolls Pass on the Augmented Ring.", nameof(ParsedLootEventKind.Roll), "Alice Example", "Pass", -1)]
    public void Rolls_carry_player_type_and_value(string line, string kind, string player, string type, int value)
    {
        var parsed = Parse(line);

        Assert.Equal(Enum.Parse<ParsedLootEventKind>(kind), parsed.Kind);
        Assert.Equal(player, parsed.PlayerName);
        Assert.Equal(type, parsed.RollType);
        Assert.Equal(value, parsed.RollValue);
        Assert.Equal("Augmented Ring", parsed.ItemName);
    }

    [Theory]
    [InlineData("You cast your lot for the Augmented Ring.", nameof(ParsedLootEventKind.SelfLotCast), "")]
    [InlineData("Alice Example casts her lot for the Augmented Ring.", nameof(ParsedLootEventKind.LotCast), "Alice Example")]
    [InlineData("Alice Example obtains the Augmented Ring.", nameof(ParsedLootEventKind.Obtained), "Alice Example")]
    [InlineData("The Augmented Ring is lost.", nameof(ParsedLootEventKind.Lost), "")]
    public void Lot_casts_obtained_and_lost_items_are_recognised(string line, string kind, string player)
    {
        var parsed = Parse(line);

        Assert.Equal(Enum.Parse<ParsedLootEventKind>(kind), parsed.Kind);
        Assert.Equal(player, parsed.PlayerName);
        Assert.Equal("Augmented Ring", parsed.ItemName);
        // Lines that carry no roll also report -1.
        Assert.Equal(-1, parsed.RollValue);
    }

    [Theory]
    [InlineData("Alice Example uses Cure.")]
    [InlineData("")]
    public void A_line_that_is_no_loot_notice_is_rejected(string line)
    {
        // On failure the out value is null.
        Assert.False(LootChatParser.TryParse(line, At, out var parsed));
        Assert.Null(parsed);
    }

    [Fact]
    public void Chat_pair_of_prefix_names_the_same_item_as_the_native_window()
    {
        // Case, a trailing period and a leading pair of on either side are all ignored.
        Assert.True(LootChatParser.AreItemNamesEquivalent("pair of Augmented Boots.", "augmented boots"));
        Assert.True(LootChatParser.AreItemNamesEquivalent("Augmented Boots", "Pair of Augmented Boots"));
        Assert.False(LootChatParser.AreItemNamesEquivalent("Augmented Boots", "Augmented Gloves"));
    }
}
