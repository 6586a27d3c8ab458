// Stand-in for Dalamud's services (the game and Dalamud are not available here): what the host creates, injects and drives.
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using Dalamud.Configuration;
using Dalamud.Game.Chat;
using Dalamud.Game.Command;
using Dalamud.Game.Gui.Dtr;
using Dalamud.Game.Text;
using Dalamud.Game.Text.SeStringHandling;
using Dalamud.Game.Text.SeStringHandling.Payloads;
using Dalamud.Interface.ImGuiNotification;
using Dalamud.IoC;
using Dalamud.Plugin;
using Dalamud.Plugin.Services;
using Lumina.Excel.Sheets;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace HostStandIn;

/// <summary>Fills a plug-in's [PluginService] properties.</summary>
public static class ServiceInjector
{
    /// <summary>Sets each static [PluginService] property of <paramref name="target"/> to the first service of its type; returns the names left unset.</summary>
    public static IReadOnlyList<string> Inject(Type target, IEnumerable<object> services)
    {
        List<string> missing = [];
        foreach (PropertyInfo property in target.GetProperties(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                     .Where(property => property.IsDefined(typeof(PluginServiceAttribute))))
        {
            object? service = services.FirstOrDefault(property.PropertyType.IsInstanceOfType);
            if (service == null) missing.Add(property.Name);
            else property.SetValue(null, service);
        }

        return missing;
    }
}

/// <summary>The plug-in's interface: config file <c>&lt;dir&gt;/&lt;name&gt;.json</c> and config folder <c>&lt;dir&gt;/&lt;name&gt;</c>.</summary>
public sealed class PluginInterfaceStandIn(string configDirectory, string assemblyLocation, string internalName = "ZeroTweaks") : IDalamudPluginInterface
{
    private static readonly JsonSerializerSettings Settings = new()
    {
        TypeNameHandling = TypeNameHandling.Auto,
        Formatting = Formatting.Indented,
        SerializationBinder = new LoadedTypesBinder(),
    };

    /// <summary>The UI builder whose events the host raises.</summary>
    public UiBuilderStandIn UiBuilder { get; } = new();

    IUiBuilder IDalamudPluginInterface.UiBuilder => UiBuilder;

    public FileInfo AssemblyLocation => new(assemblyLocation);

    /// <summary>The saved configuration file.</summary>
    public string ConfigFile => Path.Combine(configDirectory, internalName + ".json");

    public IPluginConfiguration? GetPluginConfig() =>
        File.Exists(ConfigFile) ? JsonConvert.DeserializeObject<IPluginConfiguration>(File.ReadAllText(ConfigFile), Settings) : null;

    public void SavePluginConfig(IPluginConfiguration? configuration)
    {
        if (configuration == null) return;
        Directory.CreateDirectory(configDirectory);
        File.WriteAllText(ConfigFile, JsonConvert.SerializeObject(configuration, typeof(IPluginConfiguration), Settings));
    }

    public string GetPluginConfigDirectory() => Directory.CreateDirectory(Path.Combine(configDirectory, internalName)).FullName;

    /// <summary>Draws one frame: raises UiBuilder.Draw.</summary>
    public void RaiseDraw() => UiBuilder.RaiseDraw();

    /// <summary>The player opens the plug-in's main window from the plug-in list.</summary>
    public void OpenMainUi() => UiBuilder.RaiseOpenMainUi();

    /// <summary>The player opens the plug-in's settings from the plug-in list.</summary>
    public void OpenConfigUi() => UiBuilder.RaiseOpenConfigUi();

    // The stored type name is looked up among the loaded assemblies when the default lookup fails.
    private sealed class LoadedTypesBinder : DefaultSerializationBinder
    {
        private static Type? FindLoaded(string typeName) =>
            AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType(typeName)).FirstOrDefault(type => type != null);

        public override Type BindToType(string? assemblyName, string typeName)
        {
            try
            {
                return base.BindToType(assemblyName, typeName);
            }
            catch (JsonSerializationException) when (FindLoaded(typeName) is { } type)
            {
                return type;
            }
        }
    }
}

public sealed class UiBuilderStandIn : IUiBuilder
{
    public event Action? Draw;
    public event Action? OpenMainUi;
    public event Action? OpenConfigUi;

    /// <summary>Raises Draw.</summary>
    public void RaiseDraw() => Draw?.Invoke();

