using AgentPlatform.Abstractions;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>What the standard toolkit is built over; a null seam leaves its tools out.</summary>
public sealed class ToolkitOptions
{
    /// <summary>The workspace folder of the file, document, media and developer tools; null leaves them out.</summary>
    public string? RootDir { get; set; }

    /// <summary>Environment variables for toolchain and git runs.</summary>
    public IReadOnlyDictionary<string, string>? ToolchainEnvironment { get; set; }

    /// <summary>Screenshots may show anything on screen, so they can be kept off hosted models.</summary>
    public bool ScreenshotsLocalOnly { get; set; } = true;

    /// <summary>The configured web search provider; null leaves web-search out.</summary>
    public Func<string, int, CancellationToken, Task<IReadOnlyList<WebSearchResult>>>? SearchSeam { get; set; }

    public TimeContextOptions TimeContext { get; set; } = new();

    /// <summary>Page size of created documents: a4 or letter.</summary>
    public string DocumentPageSize { get; set; } = "a4";

    /// <summary>The speech-to-text server of transcribe-audio; null leaves the tool out.</summary>
    public TranscriptionOptions? Transcription { get; set; }

    /// <summary>The host's apply connectors for the change tools.</summary>
    public List<IChangeConnector> ChangeTargets { get; set; } = [];

    /// <summary>Where the change ledger is kept (JSONL); null keeps it in memory.</summary>
    public string? ChangeLedgerPath { get; set; }

    /// <summary>The records directory; null leaves the record tools out.</summary>
    public RecordsService? Records { get; set; }

    /// <summary>Runs ffprobe and ffmpeg for media-info and extract-frame; null leaves them out.</summary>
    public ISandboxExecutor? MediaExecutor { get; set; }

    /// <summary>Runs the screen capture of take-screenshot; null leaves it out.</summary>
    public ISandboxExecutor? ScreenshotExecutor { get; set; }

    /// <summary>Runs the toolchain and git tools; null leaves them out.</summary>
    public ISandboxExecutor? ToolchainExecutor { get; set; }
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
            Wrap(new FetchUrlTool(), TrustLevel.UntrustedExternalData, time),
            Wrap(new StoreMemoryTool(ingestion, artifacts, time), TrustLevel.AgentObservation, time),
            Wrap(new RecallMemoryTool(memory, semanticIndex), TrustLevel.AgentObservation, time),
            Wrap(new PublishFindingTool(workspace, time), TrustLevel.AgentObservation, time),
            Wrap(new AskHumanTool(approvals), TrustLevel.AgentObservation, time),
            Wrap(new CheckAnswerTool(approvals), TrustLevel.AgentObservation, time),
            Wrap(new RequestReviewTool(approvals, artifacts), TrustLevel.AgentObservation, time),
            Wrap(new SaveArtifactTool(artifacts), TrustLevel.AgentObservation, time),
            Wrap(new GetArtifactTool(artifacts), TrustLevel.UntrustedExternalData, time),
        };
        if (options.SearchSeam is { } search)
        {
            tools.Add(Wrap(new WebSearchTool(search), TrustLevel.UntrustedExternalData, time));
        }

        if (options.Records is { } records)
        {
            tools.AddRange(RecordTools.Create(records, time));
        }

        // Records seal their own change connector first, before the host's targets.
        IReadOnlyList<IChangeConnector> targets = [.. options.Records?.Changes is { } sealedTarget ? [sealedTarget] : Array.Empty<IChangeConnector>(), .. options.ChangeTargets];
        if (targets.Count > 0)
        {
            tools.AddRange(ChangeTools.Create(targets, new ChangeLedger(options.ChangeLedgerPath), time, options.Records?.Placement));
        }

        if (options.RootDir is not null || options.Records is not null)
        {
            tools.Add(Wrap(new CheckDataQualityTool(options.RootDir, options.Records is { } r ? r.ProfileAsync : null), TrustLevel.Local, time));
        }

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

            if (options.ToolchainExecutor is { } toolchain)
            {
                tools.AddRange(DevTools.Create(root, toolchain, options.ToolchainEnvironment, time));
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
