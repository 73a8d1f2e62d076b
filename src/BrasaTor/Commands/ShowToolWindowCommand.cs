/*
 * Handles the menu command bound to PackageIds.LaunchVelvelin by showing the ChatWindow tool
 * window; any exception reaches the caller unchanged.
 */
using Community.VisualStudio.Toolkit;
using ZaldaLin.ToolWindows;
using System;
using System.Threading.Tasks;


namespace BrasaTor.Commands
{
    [Command(PackageIds.LaunchVelvelin)]
    internal sealed class ShowToolWindowCommand : BaseCommand<ShowToolWindowCommand>
    {
        protected override async Task ExecuteAsync(Microsoft.VisualStudio.Shell.OleMenuCmdEventArgs e)
        {
            try
            {
                // Tool window calls have to run on Visual Studio's main thread, so the switch
                // comes before ShowAsync.
                await this.Package.JoinableTaskFactory.SwitchToMainThreadAsync();
                await ChatWindow.ShowAsync();
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
