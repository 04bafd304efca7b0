using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using AgentPlatform.Abstractions;
using AgentPlatform.Domain;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>
/// The ordered preview-then-apply connector contract: a change is first previewed, its target's
/// current version is read, and only then is it applied with a caller-supplied idempotency key.
/// </summary>
public interface IChangeConnector
{
    /// <summary>
    /// The tool's registered name this connector is paired with.
    /// </summary>
    string Name { get; }

    string Description { get; }

    /// <summary>
    /// The actions this connector accepts as the action argument of the calls below.
    /// </summary>
    IReadOnlyList<ChangeAction> Actions { get; }

    /// <summary>Step 1: compute what a change WOULD do, without performing it.</summary>
    Task<ChangePreview> PreviewAsync(string action, JsonObject arguments, CancellationToken ct);

    /// <summary>The target's current live version. Null on a read failure or when missing.</summary>
    Task<string?> CurrentVersionAsync(string action, JsonObject arguments, CancellationToken ct);

    /// <summary>Step 2: perform the change, keyed on <paramref name="idempotencyKey"/>.</summary>
    Task<ChangeOutcome> ApplyAsync(
        string action,
        JsonObject arguments,
        ChangePreview preview,
        string idempotencyKey,
        CancellationToken ct);
}
