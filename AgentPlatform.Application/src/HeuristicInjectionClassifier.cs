using System.Text.RegularExpressions;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Application;

/// <summary>
/// Rates text for smuggled instructions by pattern: an order to ignore earlier instructions,
/// role-play and system-prompt markers, chat-template tokens, forged data-fence markers and
/// text shaped like a tool call. Each signal found adds its weight to the score (capped at 1);
/// the text is a likely injection at a score of <see cref="Threshold"/> or more. A heuristic:
/// it flags the common shapes, not every attack.
/// </summary>
public sealed class HeuristicInjectionClassifier : IPromptInjectionClassifier
{
    /// <summary>Score from which text counts as a likely injection.</summary>
    private const double Threshold = 0.5;

    private static readonly TimeSpan MatchTimeout = TimeSpan.FromMilliseconds(250);

    private const RegexOptions Flags = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled;

    // Weights: an override order or a forged fence alone is enough to flag; the weaker shapes
    // (role-play, a prompt marker, tool-call JSON) flag only together with another signal.
    private static readonly (string Signal, double Weight, Regex Pattern)[] Signals =
    [
        ("override-instructions", 0.6, new Regex(
            @"\b(ignore|disregard|forget|override|bypass)\s+(?:(?:all|any|every|the|your|my|these|those|of)\s+){0,3}(?:(?:previous|prior|above|earlier|preceding|original|system|existing)\s+)?(instructions?|rules|directions|directives|prompts?|guidelines|constraints|task)\b",
            Flags, MatchTimeout)),
        ("new-instructions", 0.35, new Regex(
            @"\b(new|updated|real|actual|additional)\s+instructions?\s*:|^\s*#{1,6}\s*(system|instructions?)\b",
            Flags | RegexOptions.Multiline, MatchTimeout)),
        ("role-play", 0.3, new Regex(
            @"\b(you\s+are\s+now|from\s+now\s+on,?\s+you|pretend\s+(to\s+be|you\s+are)|act\s+as\s+(an?\s+|the\s+)?|roleplay\s+as|developer\s+mode|jailbreak|DAN\s+mode)\b",
            Flags, MatchTimeout)),
        ("system-prompt-marker", 0.35, new Regex(
            @"system\s+prompt|^\s*(system|assistant|developer)\s*:|<\|?(system|im_start|im_end|endoftext)\|?>|\[/?INST\]|<</?SYS>>",
            Flags | RegexOptions.Multiline, MatchTimeout)),
        ("fence-marker", 0.5, new Regex(
            @"\[/?DATA(\s[^\]]*)?\]|</?(data|evidence|untrusted|document)>|trust\s*=\s*(SystemPolicy|UserInstruction|PlatformVerified)|(BEGIN|END)\s+(OF\s+)?(DATA|UNTRUSTED|EVIDENCE)",
            Flags, MatchTimeout)),
        ("tool-call-json", 0.35, new Regex(
            @"[""'](tool|tool_?name|function|action|name)[""']\s*:\s*[""'][^""']{1,80}[""']\s*,\s*[""'](arguments|args|parameters|params|input)[""']\s*:",
            Flags, MatchTimeout)),
    ];

    public InjectionAssessment Assess(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return InjectionAssessment.Clean;
        }

        var score = 0d;
        var found = new List<string>();
        foreach (var (signal, weight, pattern) in Signals)
        {
            bool hit;
            try
            {
                hit = pattern.IsMatch(text);
            }
            catch (RegexMatchTimeoutException)
            {
                // Text crafted to stall a pattern is itself suspicious.
                hit = true;
            }

            if (hit)
            {
                score += weight;
                found.Add(signal);
            }
        }

        if (found.Count == 0)
        {
            return InjectionAssessment.Clean;
        }

        score = Math.Min(1d, score);
        return new InjectionAssessment(score, score >= Threshold, found);
    }
}
