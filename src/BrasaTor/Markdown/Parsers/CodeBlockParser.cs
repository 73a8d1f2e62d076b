using System.Text;
using System.Text.RegularExpressions;
using System.Net;

namespace BrasaTor.Markdown.Parsers
{
    public class CodeBlockParser : IMarkdownNodeParser
    {
        public int Priority => 100;

        /// <summary>
        /// The closing fence must repeat the opening backticks exactly (\1), and a backtick next to
        /// either fence stops the match.
        /// </summary>
        private static readonly Regex FencedCodeBlockRegex = new Regex(
            @"(?<!`)(```+)(?<lang>\w*)\r?\n(?<code>[\s\S]*?)\r?\n\1(?!`)",
            RegexOptions.Multiline | RegexOptions.Compiled);

        /// <summary>
        /// A single-backtick span; a backtick preceded by a backslash counts as part of the
        /// content.
        /// </summary>
        private static readonly Regex InlineCodeRegex = new Regex(
            @"(?<!`)`(?!`)((?:[^`]|(?<=\\)`))+`(?!`)",
            RegexOptions.Compiled);

        public string Parse(string content, RegexOptions options = RegexOptions.None)
        {
            var result = new StringBuilder();
            var position = 0;

            // First, process fenced code blocks
            foreach (Match match in FencedCodeBlockRegex.Matches(content))
            {
                // Text between fenced blocks goes through inline parsing, which also HTML-encodes
                // it.
                result.Append(ParseInline(content.Substring(position, match.Index - position)));
                result.Append(RenderCodeBlock(match));
                position = match.Index + match.Length;
            }

            result.Append(ParseInline(content.Substring(position)));
            return result.ToString();
        }

        private static string RenderCodeBlock(Match match)
        {
            var language = !string.IsNullOrWhiteSpace(match.Groups["lang"].Value) 
                ? match.Groups["lang"].Value 
                : "plaintext";
                
            // Surrounding line breaks are dropped; the first code line keeps its indentation.
            var code = match.Groups["code"].Value.Trim('\r', '\n');
            
            // Handle escaped backticks within the code
            code = code.Replace("\\`", "`");
            
            // Encode HTML in the code block
            code = WebUtility.HtmlEncode(code);
            
            return $"<pre><code class=\"language-{language}\">{code}</code></pre>";
        }

        // Then, process inline code; the text around it is encoded as plain text
        private static string ParseInline(string text)
        {
            var result = new StringBuilder();
            var position = 0;

            foreach (Match match in InlineCodeRegex.Matches(text))
            {
                // Text outside code is HTML-encoded here, so later parsers work on encoded text.
                result.Append(WebUtility.HtmlEncode(text.Substring(position, match.Index - position)));

                // Trim('`') strips every backtick at both ends, including an escaped backtick at
                // the end.
                var code = match.Value.Trim('`');
                
                // Handle escaped backticks within the code
                code = code.Replace("\\`", "`");
                
                // Encode HTML in the code inline
                code = WebUtility.HtmlEncode(code);
                
                result.Append($"<code>{code}</code>");
                position = match.Index + match.Length;
            }

            result.Append(WebUtility.HtmlEncode(text.Substring(position)));
            return result.ToString();
        }
    }
}
