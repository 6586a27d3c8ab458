/*
 * Turns command argument text into a ZeroTweaksCommandRequest and performs no action itself. Parse
 * splits the text on spaces and matches the first word case-insensitively against aliases. Forms
 * with more than one word go to private helpers, which check the word count and read the second or
 * third word. Malformed input yields Unknown, or ShowHelp when the theme word count is wrong. The
 * request carries an action plus, depending on that action, a theme, an on/off flag or a gil
 * amount.
 */
namespace ZeroTweaks.Modules;

/// <summary>
/// At most one optional member is filled: Theme for SetTheme, Enabled for the Set...Enabled
/// actions, Number for SetPartyFinderMinimum; the others stay null.
/// </summary>
internal readonly record struct ZeroTweaksCommandRequest(
    ZeroTweaksCommandAction Action,
    ZeroTweaksVisualTheme? Theme = null,
    bool? Enabled = null,
    int? Number = null);

internal static class ZeroTweaksCommandParser
{
    public static ZeroTweaksCommandRequest Parse(string? args)
    {
        // Null becomes empty, and RemoveEmptyEntries drops repeated spaces, so "pf   min 5k" gives
        // exactly three parts.
        var parts = (args ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0) return new(ZeroTweaksCommandAction.ToggleMain);

        // Only the first word is lowercased here; each helper lowercases the word it reads on its
        // own.
        return parts[0].ToLowerInvariant() switch
        {
            "dashboard" or "home" => new(ZeroTweaksCommandAction.OpenDashboard),
            "loot" => ParseToggle(parts, ZeroTweaksCommandAction.OpenLoot, ZeroTweaksCommandAction.SetLootEnabled),
            "pf" or "gil" or "partyfinder" or "party-finder" => ParsePartyFinder(parts),
            "templates" or "pftemplates" or "pf-templates" => new(ZeroTweaksCommandAction.OpenPartyFinderTemplates),
            "search" or "pfsearch" or "partyfindersearch" or "party-finder-search" =>
                ParsePartyFinderSearch(parts, 1),
            "ai" or "local-ai" or "localai" => new(ZeroTweaksCommandAction.OpenLocalAi),
            "lightless" => new(ZeroTweaksCommandAction.OpenLightless),
            "uibuilder" or "ui" or "builder" => new(ZeroTweaksCommandAction.OpenBuilder),
            "history" => new(ZeroTweaksCommandAction.OpenHistory),
            "stats" or "statistics" => new(ZeroTweaksCommandAction.OpenStatistics),
            "changelog" or "changes" => new(ZeroTweaksCommandAction.OpenChangelog),
            "commands" => new(ZeroTweaksCommandAction.OpenCommands),
            "theme" => ParseTheme(parts),
            "statusbar" or "dtr" => ParseToggle(parts, ZeroTweaksCommandAction.ShowStatus, ZeroTweaksCommandAction.SetDtrEnabled),
            "status" => new(ZeroTweaksCommandAction.ShowStatus),
            "help" or "?" => new(ZeroTweaksCommandAction.ShowHelp),
            _ => new(ZeroTweaksCommandAction.Unknown),
        };
    }

    private static ZeroTweaksCommandRequest ParseTheme(string[] parts)
    {
        // Exactly one theme word is required; no word or extra words give ShowHelp rather than
        // Unknown.
        if (parts.Length != 2) return new(ZeroTweaksCommandAction.ShowHelp);

        // "toggle" yields SetTheme with Theme left null, which sets it apart from an explicit
        // theme choice.
        return parts[1].ToLowerInvariant() switch
        {
            "zero" or "zeroloot" or "zero-loot" => new(ZeroTweaksCommandAction.SetTheme, Theme: ZeroTweaksVisualTheme.ZeroLoot),
            "neon" or "crimson" or "crimsonneon" or "crimson-neon" => new(ZeroTweaksCommandAction.SetTheme, Theme: ZeroTweaksVisualTheme.CrimsonNeon),
            "toggle" => new(ZeroTweaksCommandAction.SetTheme),
            _ => new(ZeroTweaksCommandAction.Unknown),
        };
    }

    /// <summary>
    /// Used by the loot and status-bar commands: one word opens the view through openAction, and
    /// "on" or "off" sets the flag through toggleAction, so "dtr off" gives SetDtrEnabled with
    /// Enabled false; any other second word, or extra words, gives Unknown.
    /// </summary>
    private static ZeroTweaksCommandRequest ParseToggle(string[] parts, ZeroTweaksCommandAction openAction, ZeroTweaksCommandAction toggleAction)
    {
        if (parts.Length == 1) return new(openAction);
        if (parts.Length != 2) return new(ZeroTweaksCommandAction.Unknown);

        return parts[1].ToLowerInvariant() switch
        {
            "on" => new(toggleAction, Enabled: true),
            "off" => new(toggleAction, Enabled: false),
            _ => new(ZeroTweaksCommandAction.Unknown),
        };
    }

