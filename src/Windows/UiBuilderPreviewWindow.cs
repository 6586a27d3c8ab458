/*
 * Shows a live preview of a UI Builder project held by the owning builder window. Each frame,
 * PreDraw finds the project by ProjectId, or the owner's selected project if that fails. It then
 * sets the window's minimum size from the project and pushes theme styling. Draw looks the project
 * up the same way and hands rendering to the owner. PostDraw pops exactly what PreDraw pushed,
 * guided by two flags the two methods share.
 */
using System;
using System.Numerics;
using ZeroTweaks.UiBuilder;
using Dalamud.Bindings.ImGui;
using Dalamud.Interface.Windowing;

namespace ZeroTweaks.Windows;

public sealed class UiBuilderPreviewWindow : Window
{
    private readonly UiBuilderWindow owner;
    /// <summary>
    /// Set only when PreDraw pushed the ZeroLoot style, telling PostDraw to pop it.
    /// </summary>
    private bool themePushed;
    private bool crimsonThemePushed;

    public UiBuilderPreviewWindow(UiBuilderWindow owner)
        : base("UI Builder Preview###ZeroTweaksUiBuilderPreview")
    {
        this.owner = owner;
        SizeConstraints = new WindowSizeConstraints
        {
            MinimumSize = new Vector2(320, 220),
            MaximumSize = new Vector2(float.MaxValue, float.MaxValue),
        };
    }

    public Guid ProjectId { get; set; }

    public override void PreDraw()
    {
        // Reset first, so early returns for no project or the Standard theme leave PostDraw
        // nothing to pop.
        themePushed = false;
        crimsonThemePushed = false;
        var project = owner.GetProject(ProjectId) ?? owner.GetSelectedProject();
        if (project == null)
            return;

        // Rebuilt every frame so the minimum follows the project's current size limits while the
        // maximum stays unbounded.
        SizeConstraints = new WindowSizeConstraints
        {
            MinimumSize = new Vector2(project.MinimumWidth, project.MinimumHeight),
            MaximumSize = new Vector2(float.MaxValue, float.MaxValue),
        };

        if (project.Theme == UiBuilderTheme.Standard)
            return;

        if (project.Theme == UiBuilderTheme.ZeroLoot)
        {
            LootUi.PushWindowStyle();
            themePushed = true;
            // Returning here stops ZeroLoot from also receiving the generic push below.
            return;
        }

        // Any theme other than Standard or ZeroLoot falls through to this generic push, and its two
        // colours and two vars must match the counts popped in PostDraw.
        ImGui.PushStyleColor(ImGuiCol.WindowBg, UiBuilderWindow.GetPreviewWindowColor(project.Theme));
        ImGui.PushStyleColor(ImGuiCol.Border, UiBuilderWindow.GetPreviewBorderColor(project.Theme));
        ImGui.PushStyleVar(ImGuiStyleVar.WindowRounding, 14f);
        ImGui.PushStyleVar(ImGuiStyleVar.WindowPadding, new Vector2(16, 14));
        crimsonThemePushed = true;
    }

    public override void PostDraw()
    {
        if (themePushed)
        {
            LootUi.PopWindowStyle();
            themePushed = false;
        }

        if (crimsonThemePushed)
        {
            // Balances the two vars and two colours pushed in PreDraw's generic branch.
            ImGui.PopStyleVar(2);
            ImGui.PopStyleColor(2);
            crimsonThemePushed = false;
        }
    }

    public override void Draw()
    {
        var project = owner.GetProject(ProjectId) ?? owner.GetSelectedProject();
        if (project == null)
        {
            ImGui.TextDisabled("No UI Builder project is available.");
            return;
        }

        // The owner draws the elements, so the preview uses the same rendering as the owner.
        owner.DrawProjectElements(project);
    }
}
