using System.ComponentModel;
using System.Globalization;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>Arguments of read-table: the file, an xlsx sheet, and the window of data rows to return.</summary>
public sealed record ReadTableRequest(
    [property: Description("The table file in the workspace: .csv, .tsv, .xlsx or .json.")]
    string Path,
    [property: Description("The sheet of an .xlsx file; the first sheet when left out.")]
    string? Sheet = null,
    [property: Description("Data rows to skip before the first one returned; 0 when left out.")]
    int? Offset = null,
    [property: Description("The most data rows to return, 1 to 1000; 100 when left out.")]
    int? Limit = null);

/// <summary>
/// A window of a table: its column names, the rows from Offset on (each as wide as Columns), and
/// Truncated when more rows follow. Sheets lists an xlsx file's sheets.
/// </summary>
public sealed record ReadTableResult(
    string Path,
    string Format,
    string? Sheet,
    IReadOnlyList<string>? Sheets,
    IReadOnlyList<string> Columns,
    IReadOnlyList<IReadOnlyList<object?>> Rows,
    int Offset,
    bool Truncated);

/// <summary><c>read-table</c> — the header and a window of rows of a csv, tsv, xlsx or json table.</summary>
public sealed class ReadTableTool : ToolkitTool<ReadTableRequest, ReadTableResult>
{
    private const int DefaultLimit = 100;
    private const int MaxLimit = 1_000;

    /// <summary>No file the tool reads (at most 50 MB) has more rows; the bound also keeps row arithmetic in range.</summary>
    private const int MaxOffset = 50_000_000;

    private readonly string _root;

    public ReadTableTool(string root)
        : base(Define(
            "read-table",
            "read a table from a .csv, .tsv, .xlsx or .json file in the workspace: its columns and up to limit rows "
            + "(default 100, at most 1000) from offset on, with truncated true when more rows follow; sheet picks an .xlsx sheet",
            ToolOperation.Read,
            SideEffectKind.None,
            RiskTier.ReadOnly,
            "workspace/*",
            60,
            60,
            true))
        => _root = root;

    public override string ResolveResource(ReadTableRequest request) => WorkspaceResource(request.Path);

    public override Task<ReadTableResult> ExecuteAsync(ReadTableRequest request, ToolContext context, CancellationToken ct)
    {
        var offset = request.Offset ?? 0;
        var limit = request.Limit ?? DefaultLimit;
        if (offset is < 0 or > MaxOffset || limit is < 1 or > MaxLimit)
        {
            throw new ToolExecutionException("read-table.invalid_window", $"offset must be between 0 and {MaxOffset} and limit between 1 and {MaxLimit}");
        }

        // One row past the window is read, so a following row shows as truncation.
        var table = TableFiles.Load(_root, request.Path, request.Sheet, offset + limit + 1, "read-table");
        var grid = table.Grid;
        var first = table.JsonColumns is null ? 1 : 0;
        var last = grid.Count == 0 ? -1 : grid.Keys.Max(k => k.Row);
        var start = first + offset;
        var end = Math.Min(last, start + limit - 1);
        var width = table.JsonColumns?.Count ?? (grid.Count == 0 ? 0 : grid.Keys.Where(k => k.Row == 0 || (k.Row >= start && k.Row <= end)).Select(k => k.Col + 1).DefaultIfEmpty(0).Max());
        // A blank header cell is named by its column letters, as a spreadsheet would show it.
        var columns = table.JsonColumns ?? Enumerable.Range(0, width)
            .Select(c => grid.GetValueOrDefault((0, c)) is { } v && Convert.ToString(v, CultureInfo.InvariantCulture) is { Length: > 0 } name
                ? name
                : TableFiles.ColumnLetters(c))
            .ToList();
        var rows = new List<IReadOnlyList<object?>>();
        for (var r = start; r <= end; r++)
        {
            rows.Add([.. Enumerable.Range(0, width).Select(c => grid.GetValueOrDefault((r, c)))]);
        }

        return Task.FromResult(new ReadTableResult(request.Path, table.Format, table.Sheet, table.Sheets, columns, rows, offset, end < last));
    }
}
