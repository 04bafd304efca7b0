/*
 * Turns a title, a list of document blocks (headings, paragraphs, bullet lists and tables) and the
 * cited sources into the bytes of a .docx, .xlsx or .pptx file. The Word and Excel writers build
 * typed OpenXml SDK elements. The PowerPoint writer assembles each slide, the master, the layout
 * and the theme as XML strings and feeds them into parts. In each writer, the package is created
 * over a MemoryStream, and the stream is read only after the package is disposed. All three stamp
 * the title and the given time into the package properties. Citation marks (block.Marks) follow
 * the text they belong to, and for a bullet list they follow only its last item.
 */
using System.Globalization;
using System.Security;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using S = DocumentFormat.OpenXml.Spreadsheet;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>The Word, Excel and PowerPoint writers.</summary>
internal static partial class OfficeDocuments
{
    /// <summary>
    /// Writes one paragraph per heading, paragraph or bullet item, and one table per table block.
    /// It then adds a References section and the page setup. Every style id and numbering id used
    /// here is defined in DocxStyles and DocxNumbering.
    /// </summary>
    private static byte[] Docx(string? title, IReadOnlyList<DocumentBlock> blocks, IReadOnlyList<DocumentSource> cited, PageSize page, DateTimeOffset now)
    {
        using var stream = new MemoryStream();
        // The inner using must close before stream.ToArray below, because the package writes its
        // parts to the stream when it is disposed.
        using (var document = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
        {
            var main = document.AddMainDocumentPart();
            // Without these parts the style ids and the bullet numbering id that DocxParagraph
            // writes would point at nothing.
            main.AddNewPart<StyleDefinitionsPart>().Styles = DocxStyles();
            main.AddNewPart<NumberingDefinitionsPart>().Numbering = DocxNumbering();
            var body = new W.Body();
            if (title is not null)
            {
                body.Append(DocxParagraph(title, "Title"));
            }

            foreach (var block in blocks)
            {
                switch (block.Type)
                {
                    case "heading":
                        // DocxStyles defines Heading1 to Heading3, so the style id exists for
                        // levels 1 to 3.
                        body.Append(DocxParagraph(block.Text, $"Heading{block.Level}"));
                        break;
                    case "paragraph":
                        body.Append(DocxParagraph(block.Text + block.Marks, null));
                        break;
                    case "bullets":
                        // For items ["a", "b"] with Marks "[1]", the paragraphs read "a" and
                        // "b[1]".
                        for (var i = 0; i < block.Items.Count; i++)
                        {
                            body.Append(DocxParagraph(block.Items[i] + (i == block.Items.Count - 1 ? block.Marks : string.Empty), "ListParagraph", bullet: true));
                        }

                        break;
                    default:
                        // page.Width is in points and Word measures in twips (20 per point).
                        // Subtracting 2880 removes the two 1440-twip side margins set below. For
                        // example, a 612 pt wide page gives 12240 − 2880 = 9360 twips of text
                        // width.
                        body.Append(DocxTable(block.Rows, (int)Math.Round(page.Width * 20) - 2880));
                        // A paragraph after every table: Word joins two adjacent tables into one.
                        body.Append(DocxParagraph(block.Cites.Count > 0 ? "Source:" + block.Marks : string.Empty, null));
                        break;
                }
            }

            // Each cited source becomes one plain paragraph under a level 1 "References" heading.
            if (cited.Count > 0)
            {
                body.Append(DocxParagraph("References", "Heading1"));
                body.Append(cited.Select(source => DocxParagraph(source.Line, null)));
            }

            // The section properties come last in the body. The page size uses the same
            // point-to-twip conversion as the table width, and each margin is 1440 twips (one
            // inch), with header and footer at 720.
            body.Append(new W.SectionProperties(
                new W.PageSize { Width = (uint)Math.Round(page.Width * 20), Height = (uint)Math.Round(page.Height * 20) },
                new W.PageMargin { Top = 1440, Right = 1440U, Bottom = 1440, Left = 1440U, Header = 720U, Footer = 720U, Gutter = 0U }));
            main.Document = new W.Document(body);
            // Created and Modified both get the same instant, converted to UTC.
            document.PackageProperties.Title = title;
            document.PackageProperties.Created = now.UtcDateTime;
            document.PackageProperties.Modified = now.UtcDateTime;
        }

        return stream.ToArray();
    }

    /// <summary>
    /// Builds one paragraph with a single run. Each '\n' in the text becomes a line break inside
    /// that run rather than a new paragraph, so a cell or list item stays one paragraph.
    /// </summary>
    private static W.Paragraph DocxParagraph(string text, string? style, bool bullet = false, bool bold = false)
    {
        // The properties element is always added, even with nothing in it; DocxTable relies on
        // this when it appends spacing and justification through ParagraphProperties!.
        var properties = new W.ParagraphProperties();
        if (style is not null)
        {
            properties.Append(new W.ParagraphStyleId { Val = style });
        }

        if (bullet)
        {
            // Level 0 of numbering instance 1 is the bullet list that DocxNumbering defines.
            properties.Append(new W.NumberingProperties(new W.NumberingLevelReference { Val = 0 }, new W.NumberingId { Val = 1 }));
        }

        var run = new W.Run();
        if (bold)
        {
            // Bold is set on the run, so it applies to every line of the text.
            run.Append(new W.RunProperties(new W.Bold()));
        }

        var lines = text.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            if (i > 0)
            {
                run.Append(new W.Break());
            }

            // Preserve keeps leading and trailing spaces that XML would otherwise let a reader
            // drop.
            run.Append(new W.Text(lines[i]) { Space = SpaceProcessingModeValues.Preserve });
        }

        return new W.Paragraph(properties, run);
    }

