// Stand-in for the game and Dalamud (neither is available here): the one sink every printed line goes through.
namespace HostStandIn;

/// <summary>Where the stand-in library prints what the player would see; tests may replace <see cref="Sink"/>.</summary>
public static class HostOutput
{
    /// <summary>The line sink (default: the console).</summary>
    public static Action<string> Sink { get; set; } = Console.WriteLine;

    /// <summary>Prints one line through the sink.</summary>
    public static void WriteLine(string line) => Sink(line);
}
