using System.Text.RegularExpressions;
using AgentPlatform.Abstractions;

namespace AgentPlatform.Domain;

/// <summary>
/// A single issue found by static analysis of a skill's source code.
/// </summary>
public sealed record SkillStaticFinding(string Category, string Detail);

/// <summary>
/// Cheap, deterministic, pre-execution checks over a <see cref="ProgrammaticSkill"/>'s
/// source text: embedded secrets, destructive-looking commands, hard-coded
/// absolute paths, and network usage that doesn't match the declared
/// <see cref="SkillPermissionManifest.AllowedNetworkHosts"/> allowlist.
///
/// These are heuristics, not a sandbox or a taint tracker -- they catch the
/// obvious, high-confidence cases. Real containment is the skill runner's job.
/// </summary>
public static class SkillStaticAnalysis
{
    private static readonly Regex Secret = new(
        @"(AKIA[0-9A-Z]{16})|(-----BEGIN [A-Z ]*PRIVATE KEY-----)|((api[_-]?key|secret|password|token)\s*[=:]\s*['""][A-Za-z0-9_\-/+]{12,}['""])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex Destructive = new(
        @"\brm\s+-rf\b|\bdel\s+/[sfq]|\bformat\s|\bDROP\s+(TABLE|DATABASE)\b|\bTRUNCATE\b|shutil\.rmtree|Directory\.Delete|:\s*\(\)\s*\{.*\};",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex AbsolutePath = new(
        @"(?<![\w.])(/(etc|root|home|var|usr|bin|sys|proc)/|[A-Za-z]:\\)",
        RegexOptions.Compiled);

    private static readonly Regex Network = new(
        @"https?://([A-Za-z0-9.\-]+)|socket\.|new\s+HttpClient|requests\.(get|post)|fetch\(|urllib",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static IReadOnlyList<SkillStaticFinding> Analyze(ProgrammaticSkill skill)
    {
        var findings = new List<SkillStaticFinding>();
        var source = skill.SourceCode;

        if (Secret.IsMatch(source))
        {
            findings.Add(new SkillStaticFinding("embedded-secret", "source appears to contain a credential; skills must receive secrets at runtime, never embed them"));
        }

        if (Destructive.IsMatch(source))
        {
            findings.Add(new SkillStaticFinding("destructive-command", "source contains a destructive command pattern"));
        }

        // Reports each occurrence, so one path written twice gives two findings.
        foreach (Match m in AbsolutePath.Matches(source))
        {
            findings.Add(new SkillStaticFinding("hard-coded-path", $"source hard-codes an absolute path ('{m.Value}'); parameterize paths instead"));
        }

        foreach (Match m in Network.Matches(source))
        {
            // Only a literal URL has a recoverable host (group 1). A bare code
            // pattern like HttpClient/requests.get/fetch has no statically
            // knowable target -- and proves nothing about a different URL
            // constructed at runtime, so it must never "subsume" a URL and
            // silence it. A literal host is checked regardless: the analysis is
            // advisory, and a false alarm the planner sees is strictly safer
            // than a missed one.
            string? host = m.Groups[1].Success ? m.Groups[1].Value : null;
            // Host comparison uses whatever comparer AllowedNetworkHosts was built with.
            if (host is not null && !skill.Permissions.AllowedNetworkHosts.Contains(host))
            {
                findings.Add(new SkillStaticFinding("undeclared-network", $"source contacts '{host}' which is not in the skill's AllowedNetworkHosts manifest"));
            }
            else if (host is null && skill.Permissions.AllowedNetworkHosts.Count == 0)
            {
                findings.Add(new SkillStaticFinding("undeclared-network", "source performs network I/O but declares no AllowedNetworkHosts"));
            }
        }

        return findings;
    }
}
