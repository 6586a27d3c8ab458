/*
 * Sets up the Recruit Members editor and captures it as a template with
 * PartyFinderTemplateService. It then changes every field, applies the template, and captures
 * again to compare category, duty, comment and password with the original.
 */
namespace ZeroTweaks.Tests;

/// <summary>A PF template captured from the game's Recruit Members editor and loaded back into it.</summary>
public class PartyFinderTemplateJobTests
{
    [Fact]
    public void A_captured_template_loads_back_into_a_changed_recruit_editor_and_is_verified()
    {
        using var host = new HostRun();
        var service = host.Session.Plugin.PartyFinderTemplateService;
        host.Run(
            "recruit open",
            "recruit category HighEndDuty",
            "recruit duty The Unending Coil of Bahamut (Ultimate)",
            "recruit comment UCoB prog, know the fight",
            "recruit password 1234");

        Assert.True(service.TryCapture("UCoB prog", out var template, out var status), status);
        host.Session.Plugin.Configuration.PartyFinderTemplates.Add(template);
        var output = host.Run("/zt templates", "frame");
        Assert.Contains("High-end Duty • Duty #280 • Data Center • 8 slots", output);

        // Every captured field is changed, so the read-back can only pass if applying wrote each
        // value again.
        host.Run("recruit category Dungeon", "recruit duty Sastasha", "recruit comment farm", "recruit password none");
        var reports = new List<string>();
        Assert.True(service.TryApplyAndOpen(template, reports.Add, out status), status);
        // Applying completes over later frames and reports through the callback. Frames run five
        // at a time until one report arrives or 200 ticks have passed.
        for (var ticks = 0; reports.Count == 0 && ticks < 200; ticks += 5)
            host.Run("frame 5");

        Assert.Equal("Loaded \"UCoB prog\" into Recruit Members and verified every value.", Assert.Single(reports));
        Assert.True(service.TryCapture("read back", out var loaded, out status), status);
        Assert.Equal((template.SelectedCategory, template.SelectedDutyId, template.Comment, template.Password),
            (loaded.SelectedCategory, loaded.SelectedDutyId, loaded.Comment, loaded.Password));
        Assert.Equal((ushort)1234, loaded.Password);
    }
}
