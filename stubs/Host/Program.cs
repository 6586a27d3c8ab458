// Stand-in for Dalamud (the game and Dalamud are not available here): loads ZeroTweaks and drives it
// from typed lines until "quit" or the end of input. Options: --config DIR, --ollama.
using HostStandIn;

var configDirectory = Path.Combine(Environment.CurrentDirectory, "zerotweaks-config");
var startOllama = false;
for (var index = 0; index < args.Length; index++)
{
    if (args[index] == "--config" && index + 1 < args.Length) configDirectory = Path.GetFullPath(args[++index]);
    else if (args[index] == "--ollama") startOllama = true;
}

using var ollama = startOllama ? new OllamaStandIn() : null;
using var session = new HostSession(configDirectory);
string? line;
while ((line = Console.ReadLine()) != null)
{
    try
    {
        if (!session.Execute(line)) break;
    }
    catch (Exception exception) when (exception is FormatException or IndexOutOfRangeException or ArgumentException or IOException)
    {
        HostOutput.WriteLine($"[host] cannot read \"{line}\": {exception.Message}");
    }
}
