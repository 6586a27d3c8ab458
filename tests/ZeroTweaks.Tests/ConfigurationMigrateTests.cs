/*
 * Checks what Configuration.Migrate makes of saved settings read by Newtonsoft.Json. A version 1
 * file is carried to version 16 with its old fields mapped and some values reset. The old sound
 * flag survives only from version 8 up, and a version 16 file is still repaired. Migrate returns
 * true when it changed something and false for a fresh Configuration.
 */
using Newtonsoft.Json;

namespace ZeroTweaks.Tests;

/// <summary>What a saved configuration from an older version becomes when the plug-in loads it.</summary>
public class ConfigurationMigrateTests
{
    /// <summary>
    /// Deserializes only, so each test calls Migrate itself and can check its result.
    /// </summary>
    private static Configuration Load(string json) => JsonConvert.DeserializeObject<Configuration>(json)!;

    [Theory]
    [InlineData(true, LootAutoOpenMode.WhenPlayerRolls)]
    [InlineData(false, LootAutoOpenMode.Never)]
    public void A_version_1_config_maps_its_auto_open_flag_and_reaches_the_current_version(bool autoOpen, LootAutoOpenMode mode)
    {
        // With $$ the single braces stay JSON, and {{...}} inserts the flag as the literal true or
        // false.
        var configuration = Load($$"""
            {"Version":1,"LootWindowAutoOpen":{{(autoOpen ? "true" : "false")}},"LootCompletedCollapseDelaySeconds":30,
             "PartyFinderGilNotificationSound":true,"ShowDtrBarEntry":true,"UiBuilderProjects":null,"PartyFinderSearch":null}
            """);

        Assert.True(configuration.Migrate());

        Assert.Equal(16, configuration.Version);
        Assert.Equal(mode, configuration.LootAutoOpenMode);
        // The stored delay of 30 is expected back as 8, and the enabled bar entry as off.
        Assert.Equal(8, configuration.LootCompletedCollapseDelaySeconds);
        Assert.False(configuration.ShowDtrBarEntry);
        Assert.Equal(0, configuration.PartyFinderGilNotificationSoundId);
        Assert.NotNull(configuration.UiBuilderProjects);
        Assert.Equal(1, configuration.PartyFinderSearch.MinimumOpenSlots);
    }

    [Theory]
    [InlineData(8, 1)]
    [InlineData(7, 0)]
    public void The_old_sound_flag_becomes_sound_1_only_when_it_survives_the_version_8_reset(int version, int soundId)
    {
        var configuration = Load($$"""{"Version":{{version}},"PartyFinderGilNotificationSound":true,"LootAutoOpenMode":3}""");

        Assert.True(configuration.Migrate());

        Assert.Equal(soundId, configuration.PartyFinderGilNotificationSoundId);
        // A stored mode of 3 comes out as WhenResolved from both versions.
        Assert.Equal(LootAutoOpenMode.WhenResolved, configuration.LootAutoOpenMode);
    }

    [Fact]
    public void A_current_config_is_still_repaired_and_reports_the_change()
    {
        var configuration = Load("""
            {"Version":16,"PartyFinderGilNotificationSoundId":20,"PartyFinderTemplates":null,
             "PartyFinderSearch":{"MinimumOpenSlots":0,"AllowedCategories":["Raids"," ","raids"],"AllowedDutyIds":[0,7,7]}}
            """);

        Assert.True(configuration.Migrate());

        // A sound id of 20 is expected back as 16.
        Assert.Equal(16, configuration.PartyFinderGilNotificationSoundId);
        Assert.NotNull(configuration.PartyFinderTemplates);
        Assert.Equal(1, configuration.PartyFinderSearch.MinimumOpenSlots);
        // The blank entry and the second, differently cased raids are removed, as are duty id 0
        // and the repeated 7.
        Assert.Equal(new[] { "Raids" }, configuration.PartyFinderSearch.AllowedCategories);
        Assert.Equal(new uint[] { 7 }, configuration.PartyFinderSearch.AllowedDutyIds);
        Assert.False(new Configuration().Migrate());
    }
}
