using System.Security.Cryptography;
using System.Text;

namespace AgentPlatform.Domain;

/// <summary>
/// Deterministic lowercase-hex SHA-256 content addressing for memory items and
/// tool results. Identical content always yields an identical hash, which
/// enables deduplication and reliable tracing.
/// </summary>
public static class ContentHash
{
    /// <summary>
    /// Always 64 lowercase hex characters.
    /// </summary>
    public static string Compute(ReadOnlySpan<byte> content) =>
        Convert.ToHexStringLower(SHA256.HashData(content));

    /// <summary>
    /// The string is hashed as UTF-8, so the same text gives the same hash on every platform.
    /// </summary>
    public static string Compute(string content) =>
        Compute(Encoding.UTF8.GetBytes(content));
}
