/*
 * Reads the first run of digits in the page text and turns it into a page number, returning false
 * when there is no digit or the number is 0.
 */
namespace ZeroTweaks.Modules;

internal static class PartyFinderPageTextParser
{
    private const int ListingsPerPage = 50;

    public static bool TryParse(string text, out int pageNumber)
    {
        pageNumber = 0;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        var value = 0;
        var foundDigit = false;
        foreach (var character in text)
        {
            if (character is < '0' or > '9')
            {
                if (foundDigit)
                    break;
                continue;
            }

            foundDigit = true;
            // A digit run too large for int throws OverflowException instead of returning false.
            value = checked((value * 10) + (character - '0'));
        }

        if (!foundDigit || value <= 0)
            return false;

        // A value of the form 50k+1 is read as the first listing number of page k+1, so 51 gives 2
        // and 101 gives 3, while 1 and 50 stay as they are.
        pageNumber = value > 1 && (value - 1) % ListingsPerPage == 0
            ? ((value - 1) / ListingsPerPage) + 1
            : value;
        return true;
    }
}
