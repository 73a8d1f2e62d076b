using System.Text.RegularExpressions;
using BrasaTor.Markdown;

namespace BrasaTor.Markdown.Parsers
{
    public class HeaderParser : IMarkdownNodeParser
    {
        public int Priority => 80;

        public string Parse(string content, RegexOptions options = RegexOptions.None)
        {
            // Multiline makes ^ and $ match at each line, not only at the ends of the whole
            // content.
            var multilineOptions = options | RegexOptions.Multiline;

            // Deepest level first, although the required space after the hashes already keeps the
            // patterns apart.
            // A line inside code, where no tag comes before </code>, is no heading.
            content = Regex.Replace(content, @"^### (?![^<]*</code>)(.+)$", "<h3>$1</h3>", multilineOptions);
            content = Regex.Replace(content, @"^## (?![^<]*</code>)(.+)$", "<h2>$1</h2>", multilineOptions);
            content = Regex.Replace(content, @"^# (?![^<]*</code>)(.+)$", "<h1>$1</h1>", multilineOptions);

            return content;
        }
    }
}
