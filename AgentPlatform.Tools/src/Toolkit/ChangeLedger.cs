using System.Text.Json.Nodes;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>
/// One proposed change: what it targeted, what it carried, what it resolved to, and where it
/// stood — from proposal, through the owner's decision, to the outcome.
/// </summary>
public sealed class ChangeRecord
{
    public required string Id { get; init; }

    /// <summary>The target that was planned, needed again to apply.</summary>
    public required string Target { get; init; }

    public required string Action { get; init; }

    public required JsonObject Arguments { get; init; }

    /// <summary>The digest of the target, action and arguments — resolution's identity.</summary>
    public required string Digest { get; init; }

    public required string Summary { get; init; }

    public JsonNode? Before { get; init; }

    public JsonNode? After { get; init; }

    public required List<string> Effects { get; init; }

    public string? Version { get; init; }

    /// <summary>The agent the change was proposed for.</summary>
    public required string Agent { get; init; }

    /// <summary>The task that was running when the change was proposed.</summary>
    public required string Task { get; init; }

    /// <summary>proposed, approved, denied, applying, applied, failed, unknown.</summary>
    public required string Status { get; set; }

    public required string CreatedAt { get; init; }

    public required string ExpiresAt { get; init; }

    public string? AppliedAt { get; set; }

    /// <summary>What the runtime reported as the applied change.</summary>
    public string? Reference { get; set; }

    public JsonNode? Output { get; set; }

    public string? Error { get; set; }

    /// <summary>
    /// Every node is deep-cloned so the written object never shares nodes with this record. A
    /// JsonNode can have only one parent, and later edits to the record must not reach a line
    /// already built.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["id"] = Id,
        ["target"] = Target,
        ["action"] = Action,
        ["arguments"] = Arguments.DeepClone(),
        ["digest"] = Digest,
        ["summary"] = Summary,
        ["before"] = Before?.DeepClone(),
        ["after"] = After?.DeepClone(),
        ["effects"] = new JsonArray(Effects.Select(e => (JsonNode?)e).ToArray()),
        ["version"] = Version,
        ["agent"] = Agent,
        ["task"] = Task,
        ["status"] = Status,
        ["createdAt"] = CreatedAt,
        ["expiresAt"] = ExpiresAt,
        ["appliedAt"] = AppliedAt,
        ["reference"] = Reference,
        ["output"] = Output?.DeepClone(),
        ["error"] = Error,
    };

    /// <summary>
    /// Arguments and effects fall back to empty when absent or not the expected shape. The required
    /// string fields are cast with a null-forgiving operator, so a line missing one of them yields
    /// null there.
    /// </summary>
    public static ChangeRecord FromJson(JsonObject raw) => new()
    {
        Id = (string)raw["id"]!,
        Target = (string)raw["target"]!,
        Action = (string)raw["action"]!,
        Arguments = raw["arguments"] is JsonObject arguments ? (JsonObject)arguments.DeepClone() : [],
        Digest = (string)raw["digest"]!,
        Summary = (string)raw["summary"]!,
        Before = raw["before"]?.DeepClone(),
        After = raw["after"]?.DeepClone(),
        Effects = raw["effects"] is JsonArray effects
            ? [.. effects.Select(e => (string)e!)]
            : [],
        Version = (string?)raw["version"],
        Agent = (string)raw["agent"]!,
        Task = (string)raw["task"]!,
        Status = (string)raw["status"]!,
        CreatedAt = (string)raw["createdAt"]!,
        ExpiresAt = (string)raw["expiresAt"]!,
        AppliedAt = (string?)raw["appliedAt"],
        Reference = (string?)raw["reference"],
        Output = raw["output"]?.DeepClone(),
        Error = (string?)raw["error"],
    };
}

