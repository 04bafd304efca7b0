using System.Text.RegularExpressions;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Domain;

/// <summary>
/// Glob matcher for resource scopes ("globstar://journal/entries/*",
/// "file://fixtures/batch/sample.txt"). "*" matches any run of characters,
/// including "/", so a single pattern covers both flat and nested resources;
/// all other characters match literally. Iterative matching with a single
/// backtrack point, so untrusted input cannot cause catastrophic
/// backtracking the way a naive Regex.Escape("*")-to-".*" translation can.
/// </summary>
public static class GlobMatcher
{
    public static bool IsMatch(string pattern, string value)
    {
        ArgumentNullException.ThrowIfNull(pattern);
        ArgumentNullException.ThrowIfNull(value);
        return Match(pattern.AsSpan(), value.AsSpan());
    }

    // Two-pointer algorithm with a single "*" backtrack point: amortized
    // O(pattern.Length * value.Length) worst case, with no recursion and no
    // per-call allocation beyond reading the already-owned strings.
    private static bool Match(ReadOnlySpan<char> pattern, ReadOnlySpan<char> value)
    {
        var p = 0;
        var v = 0;
        // Only the most recent "*" is remembered; on a mismatch the match retries one character
        // further along the value from that star.
        var starIndex = -1;
        var starMatch = 0;

        while (v < value.Length)
        {
            if (p < pattern.Length && pattern[p] == '*')
            {
                starIndex = p;
                starMatch = v;
                p++;
            }
            else if (p < pattern.Length && pattern[p] == value[v])
            {
                p++;
                v++;
            }
            else if (starIndex != -1)
            {
                p = starIndex + 1;
                starMatch++;
                v = starMatch;
            }
            else
            {
                return false;
            }
        }

        // Trailing stars match the empty rest, so "a*" matches "a". An empty pattern matches only
        // an empty value.
        while (p < pattern.Length && pattern[p] == '*')
        {
            p++;
        }

        return p == pattern.Length;
    }
}
