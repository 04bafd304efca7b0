/*
 * Renders a titled list of document blocks (headings, paragraphs, bullet lists, tables and a
 * reference list) as a PDF byte array. Pdf walks the blocks in order and feeds each one to a
 * PdfLayout instance. PdfLayout keeps a growing list of page content streams and a vertical
 * cursor, and breaks to a new page whenever the next line or table row would run into the footer
 * area. Build runs last: it stamps a page number on each page, then serialises the objects, the
 * cross-reference table and the trailer. Characters outside WinAnsi are counted while being
 * written, and that count becomes a warning.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using WinAnsiEncoding = UglyToad.PdfPig.Fonts.Encodings.WinAnsiEncoding;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>
/// The PDF writer: Helvetica in WinAnsi encoding (the Latin-1 letters plus € and typographic
/// punctuation), laid out by hand with wrapping, page breaks and page numbers. The PDF standard
/// fonts need nothing embedded; text they cannot show becomes '?' with a warning.
/// </summary>
internal static partial class OfficeDocuments
{
    /// <summary>
    /// Block types other than heading, paragraph and bullets fall to the default branch and are
    /// drawn as tables. The title, when given, is set at 20 pt bold before any block. Warnings are
    /// appended to the caller's list rather than thrown.
    /// </summary>
    private static byte[] Pdf(string? title, IReadOnlyList<DocumentBlock> blocks, IReadOnlyList<DocumentSource> cited, PageSize page, DateTimeOffset now, List<string> warnings)
    {
        var pdf = new PdfLayout(page);
        if (title is not null)
        {
            pdf.Paragraph(title, 20, bold: true, after: 12);
        }

        foreach (var block in blocks)
        {
            switch (block.Type)
            {
                case "heading":
                    // Level 1 headings are 16 pt and level 2 are 13.5 pt; any other level uses 12
                    // pt. A keep of 3 asks for room for three lines before the heading is placed.
                    pdf.Paragraph(block.Text, block.Level switch { 1 => 16, 2 => 13.5, _ => 12 }, bold: true, before: 8, after: 4, keep: 3);
                    break;
                case "paragraph":
                    pdf.Paragraph(block.Text + block.Marks, 11);
                    break;
                case "bullets":
                    for (var i = 0; i < block.Items.Count; i++)
                    {
                        // Citation marks are attached only to the last item, so they appear once
                        // after the whole list. The last item also gets 6 pt of space after it
                        // instead of 2, which separates the list from what follows.
                        pdf.Paragraph(block.Items[i] + (i == block.Items.Count - 1 ? block.Marks : string.Empty), 11, indent: 18, after: i == block.Items.Count - 1 ? 6 : 2, bullet: true);
                    }

                    break;
                default:
                    pdf.Table(block.Rows);
                    if (block.Cites.Count > 0)
                    {
                        pdf.Paragraph("Source:" + block.Marks, 9);
                    }

                    break;
            }
        }

        if (cited.Count > 0)
        {
            pdf.Paragraph("References", 16, bold: true, before: 8, after: 4, keep: 3);
            foreach (var source in cited)
            {
                pdf.Paragraph(source.Line, 10, after: 3);
            }
        }

        // Replaced is only incremented by text actually written to a page. Measuring during
        // wrapping does not count, so each unmappable character is reported once per time it is
        // drawn.
        if (pdf.Replaced > 0)
        {
            warnings.Add($"{pdf.Replaced} character(s) outside the PDF standard font (Latin-1 letters, € and common punctuation) were written as '?'; use .docx for other scripts");
        }

        return pdf.Build(title, now);
    }

    /// <summary>Lays text out top to bottom on pages of one size, in PDF points.</summary>
    private sealed class PdfLayout(PageSize page)
    {
        private const double Margin = 56.7; // 2 cm
        private const double Footer = 28; // room kept at the bottom for the page number

        /// <summary>WinAnsi codes 0x80-0x9F, by position; '\0' marks the codes it leaves unused.</summary>
        private const string High = "€\0‚ƒ„…†‡ˆ‰Š‹Œ\0Ž\0\0‘’“”•–—˜™š›œ\0žŸ";

        /// <summary>
        /// These are 256-entry tables indexed by WinAnsi byte code, holding glyph widths in
        /// thousandths of the font size, so Measure can sum widths per byte.
        /// </summary>
        private static readonly double[] Regular = Widths(Standard14Font.Helvetica);
        private static readonly double[] Bold = Widths(Standard14Font.HelveticaBold);

        /// <summary>
        /// Each page's content stream text is built up here. _page is the builder currently drawn
        /// into, and _y is the baseline cursor in PDF points, measured upward from the bottom edge.
        /// </summary>
        private readonly List<StringBuilder> _pages = [];
        private StringBuilder _page = null!;
        private double _y;

        /// <summary>How many characters had no WinAnsi code and were written as '?'.</summary>
        public int Replaced { get; private set; }

        private double Right => page.Width - Margin;

        private double Bottom => Margin + Footer;

        public void Paragraph(string text, double size, bool bold = false, double before = 0, double after = 6, double indent = 0, bool bullet = false, int keep = 1)
        {
            // Line spacing is 1.3 times the font size, so an 11 pt paragraph advances 14.3 pt per
            // line.
            var lead = size * 1.3;
            // Explicit newlines split the text into lines first, and each piece is then
            // word-wrapped to the width between the margins minus the indent.
            var lines = text.Split('\n').SelectMany(line => Wrap(line, size, bold, Right - Margin - indent)).ToList();
            Start();
            // Space before a block is skipped when the cursor is still at the top of a page, so a
            // page never starts with an empty gap.
            if (_y < page.Height - Margin)
            {
                _y -= before;
            }

            // A heading keeps a few lines of room below it, so it never ends a page alone.
            Need(lead * Math.Min(keep, lines.Count + keep - 1));
            for (var i = 0; i < lines.Count; i++)
            {
                // Each line checks for room on its own, so a long paragraph can flow across
                // several pages.
                Need(lead);
                _y -= lead;
                if (i == 0 && bullet)
                {
                    // The bullet sits 10 pt left of the text column. With indent 18, the bullet is
                    // drawn at Margin + 8 and the text at Margin + 18.
                    Write(Margin + indent - 10, _y, "•", size, bold);
                }

                Write(Margin + indent, _y, lines[i], size, bold);
            }

            _y -= after;
        }

        /// <summary>
        /// A bordered table; column widths follow each column's longest text, cells wrap, and the
        /// header row repeats on every page the table runs onto.
        /// </summary>
        public void Table(IReadOnlyList<IReadOnlyList<object?>> rows)
        {
            const double size = 9;
            const double pad = 3;
            const double lead = size * 1.25;
            Start();
            var width = Right - Margin;
            // Each column's natural width is its widest cell measured in bold 9 pt plus padding on
            // both sides, with a floor of 24 pt. The column count is taken from the first row.
            var natural = Enumerable.Range(0, rows[0].Count)
                .Select(c => Math.Max(24, rows.Max(row => Measure(CellText(row[c]), size, true)) + (2 * pad)))
                .ToList();
            var total = natural.Sum();
            // Natural widths are scaled proportionally to fill the text width exactly. For
            // example, natural widths of 100 and 300 on a 480 pt text width become columns of 120
            // and 360.
            var columns = natural.Select(w => w * width / total).ToList();
            var header = Lines(rows[0]);
            _y -= 4;
            for (var r = 0; r < rows.Count; r++)
            {
                var cells = r == 0 ? header : Lines(rows[r]);
                var height = (cells.Max(c => c.Count) * lead) + (2 * pad);
                // A row moves to a new page only if it would cross the footer and the cursor is
                // not already near the top. A row taller than a whole page is therefore drawn
                // rather than breaking pages forever.
                if (_y - height < Bottom && _y < page.Height - Margin - 4)
                {
                    NewPage();
                    // When a continuation page starts in the middle of the table, the header row
                    // is drawn again before the row that did not fit.
                    if (r > 0)
                    {
                        Row(header, true);
                    }
                }

                Row(cells, r == 0);
            }

            _y -= 10;

            // The header row is recognised by reference equality with rows[0], and it is wrapped
            // using bold widths to match how it is drawn.
            List<List<string>> Lines(IReadOnlyList<object?> row) =>
                row.Select((v, c) => CellText(v).Split('\n').SelectMany(l => Wrap(l, size, row == rows[0], columns[c] - (2 * pad))).ToList()).ToList();

            void Row(List<List<string>> cells, bool bold)
            {
                var height = (cells.Max(c => c.Count) * lead) + (2 * pad);
                var x = Margin;
                for (var c = 0; c < cells.Count; c++)
                {
                    // A PDF re operator takes the lower-left corner plus width and height. Because
                    // y grows upward, the box starts at _y - height.
                    var box = $"{Number(x)} {Number(_y - height)} {Number(columns[c])} {Number(height)} re";
                    // Header cells are first filled light grey (0.91 g) and the fill colour is
                    // reset to black. Every cell then gets a 0.5 pt mid-grey border stroke, after
                    // which the stroke colour is reset.
                    _page.Append(bold ? $"0.91 g {box} f 0 g\n" : string.Empty).Append($"0.5 w 0.6 G {box} S 0 G\n");
                    for (var l = 0; l < cells[c].Count; l++)
                    {
                        // Each wrapped line's baseline sits one lead below the previous one inside
                        // the top padding. It is lifted by 2 pt so descenders stay inside the box.
                        Write(x + pad, _y - pad - ((l + 1) * lead) + 2, cells[c][l], size, bold);
                    }

                    x += columns[c];
                }

                _y -= height;
            }
        }

        /// <summary>The file: catalog, page tree, the two fonts, document info, then each page and its compressed content.</summary>
        public byte[] Build(string? title, DateTimeOffset now)
        {
            // Start guarantees at least one page, so an empty document still produces a valid
            // one-page file.
            Start();
            var objects = new List<string>
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                $"<< /Type /Pages /Kids [{string.Join(' ', _pages.Select((_, i) => $"{6 + (2 * i)} 0 R"))}] /Count {_pages.Count} >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>",
                $"<< {(title is null ? string.Empty : $"/Title <FEFF{Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(title))}> ")}"
                    + $"/Producer (AgentPlatform create-document) /CreationDate (D:{now.UtcDateTime.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)}Z) >>",
            };
            var streams = new Dictionary<int, byte[]>();
            for (var i = 0; i < _pages.Count; i++)
            {
                // Pointing _page at each stored page lets Write append the centred "n / total"
                // footer to that page. It is drawn at 9 pt, 8 pt below the bottom margin.
                var number = $"{i + 1} / {_pages.Count}";
                _page = _pages[i];
                Write((page.Width - Measure(number, 9, false)) / 2, Margin - 8, number, 9, false);
                objects.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {Number(page.Width)} {Number(page.Height)}] "
                    + $"/Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents {7 + (2 * i)} 0 R >>");
                // The key is the zero-based index of the placeholder added next, which is object
                // number index + 1. On the first page that is index 6, which is object 7, matching
                // the page's /Contents reference.
                streams[objects.Count] = Deflate(Encoding.ASCII.GetBytes(_pages[i].ToString()));
                objects.Add(string.Empty);
            }

            using var file = new MemoryStream();
            void Put(string s) => file.Write(Encoding.ASCII.GetBytes(s));
            // The comment of four high bytes marks the file as binary for transfer tools.
            file.Write("%PDF-1.4\n%"u8);
            file.Write([0xE2, 0xE3, 0xCF, 0xD3, (byte)'\n']);
            // The byte offset of each object is recorded so the cross-reference table can point to
            // it.
            var offsets = new List<long>();
            for (var i = 0; i < objects.Count; i++)
            {
                offsets.Add(file.Position);
                Put($"{i + 1} 0 obj\n");
                if (streams.TryGetValue(i, out var data))
                {
                    Put($"<< /Length {data.Length} /Filter /FlateDecode >>\nstream\n");
                    file.Write(data);
                    Put("\nendstream");
                }
                else
                {
                    Put(objects[i]);
                }

                Put("\nendobj\n");
            }

            var xref = file.Position;
            // Each xref entry is exactly 20 bytes including the space and newline. Entry 0 is the
            // mandatory free-list head with generation 65535, and in-use entries give a ten-digit
            // zero-padded offset.
            Put($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
            foreach (var offset in offsets)
            {
                Put($"{offset:D10} 00000 n \n");
            }

            // startxref gives the byte position of the xref keyword. /Root and /Info point at
            // objects 1 and 5.
            Put($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R /Info 5 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return file.ToArray();
        }

        /// <summary>
        /// The first page is created lazily, so every public entry point can draw without caring
        /// whether a page exists yet.
        /// </summary>
        private void Start()
        {
            if (_pages.Count == 0)
            {
                NewPage();
            }
        }

        private void NewPage()
        {
            _page = new StringBuilder();
            _pages.Add(_page);
            _y = page.Height - Margin;
        }

        private void Need(double height)
        {
            // A break is skipped when the cursor is already at the page top, which keeps content
            // taller than a page from looping.
            if (_y - height < Bottom && _y < page.Height - Margin)
            {
                NewPage();
            }
        }

        private void Write(double x, double y, string text, double size, bool bold)
        {
            if (text.Length > 0)
            {
                // Text is emitted as a hex string, so parentheses and backslashes never need
                // escaping. Each call is its own BT/ET text object, so Td positions absolutely
                // from the page origin.
                _page.Append($"BT /{(bold ? "F2" : "F1")} {Number(size)} Tf {Number(x)} {Number(y)} Td <{Convert.ToHexString(Encode(text))}> Tj ET\n");
            }
        }

        /// <summary>Greedy word wrap; a word wider than the line is broken between characters.</summary>
        private List<string> Wrap(string text, double size, bool bold, double width)
        {
            var lines = new List<string>();
            var line = new StringBuilder();
            foreach (var word in text.Replace('\t', ' ').Split(' '))
            {
                var candidate = line.Length == 0 ? word : line + " " + word;
                if (Measure(candidate, size, bold) <= width)
                {
                    line.Clear().Append(candidate);
                    continue;
                }

                if (line.Length > 0)
                {
                    lines.Add(line.ToString());
                    line.Clear();
                }

                // The word did not fit on a line of its own either, so characters are added one by
                // one and a new line starts whenever the next character would overflow.
                foreach (var c in word)
                {
                    if (line.Length > 0 && Measure(line.ToString() + c, size, bold) > width)
                    {
                        lines.Add(line.ToString());
                        line.Clear();
                    }

                    line.Append(c);
                }
            }

            lines.Add(line.ToString());
            return lines;
        }

        private double Measure(string text, double size, bool bold)
        {
            var widths = bold ? Bold : Regular;
            // Widths are in thousandths of the font size; a glyph of width 556 at 11 pt measures
            // 6.116 pt. The count flag is false so that measuring does not inflate Replaced.
            return Encode(text, count: false).Sum(b => widths[b]) * size / 1000;
        }

        private byte[] Encode(string text, bool count = true)
        {
            var bytes = new byte[text.Length];
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                // Printable ASCII and U+00A0 to U+00FF share their WinAnsi codes. Other characters
                // are looked up by position in High, offset from 0x80. The check for '\0' keeps
                // the gap markers in High from matching, and control characters such as tabs end
                // up as '?'.
                var code = c is >= ' ' and <= '~' or >= '\u00A0' and <= '\u00FF' ? c
                    : c != '\0' && High.IndexOf(c) is >= 0 and var at ? 0x80 + at
                    : -1;
                if (code < 0 && count)
                {
                    Replaced++;
                }

                bytes[i] = (byte)(code < 0 ? '?' : code);
            }

            return bytes;
        }

        private static double[] Widths(Standard14Font font)
        {
            var metrics = Standard14.GetAdobeFontMetrics(font);
            // Codes below 32, or without a WinAnsi glyph name in the metrics, fall back to a width
            // of 556.
            return Enumerable.Range(0, 256).Select(code =>
                code >= 32 && WinAnsiEncoding.Instance.ContainsCode(code)
                && metrics.CharacterMetrics.TryGetValue(WinAnsiEncoding.Instance.GetName(code), out var glyph)
                    ? glyph.Width.X
                    : 556).ToArray();
        }

        private static byte[] Deflate(byte[] data)
        {
            using var output = new MemoryStream();
            // ZLibStream writes the zlib header and checksum that FlateDecode expects. The stream
            // is disposed before ToArray so all compressed data is flushed first.
            using (var zlib = new ZLibStream(output, CompressionLevel.Optimal))
            {
                zlib.Write(data);
            }

            return output.ToArray();
        }

        /// <summary>
        /// Numbers are written with at most two decimals and the invariant culture, so the decimal
        /// separator is always '.'.
        /// </summary>
        private static string Number(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    }
}
