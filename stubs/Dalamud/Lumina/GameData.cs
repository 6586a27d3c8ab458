// Stand-in for the game's data files (the game is not available here): loads the sheets from gamedata.json.
using Lumina.Excel;
using Lumina.Excel.Sheets;
using Newtonsoft.Json.Linq;

namespace HostStandIn;

/// <summary>The game's sheets, read once from Lumina/gamedata.json beside the stand-in assembly.</summary>
public static class GameData
{
    private static readonly Lazy<Dictionary<Type, object>> Sheets = new(() =>
        Load(Path.Combine(Path.GetDirectoryName(typeof(GameData).Assembly.Location)!, "Lumina", "gamedata.json")));

    /// <summary>The sheet of rows of type T (empty when the data file has none).</summary>
    public static ExcelSheet<T> Sheet<T>() where T : struct, IExcelRow =>
        Sheets.Value.TryGetValue(typeof(T), out object? sheet) ? (ExcelSheet<T>)sheet : new ExcelSheet<T>([]);

    private static Dictionary<Type, object> Load(string path)
    {
        JObject root = JObject.Parse(File.ReadAllText(path));
        IEnumerable<JToken> Rows(string key) => root[key]?.Children() ?? Enumerable.Empty<JToken>();
        static uint Id(JToken row, string key) => row.Value<uint?>(key) ?? 0;
        static string Text(JToken row, string key) => row.Value<string>(key) ?? string.Empty;

        // A territory's place name shares the territory's id.
        return new Dictionary<Type, object>
        {
            [typeof(Item)] = new ExcelSheet<Item>(Rows("items").Select(row =>
                new Item(Id(row, "id"), Text(row, "name"), Text(row, "description"), Id(row, "icon")))),
            [typeof(ContentType)] = new ExcelSheet<ContentType>(Rows("contentTypes").Select(row =>
                new ContentType(Id(row, "id"), Text(row, "name")))),
            [typeof(ContentFinderCondition)] = new ExcelSheet<ContentFinderCondition>(Rows("duties").Select(row =>
                new ContentFinderCondition(Id(row, "id"), Text(row, "name"), Id(row, "contentType"), Id(row, "territory"),
                    row.Value<bool?>("highEnd") ?? false, row.Value<bool?>("trialRoulette") ?? false))),
            [typeof(TerritoryType)] = new ExcelSheet<TerritoryType>(Rows("territories").Select(row =>
                new TerritoryType(Id(row, "id"), Id(row, "id"), Id(row, "duty")))),
            [typeof(PlaceName)] = new ExcelSheet<PlaceName>(Rows("territories").Select(row =>
                new PlaceName(Id(row, "id"), Text(row, "name")))),
            [typeof(World)] = new ExcelSheet<World>(Rows("worlds").Select(row =>
                new World(Id(row, "id"), Text(row, "name")))),
            [typeof(ClassJob)] = new ExcelSheet<ClassJob>(Rows("jobs").Select(row =>
                new ClassJob(Id(row, "id"), Text(row, "name"), Text(row, "abbreviation")))),
        };
    }
}
