using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using BrasaTor.Data.Models;
using BrasaTor.Markdown;
using BrasaTor.Options;
using BrasaTor.Services.Interfaces;
using Microsoft.VisualStudio.PlatformUI;
using Microsoft.VisualStudio.Shell;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using Community.VisualStudio.Toolkit;
using System.Security.Cryptography;

namespace BrasaTor.Utils
{
    /// <summary>
    /// Provides a WPF-based web view wrapper for rendering chat messages with markdown support.
    /// </summary>
    public class WebViewWrapper : IContentRenderer, IDisposable
    {
        private const string MARKDOWN_HOST = "markdown-editor-host";
        private const string BROWSING_HOST = "browsing-file-host";
        private bool _isInitializing;
        private bool _isNavigating;
        private readonly IMarkdownHandler _markdownHandler;

        public bool IsInitialized { get; private set; }

        public event EventHandler Initialized;

        /// <summary>
        /// Message cache to track streaming updates
        /// </summary>
        private readonly Dictionary<string, CachedMessage> _messageCache = new();

        public WebView2 WebView { get; } = new WebView2
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0),
            Visibility = Visibility.Hidden
        };

        private TaskCompletionSource<bool> _initializationComplete = new TaskCompletionSource<bool>();
        private TaskCompletionSource<bool> _navigationComplete = new TaskCompletionSource<bool>();
        private readonly SemaphoreSlim _navigationSemaphore = new SemaphoreSlim(1, 1);

        public WebViewWrapper(IMarkdownHandler markdownHandler)
        {
            _markdownHandler = markdownHandler;
            WebView.Initialized += OnBrowserInitialized;
            WebView.NavigationStarting += OnBrowserNavigationStarting;
            WebView.NavigationCompleted += OnBrowserNavigationCompleted;
            WebView.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, VsBrushes.ToolWindowBackgroundKey);
            WebView.WebMessageReceived += OnWebMessageReceived;
        }


        public void Dispose()
        {
            WebView.Initialized -= OnBrowserInitialized;
            WebView.NavigationStarting -= OnBrowserNavigationStarting;
            WebView.NavigationCompleted -= OnBrowserNavigationCompleted;
            WebView.WebMessageReceived -= OnWebMessageReceived;
            _navigationSemaphore.Dispose();
            WebView.Dispose();
        }

        public async Task UpdateBrowserAsync(string html)
        {
            try
            {
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

                if (_isInitializing || !IsInitialized)
                {
                    await _initializationComplete.Task;
                }

                if (WebView.CoreWebView2 == null)
                {
                    await InitializeWebViewAsync();
                }

                await RenderContentAsync(html);
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        public async Task RenderContent(IEnumerable<Message> messages)
        {
            if (!IsInitialized)
            {
                await _initializationComplete.Task;
            }

            try
            {
                var htmlBuilder = new StringBuilder();
                htmlBuilder.AppendLine("<div class=\"chat-container\">");

                foreach (var message in messages)
                {
                    var cssClass = message.Role == "assistant" ? "assistant-message" : "user-message";
                    var messageId = $"message-{message.Id}";

                    htmlBuilder.AppendLine($"<div id=\"{messageId}\" class=\"{cssClass}\">");
                    if (string.IsNullOrEmpty(message.Content) && message.Role == "assistant")
                    {
                        htmlBuilder.AppendLine(@"    <div class=""message-content typing-animation"">
                        <span class=""dot""></span>
                        <span class=""dot""></span>
                        <span class=""dot""></span>
                    </div>");
                    }
                    else
                    {
                        var content = TransformCodeBlocks(message.Content);
                        htmlBuilder.AppendLine($"    <div class=\"message-content\">{content}</div>");
                    }
                    htmlBuilder.AppendLine("</div>");
                }

                htmlBuilder.AppendLine("</div>");

                // Check if template is loaded, build if necessary
                if (!await IsTemplateLoadedAsync())
                {
                    var html = BuildHtmlTemplate();
                    html = html
                        .Replace("<head>", BuildHeaderHtml(LoadThemeStyles(DetermineTheme())))
                        .Replace("[content]", htmlBuilder.ToString())
                        .Replace("[title]", "Markdown Preview");

                    await NavigateToContent(html);
                    await Task.Delay(100); // Give time for rendering
                    await ScrollToBottomAsync();
                    return;
                }

                // Update existing content
                var escapedHtml = EscapeHtmlForScript(htmlBuilder.ToString())
                    .Replace("`", "\\`")
                    .Replace("${", "\\${");
                await WebView.ExecuteScriptAsync($@"
                    (function() {{
                        const content = document.getElementById('___markdown-content___');
                        content.innerHTML = `{escapedHtml}`;
                        if (typeof Prism !== 'undefined') {{
                            Prism.highlightAllUnder(content);
                        }}
                        setTimeout(() => {{
                            const container = document.querySelector('.chat-container');
                            const lastMessage = container.lastElementChild;
                            if (lastMessage) {{
                                lastMessage.scrollIntoView({{ behavior: 'instant', block: 'end' }});
                            }}
                        }}, 100);
                    }})();
                ");
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        public async Task RenderErrorMessages(string errorMessage)
        {
            var message = new Message
            {
                Id = -1,
                Role = "assistant",
                Content = errorMessage
            };

            await RenderContent(new[] { message });
        }

        private string BuildChatHtml(IEnumerable<Message> messages)
        {
            var htmlBuilder = new StringBuilder();
            htmlBuilder.AppendLine("<div class=\"chat-container\">");

            foreach (var message in messages)
            {
                var cssClass = message.Role == "assistant" ? "assistant-message" : "user-message";

                htmlBuilder.AppendLine($"<div class=\"{cssClass}\">");
                if (string.IsNullOrEmpty(message.Content) && message.Role == "assistant")
                {
                    htmlBuilder.AppendLine(@"    <div class=""message-content typing-animation"">
                    <span class=""dot""></span>
                    <span class=""dot""></span>
                    <span class=""dot""></span>
                </div>");
                }
                else
                {
                    var content = TransformCodeBlocks(message.Content);
                    htmlBuilder.AppendLine($"    <div class=\"message-content\">{content}</div>");
                }
                htmlBuilder.AppendLine("</div>");
            }

            htmlBuilder.AppendLine("</div>");

            return $"{htmlBuilder}";
        }

        private string TransformCodeBlocks(string content)
        {
            if (string.IsNullOrEmpty(content)) return string.Empty;

            return Regex.Replace(
                    Regex.Replace(
                        _markdownHandler.TransformMarkdown(content),
                        @"<pre><code class=""language-(\w+)"">",
                        @"<pre class=""line-numbers""><code class=""language-$1"">"
                    ),
                    @"<pre><code>",
                    @"<pre class=""line-numbers""><code class=""language-plaintext"">"
                );
        }

        private static string GetChatStyles(bool useLightTheme)
        {
            return $@"
<style>
.chat-container {{
    padding: 20px;
    font-family: system-ui, -apple-system, sans-serif;
    height: calc(100vh - 40px);
    overflow-y: auto;
    scroll-behavior: smooth;
}}
.user-message, .assistant-message {{
    margin-bottom: 20px;
    padding: 10px 15px;
    border-radius: 8px;
    max-width: 80%;
}}
.user-message {{
    margin-left: auto;
    background-color: #007acc;
    color: white;
}}
.assistant-message {{
    margin-right: auto;
    background-color: #2d2d2d;
    color: white;
}}
.message-content {{
    white-space: pre-wrap;
    word-wrap: break-word;
}}
/* Code block styles */
pre[class*=""language-""] {{
    margin: 1em 0;
    padding: 1em;
    overflow: auto;
    border-radius: 4px;
    background: #000000 !important;
}}
code[class*=""language-""] {{
    color: #d4d4d4;
    text-shadow: none;
    font-family: Consolas, Monaco, 'Andale Mono', monospace;
    font-size: 0.9em;
    text-align: left;
    white-space: pre;
    word-spacing: normal;
    word-break: normal;
    word-wrap: normal;
    line-height: 1.5;
    background-color: #000000 !important;
    border-radius: 3px;
}}

pre[class*=""language-""] > code[class*=""language-""] {{
    background: none !important;
}}

.token.comment,
.token.prolog,
.token.doctype,
.token.cdata {{
    color: #6a9955;
}}

.token.punctuation {{
    color: #d4d4d4;
}}

.token.property,
.token.tag,
.token.boolean,
.token.number,
.token.constant,
.token.symbol,
.token.deleted {{
    color: #b5cea8;
}}

.token.selector,
.token.attr-name,
.token.string,
.token.char,
.token.builtin,
.token.inserted {{
    color: #ce9178;
}}

.typing-animation {{
    display: flex !important;
    align-items: center !important;
    gap: 5px !important;
    padding: 5px 8px !important;
    min-height: 24px !important;
    width: fit-content !important;
}}

.typing-animation .dot {{
    width: 6px !important;
    height: 6px !important;
    background: {(useLightTheme ? "#333333" : "#ffffff")} !important;
    border-radius: 50% !important;
    display: inline-block !important;
    animation: wave 1.3s linear infinite !important;
    opacity: 0.7 !important;
}}
.typing-animation .dot:nth-child(2) {{
    animation-delay: -1.1s !important;
}}
.typing-animation .dot:nth-child(3) {{
    animation-delay: -0.9s !important;
}}
@keyframes wave {{
    0%, 60%, 100% {{
        transform: translateY(0);
    }}
    30% {{
        transform: translateY(-4px);
    }}
}}

html, body {{ margin: 0; padding: 0; height: 100%; }}
body {{ background-color: var(--vscode-editor-background); color: var(--vscode-editor-foreground); }}
.chat-container {{
    padding: 20px;
    font-family: system-ui, -apple-system, sans-serif;
    height: 100%;
    overflow-y: auto;
}}
.user-message, .assistant-message {{
    margin-bottom: 20px;
    padding: 10px 15px;
    border-radius: 8px;
    max-width: 80%;
}}
.user-message {{
    margin-left: auto;
    background-color: #007acc;
    color: white;
}}
.assistant-message {{
    margin-right: auto;
    background-color: #2d2d2d;
    color: white;
}}
.message-content {{
    white-space: pre-wrap;
    word-wrap: break-word;
}}
.message-content pre {{
    margin: 1em 0;
    padding: 1em;
    border-radius: 4px;
    background: #1e1e1e;
    overflow-x: auto;
}}
.message-content code {{
    font-family: Consolas, Monaco, 'Andale Mono', monospace;
    font-size: 0.9em;
}}
</style>";
        }

        private static string GetExecutablePath()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        private void OnBrowserInitialized(object sender, EventArgs e)
        {
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                try
                {
                    await InitializeWebViewAsync();
                }
                catch (Exception ex)
                {
                }
            }).FireAndForget();
        }

        private async Task InitializeWebViewAsync()
        {
            if (_isInitializing)
            {
                await _initializationComplete.Task;
                return;
            }

            try
            {
                _isInitializing = true;
                await ThreadHelper.JoinableTaskFactory.SwitchToMainThreadAsync();

                var localData = Path.Combine(Path.GetTempPath(), Assembly.GetExecutingAssembly().GetName().Name);
                var environment = await CoreWebView2Environment.CreateAsync(null, localData);

                if (WebView.CoreWebView2 == null)
                {
                    await WebView.EnsureCoreWebView2Async(environment);
                    ConfigureVirtualHosts();

                    WebView.Visibility = Visibility.Visible;
                    IsInitialized = true;
                    Initialized?.Invoke(this, EventArgs.Empty);

                    // Initial content render
                    await RenderInitialContent();
                }

                _initializationComplete.TrySetResult(true);
            }
            catch (Exception ex)
            {
                _initializationComplete.TrySetException(ex);
                throw;
            }
            finally
            {
                _isInitializing = false;
            }
        }

        private async Task RenderInitialContent()
        {
            var html = BuildHtmlTemplate();
            var content = "<div class=\"chat-container\"></div>";

            html = html
                .Replace("<head>", BuildHeaderHtml(LoadThemeStyles(DetermineTheme())))
                .Replace("[content]", content)
                .Replace("[title]", "Markdown Preview");

            await NavigateToContent(html);
        }

        private async Task NavigateToContent(string html)
        {
            await _navigationSemaphore.WaitAsync();
            try
            {
                if (_isNavigating)
                {
                    await _navigationComplete.Task;
                }

                _isNavigating = true;
                _navigationComplete = new TaskCompletionSource<bool>();

                WebView.NavigateToString(html);
                await _navigationComplete.Task;
            }
            finally
            {
                _navigationSemaphore.Release();
            }
        }

        private async Task RenderNewContent(string html)
        {
            try
            {             
                if (WebView.CoreWebView2 == null)
                {
                    await _initializationComplete.Task;
                }

                var content = html;
                html = BuildHtmlTemplate();
                html = html
                    .Replace("<head>", BuildHeaderHtml(LoadThemeStyles(DetermineTheme())))
                    .Replace("[content]", content)
                    .Replace("[title]", "Markdown Preview");

                await NavigateToContent(html);
                return;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        private void ConfigureVirtualHosts()
        {
            var browseLocation = GetExecutablePath();

            WebView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                MARKDOWN_HOST,
                browseLocation,
                CoreWebView2HostResourceAccessKind.Allow
            );

            WebView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                BROWSING_HOST,
                browseLocation,
                CoreWebView2HostResourceAccessKind.Allow
            );
        }

        private void OnBrowserNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                if (ShouldSkipNavigation(e.Uri)) return;

                e.Cancel = true;
                await HandleNavigation(e.Uri);
            }).FireAndForget();
        }

        private static bool ShouldSkipNavigation(string uri)
        {
            return uri == null || uri.StartsWith("data:text/html;");
        }

        private Task HandleNavigation(string uriString)
        {
            var uri = new Uri(uriString);
            if (uri.Authority != BROWSING_HOST && uri.IsAbsoluteUri && uri.Scheme.StartsWith("http"))
            {
                Process.Start(uri.ToString());
            }
            return Task.CompletedTask;
        }

        private async Task FixAnchorLinksAsync()
        {
            await WebView.ExecuteScriptAsync(GetAnchorFixScript());
        }

        private static string GetAnchorFixScript() => @"
        for (const anchor of document.links) {
            if (anchor != null && anchor.protocol == 'file:') {
                var pathName = null, hash = anchor.hash;
                if (hash != null) {
                    pathName = anchor.pathname;
                    anchor.hash = null;
                    anchor.pathname = '';
                }
                anchor.protocol = 'about:';

                if (hash != null) {
                    if (pathName == null || pathName.endsWith('/')) {
                        pathName = 'blank';
                    }
                    anchor.pathname = pathName;
                    anchor.hash = hash;
                }
            }
        }";

        private async Task<bool> IsTemplateLoadedAsync()
        {
            try
            {
                var result = await WebView.ExecuteScriptAsync(
                    "document.getElementById(\"___markdown-content___\") !== null;"
                );
                return result == "true";
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        private async Task RenderContentAsync(string html)
        {
            try
            {
                if (await IsTemplateLoadedAsync())
                {
                    await UpdateExistingContent(html);
                    return;
                }
                await RenderNewContent(html);
                return;
            }
            catch (Exception ex)
            {
                throw;
            }
        }

        private async Task UpdateExistingContent(string html)
        {
            const int maxRetries = 3;
            var currentRetry = 0;

            while (currentRetry < maxRetries)
            {
                try
                {
                    if (WebView.CoreWebView2 == null)
                    {
                        await _initializationComplete.Task;
                    }

                    var escapedHtml = EscapeHtmlForScript(html);

                    var containerExists = await WebView.ExecuteScriptAsync(
                        "document.querySelector('.chat-container') !== null;"
                    );

                    if (containerExists != "true")
                    {
                        await RenderNewContent(html);
                        break;
                    }

                    var result = await WebView.ExecuteScriptAsync($@"
                    try {{
                        document.getElementById('___markdown-content___').innerHTML = ""{escapedHtml}"";
                        true;
                    }} catch (e) {{
                        console.error(e);
                        false;
                    }}");

                    if (result != "true")
                    {
                        throw new Exception("Failed to update content");
                    }

                    await WebView.ExecuteScriptAsync("Prism.highlightAll();");
                    await WebView.ExecuteScriptAsync("mermaid.init(undefined, document.querySelectorAll('.mermaid'));");
                    await FixAnchorLinksAsync();
                    await ScrollToBottomAsync();
                    break;
                }
                catch (Exception ex)
                {
                    currentRetry++;
                    if (currentRetry >= maxRetries)
                    {
                        await RenderNewContent(html);
                        break;
                    }
                    await Task.Delay(500 * currentRetry);
                }
            }
            return;
        }

        private async Task ScrollToBottomAsync()
        {
            await WebView.ExecuteScriptAsync(@"
            window.scrollTo(0, document.body.scrollHeight);
            document.documentElement.scrollTop = document.documentElement.scrollHeight;
        ");
        }

        private static string EscapeHtmlForScript(string html) =>
            html.Replace("\\", "\\\\")
                .Replace("\r", "\\r")
                .Replace("\n", "\\n")
                .Replace("\"", "\\\"");

        private string BuildHtmlTemplate()
        {
            return @"
<!DOCTYPE html>
<html>
<head>
</head>
<body>
    <div id=""___markdown-content___"" class=""markdown-body"">
        [content]
    </div>
    <script src=""https://markdown-editor-host/utils/prism.js""></script>
    <script>
        let isScrolling = false;
        let scrollTimeout = null;
        let lastScrollPosition = 0;

        const messageCache = {
            highlightNewCodeBlock(code, language) {
                if (!Prism.languages[language]) {
                    console.warn(`Language '${language}' not found, falling back to plaintext`);
                    language = 'plaintext';
                }
                return Prism.highlight(code, Prism.languages[language], language);
            },
            
            updateMessageContent(messageId, content, codeBlocks) {
                const messageElement = document.getElementById(`message-${messageId}`);
                if (!messageElement) {
                    console.warn(`Message element ${messageId} not found`);
                    return;
                }
                
                const contentElement = messageElement.querySelector('.message-content');
                
                // Store current scroll position
                lastScrollPosition = window.scrollY;
                
                // Process and insert code blocks
                if (codeBlocks && Object.keys(codeBlocks).length > 0) {
                    Object.entries(codeBlocks).forEach(([blockId, info]) => {
                        const blockElement = document.getElementById(`code-block-${blockId}`);
                        if (!blockElement) {
                            console.log(`Creating new code block ${blockId} with language ${info.language}`);
                            const highlighted = this.highlightNewCodeBlock(info.code, info.language);
                            const pre = document.createElement('pre');
                            const code = document.createElement('code');
                            code.id = `code-block-${blockId}`;
                            code.className = `language-${info.language}`;
                            code.innerHTML = highlighted;
                            pre.appendChild(code);
                            contentElement.appendChild(pre);
                        }
                    });
                }
                
                // Update text content
                const textNodes = Array.from(contentElement.childNodes)
                    .filter(node => node.nodeType === Node.TEXT_NODE);
                if (textNodes.length > 0) {
                    textNodes[0].textContent = content;
                } else {
                    contentElement.appendChild(document.createTextNode(content));
                }
                
                // Debounce the scroll
                if (scrollTimeout) {
                    clearTimeout(scrollTimeout);
                }
                
                scrollTimeout = setTimeout(() => {
                    this.smartScroll();
                }, 100);
            },
            
            smartScroll() {
                if (isScrolling) return;
                isScrolling = true;
                
                const container = document.querySelector('.chat-container');
                const lastMessage = container.lastElementChild;
                
                if (lastMessage) {
                    // Use requestAnimationFrame to ensure smooth scrolling
                    requestAnimationFrame(() => {
                        lastMessage.scrollIntoView({ behavior: 'instant', block: 'end' });
                        
                        // Reset the scrolling flag after animation
                        setTimeout(() => {
                            isScrolling = false;
                        }, 500);
                    });
                } else {
                    isScrolling = false;
                }
            }
        };

        // Initialize mermaid only after the script has loaded
        window.addEventListener('load', () => {
            if (typeof mermaid !== 'undefined') {
                mermaid.initialize({ 'securityLevel': 'loose', 'theme': 'dark', startOnLoad: true, flowchart: { htmlLabels: false } });
            } else {
                console.warn('Mermaid library not loaded');
            }
        });
    </script>
</body>
</html>";
        }

        private string BuildHeaderHtml(string css) => @$"
<head>
    <meta http-equiv=""X-UA-Compatible"" content=""IE=Edge"" />
    <meta charset=""utf-8"" />
    <base href=""http://browsing-file-host/"" />
    <link rel=""stylesheet"" href=""https://markdown-editor-host/utils/overrides.css"">
    {GetChatStyles(DetermineTheme())}
    {css}
</head>";

        private string BuildContentHtml(string mermaidConfig) => @"
    <div id=""___markdown-content___"" class=""markdown-body"">
        <div class=""chat-container"">
        </div>
    </div>
    <script src=""https://markdown-editor-host/utils/prism.js""></script>
    <script>
        const messageCache = {{
            highlightNewCodeBlock(code, language) {{
                return Prism.highlight(code, Prism.languages[language], language);
            }},
            
            updateMessageContent(messageId, content, codeBlocks) {{
                const messageElement = document.getElementById(`message-${{messageId}}`);
                if (!messageElement) {{
                    return;
                }}
                
                const contentElement = messageElement.querySelector('.message-content');
                
                // Process and insert code blocks
                if (codeBlocks && Object.keys(codeBlocks).length > 0) {{
                    Object.entries(codeBlocks).forEach(([blockId, info]) => {{
                        const blockElement = document.getElementById(`code-block-${{blockId}}`);
                        if (!blockElement) {{
                            const highlighted = this.highlightNewCodeBlock(info.code, info.language);
                            const pre = document.createElement('pre');
                            const code = document.createElement('code');
                            code.id = `code-block-${{blockId}}`;
                            code.className = `language-${{info.language}}`;
                            code.innerHTML = highlighted;
                            pre.appendChild(code);
                            contentElement.appendChild(pre);
                        }}
                    }});
                }}
                
                // Update text content
                const textNodes = Array.from(contentElement.childNodes)
                    .filter(node => node.nodeType === Node.TEXT_NODE);
                if (textNodes.length > 0) {{
                    textNodes[0].textContent = content;
                }} else {{
                    contentElement.appendChild(document.createTextNode(content));
                }}
                
                this.smartScroll();
            }},
            
            smartScroll() {{
                const container = document.querySelector('.chat-container');
                const isAtBottom = container.scrollHeight - container.scrollTop === container.clientHeight;
                
                if (isAtBottom) {{
                    requestAnimationFrame(() => {{
                        container.scrollTop = container.scrollHeight;
                    }});
                }}
            }}
        }};

        mermaid.initialize({mermaidConfig});
    </script>";

        private static string GetMermaidConfig(bool useLightTheme) =>
            $"{{ 'securityLevel': 'loose', 'theme': '{(useLightTheme ? "forest" : "dark")}', startOnLoad: true, flowchart: {{ htmlLabels: false }} }}";

        private string LoadThemeStyles(bool useLightTheme)
        {
            var highlightPath = useLightTheme
                 ? "highlight.css"
                 : "highlight-dark.css";
            var prismPath = useLightTheme
                ? "prism.css"
                : "prism-dark.css";
            var cssPath = useLightTheme
                ? "chat-light.css"
                : "chat-dark.css";

            var highlightLocalPath = $"https://{MARKDOWN_HOST}/utils/{highlightPath}";
            var prismLocalPath = $"https://{MARKDOWN_HOST}/utils/{prismPath}";
            var cssLocalPath = $"https://{MARKDOWN_HOST}/utils/{cssPath}";

            return @$"
            <link rel=""stylesheet"" href=""{highlightLocalPath}"">
            <link rel=""stylesheet"" href=""{prismLocalPath}"">
            <link rel=""stylesheet"" href=""{cssLocalPath}"">";
        }

        private static bool DetermineTheme()
        {
            var useLightTheme = AdvancedOptions.Instance.Theme == Theme.Light;
            if (AdvancedOptions.Instance.Theme == Theme.Automatic)
            {
                var backgroundColor = (Application.Current.Resources[CommonControlsColors.TextBoxBackgroundBrushKey] as System.Windows.Media.SolidColorBrush)?.Color;
                useLightTheme = ColorUtilities.CompareContrastWithBlackAndWhite(backgroundColor.Value) == ContrastComparisonResult.ContrastHigherWithBlack;
            }
            return useLightTheme;
        }

        private async Task UpdateMessageContentAsync(string messageId, string newContent, bool isComplete = false)
        {
            var cachedMessage = GetOrCreateCachedMessage(messageId);
            var codeBlocks = ExtractAndCacheCodeBlocks(messageId, newContent);

            var stringWriter = new StringWriter();
            try
            {
                var serializer = new JsonSerializer();
                serializer.Serialize(stringWriter, codeBlocks);
                var script = $@"
            try {{
                window.chrome.webview.postMessage(JSON.stringify({{
                    type: 'debug',
                    message: 'Starting message content update',
                    messageId: '{messageId}',
                    codeBlocksCount: {stringWriter.ToString()}.length
                }}));

                messageCache.updateMessageContent(
                    '{messageId}', 
                    `{EscapeJavaScript(newContent)}`,
                    {stringWriter.ToString()}
                );

                const messageElement = document.getElementById('message-{messageId}');
                if (messageElement) {{
                    window.chrome.webview.postMessage(JSON.stringify({{
                        type: 'debug',
                        message: 'Re-highlighting code blocks',
                        messageId: '{messageId}',
                        codeBlocksFound: messageElement.querySelectorAll('code[class*=""language-""]').length
                    }}));

                    Prism.highlightAllUnder(messageElement);
                    
                    // Check highlighting results
                    const highlightedBlocks = messageElement.querySelectorAll('code[class*=""language-""]');
                    window.chrome.webview.postMessage(JSON.stringify({{
                        type: 'debug',
                        message: 'Highlighting complete',
                        messageId: '{messageId}',
                        highlightedBlocksCount: highlightedBlocks.length,
                        languages: Array.from(highlightedBlocks).map(block => 
                            Array.from(block.classList)
                                .find(cls => cls.startsWith('language-'))
                                ?.replace('language-', '')
                        )
                    }}));
                }}
            }} catch (error) {{
                window.chrome.webview.postMessage(JSON.stringify({{
                    type: 'error',
                    message: error.message,
                    messageId: '{messageId}',
                    stack: error.stack
                }}));
            }}";

                await WebView.ExecuteScriptAsync(script);

                if (isComplete)
                {
                    cachedMessage.IsComplete = true;
                }
            }
            finally
            {
                stringWriter?.Dispose();
            }
        }

        private CachedMessage GetOrCreateCachedMessage(string messageId)
        {
            if (!_messageCache.ContainsKey(messageId))
            {
                _messageCache[messageId] = new CachedMessage
                {
                    MessageId = messageId,
                    Content = string.Empty,
                    IsComplete = false
                };
            }
            return _messageCache[messageId];
        }

        private Dictionary<string, CodeBlockInfo> ExtractAndCacheCodeBlocks(string messageId, string content)
        {
            var codeBlocks = new Dictionary<string, CodeBlockInfo>();
            var cache = _messageCache[messageId];

            var regex = new Regex(@"```(\w+)?\n(.*?)```", RegexOptions.Singleline);
            var matches = regex.Matches(content);

            foreach (Match match in matches)
            {
                var code = match.Groups[2].Value;
                var language = string.IsNullOrEmpty(match.Groups[1].Value) ? "plaintext" : match.Groups[1].Value;
                var blockId = Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(code))).Substring(0, 8);

                if (!cache.CodeBlocks.ContainsKey(blockId))
                {
                    codeBlocks[blockId] = new CodeBlockInfo
                    {
                        Code = code,
                        Language = language
                    };
                    cache.CodeBlocks[blockId] = code;
                }
            }

            return codeBlocks;
        }

        private string EscapeJavaScript(string content)
        {
            return content
                .Replace("\\", "\\\\")
                .Replace("`", "\\`")
                .Replace("${", "\\${");
        }

        private async Task CreateMessageContainerAsync(Message message)
        {
            var script = $@"
            const container = document.createElement('div');
            container.id = 'message-{message.Id}';
            container.className = '{message.Role}-message';
            container.innerHTML = '<div class=""message-content""></div>';
            document.querySelector('.chat-container').appendChild(container);
        ";
            await WebView.ExecuteScriptAsync(script);
        }

        private void OnBrowserNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (e.IsSuccess)
            {
                _navigationComplete.TrySetResult(true);
            }
            else
            {
                _navigationComplete.TrySetException(
                    new Exception($"Navigation failed: {e.WebErrorStatus}")
                );
            }
            _isNavigating = false;
        }

        private void OnWebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
        }

        private class CachedMessage
        {
            public string MessageId { get; set; }
            public string Content { get; set; }
            public bool IsComplete { get; set; }
            public Dictionary<string, string> CodeBlocks { get; set; } = new Dictionary<string, string>();
        }

        private class CodeBlockInfo
        {
            public string Code { get; set; }
            public string Language { get; set; }
        }
    }
}
