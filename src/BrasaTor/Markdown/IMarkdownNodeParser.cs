/*
 * Contract for a single markdown rewriting step, with a Priority number for ordering.
 */
using System.Text.RegularExpressions;

namespace BrasaTor.Markdown
{
    public interface IMarkdownNodeParser
    {
        string Parse(string content, RegexOptions options = RegexOptions.None);
        int Priority { get; }
    }
}
