/*
 * Validates an agent's JSON blocks and sources into DocumentBlock and DocumentSource records,
 * renders them as one file in a chosen format, and reads the text back out of such files.
 * ParseBlocks has to run before Write: it numbers the sources, resolves each block's source ids to
 * those numbers, cleans every string with Clean, and pads table rows to one width, so the writers
 * can take non-empty text, heading levels 1 to 3 and rectangular tables for granted. Write picks a
 * writer by format and gathers warnings about what that format dropped. Text works separately on a
 * file path and returns one line per paragraph, row or page.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using DocumentFormat.OpenXml.Packaging;
using UglyToad.PdfPig;
using A = DocumentFormat.OpenXml.Drawing;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>
/// One block of a document: a heading (Text, Level 1-3), a paragraph (Text), a bullet list (Items)
/// or a table (Rows, the first row the header, all rows as wide as the widest), with the numbers
/// of the sources it cites.
/// </summary>
internal sealed record DocumentBlock(
    string Type,
    string Text,
    int Level,
    IReadOnlyList<string> Items,
    IReadOnlyList<IReadOnlyList<object?>> Rows,
    IReadOnlyList<int> Cites)
{
    /// <summary>The citation markers as appended to text, such as " [1][3]"; empty when nothing is cited.</summary>
    public string Marks => Cites.Count == 0 ? string.Empty : " " + string.Concat(Cites.Select(n => $"[{n}]"));
}

/// <summary>A source listed under References as <c>[Number] Title — Url</c>.</summary>
internal sealed record DocumentSource(int Number, string Id, string Title, string? Url)
{
    /// <summary>
    /// The url and its dash are left out entirely when Url is null, so source 2 titled "Report"
    /// with no url gives "[2] Report".
    /// </summary>
    public string Line => $"[{Number}] {Title}" + (Url is null ? string.Empty : $" — {Url}");
}

/// <summary>A page size in PDF points (1/72 inch).</summary>
internal sealed record PageSize(double Width, double Height);

/// <summary>
/// Turns create-document's blocks into docx, xlsx, pptx, pdf, md, csv and txt files, and reads the
/// text back out of the same formats for check-document.
/// </summary>
internal static partial class OfficeDocuments
{
    /// <summary>Document formats by lower-case file extension.</summary>
    public static readonly IReadOnlyDictionary<string, string> Formats = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        [".docx"] = "docx", [".xlsx"] = "xlsx", [".pptx"] = "pptx", [".pdf"] = "pdf",
        [".md"] = "md", [".csv"] = "csv", [".txt"] = "txt",
    };

    /// <summary>The page sizes of docx and pdf output.</summary>
    public static readonly IReadOnlyDictionary<string, PageSize> PageSizes = new Dictionary<string, PageSize>(StringComparer.Ordinal)
    {
        ["a4"] = new(595.28, 841.89),
        ["letter"] = new(612, 792),
    };

    /// <summary>
    /// Checked against the array length before any block is parsed.
    /// </summary>
    private const int MaxBlocks = 2_000;
    private const int MaxSources = 500;
    /// <summary>
    /// Summed over every table of one document as widest row × row count, so padding cells count
    /// toward it too.
    /// </summary>
    private const int MaxCells = 100_000;

    /// <summary>
    /// The property names each block type accepts; ParseBlocks rejects any other name, and "type"
    /// is listed in every set so the type field itself passes.
    /// </summary>
    private static readonly string[] HeadingFields = ["type", "text", "level"];
    private static readonly string[] ParagraphFields = ["type", "text", "source"];
    private static readonly string[] BulletFields = ["type", "items", "source"];
    private static readonly string[] TableFields = ["type", "rows", "source"];
    private static readonly string[] SourceFields = ["id", "title", "url"];

    /// <summary>
    /// Text with line endings made '\n' and every character an XML file cannot hold removed:
    /// control characters other than tab and newline, unpaired surrogates, U+FFFE and U+FFFF.
    /// </summary>
    public static string Clean(string text)
    {
        var clean = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            // A lone '\r' and a "\r\n" pair each become one '\n'; the ternary skips the pair's
            // '\n', so "a\r\nb\rc" becomes "a\nb\nc".
            if (c == '\r')
            {
                clean.Append('\n');
                i += i + 1 < text.Length && text[i + 1] == '\n' ? 1 : 0;
            }
            else if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
            {
                clean.Append(c).Append(text[++i]);
            }
            else if (!char.IsSurrogate(c) && c is not ('\uFFFE' or '\uFFFF') && (!char.IsControl(c) || c is '\n' or '\t'))
            {
                clean.Append(c);
            }
        }

        return clean.ToString();
    }

    /// <summary>
    /// Validates the agent's blocks and sources. Sources are numbered in the order given; a block's
    /// <c>source</c> (an id or a list of ids) must name one of them. Any bad input throws
    /// <c>create-document.invalid_blocks</c> naming the block and field.
    /// </summary>
    public static (IReadOnlyList<DocumentBlock> Blocks, IReadOnlyList<DocumentSource> Cited) ParseBlocks(JsonElement blocks, JsonElement? sources)
    {
        // Sources are parsed first because Cites needs their ids and numbers while each block is
        // read.
        var cited = ParseSources(sources);
        if (blocks.ValueKind != JsonValueKind.Array || blocks.GetArrayLength() == 0)
        {
            throw Invalid("blocks must be a non-empty array of {\"type\": \"heading\" | \"paragraph\" | \"bullets\" | \"table\", ...} objects");
        }

        if (blocks.GetArrayLength() > MaxBlocks)
        {
            throw Invalid($"a document holds at most {MaxBlocks} blocks");
        }

        var parsed = new List<DocumentBlock>();
        var cells = 0;
        // The 1-based position of the block, used only in error messages.
        var n = 0;
        foreach (var block in blocks.EnumerateArray())
        {
            n++;
            if (block.ValueKind != JsonValueKind.Object)
            {
                throw Invalid($"block {n} must be an object with a type");
            }

            // A missing or non-string type becomes null, which falls to the switch's throwing arm.
            var type = block.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
            var fields = type switch
            {
                "heading" => HeadingFields,
                "paragraph" => ParagraphFields,
                "bullets" => BulletFields,
                "table" => TableFields,
                _ => throw Invalid($"block {n}: type must be \"heading\", \"paragraph\", \"bullets\" or \"table\""),
            };
            // Prefix for every error about this block, such as "block 3 (table)".
            var where = $"block {n} ({type})";
            foreach (var field in block.EnumerateObject())
            {
                if (!fields.Contains(field.Name, StringComparer.Ordinal))
                {
                    throw Invalid($"{where} has an unknown field '{field.Name}'; it takes {string.Join(", ", fields)}");
                }
            }

            // Citations are resolved before the block's own fields, so an unknown source id is
            // reported ahead of a missing text or item.
            var cites = Cites(block, cited, where);
            // Heading text is flattened to one line while paragraph text keeps its newlines; type!
            // holds because a null type already threw, and cells goes by ref so the MaxCells cap
            // spans all tables.
            parsed.Add(type switch
            {
                "heading" => new DocumentBlock(type, OneLine(Required(block, "text", where)), Level(block, where), [], [], cites),
                "paragraph" => new DocumentBlock(type, Required(block, "text", where), 0, [], [], cites),
                "bullets" => new DocumentBlock(type, string.Empty, 0, Items(block, where), [], cites),
                _ => new DocumentBlock(type!, string.Empty, 0, [], Rows(block, where, ref cells), cites),
            });
        }

        return (parsed, cited);
    }

    /// <summary>
    /// Renders the blocks as one file. The page size applies to docx and pdf. The warnings tell
    /// the agent what the format could not hold.
    /// </summary>
    public static (byte[] Data, IReadOnlyList<string> Warnings) Write(
        string format, string? title, IReadOnlyList<DocumentBlock> blocks, IReadOnlyList<DocumentSource> cited, string pageSize, DateTimeOffset now)
    {
        // Only the pdf and csv writers receive this list.
        var warnings = new List<string>();
        var data = format switch
        {
            "docx" => Docx(title, blocks, cited, PageSizes[pageSize], now),
            "xlsx" => Xlsx(title, blocks, cited, now),
            "pptx" => Pptx(title, blocks, cited, now),
            "pdf" => Pdf(title, blocks, cited, PageSizes[pageSize], now, warnings),
            "md" => Encoding.UTF8.GetBytes(Markdown(title, blocks, cited)),
            "csv" => Encoding.UTF8.GetBytes(Csv(title, blocks, cited, warnings)),
            "txt" => Encoding.UTF8.GetBytes(PlainText(title, blocks, cited)),
            _ => throw new ArgumentOutOfRangeException(nameof(format), format, "unknown document format"),
        };
        return (data, warnings);
    }

    /// <summary>
    /// The text of a document file, one line per paragraph, slide paragraph, row or PDF page, for
    /// searching and counting words. Spreadsheets give every sheet; cells are joined by spaces.
    /// </summary>
    public static string Text(string path, string format)
    {
        var text = new StringBuilder();
        switch (format)
        {
            case "docx":
                {
                    using var document = WordprocessingDocument.Open(path, false);
                    // The paragraph of the last appended element; a '\n' is written whenever the
                    // owning paragraph changes, so the result starts with a newline.
                    W.Paragraph? paragraph = null;
                    // Run by run in document order, so tables and nested text boxes each count once.
                    foreach (var element in document.MainDocumentPart?.Document?.Body?.Descendants() ?? [])
                    {
                        // Only text, tab and break elements carry content; tabs and breaks each
                        // become one space.
                        if (element is not (W.Text or W.TabChar or W.Break))
                        {
                            continue;
                        }

                        // The nearest enclosing paragraph, so text inside a text box counts as
                        // that text box's paragraph, not the outer one.
                        var owner = element.Ancestors<W.Paragraph>().FirstOrDefault();
                        text.Append(owner != paragraph ? "\n" : string.Empty).Append(element is W.Text t ? t.Text : " ");
                        paragraph = owner;
                    }

                    break;
                }

            case "xlsx":
                {
                    using var document = SpreadsheetDocument.Open(path, false);
                    foreach (var sheet in TableFiles.SheetNames(document))
                    {
                        // Cells come keyed by (Row, Col); grouping by row and sorting rows, then
                        // columns, puts each row on its own line in sheet order.
                        foreach (var row in TableFiles.ReadSheet(document, sheet, int.MaxValue).GroupBy(kv => kv.Key.Row).OrderBy(g => g.Key))
                        {
                            text.AppendJoin(' ', row.OrderBy(kv => kv.Key.Col).Select(kv => CellText(kv.Value))).Append('\n');
                        }
                    }

                    break;
                }

            case "pptx":
                {
                    using var document = PresentationDocument.Open(path, false);
                    var presentation = document.PresentationPart;
                    // SlideIdList holds the slides in presentation order; an entry whose
                    // relationship does not lead to a SlidePart is skipped.
                    var slides = presentation?.Presentation?.SlideIdList?.Elements<DocumentFormat.OpenXml.Presentation.SlideId>() ?? [];
                    foreach (var id in slides)
                    {
                        if (id.RelationshipId?.Value is { } rid && presentation!.GetPartById(rid) is SlidePart slide)
                        {
                            foreach (var paragraph in slide.Slide?.Descendants<A.Paragraph>() ?? [])
                            {
                                // The runs of one paragraph are joined with spaces, so a word
                                // split across two runs comes out with a space inside it.
                                text.AppendJoin(' ', paragraph.Descendants<A.Text>().Select(t => t.Text)).Append('\n');
                            }
                        }
                    }

                    break;
                }

            case "pdf":
                {
                    using var document = PdfDocument.Open(path);
                    foreach (var page in document.GetPages())
                    {
                        // Each page's words, as PdfPig extracts them, become one line.
                        text.AppendJoin(' ', page.GetWords().Select(w => w.Text)).Append('\n');
                    }

                    break;
                }

            case "csv":
                {
                    // A byte order mark decides the encoding when present; otherwise the file is
                    // read as UTF-8.
                    using var reader = new StreamReader(path, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                    foreach (var row in TableFiles.ReadDelimited(reader, ','))
                    {
                        text.AppendJoin(' ', row).Append('\n');
                    }

                    break;
                }

            // md, txt and any format not listed above are returned as the raw file text.
            default:
                text.Append(File.ReadAllText(path));
                break;
        }

        return text.ToString();
    }

    /// <summary>A table cell as text: numbers without a trailing fraction, booleans lower-case, null empty.</summary>
    internal static string CellText(object? value) => value switch
    {
        null => string.Empty,
        bool b => b ? "true" : "false",
        double d => Convert.ToString(TableFiles.Plain(d), CultureInfo.InvariantCulture)!,
        _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty,
    };

    /// <summary>Each column's share of a table's width, by its longest line of text, so long text gets room and short values stay narrow.</summary>
    internal static double[] ColumnShares(IReadOnlyList<IReadOnlyList<object?>> rows)
    {
        // Each column's natural width is its longest line over all rows, clamped to 3..50, plus 3;
        // longest lines of 2 and 80 give 6 and 53, so shares of 6/59 ≈ 0.10 and 53/59 ≈ 0.90. This
        // needs a non-empty rows list whose rows are all at least as wide as rows[0], which Rows
        // provides.
        var natural = Enumerable.Range(0, rows[0].Count)
            .Select(c => Math.Clamp(rows.Max(row => CellText(row[c]).Split('\n').Max(line => line.Length)), 3, 50) + 3.0) // 3 for the cell's padding
            .ToArray();
        var total = natural.Sum();
        return natural.Select(n => n / total).ToArray();
    }

    private static string OneLine(string text) => text.Replace('\n', ' ').Replace('\t', ' ');

    private static string Markdown(string? title, IReadOnlyList<DocumentBlock> blocks, IReadOnlyList<DocumentSource> cited)
    {
        var md = new StringBuilder();
        if (title is not null)
        {
            md.Append("# ").Append(OneLine(title)).Append("\n\n");
        }

        foreach (var block in blocks)
        {
            switch (block.Type)
            {
                case "heading":
                    // The title takes the single '#', so block level 1 is written as "##" and
                    // level 3 as "####".
                    md.Append('#', block.Level + 1).Append(' ').Append(block.Text).Append("\n\n");
                    break;
                case "paragraph":
                    // Two trailing spaces keep the agent's line breaks as breaks.
                    md.Append((block.Text + block.Marks).Replace("\n", "  \n")).Append("\n\n");
                    break;
                case "bullets":
                    for (var i = 0; i < block.Items.Count; i++)
                    {
                        // The marks go after the last item only, so a bullet list cites its
                        // sources once.
                        var item = block.Items[i] + (i == block.Items.Count - 1 ? block.Marks : string.Empty);
                        // Continuation lines get a hard break and a two-space indent, so they stay
                        // inside the same list item.
                        md.Append("- ").Append(item.Replace("\n", "  \n  ")).Append('\n');
                    }

                    md.Append('\n');
                    break;
                default:
                    for (var r = 0; r < block.Rows.Count; r++)
                    {
                        // Pipes are escaped and newlines become <br>, so a cell cannot split the
                        // row or add a column.
                        md.Append("| ").AppendJoin(" | ", block.Rows[r].Select(v => CellText(v).Replace("|", "\\|").Replace("\n", "<br>"))).Append(" |\n");
                        if (r == 0)
                        {
                            // One " --- |" per column after the header; three columns give "| ---
                            // | --- | --- |".
                            md.Append('|').Append(string.Concat(Enumerable.Repeat(" --- |", block.Rows[0].Count))).Append('\n');
                        }
                    }

                    md.Append('\n');
                    if (block.Cites.Count > 0)
                    {
                        // A table has no text to carry marks, so its citations go on a "Source:"
                        // line below it.
                        md.Append("Source:").Append(block.Marks).Append("\n\n");
                    }

                    break;
            }
        }

        if (cited.Count > 0)
        {
            md.Append("## References\n\n");
            foreach (var source in cited)
            {
                md.Append(source.Line).Append("\n\n");
            }
        }

        // Collapses the trailing blank lines into exactly one final newline.
        return md.ToString().TrimEnd('\n') + "\n";
    }

    private static string PlainText(string? title, IReadOnlyList<DocumentBlock> blocks, IReadOnlyList<DocumentSource> cited)
    {
        var txt = new StringBuilder();
        if (title is not null)
        {
            var line = OneLine(title);
            // The '=' underline is as long as the title in UTF-16 units.
            txt.Append(line).Append('\n').Append('=', line.Length).Append("\n\n");
        }

        foreach (var block in blocks)
        {
            switch (block.Type)
            {
                case "heading":
                    txt.Append(block.Text).Append('\n');
                    // Only level 1 headings are underlined; levels 2 and 3 are written as plain
                    // lines.
                    if (block.Level == 1)
                    {
                        txt.Append('-', block.Text.Length).Append('\n');
                    }

                    txt.Append('\n');
                    break;
                case "paragraph":
                    txt.Append(block.Text).Append(block.Marks).Append("\n\n");
                    break;
                case "bullets":
                    for (var i = 0; i < block.Items.Count; i++)
                    {
                        // Continuation lines are indented two spaces under the "- ", and the marks
                        // follow the last item only.
                        txt.Append("- ").Append(block.Items[i].Replace("\n", "\n  "))
                            .Append(i == block.Items.Count - 1 ? block.Marks : string.Empty).Append('\n');
                    }

                    txt.Append('\n');
                    break;
                default:
                    // Columns are padded to their widest cell, so the table reads in a monospace view.
                    var texts = block.Rows.Select(row => row.Select(v => OneLine(CellText(v))).ToList()).ToList();
                    // With a header "Name", "Qty" and a row "Apple", 12, the widths are 5 and 3,
                    // giving "Name   Qty", then "-----  ---", then "Apple  12 ".
                    var widths = Enumerable.Range(0, texts[0].Count).Select(c => texts.Max(row => row[c].Length)).ToList();
                    for (var r = 0; r < texts.Count; r++)
                    {
                        txt.AppendJoin("  ", texts[r].Select((cell, c) => cell.PadRight(widths[c]))).Append('\n');
                        if (r == 0)
                        {
                            txt.AppendJoin("  ", widths.Select(w => new string('-', w))).Append('\n');
                        }
                    }

                    // A table ends with a blank line whether or not it has a Source line.
                    txt.Append(block.Cites.Count > 0 ? "Source:" + block.Marks + "\n\n" : "\n");
                    break;
            }
        }

        if (cited.Count > 0)
        {
            txt.Append("References\n----------\n\n");
            foreach (var source in cited)
            {
                txt.Append(source.Line).Append('\n');
            }
        }

        // Trimming each line removes the last column's padding and any trailing spaces; trailing
        // blank lines collapse to one final newline.
        return string.Join('\n', txt.ToString().Split('\n').Select(l => l.TrimEnd())).TrimEnd('\n') + "\n";
    }

    /// <summary>A csv file holds one table: the first table block is written and the rest reported as left out.</summary>
    private static string Csv(string? title, IReadOnlyList<DocumentBlock> blocks, IReadOnlyList<DocumentSource> cited, List<string> warnings)
    {
        // Having no table at all throws, while extra tables only add to the count of left-out
        // items.
        var table = blocks.FirstOrDefault(b => b.Type == "table")
            ?? throw Invalid("a .csv file needs a table block");
        // Every block but the written table, plus the title and each source; a title, three blocks
        // and two sources give 3 - 1 + 1 + 2 = 5.
        var left = blocks.Count - 1 + (title is null ? 0 : 1) + cited.Count;
        if (left > 0)
        {
            warnings.Add($"a .csv file holds one table: only the first table was written, and {left} other item(s) (title, blocks, sources) were left out");
        }

        var csv = new StringBuilder();
        var guarded = 0;
        foreach (var row in table.Rows)
        {
            csv.AppendJoin(',', row.Select(value =>
            {
                var cell = CellText(value);
                // A text cell starting with = + - @ would run as a formula when the file is opened in
                // a spreadsheet program, so it is written with a leading apostrophe.
                if (value is string && cell.Length > 0 && cell[0] is '=' or '+' or '-' or '@'
                    && !double.TryParse(cell, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                {
                    cell = "'" + cell;
                    guarded++;
                }

                // A field holding a comma, quote, CR or LF, or starting or ending with a space, is
                // quoted with its quotes doubled; rows end with CRLF.
                return cell.IndexOfAny([',', '"', '\n', '\r']) >= 0 || cell.StartsWith(' ') || cell.EndsWith(' ')
                    ? "\"" + cell.Replace("\"", "\"\"") + "\""
                    : cell;
            })).Append("\r\n");
        }

        if (guarded > 0)
        {
            warnings.Add($"{guarded} cell(s) starting with =, +, - or @ were prefixed with ' so spreadsheet programs do not run them as formulas");
        }

        return csv.ToString();
    }

    private static List<DocumentSource> ParseSources(JsonElement? sources)
    {
        var list = new List<DocumentSource>();
        // A missing argument, JSON null or an undefined element all give an empty source list.
        if (sources is not { ValueKind: not (JsonValueKind.Null or JsonValueKind.Undefined) } given)
        {
            return list;
        }

        // A non-array and an array over MaxSources get the same error.
        if (given.ValueKind != JsonValueKind.Array || given.GetArrayLength() > MaxSources)
        {
            throw Invalid($"sources must be an array of at most {MaxSources} {{\"id\", \"title\", \"url\"}} objects");
        }

        foreach (var source in given.EnumerateArray())
        {
            // list.Count + 1 equals the source's position, since each pass either adds one source
            // or throws.
            var where = $"source {list.Count + 1}";
            if (source.ValueKind != JsonValueKind.Object)
            {
                throw Invalid($"{where} must be an object with id, title and optionally url");
            }

            foreach (var field in source.EnumerateObject())
            {
                if (!SourceFields.Contains(field.Name, StringComparer.Ordinal))
                {
                    throw Invalid($"{where} has an unknown field '{field.Name}'; it takes id, title, url");
                }
            }

            // Ids are compared ordinally after Clean, Trim and OneLine, so "a" and " a " count as
            // the same id.
            var id = OneLine(Required(source, "id", where));
            if (list.Any(s => s.Id == id))
            {
                throw Invalid($"{where}: id '{id}' is used twice");
            }

            // A url key set to JSON null counts as absent; an empty or non-string url throws
            // through Required.
            var url = source.TryGetProperty("url", out var u) && u.ValueKind != JsonValueKind.Null
                ? OneLine(Required(source, "url", where))
                : null;
            // A source's number is its 1-based position in the given array.
            list.Add(new DocumentSource(list.Count + 1, id, OneLine(Required(source, "title", where)), url));
        }

        return list;
    }

    private static List<int> Cites(JsonElement block, List<DocumentSource> sources, string where)
    {
        // A missing or null source means the block cites nothing.
        if (!block.TryGetProperty("source", out var source) || source.ValueKind == JsonValueKind.Null)
        {
            return [];
        }

        // An empty array passes this check and yields no citations.
        var ids = source.ValueKind switch
        {
            JsonValueKind.String => [source.GetString()!],
            JsonValueKind.Array when source.EnumerateArray().All(e => e.ValueKind == JsonValueKind.String)
                => source.EnumerateArray().Select(e => e.GetString()!).ToList(),
            _ => throw Invalid($"{where}: source must be a source id or a list of source ids"),
        };
        // Unknown ids throw, listing the known ones; duplicates are dropped and numbers sorted, so
        // with a = 1 and b = 2, ["b", "a", "b"] gives [1, 2] and " [1][2]".
        return ids.Select(id => sources.FirstOrDefault(s => s.Id == id)?.Number
                ?? throw Invalid(sources.Count == 0
                    ? $"{where} cites '{id}' but no sources were given"
                    : $"{where} cites '{id}', which is not among the source ids ({string.Join(", ", sources.Select(s => s.Id))})"))
            .Distinct().Order().ToList();
    }

    private static string Required(JsonElement owner, string name, string where)
    {
        // The value is cleaned before trimming, so a string of only whitespace or removed
        // characters ends up empty and throws.
        var text = owner.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? Clean(value.GetString()!).Trim()
            : null;
        return text is { Length: > 0 } ? text : throw Invalid($"{where}: {name} must be a non-empty string");
    }

    private static int Level(JsonElement block, string where)
    {
        // A missing or null level defaults to 1.
        if (!block.TryGetProperty("level", out var level) || level.ValueKind == JsonValueKind.Null)
        {
            return 1;
        }

        // Anything but a JSON number that fits an int in 1..3 throws.
        return level.ValueKind == JsonValueKind.Number && level.TryGetInt32(out var n) && n is >= 1 and <= 3
            ? n
            : throw Invalid($"{where}: level must be 1, 2 or 3");
    }

    private static List<string> Items(JsonElement block, string where)
    {
        if (!block.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array || items.GetArrayLength() == 0)
        {
            throw Invalid($"{where}: items must be a non-empty array of strings");
        }

        // Each item is cleaned and trimmed but keeps its inner newlines; the writers indent those.
        return items.EnumerateArray().Select(item => item.ValueKind == JsonValueKind.String && Clean(item.GetString()!).Trim() is { Length: > 0 } text
            ? text
            : throw Invalid($"{where}: every item must be a non-empty string")).ToList();
    }

    private static List<IReadOnlyList<object?>> Rows(JsonElement block, string where, ref int cells)
    {
        if (!block.TryGetProperty("rows", out var rows) || rows.ValueKind != JsonValueKind.Array || rows.GetArrayLength() == 0
            || rows.EnumerateArray().Any(r => r.ValueKind != JsonValueKind.Array))
        {
            throw Invalid($"{where}: rows must be a non-empty array of rows, each an array of cells; the first row is the header");
        }

        // Rows of 3, 5 and 4 cells give width 5 and add 15 to the running count; the count grows
        // before the check, so an earlier table's cells count against a later one.
        var width = rows.EnumerateArray().Max(r => r.GetArrayLength());
        cells += width * rows.GetArrayLength();
        if (width == 0 || cells > MaxCells)
        {
            throw Invalid(width == 0 ? $"{where}: the rows have no cells" : $"a document holds at most {MaxCells} table cells");
        }

        // Short rows are padded with empty cells, so every row has the header's width or more.
        return rows.EnumerateArray().Select(row => (IReadOnlyList<object?>)row.EnumerateArray().Select(object? (cell) => cell.ValueKind switch
        {
            JsonValueKind.String => Clean(cell.GetString()!),
            JsonValueKind.Number => cell.GetDouble(),
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Null => null,
            _ => throw Invalid($"{where}: a cell must be a string, number, boolean or null"),
        }).Concat(Enumerable.Repeat<object?>(null, width - row.GetArrayLength())).ToList()).ToList();
    }

    /// <summary>
    /// Every validation error of create-document shares this one error code.
    /// </summary>
    private static ToolExecutionException Invalid(string message) => new("create-document.invalid_blocks", message);
}
