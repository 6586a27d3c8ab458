/*
 * Turns a UiBuilderProject into C# source text for a Dalamud ImGui window. Generate writes a full
 * file. That file holds usings, a namespace and a Window subclass with theme color fields, state
 * fields for interactive elements, a constructor, optional themed PreDraw/PostDraw overrides, and
 * a Draw method that emits each element in list order. GenerateComponent writes only the members
 * for a single element. Both rely on one naming rule: the element at list index i uses the number
 * i + 1 in its state field name and its ImGui ID, so AppendStateFields and AppendElement must see
 * the same indexes.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ZeroTweaks.UiBuilder;

public static class UiBuilderCodeGenerator
{
    /// <summary>
    /// Builds the whole window source in one StringBuilder pass, and the order of appends is the
    /// layout of the output. Fields therefore come before the constructor, and the constructor
    /// before Draw.
    /// </summary>
    public static string Generate(UiBuilderProject project)
    {
        // Normalize runs before any project value is read, so every later step sees the project as
        // Normalize leaves it.
        project.Normalize();
        var builder = new StringBuilder();
        var className = SanitizeIdentifier(project.ClassName, "GeneratedWindow");
        var namespaceName = SanitizeNamespace(project.Namespace);
        // A non-default theme or any styled element needs the Theme* color fields and the ImRaii
        // using. A project with the default theme and only plain elements gets neither.
        var anyStyledElement = project.Theme != default || project.Elements.Any(element =>
            IsStyledElement(element.Kind));

        builder.AppendLine("using System;");
        builder.AppendLine("using System.Numerics;");
        builder.AppendLine("using Dalamud.Bindings.ImGui;");
        // Only Card and StatusRow emit ImRaii children, and both are styled kinds, so this flag
        // covers them.
        if (anyStyledElement)
            builder.AppendLine("using Dalamud.Interface.Utility.Raii;");
        builder.AppendLine("using Dalamud.Interface.Windowing;");
        builder.AppendLine();
        builder.Append("namespace ").Append(namespaceName).AppendLine(";");
        builder.AppendLine();
        builder.Append("public sealed class ").Append(className).AppendLine(" : Window");
        builder.AppendLine("{");

        if (anyStyledElement)
            AppendThemeFields(builder, project.Theme);

        AppendStateFields(builder, project);

        builder.Append("    public ").Append(className).AppendLine("()");
        // ImGui treats the text after ### as the window ID, so the shown title can differ while
        // the ID stays the class name. For example, title "Stats" and class StatsWindow give
        // "Stats###StatsWindow".
        builder.Append("        : base(\"").Append(Escape(project.WindowTitle)).Append("###").Append(Escape(className)).AppendLine("\")");
        builder.AppendLine("    {");
        builder.AppendLine("        SizeConstraints = new WindowSizeConstraints");
        builder.AppendLine("        {");
        // Invariant culture keeps '.' as the decimal separator, so the emitted literal compiles
        // under any locale.
        builder.Append("            MinimumSize = new Vector2(").Append(project.MinimumWidth.ToString(CultureInfo.InvariantCulture))
           .Append(", ").Append(project.MinimumHeight.ToString(CultureInfo.InvariantCulture)).AppendLine("),");
        builder.AppendLine("            MaximumSize = new Vector2(float.MaxValue, float.MaxValue)");
        builder.AppendLine("        };");
        builder.AppendLine("    }");
        builder.AppendLine();

        // PreDraw refers to ThemeWindow and ThemeBorder, which exist here because a non-default
        // theme also set anyStyledElement.
        if (project.Theme != default)
            AppendThemedWindowLifecycle(builder);

        builder.AppendLine("    public override void Draw()");
        builder.AppendLine("    {");

        for (var index = 0; index < project.Elements.Count; index++)
        {
            var element = project.Elements[index];
            // The first element never gets SameLine, since there is no earlier item to sit beside.
            if (element.SameLine && index > 0)
                builder.AppendLine("        ImGui.SameLine();");

            AppendElement(builder, element, index);

            // The tooltip follows the element, so IsItemHovered tests the last item that element
            // drew. Separator and Spacing get no tooltip.
            if (!string.IsNullOrWhiteSpace(element.Tooltip) &&
                element.Kind != UiBuilderElementKind.Separator &&
                element.Kind != UiBuilderElementKind.Spacing)
            {
                builder.AppendLine("        if (ImGui.IsItemHovered())");
                builder.Append("            ImGui.SetTooltip(\"").Append(Escape(element.Tooltip)).AppendLine("\");");
            }

            // Blank lines go only between element blocks, not after the last one.
            if (index < project.Elements.Count - 1)
                builder.AppendLine();
        }

        builder.AppendLine("    }");

        // DrawMetricChip is emitted once per class, and only when some element calls it.
        if (project.Elements.Any(element => element.Kind == UiBuilderElementKind.MetricRow))
            AppendMetricHelper(builder);

        builder.AppendLine("}");
        return builder.ToString();
    }

    /// <summary>
    /// Produces class members only: theme fields, state fields, a DrawGeneratedComponent method and
    /// possibly the metric helper. It writes no usings, namespace or class declaration.
    /// </summary>
    public static string GenerateComponent(UiBuilderProject project, UiBuilderElement element)
    {
        project.Normalize();
        var builder = new StringBuilder();
        if (project.Theme != default || IsStyledElement(element.Kind))
            AppendThemeFields(builder, project.Theme);
        // State comes from a one-element project holding a clone, so its field is numbered 1. That
        // matches AppendElement with index 0 below, so a Checkbox yields checkbox1 in both.
        AppendStateFields(builder, new UiBuilderProject { Elements = [element.Clone()] });
        builder.AppendLine("    private void DrawGeneratedComponent()");
        builder.AppendLine("    {");
        AppendElement(builder, element, 0);
        builder.AppendLine("    }");
        if (element.Kind == UiBuilderElementKind.MetricRow)
            AppendMetricHelper(builder);
        return builder.ToString();
    }

    /// <summary>
    /// Emits the Theme* Vector4 fields. CrimsonNeon swaps the window, card, elevated card, border
    /// and ThemeBlue values. Every other theme, including the default, gets the second set, and the
    /// remaining colors are the same for all themes.
    /// </summary>
    private static void AppendThemeFields(StringBuilder builder, UiBuilderTheme theme)
    {
        var crimson = theme == UiBuilderTheme.CrimsonNeon;
        builder.AppendLine(crimson
            ? "    private static readonly Vector4 ThemeWindow = new(0.018f, 0.019f, 0.023f, 0.98f);"
            : "    private static readonly Vector4 ThemeWindow = new(0.032f, 0.042f, 0.059f, 0.97f);");
        builder.AppendLine(crimson
            ? "    private static readonly Vector4 ThemeCard = new(0.035f, 0.037f, 0.043f, 0.96f);"
            : "    private static readonly Vector4 ThemeCard = new(0.058f, 0.073f, 0.099f, 0.94f);");
        builder.AppendLine(crimson
            ? "    private static readonly Vector4 ThemeCardElevated = new(0.055f, 0.057f, 0.066f, 0.98f);"
            : "    private static readonly Vector4 ThemeCardElevated = new(0.070f, 0.087f, 0.116f, 0.96f);");
        builder.AppendLine(crimson
            ? "    private static readonly Vector4 ThemeBorder = new(0.86f, 0.08f, 0.16f, 0.42f);"
            : "    private static readonly Vector4 ThemeBorder = new(0.30f, 0.38f, 0.48f, 0.30f);");
        builder.AppendLine("    private static readonly Vector4 ThemeText = new(0.93f, 0.95f, 0.98f, 1.00f);");
        builder.AppendLine("    private static readonly Vector4 ThemeMuted = new(0.59f, 0.64f, 0.71f, 1.00f);");
        builder.AppendLine(crimson
            ? "    private static readonly Vector4 ThemeBlue = new(1.00f, 0.12f, 0.22f, 1.00f);"
            : "    private static readonly Vector4 ThemeBlue = new(0.33f, 0.84f, 1.00f, 1.00f);");
        builder.AppendLine("    private static readonly Vector4 ThemePurple = new(0.66f, 0.51f, 1.00f, 1.00f);");
        builder.AppendLine("    private static readonly Vector4 ThemeGold = new(0.95f, 0.79f, 0.41f, 1.00f);");
        builder.AppendLine("    private static readonly Vector4 ThemeGreen = new(0.38f, 0.90f, 0.61f, 1.00f);");
        builder.AppendLine("    private static readonly Vector4 ThemeRed = new(1.00f, 0.51f, 0.47f, 1.00f);");
        builder.AppendLine();
    }

    /// <summary>
    /// PostDraw pops exactly the two vars and two colors that PreDraw pushes, so the counts in both
    /// methods must change together.
    /// </summary>
    private static void AppendThemedWindowLifecycle(StringBuilder builder)
    {
        builder.AppendLine("    public override void PreDraw()");
        builder.AppendLine("    {");
        builder.AppendLine("        ImGui.PushStyleColor(ImGuiCol.WindowBg, ThemeWindow);");
        builder.AppendLine("        ImGui.PushStyleColor(ImGuiCol.Border, ThemeBorder);");
        builder.AppendLine("        ImGui.PushStyleVar(ImGuiStyleVar.WindowRounding, 14);");
        builder.AppendLine("        ImGui.PushStyleVar(ImGuiStyleVar.WindowPadding, new Vector2(16, 14));");
        builder.AppendLine("    }");
        builder.AppendLine();
        builder.AppendLine("    public override void PostDraw()");
        builder.AppendLine("    {");
        builder.AppendLine("        ImGui.PopStyleVar(2);");
        builder.AppendLine("        ImGui.PopStyleColor(2);");
        builder.AppendLine("    }");
        builder.AppendLine();
    }

    /// <summary>
    /// Writes one field per Checkbox, InputText, SliderInt or Combo, named by kind and index + 1
    /// and initialized from the element's value. Other kinds have no state.
    /// </summary>
    private static void AppendStateFields(StringBuilder builder, UiBuilderProject project)
    {
        var emittedState = false;
        for (var index = 0; index < project.Elements.Count; index++)
        {
            var element = project.Elements[index];
            switch (element.Kind)
            {
                case UiBuilderElementKind.Checkbox:
                    builder.Append("    private bool checkbox").Append(index + 1).Append(" = ")
                        .Append(element.BoolValue ? "true" : "false").AppendLine(";");
                    emittedState = true;
                    break;
                case UiBuilderElementKind.InputText:
                    builder.Append("    private string input").Append(index + 1).Append(" = \"")
                        .Append(Escape(element.StringValue)).AppendLine("\";");
                    emittedState = true;
                    break;
                case UiBuilderElementKind.SliderInt:
                    builder.Append("    private int slider").Append(index + 1).Append(" = ")
                        .Append(element.IntValue.ToString(CultureInfo.InvariantCulture)).AppendLine(";");
                    emittedState = true;
                    break;
                case UiBuilderElementKind.Combo:
                    var options = element.GetOptions();
                    // The stored selection is clamped into the option range, so the emitted
                    // comboNOptions[comboN] lookup starts in bounds. For example, three options
                    // with IntValue 5 give 2.
                    var selected = Math.Clamp(element.IntValue, 0, options.Length - 1);
                    builder.Append("    private int combo").Append(index + 1).Append(" = ")
                        .Append(selected.ToString(CultureInfo.InvariantCulture)).AppendLine(";");
                    builder.Append("    private readonly string[] combo").Append(index + 1).AppendLine("Options =");
                    builder.AppendLine("    [");
                    foreach (var option in options)
                        builder.Append("        \"").Append(Escape(option)).AppendLine("\",");
                    builder.AppendLine("    ];");
                    emittedState = true;
                    break;
            }
        }

        // One blank line separates the field block from what follows, and only when at least one
        // field was written.
        if (emittedState)
            builder.AppendLine();
    }

    /// <summary>
    /// Appends the Draw statements for one element. Here number = index + 1 must match the field
    /// names written by AppendStateFields for the same index.
    /// </summary>
    private static void AppendElement(StringBuilder builder, UiBuilderElement element, int index)
    {
        var number = index + 1;
        // The ID part is the lowercased kind name plus the number. A Combo at index 2 labelled
        // "Mode" gets "Mode###combo3", so widgets with the same label still get distinct ImGui
        // IDs.
        var idName = $"{element.Kind.ToString().ToLowerInvariant()}{number}";
        var label = Escape($"{element.Label}###{idName}");
        var width = element.Width.ToString(CultureInfo.InvariantCulture);

        switch (element.Kind)
        {
            case UiBuilderElementKind.Text:
                builder.Append("        ImGui.Text(\"").Append(Escape(element.Label)).AppendLine("\");");
                break;
            case UiBuilderElementKind.WrappedText:
                builder.Append("        ImGui.TextWrapped(\"").Append(Escape(element.Label)).AppendLine("\");");
                break;
            case UiBuilderElementKind.BulletText:
                builder.Append("        ImGui.BulletText(\"").Append(Escape(element.Label)).AppendLine("\");");
                break;
            case UiBuilderElementKind.Button:
                builder.Append("        if (ImGui.Button(\"").Append(label).Append('"');
                // A width of 0 or less keeps ImGui's default button size. Otherwise the height is
                // passed as 0, which leaves the height to ImGui.
                if (element.Width > 0)
                    builder.Append(", new Vector2(").Append(width).Append(", 0)");
                builder.AppendLine("))");
                builder.AppendLine("        {");
                builder.AppendLine("            // TODO: Handle the button click.");
                builder.AppendLine("        }");
                break;
            case UiBuilderElementKind.Checkbox:
                builder.Append("        ImGui.Checkbox(\"").Append(label).Append("\", ref checkbox").Append(number)
                    .AppendLine(");");
                break;
            case UiBuilderElementKind.InputText:
                AppendItemWidth(builder, element.Width);
                builder.Append("        ImGui.InputText(\"").Append(label).Append("\", ref input").Append(number)
                    .AppendLine(", 256);");
                break;
            case UiBuilderElementKind.SliderInt:
                AppendItemWidth(builder, element.Width);
                builder.Append("        ImGui.SliderInt(\"").Append(label).Append("\", ref slider").Append(number)
                    .Append(", ").Append(element.MinValue.ToString(CultureInfo.InvariantCulture)).Append(", ")
                    .Append(element.MaxValue.ToString(CultureInfo.InvariantCulture)).AppendLine(");");
                break;
            case UiBuilderElementKind.Combo:
                AppendItemWidth(builder, element.Width);
                // The preview shows the selected option, each Selectable is marked when its index
                // is selected, and a click stores that index. EndCombo sits inside the if, because
                // ImGui pairs it only with a BeginCombo that returned true.
                builder.Append("        if (ImGui.BeginCombo(\"").Append(label).Append("\", combo").Append(number)
                    .Append("Options[combo").Append(number).AppendLine("]))");
                builder.AppendLine("        {");
                builder.Append("            for (var optionIndex = 0; optionIndex < combo").Append(number)
                    .AppendLine("Options.Length; optionIndex++)");
                builder.AppendLine("            {");
                builder.Append("                if (ImGui.Selectable(combo").Append(number).Append("Options[optionIndex], combo")
                    .Append(number).AppendLine(" == optionIndex))");
                builder.Append("                    combo").Append(number).AppendLine(" = optionIndex;");
                builder.AppendLine("            }");
                builder.AppendLine();
                builder.AppendLine("            ImGui.EndCombo();");
                builder.AppendLine("        }");
                break;
            case UiBuilderElementKind.Separator:
                builder.AppendLine("        ImGui.Separator();");
                break;
            case UiBuilderElementKind.Spacing:
                builder.AppendLine("        ImGui.Spacing();");
                break;
            case UiBuilderElementKind.SectionHeader:
                // A section header is ThemeText label text, then an optional accent-colored value
                // on the same line, then an optional muted subtitle, then spacing.
                builder.Append("        ImGui.TextColored(ThemeText, \"").Append(Escape(element.Label)).AppendLine("\");");
                if (!string.IsNullOrWhiteSpace(element.StringValue))
                {
                    builder.AppendLine("        ImGui.SameLine();");
                    builder.Append("        ImGui.TextColored(").Append(GetAccentField(element.Accent))
                        .Append(", \"  ").Append(Escape(element.StringValue)).AppendLine("\");");
                }
                if (!string.IsNullOrWhiteSpace(element.SecondaryText))
                    builder.Append("        ImGui.TextColored(ThemeMuted, \"")
                        .Append(Escape(element.SecondaryText)).AppendLine("\");");
                builder.AppendLine("        ImGui.Spacing();");
                break;
            case UiBuilderElementKind.MetricRow:
                var metrics = element.GetMetrics();
                // Chips after the first stay on the same line, and their colors cycle by position
                // through GetMetricAccentField.
                for (var metricIndex = 0; metricIndex < metrics.Length; metricIndex++)
                {
                    if (metricIndex > 0)
                        builder.AppendLine("        ImGui.SameLine();");
                    builder.Append("        DrawMetricChip(\"").Append(Escape(metrics[metricIndex].Label))
                        .Append("\", \"").Append(Escape(metrics[metricIndex].Value)).Append("\", ")
                        .Append(GetMetricAccentField(metricIndex)).AppendLine(");");
                }
                break;
            case UiBuilderElementKind.Card:
                AppendStyledCard(builder, element, number);
                break;
            case UiBuilderElementKind.StatusRow:
                AppendStatusRow(builder, element, number);
                break;
            case UiBuilderElementKind.ProgressBar:
                AppendProgressBar(builder, element);
                break;
            case UiBuilderElementKind.StatusBadge:
                builder.Append("        ImGui.TextColored(").Append(GetAccentField(element.Accent))
                    .Append(", \"").Append(Escape(element.Label)).AppendLine("\");");
                break;
            default:
                // A kind with no case stops generation with an exception instead of emitting
                // nothing.
                throw new ArgumentOutOfRangeException(nameof(element.Kind), element.Kind, null);
        }
    }

    private static void AppendStyledCard(StringBuilder builder, UiBuilderElement element, int number)
    {
        // Height is at least 72. Progress maps IntValue 0–100 onto 0.00–1.00, so 37 gives 0.37f
        // and 150 gives 1.00f.
        var height = Math.Max(72, element.Height);
        var progress = Math.Clamp(element.IntValue, 0, 100) / 100f;
        var accent = GetAccentField(element.Accent);
        builder.AppendLine("        ImGui.PushStyleColor(ImGuiCol.ChildBg, ThemeCard);");
        // The with expression copies the accent Vector4 and sets its alpha to 0.45 for the border.
        builder.Append("        ImGui.PushStyleColor(ImGuiCol.Border, ").Append(accent).AppendLine(" with { W = 0.45f });");
        builder.AppendLine("        ImGui.PushStyleVar(ImGuiStyleVar.ChildRounding, 10);");
        builder.AppendLine("        ImGui.PushStyleVar(ImGuiStyleVar.ChildBorderSize, 1);");
        builder.AppendLine("        ImGui.PushStyleVar(ImGuiStyleVar.WindowPadding, new Vector2(12, 11));");
        // The brace block scopes the using var, so the ImRaii child is disposed at the closing
        // brace, before the three vars and two colors are popped.
        builder.AppendLine("        {");
        builder.Append("            using var card").Append(number).Append(" = ImRaii.Child(\"##StyledCard").Append(number)
            .Append("\", new Vector2(0, ").Append(height.ToString(CultureInfo.InvariantCulture)).AppendLine("), true, ImGuiWindowFlags.NoScrollbar);");
        builder.Append("            ImGui.TextColored(ThemeText, \"").Append(Escape(element.Label)).AppendLine("\");");
        if (!string.IsNullOrWhiteSpace(element.StringValue))
            builder.Append("            ImGui.TextColored(").Append(accent).Append(", \"")
                .Append(Escape(element.StringValue)).AppendLine("\");");
        // BoolValue turns on a thin accent-colored progress bar, and its PlotHistogram color is
        // popped right after the bar.
        if (element.BoolValue)
        {
            builder.AppendLine("            ImGui.Spacing();");
            builder.Append("            ImGui.PushStyleColor(ImGuiCol.PlotHistogram, ").Append(accent).AppendLine(");");
            builder.Append("            ImGui.ProgressBar(").Append(progress.ToString("0.00", CultureInfo.InvariantCulture))
                .AppendLine("f, new Vector2(-1, 6), string.Empty);");
            builder.AppendLine("            ImGui.PopStyleColor();");
        }
        if (!string.IsNullOrWhiteSpace(element.SecondaryText))
        {
            builder.AppendLine("            ImGui.Spacing();");
            builder.Append("            ImGui.TextColored(ThemeMuted, \"").Append(Escape(element.SecondaryText))
                .AppendLine("\");");
        }
        builder.AppendLine("        }");
        // These pop counts match the three vars and two colors pushed at the top of the card.
        builder.AppendLine("        ImGui.PopStyleVar(3);");
        builder.AppendLine("        ImGui.PopStyleColor(2);");
        builder.AppendLine("        ImGui.Spacing();");
    }

    /// <summary>
    /// Follows the card pattern with one color and one var, no border, and a height of at least 28.
    /// </summary>
    private static void AppendStatusRow(StringBuilder builder, UiBuilderElement element, int number)
    {
        var height = Math.Max(28, element.Height);
        builder.AppendLine("        ImGui.PushStyleColor(ImGuiCol.ChildBg, ThemeCardElevated);");
        builder.AppendLine("        ImGui.PushStyleVar(ImGuiStyleVar.ChildRounding, 7);");
        builder.AppendLine("        {");
        // The ## prefix gives the child an ID with no visible label. The number keeps the ID
        // distinct from other rows.
        builder.Append("            using var row").Append(number).Append(" = ImRaii.Child(\"##StatusRow").Append(number)
            .Append("\", new Vector2(0, ").Append(height.ToString(CultureInfo.InvariantCulture)).AppendLine("), false, ImGuiWindowFlags.NoScrollbar);");
        builder.Append("            ImGui.TextColored(ThemeText, \"").Append(Escape(element.Label)).AppendLine("\");");
        // Places the value about 150 px from the right edge, but never closer than 8 px after the
        // label, so long labels are not overlapped; the first SameLine brings the cursor back
        // beside the label, where its X is read.
        builder.AppendLine("            ImGui.SameLine();");
        builder.AppendLine("            ImGui.SameLine(Math.Max(");
        builder.AppendLine("                ImGui.GetCursorPosX() + 8,");
        builder.AppendLine("                ImGui.GetWindowContentRegionMax().X - 150));");
        builder.Append("            ImGui.TextColored(").Append(GetAccentField(element.Accent)).Append(", \"")
            .Append(Escape(element.StringValue)).AppendLine("\");");
        builder.AppendLine("        }");
        builder.AppendLine("        ImGui.PopStyleVar();");
        builder.AppendLine("        ImGui.PopStyleColor();");
        builder.AppendLine("        ImGui.Spacing();");
    }

    private static void AppendProgressBar(StringBuilder builder, UiBuilderElement element)
    {
        // Clamps to 0–100 percent like the card, so -5 gives 0.00f. A width of -1 fills the
        // available width.
        var progress = Math.Clamp(element.IntValue, 0, 100) / 100f;
        builder.Append("        ImGui.PushStyleColor(ImGuiCol.PlotHistogram, ")
            .Append(GetAccentField(element.Accent)).AppendLine(");");
        builder.Append("        ImGui.ProgressBar(").Append(progress.ToString("0.00", CultureInfo.InvariantCulture))
            .AppendLine("f, new Vector2(-1, 7), string.Empty);");
        builder.AppendLine("        ImGui.PopStyleColor();");
        // Label is an optional muted caption drawn under the bar.
        if (!string.IsNullOrWhiteSpace(element.Label))
            builder.Append("        ImGui.TextColored(ThemeMuted, \"").Append(Escape(element.Label)).AppendLine("\");");
    }

    /// <summary>
    /// The emitted helper draws the value in the given color, then the label in ThemeMuted 4 px to
    /// its right.
    /// </summary>
    private static void AppendMetricHelper(StringBuilder builder)
    {
        builder.AppendLine();
        builder.AppendLine("    private static void DrawMetricChip(string label, string value, Vector4 color)");
        builder.AppendLine("    {");
        builder.AppendLine("        ImGui.TextColored(color, value);");
        builder.AppendLine("        ImGui.SameLine(0, 4);");
        builder.AppendLine("        ImGui.TextColored(ThemeMuted, label);");
        builder.AppendLine("    }");
    }

    /// <summary>
    /// Sets the next widget width only for positive widths. A width of 0 or less keeps ImGui's
    /// default.
    /// </summary>
    private static void AppendItemWidth(StringBuilder builder, int width)
    {
        if (width <= 0)
            return;
        builder.Append("        ImGui.SetNextItemWidth(").Append(width.ToString(CultureInfo.InvariantCulture)).AppendLine(");");
    }

    /// <summary>
    /// Sanitizes each dot-separated part. "My Plugin..UI" gives "My_Plugin.UI", and blank input or
    /// input of only dots gives MyPlugin.Windows.
    /// </summary>
    private static string SanitizeNamespace(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "MyPlugin.Windows";
        var parts = value.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(part => SanitizeIdentifier(part, "Generated"))
            .ToArray();
        return parts.Length == 0 ? "MyPlugin.Windows" : string.Join(".", parts);
    }

    /// <summary>
    /// These are the kinds whose output refers to Theme* fields, and this test decides whether
    /// those fields are emitted.
    /// </summary>
    private static bool IsStyledElement(UiBuilderElementKind kind) =>
        kind is UiBuilderElementKind.SectionHeader or UiBuilderElementKind.MetricRow or UiBuilderElementKind.Card or
            UiBuilderElementKind.StatusRow or UiBuilderElementKind.ProgressBar or UiBuilderElementKind.StatusBadge;

    /// <summary>
    /// An accent value with no case falls back to ThemeBlue.
    /// </summary>
    private static string GetAccentField(UiBuilderAccent accent) => accent switch
    {
        UiBuilderAccent.Gold => "ThemeGold",
        UiBuilderAccent.Blue => "ThemeBlue",
        UiBuilderAccent.Purple => "ThemePurple",
        UiBuilderAccent.Green => "ThemeGreen",
        UiBuilderAccent.Red => "ThemeRed",
        UiBuilderAccent.Muted => "ThemeMuted",
        _ => "ThemeBlue",
    };

    /// <summary>
    /// Cycles gold, blue, green by index, so four metrics get gold, blue, green, gold.
    /// </summary>
    private static string GetMetricAccentField(int index) => (index % 3) switch
    {
        0 => "ThemeGold",
        1 => "ThemeBlue",
        _ => "ThemeGreen",
    };

    /// <summary>
    /// Trims, maps every char that is not a letter, digit or underscore to '_', and prefixes '_'
    /// when the result starts with a digit. For example, "2 fast" becomes "_2_fast".
    /// </summary>
    private static string SanitizeIdentifier(string value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
            return fallback;
        var chars = value.Trim().Select(character => char.IsLetterOrDigit(character) || character == '_' ? character : '_')
            .ToArray();
        if (chars.Length == 0)
            return fallback;
        var builder = new StringBuilder(new string(chars));
        if (!char.IsLetter(builder[0]) && builder[0] != '_')
            builder.Insert(0, '_');
        return builder.ToString();
    }

    /// <summary>
    /// Escapes text for a regular C# string literal, and null becomes an empty string. Backslashes
    /// are doubled first, so the backslashes added by the later replacements are not doubled again.
    /// </summary>
    private static string Escape(string value) =>
        (value ?? string.Empty)
            .Replace(@"\", @"\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal)
            .Replace("\r", @"\r", StringComparison.Ordinal)
            .Replace("\n", @"\n", StringComparison.Ordinal)
            .Replace("\t", @"\t", StringComparison.Ordinal);
}