    /// <summary>A bordered table across the text width (in twips), its columns sized by their content.</summary>
    private static W.Table DocxTable(IReadOnlyList<IReadOnlyList<object?>> rows, int textWidth)
    {
        // Border size is in eighths of a point, so 4 gives a half-point grey line.
        W.BorderType Line<T>() where T : W.BorderType, new() => new T { Val = W.BorderValues.Single, Size = 4U, Space = 0U, Color = "A6A6A6" };
        var table = new W.Table(new W.TableProperties(
            new W.TableWidth { Width = textWidth.ToString(CultureInfo.InvariantCulture), Type = W.TableWidthUnitValues.Dxa },
            new W.TableBorders(Line<W.TopBorder>(), Line<W.LeftBorder>(), Line<W.BottomBorder>(), Line<W.RightBorder>(),
                Line<W.InsideHorizontalBorder>(), Line<W.InsideVerticalBorder>())));
        // Each column share is multiplied by the text width and truncated to whole twips. For
        // example, shares 0.25 and 0.75 of 9360 give 2340 and 7020.
        var widths = ColumnShares(rows).Select(share => ((int)(share * textWidth)).ToString(CultureInfo.InvariantCulture)).ToList();
        table.Append(new W.TableGrid(widths.Select(w => new W.GridColumn { Width = w })));
        for (var r = 0; r < rows.Count; r++)
        {
            var row = new W.TableRow();
            if (r == 0)
            {
                // The header row repeats at the top of every page the table runs onto.
                row.Append(new W.TableRowProperties(new W.TableHeader()));
            }

            // widths[c] is indexed by cell position, so a row must not have more cells than there
            // are column shares.
            for (var c = 0; c < rows[r].Count; c++)
            {
                var value = rows[r][c];
                var cell = new W.TableCellProperties(new W.TableCellWidth { Width = widths[c], Type = W.TableWidthUnitValues.Dxa });
                if (r == 0)
                {
                    // A light grey fill marks the header row, along with the bold text set below.
                    cell.Append(new W.Shading { Val = W.ShadingPatternValues.Clear, Color = "auto", Fill = "E7E6E6" });
                }

                var paragraph = DocxParagraph(CellText(value), null, bold: r == 0);
                // Zero spacing after overrides the 160-twip default from DocDefaults, which would
                // otherwise pad every cell at the bottom.
                paragraph.ParagraphProperties!.Append(new W.SpacingBetweenLines { After = "0" });
                // Only double values are right-aligned; every other value stays left-aligned.
                if (value is double)
                {
                    paragraph.ParagraphProperties.Append(new W.Justification { Val = W.JustificationValues.Right });
                }

                row.Append(new W.TableCell(cell, paragraph));
            }

            table.Append(row);
        }

        return table;
    }

    /// <summary>
    /// Defines Normal, Title, Heading1 to Heading3 and ListParagraph. These are the only style ids
    /// the writer refers to.
    /// </summary>
    private static W.Styles DocxStyles()
    {
        // A negative outline marks the Title style: no space before, 240 twips after, contextual
        // spacing and a light font. Headings instead get 240 before, 80 after, bold text and an
        // outline level so they appear in navigation. Sizes are doubled because Word counts
        // half-points; for example, 16 pt becomes "32".
        W.Style Heading(string id, string name, int size, int outline, string? color) => new(
            new W.StyleName { Val = name },
            new W.BasedOn { Val = "Normal" },
            new W.NextParagraphStyle { Val = "Normal" },
            new W.PrimaryStyle(),
            new W.StyleParagraphProperties(
                new W.KeepNext(),
                new W.SpacingBetweenLines { Before = outline < 0 ? "0" : "240", After = outline < 0 ? "240" : "80" },
                outline < 0 ? new W.ContextualSpacing() : new W.OutlineLevel { Val = outline }),
            new W.StyleRunProperties(
                outline < 0 ? new W.RunFonts { Ascii = "Calibri Light", HighAnsi = "Calibri Light" } : new W.Bold(),
                new W.Color { Val = color ?? "1F3864" },
                new W.FontSize { Val = (size * 2).ToString(CultureInfo.InvariantCulture) },
                new W.FontSizeComplexScript { Val = (size * 2).ToString(CultureInfo.InvariantCulture) }))
        { Type = W.StyleValues.Paragraph, StyleId = id };

        // Document defaults are 11 pt Calibri (22 half-points) and 8 pt after each paragraph. The
        // line value of 264 with the auto rule means 1.1 lines, since 240 is single spacing.
        return new W.Styles(
            new W.DocDefaults(
                new W.RunPropertiesDefault(new W.RunPropertiesBaseStyle(
                    new W.RunFonts { Ascii = "Calibri", HighAnsi = "Calibri", EastAsia = "Calibri", ComplexScript = "Calibri" },
                    new W.FontSize { Val = "22" },
                    new W.FontSizeComplexScript { Val = "22" },
                    new W.Languages { Val = "en-US" })),
                new W.ParagraphPropertiesDefault(new W.ParagraphPropertiesBaseStyle(
                    new W.SpacingBetweenLines { After = "160", Line = "264", LineRule = W.LineSpacingRuleValues.Auto }))),
            new W.Style(new W.StyleName { Val = "Normal" }, new W.PrimaryStyle())
            { Type = W.StyleValues.Paragraph, StyleId = "Normal", Default = true },
            Heading("Title", "Title", 26, -1, "000000"),
            Heading("Heading1", "heading 1", 16, 0, null),
            Heading("Heading2", "heading 2", 13, 1, null),
            Heading("Heading3", "heading 3", 12, 2, null),
            new W.Style(
                new W.StyleName { Val = "List Paragraph" },
                new W.BasedOn { Val = "Normal" },
                new W.PrimaryStyle(),
                new W.StyleParagraphProperties(new W.SpacingBetweenLines { After = "60" }, new W.Indentation { Left = "720" }))
            { Type = W.StyleValues.Paragraph, StyleId = "ListParagraph" });
    }

