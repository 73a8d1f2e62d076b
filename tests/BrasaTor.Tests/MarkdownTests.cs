/*
 * Checks the Markdown-to-HTML conversion for chat replies, through MarkdigMarkdownParser and
 * through MarkdownParserManager with separate node parsers. Each test feeds a short Markdown
 * string and asserts on fragments of the HTML that comes back. Most of the checks are about link
 * and image targets: script and non-image data schemes must not survive as a link target.
 */
using BrasaTor.Markdown;
using BrasaTor.Markdown.Parsers;
using Xunit;

namespace BrasaTor.Tests
{
    public class MarkdownTests
    {
        [Fact]
        public void MarkdigRendersRepliesAndDisarmsScriptLinks()
        {
            // A single input covers a heading, bold text, a fenced code block and a javascript
            // link.
            var html = new MarkdigMarkdownParser().TransformMarkdown(
                "# Title\n\nSome **bold** text.\n\n```csharp\nvar x = 1;\n```\n\n[click](javascript:alert(1))");

            Assert.Contains(">Title</h1>", html);
            Assert.Contains("<strong>bold</strong>", html);
            Assert.Contains("<pre><code class=\"language-csharp\">var x = 1;", html);
            // The javascript target is replaced by "#" while the link text stays.
            Assert.Contains("<a href=\"#\">click</a>", html);
            Assert.Contains("<strong>bold</strong> <code>x</code> <em>it</em>", new MarkdigMarkdownParser().TransformMarkdown("**bold** `x` *it*"));
        }

        [Fact]
        public void MarkdigAllowsDataUrlsForImagesOnly()
        {
            var parser = new MarkdigMarkdownParser();

            // A data URL survives only as an image source. The same scheme in a link becomes "#",
            // and so does "VBScript:" in mixed case. "docs/a:b" is kept because its colon comes
            // after a path segment, so it is a relative path, not a scheme.
            Assert.Contains("src=\"data:image/png;base64,AAAA\"", parser.TransformMarkdown("![dot](data:image/png;base64,AAAA)"));
            Assert.Contains("href=\"#\"", parser.TransformMarkdown("[page](data:text/html;base64,AAAA)"));
            Assert.Contains("href=\"#\"", parser.TransformMarkdown("[run](VBScript:msgbox)"));
            Assert.Contains("href=\"docs/a:b\"", parser.TransformMarkdown("[docs](docs/a:b)"));
        }

        [Fact]
        public void TextStyleParserLinksOnlySafeUrls()
        {
            var html = new TextStyleParser().Parse("[site](https://example.org) and [trap](javascript:run) and *it*");

            // Unlike Markdig, TextStyleParser drops an unsafe link entirely and leaves only its
            // text.
            Assert.Equal("<a href=\"https://example.org\">site</a> and trap and <em>it</em>", html);
        }

        [Fact]
        public void ManagerAppliesNodeParsersByPriority()
        {
            // The parsers are passed in a deliberately mixed order; the results below rely on the
            // manager ordering them itself.
            var manager = new MarkdownParserManager(new IMarkdownNodeParser[]
            {
                new TextStyleParser(), new HeaderParser(), new CodeBlockParser()
            });

            var html = manager.TransformMarkdown("# Head\nSome **bold** text\n```html\n<b>x</b>\n```");

            Assert.Contains("<h1>Head</h1>", html);
            Assert.Contains("<strong>bold</strong>", html);
            // HTML inside a code block comes out escaped, not as markup.
            Assert.Contains("<pre><code class=\"language-html\">&lt;b&gt;x&lt;/b&gt;</code></pre>", html);
            // Inside a fenced block, bold, link and heading syntax stay literal; inline code
            // likewise keeps "*x*" as it is.
            Assert.Equal("<pre><code class=\"language-sh\">echo **hi** [a](b)\n# note</code></pre>\nrun <code>*x*</code>",
                manager.TransformMarkdown("```sh\necho **hi** [a](b)\n# note\n```\nrun `*x*`"));
        }
    }
}
