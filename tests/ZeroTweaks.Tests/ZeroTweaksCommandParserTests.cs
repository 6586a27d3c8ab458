/*
 * Checks ZeroTweaksCommandParser.Parse. Arguments are trimmed and compared ignoring case, and each
 * known word maps to one action. "on" and "off" fill Enabled, theme names fill Theme, and "pf min"
 * or "gil min" reads a gil amount into Number. Unknown words, bad values and extra trailing words
 * all give Unknown.
 */
using ZeroTweaks.Modules;

namespace ZeroTweaks.Tests;

/// <summary>The /zt arguments and the actions they ask for.</summary>
public class ZeroTweaksCommandParserTests
{
    /// <summary>
    /// Null toggles the main window, "gil" acts as "pf", and "search" acts as "pf search". A bare
    /// "theme" shows help rather than changing anything.
    /// </summary>
    [Theory]
    [InlineData(null, nameof(ZeroTweaksCommandAction.ToggleMain), null)]
    [InlineData("  HISTORY ", nameof(ZeroTweaksCommandAction.OpenHistory), null)]
    [InlineData("loot", nameof(ZeroTweaksCommandAction.OpenLoot), null)]
    [InlineData("loot off", nameof(ZeroTweaksCommandAction.SetLootEnabled), false)]
    [InlineData("loot on now", nameof(ZeroTweaksCommandAction.Unknown), null)]
    [InlineData("loot maybe", nameof(ZeroTweaksCommandAction.Unknown), null)]
    [InlineData("gil", nameof(ZeroTweaksCommandAction.OpenPartyFinder), null)]
    [InlineData("pf on", nameof(ZeroTweaksCommandAction.SetPartyFinderEnabled), true)]
    [InlineData("pf clear", nameof(ZeroTweaksCommandAction.ClearPartyFinder), null)]
    [InlineData("pf templates", nameof(ZeroTweaksCommandAction.OpenPartyFinderTemplates), null)]
    [InlineData("pf search", nameof(ZeroTweaksCommandAction.OpenPartyFinderSearch), null)]
    [InlineData("pf search on", nameof(ZeroTweaksCommandAction.SetPartyFinderSearchEnabled), true)]
    [InlineData("search", nameof(ZeroTweaksCommandAction.OpenPartyFinderSearch), null)]
    [InlineData("search off", nameof(ZeroTweaksCommandAction.SetPartyFinderSearchEnabled), false)]
    [InlineData("search clear", nameof(ZeroTweaksCommandAction.ClearPartyFinderSearch), null)]
    [InlineData("search clear now", nameof(ZeroTweaksCommandAction.Unknown), null)]
    [InlineData("dtr", nameof(ZeroTweaksCommandAction.ShowStatus), null)]
    [InlineData("dtr on", nameof(ZeroTweaksCommandAction.SetDtrEnabled), true)]
    [InlineData("theme", nameof(ZeroTweaksCommandAction.ShowHelp), null)]
    [InlineData("theme pink", nameof(ZeroTweaksCommandAction.Unknown), null)]
    [InlineData("?", nameof(ZeroTweaksCommandAction.ShowHelp), null)]
    [InlineData("dance", nameof(ZeroTweaksCommandAction.Unknown), null)]
    public void Arguments_map_to_their_action(string? args, string action, bool? enabled)
    {
        var request = ZeroTweaksCommandParser.Parse(args);

        Assert.Equal(Enum.Parse<ZeroTweaksCommandAction>(action), request.Action);
        Assert.Equal(enabled, request.Enabled);
        // None of these actions carries an amount.
        Assert.Null(request.Number);
    }

    [Theory]
    [InlineData("theme neon", ZeroTweaksVisualTheme.CrimsonNeon)]
    [InlineData("theme Zero-Loot", ZeroTweaksVisualTheme.ZeroLoot)]
    [InlineData("theme toggle", null)]
    public void Theme_names_set_that_theme_and_toggle_leaves_it_open(string args, ZeroTweaksVisualTheme? theme)
    {
        // "toggle" still gives SetTheme, but names no theme, so Theme stays null.
        var request = ZeroTweaksCommandParser.Parse(args);

        Assert.Equal(ZeroTweaksCommandAction.SetTheme, request.Action);
        Assert.Equal(theme, request.Theme);
    }

    [Theory]
    [InlineData("pf min 1.5m", 1_500_000)]
    [InlineData("pf   min 500k", 500_000)]
    [InlineData("gil min 250000", 250_000)]
    [InlineData("pf min 0.0005k", 1)]
    public void Pf_min_reads_gil_amounts(string args, int amount)
    {
        var request = ZeroTweaksCommandParser.Parse(args);

        Assert.Equal(ZeroTweaksCommandAction.SetPartyFinderMinimum, request.Action);
        Assert.Equal(amount, request.Number);
    }

    [Theory]
    [InlineData("pf min 1,000,000")]
    [InlineData("pf min 1000m")]
    [InlineData("pf min 1 m")]
    [InlineData("pf min")]
    public void Pf_min_with_an_invalid_amount_is_unknown(string args)
    {
        var request = ZeroTweaksCommandParser.Parse(args);

        Assert.Equal(ZeroTweaksCommandAction.Unknown, request.Action);
        Assert.Null(request.Number);
    }
}
