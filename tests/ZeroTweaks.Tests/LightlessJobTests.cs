/*
 * Runs the Lightless integration with Trials ticked. The territory changes send /light toggle off
 * through the chat box, and an import sends off again. Leaving sends on only after a delay, and
 * the next entry to 1036 sends nothing.
 */
using Xunit;

namespace ZeroTweaks.Tests;

public class LightlessJobTests
{
    [Fact]
    public void TickedContentTypeTurnsLightlessOffAndBackOnAfterLeaving()
    {
        using var host = new HostRun();
        host.Run("/zt lightless", "frame", "click Enable Lightless integration", "frame", "click Trials", "frame");

        Assert.Contains("[chatbox] /light toggle off", host.Run("territory 1036", "territory 1045"));
        // An import restarts the switcher, which is then told the player is still in the trial.
        var imported = host.Run("click Dashboard", "frame", "click Copy config JSON", "frame", "click Import from clipboard", "frame");
        Assert.Equal("[chatbox] /light toggle off", imported.Split('\n').Last(line => line.StartsWith("[chatbox]")));
        var restored = host.Run("territory 128", "wait 0.5");
        Assert.DoesNotContain("/light toggle on", restored);
        // Polls in steps of 0.1 s, up to 300 of them or about 30 s, because the toggle back on
        // comes late.
        for (var attempt = 0; attempt < 300 && !restored.Contains("[chatbox]"); attempt++)
            restored += host.Run("wait 0.1");
        Assert.Contains("[chatbox] /light toggle on", restored);
        Assert.DoesNotContain("[chatbox]", host.Run("territory 1036"));
        Assert.True(host.Session.Plugin.Configuration.DisabledContentTypes["Trials"]);
    }
}
