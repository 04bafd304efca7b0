using System.Text.Json.Nodes;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>
/// The summary, structured diff and effects an action produces — the evidence a reviewer reads.
/// </summary>
/// <param name="Summary">What applying will do.</param>
/// <param name="Before">The current value of the affected fields.</param>
/// <param name="After">The value after applying.</param>
/// <param name="Effects">The observable differences from the current state.</param>
/// <param name="Version">The source version the preview was computed against.</param>
public sealed record ChangePreview(
    string Summary,
    JsonNode? Before,
    JsonNode? After,
    IReadOnlyList<string> Effects,
    string Version);

/// <summary>
/// What applying a change produced. Runtimes do not all hand back application semantics, so
/// this is only the evidence: the runtime's reference for the change and its direct output.
/// </summary>
/// <param name="Reference">The runtime's reference for the applied change.</param>
/// <param name="Output">The runtime's direct output.</param>
public sealed record ChangeOutcome(string Reference, JsonNode Output);

/// <summary>
/// A change refused as invalid — unknown target, unknown action, malformed or unsafe arguments.
/// </summary>
/// <param name="code">The refusal code.</param>
/// <param name="message">What is wrong with the proposal.</param>
public sealed class ChangeException(string code, string message) : Exception(message)
{
    /// <summary>
    /// The refusal code travels separately from the message, so a caller can branch on the kind of
    /// refusal without parsing text. It is set once at construction and never changes.
    /// </summary>
    public string Code { get; } = code;
}

/// <summary>
/// Raised when apply could not be <i>shown</i> to have succeeded or failed. Not a refusal: a
/// runtime accepted the change and then the link — or the process around it — went away before
/// the answer came back. The outcome is unknown, which is a different statement from "failed":
/// a failed change is known not to have happened, an unknown one may have happened fully.
/// </summary>
/// <param name="message">What was lost.</param>
public sealed class ChangeOutcomeUnknownException(string message) : Exception(message)
{
}
