/*
 * Exercises the Copy config JSON and Import from clipboard buttons through typed host lines. An
 * import replaces the current settings with the copied ones. Before that, it writes the settings
 * it replaces to a file under backups. Clipboard text that is not JSON reports a failure, keeps
 * the settings and writes no backup.
 */
using HostStandIn;
using Xunit;
using ZeroTweaks.Modules;

namespace ZeroTweaks.Tests;

public class ConfigurationTransferJobTests
{
    [Fact]
    public void ImportRestoresExportedSettingsWithoutDoublingListsAndBacksUpFirst()
    {
        using var host = new HostRun();
        var configuration = host.Session.Plugin.Configuration;
        configuration.PartyFinderTemplates.Add(new PartyFinderTemplate { Name = "Raid night" });
        host.Run("/zt", "click Copy config JSON", "frame");
        // Counted after the copy, so the import can be checked for appending a second set of
        // projects.
        var projects = configuration.UiBuilderProjects.Count;

        host.Run("/zt theme neon");
        configuration.PartyFinderTemplates[0].Name = "Renamed";
        var output = host.Run("click Import from clipboard", "frame", "frame");

        Assert.Contains("Configuration imported.", output);
        Assert.Equal(ZeroTweaksVisualTheme.ZeroLoot, configuration.VisualTheme);
        Assert.Equal("Raid night", Assert.Single(configuration.PartyFinderTemplates).Name);
        Assert.Equal(projects, configuration.UiBuilderProjects.Count);
        var backup = Assert.Single(Directory.GetFiles(Path.Combine(host.ConfigDirectory, "ZeroTweaks", "backups")));
        // The backup holds the rename, so it is taken just before the import overwrites the
        // settings.
        Assert.Contains("\"Name\": \"Renamed\"", File.ReadAllText(backup));
    }

    [Fact]
    public void InvalidClipboardTextChangesNothing()
    {
        using var host = new HostRun();
        host.Run("/zt theme neon");
        ImGuiHost.Clipboard = "not json";

        var output = host.Run("/zt", "click Import from clipboard", "frame", "frame");

        Assert.Contains("Import failed:", output);
        Assert.Equal(ZeroTweaksVisualTheme.CrimsonNeon, host.Session.Plugin.Configuration.VisualTheme);
        Assert.False(Directory.Exists(Path.Combine(host.ConfigDirectory, "ZeroTweaks", "backups")));
    }
}