    /// <summary>Raises OpenMainUi.</summary>
    public void RaiseOpenMainUi() => OpenMainUi?.Invoke();

    /// <summary>Raises OpenConfigUi.</summary>
    public void RaiseOpenConfigUi() => OpenConfigUi?.Invoke();
}

/// <summary>Prints "[log &lt;Level&gt;] message"; Debug lines are not printed.</summary>
public sealed class LogStandIn : IPluginLog
{
    public void Debug(string messageTemplate, params object?[] values) => Debug(null, messageTemplate, values);
    public void Debug(Exception? exception, string messageTemplate, params object?[] values)
    {
    }

    public void Warning(string messageTemplate, params object?[] values) => Write("Warning", null, messageTemplate, values);
    public void Warning(Exception? exception, string messageTemplate, params object?[] values) => Write("Warning", exception, messageTemplate, values);
    public void Error(string messageTemplate, params object?[] values) => Write("Error", null, messageTemplate, values);
    public void Error(Exception? exception, string messageTemplate, params object?[] values) => Write("Error", exception, messageTemplate, values);

    /// <summary>Prints one log line; "{Name}" holes in the template take the values in order.</summary>
    public static void Write(string level, Exception? exception, string messageTemplate, params object?[] values)
    {
        int next = 0;
        string message = values.Length == 0
            ? messageTemplate
            : Regex.Replace(messageTemplate, @"\{[^{}]+\}", hole =>
                next < values.Length ? Convert.ToString(values[next++], CultureInfo.InvariantCulture) ?? string.Empty : hole.Value);
        HostOutput.WriteLine($"[log {level}] {message}{(exception == null ? "" : $" ({exception.GetType().Name}: {exception.Message})")}");
    }
}

/// <summary>The game's frame loop; the host calls <see cref="Tick"/>.</summary>
public sealed class FrameworkStandIn : IFramework
{
    private readonly object gate = new();
    private readonly List<Scheduled> scheduled = [];
    private int threadId = Environment.CurrentManagedThreadId;
    private long ticks;

    public event Action<IFramework>? Update;

    public bool IsInFrameworkUpdateThread => Environment.CurrentManagedThreadId == threadId;

    /// <summary>Runs the action on a later tick: at least delayTicks + 1 ticks from now and after the delay has passed.</summary>
    public Task RunOnTick(Action action, TimeSpan delay = default, int delayTicks = default, CancellationToken cancellationToken = default)
    {
        TaskCompletionSource completion = new();
        lock (gate)
            scheduled.Add(new Scheduled(action, ticks + Math.Max(delayTicks, 0) + 1, DateTime.UtcNow + delay, cancellationToken, completion));
        return completion.Task;
    }

    /// <summary>One frame: updates the native loot timers, runs due RunOnTick actions (cancelled ones end cancelled), then the Update handlers.</summary>
    public void Tick()
    {
        threadId = Environment.CurrentManagedThreadId;
        DateTime now = DateTime.UtcNow;
        List<Scheduled> due;
        lock (gate)
        {
            ticks++;
            due = scheduled.Where(item => item.Token.IsCancellationRequested || (ticks >= item.DueTick && now >= item.DueAt)).ToList();
            scheduled.RemoveAll(due.Contains);
        }

        LootStandIn.Update();
        foreach (Scheduled item in due)
        {
            if (item.Token.IsCancellationRequested)
            {
                item.Completion.TrySetCanceled(item.Token);
                continue;
            }

            try
            {
                item.Action();
                item.Completion.TrySetResult();
            }
            catch (Exception ex)
            {
                item.Completion.TrySetException(ex);
            }
        }

        foreach (Action<IFramework> handler in Update?.GetInvocationList().Cast<Action<IFramework>>() ?? [])
        {
            try
            {
                handler(this);
            }
            catch (Exception ex)
            {
                LogStandIn.Write("Error", ex, "A framework update handler failed.");
            }
        }
    }

    private sealed record Scheduled(Action Action, long DueTick, DateTime DueAt, CancellationToken Token, TaskCompletionSource Completion);
}

/// <summary>The chat log: prints "[chat] text" / "[chat error] text" (one line per text line).</summary>
public sealed class ChatGuiStandIn : IChatGui
{
    public event Action<IHandleableChatMessage>? ChatMessage;

