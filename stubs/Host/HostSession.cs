// Stand-in for Dalamud's plug-in loader (the game and Dalamud are not available here): creates the
// stand-in services, injects them into Plugin's [PluginService] properties, constructs Plugin and
// carries out the typed lines of ../shared/HOST.md.
using System.Diagnostics;
using System.Text.RegularExpressions;
using Dalamud.Game.ClientState.Conditions;
using ZeroTweaks;

namespace HostStandIn;

public sealed class HostSession : IDisposable
{
    private readonly PluginInterfaceStandIn pluginInterface;
    private readonly FrameworkStandIn framework = new();
    private readonly ChatGuiStandIn chatGui = new();
    private readonly CommandManagerStandIn commandManager = new();
    private readonly DtrBarStandIn dtrBar = new();
    private readonly ConditionStandIn condition = new();
    private readonly ClientStateStandIn clientState = new();
    private readonly DutyStateStandIn dutyState = new();
    private readonly PartyListStandIn partyList = new();
    private readonly ObjectTableStandIn objectTable = new();

    public HostSession(string configDirectory)
    {
        pluginInterface = new PluginInterfaceStandIn(configDirectory, typeof(Plugin).Assembly.Location);
        object[] services =
        [
            pluginInterface, new LogStandIn(), framework, chatGui, commandManager, dtrBar, condition, clientState,
            dutyState, partyList, objectTable, new DataManagerStandIn(), new NotificationManagerStandIn(),
            new TextureProvider(), new PartyFinderStandIn(), new GameGuiStandIn(), new SigScannerStandIn(),
        ];
        // Dalamud does not load a plug-in whose service it cannot supply. This stub only prints
        // the name of each property it could not fill, then still constructs Plugin with that
        // property left unset.
        foreach (var missing in ServiceInjector.Inject(typeof(Plugin), services))
            HostOutput.WriteLine($"[host] no stand-in for the service {missing}");
        Plugin = new Plugin();
    }

    public Plugin Plugin { get; }

    /// <summary>Carries out one typed line; false once the line is "quit".</summary>
    public bool Execute(string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith('#')) return true;
        var space = line.IndexOf(' ');
        var word = space < 0 ? line : line[..space];
        var rest = space < 0 ? string.Empty : line[(space + 1)..].Trim();
        var parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (word)
        {
            case "quit":
                return false;
            case var command when command.StartsWith('/'):
                if (!commandManager.Invoke(line)) HostOutput.WriteLine($"[chatbox] {line}");
                break;
            case "frame":
                Tick(parts.Length > 0 ? int.Parse(parts[0]) : 1);
                pluginInterface.RaiseDraw();
                break;
            case "wait":
                var stopwatch = Stopwatch.StartNew();
                var seconds = double.Parse(rest, System.Globalization.CultureInfo.InvariantCulture);
                while (stopwatch.Elapsed.TotalSeconds < seconds)
                {
                    framework.Tick();
                    Thread.Sleep(20);
                }
                break;
            case "click":
                ImGuiHost.QueueClick(rest);
                break;
            case "input":
                ImGuiHost.QueueInputLine(rest);
                break;
            case "drag" when rest.Contains(" -> ", StringComparison.Ordinal):
                var drag = rest.Split(" -> ", 2);
                ImGuiHost.QueueDrag(drag[0], drag[1]);
                break;
            case "clipboard":
                if (rest.Length == 0) HostOutput.WriteLine($"[clipboard] {ImGuiHost.Clipboard}");
                else ImGuiHost.Clipboard = rest;
                break;
            case "player":
                objectTable.SetLocalPlayer(rest.Split('@', 2)[0].Trim());
                break;
            case "party":
                partyList.Set(Regex.Matches(rest, @"\s*([^@]+?)@(\S+?):(\d+)")
                    .Select(match => (match.Groups[1].Value, match.Groups[2].Value, uint.Parse(match.Groups[3].Value))));
                break;
            case "chat":
                chatGui.Receive(int.Parse(parts[0]), rest[(rest.IndexOf(' ') + 1)..]);
                break;
            case "duty" when parts.Length == 2 && parts[0] == "complete":
                dutyState.Complete(uint.Parse(parts[1]));
                break;
            case "duty":
                condition.Set(ConditionFlag.BoundByDuty, rest == "on");
                break;
            case "territory":
                clientState.ChangeTerritory(ushort.Parse(rest));
                break;
            case "loot" when parts.Length == 2 && parts[1] == "clear":
                LootStandIn.Clear(int.Parse(parts[0]));
                break;
            case "loot":
                LootStandIn.Set(int.Parse(parts[0]), uint.Parse(parts[1]),
                    float.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture));
                break;
            case "pf" when parts.Length > 0 && parts[0] == "file":
                PartyFinderBoard.LoadFile(rest[5..].Trim());
                break;
            case "pf" when rest == "close":
                PartyFinderBoard.Hide();
                break;
            case "pf":
                PartyFinderBoard.ReceiveOne(rest);
                break;
            case "recruit":
                PartyFinderBoard.Recruit(parts[0], rest[(parts[0].Length)..].Trim());
                break;
            case "installer" when rest is "open" or "settings":
                if (rest == "open") pluginInterface.OpenMainUi();
                else pluginInterface.OpenConfigUi();
                break;
            case "dtr":
                if (!dtrBar.Click(rest == "rightclick")) HostOutput.WriteLine("[host] no status-bar entry to click");
                break;
            default:
                HostOutput.WriteLine($"[host] unknown input: {line}");
                break;
        }
        return true;
    }

    private void Tick(int count)
    {
        for (var tick = 0; tick < count; tick++) framework.Tick();
    }

    public void Dispose() => Plugin.Dispose();
}