    /// <summary>
    /// One single-level bullet definition (abstract 0), with a 720-twip indent and a 360-twip
    /// hanging bullet, and one instance (id 1) pointing at it.
    /// </summary>
    private static W.Numbering DocxNumbering() => new(
        new W.AbstractNum(
            new W.MultiLevelType { Val = W.MultiLevelValues.SingleLevel },
            new W.Level(
                new W.StartNumberingValue { Val = 1 },
                new W.NumberingFormat { Val = W.NumberFormatValues.Bullet },
                new W.LevelText { Val = "•" },
                new W.LevelJustification { Val = W.LevelJustificationValues.Left },
                new W.PreviousParagraphProperties(new W.Indentation { Left = "720", Hanging = "360" }))
            { LevelIndex = 0 })
        { AbstractNumberId = 0 },
        new W.NumberingInstance(new W.AbstractNumId { Val = 0 }) { NumberID = 1 });

    /// <summary>
    /// Each table becomes a sheet, named after the heading above it, with its header row in bold;
    /// title, paragraphs, bullets and references go on a last "Notes" sheet when there are any.
    /// </summary>
    private static byte[] Xlsx(string? title, IReadOnlyList<DocumentBlock> blocks, IReadOnlyList<DocumentSource> cited, DateTimeOffset now)
    {
        // Each sheet entry carries its rows and whether row 0 is a header to be set in bold; the
        // Notes sheet is added with false.
        var sheets = new List<(string Name, IReadOnlyList<IReadOnlyList<object?>> Rows, bool Header)>();
        var notes = new List<IReadOnlyList<object?>>();
        if (title is not null)
        {
            notes.Add([title]);
        }

        // Holds the latest heading not yet used to name a table. It is cleared once a table takes
        // it, so a later table falls back to "Table n".
        string? heading = null;
        foreach (var block in blocks)
        {
            switch (block.Type)
            {
                case "heading":
                    heading = block.Text;
                    notes.Add([block.Text]);
                    break;
                case "paragraph":
                    notes.Add([block.Text + block.Marks]);
                    break;
                case "bullets":
                    notes.AddRange(block.Items.Select((item, i) => (IReadOnlyList<object?>)["• " + item + (i == block.Items.Count - 1 ? block.Marks : string.Empty)]));
                    break;
                default:
                    // n counts the sheets so far plus one. For example, the third table with no
                    // heading above it becomes "Table 3", or a deduplicated variant if that name
                    // is taken.
                    var name = SheetName(heading ?? $"Table {sheets.Count + 1}", sheets.Select(s => s.Name));
                    sheets.Add((name, block.Rows, true));
                    heading = null;
                    if (block.Cites.Count > 0)
                    {
                        // The Notes sheet records which sheet a cited table became, followed by
                        // its marks.
                        notes.Add([$"Sheet {name}, source:{block.Marks}"]);
                    }

                    break;
            }
        }

        if (cited.Count > 0)
        {
            notes.Add(["References"]);
            notes.AddRange(cited.Select(source => (IReadOnlyList<object?>)[source.Line]));
        }

        // Headings alone are already the sheet names, so they do not call for a Notes sheet.
        if (sheets.Count == 0 || cited.Count > 0 || blocks.Any(b => b.Type is "paragraph" or "bullets"))
        {
            // The Notes sheet is always the last sheet. It is also made when there are no tables,
            // so the workbook never lacks a sheet. When there are only tables and headings, the
            // title appears only in the package properties.
            sheets.Add((SheetName("Notes", sheets.Select(s => s.Name)), notes, false));
        }

        using var stream = new MemoryStream();
        using (var document = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook))
        {
            var workbook = document.AddWorkbookPart();
            workbook.Workbook = new S.Workbook(new S.Sheets());
            // Fills 0 and 1 are the none and gray125 patterns that spreadsheet readers expect in
            // those positions. Cell format 1 uses the bold font 1; it is the StyleIndex given to
            // header cells below.
            workbook.AddNewPart<WorkbookStylesPart>().Stylesheet = new S.Stylesheet(
                new S.Fonts(new S.Font(new S.FontSize { Val = 11 }, new S.FontName { Val = "Calibri" }),
                    new S.Font(new S.Bold(), new S.FontSize { Val = 11 }, new S.FontName { Val = "Calibri" })),
                new S.Fills(new S.Fill(new S.PatternFill { PatternType = S.PatternValues.None }),
                    new S.Fill(new S.PatternFill { PatternType = S.PatternValues.Gray125 })),
                new S.Borders(new S.Border(new S.LeftBorder(), new S.RightBorder(), new S.TopBorder(), new S.BottomBorder(), new S.DiagonalBorder())),
                new S.CellStyleFormats(new S.CellFormat { NumberFormatId = 0, FontId = 0, FillId = 0, BorderId = 0 }),
                new S.CellFormats(new S.CellFormat { NumberFormatId = 0, FontId = 0, FillId = 0, BorderId = 0, FormatId = 0 },
                    new S.CellFormat { NumberFormatId = 0, FontId = 1, FillId = 0, BorderId = 0, FormatId = 0, ApplyFont = true }),
                new S.CellStyles(new S.CellStyle { Name = "Normal", FormatId = 0, BuiltinId = 0 }));
            // Sheet ids start at 1 and rise by one for each sheet, in the order of the list.
            uint id = 1;
            foreach (var (name, rows, header) in sheets)
            {
                var part = workbook.AddNewPart<WorksheetPart>();
                var data = new S.SheetData();
                for (var r = 0; r < rows.Count; r++)
                {
                    var row = new S.Row { RowIndex = (uint)(r + 1) };
                    for (var c = 0; c < rows[r].Count; c++)
                    {
                        // A null value produces no cell, so the row simply skips that reference.
                        // The reference combines the column letters for index c with the 1-based
                        // row number.
                        if (XlsxCell(rows[r][c], $"{TableFiles.ColumnLetters(c)}{r + 1}") is { } cell)
                        {
                            if (header && r == 0)
                            {
                                cell.StyleIndex = 1U;
                            }

                            row.Append(cell);
                        }
                    }

                    data.Append(row);
                }

                // The widest row sets the column count. With no rows, the worksheet gets no
                // Columns element at all.
                var width = rows.Count == 0 ? 0 : rows.Max(row => row.Count);
                var columns = new S.Columns(Enumerable.Range(0, width).Select(c => new S.Column
                {
                    Min = (uint)(c + 1),
                    Max = (uint)(c + 1),
                    // Wide enough for the longest cell, within bounds a reader can still scan.
                    Width = Math.Clamp(rows.Max(row => c < row.Count ? CellText(row[c]).Length : 0) + 2, 8, header ? 50 : 100),
                    CustomWidth = true,
                }));
                // Columns has to come before SheetData inside a worksheet, as the constructor
                // order here gives.
                part.Worksheet = width == 0 ? new S.Worksheet(data) : new S.Worksheet(columns, data);
                workbook.Workbook.Sheets!.Append(new S.Sheet { Name = name, SheetId = id++, Id = workbook.GetIdOfPart(part) });
            }

            document.PackageProperties.Title = title;
            document.PackageProperties.Created = now.UtcDateTime;
            document.PackageProperties.Modified = now.UtcDateTime;
        }

