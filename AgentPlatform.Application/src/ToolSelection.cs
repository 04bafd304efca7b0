using AgentPlatform.Abstractions;

namespace AgentPlatform.Application;

/// <summary>
/// Selects the tools worth showing the model for the current judgment, so the catalog scales with
/// the deployment instead of being sent whole — every turn of every task. Matching is pure lexical
/// relevance between the goal and step text. The current step's declared tool is ranked first.
/// </summary>
public static class ToolSelection
{
    /// <summary>
    /// Lexical relevance tokens for matching: lowercase ASCII words of three or more characters.
    /// Tokenising by word (instead of by 3-character substring) keeps short everyday words — "git",
    /// "log", "fix", "bug" — from matching unrelated tools; multi-word needs are covered by the
    /// step's declared tool, which is ranked first.
    /// </summary>
    public static HashSet<string> RelevanceTokens(string text)
    {
        var tokens = new HashSet<string>(StringComparer.Ordinal);
        var word = new System.Text.StringBuilder();
        foreach (var c in text)
        {
            var lower = char.ToLowerInvariant(c);
            if ((lower is >= 'a' and <= 'z') || (lower is >= '0' and <= '9'))
            {
                word.Append(lower);
                continue;
            }

            // Runs shorter than three characters are dropped, so "to" or "a1" never become tokens.
            if (word.Length >= 3)
            {
                tokens.Add(word.ToString());
            }

            word.Clear();
        }

        // The trailing word has no delimiter after it, so it must be flushed here or it would be
        // lost.
        if (word.Length >= 3)
        {
            tokens.Add(word.ToString());
        }

        return tokens;
    }

    public static IReadOnlyList<ToolDefinition> ForStep(
        IReadOnlyList<ToolDefinition> tools,
        string goal,
        string stepText,
        string? stepTool,
        int limit)
    {
        // A limit of zero or less disables filtering, and a catalog already within the limit is
        // returned as the same list instance.
        if (limit <= 0 || tools.Count <= limit)
        {
            return tools;
        }

        // Goal and step text are joined by a space so the last goal word and the first step word
        // do not merge into one token.
        var query = RelevanceTokens(goal + " " + stepText);
        return tools
            .Select((tool, index) => (
                tool,
                score: RelevanceTokens(tool.Name + " " + tool.Description).Count(query.Contains)
                       + (stepTool is not null && tool.Name == stepTool ? 1000 : 0),
                index))
            .OrderByDescending(x => x.score)
            .ThenBy(x => x.index)
            .Take(limit)
            .OrderBy(x => x.index)
            .Select(x => x.tool)
            .ToList();
    }
}
