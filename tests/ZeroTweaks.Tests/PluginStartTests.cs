/*
 * Starts the plugin under HostRun to check the /zt command, that the chosen theme is saved, and
 * window navigation. It also checks that a version 1 config is backed up and migrated to version
 * 16 on start.
 */
using Xunit;

namespace ZeroTweaks.Tests;

public class PluginStartTests
{
    [Fact]
    public void ZtCommandOpensTheMainWindowAndThemeIsSaved()
    {
        using var host = new HostRun();
        var output = host.Run("/zt", "frame", "/zt theme neon", "/zt nonsense");

        Assert.Contains("== ZeroTweaks ==", output);
        Assert.Contains("[chat] [ZeroTweaks] Theme: Crimson Neon.", output);
        Assert.Contains("[chat error] [ZeroTweaks] Unknown command \"nonsense\"", output);
        Assert.Equal(ZeroTweaksVisualTheme.CrimsonNeon, host.Session.Plugin.Configuration.VisualTheme);
        // The theme is written to ZeroTweaks.json as its number, so CrimsonNeon is saved as 1.
        Assert.Contains("\"VisualTheme\": 1", File.ReadAllText(Path.Combine(host.ConfigDirectory, "ZeroTweaks.json")));

        // No browser opens here, so the Support button's failure is logged.
        Assert.Contains("[log Warning] Could not open https://support.example/zerotweaks", host.Run("click Heart", "frame"));
        Assert.Contains("Loot Roll Tracker (selected)", host.Run("click Loot Roll Tracker", "frame", "frame"));
        // A second /zt toggles the main window closed, so no "==" heading is drawn.
        Assert.DoesNotContain("==", host.Run("/zt", "frame"));
        Assert.Contains("Dashboard (selected)", host.Run("installer settings", "frame"));
    }

    [Fact]
    public void OldConfigIsBackedUpAndMigratedOnStart()
    {
        var directory = Directory.CreateTempSubdirectory("zt-test-").FullName;
        // A version 1 file with LootWindowAutoOpen false, which migration must turn into
        // LootAutoOpenMode.Never.
        File.WriteAllText(Path.Combine(directory, "ZeroTweaks.json"),
            "{\"$type\":\"ZeroTweaks.Configuration, ZeroTweaks\",\"Version\":1,\"LootWindowAutoOpen\":false}");

        using var host = new HostRun(directory);

        Assert.Equal(16, host.Session.Plugin.Configuration.Version);
        Assert.Equal(LootAutoOpenMode.Never, host.Session.Plugin.Configuration.LootAutoOpenMode);
        // Exactly one backup is written, and its name carries the version it was taken from.
        var backup = Assert.Single(Directory.GetFiles(Path.Combine(directory, "ZeroTweaks", "backups")));
        Assert.Contains("config-v1-before-migration", backup);
        Assert.Contains("\"Version\": 16", File.ReadAllText(Path.Combine(directory, "ZeroTweaks.json")));
    }
}
