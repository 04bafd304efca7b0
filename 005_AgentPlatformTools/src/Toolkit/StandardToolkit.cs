using AgentPlatform.Abstractions;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>What the standard toolkit is built over; a null seam leaves its tools out.</summary>
public sealed class ToolkitOptions
{
    /// <summary>The workspace folder of the file, document and media tools; null leaves them out.</summary>
    public string? RootDir { get; init; }

    public TimeContextOptions TimeContext { get; init; } = new();

    /// <summary>Page size of created documents: a4 or letter.</summary>
    public string DocumentPageSize { get; init; } = "a4";

    /// <summary>The speech-to-text server of transcribe-audio; null leaves the tool out.</summary>
    public TranscriptionOptions? Transcription { get; init; }

    /// <summary>Runs ffprobe and ffmpeg for media-info and extract-frame; null leaves them out.</summary>
    public ISandboxExecutor? MediaExecutor { get; init; }

    /// <summary>Runs the screen capture of take-screenshot; null leaves it out.</summary>
    public ISandboxExecutor? ScreenshotExecutor { get; init; }

    /// <summary>Screenshots may show anything on screen, so they can be kept off hosted models.</summary>
    public bool ScreenshotsLocalOnly { get; init; } = true;
}

/// <summary>
/// Builds the standard toolkit: each tool wrapped for the registry with the trust its output
/// deserves (workspace content is Local, computed answers are agent observations).
/// </summary>
public static class StandardToolkit
{
    public static IReadOnlyList<IExecutableTool> Create(
        ToolkitOptions options,
        IMemoryIngestionPipeline ingestion,
        IMemoryStore memory,
        ISemanticMemoryIndex semanticIndex,
        IGlobalWorkspace workspace,
        IApprovalService approvals,
        IArtifactStore artifacts,
        TimeProvider? timeProvider = null)
    {
        var time = timeProvider ?? TimeProvider.System;
        var tools = new List<IExecutableTool>
        {
            Wrap(new GetTimeContextTool(options.TimeContext, time), TrustLevel.AgentObservation, time),
            Wrap(new CalculateTool(), TrustLevel.AgentObservation, time),
        };

        if (options.RootDir is { } root)
        {
            tools.AddRange(
            [
                Wrap(new ReadFileTool(root), TrustLevel.Local, time),
                Wrap(new SearchFilesTool(root), TrustLevel.Local, time),
                Wrap(new WriteFileTool(root), TrustLevel.Local, time),
                Wrap(new ListDirTool(root), TrustLevel.Local, time),
                Wrap(new EditFileTool(root), TrustLevel.Local, time),
                Wrap(new ViewImageTool(root, artifacts), TrustLevel.Local, time),
                Wrap(new FileInfoTool(root), TrustLevel.Local, time),
                Wrap(new FindDuplicatesTool(root), TrustLevel.Local, time),
                Wrap(new MoveFileTool(root), TrustLevel.Local, time),
                Wrap(new DeleteFileTool(root, time), TrustLevel.Local, time),
                Wrap(new ReadTableTool(root), TrustLevel.Local, time),
                Wrap(new CreateDocumentTool(root, options.DocumentPageSize, time), TrustLevel.Local, time),
                Wrap(new CheckDocumentTool(root), TrustLevel.Local, time),
                Wrap(new ReadTranscriptTool(root), TrustLevel.Local, time),
                Wrap(new CheckDataQualityTool(root), TrustLevel.Local, time),
            ]);
            if (options.MediaExecutor is { } media)
            {
                tools.Add(Wrap(new MediaInfoTool(root, media), TrustLevel.Local, time));
                tools.Add(Wrap(new ExtractFrameTool(root, media, artifacts), TrustLevel.Local, time));
            }

            if (options.Transcription is { } transcription)
            {
                tools.Add(Wrap(new TranscribeAudioTool(root, transcription), TrustLevel.UntrustedExternalData, time));
            }
        }

        if (options.ScreenshotExecutor is { } screen)
        {
            tools.Add(Wrap(new TakeScreenshotTool(screen, artifacts, options.ScreenshotsLocalOnly), TrustLevel.Local, time));
        }

        return tools;
    }

    private static IExecutableTool Wrap<TRequest, TResult>(IAgentTool<TRequest, TResult> tool, TrustLevel trust, TimeProvider time)
        where TRequest : class
        where TResult : class =>
        new TypedToolAdapter<TRequest, TResult>(tool, trust, time);
}
