// Plays the chat window's WebView2 page on the console. It is not part of the extension.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BrasaTor.Data.Models;
using BrasaTor.Services.Interfaces;
using Microsoft.Web.WebView2.Wpf;

namespace BrasaTor.ChatConsole
{
    /// <summary>
    /// Writes the chat as "role: content" lines: another chat is written whole, after a "----"
    /// line; while the same chat grows, only what is new is written.
    /// </summary>
    internal sealed class ConsoleRenderer : IContentRenderer
    {
        private List<(int Id, string Role, string Content)> _shown = new List<(int Id, string Role, string Content)>();
        private bool _lineOpen;
        private string _errorPage;

        public WebView2 WebView => null;
        public bool IsInitialized => true;
        public event EventHandler Initialized { add { } remove { } }

        public Task RenderContent(IEnumerable<Message> messages)
        {
            var page = messages.Select(m => (m.Id, m.Role, Content: m.Content ?? string.Empty)).ToList();
            if (page.Count < _shown.Count || _shown.Where((shown, i) => shown.Id != page[i].Id).Any())
            {
                WriteLine("----");
                _shown.Clear();
            }
            for (var i = 0; i < page.Count; i++)
            {
                if (i >= _shown.Count)
                {
                    EndLine();
                    Console.Write($"{page[i].Role}: {page[i].Content}");
                    _lineOpen = true;
                }
                else if (page[i].Content.Length > _shown[i].Content.Length)
                {
                    Console.Write(page[i].Content.Substring(_shown[i].Content.Length));
                }
            }
            _shown = page;
            _errorPage = null;
            return Task.CompletedTask;
        }

        public Task RenderErrorMessages(string errorMessage)
        {
            // The page already showing this text shows nothing new.
            if (errorMessage != _errorPage)
                WriteLine(errorMessage);
            _errorPage = errorMessage;
            _shown.Clear();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Ends the line a message was left open on, so other text starts on a line of its own.
        /// </summary>
        public void EndLine()
        {
            if (_lineOpen)
                Console.WriteLine();
            _lineOpen = false;
        }

        public void WriteLine(string text)
        {
            EndLine();
            Console.WriteLine(text);
        }

        public void Dispose() { }
    }
}
