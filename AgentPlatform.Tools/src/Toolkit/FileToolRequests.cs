namespace AgentPlatform.Tools.Toolkit;

/// <summary>The input of <see cref="FileInfoTool"/>: a workspace-relative path.</summary>
public sealed record FileInfoRequest(string Path);

/// <summary>The input of <see cref="MoveFileTool"/>: workspace-relative source and destination.</summary>
public sealed record MoveFileRequest(string From, string To);

/// <summary>The input of <see cref="DeleteFileTool"/>: the workspace-relative path to move into <c>.trash/</c>.</summary>
public sealed record DeleteFileRequest(string Path);

/// <summary>The input of <see cref="FindDuplicatesTool"/>: the directory to scan (the root is ".").</summary>
public sealed record FindDuplicatesRequest(string Path = ".");
