// Stand-in for FFXIVClientStructs' native loot and UI globals (the game and Dalamud are not available here):
// Loot is plain native memory the host fills; the chat sound prints "[sound] <id>".
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace FFXIVClientStructs.FFXIV.Client.Game.UI
{
    public struct LootItem
    {
        public uint ChestObjectId;
        public uint ChestItemIndex;
        public uint ItemId;
        /// <summary>Seconds left to roll.</summary>
        public float Time;
        /// <summary>The roll window's full length in seconds.</summary>
        public float MaxTime;
    }

    [InlineArray(Loot.SlotCount)]
    public struct LootItemArray
    {
        private LootItem element;
    }

    /// <summary>The game's Need/Greed loot slots.</summary>
    public unsafe struct Loot
    {
        public const int SlotCount = 16;
        private static Loot* instance;
#pragma warning disable CS0649 // native memory, written through Items
        private LootItemArray items;
#pragma warning restore CS0649

        public static Loot* Instance() =>
            instance != null ? instance : instance = (Loot*)NativeMemory.AllocZeroed((nuint)sizeof(Loot));

        public Span<LootItem> Items => new(Unsafe.AsPointer(ref items), SlotCount);
    }
}

namespace FFXIVClientStructs.FFXIV.Client.UI
{
    public static class UIGlobals
    {
        /// <summary>Plays one of the chat sound effects (prints "[sound] &lt;id&gt;").</summary>
        public static void PlayChatSoundEffect(uint id) => HostStandIn.HostOutput.WriteLine($"[sound] {id}");
    }
}
