/*
 * Provides an in-game editor where each project is an ordered list of ImGui elements that the user
 * adds, reorders and edits, sees rendered live on a canvas, and exports as generated C# or as
 * JSON. Draw first shows the toolbar, the optional delete-confirmation card and the optional
 * import card, then a three-column table holding the palette and structure list, the canvas and
 * the property editor, all working on the project returned by GetSelectedProject. Projects and
 * reusable templates live in the plugin configuration. Element and property edits go through Save,
 * which may snap sizes to the grid, pushes the previous compact JSON snapshot onto a per-project
 * undo stack and writes the configuration. Undo and Redo exchange snapshots between the stacks and
 * replace the project instance in the configuration list. The styled renderers read the theme held
 * in drawingTheme, so DrawProjectElements sets that field before any of them run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Dalamud.Bindings.ImGui;
using Dalamud.Interface.Windowing;
using Dalamud.Interface.Utility;
using Dalamud.Interface.Utility.Raii;
using Newtonsoft.Json;
using ZeroTweaks.UiBuilder;

namespace ZeroTweaks.Windows;

public sealed class UiBuilderWindow : Window
{
    /// <summary>
    /// Cap on the number of snapshots kept on one project's undo stack; when Save pushes a 51st
    /// entry, TrimHistory drops the oldest so that the newest 50 remain.
    /// </summary>
    private const int MaximumHistoryEntries = 50;

    private readonly Plugin plugin;
    /// <summary>
    /// May be Guid.Empty or refer to a deleted project; GetSelectedProject then falls back to the
    /// first project and stores that project's id here.
    /// </summary>
    private Guid selectedProjectId;
    /// <summary>
    /// Guid.Empty means no element is selected, and the property panel then shows a prompt instead
    /// of an editor.
    /// </summary>
    private Guid selectedElementId;
    /// <summary>
    /// A non-empty id makes DrawPendingDeletion show the confirmation card. The toolbar sets it
    /// only while more than one project exists.
    /// </summary>
    private Guid pendingProjectDeletion;
    /// <summary>
    /// Null until AttachPreviewWindow is called; while it is null, the "Open preview" button does
    /// nothing.
    /// </summary>
    private UiBuilderPreviewWindow? previewWindow;
    private bool showGeneratedCode;
    private bool showImportPanel;
    /// <summary>
    /// Text buffer for the import card, kept across frames. It is cleared only by a successful
    /// import or by Cancel.
    /// </summary>
    private string importJson = string.Empty;
    /// <summary>
    /// A single line shown above the canvas; each action overwrites it with its own result.
    /// </summary>
    private string statusMessage = string.Empty;
    /// <summary>
    /// Id of the structure-list row being dragged; Guid.Empty means no drag is in progress.
    /// </summary>
    private Guid draggingElementId;
    /// <summary>
    /// Theme of the project being drawn, set at the start of DrawProjectElements and read by
    /// GetAccentColor and the styled element renderers.
    /// </summary>
    private UiBuilderTheme drawingTheme;
    /// <summary>
    /// Per-project stacks of compact JSON snapshots taken before each recorded change; Undo pops
    /// from them.
    /// </summary>
    private readonly Dictionary<Guid, Stack<string>> undoHistory = new();
    /// <summary>
    /// Per-project stacks filled by Undo and consumed by Redo; Save clears a project's stack
    /// whenever it records a new change.
    /// </summary>
    private readonly Dictionary<Guid, Stack<string>> redoHistory = new();
    /// <summary>
    /// JSON of each project as last saved, registered or restored. Save compares against it to
    /// decide whether an undo entry is needed.
    /// </summary>
    private readonly Dictionary<Guid, string> lastProjectSnapshots = new();

    /// <summary>
    /// Text after "###" is the ImGui identifier, so the window keeps the same ID and saved position
    /// even if the visible title text changes.
    /// </summary>
    public UiBuilderWindow(Plugin plugin)
        : base("Dalamud UI Builder###ZeroTweaksUiBuilder")
    {
        this.plugin = plugin;
        SizeConstraints = new WindowSizeConstraints
        {
            MinimumSize = new(900, 600),
            MaximumSize = new(float.MaxValue, float.MaxValue),
        };
        // Runs after the plugin field is set because it reads and fills the configuration's
        // project and template lists.
        EnsureProjects();
    }

    internal void AttachPreviewWindow(UiBuilderPreviewWindow window)
    {
        previewWindow = window;
    }

    /// <summary>
    /// PreDraw and PostDraw bracket every frame, so each style push in PreDraw has a matching pop
    /// in PostDraw.
    /// </summary>
    public override void PreDraw() => LootUi.PushWindowStyle();

    public override void PostDraw() => LootUi.PopWindowStyle();

    /// <summary>
    /// Builds the whole window each frame; exceptions from any part are logged instead of escaping
    /// Draw.
    /// </summary>
    public override void Draw()
    {
        try
        {
            LootUi.DrawPageHeader(
                "Dalamud UI Builder",
                "Build API 15 windows visually and export clean C# without leaving the plugin.",
                LootTheme.Success,
                "ZERO TWEAKS TOOL");
            LootUi.DrawCard("##UiBuilderToolbar", 190f, DrawToolbar, LootTheme.Gold);
            // Runs before the selected project is fetched below, so a deletion confirmed or an
            // undo applied this frame is already reflected in the table.
            DrawPendingDeletion();
            DrawImportPanel();

            var project = GetSelectedProject();
            // Null only when the configuration holds no projects at all.
            if (project is null)
            {
                ImGui.TextDisabled("No UI Builder project is available.");
                return;
            }

            ImGui.Spacing();
            // EndTable must be called only when BeginTable returned true, which is why the early
            // return comes before the try/finally.
            if (!ImGui.BeginTable(
                    "##UiBuilderLayout",
                    3,
                    ImGuiTableFlags.Resizable | ImGuiTableFlags.BordersInnerV))
            {
                return;
            }

            try
            {
                // The palette and property columns have fixed widths of 220 and 300 pixels; the
                // canvas column stretches to fill whatever remains.
                ImGui.TableSetupColumn("##Palette", ImGuiTableColumnFlags.WidthFixed, 220f);
                ImGui.TableSetupColumn("##Canvas", ImGuiTableColumnFlags.WidthStretch);
                ImGui.TableSetupColumn("##Properties", ImGuiTableColumnFlags.WidthFixed, 300f);

                ImGui.TableNextColumn();
                LootUi.DrawPanel("##PaletteChild", () => DrawPaletteAndStructure(project));

                ImGui.TableNextColumn();
                LootUi.DrawPanel("##CanvasChild", () => DrawCanvas(project));

                ImGui.TableNextColumn();
                LootUi.DrawPanel("##PropertiesChild", () => DrawProperties(project));
            }
            finally
            {
                // In the finally block so the table is closed even if one of the panels throws;
                // the exception then reaches the outer catch.
                ImGui.EndTable();
            }
        }
        catch (Exception error)
        {
            // After logging, the rest of this frame's window content is skipped; the next frame
            // draws from scratch.
            Plugin.Log.Error(error, "Could not draw the Dalamud UI Builder.");
        }
    }

    /// <summary>
    /// Returns null when no project has the id, for example after that project was deleted.
    /// </summary>
    internal UiBuilderProject? GetProject(Guid projectId) =>
        plugin.Configuration.UiBuilderProjects.FirstOrDefault(project => project.Id == projectId);

    /// <summary>
    /// Resolves the selection each call. If the stored id is missing, it selects the first project
    /// and stores its id. It returns null only when the list is empty.
    /// </summary>
    internal UiBuilderProject? GetSelectedProject()
    {
        var projects = plugin.Configuration.UiBuilderProjects;
        var selected = projects.FirstOrDefault(project => project.Id == selectedProjectId);
        if (selected is not null)
            return selected;

        selected = projects.FirstOrDefault();
        if (selected is not null)
            selectedProjectId = selected.Id;
        return selected;
    }

    /// <summary>
    /// Renders the project's elements in list order as live, working widgets. Edits made through
    /// the widgets are written back to the elements, and Save is called once at the end of the
    /// call.
    /// </summary>
    internal void DrawProjectElements(UiBuilderProject project)
    {
        // Set first because the styled renderers and GetAccentColor read drawingTheme rather than
        // taking the theme as a parameter.
        drawingTheme = project.Theme;
        var changed = false;
        for (var index = 0; index < project.Elements.Count; index++)
        {
            var element = project.Elements[index];
            // Ignored for the first element, because there is no previous item to share a line
            // with.
            if (element.SameLine && index > 0)
                ImGui.SameLine();

            // ImGui uses only the part after "###" as the ID, so editing a label does not reset
            // widget state; a label "Go" gives "Go###" followed by the 32-digit id.
            var id = $"{element.Label}###{element.Id:N}";
            switch (element.Kind)
            {
                case UiBuilderElementKind.Text:
                    ImGui.Text(element.Label);
                    break;
                case UiBuilderElementKind.WrappedText:
                    ImGui.TextWrapped(element.Label);
                    break;
                case UiBuilderElementKind.BulletText:
                    ImGui.BulletText(element.Label);
                    break;
                case UiBuilderElementKind.Button:
                    // A width of 0 means an auto-sized button; any positive width fixes the width
                    // and keeps the automatic height of 0.
                    if (element.Width > 0
                            ? ImGui.Button(id, new(element.Width, 0))
                            : ImGui.Button(id))
                    {
                        // A click in the preview only updates the status line; it changes no
                        // element data.
                        statusMessage = $"Preview action: \"{DisplayText(element)}\" clicked.";
                    }
                    break;
                case UiBuilderElementKind.Checkbox:
                    // The value is copied into a local because a property cannot be passed by ref;
                    // it is written back only when ImGui reports a change.
                    var boolValue = element.BoolValue;
                    if (ImGui.Checkbox(id, ref boolValue))
                    {
                        element.BoolValue = boolValue;
                        changed = true;
                    }
                    break;
                case UiBuilderElementKind.InputText:
                    SetNextItemWidth(element.Width);
                    var stringValue = element.StringValue;
                    if (ImGui.InputText(id, ref stringValue, 512))
                    {
                        element.StringValue = stringValue;
                        changed = true;
                    }
                    break;
                case UiBuilderElementKind.SliderInt:
                    SetNextItemWidth(element.Width);
                    // Clamped before display so a stored value outside Min..Max shows at the
                    // nearest bound. It is stored only once the user moves the slider.
                    var intValue = Math.Clamp(element.IntValue, element.MinValue, element.MaxValue);
                    if (ImGui.SliderInt(id, ref intValue, element.MinValue, element.MaxValue))
                    {
                        element.IntValue = intValue;
                        changed = true;
                    }
                    break;
                case UiBuilderElementKind.Combo:
                    SetNextItemWidth(element.Width);
                    var options = element.GetOptions();
                    // Keeps the preview index within the option list; an IntValue of 5 with three
                    // options shows option index 2.
                    var selectedIndex = Math.Clamp(element.IntValue, 0, options.Length - 1);
                    if (ImGui.BeginCombo(id, options[selectedIndex]))
                    {
                        foreach (var optionIndex in Enumerable.Range(0, options.Length))
                        {
                            // The Selectable ID combines the element id and the option index, so
                            // options with identical text stay distinct.
                            if (ImGui.Selectable(
                                    $"{options[optionIndex]}###{element.Id:N}{optionIndex}",
                                    selectedIndex == optionIndex))
                            {
                                element.IntValue = optionIndex;
                                selectedIndex = optionIndex;
                                changed = true;
                            }
                        }
                        ImGui.EndCombo();
                    }
                    break;
                case UiBuilderElementKind.Separator:
                    ImGui.Separator();
                    break;
                case UiBuilderElementKind.Spacing:
                    ImGui.Spacing();
                    break;
                case UiBuilderElementKind.SectionHeader:
                    DrawStyledSectionHeader(element);
                    break;
                case UiBuilderElementKind.MetricRow:
                    DrawStyledMetricRow(element);
                    break;
                case UiBuilderElementKind.Card:
                    DrawStyledCard(element);
                    break;
                case UiBuilderElementKind.StatusRow:
                    DrawStyledStatusRow(element);
                    break;
                case UiBuilderElementKind.ProgressBar:
                    DrawStyledProgressBar(element);
                    break;
                case UiBuilderElementKind.StatusBadge:
                    var badgeColor = GetAccentColor(element.Accent);
                    ImGui.TextColored(badgeColor, element.Label);
                    break;
                // This exception is caught by Draw, which logs it and abandons the frame.
                default:
                    throw new ArgumentOutOfRangeException(nameof(element.Kind), element.Kind, null);
            }

            // Separators and spacing are skipped; for every other element, the tooltip attaches to
            // the item just drawn.
            if (!string.IsNullOrWhiteSpace(element.Tooltip)
                    && element.Kind is not UiBuilderElementKind.Separator and not UiBuilderElementKind.Spacing
                    && ImGui.IsItemHovered())
            {
                ImGui.SetTooltip(element.Tooltip);
            }
        }

        // One Save per frame, so all widget changes in a frame become a single undo entry.
        if (changed)
            Save(project);
    }

    /// <summary>
    /// Draws project selection and the project-level actions. New, template and duplicate projects
    /// are added to the configuration and selected at once.
    /// </summary>
    private void DrawToolbar()
    {
        var selected = GetSelectedProject();
        LootUi.DrawSectionHeader("Project workspace", "Create, preview or export a saved window layout.", LootTheme.Gold);

        ImGui.SetNextItemWidth(240);
        // Choosing a project clears the element selection and any pending deletion, because both
        // refer to the previously selected project.
        if (ImGui.BeginCombo("Project", selected?.Name ?? "Select project"))
        {
            foreach (var project in plugin.Configuration.UiBuilderProjects)
            {
                if (ImGui.Selectable($"{project.Name}###project{project.Id:N}", project.Id == selectedProjectId))
                {
                    selectedProjectId = project.Id;
                    selectedElementId = Guid.Empty;
                    pendingProjectDeletion = Guid.Empty;
                }
            }
            ImGui.EndCombo();
        }

        ImGui.SameLine();
        if (LootUi.PrimaryButton("New"))
        {
            // A new project gets a unique name ("New window", then "New window 2", and so on) and
            // the class name NewWindow.
            var project = UiBuilderProject.CreateDefault(GetUniqueProjectName("New window"));
            project.ClassName = "NewWindow";
            plugin.Configuration.UiBuilderProjects.Add(project);
            selectedProjectId = project.Id;
            selectedElementId = Guid.Empty;
            // This project has no snapshot baseline yet, so this Save records no undo entry and
            // only stores the baseline.
            Save(project);
        }

        ImGui.SameLine();
        if (LootUi.GoldButton("Loot-style template"))
        {
            var project = UiBuilderProject.CreateZeroLootTemplate(GetUniqueProjectName("Zero Loot dashboard"));
            plugin.Configuration.UiBuilderProjects.Add(project);
            selectedProjectId = project.Id;
            selectedElementId = Guid.Empty;
            Save(project);
            statusMessage = "Created a new Zero Loot styled project.";
        }

        if (selected is not null)
        {
            ImGui.Spacing();

            if (ImGui.Button("Duplicate"))
            {
                // The copy gets a unique name based on "<name> copy" and becomes the selected
                // project.
                var copy = selected.Clone(GetUniqueProjectName($"{selected.Name} copy"));
                plugin.Configuration.UiBuilderProjects.Add(copy);
                selectedProjectId = copy.Id;
                selectedElementId = Guid.Empty;
                Save(copy);
            }

            ImGui.SameLine();
            if (LootUi.DangerButton("Delete"))
            {
                // At least one project must remain, so deletion is refused when only one exists;
                // otherwise the request only arms the confirmation card.
                if (plugin.Configuration.UiBuilderProjects.Count > 1)
                {
                    pendingProjectDeletion = selected.Id;
                }
                else
                {
                    statusMessage = "The last project cannot be deleted.";
                }
            }

            ImGui.SameLine();
            // The preview is told which project to show and is opened; nothing happens if no
            // preview window is attached.
            if (LootUi.PrimaryButton("Open preview") && previewWindow is not null)
            {
                previewWindow.ProjectId = selected.Id;
                previewWindow.IsOpen = true;
            }

            ImGui.SameLine();
            if (LootUi.GoldButton("Copy C#"))
            {
                // The code is regenerated from the current project state on every click.
                ImGui.SetClipboardText(UiBuilderCodeGenerator.Generate(selected));
                statusMessage = "Generated C# copied to the clipboard.";
            }

            ImGui.Spacing();
            // The using scope disables the button while the project's undo stack is empty; Redo
            // below follows the same pattern.
            using (ImRaii.Disabled(!CanUndo(selected.Id)))
            {
                if (ImGui.Button("Undo"))
                    Undo(selected);
            }

            ImGui.SameLine();
            using (ImRaii.Disabled(!CanRedo(selected.Id)))
            {
                if (ImGui.Button("Redo"))
                    Redo(selected);
            }

            ImGui.SameLine();
            if (ImGui.Button("Export JSON"))
                ExportProject(selected);

            ImGui.SameLine();
            // Toggles the visibility of the import card; the pasted text is kept when the card is
            // hidden this way.
            if (ImGui.Button("Import JSON"))
                showImportPanel = !showImportPanel;
        }
    }

    /// <summary>
    /// Shows the import card only while showImportPanel is set. The multiline box accepts up to
    /// 250,000 characters.
    /// </summary>
    private void DrawImportPanel()
    {
        if (!showImportPanel)
            return;

        ImGui.Spacing();
        LootUi.DrawCard("##UiBuilderImport", 238f, () =>
        {
            LootUi.DrawSectionHeader("Import project JSON", "Paste a previously exported UI Builder project.", LootTheme.Need);
            ImGui.InputTextMultiline(
                "##UiBuilderImportJson",
                ref importJson,
                250_000,
                new(-1, 116));

            if (LootUi.PrimaryButton("Paste clipboard"))
                importJson = ImGui.GetClipboardText();

            ImGui.SameLine();
            if (LootUi.GoldButton("Import project"))
                ImportProject();

            ImGui.SameLine();
            if (ImGui.Button("Cancel"))
            {
                showImportPanel = false;
                importJson = string.Empty;
            }
        }, LootTheme.Need);
    }

    /// <summary>
    /// Shows the confirmation card for the pending deletion and removes the project only after an
    /// explicit confirm.
    /// </summary>
    private void DrawPendingDeletion()
    {
        if (pendingProjectDeletion == Guid.Empty)
            return;

        var project = GetProject(pendingProjectDeletion);
        // The project may already be gone, for example after an import or undo changed the list,
        // so the stale request is dropped.
        if (project is null)
        {
            pendingProjectDeletion = Guid.Empty;
            return;
        }

        ImGui.Spacing();
        LootUi.DrawCard("##DeleteProjectConfirmation", 96f, () =>
        {
            LootUi.DrawSectionHeader("Delete project?", $"Remove \"{project.Name}\" from the local UI Builder projects.", LootTheme.Waiting);
            if (LootUi.DangerButton("Confirm delete"))
            {
                plugin.Configuration.UiBuilderProjects.Remove(project);
                pendingProjectDeletion = Guid.Empty;
                // The first remaining project becomes selected; the toolbar's count check leaves
                // at least one project in the list.
                selectedProjectId = plugin.Configuration.UiBuilderProjects[0].Id;
                selectedElementId = Guid.Empty;
                // Saves the configuration directly, so the deletion is not recorded in any undo
                // stack.
                plugin.Configuration.Save();
                statusMessage = "Project deleted.";
            }

            ImGui.SameLine();
            if (ImGui.Button("Cancel"))
                pendingProjectDeletion = Guid.Empty;
        }, LootTheme.Waiting);
    }

    /// <summary>
    /// Left column: buttons that add new elements, saved templates, and the reorderable structure
    /// list with move, copy and delete actions.
    /// </summary>
    private void DrawPaletteAndStructure(UiBuilderProject project)
    {
        LootUi.DrawSectionHeader("Components", "Click a component to add it.", LootTheme.Need);
        // Unstyled kinds appear in this first group; the six kinds accepted by IsStyledKind appear
        // in the second group below.
        foreach (UiBuilderElementKind kind in Enum.GetValues<UiBuilderElementKind>()
                     .Where(kind => !IsStyledKind(kind)))
        {
            if (ImGui.Button($"{GetKindName(kind)}##add{kind}", new(ImGui.GetContentRegionAvail().X, 0)))
            {
                // Each new element is appended to the end of the list and selected, so the
                // property panel opens on it straight away.
                var element = UiBuilderElement.Create(kind);
                project.Elements.Add(element);
                selectedElementId = element.Id;
                Save(project);
            }
        }

        ImGui.Spacing();
        LootUi.DrawSectionHeader("Zero Loot style", "Cards and dashboard components.", LootTheme.Gold);
        foreach (UiBuilderElementKind kind in Enum.GetValues<UiBuilderElementKind>().Where(IsStyledKind))
        {
            if (LootUi.GoldButton($"{GetKindName(kind)}##add{kind}", new(ImGui.GetContentRegionAvail().X, 0)))
            {
                var element = UiBuilderElement.Create(kind);
                project.Elements.Add(element);
                selectedElementId = element.Id;
                Save(project);
            }
        }

        if (plugin.Configuration.UiBuilderTemplates.Count > 0)
        {
            ImGui.Spacing();
            LootUi.DrawSectionHeader("My templates", "Reusable components saved from this builder.", LootTheme.Success);
            // Iterates over a copy because the delete button removes entries from this list, and
            // removing from a List while enumerating it with foreach throws.
            foreach (var template in plugin.Configuration.UiBuilderTemplates.ToArray())
            {
                // Leaves about 30 pixels for the delete button on the same line, with a minimum
                // width of 60.
                if (LootUi.PrimaryButton(
                        $"{template.Name}##template{template.Id:N}",
                        new(Math.Max(60f, ImGui.GetContentRegionAvail().X - 30f), 0)))
                {
                    // Each insert clones the template's element, so repeated inserts produce
                    // separate elements.
                    var element = template.Element.Clone();
                    project.Elements.Add(element);
                    selectedElementId = element.Id;
                    Save(project);
                }
                ImGui.SameLine();
                if (LootUi.DangerButton($"×##deleteTemplate{template.Id:N}"))
                {
                    // Template removal saves the configuration directly and is not part of any
                    // project's undo history.
                    plugin.Configuration.UiBuilderTemplates.Remove(template);
                    plugin.Configuration.Save();
                    statusMessage = $"Deleted component template \"{template.Name}\".";
                }
            }
        }

        ImGui.Spacing();
        ImGui.Separator();
        ImGui.Spacing();
        LootUi.DrawSectionHeader("Structure", accent: LootTheme.Success);
        if (project.Elements.Count == 0)
        {
            ImGui.TextDisabled("The window is empty.");
            return;
        }

        for (var index = 0; index < project.Elements.Count; index++)
        {
            var element = project.Elements[index];
            // Rows read like "3. Button: Save", with labels shortened by DisplayText.
            var prefix = $"{index + 1}. {GetKindName(element.Kind)}";
            if (!string.IsNullOrWhiteSpace(element.Label))
                prefix += $": {DisplayText(element)}";

            if (ImGui.Selectable($"{prefix}###structure{element.Id:N}", selectedElementId == element.Id))
                selectedElementId = element.Id;

            // Dragging starts when the row is held and the left mouse button moves.
            if (ImGui.IsItemActive() && ImGui.IsMouseDragging(ImGuiMouseButton.Left))
                draggingElementId = element.Id;

            // AllowWhenBlockedByActiveItem is required because the dragged row stays active and
            // would otherwise block hover detection on other rows.
            if (draggingElementId != Guid.Empty
                    && draggingElementId != element.Id
                    && ImGui.IsItemHovered(ImGuiHoveredFlags.AllowWhenBlockedByActiveItem)
                    && ImGui.IsMouseReleased(ImGuiMouseButton.Left))
            {
                // The dragged element is removed and reinserted before the target. With A,B,C,D,
                // dropping A on C yields B,A,C,D, and dropping D on B yields A,D,B,C.
                var sourceIndex = project.Elements.FindIndex(candidate => candidate.Id == draggingElementId);
                if (sourceIndex >= 0)
                {
                    var moved = project.Elements[sourceIndex];
                    project.Elements.RemoveAt(sourceIndex);
                    var targetIndex = project.Elements.FindIndex(candidate => candidate.Id == element.Id);
                    project.Elements.Insert(Math.Max(0, targetIndex), moved);
                    selectedElementId = moved.Id;
                    Save(project);
                }
                draggingElementId = Guid.Empty;
            }
        }

        // A release that lands outside any other row ends the drag without moving anything.
        if (draggingElementId != Guid.Empty && ImGui.IsMouseReleased(ImGuiMouseButton.Left))
            draggingElementId = Guid.Empty;

        var selectedIndex = project.Elements.FindIndex(element => element.Id == selectedElementId);
        if (selectedIndex < 0)
            return;

        ImGui.Spacing();
        // The click is checked before the bound, so Up on the first element does nothing; the
        // index is updated so Copy and Delete later this frame act on the moved element.
        if (ImGui.Button("Up") && selectedIndex > 0)
        {
            (project.Elements[selectedIndex - 1], project.Elements[selectedIndex]) = (project.Elements[selectedIndex], project.Elements[selectedIndex - 1]);
            Save(project);
            selectedIndex--;
        }
        ImGui.SameLine();
        if (ImGui.Button("Down") && selectedIndex < project.Elements.Count - 1)
        {
            (project.Elements[selectedIndex + 1], project.Elements[selectedIndex]) = (project.Elements[selectedIndex], project.Elements[selectedIndex + 1]);
            Save(project);
            selectedIndex++;
        }
        ImGui.SameLine();
        // The copy is inserted directly after the original and becomes selected.
        if (ImGui.Button("Copy"))
        {
            var copy = project.Elements[selectedIndex].Clone();
            project.Elements.Insert(selectedIndex + 1, copy);
            selectedElementId = copy.Id;
            Save(project);
        }
        if (LootUi.DangerButton("Delete element"))
        {
            project.Elements.RemoveAt(selectedIndex);
            // Selection moves to the element that took the deleted slot, or to the new last
            // element. Deleting index 2 of three elements selects index 1.
            selectedElementId = project.Elements.Count == 0 ? Guid.Empty : project.Elements[Math.Min(selectedIndex, project.Elements.Count - 1)].Id;
            Save(project);
        }
    }

    /// <summary>
    /// Middle column: either read-only generated C# or a themed live rendering of the project, with
    /// an optional grid behind it.
    /// </summary>
    private void DrawCanvas(UiBuilderProject project)
    {
        LootUi.DrawSectionHeader("Canvas", $"{project.ClassName} · minimum {project.MinimumWidth} × {project.MinimumHeight}", LootTheme.Success);
        if (LootUi.PrimaryButton(showGeneratedCode ? "Show canvas" : "Show generated C#"))
            showGeneratedCode = !showGeneratedCode;

        ImGui.SameLine();
        // Forces a shared width on width-based controls; see AutoAlignProject.
        if (ImGui.Button("Auto-align controls"))
            AutoAlignProject(project);

        ImGui.Separator();
        ImGui.Spacing();
        if (!string.IsNullOrWhiteSpace(statusMessage))
        {
            ImGui.TextDisabled(statusMessage);
            ImGui.Spacing();
        }

        if (showGeneratedCode)
        {
            // The code is regenerated every frame while this view is open, and the read-only flag
            // means edits in the box are never stored.
            var code = UiBuilderCodeGenerator.Generate(project);
            ImGui.InputTextMultiline(
                "##GeneratedCode",
                ref code,
                100_000,
                new(-1, -1),
                ImGuiInputTextFlags.ReadOnly);
            return;
        }

        var titleColor = project.Theme is UiBuilderTheme.Standard
            ? LootTheme.Need
            : GetPreviewAccent(UiBuilderAccent.Gold, project.Theme);
        ImGui.TextColored(titleColor, project.WindowTitle);
        // The colour, border and rounding overrides apply only to non-Standard themes; each using
        // scope pops its override when the method returns.
        using var windowColor = ImRaii.PushColor(
            ImGuiCol.ChildBg,
            GetPreviewWindowColor(project.Theme),
            project.Theme is not UiBuilderTheme.Standard);
        using var borderColor = ImRaii.PushColor(
            ImGuiCol.Border,
            GetPreviewBorderColor(project.Theme),
            project.Theme is not UiBuilderTheme.Standard);
        using var style = ImRaii.PushStyle(
            ImGuiStyleVar.ChildRounding,
            12f,
            project.Theme is not UiBuilderTheme.Standard);
        // Zero size makes the child fill the remaining column space, which DrawCanvasGrid then
        // measures.
        using var child = ImRaii.Child("##LiveCanvas", Vector2.Zero, true);

        // The grid is drawn first so the elements render on top of it.
        if (project.ShowGrid)
            DrawCanvasGrid(project.GridSize, project.Theme);

        if (project.Elements.Count == 0)
        {
            ImGui.TextDisabled("Add a component from the palette.");
            return;
        }

        DrawProjectElements(project);
    }

    /// <summary>
    /// Right column: project-level settings followed by the editor for the selected element. Each
    /// changed field calls Save immediately, so each changed frame can become its own undo entry.
    /// </summary>
    private void DrawProperties(UiBuilderProject project)
    {
        LootUi.DrawSectionHeader("Window", "Project identity, output class and sizing.", LootTheme.Gold);
        var name = project.Name;
        if (ImGui.InputText("Project name", ref name, 120))
        {
            project.Name = name;
            Save(project);
        }

        var @namespace = project.Namespace;
        if (ImGui.InputText("Namespace", ref @namespace, 180))
        {
            project.Namespace = @namespace;
            Save(project);
        }

        var className = project.ClassName;
        if (ImGui.InputText("Class name", ref className, 120))
        {
            project.ClassName = className;
            Save(project);
        }

        var title = project.WindowTitle;
        if (ImGui.InputText("Window title", ref title, 180))
        {
            project.WindowTitle = title;
            Save(project);
        }

        if (ImGui.BeginCombo("Window theme", GetThemeName(project.Theme)))
        {
            foreach (var theme in Enum.GetValues<UiBuilderTheme>())
            {
                if (ImGui.Selectable(GetThemeName(theme), theme == project.Theme))
                {
                    project.Theme = theme;
                    Save(project);
                }
            }
            ImGui.EndCombo();
        }

        var width = project.MinimumWidth;
        // The slider ranges limit what can be entered here: width 240–1600, height 160–1000.
        if (ImGui.SliderInt("Minimum width", ref width, 240, 1600))
        {
            project.MinimumWidth = width;
            Save(project);
        }

        var height = project.MinimumHeight;
        if (ImGui.SliderInt("Minimum height", ref height, 160, 1000))
        {
            project.MinimumHeight = height;
            Save(project);
        }

        var showGrid = project.ShowGrid;
        if (ImGui.Checkbox("Show canvas grid", ref showGrid))
        {
            project.ShowGrid = showGrid;
            Save(project);
        }

        var snap = project.SnapToGrid;
        // Because Save runs with the new flag, switching snapping on snaps the minimum size and
        // any element width or height above zero at once.
        if (ImGui.Checkbox("Snap sizes to grid", ref snap))
        {
            project.SnapToGrid = snap;
            Save(project);
        }

        var gridSize = project.GridSize;
        if (ImGui.SliderInt("Grid size", ref gridSize, 4, 32, "%d px"))
        {
            project.GridSize = gridSize;
            Save(project);
        }

        ImGui.Spacing();
        ImGui.Separator();
        ImGui.Spacing();
        LootUi.DrawSectionHeader("Selected component", "Edit the selected structure item.", LootTheme.Need);
        var element = project.Elements.FirstOrDefault(candidate => candidate.Id == selectedElementId);
        if (element is null)
        {
            ImGui.TextDisabled("Select an item in the structure list.");
            return;
        }

        ImGui.Text(GetKindName(element.Kind));
        // Separators, spacing and metric rows have no label or tooltip editor; wrapped text gets a
        // multiline box instead of a single-line one.
        switch (element.Kind)
        {
            case UiBuilderElementKind.Separator:
            case UiBuilderElementKind.Spacing:
            case UiBuilderElementKind.MetricRow:
                break;
            default:
                var label = element.Label;
                var changed = element.Kind is UiBuilderElementKind.WrappedText
                    ? ImGui.InputTextMultiline("Text", ref label, 2000, new(-1, 80))
                    : ImGui.InputText("Label", ref label, 500);
                if (changed)
                {
                    element.Label = label;
                    Save(project);
                }

                var tooltip = element.Tooltip;
                if (ImGui.InputText("Tooltip", ref tooltip, 500))
                {
                    element.Tooltip = tooltip;
                    Save(project);
                }
                break;
        }

        var sameLine = element.SameLine;
        if (ImGui.Checkbox("Place on previous line", ref sameLine))
        {
            element.SameLine = sameLine;
            Save(project);
        }

        if (LootUi.GoldButton("Save as template"))
            SaveElementTemplate(element);

        ImGui.SameLine();
        if (LootUi.PrimaryButton("Copy component C#"))
        {
            ImGui.SetClipboardText(UiBuilderCodeGenerator.GenerateComponent(project, element));
            statusMessage = $"C# for \"{DisplayText(element)}\" copied.";
        }

        // Only these four kinds use Width, and 0 leaves their ImGui width automatic (see
        // SetNextItemWidth).
        switch (element.Kind)
        {
            case UiBuilderElementKind.Button:
            case UiBuilderElementKind.InputText:
            case UiBuilderElementKind.SliderInt:
            case UiBuilderElementKind.Combo:
                var controlWidth = element.Width;
                if (ImGui.SliderInt("Width (0 = automatic)", ref controlWidth, 0, 600))
                {
                    element.Width = controlWidth;
                    Save(project);
                }
                break;
        }

        DrawValueProperties(project, element);
    }

    /// <summary>
    /// Draws the editors for the values specific to each element kind. Several kinds reuse the same
    /// fields (IntValue, BoolValue, StringValue, Options) for different purposes.
    /// </summary>
    private void DrawValueProperties(UiBuilderProject project, UiBuilderElement element)
    {
        switch (element.Kind)
        {
            case UiBuilderElementKind.Checkbox:
                var boolValue = element.BoolValue;
                if (ImGui.Checkbox("Initially checked", ref boolValue))
                {
                    element.BoolValue = boolValue;
                    Save(project);
                }
                break;
            case UiBuilderElementKind.InputText:
                var stringValue = element.StringValue;
                if (ImGui.InputText("Initial value", ref stringValue, 500))
                {
                    element.StringValue = stringValue;
                    Save(project);
                }
                break;
            case UiBuilderElementKind.SliderInt:
                var minimum = element.MinValue;
                if (ImGui.SliderInt("Minimum", ref minimum, -1000, 1000))
                {
                    // Minimum and maximum stay ordered and the value stays inside them. With min
                    // 0, max 10 and value 5, dragging the minimum to 20 stores min 10 and value
                    // 10.
                    element.MinValue = Math.Min(minimum, element.MaxValue);
                    element.IntValue = Math.Clamp(element.IntValue, element.MinValue, element.MaxValue);
                    Save(project);
                }
                var maximum = element.MaxValue;
                if (ImGui.SliderInt("Maximum", ref maximum, -1000, 1000))
                {
                    element.MaxValue = Math.Max(maximum, element.MinValue);
                    element.IntValue = Math.Clamp(element.IntValue, element.MinValue, element.MaxValue);
                    Save(project);
                }
                var intValue = Math.Clamp(element.IntValue, element.MinValue, element.MaxValue);
                if (ImGui.SliderInt("Initial value", ref intValue, element.MinValue, element.MaxValue))
                {
                    element.IntValue = intValue;
                    Save(project);
                }
                break;
            case UiBuilderElementKind.Combo:
                var options = element.Options;
                // After the options text changes, the selected index is clamped to the new option
                // count.
                if (ImGui.InputTextMultiline("Options", ref options, 4000, new(-1, 100)))
                {
                    element.Options = options;
                    var optionCount = element.GetOptions().Length;
                    element.IntValue = Math.Clamp(element.IntValue, 0, optionCount - 1);
                    Save(project);
                }

                // Re-read so the combo reflects an edit made to the options text earlier in the
                // same frame.
                var actualOptions = element.GetOptions();
                var selected = Math.Clamp(element.IntValue, 0, actualOptions.Length - 1);
                if (ImGui.BeginCombo("Initial option", actualOptions[selected]))
                {
                    foreach (var index in Enumerable.Range(0, actualOptions.Length))
                    {
                        // The "###initialOption" suffix gives options with identical text distinct
                        // IDs.
                        if (ImGui.Selectable($"{actualOptions[index]}###initialOption{index}", selected == index))
                        {
                            element.IntValue = index;
                            Save(project);
                        }
                    }
                    ImGui.EndCombo();
                }
                break;
            case UiBuilderElementKind.SectionHeader:
                DrawStringProperty(project, element, "Status label", false);
                DrawSecondaryTextProperty(project, element, "Description", 70);
                DrawAccentProperty(project, element);
                break;
            case UiBuilderElementKind.MetricRow:
                // For metric rows, Options holds one "value|label" pair per line, as the hint
                // below shows.
                var metrics = element.Options;
                if (ImGui.InputTextMultiline("Metrics (value|label)", ref metrics, 4000, new(-1, 110)))
                {
                    element.Options = metrics;
                    Save(project);
                }
                ImGui.TextDisabled("One metric per line, for example: 3|ITEMS");
                break;
            case UiBuilderElementKind.Card:
                DrawStringProperty(project, element, "Status label", false);
                DrawSecondaryTextProperty(project, element, "Card content", 90);
                DrawAccentProperty(project, element);
                // On cards, BoolValue toggles the progress bar, and the percentage editor appears
                // only while it is on.
                var showProgress = element.BoolValue;
                if (ImGui.Checkbox("Show progress bar", ref showProgress))
                {
                    element.BoolValue = showProgress;
                    Save(project);
                }
                if (element.BoolValue)
                    DrawPercentageProperty(project, element);
                // Cards allow 72–360 pixels of height; status rows allow 28–80.
                DrawHeightProperty(project, element, 72, 360);
                break;
            case UiBuilderElementKind.StatusRow:
                DrawStringProperty(project, element, "Right-side status", false);
                DrawAccentProperty(project, element);
                DrawHeightProperty(project, element, 28, 80);
                break;
            case UiBuilderElementKind.ProgressBar:
                DrawPercentageProperty(project, element);
                DrawAccentProperty(project, element);
                break;
            case UiBuilderElementKind.StatusBadge:
                DrawAccentProperty(project, element);
                break;
        }
    }

    /// <summary>
    /// Edits StringValue, which serves as the status text for headers, cards and status rows.
    /// </summary>
    private void DrawStringProperty(
        UiBuilderProject project,
        UiBuilderElement element,
        string label,
        bool multiline)
    {
        var value = element.StringValue;
        var changed = multiline
            ? ImGui.InputTextMultiline(label, ref value, 2000, new(-1, 70))
            : ImGui.InputText(label, ref value, 500);
        if (changed)
        {
            element.StringValue = value;
            Save(project);
        }
    }

    /// <summary>
    /// Edits SecondaryText in a multiline box of the given pixel height.
    /// </summary>
    private void DrawSecondaryTextProperty(
        UiBuilderProject project,
        UiBuilderElement element,
        string label,
        int height)
    {
        var value = element.SecondaryText;
        if (ImGui.InputTextMultiline(label, ref value, 4000, new(-1, height)))
        {
            element.SecondaryText = value;
            Save(project);
        }
    }

    /// <summary>
    /// EndCombo is called only when BeginCombo returned true, as ImGui requires.
    /// </summary>
    private void DrawAccentProperty(UiBuilderProject project, UiBuilderElement element)
    {
        if (!ImGui.BeginCombo("Accent", GetAccentName(element.Accent)))
            return;

        foreach (var accent in Enum.GetValues<UiBuilderAccent>())
        {
            if (ImGui.Selectable(GetAccentName(accent), accent == element.Accent))
            {
                element.Accent = accent;
                Save(project);
            }
        }
        ImGui.EndCombo();
    }

    /// <summary>
    /// Treats IntValue as a percentage; the "%d%%" format shows a literal percent sign after the
    /// number.
    /// </summary>
    private void DrawPercentageProperty(UiBuilderProject project, UiBuilderElement element)
    {
        var value = Math.Clamp(element.IntValue, 0, 100);
        if (!ImGui.SliderInt("Progress", ref value, 0, 100, "%d%%"))
            return;

        element.IntValue = value;
        Save(project);
    }

    /// <summary>
    /// The slider starts from the clamped value; a stored height outside the range is replaced only
    /// when the slider is moved.
    /// </summary>
    private void DrawHeightProperty(
        UiBuilderProject project,
        UiBuilderElement element,
        int minimum,
        int maximum)
    {
        var value = Math.Clamp(element.Height, minimum, maximum);
        if (!ImGui.SliderInt("Height", ref value, minimum, maximum))
            return;

        element.Height = value;
        Save(project);
    }

    /// <summary>
    /// Draws the label, an optional accented status on the same line, and an optional muted
    /// description.
    /// </summary>
    private void DrawStyledSectionHeader(UiBuilderElement element)
    {
        ImGui.TextColored(GetPreviewTextColor(drawingTheme), element.Label);
        if (!string.IsNullOrWhiteSpace(element.StringValue))
        {
            ImGui.SameLine();
            ImGui.TextColored(GetAccentColor(element.Accent), $"  {element.StringValue}");
        }

        if (!string.IsNullOrWhiteSpace(element.SecondaryText))
            ImGui.TextColored(GetPreviewMutedColor(drawingTheme), element.SecondaryText);
        ImGui.Spacing();
    }

    /// <summary>
    /// Each metric is drawn as an accented value followed 4 pixels later by a muted label, all on
    /// one line.
    /// </summary>
    private void DrawStyledMetricRow(UiBuilderElement element)
    {
        var metrics = element.GetMetrics();
        for (var index = 0; index < metrics.Length; index++)
        {
            if (index > 0)
                ImGui.SameLine();
            // Accents cycle gold, blue, green by position, so the fourth metric (index 3) is gold
            // again.
            var accent = (index % 3) switch
            {
                0 => GetPreviewAccent(UiBuilderAccent.Gold, drawingTheme),
                1 => GetPreviewAccent(UiBuilderAccent.Blue, drawingTheme),
                _ => GetPreviewAccent(UiBuilderAccent.Green, drawingTheme),
            };
            ImGui.TextColored(accent, metrics[index].Value);
            ImGui.SameLine(0, 4);
            ImGui.TextColored(GetPreviewMutedColor(drawingTheme), metrics[index].Label);
        }
    }

    private void DrawStyledCard(UiBuilderElement element)
    {
        var accent = GetAccentColor(element.Accent);
        // Card height never goes below 72 pixels, even if the stored Height is smaller or 0.
        var height = Math.Max(72, element.Height);
        ImGui.PushStyleColor(ImGuiCol.ChildBg, GetPreviewCardColor(drawingTheme));
        // The border uses the accent colour at 0.45 alpha.
        ImGui.PushStyleColor(ImGuiCol.Border, accent with { W = 0.45f });
        ImGui.PushStyleVar(ImGuiStyleVar.ChildRounding, 10);
        ImGui.PushStyleVar(ImGuiStyleVar.ChildBorderSize, 1);
        ImGui.PushStyleVar(ImGuiStyleVar.WindowPadding, new Vector2(12, 11));
        using (var child = ImRaii.Child(
                   $"##StyledCard{element.Id:N}",
                   new Vector2(0, height),
                   true,
                   ImGuiWindowFlags.NoScrollbar))
        {
            ImGui.TextColored(GetPreviewTextColor(drawingTheme), element.Label);
            if (!string.IsNullOrWhiteSpace(element.StringValue))
                ImGui.TextColored(accent, element.StringValue);
            if (element.BoolValue)
            {
                ImGui.Spacing();
                ImGui.PushStyleColor(ImGuiCol.PlotHistogram, accent);
                // IntValue 40 becomes a fraction of 0.4; an empty overlay string hides the text on
                // the thin bar.
                ImGui.ProgressBar(
                    Math.Clamp(element.IntValue, 0, 100) / 100f,
                    new(-1, 6),
                    string.Empty);
                ImGui.PopStyleColor();
            }
            if (!string.IsNullOrWhiteSpace(element.SecondaryText))
            {
                ImGui.Spacing();
                ImGui.TextColored(GetPreviewMutedColor(drawingTheme), element.SecondaryText);
            }
        }
        // These pop counts must match the three style variables and two colours pushed before the
        // child window.
        ImGui.PopStyleVar(3);
        ImGui.PopStyleColor(2);
        ImGui.Spacing();
    }

    /// <summary>
    /// Draws a rounded, borderless bar with the label on the left and the accented status to the
    /// right.
    /// </summary>
    private void DrawStyledStatusRow(UiBuilderElement element)
    {
        // Status rows are at least 28 pixels tall.
        var height = Math.Max(28, element.Height);
        ImGui.PushStyleColor(ImGuiCol.ChildBg, GetPreviewElevatedColor(drawingTheme));
        ImGui.PushStyleVar(ImGuiStyleVar.ChildRounding, 7);
        using (var child = ImRaii.Child(
                   $"##StyledStatus{element.Id:N}",
                   new(0, height),
                   false,
                   ImGuiWindowFlags.NoScrollbar))
        {
            ImGui.TextColored(GetPreviewTextColor(drawingTheme), element.Label);
            // The right-hand status is placed about 150 px from the content edge, but never closer
            // than 8 px after the label, so the two texts do not overlap on narrow widths. The
            // first SameLine brings the cursor back beside the label, where its X is read.
            ImGui.SameLine();
            ImGui.SameLine(Math.Max(ImGui.GetCursorPosX() + 8, ImGui.GetWindowContentRegionMax().X - 150));
            ImGui.TextColored(GetAccentColor(element.Accent), element.StringValue);
        }
        // Pops the single style variable and single colour pushed at the start of this method.
        ImGui.PopStyleVar();
        ImGui.PopStyleColor();
        ImGui.Spacing();
    }

    /// <summary>
    /// Draws a 7-pixel accent-coloured bar for IntValue clamped to 0–100, with the label below it
    /// in muted text if one is set.
    /// </summary>
    private void DrawStyledProgressBar(UiBuilderElement element)
    {
        ImGui.PushStyleColor(ImGuiCol.PlotHistogram, GetAccentColor(element.Accent));
        ImGui.ProgressBar(
            Math.Clamp(element.IntValue, 0, 100) / 100f,
            new(-1, 7),
            string.Empty);
        ImGui.PopStyleColor();
        if (!string.IsNullOrWhiteSpace(element.Label))
            ImGui.TextColored(GetPreviewMutedColor(drawingTheme), element.Label);
    }

    /// <summary>
    /// Uses the theme of the project currently being drawn, which DrawProjectElements stores.
    /// </summary>
    private Vector4 GetAccentColor(UiBuilderAccent accent) =>
        GetPreviewAccent(accent, drawingTheme);

    /// <summary>
    /// CrimsonNeon has its own accent palette, while every other theme maps accents to the shared
    /// theme colours. An unknown accent falls back to the Blue entry in both cases.
    /// </summary>
    private static Vector4 GetPreviewAccent(UiBuilderAccent accent, UiBuilderTheme theme)
    {
        if (theme is UiBuilderTheme.CrimsonNeon)
        {
            return accent switch
            {
                UiBuilderAccent.Gold => new(0.94f, 0.7f, 0.32f, 1),
                UiBuilderAccent.Blue => new(1f, 0.12f, 0.22f, 1),
                UiBuilderAccent.Purple => new(0.66f, 0.51f, 1, 1),
                UiBuilderAccent.Green => new(0.38f, 0.9f, 0.61f, 1),
                UiBuilderAccent.Red => new(1f, 0.28f, 0.31f, 1),
                UiBuilderAccent.Muted => new(0.62f, 0.59f, 0.64f, 1),
                _ => new(1f, 0.12f, 0.22f, 1),
            };
        }

        return accent switch
        {
            UiBuilderAccent.Gold => LootTheme.Gold,
            UiBuilderAccent.Blue => LootTheme.Need,
            UiBuilderAccent.Purple => LootTheme.Greed,
            UiBuilderAccent.Green => LootTheme.Success,
            UiBuilderAccent.Red => LootTheme.Waiting,
            UiBuilderAccent.Muted => LootTheme.Muted,
            _ => LootTheme.Need,
        };
    }

    /// <summary>
    /// These colour getters share one rule: CrimsonNeon uses a fixed colour and every other theme
    /// uses the matching shared theme colour.
    /// </summary>
    internal static Vector4 GetPreviewWindowColor(UiBuilderTheme theme) =>
        theme is not UiBuilderTheme.CrimsonNeon ? LootTheme.Window : new(0.018f, 0.019f, 0.023f, 0.98f);

    internal static Vector4 GetPreviewBorderColor(UiBuilderTheme theme) =>
        theme is not UiBuilderTheme.CrimsonNeon ? LootTheme.Border : new(0.86f, 0.08f, 0.16f, 0.42f);

    private static Vector4 GetPreviewCardColor(UiBuilderTheme theme) =>
        theme is not UiBuilderTheme.CrimsonNeon ? LootTheme.Card : new(0.035f, 0.037f, 0.043f, 0.96f);

    private static Vector4 GetPreviewElevatedColor(UiBuilderTheme theme) =>
        theme is not UiBuilderTheme.CrimsonNeon ? LootTheme.CardElevated : new(0.055f, 0.057f, 0.066f, 0.98f);

    private static Vector4 GetPreviewTextColor(UiBuilderTheme theme) =>
        theme is not UiBuilderTheme.CrimsonNeon ? LootTheme.Text : new(0.93f, 0.95f, 0.98f, 1);

    private static Vector4 GetPreviewMutedColor(UiBuilderTheme theme) =>
        theme is not UiBuilderTheme.CrimsonNeon ? LootTheme.Muted : new(0.62f, 0.59f, 0.64f, 1);

    /// <summary>
    /// Draws faint grid lines across the remaining content region using the window draw list, which
    /// does not move the layout cursor.
    /// </summary>
    private static void DrawCanvasGrid(int requestedGridSize, UiBuilderTheme theme)
    {
        // Clamping also guarantees a positive step; a step of 0 would never advance the loops
        // below.
        var gridSize = Math.Clamp(requestedGridSize, 4, 32);
        var origin = ImGui.GetCursorScreenPos();
        var available = ImGui.GetContentRegionAvail();
        var end = origin + available;
        var color = ImGui.ColorConvertFloat4ToU32(
            theme is UiBuilderTheme.CrimsonNeon
                ? new Vector4(0.8f, 0.08f, 0.14f, 0.10f)
                : new Vector4(0.45f, 0.55f, 0.68f, 0.10f));
        var drawList = ImGui.GetWindowDrawList();
        for (var x = origin.X; x < end.X; x += gridSize)
            drawList.AddLine(new(x, origin.Y), new(x, end.Y), color);
        for (var y = origin.Y; y < end.Y; y += gridSize)
            drawList.AddLine(new(origin.X, y), new(end.X, y), color);
    }

    /// <summary>
    /// Gives every button, text input, integer slider and dropdown one shared width, whether or not
    /// SnapToGrid is on.
    /// </summary>
    private void AutoAlignProject(UiBuilderProject project)
    {
        var controls = project.Elements.Where(element => element.Kind is
                UiBuilderElementKind.Button
                or UiBuilderElementKind.InputText
                or UiBuilderElementKind.SliderInt
                or UiBuilderElementKind.Combo)
            .ToArray();
        if (controls.Length == 0)
        {
            statusMessage = "No width-based controls are available to align.";
            return;
        }

        // The width is the largest current width, at least 240, then snapped to the grid. Widths
        // 0, 180 and 300 on an 8-pixel grid give 300, and 300/8 = 37.5 rounds to 38, so 304.
        var width = Math.Max(240, controls.Max(element => element.Width));
        width = Snap(width, project.GridSize);
        foreach (var control in controls)
            control.Width = width;

        Save(project);
        statusMessage = $"Aligned {controls.Length} controls to {width}px.";
    }

    /// <summary>
    /// Stores the element as a named template in the configuration, with a name that is unique
    /// regardless of case.
    /// </summary>
    private void SaveElementTemplate(UiBuilderElement element)
    {
        var baseName = string.IsNullOrWhiteSpace(element.Label)
            ? GetKindName(element.Kind)
            : element.Label.Trim();
        var existingNames = plugin.Configuration.UiBuilderTemplates
            .Select(template => template.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var name = baseName;
        // A label "Header" that is already taken becomes "Header 2", then "Header 3", and so on
        // until the name is free.
        for (var number = 2; existingNames.Contains(name); number++)
            name = $"{baseName} {number}";

        plugin.Configuration.UiBuilderTemplates.Add(new UiBuilderElementTemplate
        {
            Name = name,
            Element = element.Clone(),
        });
        plugin.Configuration.Save();
        statusMessage = $"Saved \"{name}\" as a reusable component template.";
    }

    /// <summary>
    /// Writes indented JSON to a timestamped file under the plugin config directory and also copies
    /// the JSON to the clipboard; any failure is logged and reported on the status line.
    /// </summary>
    private void ExportProject(UiBuilderProject project)
    {
        try
        {
            var json = JsonConvert.SerializeObject(project, Formatting.Indented);
            var directory = Path.Combine(Plugin.PluginInterface.GetPluginConfigDirectory(), "ui-builder-exports");
            Directory.CreateDirectory(directory);
            // Characters that are invalid in file names become '-', so "A/B" is written as "A-B"
            // followed by the timestamp.
            var safeName = string.Concat(project.Name.Select(character =>
                Path.GetInvalidFileNameChars().Contains(character) ? '-' : character));
            var path = Path.Combine(directory, $"{safeName}-{DateTime.Now:yyyyMMdd-HHmmss}.json");
            File.WriteAllText(path, json);
            ImGui.SetClipboardText(json);
            statusMessage = $"Project JSON saved to {path} and copied to the clipboard.";
        }
        catch (Exception error)
        {
            Plugin.Log.Error(error, "Could not export the UI Builder project.");
            statusMessage = "Project export failed. See the plugin log for details.";
        }
    }

    /// <summary>
    /// Adds a project parsed from the import buffer. A parse error or a null result is logged as a
    /// warning and reported on the status line.
    /// </summary>
    private void ImportProject()
    {
        try
        {
            var project = JsonConvert.DeserializeObject<UiBuilderProject>(importJson);
            if (project is null)
                throw new InvalidDataException("The JSON does not contain a UI Builder project.");

            // A fresh id is always assigned, so importing the same JSON twice, or an export of an
            // existing project, never collides with an existing id.
            project.Id = Guid.NewGuid();
            project.Name = GetUniqueProjectName(string.IsNullOrWhiteSpace(project.Name) ? "Imported window" : project.Name);
            project.Normalize();
            plugin.Configuration.UiBuilderProjects.Add(project);
            selectedProjectId = project.Id;
            selectedElementId = Guid.Empty;
            // Sets the imported state as the undo baseline, so the first edit can be undone back
            // to it.
            RegisterProjectHistory(project);
            plugin.Configuration.Save();
            showImportPanel = false;
            importJson = string.Empty;
            statusMessage = $"Imported project \"{project.Name}\".";
        }
        catch (Exception error)
        {
            Plugin.Log.Warning(error, "Could not import the UI Builder project JSON.");
            statusMessage = "Import failed: the supplied JSON is not a valid UI Builder project.";
        }
    }

    /// <summary>
    /// Prepares the configuration for the window: it replaces null lists, adds a default project
    /// when none exist, normalizes every project and template, registers history baselines and
    /// selects the first project.
    /// </summary>
    private void EnsureProjects()
    {
        plugin.Configuration.UiBuilderProjects ??= [];
        plugin.Configuration.UiBuilderTemplates ??= [];
        var savedDefault = false;
        if (plugin.Configuration.UiBuilderProjects.Count == 0)
        {
            plugin.Configuration.UiBuilderProjects.Add(UiBuilderProject.CreateDefault("Example window"));
            savedDefault = true;
        }

        foreach (var project in plugin.Configuration.UiBuilderProjects)
        {
            project.Normalize();
            RegisterProjectHistory(project);
        }
        foreach (var template in plugin.Configuration.UiBuilderTemplates)
            template.Normalize();

        selectedProjectId = plugin.Configuration.UiBuilderProjects[0].Id;
        // Only a newly added default project triggers a save, and that save is queued with
        // Framework.RunOnTick rather than run inside the constructor.
        if (savedDefault)
            Plugin.Framework.RunOnTick(plugin.Configuration.Save);
    }

    /// <summary>
    /// Central write path for project edits: it applies grid snapping, normalizes, records an undo
    /// entry when the serialized state differs from the baseline, and saves the configuration.
    /// </summary>
    private void Save(UiBuilderProject project)
    {
        // Snapping runs before the snapshot, so the recorded state already contains the snapped
        // values. Widths and heights of 0 are skipped so that automatic sizing stays automatic.
        if (project.SnapToGrid)
        {
            project.MinimumWidth = Snap(project.MinimumWidth, project.GridSize);
            project.MinimumHeight = Snap(project.MinimumHeight, project.GridSize);
            foreach (var element in project.Elements)
            {
                if (element.Width > 0)
                    element.Width = Snap(element.Width, project.GridSize);
                if (element.Height > 0)
                    element.Height = Snap(element.Height, project.GridSize);
            }
        }

        project.Normalize();
        var currentSnapshot = SerializeProject(project);
        // No entry is pushed for a project without a baseline, or when nothing changed since the
        // last snapshot, so repeated Saves with no change add no history.
        if (lastProjectSnapshots.TryGetValue(project.Id, out var previousSnapshot)
                && !string.Equals(previousSnapshot, currentSnapshot, StringComparison.Ordinal))
        {
            var history = GetHistoryStack(undoHistory, project.Id);
            history.Push(previousSnapshot);
            TrimHistory(history);
            // A new change makes the redo history invalid, so it is cleared.
            GetHistoryStack(redoHistory, project.Id).Clear();
        }

        lastProjectSnapshots[project.Id] = currentSnapshot;
        plugin.Configuration.Save();
    }

    /// <summary>
    /// Stores the current state as the comparison baseline and creates empty undo and redo stacks
    /// for the project.
    /// </summary>
    private void RegisterProjectHistory(UiBuilderProject project)
    {
        lastProjectSnapshots[project.Id] = SerializeProject(project);
        GetHistoryStack(undoHistory, project.Id);
        GetHistoryStack(redoHistory, project.Id);
    }

    /// <summary>
    /// GetHistoryStack creates a missing stack, so these checks also register empty stacks for
    /// unknown ids.
    /// </summary>
    private bool CanUndo(Guid projectId) =>
        GetHistoryStack(undoHistory, projectId).Count > 0;

    private bool CanRedo(Guid projectId) =>
        GetHistoryStack(redoHistory, projectId).Count > 0;

    /// <summary>
    /// Pops the previous snapshot, pushes the current state onto redo, and restores the popped
    /// state; Redo mirrors this in the other direction.
    /// </summary>
    private void Undo(UiBuilderProject project)
    {
        if (!GetHistoryStack(undoHistory, project.Id).TryPop(out var snapshot))
            return;

        // Serialized before restoring because RestoreProject replaces the project instance.
        GetHistoryStack(redoHistory, project.Id).Push(SerializeProject(project));
        RestoreProject(project.Id, snapshot);
        statusMessage = "Undid the last project change.";
    }

    private void Redo(UiBuilderProject project)
    {
        if (!GetHistoryStack(redoHistory, project.Id).TryPop(out var snapshot))
            return;

        GetHistoryStack(undoHistory, project.Id).Push(SerializeProject(project));
        RestoreProject(project.Id, snapshot);
        statusMessage = "Restored the next project change.";
    }

    /// <summary>
    /// Replaces the project's list entry with a new deserialized instance and makes it the
    /// baseline. Code holding the old instance must fetch the project again to see the restored
    /// state.
    /// </summary>
    private void RestoreProject(Guid projectId, string snapshot)
    {
        var restored = JsonConvert.DeserializeObject<UiBuilderProject>(snapshot);
        var index = plugin.Configuration.UiBuilderProjects.FindIndex(project => project.Id == projectId);
        if (restored is null || index < 0)
            return;

        restored.Normalize();
        plugin.Configuration.UiBuilderProjects[index] = restored;
        lastProjectSnapshots[projectId] = SerializeProject(restored);
        // Selection is kept only if the restored project still contains the selected element.
        if (restored.Elements.All(element => element.Id != selectedElementId))
            selectedElementId = Guid.Empty;

        plugin.Configuration.Save();
    }

    /// <summary>
    /// Returns the stack for the project, creating and storing an empty one on first use.
    /// </summary>
    private static Stack<string> GetHistoryStack(
        Dictionary<Guid, Stack<string>> storage,
        Guid projectId)
    {
        if (storage.TryGetValue(projectId, out var stack))
            return stack;

        stack = new Stack<string>();
        storage[projectId] = stack;
        return stack;
    }

    /// <summary>
    /// Keeps the newest 50 entries. Enumerating a Stack yields the newest first, so Take keeps the
    /// newest, and Reverse pushes them back oldest-first to restore the order.
    /// </summary>
    private static void TrimHistory(Stack<string> stack)
    {
        if (stack.Count <= MaximumHistoryEntries)
            return;

        var entries = stack.Take(MaximumHistoryEntries).Reverse().ToArray();
        stack.Clear();
        foreach (var entry in entries)
            stack.Push(entry);
    }

    /// <summary>
    /// Compact JSON, which Save compares with ordinal string equality to detect changes.
    /// </summary>
    private static string SerializeProject(UiBuilderProject project) =>
        JsonConvert.SerializeObject(project, Formatting.None);

    /// <summary>
    /// Rounds to the nearest multiple of the grid clamped to 4–32, never below one grid step. On an
    /// 8-pixel grid, 250 becomes 248 and 0 becomes 8. Math.Round rounds halves to even, so 12 gives
    /// 16 and 20 gives 16.
    /// </summary>
    private static int Snap(int value, int gridSize)
    {
        var grid = Math.Clamp(gridSize, 4, 32);
        return Math.Max(grid, (int)Math.Round(value / (double)grid) * grid);
    }

    /// <summary>
    /// Returns the name unchanged if it is free, ignoring case; otherwise it appends the first free
    /// number from 2 upwards.
    /// </summary>
    private string GetUniqueProjectName(string requestedName)
    {
        var takenNames = plugin.Configuration.UiBuilderProjects
            .Select(project => project.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!takenNames.Contains(requestedName))
            return requestedName;

        // The loop always ends because the set of taken names is finite.
        for (var number = 2;; number++)
        {
            var candidate = $"{requestedName} {number}";
            if (!takenNames.Contains(candidate))
                return candidate;
        }
    }

    /// <summary>
    /// A width of 0 or less leaves ImGui's default item width unchanged.
    /// </summary>
    private static void SetNextItemWidth(int width)
    {
        if (width > 0)
            ImGui.SetNextItemWidth(width);
    }

    /// <summary>
    /// Builds short text for status messages and structure rows; a blank label falls back to the
    /// enum name, such as "WrappedText".
    /// </summary>
    private static string DisplayText(UiBuilderElement element)
    {
        var text = string.IsNullOrWhiteSpace(element.Label) ? element.Kind.ToString() : element.Label.Trim();
        // Texts longer than 24 characters keep their first 21 characters plus "...", so the result
        // is at most 24 characters.
        return text.Length <= 24 ? text : text[..21] + "...";
    }

    /// <summary>
    /// Human-readable names for the palette, structure list and property panel; unlisted kinds fall
    /// back to the enum name.
    /// </summary>
    private static string GetKindName(UiBuilderElementKind kind) =>
        kind switch
        {
            UiBuilderElementKind.Text => "Text",
            UiBuilderElementKind.WrappedText => "Wrapped text",
            UiBuilderElementKind.BulletText => "Bullet text",
            UiBuilderElementKind.Button => "Button",
            UiBuilderElementKind.Checkbox => "Checkbox",
            UiBuilderElementKind.InputText => "Text input",
            UiBuilderElementKind.SliderInt => "Integer slider",
            UiBuilderElementKind.Combo => "Dropdown",
            UiBuilderElementKind.Separator => "Separator",
            UiBuilderElementKind.Spacing => "Spacing",
            UiBuilderElementKind.SectionHeader => "Styled header",
            UiBuilderElementKind.MetricRow => "Metric row",
            UiBuilderElementKind.Card => "Styled card",
            UiBuilderElementKind.StatusRow => "Status row",
            UiBuilderElementKind.ProgressBar => "Progress bar",
            UiBuilderElementKind.StatusBadge => "Status badge",
            _ => kind.ToString(),
        };

    /// <summary>
    /// These six kinds form the second palette group and are drawn by the styled renderers.
    /// </summary>
    private static bool IsStyledKind(UiBuilderElementKind kind) =>
        kind is UiBuilderElementKind.SectionHeader
            or UiBuilderElementKind.MetricRow
            or UiBuilderElementKind.Card
            or UiBuilderElementKind.StatusRow
            or UiBuilderElementKind.ProgressBar
            or UiBuilderElementKind.StatusBadge;

    private static string GetAccentName(UiBuilderAccent accent) =>
        accent switch
        {
            UiBuilderAccent.Gold => "Gold",
            UiBuilderAccent.Blue => "Blue",
            UiBuilderAccent.Purple => "Purple",
            UiBuilderAccent.Green => "Green",
            UiBuilderAccent.Red => "Red",
            UiBuilderAccent.Muted => "Muted",
            _ => accent.ToString(),
        };

    /// <summary>
    /// Unlisted theme values fall back to the enum name in the theme combo.
    /// </summary>
    private static string GetThemeName(UiBuilderTheme theme) =>
        theme switch
        {
            UiBuilderTheme.Standard => "Standard Dalamud",
            UiBuilderTheme.ZeroLoot => "Zero Loot",
            UiBuilderTheme.CrimsonNeon => "Crimson Neon",
            _ => theme.ToString(),
        };
}
