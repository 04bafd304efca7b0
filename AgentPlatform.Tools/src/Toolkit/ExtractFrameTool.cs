using System.ComponentModel;
using System.Globalization;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Tools.Toolkit;

public sealed record ExtractFrameRequest(
    [property: Description("Workspace path of a video file.")] string Path,
    [property: Description("Time of the frame, in seconds from the start (fractions allowed). Default 0.")] double At = 0);

/// <summary>
/// <c>extract-frame</c> — one video frame at a time offset, as a PNG stored in the artifact store,
/// so a model that sees images can look at it.
/// </summary>
public sealed class ExtractFrameTool : ToolkitTool<ExtractFrameRequest, FrameResult>
{
    private const string Name = "extract-frame";
    private readonly string _root;
    private readonly ISandboxExecutor _executor;
    private readonly IArtifactStore _artifacts;

    public ExtractFrameTool(string root, ISandboxExecutor executor, IArtifactStore artifacts)
        : base(Define(Name, "take the video frame at a given second as a PNG image, stored as an artifact",
            ToolOperation.Write, SideEffectKind.ProcessExecution, RiskTier.ReversibleWrite, "workspace/*", 130, 30, true))
        => (_root, _executor, _artifacts) = (root, executor, artifacts);

    public override string ResolveResource(ExtractFrameRequest request) => WorkspaceResource(request.Path);

    public override async Task<FrameResult> ExecuteAsync(ExtractFrameRequest request, ToolContext context, CancellationToken cancellationToken)
    {
        // NaN, infinities and negative offsets are refused before any process starts.
        if (!double.IsFinite(request.At) || request.At < 0)
        {
            throw new ToolExecutionException($"{Name}.invalid_time", "at must be a number of seconds, 0 or more");
        }

        var path = MediaToolFiles.Existing(Name, _root, request.Path);
        // The scratch directory is disposed when the method returns, so the frame is read into
        // memory before then.
        using var scratch = new MediaToolFiles.Scratch();
        // The offset below is formatted with at most three decimals and a '.' separator whatever
        // the host culture, e.g. 12.34567 becomes "12.346".
        var frame = scratch.PathOf("frame.png");
        // Seeking before the input is fast and, when decoding, exact.
        var result = await _executor.ExecuteAsync(SandboxSpec.Create("ffmpeg",
            ["-hide_banner", "-nostdin", "-loglevel", "error", "-ss", request.At.ToString("0.###", CultureInfo.InvariantCulture),
             "-i", "file:" + path, "-frames:v", "1", "-an", "-c:v", "png", "-f", "image2", "-update", "1", "-y", "file:" + frame],
            string.Empty, MediaFiles.Limits), cancellationToken).ConfigureAwait(false);
        MediaToolFiles.Check(Name, "ffmpeg", result, "unsupported", $"ffmpeg cannot take a frame from '{request.Path}'");

        // ffmpeg succeeds without writing anything when the time lies past the last frame.
        var bytes = File.Exists(frame) ? await File.ReadAllBytesAsync(frame, cancellationToken).ConfigureAwait(false) : [];
        // Covers both an absent output file and an empty one.
        if (bytes.Length == 0)
        {
            throw new ToolExecutionException($"{Name}.no_frame", $"'{request.Path}' has no video frame at {request.At} s (past the end, or no video stream)");
        }

        // A null size leaves the width and height in the result null.
        var size = MediaToolFiles.PngSize(bytes);
        var artifact = await _artifacts.PutAsync(bytes, "image/png",
            $"frame at {request.At.ToString(CultureInfo.InvariantCulture)} s of {request.Path}", cancellationToken).ConfigureAwait(false);
        return new FrameResult(request.Path, request.At, artifact.Id, "image/png", bytes.Length, size?.Width, size?.Height, artifact);
    }
}
