/*
 * Converts Markdown to HTML with the Markdig library, with raw HTML turned off. After parsing, the
 * syntax tree is walked and the URL of any link or autolink whose scheme is javascript or
 * vbscript, or data on anything that is not an image, is replaced with "#". The tree is then
 * rendered and the whitespace of the resulting HTML is tidied. The pipeline is built once in the
 * constructor and reused for every call.
 */
using Markdig.Extensions.AutoLinks;
using Markdig.Extensions.Mathematics;
using Markdig.Renderers;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace BrasaTor.Markdown
{
    using Markdig;
    using System.Security.Policy;

    public class MarkdigMarkdownParser : IMarkdownHandler
    {
        /// <summary>
        /// Runs of three or more line feeds become two; this depends on the renderer writing bare
        /// \n line ends, which the constructor sets.
        /// </summary>
        private static readonly Regex MultipleNewlines = new Regex(@"\n{3,}(?![^<]*</code>)", RegexOptions.Compiled);
        private static readonly Regex SpaceBetweenTags = new Regex(@">\s*\n\s*<", RegexOptions.Compiled);

        private readonly MarkdownPipeline _pipeline;

        public MarkdigMarkdownParser()
        {
            // DisableHtml makes raw HTML in the input render as escaped text instead of markup.
            var builder = new MarkdownPipelineBuilder()
                .UseAdvancedExtensions()
                .UseEmojiAndSmiley(true)
                .UseTaskLists()
                .UseAutoLinks()
                .UseMathematics()
                .DisableHtml();

            // Renderer output uses \n, so the whitespace regexes never meet \r\n.
            builder.ConfigureNewLine("\n");
            builder.UsePreciseSourceLocation();
            _pipeline = builder.Build();
        }

        /// <summary>
        /// Transforms Markdown content to HTML
        /// </summary>
        public string TransformMarkdown(string content, RegexOptions options = RegexOptions.None)
        {
            if (string.IsNullOrEmpty(content))
                return string.Empty;

            // Parsing first produces a tree, so the loops below can change URLs before anything is
            // rendered.
            var document = Markdig.Markdown.Parse(content, _pipeline);

            foreach (var link in document.Descendants<LinkInline>())
            {
                // Images may keep data: URLs; other links may not.
                if (!IsAllowedUrl(link.Url, link.IsImage))
                    link.Url = "#";
            }

            foreach (var autolink in document.Descendants<AutolinkInline>())
            {
                // Autolinks are always checked as non-images, so a data: autolink becomes "#".
                if (!IsAllowedUrl(autolink.Url, false))
                    autolink.Url = "#";
            }

            string html;
            using (var writer = new StringWriter())
            {
                var renderer = new HtmlRenderer(writer);
                // Setup attaches the pipeline's extension renderers, such as those for math and
                // task lists, to this renderer before it writes the document.
                _pipeline.Setup(renderer);
                renderer.Render(document);
                writer.Flush();
                html = writer.ToString();
            }

            // Cleanup whitespace and newlines; blank lines inside code, where no tag comes before
            // </code>, stay.
            html = MultipleNewlines.Replace(html, "\n\n");
            // Only whitespace holding a line break goes, so a space between inline elements stays.
            html = SpaceBetweenTags.Replace(html, "><");
            html = html.Trim();

            return html;
        }

        private static bool IsAllowedUrl(string url, bool isImage)
        {
            // An empty or missing URL has no scheme and is kept.
            if (string.IsNullOrEmpty(url))
                return true;

            // Whitespace and control characters are removed before the scheme check, so
            // "java\tscript:x" still reads as javascript.
            var normalized = new string(url.Where(c => !char.IsWhiteSpace(c) && !char.IsControl(c)).ToArray());
            var colon = normalized.IndexOf(':');
            if (colon < 0)
                return true;

            var scheme = normalized.Substring(0, colon);
            // A /, ? or # before the first colon means the colon lies inside a path, query or
            // fragment, as in "docs/a:b", so the URL counts as relative and is kept.
            if (scheme.IndexOfAny(new[] { '/', '?', '#' }) >= 0)
                return true;

            return !scheme.Equals("javascript", StringComparison.OrdinalIgnoreCase)
                && !scheme.Equals("vbscript", StringComparison.OrdinalIgnoreCase)
                && (isImage || !scheme.Equals("data", StringComparison.OrdinalIgnoreCase));
        }
    }
}
