using System.Text;

namespace AgentPlatform.Domain;

/// <summary>
/// A cheap, deterministic, conservative token estimate: ceil(units / 3),
/// where an ASCII character is one unit, any other character of the basic
/// multilingual plane four units, and a supplementary-plane character nine.
///
/// It is predictive, not an accounting of any model's real tokenizer;
/// anything that needs exact accounting is left to a real tokenizer.
/// </summary>
public static class TokenEstimator
{
    /// <summary>The conservative unit-to-token divisor (units per token).</summary>
    private const int UnitsPerToken = 3;

    /// <summary>Predicted tokens: ceil(unit count / 3); 0 for empty.</summary>
    public static int Estimate(string text)
    {
        if (System.Text.Ascii.IsValid(text.AsSpan()))
        {
            // ASCII fast path: one unit per char, so 10 chars give (10 + 2) / 3 = 4 tokens.
            return (text.Length + UnitsPerToken - 1) / UnitsPerToken;
        }

        // Using long keeps the sum from overflowing on very long text, since a character can count
        // up to 9 units.
        long units = 0;
        foreach (var rune in text.EnumerateRunes())
        {
            units += Units(rune);
        }

        return (int)((units + UnitsPerToken - 1) / UnitsPerToken);
    }

    /// <summary>
    /// The longest prefix of <paramref name="text"/> whose estimate is at
    /// most <paramref name="maxTokens"/>. Never splits a surrogate pair.
    /// </summary>
    public static string Truncate(string text, int maxTokens)
    {
        // Example: 2 tokens allow 6 units, so six ASCII characters, or one BMP character (4 units)
        // and two ASCII ones.
        var unitBudget = (long)Math.Max(0, maxTokens) * UnitsPerToken;
        if (System.Text.Ascii.IsValid(text.AsSpan()))
        {
            return text.Length <= unitBudget ? text : text[..(int)unitBudget];
        }

        long units = 0;
        var end = 0;
        foreach (var rune in text.EnumerateRunes())
        {
            units += Units(rune);
            if (units > unitBudget)
            {
                // Stops before the rune that would exceed the budget, so the estimate of the
                // prefix is always at most maxTokens.
                return text[..end];
            }

            end += rune.Utf16SequenceLength;
        }

        return text;
    }

    /// <summary>Code point count (a supplementary-plane character counts once).</summary>
    public static int CodePointCount(string text)
    {
        if (System.Text.Ascii.IsValid(text.AsSpan()))
        {
            return text.Length;
        }

        var count = 0;
        foreach (var _ in text.EnumerateRunes())
        {
            count++;
        }

        return count;
    }

    /// <summary>Estimate units of one code point: 1 for ASCII, 4 below U+10000, 9 above.</summary>
    private static int Units(Rune rune) => rune.Value switch
    {
        < 0x80 => 1,
        < 0x10000 => 4,
        _ => 9,
    };
}
