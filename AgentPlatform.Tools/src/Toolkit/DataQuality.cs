/*
 * Builds a column-by-column profile and a list of plain-English issues for a header plus row
 * arrays. Per column it counts non-blank cells, infers one type or "mixed", counts distinct values
 * and, for numbers and dates, finds the range. Across rows it counts exact duplicate rows by their
 * JSON text. When a key column is named, it counts repeated key values in the order they first
 * appear.
 */
using System.Globalization;
using System.Text.Json;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>
/// Profiles a table for common bad-data shapes: missing cells, columns that mix value
/// types, and repeated keys or rows that should be unique.
/// </summary>
public static class DataQuality
{
    /// <summary>Joins words as English: "a, b and c".</summary>
    public static string Join(IReadOnlyList<string> words) =>
        words.Count == 1 ? words[0] : $"{string.Join(", ", words.Take(words.Count - 1))} and {words[^1]}";

    /// <summary>Profiles the table; a non-null <paramref name="key"/> adds duplicate analysis for it.</summary>
    public static ToolOutputMap Profile(IReadOnlyList<string> columns, IReadOnlyList<IReadOnlyList<object?>> rows, bool fromText, string? key, string tool)
    {
        // Rejects an unknown key before any work, listing the real column names.
        if (key is not null && !columns.Contains(key))
        {
            throw new ToolExecutionException(tool + ".unknown_column",
                $"no column named '{key}' (columns: {string.Join(", ", columns)})");
        }
        var rowCount = rows.Count;
        var issues = new List<string>();
        var report = new List<Dictionary<string, object?>>();
        for (var c = 0; c < columns.Count; c++)
        {
            var colName = columns[c];
            // Rows shorter than the column list count as null here; null and whitespace-only
            // strings both count as missing.
            var cells = rows.Select(r => c < r.Count ? r[c] : null).Where(v => v is not null && (v is not string c0 || c0.Trim().Length > 0)).ToList();
            // Types are sorted ordinally, so the set of date and datetime always arrives as
            // ["date", "datetime"] for the check below.
            var kinds = cells.Select(v => TableFiles.ValueType(v, fromText)).ToHashSet().OrderBy(t => t, StringComparer.Ordinal).ToList();
            // A column holding only dates and datetimes is reported as datetime rather than mixed.
            var type = kinds.Count switch { 0 => "empty", 1 => kinds[0], _ => kinds.SequenceEqual(new[] { "date", "datetime" }) ? "datetime" : "mixed" };
            var entry = new Dictionary<string, object?>
            {
                ["name"] = colName, ["type"] = type,
                ["missing"] = rowCount - cells.Count,
                ["distinct"] = cells.Select(Signature).Distinct(StringComparer.Ordinal).Count()
            };
            if (type == "number")
            {
                // Text numbers are parsed with the invariant culture, as are converted non-string
                // values.
                var numbers = cells.Select(v => v is string s ? double.Parse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture)
                    : Convert.ToDouble(v, System.Globalization.CultureInfo.InvariantCulture)).ToList();
                entry["min"] = TableFiles.Plain(numbers.Min());
                entry["max"] = TableFiles.Plain(numbers.Max());
            }
            else if (type is "date" or "datetime")
            {
                // The date range compares text ordinally, which follows time order only for
                // fixed-width, year-first text.
                var texts = cells.Select(v => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)!).ToList();
                entry["min"] = texts.Min(StringComparer.Ordinal);
                entry["max"] = texts.Max(StringComparer.Ordinal);
            }
            report.Add(entry);
            var missing = rowCount - cells.Count;
            if (missing > 0)
            {
                issues.Add($"{missing} of {rowCount} rows {(missing == 1 ? "has" : "have")} no {colName}");
            }
            if (type == "mixed")
            {
                issues.Add($"{colName} mixes {Join(kinds)} values");
            }
        }

        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        // Each row's JSON text is its identity; seen counts rows per identity.
        foreach (var cells in rows) { var k = JsonSerializer.Serialize(cells, TableFiles.CompactJson); seen[k] = seen.GetValueOrDefault(k) + 1; }
        // Every copy beyond the first counts: three identical rows add 2.
        var dupes = seen.Values.Where(n => n > 1).Sum(n => n - 1);
        if (dupes > 0)
        {
            issues.Add(dupes == 1 ? "1 row is an exact copy of another row" : $"{dupes} rows are exact copies of other rows");
        }

        var result = new ToolOutputMap { ["rows"] = rowCount, ["columns"] = report, ["duplicateRows"] = dupes };
        if (key is not null)
        {
            var index = columns.ToList().IndexOf(key);
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            var order = new List<string>();
            foreach (var cells in rows)
            {
                var value = index < cells.Count ? cells[index] : null;
                // Only null keys are skipped; blank strings are counted as key values.
                if (value is null)
                {
                    continue;
                }

                // Keys compare by this text label, so values of different types with the same
                // label count as the same key.
                var label = value is double d ? Convert.ToString(TableFiles.Plain(d), System.Globalization.CultureInfo.InvariantCulture)! : Label(value);
                if (!counts.ContainsKey(label))
                {
                    // Records first appearance, so examples follow table order.
                    order.Add(label);
                }

                counts[label] = counts.GetValueOrDefault(label) + 1;
            }
            var repeated = order.Where(v => counts[v] > 1).ToList();
            // The report lists up to ten repeated keys; the issue text below names at most three.
            result["duplicateKeys"] = new Dictionary<string, object?> { ["column"] = key, ["count"] = repeated.Count, ["examples"] = repeated.Take(10).ToList() };
            if (repeated.Count == 1)
            {
                issues.Add($"{key} should be unique but 1 value repeats: {repeated[0]}");
            }
            else if (repeated.Count > 1)
            {
                issues.Add($"{key} should be unique but {repeated.Count} values repeat, such as {Join([.. repeated.Take(3)])}");
            }
        }
        result["issues"] = issues;
        return result;
    }

    /// <summary>
    /// Booleans get fixed "True" and "False" labels; other values use invariant-culture text.
    /// </summary>
    private static string Label(object? value) => value is bool b ? (b ? "True" : "False") : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)!;
    private static string Signature(object? value) => JsonSerializer.Serialize(value, TableFiles.CompactJson);
}
