using System.Net;
using System.Text;

namespace AgentPlatform.Tools.Toolkit;

/// <summary>
/// The readable text of HTML, for the web tools: scripts, styles and comments dropped, block
/// elements turned into line breaks, other tags removed, entities decoded and blank runs collapsed.
/// One forward scan, so a hostile page cannot make it slow.
/// </summary>
internal static class HtmlText
{
    private static readonly HashSet<string> Invisible = new(StringComparer.OrdinalIgnoreCase)
        { "script", "style", "noscript", "template", "svg", "iframe", "object", "canvas", "title" };

    private static readonly HashSet<string> Blocks = new(StringComparer.OrdinalIgnoreCase)
    {
        "br", "p", "div", "section", "article", "header", "footer", "nav", "aside", "main", "h1", "h2", "h3", "h4", "h5", "h6",
        "ul", "ol", "dl", "dt", "dd", "tr", "table", "thead", "tbody", "blockquote", "pre", "hr", "figure", "figcaption",
        "form", "fieldset", "details", "summary", "address", "body", "html",
    };

    /// <summary>The text of a whole HTML document or fragment, and its title when it has one.</summary>
    public static (string Text, string? Title) ToText(string html)
    {
        var text = new StringBuilder(Math.Min(html.Length, 1 << 20));
        string? title = null;
        var nextGt = -2; // the next '>' at or after the scan, -1 when there is none
        var i = 0;
        while (i < html.Length)
        {
            var c = html[i];
            if (c != '<' || i + 1 >= html.Length)
            {
                text.Append(c);
                i++;
                continue;
            }

            if (string.CompareOrdinal(html, i, "<!--", 0, 4) == 0)
            {
                var end = html.IndexOf("-->", i + 4, StringComparison.Ordinal);
                i = end < 0 ? html.Length : end + 3;
                continue;
            }

            var next = html[i + 1];
            var closing = next == '/';
            var nameStart = closing ? i + 2 : i + 1;
            if (!(nameStart < html.Length && (char.IsAsciiLetter(html[nameStart]) || (!closing && next is '!' or '?'))))
            {
                text.Append(c); // a bare '<' in text, such as "a < b"
                i++;
                continue;
            }

            if (nextGt != -1 && nextGt < i)
            {
                nextGt = html.IndexOf('>', i);
            }

            if (nextGt < 0)
            {
                break; // an unclosed tag runs to the end: nothing after it is text
            }

            var nameEnd = nameStart;
            while (nameEnd < nextGt && (char.IsAsciiLetterOrDigit(html[nameEnd]) || html[nameEnd] == '-'))
            {
                nameEnd++;
            }

            var name = html[nameStart..nameEnd];
            i = nextGt + 1;
            if (!closing && Invisible.Contains(name) && html[nextGt - 1] != '/')
            {
                // Everything up to the matching end tag is skipped; the title is kept aside.
                var end = html.IndexOf("</" + name, i, StringComparison.OrdinalIgnoreCase);
                var inner = end < 0 ? html[i..] : html[i..end];
                if (title is null && name.Equals("title", StringComparison.OrdinalIgnoreCase))
                {
                    title = Collapse(WebUtility.HtmlDecode(inner)) is { Length: > 0 } t ? t : null;
                }

                i = end < 0 ? html.Length : end;
                continue;
            }

            if (name.Equals("li", StringComparison.OrdinalIgnoreCase))
            {
                // Each item starts a line of its own; the end tag adds nothing, so items stay together.
                text.Append(closing ? "" : "\n- ");
            }
            else if (Blocks.Contains(name))
            {
                text.Append('\n');
            }
            else if (name.Equals("td", StringComparison.OrdinalIgnoreCase) || name.Equals("th", StringComparison.OrdinalIgnoreCase))
            {
                text.Append(' ');
            }
        }

        var lines = new StringBuilder(text.Length);
        var blank = 0;
        foreach (var raw in WebUtility.HtmlDecode(text.ToString()).Split('\n'))
        {
            var line = Collapse(raw);
            blank = line.Length == 0 ? blank + 1 : 0;
            if (blank <= 1)
            {
                lines.Append(line).Append('\n');
            }
        }

        return (lines.ToString().Trim(), title);
    }

    /// <summary>One line of text from an HTML fragment, such as a search snippet with &lt;strong&gt; marks.</summary>
    public static string Inline(string? html) =>
        string.IsNullOrEmpty(html) ? string.Empty : Collapse(ToText(html).Text.Replace('\n', ' '));

    private static string Collapse(string line)
    {
        var collapsed = new StringBuilder(line.Length);
        foreach (var c in line)
        {
            var space = char.IsWhiteSpace(c) || c == '\u200B';
            if (!space)
            {
                collapsed.Append(c);
            }
            else if (collapsed.Length > 0 && collapsed[^1] != ' ')
            {
                collapsed.Append(' ');
            }
        }

        return collapsed.ToString().TrimEnd();
    }
}
