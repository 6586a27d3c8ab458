using FFXIVClientStructs.FFXIV.Client.System.String;
using FFXIVClientStructs.FFXIV.Client.UI;

namespace ZeroTweaks.Helper;

/// <summary>
/// Sends a line to the game's chat box as if the player had typed it, so commands of other
/// plug-ins (such as "/light toggle on") reach them.
/// </summary>
internal static unsafe class MessageRelay
{
    public static void SendMessage(string message)
    {
        var text = Utf8String.FromString(message);
        try
        {
            UIModule.Instance()->ProcessChatBoxEntry(text);
        }
        finally
        {
            text->Dtor(true);
        }
    }
}
