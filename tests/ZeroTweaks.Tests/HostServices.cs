using System.Reflection;
using HostStandIn;

namespace ZeroTweaks.Tests;

/// <summary>Gives Plugin's static services the stand-ins, the way the host injects them.</summary>
internal static class HostServices
{
    /// <summary>Sets Plugin.Log to the log stand-in and returns the lines it prints from now on.</summary>
    public static List<string> UseLogStandIn()
    {
        var lines = new List<string>();
        HostOutput.Sink = line => { lock (lines) lines.Add(line); };
        typeof(Plugin).GetProperty(nameof(Plugin.Log), BindingFlags.Static | BindingFlags.NonPublic)!.SetValue(null, new LogStandIn());
        return lines;
    }
}
