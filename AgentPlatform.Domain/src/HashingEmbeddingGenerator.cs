using AgentPlatform.Abstractions;

namespace AgentPlatform.Domain;

/// <summary>
/// Deterministic offline embedding generator (feature hashing). Pure and
/// content-addressed by text alone, needing no external model, network, or
/// service: identical text always yields an identical vector, and texts that
/// share vocabulary yield cosine-similar vectors. A statistical
/// approximation, not semantic embeddings — suitable as the platform's
/// testing and offline default; production may substitute any
/// <see cref="IEmbeddingGenerator"/> without changing contracts or memory
/// behavior.
/// </summary>
public sealed class HashingEmbeddingGenerator : IEmbeddingGenerator
{
    public HashingEmbeddingGenerator(int dimensions = 256)
    {
        // A zero size would make the bucket modulo divide by zero.
        if (dimensions <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(dimensions));
        }

        Dimensions = dimensions;
    }

    public int Dimensions { get; }

    public Task<ReadOnlyMemory<float>> EmbedAsync(string text, CancellationToken cancellationToken)
    {
        var vector = new float[Dimensions];
        foreach (var token in Tokenize(text))
        {
            var hash = Fnv1a(token);
            // The low bits pick the bucket and bit 8 picks the sign, so collisions tend to cancel
            // rather than pile up.
            var bucket = (int)(hash % (uint)Dimensions);
            var sign = (hash & 0x100) == 0 ? 1f : -1f;
            vector[bucket] += sign;
        }

        Normalize(vector);
        return Task.FromResult<ReadOnlyMemory<float>>(vector);
    }

    private static IEnumerable<string> Tokenize(string text)
    {
        var start = -1;
        // Runs one past the end so a token ending the text is still flushed.
        for (var i = 0; i <= text.Length; i++)
        {
            // Per-UTF-16-code-unit test (the string's [Index] is one char);
            // acceptable for this deterministic offline statistical
            // embedding's tokenizer.
            var inToken = i < text.Length && char.IsLetterOrDigit(text[i]);
            if (inToken && start < 0)
            {
                start = i;
            }
            else if (!inToken && start >= 0)
            {
                var token = text[start..i].ToLowerInvariant();
                // Single-character tokens are dropped as noise.
                if (token.Length > 1)
                {
                    yield return token;
                }

                start = -1;
            }
        }
    }

    // Deterministic FNV-1a 32-bit hash over the token's UTF-16 code units;
    // collisions across buckets are acceptable for a statistical embedding.
    private static uint Fnv1a(string token)
    {
        var hash = 2166136261u;
        foreach (var c in token)
        {
            hash = (hash ^ c) * 16777619u;
        }

        return hash;
    }

    private static void Normalize(float[] vector)
    {
        double sumOfSquares = 0;
        foreach (var component in vector)
        {
            sumOfSquares += (double)component * component;
        }

        // Text with no tokens gives the zero vector, left as is to avoid dividing by zero.
        if (sumOfSquares <= 0)
        {
            return;
        }

        var magnitude = (float)Math.Sqrt(sumOfSquares);
        for (var i = 0; i < vector.Length; i++)
        {
            vector[i] /= magnitude;
        }
    }
}
