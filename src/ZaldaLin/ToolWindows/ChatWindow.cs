/*
 * Defines the chat tool window. It supplies the title and pane type, and it creates a new
 * ChatWindowControl whenever the toolkit asks for content. The nested pane carries the window's
 * fixed GUID and icon.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Community.VisualStudio.Toolkit;
using Microsoft.VisualStudio.Imaging;
using Microsoft.VisualStudio.Shell;
using Task = System.Threading.Tasks.Task;

namespace ZaldaLin.ToolWindows
{
    public class ChatWindow : BaseToolWindow<ChatWindow>
    {
        public override string GetTitle(int toolWindowId) => "BrasaTor";

        public override Type PaneType => typeof(Pane);

        public override Task<FrameworkElement> CreateAsync(int toolWindowId, CancellationToken cancellationToken)
        {
            // Each call returns a fresh control, which builds its own services once it loads.
            return Task.FromResult<FrameworkElement>(new BrasaTor.ChatWindowControl());
        }

        [Guid("789371c0-258b-43da-a1cf-86e5222ae2ed")]
        internal class Pane : ToolkitToolWindowPane
        {
            public Pane()
            {
                BitmapImageMoniker = KnownMonikers.ToolWindow;
            }
        }
    }
}
