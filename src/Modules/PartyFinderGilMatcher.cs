/*
 * Decides whether a Party Finder description offers gil as payment and, if so, finds the largest
 * amount named. TryMatch needs a payout marker (a payment word, a help purpose, a per-player
 * phrase, or an amount followed by "for") together with either the word gil or an amount with a
 * magnitude suffix. It rejects sale posts unless they also name a help purpose, and then parses
 * every amount through TryParseAmount and keeps the maximum. Keywords cover English and German.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ZeroTweaks.Modules;

internal static class PartyFinderGilMatcher
{
    /// <summary>
    /// The lookbehind skips digits attached to a letter or digit. Grouped thousands such as
    /// "1,500,000" are tried before plain numbers with one decimal part such as "2,5". An optional
    /// suffix follows, so "1,500" reads as 1500 but "1,5" reads as 1.5.
    /// </summary>
    private static readonly Regex AmountRegex = new(
        @"(?<![\p{L}\p{N}])(?<amount>\d{1,3}(?:[.,]\d{3})+|\d+(?:[.,]\d+)?)\s*(?<suffix>millionen|million|mills?|mio|mil|m|k)?\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex CurrencyRegex = new(
        @"\b(?:gil|gils)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Compensation should be recognised as an actual payment/reward offer.
    private static readonly Regex CompensationRegex = new(
        @"\b(?:pay|paying|pays|payment|paid|reward|rewards|offering|offer|compensation|tip|tips|bounty|bonus|merc|mercenary|belohnung|bezahle|bezahlt|zahlung|vergütung|verguetung)\b|\bper\s+(?:run|clear|kill)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Also counts as a payout marker, and it exempts a description from the sale rejection.
    /// </summary>
    private static readonly Regex HelpRegex = new(
        @"\b(?:help|helper|helpers|helping|carry|clear|kill|prog|progression|hilfe|helfen|unterstützung|unterstuetzung)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex PerPlayerRegex = new(
        @"\b(?:each|eacn|ea|per\s+(?:persons?|players?|helpers?|members?)|pro\s+(?:person(?:en)?|spieler(?:n)?|helfer(?:n)?|mitglied(?:er|ern)?))\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // An amount followed by "for" ("3M for 10 helpers") counts as a payout marker.
    private static readonly Regex ForAfterAmountRegex = new(
        @"^\s*(?:gil\s+)?for\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex SaleRegex = new(
        @"\b(?:sell|selling|sold|wts|verkaufe|verkaufen)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches obvious static compensation without attempting FFXIV's full
    /// italic/colour markup language. The highest explicit amount is returned.
    /// </summary>
    public static bool TryMatch(string? description, out long? gilAmount)
    {
        // Stays null on every false result.
        gilAmount = null;

        if (string.IsNullOrWhiteSpace(description))
            return false;

        var amountMatches = AmountRegex.Matches(description);
        var hasCurrency = CurrencyRegex.IsMatch(description);

        var hasHelpPurpose = HelpRegex.IsMatch(description);

        var hasPayoutMarker = CompensationRegex.IsMatch(description) ||
                              hasHelpPurpose ||
                              PerPlayerRegex.IsMatch(description);

        var hasSuffixedAmount = false;

        // For "3M for 10 helpers", the suffix m marks a suffixed amount and the remainder " for 10
        // helpers" counts as a payout marker.
        foreach (Match candidate in amountMatches)
        {
            if (!string.IsNullOrWhiteSpace(candidate.Groups["suffix"].Value))
                hasSuffixedAmount = true;

            var remainder = description[(candidate.Index + candidate.Length)..];
            if (ForAfterAmountRegex.IsMatch(remainder))
                hasPayoutMarker = true;
        }

        // Require a payout term and either the word "gil" or a suffixed amount.
        if (!hasPayoutMarker || (!hasCurrency && !hasSuffixedAmount))
            return false;

        // "Selling clears, 5m" is accepted because "clear" is a help purpose, while "WTS glam 5m
        // gil" is rejected.
        if (SaleRegex.IsMatch(description) && !hasHelpPurpose)
            return false;

        // For "500k now, 1.5m on clear" the candidates are 500000 and 1500000, and 1500000 is
        // kept. When no amount parses, the result is true with a null amount; "paying gil" is an
        // example.
        foreach (Match amountMatch in amountMatches)
        {
            if (TryParseAmount(
                amountMatch.Groups["amount"].Value,
                amountMatch.Groups["suffix"].Value,
                out var parsed))
            {
                var currentMaximum = gilAmount.GetValueOrDefault();
                gilAmount = Math.Max(currentMaximum, parsed);
            }
        }

        return true;
    }

    /// <summary>
    /// Returns false for unparsable, zero or out-of-range amounts; TryMatch then skips that
    /// candidate.
    /// </summary>
    private static bool TryParseAmount(string rawAmount, string rawSuffix, out long amount)
    {
        amount = 0;

        var normalizedAmount = rawAmount.Trim();

        // "1.500.000" becomes "1500000"; otherwise a comma is read as a decimal point, so "2,5"
        // becomes "2.5".
        if (Regex.IsMatch(normalizedAmount, @"^\d{1,3}(?:[.,]\d{3})+$"))
        {
            normalizedAmount = normalizedAmount
                .Replace(".", string.Empty, StringComparison.Ordinal)
                .Replace(",", string.Empty, StringComparison.Ordinal);
        }
        else
        {
            normalizedAmount = normalizedAmount.Replace(',', '.');
        }

        // An amount past long's range is rejected here, before multiplying it could overflow.
        if (!decimal.TryParse(
            normalizedAmount,
            NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture,
            out var baseAmount) ||
            baseAmount > long.MaxValue)
        {
            return false;
        }

        // The regex matches case-insensitively, so the suffix is lowered here; "2.5m" gives 2.5 ×
        // 1,000,000 = 2,500,000.
        var multiplier = rawSuffix.Trim().ToLowerInvariant() switch
        {
            "k" => 1_000m,
            "mil" or "mio" or "mill" or "mills" or "million" or "millionen" or "m" => 1_000_000m,
            _ => 1m
        };

        // A fractional result is rounded away from zero: "1.2345k" gives 1234.5, which becomes
        // 1235.
        var result = decimal.Round(baseAmount * multiplier, MidpointRounding.AwayFromZero);

        // Zero amounts such as "0k" are rejected, as is a product that exceeds long's range.
        if (result <= 0 || result > long.MaxValue)
            return false;

        amount = (long)result;
        return true;
    }
}
