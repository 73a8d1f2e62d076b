/*
 * Turns Markdown bold, italic and link syntax into HTML tags with regular expressions, leaving
 * markup untouched where a </code> follows without any tag in between. A link whose scheme is
 * javascript, vbscript or data is replaced by its text alone.
 */
using System;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace BrasaTor.Markdown.Parsers
{
    public class TextStyleParser : IMarkdownNodeParser
    {
        public int Priority => 50;

        /// <summary>
        /// Bold runs before italic: given "**a**", the italic pattern on its own would match the
        /// inner "*a*" and produce "*&lt;em&gt;a&lt;/em&gt;*".
        /// </summary>
        public string Parse(string content, RegexOptions options = RegexOptions.None)
        {
            // Markup inside code, where no tag comes before </code>, is left as it is.
            // Bold
            content = Regex.Replace(content, @"\*\*(?![^<]*</code>)([^\*]+)\*\*", "<strong>$1</strong>", options);

            // Italic
            content = Regex.Replace(content, @"\*(?![^<]*</code>)([^\*]+)\*", "<em>$1</em>", options);

            // Links
            content = Regex.Replace(content,
                @"\[(?![^<]*</code>)([^\]]+)\]\(([^\)]+)\)",
                match => IsAllowedUrl(WebUtility.HtmlDecode(match.Groups[2].Value))
                    ? $"<a href=\"{match.Groups[2].Value}\">{match.Groups[1].Value}</a>"
                    : match.Groups[1].Value,
                options);

            return content;
        }

        /// <summary>
        /// The caller HTML-decodes the URL first, so an entity-encoded colon counts as a colon.
        /// Unlike the Markdig parser, this check refuses data: for every link.
        /// </summary>
        private static bool IsAllowedUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
                return true;

            var normalized = new string(url.Where(c => !char.IsWhiteSpace(c) && !char.IsControl(c)).ToArray());
            var colon = normalized.IndexOf(':');
            if (colon < 0)
                return true;

            var scheme = normalized.Substring(0, colon);
            if (scheme.IndexOfAny(new[] { '/', '?', '#' }) >= 0)
                return true;

            return !scheme.Equals("javascript", StringComparison.OrdinalIgnoreCase)
                && !scheme.Equals("vbscript", StringComparison.OrdinalIgnoreCase)
                && !scheme.Equals("data", StringComparison.OrdinalIgnoreCase);
        }
    }
}
