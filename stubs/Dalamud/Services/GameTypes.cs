// Stand-in for Dalamud's game-side types (the game and Dalamud are not available here): chat, conditions, party, duty, commands, status bar, notifications.
namespace Dalamud.Game.Text
{
    /// <summary>The chat log kind; the game's raw numbers are cast to it (62 loot notice, 65 loot roll).</summary>
    public enum XivChatType : ushort
    {
    }
}

namespace Dalamud.Game.Chat
{
    using Dalamud.Game.Text;
    using Dalamud.Game.Text.SeStringHandling;

    public interface IHandleableChatMessage
    {
        XivChatType LogKind { get; }
        SeString Message { get; }
    }
}

namespace Dalamud.Game.ClientState.Conditions
{
    /// <summary>
    /// Only BoundByDuty is declared in this stub, while Dalamud's ConditionFlag has many more
    /// flags.
    /// </summary>
    public enum ConditionFlag
    {
        BoundByDuty = 34,
    }
}

namespace Dalamud.Game.ClientState.Party
{
    using Dalamud.Game.Text.SeStringHandling;
    using Lumina.Excel;
    using Lumina.Excel.Sheets;

    public interface IPartyMember
    {
        ulong ContentId { get; }
        SeString Name { get; }
        RowRef<World> World { get; }
        RowRef<ClassJob> ClassJob { get; }
    }
}

namespace Dalamud.Game.ClientState.Objects.SubKinds
{
    using Dalamud.Game.Text.SeStringHandling;

    public interface IPlayerCharacter
    {
        SeString Name { get; }
    }
}

namespace Dalamud.Game.DutyState
{
    using Lumina.Excel;
    using Lumina.Excel.Sheets;

    public interface IDutyStateEventArgs
    {
        RowRef<ContentFinderCondition> ContentFinderCondition { get; }
    }
}

namespace Dalamud.Game.Command
{
    /// <summary>A chat command's handler and help text.</summary>
    public sealed class CommandInfo(CommandInfo.HandlerDelegate handler)
    {
        public delegate void HandlerDelegate(string command, string arguments);

        public HandlerDelegate Handler { get; } = handler;
        public string HelpMessage { get; set; } = string.Empty;
        public bool ShowInHelp { get; set; } = true;
    }
}

namespace Dalamud.Game.Gui.Dtr
{
    using Dalamud.Game.Text.SeStringHandling;

    public enum MouseClickType
    {
        Left,
        Right,
    }

    public sealed class DtrInteractionEvent
    {
        public MouseClickType ClickType { get; init; }
    }

    public interface IDtrBarEntry
    {
        SeString? Text { get; set; }
        SeString? Tooltip { get; set; }
        Action<DtrInteractionEvent>? OnClick { get; set; }
        void Remove();
    }
}

namespace Dalamud.Interface.ImGuiNotification
{
    /// <summary>
    /// Only Success and Warning are declared in this stub; Dalamud's NotificationType also has
    /// None, Error and Info.
    /// </summary>
    public enum NotificationType
    {
        Success = 1,
        Warning = 2,
    }

    public sealed class Notification
    {
        public string? Title { get; set; }
        public string Content { get; set; } = string.Empty;
        public NotificationType Type { get; set; }
        public TimeSpan InitialDuration { get; set; } = TimeSpan.FromSeconds(3);
    }
}