    /// <summary>
    /// Dispatches on word count: one word opens the view, two words pick a subcommand, and three
    /// words are accepted only as "search &lt;arg&gt;" or "min &lt;amount&gt;".
    /// </summary>
    private static ZeroTweaksCommandRequest ParsePartyFinder(string[] parts)
    {
        if (parts.Length == 1) return new(ZeroTweaksCommandAction.OpenPartyFinder);
        if (parts.Length == 2)
        {
            return parts[1].ToLowerInvariant() switch
            {
                "on" => new(ZeroTweaksCommandAction.SetPartyFinderEnabled, Enabled: true),
                "off" => new(ZeroTweaksCommandAction.SetPartyFinderEnabled, Enabled: false),
                "clear" => new(ZeroTweaksCommandAction.ClearPartyFinder),
                "templates" or "template" or "presets" => new(ZeroTweaksCommandAction.OpenPartyFinderTemplates),
                "search" => new(ZeroTweaksCommandAction.OpenPartyFinderSearch),
                _ => new(ZeroTweaksCommandAction.Unknown),
            };
        }

        // The search argument is at index 2 here and at index 1 for the top-level search command,
        // so "pf search off" and "search off" give the same request.
        if (parts.Length == 3 && parts[1].Equals("search", StringComparison.OrdinalIgnoreCase))
            return ParsePartyFinderSearch(parts, 2);

        // An amount that TryParseGilAmount rejects falls through to Unknown, as with "pf min abc"
        // or "pf min 2b".
        if (parts.Length == 3 && parts[1].Equals("min", StringComparison.OrdinalIgnoreCase) &&
            TryParseGilAmount(parts[2], out var amount))
        {
            return new(ZeroTweaksCommandAction.SetPartyFinderMinimum, Number: amount);
        }

        return new(ZeroTweaksCommandAction.Unknown);
    }

    private static ZeroTweaksCommandRequest ParsePartyFinderSearch(string[] parts, int argumentIndex)
    {
        // If there is no word at argumentIndex the search view opens; more than one word from
        // there on gives Unknown.
        if (parts.Length <= argumentIndex) return new(ZeroTweaksCommandAction.OpenPartyFinderSearch);
        if (parts.Length != argumentIndex + 1) return new(ZeroTweaksCommandAction.Unknown);

        return parts[argumentIndex].ToLowerInvariant() switch
        {
            "on" => new(ZeroTweaksCommandAction.SetPartyFinderSearchEnabled, Enabled: true),
            "off" => new(ZeroTweaksCommandAction.SetPartyFinderSearchEnabled, Enabled: false),
            "clear" => new(ZeroTweaksCommandAction.ClearPartyFinderSearch),
            _ => new(ZeroTweaksCommandAction.Unknown),
        };
    }

    /// <summary>
    /// Reads amounts such as "500k" or "1,5m". Commas become decimal points and at most one suffix
    /// is stripped: k multiplies by 1,000 and each m-style suffix by 1,000,000. The rest is parsed
    /// with the invariant culture, and the product is rounded.
    /// </summary>
    private static bool TryParseGilAmount(string value, out int amount)
    {
        // amount stays 0 whenever false is returned.
        amount = 0;
        var normalized = value.Trim().ToLowerInvariant().Replace(",", ".");
        var multiplier = decimal.One;
        // The loop stops at the first suffix the text ends with, so at most one suffix is removed.
        foreach (var suffix in new[] { "million", "mill", "mil", "mio", "m", "k" })
        {
            if (!normalized.EndsWith(suffix, StringComparison.Ordinal)) continue;
            normalized = normalized[..^suffix.Length];
            multiplier = suffix == "k" ? 1_000M : 1_000_000M;
            break;
        }

        // Only digits and one decimal point are accepted, with no sign or grouping, so "-5k",
        // "1.000.000" and a bare "k" all fail.
        if (!decimal.TryParse(normalized,
                System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture,
                out var parsed)) return false;

        // Halves round away from zero: "1.2345k" is 1234.5, which becomes 1235.
        var rounded = decimal.Round(parsed * multiplier, 0, MidpointRounding.AwayFromZero);
        // The 999,999,999 cap keeps the cast to int in range.
        if (rounded < decimal.Zero || rounded > 999_999_999M) return false;

        amount = (int)rounded;
        return true;
    }
}
