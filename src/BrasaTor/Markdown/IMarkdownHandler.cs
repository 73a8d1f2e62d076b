/*
 * Contract for turning markdown text into a transformed string, with optional regex options.
 */
using System.Text.RegularExpressions;

namespace BrasaTor.Markdown
{
    public interface IMarkdownHandler
    {
        string TransformMarkdown(string content, RegexOptions options = RegexOptions.None);
    }
}
