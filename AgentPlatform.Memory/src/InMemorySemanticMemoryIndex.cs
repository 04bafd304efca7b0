using System.Collections.Concurrent;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Memory;

/// <summary>
/// Reference <see cref="ISemanticMemoryIndex"/>: cosine-similarity ranking over an
/// <see cref="IEmbeddingGenerator"/>. Memory vectors are cached by content hash,
/// so repeated retrieval does not re-embed unchanged memories.
/// </summary>
public sealed class InMemorySemanticMemoryIndex : ISemanticMemoryIndex
{
    /// <summary>
    /// Keyed by content hash, or by subject and content when the hash is empty. Entries are never
    /// evicted.
    /// </summary>
    private readonly ConcurrentDictionary<string, float[]> _cache = new();

    /// <summary>
    /// Bounded query-text -> vector memo. A query's vector depends only on the text,
    /// so the memo cannot change any ranking, only skip a repeated embedding call.
    /// The least recently used text is evicted first once the capacity is exceeded.
    /// </summary>
    private readonly Dictionary<string, float[]> _queryCache = new();
    /// <summary>
    /// Recency order for the query memo: first is least recently used, last is most recent.
    /// </summary>
    private readonly LinkedList<string> _queryOrder = new();
    private readonly object _queryLock = new();
    private const int QueryCacheCapacity = 128;
    private IEmbeddingGenerator _embeddings;

    public InMemorySemanticMemoryIndex(IEmbeddingGenerator embeddings)
    {
        this._embeddings = embeddings;
    }

    public async Task<IReadOnlyList<SemanticMemoryHit>> RankAsync(
        string query,
        IReadOnlyList<MemoryRecord> candidates,
        int topK,
        double minScore,
        CancellationToken cancellationToken)
    {
        // Empty candidates or a non-positive topK return early, with no embedding call.
        if (candidates.Count == 0 || topK <= 0)
        {
            return Array.Empty<SemanticMemoryHit>();
        }

        float[] queryVector = await this.GetOrEmbedQueryAsync(query, cancellationToken)
            .ConfigureAwait(false);

        // Candidates are embedded one at a time, so an uncached set costs one call per record.
        var scored = new List<SemanticMemoryHit>(candidates.Count);
        foreach (MemoryRecord record in candidates)
        {
            float[] vector = await this.GetOrEmbedAsync(record, cancellationToken)
                .ConfigureAwait(false);
            double score = Cosine(queryVector, vector);
            if (score >= minScore)
            {
                scored.Add(new SemanticMemoryHit(record, score));
            }
        }

        // Sorted by score, highest first.
        scored.Sort((a, b) => b.Score.CompareTo(a.Score));
        // With topK 3 and 5 hits above minScore, only the best 3 are returned.
        return scored.Count <= topK ? scored : scored[..topK];
    }

    private async Task<float[]> GetOrEmbedQueryAsync(string query, CancellationToken ct)
    {
        // The embedding call runs outside the lock, so two callers may embed the same new text at
        // once.
        lock (this._queryLock)
        {
            if (this._queryCache.TryGetValue(query, out float[]? cached))
            {
                this._queryOrder.Remove(query);
                this._queryOrder.AddLast(query);
                return cached;
            }
        }

        float[] vector = (await this._embeddings.EmbedAsync(query, ct).ConfigureAwait(false)).ToArray();
        lock (this._queryLock)
        {
            // If a concurrent caller already stored this text, its vector is kept and this one
            // discarded.
            if (this._queryCache.TryAdd(query, vector))
            {
                this._queryOrder.AddLast(query);
                // Only the 129th distinct text triggers eviction, so the memo holds at most 128
                // texts.
                if (this._queryCache.Count > QueryCacheCapacity &&
                    this._queryOrder.First is { } oldest)
                {
                    this._queryOrder.RemoveFirst();
                    this._queryCache.Remove(oldest.Value);
                }
            }

            // Reads from the memo so racing callers share one vector.
            return this._queryCache[query];
        }
    }

    private async Task<float[]> GetOrEmbedAsync(MemoryRecord record, CancellationToken ct)
    {
        // The key separator is a newline while the embedded text uses ". ", so key and input
        // differ.
        string key = string.IsNullOrEmpty(record.ContentHash)
            ? record.Subject + "\n" + record.Content
            : record.ContentHash;

        if (this._cache.TryGetValue(key, out float[]? cached))
        {
            return cached;
        }

        float[] vector = (await this._embeddings
            .EmbedAsync(record.Subject + ". " + record.Content, ct)
            .ConfigureAwait(false)).ToArray();
        // TryAdd keeps the first vector stored for a key; a racing caller's vector is returned but
        // not cached.
        this._cache.TryAdd(key, vector);
        return vector;
    }

    private static double Cosine(float[] a, float[] b)
    {
        // Vectors of different lengths are compared over the shorter prefix only.
        int n = Math.Min(a.Length, b.Length);
        double dot = 0;
        for (int i = 0; i < n; i++)
        {
            dot += (double)a[i] * b[i];
        }

        // Vectors are normalized, so cosine is the dot product; clamp for safety.
        return Math.Clamp(dot, 0.0, 1.0);
    }
}
