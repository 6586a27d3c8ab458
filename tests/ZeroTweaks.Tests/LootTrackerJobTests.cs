/*
 * Drives the Loot Roll Tracker end to end through host lines. The local player and party are set,
 * and a duty starts in territory 1226. Chat lines of types 62 and 65 add an item, two rolls and
 * the winner, and ending the duty saves the run. It checks the Zero Loot window text and the
 * loot-history.json written in the config folder.
 */
using Newtonsoft.Json;
using ZeroTweaks.Modules;

namespace ZeroTweaks.Tests;

/// <summary>The Loot Roll Tracker run as a player would: chat lines in a duty become a drop in Zero Loot and the history.</summary>
public class LootTrackerJobTests
{
    [Fact]
    public void A_drop_from_chat_lines_is_shown_resolved_and_written_to_the_duty_history()
    {
        using var host = new HostRun();
        // The chat lines run the world Odin straight onto the name, and the tracker is expected to
        // record the party name Alisaie Example. The Cure line is not a loot notice.
        var output = host.Run(
            "player Raiden Example@Lich",
            "party Raiden Example@Lich:19 Alisaie Example@Odin:24 Thancred Example@Lich:30",
            "territory 1226",
            "duty on",
            "/zt loot on",
            "frame",
            "chat 62 The Augmented Lunar Envoy's Ring has been added to the loot list.",
            "chat 65 Alisaie ExampleOdin rolls Need on the Augmented Lunar Envoy's Ring. 74!",
            "chat 65 Thancred Example rolls Greed on the Augmented Lunar Envoy's Ring. 51!",
            "chat 62 Alisaie ExampleOdin obtains the Augmented Lunar Envoy's Ring.",
            "chat 62 Alisaie Example uses Cure.",
            "frame",
            "duty off");

        Assert.Contains("== Zero Loot ==", output);
        Assert.Contains("AWARDED • Alisaie Example", output);
        Assert.Contains("NEED  74", output);
        Assert.Contains("GREED  51", output);

        var duties = JsonConvert.DeserializeObject<List<DutyLootHistory>>(
            File.ReadAllText(Path.Combine(host.ConfigDirectory, "ZeroTweaks", "loot-history.json")))!;
        var duty = Assert.Single(duties);
        Assert.Equal("AAC Light-heavyweight M1 (Savage)", duty.DutyName);
        Assert.NotNull(duty.EndedAt);
        var drop = Assert.Single(duty.Drops);
        Assert.Equal(33924u, drop.ItemId);
        Assert.Equal("Alisaie Example", drop.WinnerName);
        // Raiden Example, in the party but with no roll line, is recorded as an inferred Pass of
        // -1 after the actual rolls.
        Assert.Equal(
            ["Alisaie Example Need 74 None", "Thancred Example Greed 51 None", "Raiden Example Pass -1 Inferred"],
            drop.Rolls.Select(roll => $"{roll.PlayerName} {roll.RollType} {roll.RollValue} {roll.PassSource}"));
    }
}
