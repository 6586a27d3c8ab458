/*
 * Tests UiBuilderProject.Normalize and UiBuilderCodeGenerator. Normalize fills empty ids and names
 * and pulls sizes and values back into range. The generated code is checked piece by piece: names
 * turned into valid identifiers, escaped string literals, fields numbered by element position, and
 * code added only for a theme or styled elements.
 */
using ZeroTweaks.UiBuilder;

namespace ZeroTweaks.Tests;

/// <summary>Repairing saved UI Builder projects and the Dalamud window code generated from them.</summary>
public class UiBuilderTests
{
    [Fact]
    public void Normalize_repairs_a_damaged_saved_project()
    {
        // Every field is missing or out of range: min above max, a value above both, a negative
        // width and null text.
        var element = new UiBuilderElement
        {
            Id = Guid.Empty,
            Kind = UiBuilderElementKind.SliderInt,
            Label = null!,
            Tooltip = null!,
            MinValue = 100,
            MaxValue = 0,
            IntValue = 150,
            Width = -5,
        };
        var project = new UiBuilderProject
        {
            Id = Guid.Empty,
            Name = null!,
            ClassName = null!,
            MinimumWidth = 100,
            MinimumHeight = 5000,
            GridSize = 0,
            Elements = [element],
        };

        // Normalize runs twice; the second run must keep the ids the first one created rather than
        // issue new ones.
        project.Normalize();
        var projectId = project.Id;
        var elementId = element.Id;
        project.Normalize();

        Assert.NotEqual(Guid.Empty, projectId);
        Assert.Equal(projectId, project.Id);
        Assert.NotEqual(Guid.Empty, elementId);
        Assert.Equal(elementId, element.Id);
        Assert.Equal("New window", project.Name);
        Assert.Equal("MyWindow", project.ClassName);
        Assert.Equal((240, 1400, 4), (project.MinimumWidth, project.MinimumHeight, project.GridSize));
        Assert.Equal(string.Empty, element.Label);
        Assert.Equal(string.Empty, element.Tooltip);
        // The range 100..0 comes out as 0..100, after which the value 150 is held at 100 and the
        // width -5 at 0.
        Assert.Equal((0, 100, 100, 0), (element.MinValue, element.MaxValue, element.IntValue, element.Width));
    }