    public void Print(string message) => Write("[chat]", message);
    public void Print(SeString message) => Write("[chat]", message.TextValue);
    public void PrintError(string message) => Write("[chat error]", message);

    /// <summary>A chat message of that log kind arrives; the longest item name it contains becomes an ItemPayload.</summary>
    public void Receive(int type, string text)
    {
        SeString message = text;
        Item item = GameData.Sheet<Item>()
            .Where(row => row.Name.ExtractText().Length > 0 && text.Contains(row.Name.ExtractText(), StringComparison.Ordinal))
            .OrderByDescending(row => row.Name.ExtractText().Length)
            .FirstOrDefault();
        if (item.RowId != 0) message.Payloads.Insert(0, new ItemPayload(item.RowId));
        ChatMessage?.Invoke(new ChatMessageStandIn((XivChatType)type, message));
    }

    private static void Write(string prefix, string text)
    {
        foreach (string line in text.Split('\n')) HostOutput.WriteLine($"{prefix} {line.TrimEnd('\r')}");
    }

    private sealed record ChatMessageStandIn(XivChatType LogKind, SeString Message) : IHandleableChatMessage;
}

/// <summary>Prints "[notification &lt;Type&gt;] &lt;title&gt;: &lt;content&gt;" (content lines joined by " / ").</summary>
public sealed class NotificationManagerStandIn : INotificationManager
{
    public void AddNotification(Notification notification)
    {
        string content = string.Join(" / ", notification.Content.Split('\n'));
        string title = string.IsNullOrEmpty(notification.Title) ? "" : notification.Title + ": ";
        HostOutput.WriteLine($"[notification {notification.Type}] {title}{content}");
    }
}

/// <summary>The plug-ins' chat commands.</summary>
public sealed class CommandManagerStandIn : ICommandManager
{
    private readonly Dictionary<string, CommandInfo> handlers = new(StringComparer.Ordinal);

    public bool AddHandler(string command, CommandInfo info) => handlers.TryAdd(command, info);

    public bool RemoveHandler(string command) => handlers.Remove(command);

    /// <summary>The player types "/command args"; false when no plug-in registered the command.</summary>
    public bool Invoke(string line)
    {
        string trimmed = line.Trim();
        int space = trimmed.IndexOf(' ');
        string command = space < 0 ? trimmed : trimmed[..space];
        if (!handlers.TryGetValue(command, out CommandInfo? info)) return false;

        try
        {
            info.Handler(command, space < 0 ? string.Empty : trimmed[(space + 1)..].Trim());
        }
        catch (Exception ex)
        {
            LogStandIn.Write("Error", ex, $"The command {command} failed.");
        }

        return true;
    }
}

/// <summary>The status bar (DTR): prints "[dtr] &lt;text&gt;" when an entry's visible state changes.</summary>
public sealed class DtrBarStandIn : IDtrBar
{
    private readonly Dictionary<string, DtrBarEntryStandIn> entries = [];

    public IDtrBarEntry Get(string title, SeString? text = null)
    {
        if (!entries.TryGetValue(title, out DtrBarEntryStandIn? entry))
            entries[title] = entry = new DtrBarEntryStandIn(() => entries.Remove(title));
        if (text != null) entry.Text = text;
        return entry;
    }

    /// <summary>The player clicks the first entry that takes clicks; false when there is none.</summary>
    public bool Click(bool right)
    {
        DtrBarEntryStandIn? entry = entries.Values.FirstOrDefault(entry => entry.OnClick != null);
        entry?.OnClick!(new DtrInteractionEvent { ClickType = right ? MouseClickType.Right : MouseClickType.Left });
        return entry != null;
    }

    private sealed class DtrBarEntryStandIn(Action remove) : IDtrBarEntry
    {
        private string printed = Hidden;
        private SeString? text;
        private const string Hidden = "(hidden)";

        public SeString? Tooltip { get; set; }
        public Action<DtrInteractionEvent>? OnClick { get; set; }

        public SeString? Text
        {
            get => text;
            set { text = value; Changed(); }
        }

        public void Remove()
        {
            remove();
            HostOutput.WriteLine("[dtr] (removed)");
        }

        private void Changed()
        {
            string now = !string.IsNullOrWhiteSpace(text?.TextValue) ? text.TextValue.Trim() : Hidden;
            if (now == printed) return;
            printed = now;
            HostOutput.WriteLine($"[dtr] {now}");
        }
    }
}
