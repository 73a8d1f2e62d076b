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
            var html = new MarkdigMarkdownParser().TransformMarkdown(
                "# Title\n\nSome **bold** text.\n\n```csharp\nvar x = 1;\n```\n\n[click](javascript:alert(1))");

            Assert.Contains(">Title</h1>", html);
            Assert.Contains("<strong>bold</strong>", html);
            Assert.Contains("<pre><code class=\"language-csharp\">var x = 1;", html);
            Assert.Contains("<a href=\"#\">click</a>", html);
        }

        [Fact]
        public void ManagerAppliesNodeParsersByPriority()
        {
            var manager = new MarkdownParserManager(new IMarkdownNodeParser[]
            {
                new TextStyleParser(), new HeaderParser(), new CodeBlockParser()
            });

            var html = manager.TransformMarkdown("# Head\nSome **bold** text\n```html\n<b>x</b>\n```");

            Assert.Contains("<h1>Head</h1>", html);
            Assert.Contains("<strong>bold</strong>", html);
            Assert.Contains("<pre><code class=\"language-html\">&lt;b&gt;x&lt;/b&gt;</code></pre>", html);
        }
    }
}
