using System;
using System.Threading;
using System.Threading.Tasks;
using AgentPlatform.Abstractions;
using AgentPlatform.Domain;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>
/// Sends a message to a caller-named channel and returns the transport message id.
/// The configured sender owns the transport; the tool itself generates no idempotency key,
/// so a retried send may produce a second message unless the sender deduplicates.
/// </summary>
public sealed class SendMessageTool
    : ToolkitTool<SendMessageRequest, SendMessageResult>, IAgentTool<SendMessageRequest, SendMessageResult>
{
    private Func<string, string, string, CancellationToken, Task<string>>? sender;

    /// <summary>
    /// A tool with no sender yet: until <see cref="Configure"/> is called every send fails as
    /// unconfigured. The channel is a sensitive argument: it must not come from untrusted content.
    /// </summary>
    public SendMessageTool()
        : base(Define(
            "send-message",
            "send a message (subject and body) to a named channel; a sent message cannot be taken back",
            ToolOperation.Write,
            SideEffectKind.ExternalCommunication,
            RiskTier.SignificantSharedWrite,
            "messages/*",
            30,
            10,
            false) with { SensitiveArguments = ["channel"] })
    {
    }

    /// <summary>
    /// A later call replaces the earlier sender; returns this so setup can be chained.
    /// </summary>
    public SendMessageTool Configure(Func<string, string, string, CancellationToken, Task<string>> sender)
    {
        this.sender = sender;
        return this;
    }

    /// <summary>
    /// Names the resource after the trimmed channel so the host can allow or block sending per
    /// channel; " ops " maps to "messages/ops".
    /// </summary>
    public override string ResolveResource(SendMessageRequest request)
        => string.IsNullOrWhiteSpace(request.Channel)
            ? null!
            : $"messages/{request.Channel.Trim()}";

    /// <summary>The channel and subject, for the approver.</summary>
    string? IAgentTool<SendMessageRequest, SendMessageResult>.ApprovalDetail(SendMessageRequest request)
        => $"to '{request.Channel}': {request.Subject}";

    public override async Task<SendMessageResult> ExecuteAsync(
        SendMessageRequest request,
        ToolContext context,
        CancellationToken ct)
    {
        // Fails before any send when Configure was never called.
        var invoke = sender
            ?? throw Unconfigured("send-message");
        if (string.IsNullOrWhiteSpace(request.Channel))
            throw new ToolExecutionException("send-message.empty_channel", "send-message needs a channel");
        // The sender receives channel, subject and body in that order; the channel trimmed, as the
        // resource the call was authorized for names it.
        var id = await invoke(request.Channel.Trim(), request.Subject, request.Body, ct).ConfigureAwait(false);
        return new SendMessageResult(id);
    }
}
