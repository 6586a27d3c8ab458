/*
 * Checks PartyFinderGilMatcher.TryMatch on sample descriptions. Paid offers match and report the
 * largest amount found. Plain text, non-gil rewards, "WTS" sales and null do not match and give a
 * null amount.
 */
using ZeroTweaks.Modules;

namespace ZeroTweaks.Tests;

/// <summary>Which Party Finder descriptions the Gil scanner treats as paid offers, and for how much.</summary>
public class PartyFinderGilMatcherTests
{
    /// <summary>
    /// "Gil" with no amount still matches, with a null amount. With several amounts, such as 2m and
    /// 500k, the 2,000,000 is the one reported.
    /// </summary>
    [Theory]
    [InlineData("1.5m gil per clear", 1_500_000L)]
    [InlineData("500k for help", 500_000L)]
    [InlineData("3M for 10 people, be on time", 3_000_000L)]
    [InlineData("Paying 1,500,000 gil for a clear", 1_500_000L)]
    [InlineData("Paying 1,5 mio", 1_500_000L)]
    [InlineData("Prog party: 2m for the kill, 500k each for helpers", 2_000_000L)]
    [InlineData("Selling? No! Need help, 4m gil reward", 4_000_000L)]
    [InlineData("We pay in gil, DM me", null)]
    public void Offers_match_with_their_highest_amount(string description, long? amount)
    {
        Assert.True(PartyFinderGilMatcher.TryMatch(description, out var gil));
        Assert.Equal(amount, gil);
    }

    [Theory]
    [InlineData("Savage prog, chill vibes")]
    [InlineData("Farming 3m exp on the side")]
    [InlineData("Reward: 300 tomestones")]
    [InlineData("WTS 5m gil each")]
    [InlineData(null)]
    public void Texts_without_a_paid_gil_offer_do_not_match(string? description)
    {
        Assert.False(PartyFinderGilMatcher.TryMatch(description, out var gil));
        Assert.Null(gil);
    }
}
