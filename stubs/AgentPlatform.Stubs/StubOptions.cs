// Part of the stand-ins (see Program.cs): the command-line options they share.
namespace AgentPlatform.Stubs;

internal static class StubOptions
{
    /// <summary>
    /// Each option as "--name value" or "--name=value": its name, the argument as given, and a call
    /// that takes its value (throwing ArgumentException when there is none).
    /// </summary>
    public static IEnumerable<(string Name, string Arg, Func<string> Value)> Parse(string[] args)
    {
        for (var i = 0; i < args.Length; i++)
        {
            var (name, inline) = args[i].StartsWith("--", StringComparison.Ordinal) && args[i].IndexOf('=') is var eq and > 0
                ? (args[i][..eq], args[i][(eq + 1)..])
                : (args[i], (string?)null);
            yield return (name, args[i], () => inline ?? (i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{name} needs a value")));
        }
    }
}
