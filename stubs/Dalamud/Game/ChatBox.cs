// Stand-in for the game's chat box and native strings (the game and Dalamud are not available here):
// a line sent to the chat box is printed as "[chatbox] <text>", as if the player had typed it.
using System.Runtime.InteropServices;
using System.Text;
using FFXIVClientStructs.FFXIV.Client.System.String;

namespace FFXIVClientStructs.FFXIV.Client.System.String
{
    public unsafe struct Utf8String
    {
        public byte* StringPtr;
        public long Length;

        public static Utf8String* FromString(string text)
        {
            var value = (Utf8String*)NativeMemory.AllocZeroed((nuint)sizeof(Utf8String));
            value->SetString(text);
            return value;
        }

        public void SetString(string text)
        {
            if (StringPtr != null) NativeMemory.Free(StringPtr);
            var bytes = Encoding.UTF8.GetBytes(text);
            StringPtr = (byte*)NativeMemory.AllocZeroed((nuint)bytes.Length + 1);
            bytes.CopyTo(new Span<byte>(StringPtr, bytes.Length));
            Length = bytes.Length;
        }

        public override string ToString() =>
            StringPtr == null ? string.Empty : Encoding.UTF8.GetString(StringPtr, (int)Length);

        /// <summary>Releases the text and, with <paramref name="free"/>, the string itself that FromString allocated.</summary>
        public void Dtor(bool free)
        {
            if (StringPtr != null) NativeMemory.Free(StringPtr);
            StringPtr = null;
            Length = 0;
            if (free) fixed (Utf8String* self = &this) NativeMemory.Free(self);
        }
    }
}

namespace FFXIVClientStructs.FFXIV.Client.UI
{
    public unsafe struct UIModule
    {
        private static UIModule* instance;

        public static UIModule* Instance() =>
            instance != null ? instance : instance = (UIModule*)NativeMemory.AllocZeroed(1);

        /// <summary>Sends a line to the chat box as if the player typed it.</summary>
        public void ProcessChatBoxEntry(Utf8String* message) =>
            HostStandIn.HostOutput.WriteLine($"[chatbox] {message->ToString()}");
    }
}
