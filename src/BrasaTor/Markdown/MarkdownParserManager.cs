/*
 * Chains several node parsers into one Markdown-to-HTML transform: each parser receives the
 * previous parser's output, and higher Priority values run first.
 */
using BrasaTor.Markdown.Parsers;
using System.Collections.Generic;
using System.Linq;

namespace BrasaTor.Markdown
{
    public class MarkdownParserManager : IMarkdownHandler
    {
        private readonly IEnumerable<IMarkdownNodeParser> _parsers;

        public MarkdownParserManager(IEnumerable<IMarkdownNodeParser> parsers)
        {
            // OrderByDescending is lazy, so the order is worked out again on each call; parsers
            // with equal priority keep the order they were given in.
            _parsers = parsers.OrderByDescending(p => p.Priority);
        }

        public string TransformMarkdown(string content, System.Text.RegularExpressions.RegexOptions options = System.Text.RegularExpressions.RegexOptions.None)
        {
            // Apply each parser in order of priority
            foreach (var parser in _parsers)
            {
                content = parser.Parse(content, options);
            }
            return content;
        }
    }
}
