/*
 * Declares serializable enumerations for UI builder element kinds, its themes (Standard plus the
 * two plugin themes) and accent colours.
 */
namespace ZeroTweaks.UiBuilder;

[Serializable]
public enum UiBuilderElementKind 
{
    Text, WrappedText, BulletText, Button, Checkbox, InputText, SliderInt,
    Combo, Separator, Spacing, SectionHeader, MetricRow, Card, StatusRow, ProgressBar, StatusBadge 
}

[Serializable]
public enum UiBuilderTheme
{
    Standard,
    ZeroLoot,
    CrimsonNeon
}

[Serializable]
public enum UiBuilderAccent
{
    Gold,
    Blue,
    Purple,
    Green,
    Red,
    Muted
}
