using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>
/// A table read from a workspace file. Cells are keyed by (row, column), both from 0; a missing key
/// is an empty cell. For csv, tsv, xlsx and a JSON array of arrays, row 0 is the header row; for a
/// JSON array of objects the header is <see cref="JsonColumns"/> and row 0 is the first record.
/// </summary>
public sealed record TableFile(
    string Format,
    IReadOnlyDictionary<(int Row, int Col), object?> Grid,
    IReadOnlyList<string>? JsonColumns,
    string? Sheet,
    IReadOnlyList<string>? Sheets);

/// <summary>
/// Loads csv, tsv, xlsx and json tables for the table tools. Text formats keep every cell as the
/// string written; xlsx and json keep their own types (double, long, bool, string), with xlsx dates
/// as ISO 8601 text.
/// </summary>
public static partial class TableFiles
{
    /// <summary>Table formats by lower-case file extension.</summary>
    public static readonly IReadOnlyDictionary<string, string> Formats = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        [".csv"] = "csv", [".tsv"] = "tsv", [".xlsx"] = "xlsx", [".json"] = "json",
    };

    /// <summary>Files above this size are refused rather than read into memory.</summary>
    public const long MaxBytes = 50_000_000;

    /// <summary>Single-line JSON that leaves non-ASCII text readable; used for row signatures and nested JSON cells.</summary>
    public static readonly JsonSerializerOptions CompactJson = CreateCompactJson();

    /// <summary>
    /// Reads the table at <paramref name="path"/> (relative to <paramref name="root"/>). A null
    /// <paramref name="sheet"/> takes an xlsx file's first sheet; <paramref name="maxRows"/> caps the
    /// data rows read (a header row is not counted), null reads them all. Failures are
    /// <see cref="ToolExecutionException"/>s coded <c>&lt;tool&gt;.&lt;reason&gt;</c>.
    /// </summary>
    public static TableFile Load(string root, string path, string? sheet, int? maxRows, string tool)
    {
        if (!Formats.TryGetValue(Path.GetExtension(path).ToLowerInvariant(), out var format))
        {
            throw new ToolExecutionException($"{tool}.unsupported", $"'{path}' is not a table: use a .csv, .tsv, .xlsx or .json file");
        }

        var full = FileToolPaths.SafePath(root, path);
        if (DocumentFiles.IsProtected(root, full))
        {
            throw new ToolExecutionException($"{tool}.protected", $"'{path}' is inside a folder the toolkit keeps for itself");
        }

        if (!File.Exists(full))
        {
            throw new ToolExecutionException($"{tool}.not_found", $"'{path}' does not exist");
        }

        if (new FileInfo(full).Length > MaxBytes)
        {
            throw new ToolExecutionException($"{tool}.too_large", $"'{path}' is larger than {MaxBytes / 1_000_000} MB");
        }

        if (sheet is not null && format != "xlsx")
        {
            throw new ToolExecutionException($"{tool}.unknown_sheet", $"'{path}' is a {format} file and has no sheets");
        }

        var limit = maxRows ?? int.MaxValue;
        try
        {
            return format switch
            {
                "xlsx" => LoadXlsx(full, path, sheet, limit, tool),
                "json" => LoadJson(full, path, limit, tool),
                _ => new TableFile(format, LoadDelimited(full, format == "tsv" ? '\t' : ',', limit), null, null, null),
            };
        }
        catch (Exception ex) when (ex is not ToolExecutionException and not OperationCanceledException)
        {
            // A damaged or mislabelled file is the caller's input, not a tool fault.
            throw new ToolExecutionException($"{tool}.unreadable", $"'{path}' could not be read as {format}: {ex.Message}");
        }
    }

    /// <summary>Spreadsheet column letters of a 0-based column: 0 is A, 25 is Z, 26 is AA.</summary>
    public static string ColumnLetters(int column)
    {
        var letters = string.Empty;
        for (var n = column + 1; n > 0; n = (n - 1) / 26)
        {
            letters = (char)('A' + ((n - 1) % 26)) + letters;
        }

        return letters;
    }

    /// <summary>A whole number as a long, so it prints without a fraction or exponent; anything else as given.</summary>
    public static object Plain(double value) =>
        value == Math.Floor(value) && Math.Abs(value) < 9_007_199_254_740_992d ? (long)value : value;

    /// <summary>
    /// The kind of a non-empty cell: number, boolean, date, datetime or text. Cells from text
    /// formats (<paramref name="fromText"/>) are all strings, so numbers and booleans are recognised
    /// by their spelling; an ISO 8601 date is recognised in any format, since neither csv nor json
    /// has a date type.
    /// </summary>
    public static string ValueType(object? value, bool fromText) => value switch
    {
        null => "empty",
        bool => "boolean",
        double or float or decimal or long or int or short or byte or ulong or uint or ushort or sbyte => "number",
        DateTime d => d.TimeOfDay == TimeSpan.Zero ? "date" : "datetime",
        DateTimeOffset => "datetime",
        string s => TextType(s.Trim(), fromText),
        _ => "text",
    };

    private static string TextType(string text, bool fromText)
    {
        if (fromText && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && double.IsFinite(number))
        {
            return "number";
        }

        if (fromText && (text.Equals("true", StringComparison.OrdinalIgnoreCase) || text.Equals("false", StringComparison.OrdinalIgnoreCase)))
        {
            return "boolean";
        }

        return IsoDate().IsMatch(text) ? "date" : IsoDateTime().IsMatch(text) ? "datetime" : "text";
    }

    /// <summary>The sheet names of a workbook, in workbook order.</summary>
    internal static List<string> SheetNames(SpreadsheetDocument document) =>
        document.WorkbookPart?.Workbook?.Sheets?.Elements<Sheet>().Select(s => s.Name?.Value ?? string.Empty).ToList() ?? [];

    /// <summary>
    /// The cells of one sheet. Rows with no value are skipped and the rest renumbered from 0, and
    /// the columns are shifted so the leftmost used column is 0: a table placed at C5 reads the same
    /// as one at A1.
    /// </summary>
    internal static Dictionary<(int Row, int Col), object?> ReadSheet(SpreadsheetDocument document, string name, int maxRows)
    {
        var workbook = document.WorkbookPart!;
        var sheet = workbook.Workbook!.Sheets!.Elements<Sheet>().First(s => s.Name?.Value == name);
        if (sheet.Id?.Value is not { } id || workbook.GetPartById(id) is not WorksheetPart part)
        {
            return []; // a chart sheet holds no cells
        }

        var shared = workbook.SharedStringTablePart?.SharedStringTable?.Elements<SharedStringItem>().Select(ItemText).ToList() ?? [];
        var dateStyles = DateStyles(workbook);
        var cells = new Dictionary<(int Row, int Col), object?>();
        var row = 0;
        // Streamed row by row, so a large sheet is not held as a DOM and reading stops at the cap.
        using var reader = OpenXmlReader.Create(part);
        while (reader.Read() && row <= maxRows)
        {
            if (reader.ElementType != typeof(Row) || !reader.IsStartElement)
            {
                continue;
            }

            var used = false;
            var col = 0;
            foreach (var cell in ((Row)reader.LoadCurrentElement()!).Elements<Cell>())
            {
                col = cell.CellReference?.Value is { } reference ? ColumnIndex(reference) : col;
                var value = CellValue(cell, shared, dateStyles);
                if (value is not null)
                {
                    cells[(row, col)] = value;
                    used = true;
                }

                col++;
            }

            row += used ? 1 : 0;
        }

        var left = cells.Count == 0 ? 0 : cells.Keys.Min(k => k.Col);
        return left == 0 ? cells : cells.ToDictionary(kv => (kv.Key.Row, kv.Key.Col - left), kv => kv.Value);
    }

    /// <summary>The rows of a csv or tsv text (RFC 4180 quoting); wholly blank lines are skipped.</summary>
    internal static IEnumerable<List<string>> ReadDelimited(TextReader reader, char delimiter)
    {
        var row = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        var any = false; // the current line has content, even if only a delimiter or ""
        int c;
        while ((c = reader.Read()) >= 0)
        {
            if (quoted)
            {
                if (c == '"' && reader.Peek() == '"')
                {
                    field.Append('"');
                    reader.Read();
                }
                else if (c == '"')
                {
                    quoted = false;
                }
                else
                {
                    field.Append((char)c);
                }
            }
            else if (c == '"' && field.Length == 0)
            {
                quoted = any = true;
            }
            else if (c == delimiter)
            {
                row.Add(field.ToString());
                field.Clear();
                any = true;
            }
            else if (c is '\r' or '\n')
            {
                if (c == '\r' && reader.Peek() == '\n')
                {
                    reader.Read();
                }

                if (any || field.Length > 0)
                {
                    row.Add(field.ToString());
                    yield return row;
                }

                (row, any) = ([], false);
                field.Clear();
            }
            else
            {
                field.Append((char)c);
                any = true;
            }
        }

        if (any || field.Length > 0)
        {
            row.Add(field.ToString());
            yield return row;
        }
    }

    private static Dictionary<(int Row, int Col), object?> LoadDelimited(string full, char delimiter, int maxRows)
    {
        using var reader = new StreamReader(full, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        var grid = new Dictionary<(int Row, int Col), object?>();
        var r = 0;
        // One more than the cap is read: the header row does not count against it.
        foreach (var cells in ReadDelimited(reader, delimiter).Take(maxRows == int.MaxValue ? int.MaxValue : maxRows + 1))
        {
            for (var c = 0; c < cells.Count; c++)
            {
                grid[(r, c)] = cells[c];
            }

            r++;
        }

        return grid;
    }

    private static TableFile LoadXlsx(string full, string path, string? sheet, int maxRows, string tool)
    {
        using var document = SpreadsheetDocument.Open(full, false);
        var names = SheetNames(document);
        var name = sheet is null ? names.FirstOrDefault() : names.FirstOrDefault(n => string.Equals(n, sheet, StringComparison.OrdinalIgnoreCase));
        if (name is null)
        {
            throw new ToolExecutionException($"{tool}.unknown_sheet", names.Count == 0
                ? $"'{path}' has no sheets"
                : $"'{path}' has no sheet named '{sheet}' (sheets: {string.Join(", ", names)})");
        }

        return new TableFile("xlsx", ReadSheet(document, name, maxRows), null, name, names);
    }

    private static TableFile LoadJson(string full, string path, int maxRows, string tool)
    {
        using var stream = File.OpenRead(full);
        using var json = JsonDocument.Parse(stream, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
        var items = json.RootElement;
        // A wrapper object such as {"data": [...]} is accepted when it holds exactly one array.
        if (items.ValueKind == JsonValueKind.Object && items.EnumerateObject().Count(p => p.Value.ValueKind == JsonValueKind.Array) == 1)
        {
            items = items.EnumerateObject().First(p => p.Value.ValueKind == JsonValueKind.Array).Value;
        }

        var kinds = items.ValueKind == JsonValueKind.Array ? items.EnumerateArray().Select(e => e.ValueKind).Distinct().ToList() : [];
        if (items.ValueKind != JsonValueKind.Array || kinds is not ([] or [JsonValueKind.Object] or [JsonValueKind.Array]))
        {
            throw new ToolExecutionException($"{tool}.unsupported", $"'{path}' must hold an array of objects, an array of arrays, or an object with one such array");
        }

        var grid = new Dictionary<(int Row, int Col), object?>();
        if (kinds is [JsonValueKind.Array])
        {
            // An array of arrays is laid out like a csv file: its first array is the header row.
            var r = 0;
            foreach (var row in items.EnumerateArray().Take(maxRows == int.MaxValue ? int.MaxValue : maxRows + 1))
            {
                var c = 0;
                foreach (var cell in row.EnumerateArray())
                {
                    grid[(r, c++)] = JsonValue(cell);
                }

                r++;
            }

            return new TableFile("json", grid, null, null, null);
        }

        // Objects: the columns are every key seen, in first-seen order, so a key that only later
        // records carry still gets a column.
        var columns = new List<string>();
        var index = new Dictionary<string, int>(StringComparer.Ordinal);
        var record = 0;
        foreach (var item in items.EnumerateArray().Take(maxRows))
        {
            foreach (var property in item.EnumerateObject())
            {
                if (!index.TryGetValue(property.Name, out var c))
                {
                    index[property.Name] = c = columns.Count;
                    columns.Add(property.Name);
                }

                grid[(record, c)] = JsonValue(property.Value);
            }

            record++;
        }

        return new TableFile("json", grid, columns, null, null);
    }

    internal static object? JsonValue(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString(),
        // Whole numbers stay exact as longs: a 19-digit id must not collide with its neighbour.
        JsonValueKind.Number => value.TryGetInt64(out var whole) ? (object)whole : value.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.Null or JsonValueKind.Undefined => null,
        _ => JsonSerializer.Serialize(value, CompactJson),
    };

    private static object? CellValue(Cell cell, List<string> shared, HashSet<uint> dateStyles)
    {
        var raw = cell.CellValue?.Text;
        var type = cell.DataType?.Value;
        if (type == CellValues.InlineString)
        {
            return cell.InlineString is { } inline ? ItemText(inline) : null;
        }

        if (raw is null)
        {
            return null;
        }

        if (type == CellValues.SharedString)
        {
            return int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) && i >= 0 && i < shared.Count ? shared[i] : null;
        }

        if (type == CellValues.Boolean)
        {
            return raw == "1";
        }

        if (type == CellValues.String || type == CellValues.Error || type == CellValues.Date)
        {
            return raw;
        }

        if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
        {
            return raw;
        }

        if (cell.StyleIndex?.Value is { } style && dateStyles.Contains(style) && number is > -657435 and < 2958466)
        {
            var date = DateTime.FromOADate(number);
            return date.TimeOfDay == TimeSpan.Zero
                ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : date.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
        }

        return number;
    }

    /// <summary>The text of a shared or inline string, leaving out phonetic guides.</summary>
    private static string ItemText(OpenXmlElement item) =>
        item.GetFirstChild<Text>()?.Text ?? string.Concat(item.Elements<Run>().Select(r => r.Text?.Text));

    /// <summary>The cell style indexes whose number format shows a date or time.</summary>
    private static HashSet<uint> DateStyles(WorkbookPart workbook)
    {
        var styles = new HashSet<uint>();
        var sheet = workbook.WorkbookStylesPart?.Stylesheet;
        if (sheet?.CellFormats is null)
        {
            return styles;
        }

        var custom = sheet.NumberingFormats?.Elements<NumberingFormat>()
            .Where(f => f.NumberFormatId?.Value is not null)
            .ToDictionary(f => f.NumberFormatId!.Value, f => f.FormatCode?.Value ?? string.Empty) ?? [];
        uint index = 0;
        foreach (var format in sheet.CellFormats.Elements<CellFormat>())
        {
            var id = format.NumberFormatId?.Value ?? 0;
            // Built-in 14-22 and 45-47 are the date and time formats; a custom format is one when
            // its code, without quoted text and [colour] sections, has a date or time letter.
            var isDate = id is (>= 14 and <= 22) or (>= 45 and <= 47)
                || (custom.TryGetValue(id, out var code) && DateCode().IsMatch(FormatNoise().Replace(code, string.Empty)));
            if (isDate)
            {
                styles.Add(index);
            }

            index++;
        }

        return styles;
    }

    private static int ColumnIndex(string reference)
    {
        var column = 0;
        foreach (var ch in reference.TakeWhile(char.IsAsciiLetter))
        {
            column = (column * 26) + (char.ToUpperInvariant(ch) - 'A' + 1);
        }

        return column - 1;
    }

    private static JsonSerializerOptions CreateCompactJson()
    {
        var options = new JsonSerializerOptions { WriteIndented = false, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }

    [GeneratedRegex(@"^\d{4}-\d{2}-\d{2}$")]
    private static partial Regex IsoDate();

    [GeneratedRegex(@"^\d{4}-\d{2}-\d{2}[T ]\d{2}:\d{2}(:\d{2}(\.\d+)?)?(Z|[+-]\d{2}:?\d{2})?$")]
    private static partial Regex IsoDateTime();

    [GeneratedRegex(@"""[^""]*""|\[[^\]]*\]|\\.")]
    private static partial Regex FormatNoise();

    [GeneratedRegex("[dmyhsDMYHS]")]
    private static partial Regex DateCode();
}
