// Stand-in for Lumina's Excel sheets (the game and its data are not available here): rows come from gamedata.json beside this file.
using System.Collections;
using HostStandIn;
using Lumina.Text.ReadOnly;

namespace Lumina.Text.ReadOnly
{
    /// <summary>A game string; here only its plain text.</summary>
    public readonly record struct ReadOnlySeString(string? Text)
    {
        public static implicit operator ReadOnlySeString(string? text) => new(text);

        public string ExtractText() => Text ?? string.Empty;

        public override string ToString() => ExtractText();
    }
}

namespace Lumina.Excel
{
    /// <summary>A sheet row, found by its row id.</summary>
    public interface IExcelRow
    {
        uint RowId { get; }
    }

    public sealed class ExcelSheet<T>(IEnumerable<T> rows) : IEnumerable<T> where T : struct, IExcelRow
    {
        private readonly SortedDictionary<uint, T> rows = new(rows.ToDictionary(row => row.RowId));

        public bool TryGetRow(uint rowId, out T row) => rows.TryGetValue(rowId, out row);

        public IEnumerator<T> GetEnumerator() => rows.Values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>A reference to a row of another sheet; Value is the default row when there is none.</summary>
    public readonly record struct RowRef<T>(uint RowId) where T : struct, IExcelRow
    {
        public T Value => GameData.Sheet<T>().TryGetRow(RowId, out T row) ? row : default;
    }
}

namespace Lumina.Excel.Sheets
{
    using Lumina.Excel;

    public readonly record struct Item(uint RowId, ReadOnlySeString Name, ReadOnlySeString Description, uint Icon) : IExcelRow;

    public readonly record struct ContentType(uint RowId, ReadOnlySeString Name) : IExcelRow;

    // Rows keep the ids of the rows they refer to: RowRef fields would make the struct layouts refer to each other.
    public readonly record struct ContentFinderCondition(
        uint RowId,
        ReadOnlySeString Name,
        uint ContentTypeId,
        uint TerritoryTypeId,
        bool HighEndDuty,
        bool TrialRoulette) : IExcelRow
    {
        public RowRef<ContentType> ContentType => new(ContentTypeId);
        public RowRef<TerritoryType> TerritoryType => new(TerritoryTypeId);
    }

    public readonly record struct PlaceName(uint RowId, ReadOnlySeString Name) : IExcelRow;

    public readonly record struct TerritoryType(uint RowId, uint PlaceNameId, uint ContentFinderConditionId) : IExcelRow
    {
        public RowRef<PlaceName> PlaceName => new(PlaceNameId);
        public RowRef<ContentFinderCondition> ContentFinderCondition => new(ContentFinderConditionId);
    }

    public readonly record struct World(uint RowId, ReadOnlySeString Name) : IExcelRow;

    public readonly record struct ClassJob(uint RowId, ReadOnlySeString Name, ReadOnlySeString Abbreviation) : IExcelRow;
}
