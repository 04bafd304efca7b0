namespace AgentPlatform.Application.Skills;

/// <summary>
/// Canonical logical skill runtime names used for dispatch.
/// </summary>
public static class SkillRuntimes
{
    /// <summary>
    /// Names are compared as plain strings during dispatch, so changing a value changes which
    /// runtime matches.
    /// </summary>
    public const string Builtin = "builtin";

    public const string Python = "python";
    public const string JavaScript = "javascript";
    public const string Shell = "shell";

    public const string Composite = "composite";
}
