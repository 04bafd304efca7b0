using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using AgentPlatform.Abstractions;

namespace AgentPlatform.ModelRuntime;

/// <summary>
/// Deterministic fake <see cref="IStructuredModelClient"/>. Drives evals and unit tests without a
/// network or a real provider. Responses are queued up front and returned strictly in order, one per
/// call. This is NOT a response generator: it never invents output, never falls back to empty, and
/// throws when the script is exhausted or the queued value does not match the requested type.
/// </summary>
/// <remarks>
/// Enqueue either a typed value (returned as-is) or raw JSON via
/// <see cref="EnqueueJson(string)"/> (run through the same parser as real clients, so malformed JSON
/// yields the same errors a live model would).
/// </remarks>
public sealed class ScriptedModelClient : IStructuredModelClient
{
    private static readonly ModelId FakeModelId = new("fake/scripted-v1");

    private readonly Queue<object> _script = new();
    private readonly Lock _lock = new();

    /// <summary>How many scripted responses remain un-consumed.</summary>
    public int Remaining { get { lock (_lock) { return _script.Count; } } }

    /// <summary>Enqueue an already-typed response for a matching <c>GenerateAsync{T}</c> call.</summary>
    public ScriptedModelClient Enqueue(object typedResponse)
    {
        lock (_lock) _script.Enqueue(typedResponse);
        return this;
    }

    /// <summary>Enqueue raw JSON; parsed through <see cref="StructuredOutputParser"/> strict mode.</summary>
    public ScriptedModelClient EnqueueJson(string rawJson)
    {
        lock (_lock) _script.Enqueue(new RawJson(rawJson));
        return this;
    }

    public Task<StructuredModelResponse<T>> GenerateAsync<T>(ModelRequest request, CancellationToken cancellationToken)
        where T : class
    {
        // Cancellation is checked before dequeuing, so a cancelled call leaves the script
        // untouched.
        cancellationToken.ThrowIfCancellationRequested();

        object next;
        lock (_lock)
        {
            if (_script.Count == 0)
            {
                throw new InvalidOperationException(
                    $"{nameof(ScriptedModelClient)} has no scripted response left for purpose '{request.Purpose}'.");
            }
            // The item is dequeued before its type is checked, so a mismatched or unparseable
            // response is still consumed and the next call moves on to the following entry.
            next = _script.Dequeue();
        }

        // Raw JSON is checked before the type pattern, so a queued JSON string is parsed into T
        // and never returned as-is. A typed value that is not a T is an error, not a skip, so the
        // script stays strictly ordered.
        var typed = next switch
        {
            RawJson raw => ParseStrict<T>(raw.Json, request.SchemaName),
            T value => value,
            _ => throw new InvalidOperationException(
                $"Scripted response of type {next.GetType().Name} does not match requested {typeof(T).Name}."),
        };

        // Usage figures are fixed (100 in, 50 out, zero latency) whatever the request, so token
        // totals in tests grow by exactly these amounts per call.
        var usage = new ModelUsage(FakeModelId, AdapterId: null, InputTokens: 100, OutputTokens: 50, Latency: TimeSpan.Zero);
        return Task.FromResult(new StructuredModelResponse<T>(typed, usage));
    }

    private static T ParseStrict<T>(string json, string schemaName) where T : class
    {
        var parsed = StructuredOutputParser.Parse<T>(json);
        if (!parsed.IsSuccess)
        {
            // A parse failure surfaces as a schema error tagged with the request's schema name, as
            // a live client would report it.
            throw new SchemaValidationException(schemaName, parsed.Error.Message);
        }
        return parsed.Value;
    }

    private sealed record RawJson(string Json);
}
