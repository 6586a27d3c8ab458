/*
 * Defines the serializable data for a window layout designer: a project with window settings and a
 * list of elements, the elements themselves, and a named template that wraps one element.
 * Normalize on the project and on the template repairs null strings, empty ids and, for projects,
 * inverted ranges and out-of-range sizes, so later code can rely on those values. Clone methods
 * copy the fields but give each copy a fresh Guid, so a copy never shares identity with its
 * source. Static factories build starter projects and default elements per kind. GetOptions and
 * GetMetrics parse an element's newline-separated Options text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZeroTweaks.UiBuilder;

/// <summary>
/// Holds one designed window: the names and title used for it, its theme and minimum size, grid
/// settings, and the elements in list order.
/// </summary>
[Serializable]
public sealed class UiBuilderProject
{
    /// <summary>
    /// A new instance gets a new Guid; Normalize also replaces Guid.Empty, so a loaded project
    /// never keeps an empty id.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "New window";
    public string Namespace { get; set; } = "MyPlugin.Windows";
    public string ClassName { get; set; } = "MyWindow";
    public string WindowTitle { get; set; } = "My Dalamud Window";
    public UiBuilderTheme Theme { get; set; } = UiBuilderTheme.Standard;
    public int MinimumWidth { get; set; } = 420;
    public int MinimumHeight { get; set; } = 280;
    public bool ShowGrid { get; set; }
    public bool SnapToGrid { get; set; }
    public int GridSize { get; set; } = 8;
    public List<UiBuilderElement> Elements { get; set; } = new();

    /// <summary>
    /// Repairs the project in place; it has no return value and can be run again on the same
    /// project.
    /// </summary>
    public void Normalize()
    {
        // Restores the list first, because the loop below would throw on a null list.
        Elements ??= new List<UiBuilderElement>();
        Name ??= "New window";
        Namespace ??= "MyPlugin.Windows";
        ClassName ??= "MyWindow";
        WindowTitle ??= "My Dalamud Window";

        if (this.Id == Guid.Empty)
            this.Id = Guid.NewGuid();

        foreach (var element in Elements)
        {
            element.Label ??= string.Empty;
            element.StringValue ??= string.Empty;
            element.SecondaryText ??= string.Empty;
            element.Options ??= string.Empty;
            element.Tooltip ??= string.Empty;

            if (element.Id == Guid.Empty)
                element.Id = Guid.NewGuid();
            // Swaps an inverted range before clamping, because Math.Clamp throws ArgumentException
            // when the minimum exceeds the maximum; for example Min 100, Max 0, Int 150 becomes
            // Min 0, Max 100, Int 100.
            if (element.MaxValue < element.MinValue)
                (element.MinValue, element.MaxValue) = (element.MaxValue, element.MinValue);
            element.IntValue = Math.Clamp(element.IntValue, element.MinValue, element.MaxValue);
            // Negative sizes become 0; positive values pass through unchanged.
            element.Width = Math.Max(0, element.Width);
            element.Height = Math.Max(0, element.Height);
        }

        // Window bounds are forced into fixed ranges, for example a MinimumWidth of 100 becomes
        // 240 and a GridSize of 64 becomes 32.
        MinimumWidth = Math.Clamp(MinimumWidth, 240, 2000);
        MinimumHeight = Math.Clamp(MinimumHeight, 160, 1400);
        GridSize = Math.Clamp(GridSize, 4, 32);
    }

    /// <summary>
    /// Copies the project under a new name and Id; every element goes through its own Clone, so the
    /// copy's list and elements are separate objects with new ids, and editing them leaves the
    /// source untouched.
    /// </summary>
    public UiBuilderProject Clone(string name)
        => new()
        {
            Id = Guid.NewGuid(),
            Name = name,
            Namespace = Namespace,
            ClassName = ClassName,
            WindowTitle = WindowTitle,
            Theme = Theme,
            MinimumWidth = MinimumWidth,
            MinimumHeight = MinimumHeight,
            ShowGrid = ShowGrid,
            SnapToGrid = SnapToGrid,
            GridSize = GridSize,
            Elements = Elements.Select(element => element.Clone()).ToList()
        };

    /// <summary>
    /// Starter project with one text, wrapped text, separator, checkbox, slider and button; theme
    /// and minimum size keep the property defaults (Standard, 420 by 280).
    /// </summary>
    public static UiBuilderProject CreateDefault(string name = "Example window")
    {
        return new UiBuilderProject
        {
            Name = name,
            Namespace = "ZeroTweaks.Windows",
            ClassName = "ExampleWindow",
            WindowTitle = "Example Window",
            Elements = new List<UiBuilderElement>
            {
                new() { Kind = UiBuilderElementKind.Text, Label = "Example Window" },
                new() { Kind = UiBuilderElementKind.WrappedText, Label = "Build the layout here and copy the generated Dalamud code into your plugin." },
                new() { Kind = UiBuilderElementKind.Separator },
                new() { Kind = UiBuilderElementKind.Checkbox, Label = "Enable feature", BoolValue = true },
                new() { Kind = UiBuilderElementKind.SliderInt, Label = "Intensity", IntValue = 50, MinValue = 0, MaxValue = 100, Width = 240 },
                new() { Kind = UiBuilderElementKind.Button, Label = "Save" }
            }
        };
    }

    /// <summary>
    /// Styled starter project using the ZeroLoot theme and a larger 560 by 520 minimum, built from
    /// header, metric, card and status elements.
    /// </summary>
    public static UiBuilderProject CreateZeroLootTemplate(string name = "Zero Loot dashboard")
    {
        return new UiBuilderProject
        {
            Name = name,
            Namespace = "ZeroTweaks.Windows",
            ClassName = "StyledDashboardWindow",
            WindowTitle = "Styled Dashboard",
            Theme = UiBuilderTheme.ZeroLoot,
            MinimumWidth = 560,
            MinimumHeight = 520,
            Elements = new List<UiBuilderElement>
            {
                new()
                {
                    Kind = UiBuilderElementKind.SectionHeader,
                    Label = "ZERO DASHBOARD",
                    StringValue = "LIVE",
                    SecondaryText = "Clean cards, restrained accents and clear state information.",
                    Accent = UiBuilderAccent.Blue
                },
                new() { Kind = UiBuilderElementKind.MetricRow, Options = "3|ITEMS\n2|OPEN\n1|RESOLVED" },
                new() { Kind = UiBuilderElementKind.Separator },
                new()
                {
                    Kind = UiBuilderElementKind.Card,
                    Label = "Augmented Lunar Envoy's Ring",
                    StringValue = "OPEN • VALUES HIDDEN",
                    SecondaryText = "YOUR DECISION\nSUBMITTED - VALUE HIDDEN",
                    Accent = UiBuilderAccent.Blue,
                    BoolValue = true,
                    IntValue = 72,
                    MinValue = 0,
                    MaxValue = 100,
                    Height = 138
                },
                new()
                {
                    Kind = UiBuilderElementKind.StatusRow,
                    Label = "Sample Player",
                    StringValue = "DECISION LOCKED",
                    Accent = UiBuilderAccent.Gold,
                    Height = 32
                },
                new()
                {
                    Kind = UiBuilderElementKind.StatusRow,
                    Label = "Party member",
                    StringValue = "UNKNOWN",
                    Accent = UiBuilderAccent.Muted,
                    Height = 32
                },
                new()
                {
                    Kind = UiBuilderElementKind.Card,
                    Label = "Resolved item",
                    StringValue = "RESOLVED",
                    SecondaryText = "ACTUAL WINNER\nPlayer Example • 20:42:16",
                    Accent = UiBuilderAccent.Green,
                    BoolValue = false,
                    Height = 112
                }
            }
        };
    }
}

/// <summary>
/// One placed control. Which fields matter depends on Kind; for example MinValue and MaxValue serve
/// sliders, cards and progress bars, and Options serves combos and metric rows.
/// </summary>
[Serializable]
public sealed class UiBuilderElement
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public UiBuilderElementKind Kind { get; set; } = UiBuilderElementKind.Text;
    public string Label { get; set; } = string.Empty;
    public string StringValue { get; set; } = string.Empty;
    public bool BoolValue { get; set; }
    public int IntValue { get; set; }
    public int MinValue { get; set; }
    /// <summary>
    /// With MinValue at 0 this gives a default range of 0 to 100.
    /// </summary>
    public int MaxValue { get; set; } = 100;
    public bool SameLine { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public string SecondaryText { get; set; } = string.Empty;
    /// <summary>
    /// Newline-separated text: one choice per line for GetOptions, or one "value|label" pair per
    /// line for GetMetrics.
    /// </summary>
    public string Options { get; set; } = string.Empty;
    public UiBuilderAccent Accent { get; set; } = UiBuilderAccent.Blue;
    public string Tooltip { get; set; } = string.Empty;

    /// <summary>
    /// Splits on any of the three line-ending styles; trimmed entries that end up empty are
    /// dropped, so blank or whitespace-only lines produce no option.
    /// </summary>
    public string[] GetOptions()
    {
        var options = (Options ?? string.Empty)
            .Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // Falls back to a single "Option 1" so the caller always receives at least one choice.
        return options.Length > 0 ? options : new[] { "Option 1" };
    }

    /// <summary>
    /// Turns each non-blank line of Options into a metric pair, value first and label second.
    /// </summary>
    public UiBuilderMetric[] GetMetrics()
    {
        var rows = (Options ?? string.Empty)
            .Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line =>
            {
                // The limit of 2 splits only at the first bar, so "3|A|B" gives value "3" and
                // label "A|B"; a line without a bar, such as "5", becomes value "5" with the label
                // "VALUE".
                var parts = line.Split('|', 2, StringSplitOptions.TrimEntries);
                return parts.Length == 2
                    ? new UiBuilderMetric(parts[0], parts[1])
                    : new UiBuilderMetric(parts[0], "VALUE");
            })
            .ToArray();

        // With no usable lines, returns the same three rows that the MetricRow defaults put in
        // Options.
        return rows.Length > 0 ? rows : new[]
        {
            new UiBuilderMetric("3", "ITEMS"),
            new UiBuilderMetric("2", "OPEN"),
            new UiBuilderMetric("1", "RESOLVED")
        };
    }

    /// <summary>
    /// Copies every property except Id, which is new, so a duplicated element can sit in the same
    /// list as its source without sharing an id.
    /// </summary>
    public UiBuilderElement Clone()
        => new()
        {
            Id = Guid.NewGuid(),
            Kind = Kind,
            Label = Label,
            StringValue = StringValue,
            SecondaryText = SecondaryText,
            Options = Options,
            Tooltip = Tooltip,
            Accent = Accent,
            BoolValue = BoolValue,
            SameLine = SameLine,
            IntValue = IntValue,
            MinValue = MinValue,
            MaxValue = MaxValue,
            Width = Width,
            Height = Height
        };

    /// <summary>
    /// Builds a new element with starter values for the given kind; Separator and Spacing set only
    /// Kind, and any value outside the listed kinds throws ArgumentOutOfRangeException.
    /// </summary>
    public static UiBuilderElement Create(UiBuilderElementKind kind)
        => kind switch
        {
            UiBuilderElementKind.Text => new() { Kind = kind, Label = "Text" },
            UiBuilderElementKind.WrappedText => new() { Kind = kind, Label = "A longer text that automatically wraps to the available width." },
            UiBuilderElementKind.BulletText => new() { Kind = kind, Label = "List item" },
            UiBuilderElementKind.Button => new() { Kind = kind, Label = "Button" },
            UiBuilderElementKind.Checkbox => new() { Kind = kind, Label = "Enable option" },
            UiBuilderElementKind.InputText => new() { Kind = kind, Label = "Name", StringValue = "Value", Width = 240 },
            UiBuilderElementKind.SliderInt => new() { Kind = kind, Label = "Amount", IntValue = 50, MinValue = 0, MaxValue = 100, Width = 240 },
            UiBuilderElementKind.Combo => new() { Kind = kind, Label = "Mode", Options = "First option\nSecond option\nThird option", Width = 240 },
            UiBuilderElementKind.Separator => new() { Kind = kind },
            UiBuilderElementKind.Spacing => new() { Kind = kind },
            UiBuilderElementKind.SectionHeader => new()
            {
                Kind = kind,
                Label = "SECTION TITLE",
                StringValue = "LIVE",
                SecondaryText = "Short description of the current view.",
                Accent = UiBuilderAccent.Blue
            },
            UiBuilderElementKind.MetricRow => new()
            {
                Kind = kind,
                Options = "3|ITEMS\n2|OPEN\n1|RESOLVED"
            },
            UiBuilderElementKind.Card => new()
            {
                Kind = kind,
                Label = "Card title",
                StringValue = "OPEN • STATUS",
                SecondaryText = "Supporting information is displayed inside the card.",
                Accent = UiBuilderAccent.Blue,
                BoolValue = true,
                IntValue = 72,
                MinValue = 0,
                MaxValue = 100,
                Height = 126
            },
            UiBuilderElementKind.StatusRow => new()
            {
                Kind = kind,
                Label = "Status name",
                StringValue = "READY",
                Accent = UiBuilderAccent.Green,
                Height = 32
            },
            UiBuilderElementKind.ProgressBar => new()
            {
                Kind = kind,
                Label = "72% remaining",
                Accent = UiBuilderAccent.Blue,
                IntValue = 72,
                MinValue = 0,
                MaxValue = 100
            },
            UiBuilderElementKind.StatusBadge => new()
            {
                Kind = kind,
                Label = "LIVE",
                Accent = UiBuilderAccent.Blue
            },
            _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, null)
        };
}

/// <summary>
/// A named, reusable element kept apart from any project.
/// </summary>
[Serializable]
public sealed class UiBuilderElementTemplate
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "Component template";
    /// <summary>
    /// A new template starts with a default Text element built by Create.
    /// </summary>
    public UiBuilderElement Element { get; set; } = UiBuilderElement.Create(UiBuilderElementKind.Text);

    /// <summary>
    /// Restores only the id, the name, the element and its strings; unlike the project's Normalize
    /// it does not swap ranges, clamp IntValue or reset negative sizes.
    /// </summary>
    public void Normalize()
    {
        if (Id == Guid.Empty)
            Id = Guid.NewGuid();
        Name ??= "Component template";
        // Replaces a null element before the lines below read from it, since they would throw on
        // null.
        Element ??= UiBuilderElement.Create(UiBuilderElementKind.Text);
        Element.Label ??= string.Empty;
        Element.StringValue ??= string.Empty;
        Element.SecondaryText ??= string.Empty;
        Element.Options ??= string.Empty;
        Element.Tooltip ??= string.Empty;
    }
}
