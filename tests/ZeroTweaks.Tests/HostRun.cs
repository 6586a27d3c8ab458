using HostStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZeroTweaks.Tests;

/// <summary>
/// Starts the plug-in through the host's stand-in services in a fresh config folder and carries
/// out typed lines as a player would, collecting what is printed.
/// </summary>
internal sealed class HostRun : IDisposable
{
    private readonly List<string> lines = [];

    public HostRun(string? configDirectory = null)
    {
        ConfigDirectory = configDirectory ?? Directory.CreateTempSubdirectory("zt-test-").FullName;
        HostOutput.Sink = lines.Add;
        ImGuiHost.Reset();
        PartyFinderBoard.Reset();
        Session = new HostSession(ConfigDirectory);
    }

    public string ConfigDirectory { get; }

    public HostSession Session { get; }

    /// <summary>Carries out the lines and returns what they printed, one line each.</summary>
    public string Run(params string[] input)
    {
        var start = lines.Count;
        foreach (var line in input) Session.Execute(line);
        return string.Join("\n", lines.Skip(start));
    }

    public void Dispose()
    {
        Session.Dispose();
        HostOutput.Sink = Console.WriteLine;
    }
}
