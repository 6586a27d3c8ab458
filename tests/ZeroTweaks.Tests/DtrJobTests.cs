/*
 * Follows the server bar entry printed as [dtr]: its counts after one posted listing, the ZT label
 * dropped by the Show ZT label click and matched by the preview, and its removal.
 */
using Xunit;

namespace ZeroTweaks.Tests;

public class DtrJobTests
{
    [Fact]
    public void EntryTextFollowsMatchCountAndLabelSetting()
    {
        using var host = new HostRun();
        Assert.Contains("[dtr] ZT PF 0 Search 0 Loot 0", host.Run("/zt dtr on"));

        var output = host.Run("/zt pf on",
            "pf {\"id\":501,\"leader\":\"Gil Giver\",\"world\":\"Twintania\",\"duty\":4,\"description\":\"1.5m gil per clear\"}",
            "frame");
        Assert.Contains("[dtr] ZT PF 1 Search 0 Loot 0", output);

        output = host.Run("/zt", "click Show ZT label", "frame", "frame");
        Assert.Contains("[dtr] PF 1 Search 0 Loot 0", output);
        Assert.Contains("Preview: PF 1 Search 0 Loot 0", output);
        Assert.Contains("[dtr] (removed)", host.Run("/zt dtr off"));
    }
}
