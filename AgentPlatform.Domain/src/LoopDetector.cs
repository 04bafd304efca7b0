using System.Security.Cryptography;
using System.Text;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Domain;

/// <summary>
/// Detects a degenerate ReAct loop: the agent proposing the exact same action
/// (same tool, same operation, same arguments, same resource) repeatedly without
/// making progress.
///
/// The fingerprint includes the argument payload, so legitimately varying calls
/// (for example, the echo tool with distinct messages) are never mistaken for a
/// loop.
/// </summary>
public sealed class LoopDetector
{
    /// <summary>
    /// Threshold and window are stored unchecked; a threshold above the window can never be
    /// reached, and a threshold of zero or less reports every proposal as a loop.
    /// </summary>
    private readonly int _repetitionThreshold;
    private readonly int _window;
    private readonly Queue<string> _recent;

    public LoopDetector(int repetitionThreshold = 3, int window = 8)
    {
        _repetitionThreshold = repetitionThreshold;
        _window = window;
        _recent = new Queue<string>();
    }

    /// <summary>
    /// Records a proposal and returns true when it would constitute a detected
    /// loop (it has appeared at least <c>repetitionThreshold</c> times in the
    /// recent window, including this occurrence).
    /// </summary>
    public bool RecordAndDetect(AgentActionProposal proposal)
    {
        var fingerprint = Fingerprint(proposal);
        _recent.Enqueue(fingerprint);
        // Trim after enqueueing so the current proposal is always inside the window it is counted
        // against.
        while (_recent.Count > _window)
        {
            _recent.Dequeue();
        }

        // The count includes the proposal just added, so a threshold of 3 fires on the third
        // identical call within the last 8.
        var count = 0;
        foreach (var entry in _recent)
        {
            if (entry == fingerprint)
            {
                count++;
            }
        }

        return count >= _repetitionThreshold;
    }

    /// <summary>Stable identity of an action: tool, operation, arguments, and target.</summary>
    public static string Fingerprint(AgentActionProposal proposal)
    {
        // Arguments are canonicalized before hashing, so key order and whitespace in the payload
        // never change the fingerprint.
        var raw = $"{proposal.ToolName}|{proposal.Operation}|{CanonicalJson.Serialize(proposal.Arguments)}|{proposal.Resource}";
        return ContentHash.Compute(raw);
    }
}

/// <summary>
/// Canonical JSON serializer for hashing: object keys sorted ordinally,
/// no insignificant whitespace, standard string escaping. Because only the
/// hash depends on it, any deterministic normalization works; what matters is
/// that the same values hash identically regardless of source formatting.
/// </summary>
public static class CanonicalJson
{
    public static string Serialize(System.Text.Json.JsonElement element)
    {
        // Re-reading the raw text with a Utf8JsonReader lets each token be visited in order and
        // re-emitted canonically.
        var reader = new System.Text.Json.Utf8JsonReader(System.Text.Encoding.UTF8.GetBytes(element.GetRawText()));
        reader.Read();
        var builder = new System.Text.StringBuilder();
        Write(ref reader, builder);
        return builder.ToString();
    }

    private static void Write(ref System.Text.Json.Utf8JsonReader reader, System.Text.StringBuilder builder)
    {
        switch (reader.TokenType)
        {
            case System.Text.Json.JsonTokenType.StartObject:
                var entries = new List<(string Key, string Value)>();
                // Members are buffered as key and value text so they can be sorted before any of
                // them is written.
                while (reader.Read() && reader.TokenType != System.Text.Json.JsonTokenType.EndObject)
                {
                    // Keys are unescaped before sorting, so an escaped and a literal spelling of
                    // the same key sort and compare alike.
                    var key = Unescape(reader.ValueSpan, reader.ValueIsEscaped);
                    // Moves from the property name onto the first token of its value, which Write
                    // expects as the current token.
                    reader.Read();
                    var valueBuilder = new System.Text.StringBuilder();
                    Write(ref reader, valueBuilder);
                    entries.Add((key, valueBuilder.ToString()));
                }

                builder.Append('{');
                var first = true;
                // Ordinal ordering keeps the output independent of culture; duplicate keys are all
                // kept, in stable order.
                foreach (var entry in entries.OrderBy(e => e.Key, StringComparer.Ordinal))
                {
                    if (!first)
                    {
                        builder.Append(',');
                    }

                    first = false;
                    WriteString(builder, entry.Key);
                    builder.Append(':').Append(entry.Value);
                }

                builder.Append('}');
                break;

            case System.Text.Json.JsonTokenType.StartArray:
                builder.Append('[');
                var firstElement = true;
                while (reader.Read() && reader.TokenType != System.Text.Json.JsonTokenType.EndArray)
                {
                    if (!firstElement)
                    {
                        builder.Append(',');
                    }

                    firstElement = false;
                    Write(ref reader, builder);
                }

                builder.Append(']');
                break;

            case System.Text.Json.JsonTokenType.String:
                WriteString(builder, Unescape(reader.ValueSpan, reader.ValueIsEscaped));
                break;

            case System.Text.Json.JsonTokenType.Number:
                // Canonicalize the number representation, not just the formatting:
                // the raw text keeps the written spelling, so 42 and 42.0 would
                // otherwise give different fingerprints for the same call.
                builder.Append(FormatNumber(double.Parse(
                    System.Text.Encoding.UTF8.GetString(reader.ValueSpan),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture)));
                break;

            case System.Text.Json.JsonTokenType.True:
                builder.Append("true");
                break;
            case System.Text.Json.JsonTokenType.False:
                builder.Append("false");
                break;
            default:
                builder.Append("null");
                break;
        }
    }

