using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>
/// The readable text of HTML, for the web tools: scripts, styles and comments dropped, block
/// elements turned into line breaks, other tags removed, entities decoded and blank runs collapsed.
/// </summary>
internal static partial class HtmlText
{
    /// <summary>The page's title, decoded; null when it has none.</summary>
    public static string? Title(string html) =>
        TitleElement().Match(html) is { Success: true } match && Collapse(WebUtility.HtmlDecode(StripTags(match.Groups[1].Value))) is { Length: > 0 } title
            ? title
            : null;

    /// <summary>The text of a whole HTML document or fragment.</summary>
    public static string ToText(string html)
    {
        var text = Comment().Replace(html, " ");
        text = Invisible().Replace(text, " ");
        text = ListItem().Replace(text, "\n- ");
        text = Break().Replace(text, "\n");
        text = Cell().Replace(text, " ");
        text = StripTags(text);
        text = WebUtility.HtmlDecode(text);

        var lines = new StringBuilder(text.Length);
        var blank = 0;
        foreach (var raw in text.Split('\n'))
        {
            var line = Collapse(raw);
            blank = line.Length == 0 ? blank + 1 : 0;
            if (blank <= 1)
            {
                lines.Append(line).Append('\n');
            }
        }

        return lines.ToString().Trim();
    }

    /// <summary>One line of text from an HTML fragment, such as a search snippet with &lt;strong&gt; marks.</summary>
    public static string Inline(string? html) =>
        string.IsNullOrEmpty(html) ? string.Empty : Collapse(WebUtility.HtmlDecode(StripTags(html)).Replace('\n', ' '));

    private static string StripTags(string html) => Tag().Replace(html, string.Empty);

    private static string Collapse(string line) => Space().Replace(line, " ").Trim();

    [GeneratedRegex(@"<title\b[^>]*>(.*?)</title\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex TitleElement();

    [GeneratedRegex(@"<!--.*?(-->|$)", RegexOptions.Singleline)]
    private static partial Regex Comment();

    [GeneratedRegex(@"<(script|style|noscript|template|svg|head|iframe|object|canvas)\b[^>]*>.*?(</\1\s*>|$)", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex Invisible();

    [GeneratedRegex(@"<li\b[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex ListItem();

    [GeneratedRegex(@"</?(br|p|div|section|article|header|footer|nav|aside|main|h[1-6]|ul|ol|li|dl|dt|dd|tr|table|thead|tbody|blockquote|pre|hr|figure|figcaption|form|fieldset|details|summary|address)\b[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex Break();

    [GeneratedRegex(@"</?(td|th)\b[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex Cell();

    [GeneratedRegex(@"</?[a-zA-Z][^>]*>|<![^>]*>|<\?[^>]*>")]
    private static partial Regex Tag();

    [GeneratedRegex(@"[ \t\r\f\v\u00A0\u200B]+")]
    private static partial Regex Space();
}
