/*
 * Runs the document, table, image and data-quality tools end to end against a temporary workspace
 * folder. Each test sends JSON arguments through a ToolRegistry of typed adapters, using the
 * request and context that Run builds. It then inspects the output JSON, the error code or the
 * files left on disk. create-document writes files that check-document and read-table later read
 * back, so the order of calls inside each test matters. An in-memory artifact store receives
 * whatever view-image stores, so the stored bytes can be compared.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using AgentPlatform.Abstractions;
using AgentPlatform.Tools;
using AgentPlatform.Tools.Toolkit;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;

namespace AgentPlatform.Tests;

/// <summary>The document and table tools on a real temporary workspace, called the way the gateway calls them.</summary>
public sealed class DocumentToolTests : IDisposable
{
    /// <summary>
    /// Each test class instance gets its own new temporary folder as the workspace root. xUnit
    /// builds a new instance for each test, so no test sees files written by another.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("documents-").FullName;
    /// <summary>
    /// This store is handed to ViewImageTool at construction, so a test can fetch what the tool
    /// stored by the id in its result.
    /// </summary>
    private readonly Artifacts _artifacts = new();
    private readonly ToolRegistry _registry;

    public DocumentToolTests()
    {
        var time = TimeProvider.System;
        // Each of the five tools is wrapped in a TypedToolAdapter with AgentObservation trust and
        // the system clock. Run looks the tools up by their registered names.
        _registry = new ToolRegistry([
            new TypedToolAdapter<CreateDocumentRequest, ToolOutputMap>(new CreateDocumentTool(_root), TrustLevel.AgentObservation, time),
            new TypedToolAdapter<CheckDocumentRequest, CheckDocumentResult>(new CheckDocumentTool(_root), TrustLevel.AgentObservation, time),
            new TypedToolAdapter<ReadTableRequest, ReadTableResult>(new ReadTableTool(_root), TrustLevel.AgentObservation, time),
            new TypedToolAdapter<ViewImageRequest, ViewImageResult>(new ViewImageTool(_root, _artifacts), TrustLevel.AgentObservation, time),
            new TypedToolAdapter<CheckDataQualityRequest, ToolOutputMap>(new CheckDataQualityTool(_root), TrustLevel.AgentObservation, time),
        ]);
    }

    /// <summary>
    /// xUnit calls Dispose after each test, and the recursive delete removes every file and folder
    /// the tools created under the root.
    /// </summary>
    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public async Task Documents_are_created_in_every_format_and_read_back_by_check_document()
    {
        // There is one source, with the id "ledger". The blocks cite it both as a plain string and
        // as a one-element array, and its title must appear in every written document except the
        // csv.
        const string sources = """[{"id": "ledger", "title": "Sales ledger 2024", "url": "https://example.com/ledger"}]""";
        const string blocks = """
            [
              {"type": "heading", "text": "Summary"},
              {"type": "paragraph", "text": "Revenue grew by 12 percent\nin Müller's region, to €5 million.", "source": "ledger"},
              {"type": "bullets", "items": ["North held steady", "South doubled"]},
              {"type": "table", "rows": [["Region", "Revenue"], ["North", 120.5], ["South", 80]], "source": ["ledger"]},
              {"type": "heading", "text": "Outlook", "level": 2},
              {"type": "paragraph", "text": "Growth should continue next quarter."}
            ]
            """;
        // The same title, blocks and sources go to every format. The files written here stay in
        // place, because the error checks after the loop rely on reports/q3.md already existing.
        foreach (var format in new[] { "docx", "xlsx", "pptx", "pdf", "md", "csv", "txt" })
        {
            var path = $"reports/q3.{format}";
            // The $$ raw string makes single braces literal JSON, while {{...}} interpolates the
            // path, blocks and sources.
            var created = await Run("create-document", $$"""{"path": "{{path}}", "title": "Quarterly Report", "blocks": {{blocks}}, "sources": {{sources}}}""");
            Assert.True(created.Succeeded, $"{format}: {created.ErrorMessage}");
            Assert.Equal(format, Field(created, "format"));
            var bytes = await File.ReadAllBytesAsync(Path.Combine(_root, path));
            // The reported sha256 must be the lowercase hex SHA-256 of the bytes actually on disk.
            Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(bytes)), Field(created, "sha256"));
            // Only the csv drops anything: it keeps the first table alone.
            Assert.Equal(format == "csv" ? 1 : 0, created.Output!.Value.GetProperty("warnings").GetArrayLength());
            // Only docx, xlsx and pptx are validated; the other formats pass through without a
            // check.
            AssertValidOpenXml(Path.Combine(_root, path), format);

            // The csv keeps only table cells, so its phrases come from the table. Every other
            // format must hold the title, the paragraph with its line break read as a single
            // space, the euro amount, a bullet, a table number, the source title and the citation
            // marker [1].
            string[] phrases = format == "csv"
                ? ["Region", "South", "120.5"]
                : ["Quarterly Report", "Revenue grew by 12 percent in Müller's region", "€5 million", "South doubled", "120.5", "Sales ledger 2024", "[1]"];
            var check = await Run("check-document", JsonSerializer.Serialize(new { path, mustContain = phrases, mustNotContain = new[] { "confidential" }, minWords = 5 }));
            Assert.True(check.Succeeded, $"{format}: {check.ErrorMessage}");
            Assert.True(check.Output!.Value.GetProperty("passed").GetBoolean(), $"{format}: {check.Output}");
            // There is one check per phrase, plus one for the single mustNotContain entry and one
            // for minWords. That gives 7 + 2 = 9 checks for most formats and 3 + 2 = 5 for csv.
            Assert.Equal(phrases.Length + 2, check.Output.Value.GetProperty("checks").GetArrayLength());

            // Both conditions are chosen to fail: the phrase is never written, and every format
            // holds more than three words. So each of the two checks must report passed false.
            var failing = await Run("check-document", JsonSerializer.Serialize(new { path, mustContain = new[] { "Quarterly Loss" }, maxWords = 3 }));
            Assert.False(failing.Output!.Value.GetProperty("passed").GetBoolean());
            Assert.All(failing.Output.Value.GetProperty("checks").EnumerateArray(), c => Assert.False(c.GetProperty("passed").GetBoolean()));
            // The word count is still reported on failure, and it is what made maxWords fail.
            Assert.True(failing.Output.Value.GetProperty("words").GetInt32() > 3);
        }

        // The PDF standard font covers Latin-1: other scripts are replaced, and the agent is told.
        var cjk = await Run("create-document", """{"path": "cjk.pdf", "blocks": [{"type": "paragraph", "text": "Tokyo 東京"}]}""");
        // The warning quotes the replacement character '?' used for text outside Latin-1.
        Assert.Contains("'?'", cjk.Output!.Value.GetProperty("warnings")[0].GetString());

        // reports/q3.md was written inside the loop, so a second create at that path is refused
        // rather than overwriting it.
        Assert.Equal("create-document.exists", (await Run("create-document", """{"path": "reports/q3.md", "blocks": [{"type": "paragraph", "text": "again"}]}""")).ErrorCode);
        // A path under the .staging folder is refused even though nothing exists there yet.
        Assert.Equal("create-document.protected", (await Run("create-document", """{"path": ".staging/x.md", "blocks": [{"type": "paragraph", "text": "x"}]}""")).ErrorCode);
        Assert.Equal("create-document.unsupported", (await Run("create-document", """{"path": "x.rtf", "blocks": [{"type": "paragraph", "text": "x"}]}""")).ErrorCode);
        // quote is not a block type. The message counts blocks from 1, so the first block is
        // reported as block 1.
        var invalid = await Run("create-document", """{"path": "x.md", "blocks": [{"type": "quote", "text": "x"}]}""");
        Assert.Equal("create-document.invalid_blocks", invalid.ErrorCode);
        Assert.Contains("block 1", invalid.ErrorMessage);
        // A source id that the sources list never declares also makes the blocks invalid.
        Assert.Equal("create-document.invalid_blocks", (await Run("create-document", """{"path": "x.md", "blocks": [{"type": "paragraph", "text": "x", "source": "nowhere"}]}""")).ErrorCode);
        // None of the refused x.md calls left a file behind.
        Assert.False(File.Exists(Path.Combine(_root, "x.md")));

        // missing.docx has a supported extension, so the missing file is what gets reported.
        Assert.Equal("check-document.not_found", (await Run("check-document", """{"path": "missing.docx"}""")).ErrorCode);
        // reports/q3.rtf does not exist, yet the code is unsupported rather than not_found. This
        // shows the extension is judged before existence.
        Assert.Equal("check-document.unsupported", (await Run("check-document", """{"path": "reports/q3.rtf"}""")).ErrorCode);
        // The .trash file really exists, so the protected code below comes from the folder rule
        // and not from a missing file.
        Directory.CreateDirectory(Path.Combine(_root, ".trash"));
        await File.WriteAllTextAsync(Path.Combine(_root, ".trash", "old.txt"), "deleted words");
        Assert.Equal("check-document.protected", (await Run("check-document", """{"path": ".trash/old.txt"}""")).ErrorCode);
        // Path escapes use the one file.path_escape code across tools rather than a tool-prefixed
        // code.
        Assert.Equal("file.path_escape", (await Run("check-document", """{"path": "../elsewhere.txt"}""")).ErrorCode);
    }

    [Fact]
    public async Task Tables_written_by_create_document_are_read_back_by_read_table()
    {
        const string table = """[{"type": "heading", "text": "Sales"}, {"type": "table", "rows": [["Region", "Revenue", "Active"], ["North", 120.5, true], ["South", 80, false], ["East", 95, true]]}]""";
        // The same heading and table go to a csv file and an xlsx file.
        Assert.True((await Run("create-document", $$"""{"path": "data/sales.csv", "blocks": {{table}}}""")).Succeeded);
        Assert.True((await Run("create-document", $$"""{"path": "data/sales.xlsx", "blocks": {{table}}}""")).Succeeded);

        var csv = await Run("read-table", """{"path": "data/sales.csv"}""");
        Assert.True(csv.Succeeded, csv.ErrorMessage);
        Assert.Equal("""["Region","Revenue","Active"]""", csv.Output!.Value.GetProperty("columns").GetRawText());
        // CSV cells come back as strings only: numbers keep their written form, and booleans
        // become lower-case text.
        Assert.Equal("""[["North","120.5","true"],["South","80","false"],["East","95","true"]]""", csv.Output.Value.GetProperty("rows").GetRawText());
        Assert.False(csv.Output.Value.GetProperty("truncated").GetBoolean());

        // The sheet is named after the heading above the table, and cells keep their types.
        var xlsx = await Run("read-table", """{"path": "data/sales.xlsx"}""");
        Assert.True(xlsx.Succeeded, xlsx.ErrorMessage);
        Assert.Equal("Sales", Field(xlsx, "sheet"));
        Assert.Equal("""["Sales"]""", xlsx.Output!.Value.GetProperty("sheets").GetRawText());
        // The xlsx read keeps numbers and booleans as JSON numbers and booleans, and the header
        // row becomes the columns rather than a data row.
        Assert.Equal("""[["North",120.5,true],["South",80,false],["East",95,true]]""", xlsx.Output.Value.GetProperty("rows").GetRawText());

        // The sheet name is matched regardless of case. offset 1 skips North and limit 1 keeps
        // only South; East remains after the window, so truncated is true.
        var window = await Run("read-table", """{"path": "data/sales.xlsx", "sheet": "sales", "offset": 1, "limit": 1}""");
        Assert.Equal("""[["South",80,false]]""", window.Output!.Value.GetProperty("rows").GetRawText());
        Assert.True(window.Output.Value.GetProperty("truncated").GetBoolean());

        // The first id is 2^53 + 1, which a double cannot hold exactly, so the expected rows show
        // it survives unchanged. The two records also have different keys.
        await File.WriteAllTextAsync(Path.Combine(_root, "data", "people.json"), """{"data": [{"id": 9007199254740993, "name": "Ann"}, {"id": 2, "city": "Oslo"}]}""");
        var json = await Run("read-table", """{"path": "data/people.json"}""");
        // Columns are the union of the records' keys in first-seen order, and a key that a record
        // lacks becomes null.
        Assert.Equal("""["id","name","city"]""", json.Output!.Value.GetProperty("columns").GetRawText());
        Assert.Equal("""[[9007199254740993,"Ann",null],[2,null,"Oslo"]]""", json.Output.Value.GetProperty("rows").GetRawText());

        Assert.Equal("file.path_escape", (await Run("read-table", """{"path": "../outside.csv"}""")).ErrorCode);
        // The named sheet must exist in the workbook, and Costs does not.
        Assert.Equal("read-table.unknown_sheet", (await Run("read-table", """{"path": "data/sales.xlsx", "sheet": "Costs"}""")).ErrorCode);
        Assert.Equal("read-table.not_found", (await Run("read-table", """{"path": "data/none.csv"}""")).ErrorCode);
        // data/sales.docx was never written, so the unsupported code shows the extension is
        // checked before existence.
        Assert.Equal("read-table.unsupported", (await Run("read-table", """{"path": "data/sales.docx"}""")).ErrorCode);
        // A limit of 0 is refused as an invalid window instead of returning no rows.
        Assert.Equal("read-table.invalid_window", (await Run("read-table", """{"path": "data/sales.csv", "limit": 0}""")).ErrorCode);
    }

    [Fact]
    public async Task Check_data_quality_reports_a_repeated_key_and_a_blank_cell()
    {
        // The file has a header and three data rows. The second row leaves age blank, and the
        // third repeats id 2.
        await File.WriteAllTextAsync(Path.Combine(_root, "people.csv"), "id,name,age\n1,Ann,34\n2,Bob,\n2,Cy,41\n");

        var result = await Run("check-data-quality", """{"path": "people.csv", "keyColumn": "id"}""");

        Assert.True(result.Succeeded, result.ErrorMessage);
        var report = result.Output!.Value;
        // The header line is not counted, so three rows are reported.
        Assert.Equal(3, report.GetProperty("rows").GetInt32());
        Assert.False(report.GetProperty("truncated").GetBoolean());
        // age is typed as a number despite the blank cell. Its minimum is 34, because the blank is
        // not counted as a value.
        var age = report.GetProperty("columns").EnumerateArray().Single(c => c.GetProperty("name").GetString() == "age");
        Assert.Equal("number", age.GetProperty("type").GetString());
        Assert.Equal(1, age.GetProperty("missing").GetInt32());
        Assert.Equal(34, age.GetProperty("min").GetInt32());
        Assert.Equal("""["2"]""", report.GetProperty("duplicateKeys").GetProperty("examples").GetRawText());
        // Issues are plain sentences, with the blank-cell issue ahead of the repeated-key one.
        Assert.Equal(
            ["1 of 3 rows has no age", "id should be unique but 1 value repeats: 2"],
            report.GetProperty("issues").EnumerateArray().Select(i => i.GetString()));

        // A path and an entity given together are refused with one_source.
        Assert.Equal("check-data-quality.one_source", (await Run("check-data-quality", """{"path": "people.csv", "entity": "people"}""")).ErrorCode);
        // An entity alone yields no_records here, since nothing in this test supplies records for
        // it.
        Assert.Equal("check-data-quality.no_records", (await Run("check-data-quality", """{"entity": "people"}""")).ErrorCode);
        // keyColumn must name a column in the header, and email is not one.
        Assert.Equal("check-data-quality.unknown_column", (await Run("check-data-quality", """{"path": "people.csv", "keyColumn": "email"}""")).ErrorCode);
        Assert.True(_registry.TryGet("check-data-quality", out var tool));
        Assert.Equal("workspace/*", tool.Definition.ResourceScopePattern);
    }

    [Fact]
    public async Task View_image_stores_the_image_as_an_artifact_with_its_size()
    {
        // This is a real 3 by 2 PNG, so the reported size has to come from the file itself.
        var png = Png(3, 2);
        Directory.CreateDirectory(Path.Combine(_root, "shots"));
        await File.WriteAllBytesAsync(Path.Combine(_root, "shots", "screen.png"), png);

        var result = await Run("view-image", """{"path": "shots/screen.png"}""");

        Assert.True(result.Succeeded, result.ErrorMessage);
        Assert.Equal(3, result.Output!.Value.GetProperty("width").GetInt32());
        Assert.Equal(2, result.Output.Value.GetProperty("height").GetInt32());
        // The artifact reference travels on the result itself, not inside the output JSON. The
        // output carries only its id, as artifactId.
        Assert.False(result.Output.Value.TryGetProperty("outputArtifact", out _));
        var artifact = Assert.IsType<ArtifactReference>(result.OutputArtifact);
        Assert.Equal("image/png", artifact.MediaType);
        Assert.Equal(artifact.Id.Value.ToString(), Field(result, "artifactId"));
        // The store holds the file's bytes unchanged.
        Assert.Equal(png, (await _artifacts.GetAsync(artifact.Id, default))!.Value.ToArray());

        // The header readers for the other formats, on the bytes that carry each size.
        Assert.Equal((1, 1), ImageFormats.Size(Convert.FromBase64String("R0lGODlhAQABAIAAAAAAAP///yH5BAEAAAAALAAAAAABAAEAAAIBRAA7")));
        byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xE0, 0x00, 0x04, 0x00, 0x00, 0xFF, 0xC0, 0x00, 0x11, 0x08, 0x00, 0x20, 0x00, 0x40, 0x03];
        Assert.Equal((64, 32), ImageFormats.Size(jpeg));
        byte[] webp = [.. "RIFF\0\0\0\0WEBPVP8X"u8, 0x0A, 0, 0, 0, 0, 0, 0, 0, 0x7F, 0x02, 0x00, 0xDF, 0x01, 0x00];
        Assert.Equal((640, 480), ImageFormats.Size(webp));
        byte[] bmp = [.. "BM"u8, .. new byte[12], 40, 0, 0, 0, 16, 0, 0, 0, 0xF8, 0xFF, 0xFF, 0xFF];
        Assert.Equal((16, 8), ImageFormats.Size(bmp));
        // Bytes that match no known header give null rather than a size.
        Assert.Null(ImageFormats.Size("not an image"u8.ToArray()));

        await File.WriteAllTextAsync(Path.Combine(_root, "shots", "fake.png"), "not an image");
        // The .png extension is accepted, but the content is not an image, so the file is reported
        // unreadable.
        Assert.Equal("view-image.unreadable", (await Run("view-image", """{"path": "shots/fake.png"}""")).ErrorCode);
        // ImageFormats reads BMP headers, yet view-image refuses a .bmp path. The file does not
        // exist, so this also shows the extension is checked before existence.
        Assert.Equal("view-image.unsupported", (await Run("view-image", """{"path": "shots/screen.bmp"}""")).ErrorCode);
        Assert.Equal("view-image.not_found", (await Run("view-image", """{"path": "shots/none.png"}""")).ErrorCode);
        Assert.Equal("file.path_escape", (await Run("view-image", """{"path": "../screen.png"}""")).ErrorCode);
    }

    /// <summary>
    /// Looks up the tool, parses the arguments and resolves the resource. It then executes with a
    /// fresh proposal id and a context built for that one tool.
    /// </summary>
    private async Task<ToolExecutionResult> Run(string tool, string arguments)
    {
        Assert.True(_registry.TryGet(tool, out var executable), tool);
        var id = ProposalId.New();
        var json = JsonSerializer.Deserialize<JsonElement>(arguments);
        // When the tool resolves no resource from the arguments, the request falls back to
        // workspace.
        var request = new ToolRequest(id, tool, json, executable.ResolveResource(json) ?? "workspace");
        return await executable.ExecuteAsync(request, Context(tool, id), default);
    }

    /// <summary>
    /// JsonElement.ToString gives a string's value without quotes and the raw JSON text for other
    /// kinds. So numeric fields compare as their written form.
    /// </summary>
    private static string Field(ToolExecutionResult result, string name) => result.Output!.Value.GetProperty(name).ToString();

    private static ToolContext Context(string tool, ProposalId proposal)
    {
        var agent = AgentId.New();
        var now = DateTimeOffset.UtcNow;
        var task = new AgentTask(TaskId.New(), agent, AgentGoal.Simple("write the quarterly report"), null, now);
        var charter = new AgentCharter(agent, new AgentRole("writer"), "reports", new HashSet<string>(), new HashSet<string> { tool },
            new HashSet<string>(), [], ResourceBudget.Default, RiskPolicy.Conservative,
            new MemoryScope(MemoryScopeKind.None, MemoryScopeKind.None, new HashSet<MemoryKind>()), new WorkspaceScope(AccessScope.Private));
        var capability = new CapabilityToken(CapabilityTokenId.New(), agent, task.Id, tool, "workspace/*", ToolOperation.Write, now, now.AddMinutes(5), 10, 0);
        return new ToolContext(task, charter, capability, proposal, now);
    }

    /// <summary>The Office files are checked against the Open XML schemas, as Office would read them.</summary>
    private static void AssertValidOpenXml(string path, string format)
    {
        using OpenXmlPackage? package = format switch
        {
            "docx" => WordprocessingDocument.Open(path, false),
            "xlsx" => SpreadsheetDocument.Open(path, false),
            "pptx" => PresentationDocument.Open(path, false),
            _ => null,
        };
        // Markdown, csv, txt and pdf yield no package and are not validated.
        if (package is not null)
        {
            // Each error is reduced to its XPath and description, so a failing assertion shows
            // where the document breaks the schema.
            var errors = new OpenXmlValidator(FileFormatVersions.Office2019).Validate(package).Select(e => $"{e.Path?.XPath}: {e.Description}");
            Assert.Empty(errors);
        }
    }

    /// <summary>A real, decodable PNG of the given size: grey pixels, stored uncompressed-filter rows.</summary>
    private static byte[] Png(int width, int height)
    {
        using var file = new MemoryStream();
        // This is the fixed eight-byte PNG signature.
        file.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        // Writes one chunk: the big-endian data length, then the four-letter type followed by the
        // data. Last comes a CRC-32 over the type and data only, as PNG requires.
        void Chunk(string type, byte[] data)
        {
            var body = new byte[4 + data.Length];
            System.Text.Encoding.ASCII.GetBytes(type).CopyTo(body, 0);
            data.CopyTo(body, 4);
            file.Write(BigEndian((uint)data.Length));
            file.Write(body);
            file.Write(BigEndian(Crc32(body)));
        }

        // IHDR holds the width and height, then bit depth 8 and colour type 0 (greyscale).
        // Compression, filter and interlace are all zero.
        Chunk("IHDR", [.. BigEndian((uint)width), .. BigEndian((uint)height), 8, 0, 0, 0, 0]);
        var pixels = new MemoryStream();
        // leaveOpen keeps pixels usable after the zlib stream is disposed. Disposing is also what
        // flushes the final compressed block before IDAT is written.
        using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal, leaveOpen: true))
        {
            for (var y = 0; y < height; y++)
            {
                // Each scanline starts with filter byte 0 (none), followed by one grey 0x80 byte
                // per pixel. A 3 by 2 image therefore gives two rows of four bytes.
                zlib.Write([0, .. Enumerable.Repeat((byte)0x80, width)]);
            }
        }

        Chunk("IDAT", pixels.ToArray());
        Chunk("IEND", []);
        return file.ToArray();
    }

    /// <summary>
    /// The most significant byte comes first, as PNG stores lengths, sizes and CRCs; 300 gives 00
    /// 00 01 2C.
    /// </summary>
    private static byte[] BigEndian(uint value) => [(byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value];

    /// <summary>
    /// A bitwise CRC-32 with the reflected polynomial that PNG uses. It starts with all bits set
    /// and shifts out eight bits per byte, XORing the polynomial whenever the dropped bit is 1. The
    /// result is complemented at the end.
    /// </summary>
    private static uint Crc32(byte[] data)
    {
        var crc = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++)
            {
                crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
        }

        return ~crc;
    }

    private sealed class Artifacts : IArtifactStore
    {
        private readonly Dictionary<ArtifactId, byte[]> _blobs = [];

        /// <summary>
        /// Every put gets a fresh id, so storing the same bytes twice yields two entries. The hash
        /// is the lowercase hex SHA-256 of the content.
        /// </summary>
        public Task<ArtifactReference> PutAsync(ReadOnlyMemory<byte> content, string mediaType, string? description, CancellationToken ct)
        {
            var reference = new ArtifactReference(ArtifactId.New(), Convert.ToHexStringLower(SHA256.HashData(content.Span)), mediaType, content.Length, description);
            // ToArray copies the content, so later changes to the caller's buffer do not reach the
            // stored blob.
            _blobs[reference.Id] = content.ToArray();
            return Task.FromResult(reference);
        }

        /// <summary>
        /// An unknown id yields null rather than an exception.
        /// </summary>
        public Task<ReadOnlyMemory<byte>?> GetAsync(ArtifactId id, CancellationToken ct) =>
            Task.FromResult<ReadOnlyMemory<byte>?>(_blobs.TryGetValue(id, out var bytes) ? bytes : null);
    }
}
