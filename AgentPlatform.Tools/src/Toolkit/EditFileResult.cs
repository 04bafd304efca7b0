namespace AgentPlatform.Tools.Toolkit;

/// <summary>Outcome of an atomic block edit.</summary>
public sealed record EditFileResult(string Path, int Replacements, int Bytes);
