// Stand-in for Dalamud's ImGui bindings (the game and Dalamud are not available here): the enums src/ passes to ImGui.
namespace Dalamud.Bindings.ImGui;

/// <summary>
/// Only some members exist, and their numbers differ from Dear ImGui's: FirstUseEver is 2 here and
/// 4 there, and NoScrollbar is 1&lt;&lt;1 here and 1&lt;&lt;3 there.
/// </summary>
public enum ImGuiCol
{
    Text,
    TextDisabled,
    WindowBg,
    ChildBg,
    PopupBg,
    Border,
    FrameBg,
    FrameBgHovered,
    FrameBgActive,
    TitleBg,
    TitleBgActive,
    TitleBgCollapsed,
    CheckMark,
    SliderGrab,
    SliderGrabActive,
    Button,
    ButtonHovered,
    ButtonActive,
    Header,
    HeaderHovered,
    HeaderActive,
    Separator,
    SeparatorHovered,
    SeparatorActive,
    Tab,
    TabHovered,
    TabSelected,
    PlotHistogram,
    TableHeaderBg,
}

public enum ImGuiStyleVar
{
    WindowPadding,
    WindowRounding,
    ChildRounding,
    ChildBorderSize,
    PopupRounding,
    FramePadding,
    FrameRounding,
    FrameBorderSize,
    ItemSpacing,
    ItemInnerSpacing,
    CellPadding,
    ScrollbarRounding,
    GrabRounding,
    SelectableTextAlign,
}

[Flags]
public enum ImGuiWindowFlags
{
    None = 0,
    NoTitleBar = 1 << 0,
    NoScrollbar = 1 << 1,
    NoScrollWithMouse = 1 << 2,
    NoBackground = 1 << 3,
}

[Flags]
public enum ImGuiTableFlags
{
    None = 0,
    Resizable = 1 << 0,
    BordersInnerV = 1 << 1,
    SizingStretchSame = 1 << 2,
}

[Flags]
public enum ImGuiTableColumnFlags
{
    None = 0,
    WidthStretch = 1 << 0,
    WidthFixed = 1 << 1,
}

public enum ImGuiCond
{
    None,
    Always,
    FirstUseEver,
}

[Flags]
public enum ImGuiTreeNodeFlags
{
    None = 0,
    DefaultOpen = 1 << 0,
}

[Flags]
public enum ImGuiSelectableFlags
{
    None = 0,
}

[Flags]
public enum ImGuiInputTextFlags
{
    None = 0,
    ReadOnly = 1 << 0,
}

[Flags]
public enum ImGuiHoveredFlags
{
    None = 0,
    AllowWhenBlockedByActiveItem = 1 << 0,
}

public enum ImGuiMouseButton
{
    Left,
}
