using AgentPlatform.Abstractions;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>
/// The cues of a transcript within the asked window: each has start and end seconds (null in a
/// plain-text transcript) and text. Truncated says the text limit cut the list short.
/// </summary>
public sealed record ReadTranscriptResult(string Path, string Format, int TotalCues, IReadOnlyList<Dictionary<string, object?>> Cues, bool Truncated);

/// <summary>
/// <c>read-transcript</c> — reads a .srt, .vtt or .txt transcript in the workspace, optionally only
/// the cues that overlap the From–To window (seconds).
/// </summary>
public sealed class ReadTranscriptTool : ToolkitTool<ReadTranscriptRequest, ReadTranscriptResult>
{
    private const string Name = "read-transcript";
    private const long MaxFileBytes = 20_000_000;
    private readonly string _root;

    public ReadTranscriptTool(string root)
        : base(Define(Name, "read a .srt, .vtt or .txt transcript, optionally only the cues between from and to seconds",
            ToolOperation.Read, SideEffectKind.None, RiskTier.ReadOnly, "workspace/*", 30, 60, true))
        => _root = root;

    public override string ResolveResource(ReadTranscriptRequest request) => WorkspaceResource(request.Path);

    public override async Task<ReadTranscriptResult> ExecuteAsync(ReadTranscriptRequest request, ToolContext context, CancellationToken cancellationToken)
    {
        if (request.From is { } from && (!double.IsFinite(from) || from < 0)
            || request.To is { } to && (!double.IsFinite(to) || to < 0)
            || request.From > request.To)
        {
            throw new ToolExecutionException($"{Name}.invalid_window", "from and to are seconds, 0 or more, with from not after to");
        }

        var extension = Path.GetExtension(request.Path).ToLowerInvariant();
        if (!MediaFiles.TranscriptExtensions.Contains(extension))
        {
            throw new ToolExecutionException($"{Name}.unsupported", "a transcript must be a .srt, .vtt or .txt file");
        }

        var path = MediaToolFiles.Existing(Name, _root, request.Path);
        if (new FileInfo(path).Length > MaxFileBytes)
        {
            throw new ToolExecutionException($"{Name}.too_large", $"'{request.Path}' is larger than {MaxFileBytes / 1_000_000} MB");
        }

        var all = MediaFiles.ParseTranscript(await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false), extension);
        var cues = new List<Dictionary<string, object?>>();
        var budget = MediaFiles.MaxTranscriptChars;
        var truncated = false;
        foreach (var cue in all.Where(c => Overlaps(c, request.From, request.To)))
        {
            var text = (string)cue["text"]!;
            if (text.Length > budget)
            {
                // A cue is cut only when it is the first (a plain-text transcript is one cue).
                if (cues.Count == 0)
                {
                    cues.Add(new Dictionary<string, object?>(cue) { ["text"] = text[..budget] });
                }

                truncated = true;
                break;
            }

            budget -= text.Length;
            cues.Add(cue);
        }

        return new ReadTranscriptResult(request.Path, extension[1..], all.Count, cues, truncated);
    }

    /// <summary>A cue without timing is always in; a timed one is when it overlaps the window.</summary>
    private static bool Overlaps(Dictionary<string, object?> cue, double? from, double? to) =>
        (from is null || cue["end"] is not double end || end >= from)
        && (to is null || cue["start"] is not double start || start <= to);
}
