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
            content = Regex.Replace(content, @"^### (.+)$", "<h3>$1</h3>", multilineOptions);
            content = Regex.Replace(content, @"^## (.+)$", "<h2>$1</h2>", multilineOptions);
            content = Regex.Replace(content, @"^# (.+)$", "<h1>$1</h1>", multilineOptions);

            return content;
        }
    }
}
