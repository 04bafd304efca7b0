using System.Collections.Concurrent;
using System.Text.Json;
using AgentPlatform.Abstractions;
namespace AgentPlatform.Infrastructure.Hosting;
/// <summary>
/// Input of the application-layer note tool, which contributes a typed
/// capability and goes through the same broker as built-ins.
/// </summary>
public sealed record NoteRequest(string Text);
/// <summary>Outcome of a note write: whether it was stored and its reference.</summary>
public sealed record NoteResult(bool Stored, string Reference);
/// <summary>
/// Notes live in a static dictionary, so they are shared by every instance and lost when the
/// process exits.
/// </summary>
public sealed class NoteTool : IAgentTool<NoteRequest, NoteResult>
{
    // Process-wide store of the notes recorded this run, keyed by task and proposal.
    private static readonly ConcurrentDictionary<string, string> Notes = new();
    /// <summary>
    /// The input schema requires a string "text" property, matching NoteRequest.
    /// </summary>
    public ToolDefinition Definition { get; } = new(
        "note", "records a short note", ToolOperation.Write,
        JsonDocument.Parse("""{"type":"object","properties":{"text":{"type":"string"}},"required":["text"]}""").RootElement,
        JsonDocument.Parse("{}").RootElement,
        [SideEffectKind.Local], true, TimeSpan.FromSeconds(5), 120, "notes/*",
        RiskTier.ReversibleWrite, DataPlacement.LocalOnly, null);
    public string ResolveResource(NoteRequest request) => "notes/demo";
    /// <summary>
    /// Blank or whitespace-only text is rejected before execution, so the store never holds empty
    /// notes.
    /// </summary>
    public Task<ToolValidationResult> ValidateAsync(NoteRequest request, ToolContext context, CancellationToken ct) =>
        Task.FromResult(string.IsNullOrWhiteSpace(request.Text)
            ? ToolValidationResult.Failure(new ToolValidationError("text", "note text must not be empty"))
            : ToolValidationResult.Success);
    public Task<NoteResult> ExecuteAsync(NoteRequest request, ToolContext context, CancellationToken ct)
    {
        // The "N" format gives hyphen-free GUIDs; the key is unique per task and proposal, so a
        // retried proposal overwrites its own entry rather than adding one.
        var key = $"{context.Task.Id.Value:N}:{context.ProposalId.Value:N}";
        Notes[key] = request.Text;  // idempotent write keyed by task+proposal
        return Task.FromResult(new NoteResult(true, key));
    }
}
