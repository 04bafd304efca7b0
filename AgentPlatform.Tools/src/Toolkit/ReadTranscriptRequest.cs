namespace AgentPlatform.Tools.Toolkit;

/// <summary>
/// Payload for reading a transcript. Holds the file name and an optional time window.
/// </summary>
/// <param name="Path">
/// The transcript file's path in the workspace (a .srt, .vtt or .txt file).
/// </param>
/// <param name="From">
/// Optional lower bound of the time window, in seconds (fractional allowed).
/// </param>
/// <param name="To">
/// Optional upper bound of the time window, in the same units as <paramref name="From"/>.
/// </param>
public sealed record ReadTranscriptRequest(string Path, double? From = null, double? To = null);
