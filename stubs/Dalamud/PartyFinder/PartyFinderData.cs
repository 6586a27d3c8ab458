// Stand-in for the game and Dalamud (neither is available here): the game data the Party Finder stand-in reads
// (worlds and duties from the Lumina stand-in, the jobs' slot bits) and the parsing of names the host types.
using Dalamud.Game.Gui.PartyFinder.Types;
using Lumina.Excel;
using Lumina.Excel.Sheets;

namespace HostStandIn;

internal static class PartyFinderData
{
    /// <summary>Job abbreviations by JobFlags bit (bit 0 unused).</summary>
    private static readonly string[] Abbreviations =
    [
        "", "GLD", "PGL", "MRD", "LNC", "ARC", "CNJ", "THM", "PLD", "MNK", "WAR", "DRG", "BRD", "WHM", "BLM", "ACN",
        "SMN", "SCH", "ROG", "NIN", "MCH", "DRK", "AST", "SAM", "RDM", "BLU", "GNB", "DNC", "RPR", "SGE", "VPR", "PCT",
    ];

    public static JobFlags AllJobs { get; } = Enum.GetValues<JobFlags>().Aggregate(JobFlags.None, (all, job) => all | job);

    /// <summary>Job names, abbreviations or ids separated by spaces or commas; "any" is every job.</summary>
    public static JobFlags ParseJobs(string text) =>
        text.Split([' ', ',', '/'], StringSplitOptions.RemoveEmptyEntries).Aggregate(JobFlags.None, (jobs, name) =>
            jobs | (name.Equals("any", StringComparison.OrdinalIgnoreCase) ? AllJobs : (JobFlags)(1UL << Bit(name))));

    /// <summary>The single jobs of a set.</summary>
    public static IReadOnlyList<JobFlags> Split(JobFlags jobs) =>
        Enum.GetValues<JobFlags>().Where(job => job != JobFlags.None && jobs.HasFlag(job)).ToArray();

    /// <summary>The ClassJob id of a job abbreviation, name or id.</summary>
    public static byte JobId(string name)
    {
        if (byte.TryParse(name, out var id))
            return id;
        var bit = Bit(name);
        return (byte)(bit <= 7 ? bit : bit + 11);
    }

    /// <summary>An enum value by name (case and spaces ignored) or by number.</summary>
    public static T ParseEnum<T>(string text) where T : struct, Enum =>
        Enum.TryParse<T>(text.Replace(" ", string.Empty).Replace("|", ","), true, out var value)
            ? value
            : throw new FormatException($"\"{text}\" is not one of {string.Join(", ", Enum.GetNames<T>())}.");

    public static RowRef<World> WorldRef(string? nameOrId)
    {
        var worlds = GameData.Sheet<World>();
        if (nameOrId is null)
            return new(worlds.FirstOrDefault().RowId);
        return uint.TryParse(nameOrId, out var id)
            ? new(id)
            : new(worlds.FirstOrDefault(world => world.Name.ExtractText().Equals(nameOrId, StringComparison.OrdinalIgnoreCase)).RowId);
    }

    public static string WorldName(uint id) =>
        GameData.Sheet<World>().TryGetRow(id, out var world) ? world.Name.ExtractText() : $"World {id}";

    public static RowRef<ContentFinderCondition> DutyRef(uint id) => new(id);

    public static string DutyName(uint id, DutyCategory category) =>
        GameData.Sheet<ContentFinderCondition>().TryGetRow(id, out var duty) ? duty.Name.ExtractText() : category.ToString();

    /// <summary>A duty's row id by id or name (exact, else the first containing it); 0 for none.</summary>
    public static uint FindDuty(string? nameOrId)
    {
        if (string.IsNullOrWhiteSpace(nameOrId) || nameOrId is "0" or "none")
            return 0;
        if (uint.TryParse(nameOrId, out var id))
            return id;
        var duties = GameData.Sheet<ContentFinderCondition>();
        var duty = duties.FirstOrDefault(row => row.Name.ExtractText().Equals(nameOrId, StringComparison.OrdinalIgnoreCase));
        if (duty.RowId == 0)
            duty = duties.FirstOrDefault(row => row.Name.ExtractText().Contains(nameOrId, StringComparison.OrdinalIgnoreCase));
        return duty.RowId != 0 ? duty.RowId : throw new FormatException($"No duty is named \"{nameOrId}\".");
    }

    /// <summary>
    /// The Party Finder category of a duty: High-end Duty for high-end and ultimate duties, otherwise the category
    /// named like its content type (e.g. "Dungeons" is Dungeon), else the one its name ends with ("Alliance Raids" is
    /// Raid); None when no category fits.
    /// </summary>
    public static DutyCategory CategoryOf(uint dutyId)
    {
        if (!GameData.Sheet<ContentFinderCondition>().TryGetRow(dutyId, out var duty))
            return DutyCategory.None;
        var contentType = Normalize(duty.ContentType.Value.Name.ExtractText());
        if (duty.HighEndDuty || contentType.Contains("ultimate"))
            return DutyCategory.HighEndDuty;
        var categories = Enum.GetValues<DutyCategory>().Where(category => category != DutyCategory.None).ToArray();
        return categories.FirstOrDefault(category => Normalize(category.ToString()) == contentType,
            categories.FirstOrDefault(category => contentType.EndsWith(Normalize(category.ToString()))));
    }

    /// <summary>The duties of a category in row order.</summary>
    public static IReadOnlyList<uint> DutiesOf(DutyCategory category) =>
        GameData.Sheet<ContentFinderCondition>()
            .Where(duty => duty.RowId != 0 && CategoryOf(duty.RowId) == category)
            .Select(duty => duty.RowId)
            .ToArray();

    private static int Bit(string name)
    {
        var bit = Array.FindIndex(Abbreviations, abbreviation => abbreviation.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (bit > 0)
            return bit;
        if (Enum.TryParse<JobFlags>(name, true, out var job) && job != JobFlags.None && ulong.IsPow2((ulong)job))
            return System.Numerics.BitOperations.TrailingZeroCount((ulong)job);
        if (byte.TryParse(name, out var id) && id is >= 1 and <= 42 and (<= 7 or >= 19))
            return id <= 7 ? id : id - 11;
        throw new FormatException($"\"{name}\" is not a job.");
    }

    /// <summary>Lower-case letters only, without a plural "s".</summary>
    private static string Normalize(string text)
    {
        var letters = new string(text.Where(char.IsLetter).Select(char.ToLowerInvariant).ToArray());
        return letters.EndsWith('s') ? letters[..^1] : letters;
    }
}
