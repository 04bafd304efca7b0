using System.ComponentModel;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>Arguments of <see cref="SendMessageTool"/>.</summary>
public sealed record SendMessageRequest(
    [property: Description("The channel to send to, by name.")]
    string Channel,
    [property: Description("The subject line.")]
    string Subject,
    [property: Description("The message text.")]
    string Body);