    [Fact]
    public void Generated_window_names_its_class_and_namespace_and_draws_each_element()
    {
        // Spaces, a leading digit, a double dot, quotes, backslashes and newlines test how names
        // become identifiers and text becomes C# literals.
        var project = new UiBuilderProject
        {
            ClassName = "3D View",
            Namespace = "My Plugin..Windows",
            WindowTitle = "Say \"hi\"",
            Elements =
            [
                new() { Kind = UiBuilderElementKind.Text, Label = "Line one\nsecond \\ line", SameLine = true },
                new() { Kind = UiBuilderElementKind.Checkbox, Label = "Enable", BoolValue = true, Tooltip = "Turns it on" },
                new() { Kind = UiBuilderElementKind.SliderInt, Label = "Amount", IntValue = 30, MinValue = 10, MaxValue = 50, Width = 200, SameLine = true },
                new() { Kind = UiBuilderElementKind.Combo, Label = "Mode", Options = "First\r\n\r\n Second \rThird", IntValue = 7 },
                new() { Kind = UiBuilderElementKind.Button, Label = "Go" },
            ],
        };

        var code = UiBuilderCodeGenerator.Generate(project);

        // Spaces become underscores and the empty part between the two dots is dropped. "3D View"
        // gains a leading underscore because a C# identifier cannot start with a digit.
        Assert.Contains("namespace My_Plugin.Windows;", code);
        Assert.Contains("public sealed class _3D_View : Window", code);
        Assert.Contains("    public _3D_View()\n        : base(\"Say \\\"hi\\\"###_3D_View\")", code.ReplaceLineEndings("\n"));
        // A project that sets no minimum size generates 420 by 280.
        Assert.Contains("MinimumSize = new Vector2(420, 280),", code);
        Assert.Contains("ImGui.Text(\"Line one\\nsecond \\\\ line\");", code);
        // Fields and ImGui ids are numbered by 1-based element position: checkbox 2, slider 3,
        // combo 4.
        Assert.Contains("private bool checkbox2 = true;", code);
        Assert.Contains("ImGui.Checkbox(\"Enable###checkbox2\", ref checkbox2);", code);
        Assert.Contains("ImGui.SetTooltip(\"Turns it on\");", code);
        Assert.Contains("private int slider3 = 30;", code);
        Assert.Contains("ImGui.SameLine();\n        ImGui.SetNextItemWidth(200);\n        ImGui.SliderInt(\"Amount###sliderint3\", ref slider3, 10, 50);", code.ReplaceLineEndings("\n"));
        // Empty and whitespace-only option lines are dropped and the rest trimmed, leaving three
        // options, so the saved index 7 is held at the last one, 2.
        Assert.Contains("private int combo4 = 2;", code);
        Assert.Contains("    [\n        \"First\",\n        \"Second\",\n        \"Third\",\n    ];", code.ReplaceLineEndings("\n"));
        Assert.Contains("if (ImGui.BeginCombo(\"Mode###combo4\", combo4Options[combo4]))", code);
        Assert.Contains("if (ImGui.Button(\"Go###button5\"))", code);
        // The first element has nothing to sit beside; only the slider asks for SameLine.
        Assert.Equal(2, code.Split("ImGui.SameLine();").Length);
        // With no theme and no styled element, neither the Raii using nor a PreDraw override is
        // emitted.
        Assert.DoesNotContain("Raii", code);
        Assert.DoesNotContain("PreDraw", code);
    }

    [Fact]
    public void A_theme_restyles_the_window_and_metric_rows_draw_their_chips()
    {
        var project = new UiBuilderProject
        {
            Theme = UiBuilderTheme.CrimsonNeon,
            Elements = [new() { Kind = UiBuilderElementKind.MetricRow, Options = "3|ITEMS\n7" }],
        };

        var code = UiBuilderCodeGenerator.Generate(project);

        Assert.Contains("using Dalamud.Interface.Utility.Raii;", code);
        Assert.Contains("ThemeBlue = new(1.00f, 0.12f, 0.22f, 1.00f);", code);
        Assert.Contains("public override void PreDraw()", code);
        // "3|ITEMS" gives value 3 with label ITEMS; "7" has no label and gets VALUE. The first
        // chip is gold and the second blue.
        Assert.Contains("DrawMetricChip(\"ITEMS\", \"3\", ThemeGold);", code);
        Assert.Contains("DrawMetricChip(\"VALUE\", \"7\", ThemeBlue);", code);
        Assert.Contains("private static void DrawMetricChip(string label, string value, Vector4 color)", code);
        // GenerateComponent for the row alone also carries the DrawMetricChip helper it calls.
        Assert.Contains("private static void DrawMetricChip(string label, string value, Vector4 color)",
            UiBuilderCodeGenerator.GenerateComponent(project, project.Elements[0]));

        // A styled element without a theme gets the colour fields but keeps the default window style.
        var plain = new UiBuilderProject { Elements = [new() { Kind = UiBuilderElementKind.StatusBadge, Label = "LIVE", Accent = UiBuilderAccent.Green }] };
        var plainCode = UiBuilderCodeGenerator.Generate(plain);
        // Without a theme the colour fields take different values, as this ThemeBlue shows.
        Assert.Contains("ThemeBlue = new(0.33f, 0.84f, 1.00f, 1.00f);", plainCode);
        Assert.Contains("ImGui.TextColored(ThemeGreen, \"LIVE\");", plainCode);
        Assert.DoesNotContain("PreDraw", plainCode);
        Assert.DoesNotContain("DrawMetricChip", plainCode);
    }
}
