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
        Assert.DoesNotContain("/light toggle on", host.Run("territory 128", "wait 0.5"));
        Assert.Contains("[chatbox] /light toggle on", host.Run("wait 8"));
        Assert.DoesNotContain("[chatbox]", host.Run("territory 1036"));
        Assert.True(host.Session.Plugin.Configuration.DisabledContentTypes["Trials"]);
    }
}