/// <summary>
/// Changes and their lifecycle, append-only: every status change is a new line, the later line
/// wins.
/// </summary>
public sealed class ChangeLedger
{
    private readonly string? _path;
    private readonly Dictionary<string, ChangeRecord> _records = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    public ChangeLedger(string? path = null, Func<string>? idFactory = null)
    {
        _path = path;
        NewId = idFactory ?? (() => Guid.NewGuid().ToString("N"));

        if (path is not null && File.Exists(path))
        {
            // Each line is one full snapshot of a record. Replaying in file order leaves the last
            // line for each id in the dictionary, which is how the later line wins.
            foreach (var lineText in File.ReadAllLines(path))
            {
                // Blank or whitespace-only lines are skipped, so a trailing newline does not stop
                // the load.
                if (lineText.Trim().Length == 0)
                {
                    continue;
                }

                // A line that parses to something other than a JSON object is ignored. Malformed
                // JSON throws, which stops the constructor.
                if (JsonNode.Parse(lineText) is JsonObject raw)
                {
                    var record = ChangeRecord.FromJson(raw);
                    _records[record.Id] = record;
                }
            }

            // A change that was applying when the host stopped has an outcome nobody saw. Saying
            // so is the only honest option: guessing "failed" or "applied" could both be wrong.
            foreach (var stranded in _records.Values.Where(r => r.Status == "applying"))
            {
                // This change is made only in memory and is not appended. Each restart marks it
                // again until a later Put writes a line for the record.
                stranded.Status = "unknown";
                stranded.Error = "the host stopped while the change was being applied";
            }
        }
    }

    /// <summary>A fresh change identifier.</summary>
    public Func<string> NewId { get; }

    public ChangeRecord? Get(string id)
    {
        lock (_gate)
        {
            return _records.GetValueOrDefault(id);
        }
    }

    /// <summary>
    /// The record goes into memory first and then onto disk, both under the lock, so concurrent
    /// Puts cannot interleave their lines. If the append throws, memory already holds the new
    /// state.
    /// </summary>
    public void Put(ChangeRecord record)
    {
        lock (_gate)
        {
            _records[record.Id] = record;

            if (_path is not null)
            {
                // This creates the parent folder on every write, so a ledger path under a missing
                // directory works from the first Put.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
                // The record is written as a single compact line with an LF ending and no
                // byte-order mark, which keeps the file readable line by line by the constructor.
                File.AppendAllText(
                    _path,
                    record.ToJson().ToJsonString(ChangeJson.Compact) + "\n",
                    new System.Text.UTF8Encoding(false));
            }
        }
    }
}

/// <summary>
/// Shared vocabulary for change records: the compact serialisation and the timestamp form.
/// </summary>
internal static class ChangeJson
{
    /// <summary>How much of a value a preview or an outcome carries into the record and the terminal.</summary>
    public const int DetailChars = 800;

    /// <summary>
    /// Relaxed escaping leaves characters such as '&lt;', '+' and non-ASCII text unescaped, so the
    /// stored lines stay readable.
    /// </summary>
    public static readonly System.Text.Json.JsonSerializerOptions Compact = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Stamps have second precision in UTC with a literal Z. Sub-second parts are dropped, so two
    /// moments within the same second produce the same stamp.
    /// </summary>
    public static string Stamp(DateTimeOffset moment) =>
        moment.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// This accepts only the exact form Stamp writes. Any other layout throws a FormatException.
    /// </summary>
    public static DateTimeOffset Parse(string stamp) => DateTimeOffset.ParseExact(
        stamp,
        "yyyy-MM-dd'T'HH:mm:ss'Z'",
        System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.AssumeUniversal);

    /// <summary>
    /// A bounded rendering of a preview or an outcome. A string clips its content and a
    /// structured value clips its JSON.
    /// </summary>
    public static string Clip(JsonNode? value)
    {
        // A JSON string contributes its raw content without quotes. Anything else, including
        // numbers, is rendered as compact JSON, and a missing value becomes the text "null".
        var text = value is JsonValue leaf && leaf.TryGetValue<string>(out var s)
            ? s
            : value?.ToJsonString(Compact) ?? "null";
        // A text of 1000 characters keeps its first 800 and gains "...", giving 803 characters. A
        // text of exactly 800 characters is returned unchanged.
        return text.Length <= DetailChars ? text : text[..DetailChars] + "...";
    }

    /// <summary>
    /// A change by id, restricted to the agent whose context is asking. An id that belongs to a
    /// different agent is exactly as unknown as one that never existed: the answer must not
    /// confirm that an id is real when the record behind it belongs to somebody else. Without a
    /// context, the lookup is not restricted.
    /// </summary>
    public static ChangeRecord? Owned(ChangeLedger ledger, string changeId, AgentPlatform.Abstractions.ToolContext? context)
    {
        // The ownership check compares the stored agent string with the context's agent id
        // rendered by ToString, using ordinal equality.
        var candidate = ledger.Get(changeId);
        return candidate is not null
               && (context is null
                   || candidate.Agent == context.Charter.AgentId.ToString())
            ? candidate
            : null;
    }
}
