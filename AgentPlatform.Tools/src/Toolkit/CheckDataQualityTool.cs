/*
 * Profiles a workspace table file or, through a supplied reader, stored records, and returns a
 * quality report for one of them. ExecuteAsync checks that exactly one source is given, hands an
 * entity straight to the records reader, and otherwise loads the file, rebuilds a header and a
 * list of row arrays from its cell grid, and passes them to DataQuality.Profile. The result is the
 * profile plus the source, the sheet when there is one, and whether rows were cut off.
 */
using System.ComponentModel;
using System.Text.Json;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>Arguments of check-data-quality: a table file (Path, with Sheet for xlsx) or stored records (Entity), and the column that should be unique.</summary>
public sealed record CheckDataQualityRequest(
    [property: Description("A .csv, .tsv, .xlsx or .json table in the workspace; give this or entity.")]
    string? Path = null,
    [property: Description("A stored records entity to profile instead of a file; give this or path.")]
    string? Entity = null,
    [property: Description("A column whose values should be unique; repeated values are reported.")]
    string? KeyColumn = null,
    [property: Description("The sheet of an .xlsx file; the first sheet when left out.")]
    string? Sheet = null);

/// <summary>
/// <c>check-data-quality</c> — profiles a table file or stored records for missing cells, columns
/// mixing value types, duplicate rows and repeated keys.
/// </summary>
public sealed class CheckDataQualityTool : ToolkitTool<CheckDataQualityRequest, ToolOutputMap>
{
    private string? _workspaceRoot;
    private Func<string, string?, CancellationToken, Task<ToolOutputMap>>? _recordsReader;

    /// <summary>
    /// A null root leaves files out and a null reader leaves records out. With records the scope
    /// is "*", since an entity's resource is <c>records/&lt;entity&gt;</c>, outside the workspace.
    /// </summary>
    public CheckDataQualityTool(string? root, Func<string, string?, CancellationToken, Task<ToolOutputMap>>? recordsReader = null)
        : base(Define(
            "check-data-quality",
            "profile a table for bad data: a .csv, .tsv, .xlsx or .json file (path, with sheet for .xlsx) or stored records "
            + "(entity); reports per column its type, missing cells and distinct values, columns mixing value types, "
            + "duplicate rows and, with keyColumn, repeated keys",
            ToolOperation.Read,
            SideEffectKind.None,
            RiskTier.ReadOnly,
            recordsReader is null ? "workspace/*" : "*",
            120,
            30,
            true))
        => (_workspaceRoot, _recordsReader) = (root, recordsReader);

    /// <summary>
    /// Only an entity given without a path maps to records/&lt;entity&gt;; every other case is
    /// resolved as a workspace path.
    /// </summary>
    public override string ResolveResource(CheckDataQualityRequest request) =>
        request.Entity is not null && request.Path is null ? $"records/{request.Entity}" : WorkspaceResource(request.Path);

    public override async Task<ToolOutputMap> ExecuteAsync(CheckDataQualityRequest request, ToolContext context, CancellationToken ct)
    {
        // Both given or neither given fails here: with equal null states, the comparison is true.
        if ((request.Path is null) == (request.Entity is null))
        {
            throw new ToolExecutionException("check-data-quality.one_source", "give either path or entity");
        }

        if (request.Entity is { } entity)
        {
            if (_recordsReader is null)
            {
                throw new ToolExecutionException("check-data-quality.no_records", "no records are configured");
            }

            // The reader's map is returned as is, so Sheet is ignored and the reader handles
            // KeyColumn itself.
            return await _recordsReader(entity, request.KeyColumn, ct).ConfigureAwait(false);
        }

        if (_workspaceRoot is null)
        {
            throw new ToolExecutionException("check-data-quality.no_workspace", "this agent has no workspace folder");
        }

        var table = TableFiles.Load(_workspaceRoot, request.Path!, request.Sheet, null, "check-data-quality");
        var grid = table.Grid;
        // An empty grid gives -1 so the row loop below never runs.
        var maxRow = grid.Count == 0 ? -1 : grid.Keys.Max(k => k.Row);
        // JSON tables bring their own column list; other grids are as wide as their rightmost
        // occupied column plus one.
        var width = table.JsonColumns?.Count ?? (grid.Count == 0 ? 0 : grid.Keys.Max(k => k.Col) + 1);
        // For non-JSON tables, row 0 is the header; a missing or null header cell falls back to
        // the column's letters.
        var header = table.JsonColumns is { } columns
            ? columns
            : Enumerable.Range(0, width).Select(c => grid.TryGetValue((0, c), out var v) && v is not null
                ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)! : TableFiles.ColumnLetters(c)).ToList();
        // Only JSON grids hold data from row 0; other grids skip the header row.
        var start = table.JsonColumns is null ? 1 : 0;
        // Caps the data at 100000 rows: with start 1 and maxRow 250000, end is 100000, so rows 1
        // to 100000 are read.
        var end = Math.Min(maxRow, start + 100000 - 1);
        var rows = new List<IReadOnlyList<object?>>();
        for (var r = start; r <= end; r++)
        {
            // Absent grid cells become null, so every row has exactly width entries.
            rows.Add([.. Enumerable.Range(0, width).Select(c => grid.GetValueOrDefault((r, c)))]);
        }

        var report = new ToolOutputMap { ["source"] = request.Path };
        if (table.Sheet is not null)
        {
            report["sheet"] = table.Sheet;
        }

        // Cells from CSV or TSV are text, so Profile is told to infer types from text.
        foreach (var (name, value) in DataQuality.Profile(header, rows, table.Format is "csv" or "tsv", request.KeyColumn, "check-data-quality"))
        {
            report[name] = value;
        }

        // True only when the grid had rows past the cap.
        report["truncated"] = end < maxRow;
        return report;
    }
}
