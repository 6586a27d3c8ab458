/*
 * Keeps two fixed color palettes as RGBA vectors and exposes the active one through static color
 * properties, so drawing code asks for a role such as Border or Need without checking the theme.
 * Apply is the only place that changes state: it sets CurrentTheme and swaps the palette reference
 * together. The properties read that reference on each access, so a switch shows up on the next
 * read.
 */
using System.Numerics;

namespace ZeroTweaks.Windows;

internal static class LootTheme
{
    /// <summary>
    /// Each property reads the palette as of this call; a caller that stores the returned Vector4
    /// keeps the old color after Apply.
    /// </summary>
    public static Vector4 Window => current.Window;
    public static Vector4 Sidebar => current.Sidebar;
    public static Vector4 Card => current.Card;
    public static Vector4 CardElevated => current.CardElevated;
    public static Vector4 Input => current.Input;
    public static Vector4 Border => current.Border;
    public static Vector4 Text => current.Text;
    public static Vector4 Muted => current.Muted;
    public static Vector4 Neon => current.Neon;
    public static Vector4 Need => current.Need;
    public static Vector4 Greed => current.Greed;
    public static Vector4 Gold => current.Gold;
    public static Vector4 Success => current.Success;
    public static Vector4 Waiting => current.Waiting;
    public static Vector4 Pass => current.Pass;
    /// <summary>
    /// Tests the stored theme value, not which palette is active.
    /// </summary>
    public static bool IsCrimsonNeon => CurrentTheme == ZeroTweaksVisualTheme.CrimsonNeon;

    /// <summary>
    /// Starts as ZeroLoot to match the initial value of current.
    /// </summary>
    public static ZeroTweaksVisualTheme CurrentTheme { get; private set; } = ZeroTweaksVisualTheme.ZeroLoot;

    /// <summary>
    /// Arguments are positional, so their order must follow the Palette parameters: the ninth is
    /// Neon, the tenth is Need, and so on.
    /// </summary>
    private static readonly Palette ZeroLootPalette = new(
        new Vector4(0.032f, 0.042f, 0.059f, 0.97f),
        new Vector4(0.041f, 0.053f, 0.073f, 0.98f),
        new Vector4(0.058f, 0.073f, 0.099f, 0.94f),
        new Vector4(0.070f, 0.087f, 0.116f, 0.96f),
        new Vector4(0.039f, 0.052f, 0.072f, 0.96f),
        new Vector4(0.300f, 0.380f, 0.480f, 0.30f),
        new Vector4(0.930f, 0.950f, 0.980f, 1.00f),
        new Vector4(0.590f, 0.640f, 0.710f, 1.00f),
        new Vector4(0.330f, 0.840f, 1.000f, 1.00f),
        new Vector4(0.330f, 0.840f, 1.000f, 1.00f),
        new Vector4(0.660f, 0.510f, 1.000f, 1.00f),
        new Vector4(0.950f, 0.790f, 0.410f, 1.00f),
        new Vector4(0.380f, 0.900f, 0.610f, 1.00f),
        new Vector4(1.000f, 0.510f, 0.470f, 1.00f),
        new Vector4(0.510f, 0.550f, 0.620f, 1.00f));

    private static readonly Palette CrimsonNeonPalette = new(
        new Vector4(0.021f, 0.024f, 0.030f, 0.98f),
        new Vector4(0.026f, 0.030f, 0.038f, 0.99f),
        new Vector4(0.040f, 0.046f, 0.058f, 0.96f),
        new Vector4(0.063f, 0.072f, 0.091f, 0.98f),
        new Vector4(0.029f, 0.034f, 0.043f, 0.98f),
        new Vector4(0.310f, 0.340f, 0.400f, 0.34f),
        new Vector4(0.940f, 0.950f, 0.970f, 1.00f),
        new Vector4(0.570f, 0.600f, 0.670f, 1.00f),
        new Vector4(1.000f, 0.055f, 0.150f, 1.00f),
        new Vector4(0.890f, 0.180f, 0.250f, 1.00f),
        new Vector4(0.650f, 0.460f, 0.950f, 1.00f),
        new Vector4(0.920f, 0.690f, 0.320f, 1.00f),
        new Vector4(0.290f, 0.810f, 0.590f, 1.00f),
        new Vector4(0.960f, 0.390f, 0.380f, 1.00f),
        new Vector4(0.490f, 0.530f, 0.600f, 1.00f));

    private static Palette current = ZeroLootPalette;

    /// <summary>
    /// Any value other than CrimsonNeon selects the ZeroLoot palette, but CurrentTheme keeps the
    /// value as passed. For example, an undefined cast value shows ZeroLoot colors and makes
    /// IsCrimsonNeon false.
    /// </summary>
    public static void Apply(ZeroTweaksVisualTheme theme)
    {
        CurrentTheme = theme;
        current = theme == ZeroTweaksVisualTheme.CrimsonNeon ? CrimsonNeonPalette : ZeroLootPalette;
    }

    /// <summary>
    /// Values without a named case fall back to the enum's ToString, which gives the number for an
    /// undefined value.
    /// </summary>
    public static string GetDisplayName(ZeroTweaksVisualTheme theme)
        => theme switch
        {
            ZeroTweaksVisualTheme.ZeroLoot => "Zero Loot",
            ZeroTweaksVisualTheme.CrimsonNeon => "Crimson Neon",
            _ => theme.ToString(),
        };

    /// <summary>
    /// Positional record whose parameter order decides which constructor argument becomes each
    /// color role.
    /// </summary>
    private sealed record Palette(
        Vector4 Window,
        Vector4 Sidebar,
        Vector4 Card,
        Vector4 CardElevated,
        Vector4 Input,
        Vector4 Border,
        Vector4 Text,
        Vector4 Muted,
        Vector4 Neon,
        Vector4 Need,
        Vector4 Greed,
        Vector4 Gold,
        Vector4 Success,
        Vector4 Waiting,
        Vector4 Pass);
}