        return stream.ToArray();
    }

    /// <summary>
    /// Doubles are written as numbers and booleans as 1 or 0. Everything else becomes text through
    /// CellText.
    /// </summary>
    private static S.Cell? XlsxCell(object? value, string reference) => value switch
    {
        null => null,
        double d => new S.Cell { CellReference = reference, CellValue = new S.CellValue(d) },
        bool b => new S.Cell { CellReference = reference, DataType = S.CellValues.Boolean, CellValue = new S.CellValue(b ? "1" : "0") },
        // Inline strings keep the writer to one part per sheet; Excel reads them like shared ones.
        _ => new S.Cell
        {
            CellReference = reference,
            DataType = S.CellValues.InlineString,
            InlineString = new S.InlineString(new S.Text(CellText(value)) { Space = SpaceProcessingModeValues.Preserve }),
        },
    };

    /// <summary>A valid, unused sheet name: at most 31 characters, none of : \ / ? * [ ].</summary>
    private static string SheetName(string wanted, IEnumerable<string> taken)
    {
        // Drops the characters sheet names may not contain, then trims spaces and the apostrophes
        // a sheet name may not start or end with.
        var clean = new string(wanted.Where(c => c is not (':' or '\\' or '/' or '?' or '*' or '[' or ']')).ToArray()).Trim().Trim('\'');
        clean = clean.Length == 0 ? "Sheet" : clean;
        // Names are compared ignoring case, because "Data" and "DATA" cannot both be sheets.
        var used = taken.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var name = clean.Length > 31 ? clean[..31] : clean;
        // Tries " (2)", " (3)" and so on, cutting the base so that the name plus suffix stays
        // within 31 characters. For example, a taken 31-character name becomes its first 27
        // characters plus " (2)".
        for (var n = 2; used.Contains(name); n++)
        {
            var suffix = $" ({n})";
            name = (clean.Length + suffix.Length > 31 ? clean[..(31 - suffix.Length)] : clean) + suffix;
        }

        return name;
    }

    private const string DrawingNs = "http://schemas.openxmlformats.org/drawingml/2006/main";
    /// <summary>
    /// The namespace declarations repeated on every slide, the master and the layout.
    /// </summary>
    private const string PresentationNs = "xmlns:a=\"" + DrawingNs + "\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\" xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\"";
    /// <summary>
    /// At 914,400 EMU per inch, this slide is 13.33 by 7.5 inches, and TableHeight below is 5
    /// inches.
    /// </summary>
    private const long SlideWidth = 12_192_000; // 16:9 in EMU
    private const long SlideHeight = 6_858_000;
    private const int SlideLines = 12; // body lines of 20 pt text that fit under a slide title
    private const long TableHeight = 4_572_000; // room for a table between the slide title and its caption
    /// <summary>
    /// Font sizes in slide XML are in hundredths of a point.
    /// </summary>
    private const int TableFont = 1200; // 12 pt

    /// <summary>
    /// A title slide, then a slide per level 1 or 2 heading with the text below it; a slide that
    /// runs over continues on the next, and each table gets slides of its own, with its header row
    /// repeated. References close the deck.
    /// </summary>
    private static byte[] Pptx(string? title, IReadOnlyList<DocumentBlock> blocks, IReadOnlyList<DocumentSource> cited, DateTimeOffset now)
    {
        // Slides are collected as finished XML strings and written into parts only after all of
        // them exist.
        var slides = new List<string>();
        if (title is not null)
        {
            // The title box starts 2.5 inches down, is inset 0.75 inch from each side, and holds
            // 44 pt centered text.
            slides.Add(SlideXml(TextBox(2, "Title", 685_800, 2_286_000, SlideWidth - 1_371_600, 1_600_200, [SlideParagraph(title, 4400, bold: false, center: true)])));
        }

        string? heading = null;
        // Flush emits a slide when there is body text, or when the heading has not been shown yet,
        // so a heading with nothing under it still gets its own slide.
        var shown = true; // whether the current heading is on a slide yet
        var body = new List<string>();
        var lines = 0;
        void Flush()
        {
            if (body.Count > 0 || !shown)
            {
                slides.Add(ContentSlide(heading, body));
                shown = true;
            }

            (body, lines) = ([], 0);
        }

        void Add(string text, bool bold = false, bool bullet = false)
        {
            // Each line counts as one plus one more per 80 characters. For example, a
            // 170-character line needs 1 + 2 = 3 lines.
            var needed = text.Split('\n').Sum(line => 1 + (line.Length / 80));
            // Flushes only when the slide already holds text. A paragraph taller than 12 lines
            // therefore goes onto a slide of its own instead of producing empty slides. The
            // heading is not reset, so the continuation slide carries the same title.
            if (lines > 0 && lines + needed > SlideLines)
            {
                Flush();
            }

            body.Add(SlideParagraph(text, 2000, bold, bullet: bullet));
            lines += needed;
        }

        foreach (var block in blocks)
        {
            switch (block.Type)
            {
                // Level 1 and 2 headings start a new slide; deeper headings stay in the body as
                // bold lines.
                case "heading" when block.Level <= 2:
                    Flush();
                    (heading, shown) = (block.Text, false);
                    break;
                case "heading":
                    Add(block.Text, bold: true);
                    break;
                case "paragraph":
                    Add(block.Text + block.Marks);
                    break;
                case "bullets":
                    for (var i = 0; i < block.Items.Count; i++)
                    {
                        Add(block.Items[i] + (i == block.Items.Count - 1 ? block.Marks : string.Empty), bullet: true);
                    }

                    break;
                default:
                    // A heading right above a table titles the table's slides rather than a slide of its own.
                    if (body.Count > 0)
                    {
                        Flush();
                    }

                    // Columns share the slide width minus one inch, which matches the half-inch
                    // offset on each side used for the table frame.
                    var columns = ColumnShares(block.Rows).Select(share => (long)(share * (SlideWidth - 914_400))).ToList();
                    var heights = block.Rows.Select(row => RowHeight(row, columns)).ToList();
                    var caption = block.Cites.Count > 0 ? "Source:" + block.Marks : null;
                    // Rows go onto a slide while their estimated height fits under the header row.
                    var start = 1;
                    do
                    {
                        var end = start;
                        // used starts at the header row's height. The end == start test puts at
                        // least one row on each slide even if that row alone exceeds TableHeight.
                        // For example, with a 274,320 header and 1,000,000-high rows, four rows
                        // fit (4,274,320) and the fifth would overflow.
                        for (var used = heights[0]; end < block.Rows.Count && (end == start || used + heights[end] <= TableHeight); end++)
                        {
                            used += heights[end];
                        }

                        // Every slide repeats row 0 as its header, followed by rows start to end −
                        // 1, with their heights kept in step.
                        slides.Add(TableSlide(heading, [block.Rows[0], .. block.Rows.Take(end).Skip(start)], [heights[0], .. heights.Take(end).Skip(start)], columns, caption));
                        start = end;
                    }
                    while (start < block.Rows.Count);

                    // The heading now titles the table slides, so the next Flush does not give it
                    // a slide of its own.
                    shown = true;
                    break;
            }
        }

        Flush();
        // References are placed six to a slide, at 16 pt.
        for (var i = 0; i < cited.Count; i += SlideLines / 2)
        {
            slides.Add(ContentSlide("References", cited.Skip(i).Take(SlideLines / 2).Select(s => SlideParagraph(s.Line, 1600)).ToList()));
        }

        // An input with no title, blocks or sources still yields a single blank slide, so the deck
        // is never empty.
        if (slides.Count == 0)
        {
            slides.Add(ContentSlide(null, []));
        }

        using var stream = new MemoryStream();
        using (var document = PresentationDocument.Create(stream, PresentationDocumentType.Presentation))
        {
            var presentation = document.AddPresentationPart();
            // The master and the layout refer to each other as rId1. The theme is shared by the
            // master and the presentation, and these relationship ids must match the r:id values
            // in MasterXml and the presentation XML below.
            var master = presentation.AddNewPart<SlideMasterPart>("rId1");
            var layout = master.AddNewPart<SlideLayoutPart>("rId1");
            layout.AddPart(master, "rId1");
            var theme = master.AddNewPart<ThemePart>("rId2");
            presentation.AddPart(theme, "rId2");
            Feed(theme, ThemeXml);
            Feed(master, MasterXml);
            Feed(layout, LayoutXml);
            // The default table style id declared here is the same one every TableSlide
            // references.
            Feed(presentation.AddNewPart<TableStylesPart>("rId3"),
                $"<a:tblStyleLst xmlns:a=\"{DrawingNs}\" def=\"{{5C22544A-7EE6-4342-B048-85BDC9FD1C3A}}\"/>");
            var ids = new StringBuilder();
            for (var i = 0; i < slides.Count; i++)
            {
                // Slide relationship ids start at rId10 to stay clear of rId1 to rId3. Slide ids
                // start at 256, the lowest that PresentationML allows.
                var slide = presentation.AddNewPart<SlidePart>($"rId{10 + i}");
                slide.AddPart(layout, "rId1");
                Feed(slide, slides[i]);
                ids.Append(CultureInfo.InvariantCulture, $"<p:sldId id=\"{256 + i}\" r:id=\"rId{10 + i}\"/>");
            }

            // The master id 2147483648 sits in the range reserved for master and layout ids. It
            // differs from the layout id 2147483649 set in MasterXml.
            Feed(presentation, $"<p:presentation {PresentationNs} saveSubsetFonts=\"1\">"
                + "<p:sldMasterIdLst><p:sldMasterId id=\"2147483648\" r:id=\"rId1\"/></p:sldMasterIdLst>"
                + $"<p:sldIdLst>{ids}</p:sldIdLst>"
                + $"<p:sldSz cx=\"{SlideWidth}\" cy=\"{SlideHeight}\"/><p:notesSz cx=\"6858000\" cy=\"9144000\"/></p:presentation>");
            document.PackageProperties.Title = title;
            document.PackageProperties.Created = now.UtcDateTime;
            document.PackageProperties.Modified = now.UtcDateTime;
        }

        return stream.ToArray();
    }

    /// <summary>
    /// Prepends the XML declaration and replaces the part's content with the UTF-8 bytes of the
    /// markup.
    /// </summary>
    private static void Feed(OpenXmlPart part, string xml)
    {
        using var data = new MemoryStream(Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + xml));
        part.FeedData(data);
    }

    /// <summary>
    /// The content box begins about 1.67 inches down, below the title box, and fills the slide to
    /// within half an inch of each edge.
    /// </summary>
    private static string ContentSlide(string? heading, List<string> body)
    {
        var shapes = heading is null ? string.Empty : TitleBox(heading);
        if (body.Count > 0)
        {
            shapes += TextBox(3, "Content", 457_200, 1_524_000, SlideWidth - 914_400, SlideHeight - 1_981_200, body);
        }

        return SlideXml(shapes);
    }

    /// <summary>
    /// A row's height in EMU, estimated from its cells' wrapped line counts: 12 pt text averages about
    /// 6 pt a character, a line takes 14.4 pt, and a cell has 0.1 in of margin left, right, top and bottom.
    /// </summary>
    private static long RowHeight(IReadOnlyList<object?> row, IReadOnlyList<long> columns) =>
        91_440 + (182_880 * row.Select((value, c) => CellText(value).Split('\n')
            .Sum(line => 1 + (line.Length / Math.Max(1, (columns[c] - 182_880) / 76_200)))).Max());

    /// <summary>
    /// Builds a DrawingML table whose first row is styled as a header and whose rows are banded.
    /// The grid widths and row heights are the values computed in Pptx. Cells have 0.1 inch side
    /// margins and 0.05 inch top and bottom margins.
    /// </summary>
    private static string TableSlide(string? heading, IReadOnlyList<IReadOnlyList<object?>> rows, IReadOnlyList<long> heights, IReadOnlyList<long> columns, string? caption)
    {
        var table = new StringBuilder($"<a:tbl><a:tblPr firstRow=\"1\" bandRow=\"1\"><a:tableStyleId>{{5C22544A-7EE6-4342-B048-85BDC9FD1C3A}}</a:tableStyleId></a:tblPr><a:tblGrid>");
        table.Append(string.Concat(columns.Select(w => $"<a:gridCol w=\"{w}\"/>"))).Append("</a:tblGrid>");
        for (var r = 0; r < rows.Count; r++)
        {
            table.Append(CultureInfo.InvariantCulture, $"<a:tr h=\"{heights[r]}\">");
            foreach (var value in rows[r])
            {
                table.Append("<a:tc><a:txBody><a:bodyPr/><a:lstStyle/>").Append(SlideParagraph(CellText(value), TableFont, spaced: false))
                    .Append("</a:txBody><a:tcPr marL=\"91440\" marR=\"91440\" marT=\"45720\" marB=\"45720\"/></a:tc>");
            }

            table.Append("</a:tr>");
        }

        table.Append("</a:tbl>");
        // The frame uses shape id 4, so it does not clash with the title (2) or caption (5). It
        // starts where a content box would, and its size is the sum of the column widths and row
        // heights.
        var shapes = (heading is null ? string.Empty : TitleBox(heading))
            + "<p:graphicFrame><p:nvGraphicFramePr><p:cNvPr id=\"4\" name=\"Table\"/><p:cNvGraphicFramePr><a:graphicFrameLocks noGrp=\"1\"/></p:cNvGraphicFramePr><p:nvPr/></p:nvGraphicFramePr>"
            + $"<p:xfrm><a:off x=\"457200\" y=\"1524000\"/><a:ext cx=\"{columns.Sum()}\" cy=\"{heights.Sum()}\"/></p:xfrm>"
            + $"<a:graphic><a:graphicData uri=\"http://schemas.openxmlformats.org/drawingml/2006/table\">{table}</a:graphicData></a:graphic></p:graphicFrame>";
        if (caption is not null)
        {
            // The caption sits 0.7 inch above the slide's bottom edge, in a box 0.4 inch tall as
            // wide as the table.
            shapes += TextBox(5, "Caption", 457_200, SlideHeight - 640_080, columns.Sum(), 365_760, [SlideParagraph(caption, 1200, spaced: false)]);
        }

        return SlideXml(shapes);
    }

    /// <summary>
    /// A 32 pt bold title in shape id 2, half an inch in from the sides and a third of an inch from
    /// the top.
    /// </summary>
    private static string TitleBox(string heading) =>
        TextBox(2, "Title", 457_200, 304_800, SlideWidth - 914_400, 1_066_800, [SlideParagraph(heading, 3200, bold: true)]);

    /// <summary>
    /// Wraps the shapes in a slide whose root group has id 1 and whose colours follow the master's
    /// mapping.
    /// </summary>
    private static string SlideXml(string shapes) =>
        $"<p:sld {PresentationNs}><p:cSld><p:spTree><p:nvGrpSpPr><p:cNvPr id=\"1\" name=\"\"/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr><p:grpSpPr/>{shapes}</p:spTree></p:cSld><p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sld>";

    /// <summary>
    /// The normAutofit setting lets a reader shrink text that overflows the box, which makes up for
    /// the rough line estimates used in Pptx.
    /// </summary>
    private static string TextBox(int id, string name, long x, long y, long cx, long cy, IEnumerable<string> paragraphs) =>
        $"<p:sp><p:nvSpPr><p:cNvPr id=\"{id}\" name=\"{name}\"/><p:cNvSpPr txBox=\"1\"/><p:nvPr/></p:nvSpPr>"
        + $"<p:spPr><a:xfrm><a:off x=\"{x}\" y=\"{y}\"/><a:ext cx=\"{cx}\" cy=\"{cy}\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></p:spPr>"
        + $"<p:txBody><a:bodyPr wrap=\"square\"><a:normAutofit/></a:bodyPr><a:lstStyle/>{string.Concat(paragraphs)}</p:txBody></p:sp>";

    private static string SlideParagraph(string text, int size, bool bold = false, bool bullet = false, bool center = false, bool spaced = true)
    {
        // spcPts is in hundredths of a point, so 600 adds 6 pt before the paragraph.
        var space = spaced ? "<a:spcBef><a:spcPts val=\"600\"/></a:spcBef>" : string.Empty;
        // Bullets hang 342,900 EMU (0.375 inch) to the left of the text. Every other paragraph
        // explicitly turns bullets off.
        var properties = bullet
            ? $"<a:pPr marL=\"342900\" indent=\"-342900\">{space}<a:buFont typeface=\"Arial\"/><a:buChar char=\"•\"/></a:pPr>"
            : $"<a:pPr{(center ? " algn=\"ctr\"" : string.Empty)}>{space}<a:buNone/></a:pPr>";
        var run = $"<a:rPr lang=\"en-US\" sz=\"{size}\"{(bold ? " b=\"1\"" : string.Empty)} dirty=\"0\"/>";
        // Each '\n' becomes an a:br carrying the same run properties. SecurityElement.Escape turns
        // characters such as < and & into entities so the text cannot break the XML.
        var runs = string.Join($"<a:br>{run}</a:br>", text.Split('\n').Select(line => $"<a:r>{run}<a:t>{SecurityElement.Escape(line)}</a:t></a:r>"));
        return $"<a:p>{properties}{runs}</a:p>";
    }

    /// <summary>
    /// The master has an empty shape tree and lists the single layout as rId1. Its title, body and
    /// other text styles are 32, 20 and 18 pt in the theme's major and minor fonts.
    /// </summary>
    private static readonly string MasterXml =
        $"<p:sldMaster {PresentationNs}><p:cSld><p:bg><p:bgRef idx=\"1001\"><a:schemeClr val=\"bg1\"/></p:bgRef></p:bg>"
        + "<p:spTree><p:nvGrpSpPr><p:cNvPr id=\"1\" name=\"\"/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr><p:grpSpPr/></p:spTree></p:cSld>"
        + "<p:clrMap bg1=\"lt1\" tx1=\"dk1\" bg2=\"lt2\" tx2=\"dk2\" accent1=\"accent1\" accent2=\"accent2\" accent3=\"accent3\" accent4=\"accent4\" accent5=\"accent5\" accent6=\"accent6\" hlink=\"hlink\" folHlink=\"folHlink\"/>"
        + "<p:sldLayoutIdLst><p:sldLayoutId id=\"2147483649\" r:id=\"rId1\"/></p:sldLayoutIdLst>"
        + "<p:txStyles><p:titleStyle><a:lvl1pPr><a:defRPr sz=\"3200\"><a:solidFill><a:schemeClr val=\"tx1\"/></a:solidFill><a:latin typeface=\"+mj-lt\"/></a:defRPr></a:lvl1pPr></p:titleStyle>"
        + "<p:bodyStyle><a:lvl1pPr><a:defRPr sz=\"2000\"><a:solidFill><a:schemeClr val=\"tx1\"/></a:solidFill><a:latin typeface=\"+mn-lt\"/></a:defRPr></a:lvl1pPr></p:bodyStyle>"
        + "<p:otherStyle><a:lvl1pPr><a:defRPr sz=\"1800\"><a:solidFill><a:schemeClr val=\"tx1\"/></a:solidFill><a:latin typeface=\"+mn-lt\"/></a:defRPr></a:lvl1pPr></p:otherStyle></p:txStyles></p:sldMaster>";

    /// <summary>
    /// A blank layout; every slide places its own text boxes.
    /// </summary>
    private static readonly string LayoutXml =
        $"<p:sldLayout {PresentationNs} type=\"blank\" preserve=\"1\"><p:cSld name=\"Blank\"><p:spTree><p:nvGrpSpPr><p:cNvPr id=\"1\" name=\"\"/><p:cNvGrpSpPr/><p:nvPr/></p:nvGrpSpPr><p:grpSpPr/></p:spTree></p:cSld>"
        + "<p:clrMapOvr><a:masterClrMapping/></p:clrMapOvr></p:sldLayout>";

    /// <summary>
    /// Built once, when the type is initialised, and fed into the theme part of every deck.
    /// </summary>
    private static readonly string ThemeXml = ThemeMarkup();

    private static string ThemeMarkup()
    {
        static string Colour(string name, string rgb) => $"<a:{name}><a:srgbClr val=\"{rgb}\"/></a:{name}>";
        const string fill = "<a:solidFill><a:schemeClr val=\"phClr\"/></a:solidFill>";
        // The theme's fill, line, effect and background style lists each need at least three
        // entries, so one entry is repeated three times.
        string Three(string item) => string.Concat(Enumerable.Repeat(item, 3));
        return $"<a:theme xmlns:a=\"{DrawingNs}\" name=\"Office Theme\"><a:themeElements>"
            + "<a:clrScheme name=\"Office\"><a:dk1><a:sysClr val=\"windowText\" lastClr=\"000000\"/></a:dk1><a:lt1><a:sysClr val=\"window\" lastClr=\"FFFFFF\"/></a:lt1>"
            + Colour("dk2", "44546A") + Colour("lt2", "E7E6E6") + Colour("accent1", "4472C4") + Colour("accent2", "ED7D31") + Colour("accent3", "A5A5A5")
            + Colour("accent4", "FFC000") + Colour("accent5", "5B9BD5") + Colour("accent6", "70AD47") + Colour("hlink", "0563C1") + Colour("folHlink", "954F72") + "</a:clrScheme>"
            + "<a:fontScheme name=\"Office\"><a:majorFont><a:latin typeface=\"Calibri Light\"/><a:ea typeface=\"\"/><a:cs typeface=\"\"/></a:majorFont>"
            + "<a:minorFont><a:latin typeface=\"Calibri\"/><a:ea typeface=\"\"/><a:cs typeface=\"\"/></a:minorFont></a:fontScheme>"
            + $"<a:fmtScheme name=\"Office\"><a:fillStyleLst>{Three(fill)}</a:fillStyleLst>"
            + $"<a:lnStyleLst>{Three($"<a:ln w=\"6350\">{fill}</a:ln>")}</a:lnStyleLst>"
            + $"<a:effectStyleLst>{Three("<a:effectStyle><a:effectLst/></a:effectStyle>")}</a:effectStyleLst>"
            + $"<a:bgFillStyleLst>{Three(fill)}</a:bgFillStyleLst></a:fmtScheme></a:themeElements></a:theme>";
    }
}
