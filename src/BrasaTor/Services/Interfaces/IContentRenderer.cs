using BrasaTor.Data.Models;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BrasaTor.Services.Interfaces
{
    /// <summary>
    /// Defines the contract for rendering markdown content in the chat interface
    /// </summary>
    public interface IContentRenderer : IDisposable
    {
        /// <summary>
        /// Gets the WebView2 control used for rendering
        /// </summary>
        WebView2 WebView { get; }

        /// <summary>
        /// Gets whether the renderer has been initialized
        /// </summary>
        bool IsInitialized { get; }

        /// <summary>
        /// Event fired when the WebView2 component is fully initialized
        /// </summary>
        event EventHandler Initialized;

        /// <summary>
        /// Renders the provided messages to the WebView2 control
        /// </summary>
        /// <param name="messages">Collection of messages to render</param>
        Task RenderContent(IEnumerable<Message> messages);

        /// <summary>
        /// Displays an error message in the chat interface
        /// </summary>
        /// <param name="errorMessage">The error message to display</param>
        Task RenderErrorMessages(string errorMessage);
    }
}
