using AgentPlatform.Abstractions;

namespace AgentPlatform.Domain;

/// <summary>
/// Dot-delimited, numeric-aware version ordering. The comparison is total and
/// deterministic — ties on every numeric component fall back to an ordinal
/// string comparison of the raw versions — which keeps the skill registry's
/// "highest non-deprecated version wins" resolution reproducible.
/// </summary>
public sealed class VersionComparer : IComparer<string>
{
    public static VersionComparer Instance { get; } = new();

    public int Compare(string? x, string? y)
    {
        // Missing trailing components count as zero, so "1.2" and "1.2.0" tie numerically and only
        // the ordinal fallback separates them.
        var left = Parse(x);
        var right = Parse(y);
        var length = Math.Max(left.Length, right.Length);
        for (var i = 0; i < length; i++)
        {
            var a = i < left.Length ? left[i] : 0;
            var b = i < right.Length ? right[i] : 0;
            var cmp = a.CompareTo(b);
            if (cmp != 0)
            {
                return cmp;
            }
        }

        // Null is treated as empty, so a null version sorts with blank ones and the order stays
        // total.
        return string.CompareOrdinal(x ?? "", y ?? "");
    }

    private static long[] Parse(string? version)
    {
        if (string.IsNullOrWhiteSpace(version))
        {
            return [];
        }

        // Drop any pre-release/build suffix, then parse the numeric
        // components; a non-numeric component counts as zero.
        var core = version.Split('-', '+')[0];
        var parts = core.Split('.');
        var values = new long[parts.Length];
        for (var i = 0; i < parts.Length; i++)
        {
            // Non-numeric and overflowing parts both become zero, e.g. "1.x.3" parses as 1, 0, 3.
            values[i] = long.TryParse(parts[i], out var n) ? n : 0;
        }

        return values;
    }
}
