// Stand-in for FFXIVClientStructs' native UI component types (the game and Dalamud are not available here).
using System.Runtime.CompilerServices;
using FFXIVClientStructs.FFXIV.Client.System.String;
using HostStandIn;

namespace FFXIVClientStructs.FFXIV.Component.GUI;

/// <summary>The kinds of native UI event an addon receives.</summary>
public enum AtkEventType : byte
{
    ButtonClick = 25,
}

/// <summary>The common head of every native window (addon).</summary>
public unsafe struct AtkUnitBase
{
    /// <summary>Whether the window is shown.</summary>
    public bool IsVisible;

    /// <summary>Fires the window's callback with one integer value, as its own controls do.</summary>
    public void FireCallbackInt(int value) => PartyFinderBoard.FireCallback((nint)Unsafe.AsPointer(ref this), value);

    /// <summary>Delivers a native UI event (for example a button click on the node with that id).</summary>
    public void ReceiveEvent(AtkEventType eventType, int eventParam) =>
        PartyFinderBoard.ReceiveEvent((nint)Unsafe.AsPointer(ref this), eventType, eventParam);
}

/// <summary>A native UI node.</summary>
public struct AtkResNode
{
    public uint NodeId;
}

/// <summary>A native text node.</summary>
public struct AtkTextNode
{
    public AtkResNode AtkResNode;
    public Utf8String NodeText;
}

/// <summary>The common head of every native component.</summary>
public unsafe struct AtkComponentBase
{
    /// <summary>The node that holds the component (null while it is not attached).</summary>
    public AtkResNode* OwnerNode;
}

/// <summary>A native button.</summary>
public struct AtkComponentButton
{
    public AtkComponentBase AtkComponentBase;
    public bool IsEnabled;
}
