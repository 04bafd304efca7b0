/*
 * Describes an audio or video file in the workspace. The tool checks that the path is an existing
 * workspace file, runs ffprobe in the sandbox to get JSON about the format and streams, and turns
 * a failed run into a media-info error code. It then parses ffprobe's stdout and summarizes it
 * with MediaFiles.SummarizeProbe. It also adds the workspace-relative path of a transcript sidecar
 * when there is one.
 */
using System.ComponentModel;
using System.Text.Json;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Tools.Toolkit;

public sealed record MediaInfoRequest(
    [property: Description("Workspace path of an audio or video file.")] string Path);

/// <summary>
/// A media file's duration (seconds), container format, size and streams, and the workspace path of
/// its transcript sidecar (same name, .srt/.vtt/.txt) when there is one.
/// </summary>
public sealed record MediaInfoResult(
    string Path, double? Duration, string? Format, long? Size, IReadOnlyList<Dictionary<string, object?>> Streams, string? Transcript);

/// <summary><c>media-info</c> — what ffprobe says about an audio or video file in the workspace.</summary>
public sealed class MediaInfoTool : ToolkitTool<MediaInfoRequest, MediaInfoResult>
{
    /// <summary>
    /// Every error code this tool throws starts with this name, e.g. media-info.not_found.
    /// </summary>
    private const string Name = "media-info";
    private readonly string _root;
    private readonly ISandboxExecutor _executor;

    public MediaInfoTool(string root, ISandboxExecutor executor)
        : base(Define(Name, "duration, format, size and streams (codec, resolution, frame rate, sample rate, language) of an audio or video file, and its transcript file if any",
            ToolOperation.Read, SideEffectKind.ProcessExecution, RiskTier.ReadOnly, "workspace/*", 130, 30, true))
        => (_root, _executor) = (root, executor);

    public override string ResolveResource(MediaInfoRequest request) => WorkspaceResource(request.Path);

    public override async Task<MediaInfoResult> ExecuteAsync(MediaInfoRequest request, ToolContext context, CancellationToken cancellationToken)
    {
        // A path that leaves the workspace or is not a file fails here, before any process is
        // started.
        var path = MediaToolFiles.Existing(Name, _root, request.Path);
        // "file:" keeps ffprobe from reading a protocol into the name.
        var result = await _executor.ExecuteAsync(SandboxSpec.Create("ffprobe",
            ["-v", "error", "-print_format", "json", "-show_format", "-show_streams", "file:" + path], string.Empty, MediaFiles.Limits),
            cancellationToken).ConfigureAwait(false);
        // Only a run with exit code 0 gets past this check; a timeout, exit 127 or another
        // non-zero exit throws with the end of stderr.
        MediaToolFiles.Check(Name, "ffprobe", result, "unsupported", $"ffprobe cannot read '{request.Path}'");

        JsonDocument probe;
        try
        {
            probe = JsonDocument.Parse(result.StdOut);
        }
        catch (JsonException)
        {
            // A successful exit whose stdout is not JSON gets the same unsupported code as a
            // failed run.
            throw new ToolExecutionException($"{Name}.unsupported", $"ffprobe gave no readable description of '{request.Path}'");
        }

        using (probe)
        {
            var (duration, format, size, streams) = MediaFiles.SummarizeProbe(probe.RootElement);
            var sidecar = MediaFiles.Sidecar(path);
            // Transcript is null when MediaFiles.Sidecar finds no sidecar file.
            return new MediaInfoResult(request.Path, duration, format, size, streams,
                sidecar is null ? null : DocumentFiles.Relative(_root, sidecar));
        }
    }
}
