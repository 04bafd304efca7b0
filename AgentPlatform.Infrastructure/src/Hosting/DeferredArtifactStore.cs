using AgentPlatform.Abstractions;

namespace AgentPlatform.Infrastructure.Hosting;

// Breaks a forward reference during registration: this wrapper has no dependencies, so it can be
// constructed eagerly and handed to its consumers; the actual store is supplied through Target once it exists.
public sealed class DeferredArtifactStore : IArtifactStore
{
    /// <summary>
    /// Until set, writes throw and reads behave as if the artifact does not exist.
    /// </summary>
    public IArtifactStore? Target { get; set; }

    public Task<ArtifactReference> PutAsync(ReadOnlyMemory<byte> content, string mediaType, string? description, CancellationToken ct)
        => (Target ?? throw new InvalidOperationException("the artifact store is not ready yet")).PutAsync(content, mediaType, description, ct);

    /// <summary>
    /// A read before the target is set returns null rather than throwing, unlike PutAsync.
    /// </summary>
    public Task<ReadOnlyMemory<byte>?> GetAsync(ArtifactId id, CancellationToken ct)
        => Target is { } store ? store.GetAsync(id, ct) : Task.FromResult<ReadOnlyMemory<byte>?>(null);
}