    private static string Unescape(ReadOnlySpan<byte> raw, bool escaped)
    {
        var text = System.Text.Encoding.UTF8.GetString(raw);
        if (!escaped)
        {
            return text;
        }

        var builder = new System.Text.StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] != '\\')
            {
                builder.Append(text[i]);
                continue;
            }

            // The reader already validated the JSON, so a backslash is always followed by an
            // escape character here.
            var c = text[++i];
            switch (c)
            {
                case 'b': builder.Append('\b'); break;
                case 'f': builder.Append('\f'); break;
                case 'n': builder.Append('\n'); break;
                case 'r': builder.Append('\r'); break;
                case 't': builder.Append('\t'); break;
                case 'u':
                    builder.Append((char)ushort.Parse(text.AsSpan(i + 1, 4),
                        System.Globalization.NumberStyles.HexNumber,
                        System.Globalization.CultureInfo.InvariantCulture));
                    i += 4;
                    break;
                default:
                    // Covers the quote, backslash and solidus escapes, which stand for the
                    // character itself.
                    builder.Append(c);
                    break;
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Canonical JSON number in the ES6 Number::toString form: shortest
    /// round-trip digits, no leading or trailing zeros, -0 and 0 identical,
    /// exponent notation only outside the plain-decimal range.
    ///
    /// 42, 42.0, 4.2e1, 0.042e3 and 00042.0 are the same JSON number but five
    /// different strings; all of them format identically here.
    /// </summary>
    public static string FormatNumber(double value)
    {
        // Parsing a valid JSON number can still overflow to infinity, which this rejects.
        if (!double.IsFinite(value))
        {
            // JSON cannot carry NaN/Infinity; never silently emit "Infinity".
            throw new ArgumentException("NaN and Infinity are not JSON numbers.", nameof(value));
        }

        if (value == 0d)
        {
            return "0"; // 0, -0, 0.0, 1e-500 underflowing: all one canonical form
        }

        if (value < 0d)
        {
            // Formatting the magnitude and prefixing the sign keeps negatives symmetric with
            // positives.
            return "-" + FormatNumber(-value);
        }

        // "R" gives the shortest digits that round-trip.
        var digits = value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

        // Normalize to "digits x 10^exp": the mantissa and the exponent of an
        // E form are parsed separately.
        var eIndex = digits.IndexOf('E');
        // Example: "1.5E-07" splits into mantissa "1.5" and exponent -7.
        var mantissa = eIndex < 0 ? digits : digits[..eIndex];
        var exp = eIndex < 0
            ? 0
            : int.Parse(digits[(eIndex + 1)..], System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture);

        var dot = mantissa.IndexOf('.');
        var intPart = dot < 0 ? mantissa : mantissa.Remove(dot, 1);
        // pointAt is how many digits lie before the decimal point; for 1.5E-07 it is 1 + -7 = -6,
        // so the value is 0.15e-6.
        var pointAt = (dot < 0 ? mantissa.Length : dot) + exp;

        // Leading zeros shift the point left one place each; trailing zeros do
        // not change the value, so trimming them is exact.
        var leading = intPart.TrimStart('0');
        // Example: "0.042" becomes digits "0042" with pointAt 1; two leading zeros leave "42" with
        // pointAt -1.
        pointAt -= intPart.Length - leading.Length;
        intPart = leading.TrimEnd('0');
        var significant = intPart.Length; // >= 1, since value != 0

        // An integer with no more than 21 digits: 4.2e1 gives "42" with pointAt 2 and prints "42".
        if (significant <= pointAt && pointAt <= 21)
        {
            return intPart + new string('0', pointAt - significant);
        }

        if (0 < pointAt && pointAt <= 21)
        {
            return intPart[..pointAt] + "." + intPart[pointAt..];
        }

        // Small fractions down to 1e-6 stay in plain decimal form; 0.042 prints "0.042".
        if (-6 < pointAt && pointAt <= 0)
        {
            return "0." + new string('0', -pointAt) + intPart;
        }

        // Scientific form: 1e21 prints "1e+21" and 1.5e-7 prints "1.5e-7".
        var e = pointAt - 1;
        return (significant == 1 ? intPart : intPart[..1] + "." + intPart[1..])
            + "e" + (e < 0 ? "-" : "+") + Math.Abs(e).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private static void WriteString(System.Text.StringBuilder builder, string value)
    {
        builder.Append('"');
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            switch (c)
            {
                case '"': builder.Append("\\\""); break;
                case '\\': builder.Append("\\\\"); break;
                case '\b': builder.Append("\\b"); break;
                case '\f': builder.Append("\\f"); break;
                case '\n': builder.Append("\\n"); break;
                case '\r': builder.Append("\\r"); break;
                case '\t': builder.Append("\\t"); break;
                default:
                    if (c < 0x20)
                    {
                        builder.Append("\\u").Append(((int)c).ToString("x4", System.Globalization.CultureInfo.InvariantCulture));
                    }
                    else if (char.IsHighSurrogate(c) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]))
                    {
                        // A valid surrogate pair is copied as-is so the character stays intact.
                        builder.Append(c).Append(value[++i]);
                    }
                    else if (char.IsSurrogate(c))
                    {
                        // A lone surrogate cannot be written as text, so it is escaped instead.
                        builder.Append("\\u").Append(((int)c).ToString("x4", System.Globalization.CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        builder.Append(c);
                    }

                    break;
            }
        }

        builder.Append('"');
    }
}
