namespace AgentPlatform.Tools.Toolkit;

/// <summary>
/// Result of <see cref="SendMessageTool"/> — the transport message id assigned by the
/// backing sender.
/// </summary>
public sealed record SendMessageResult(string MessageId);
