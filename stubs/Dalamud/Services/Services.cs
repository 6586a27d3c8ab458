// Stand-in for Dalamud's plug-in services (the game and Dalamud are not available here): the service interfaces src/ calls.
using Dalamud.Game.Chat;
using Dalamud.Game.ClientState.Conditions;
using Dalamud.Game.ClientState.Objects.SubKinds;
using Dalamud.Game.ClientState.Party;
using Dalamud.Game.Command;
using Dalamud.Game.DutyState;
using Dalamud.Game.Gui.Dtr;
using Dalamud.Game.Text.SeStringHandling;
using Dalamud.Interface.ImGuiNotification;
using Lumina.Excel;

namespace Dalamud.Plugin.Services;

/// <summary>
/// Only Debug, Warning and Error are declared in this stub, while Dalamud's IPluginLog also has
/// Verbose, Information and Fatal.
/// </summary>
public interface IPluginLog
{
    void Debug(string messageTemplate, params object?[] values);
    void Debug(Exception? exception, string messageTemplate, params object?[] values);
    void Warning(string messageTemplate, params object?[] values);
    void Warning(Exception? exception, string messageTemplate, params object?[] values);
    void Error(string messageTemplate, params object?[] values);
    void Error(Exception? exception, string messageTemplate, params object?[] values);
}

public interface IFramework
{
    event Action<IFramework>? Update;
    bool IsInFrameworkUpdateThread { get; }
    Task RunOnTick(Action action, TimeSpan delay = default, int delayTicks = default, CancellationToken cancellationToken = default);
}

public interface IChatGui
{
    event Action<IHandleableChatMessage>? ChatMessage;
    void Print(string message);
    void Print(SeString message);
    void PrintError(string message);
}

public interface IPartyList : IReadOnlyCollection<IPartyMember>
{
}

public interface IClientState
{
    event Action<ushort>? TerritoryChanged;
    ushort TerritoryType { get; }
}

public interface ICondition
{
    event Action<ConditionFlag, bool>? ConditionChange;
    bool this[ConditionFlag flag] { get; }
}

public interface IDutyState
{
    event Action<IDutyStateEventArgs>? DutyCompleted;
}

public interface IDataManager
{
    ExcelSheet<T> GetExcelSheet<T>() where T : struct, IExcelRow;
}

public interface INotificationManager
{
    void AddNotification(Notification notification);
}

public interface IObjectTable
{
    IPlayerCharacter? LocalPlayer { get; }
}

public interface ICommandManager
{
    bool AddHandler(string command, CommandInfo info);
    bool RemoveHandler(string command);
}

public interface IDtrBar
{
    IDtrBarEntry Get(string title, SeString? text = null);
}
