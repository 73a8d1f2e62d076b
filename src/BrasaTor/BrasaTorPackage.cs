/*
 * Registers the Visual Studio package that hosts the chat tool window. Its attributes declare
 * background loading, the tabbed ChatWindow docked with Solution Explorer and the contexts it is
 * tied to, an options page and the menu resource. When the shell loads the package,
 * InitializeAsync moves to the UI thread, sets up the show-window command and then registers the
 * assembly's tool windows.
 */
using Community.VisualStudio.Toolkit;
using BrasaTor.Commands;
using static BrasaTor.Options.OptionsProvider;
using ZaldaLin;
using ZaldaLin.ToolWindows;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Task = System.Threading.Tasks.Task;

namespace BrasaTor
{
    /// <summary>
    /// The four ProvideToolWindowVisibility attributes cover the single-project, multi-project,
    /// empty and no-solution states.
    /// </summary>
    [PackageRegistration(UseManagedResourcesOnly = true, AllowsBackgroundLoading = true)]
    [InstalledProductRegistration(Vsix.Name, Vsix.Description, Vsix.Version)]
    [ProvideToolWindow(typeof(ChatWindow.Pane),
        Style = Microsoft.VisualStudio.Shell.VsDockStyle.Tabbed,
        Window = ToolWindowGuids80.SolutionExplorer)]
    [ProvideToolWindowVisibility(typeof(ChatWindow.Pane), UIContextGuids80.SolutionHasSingleProject)]
    [ProvideToolWindowVisibility(typeof(ChatWindow.Pane), UIContextGuids80.SolutionHasMultipleProjects)]
    [ProvideToolWindowVisibility(typeof(ChatWindow.Pane), UIContextGuids80.NoSolution)]
    [ProvideToolWindowVisibility(typeof(ChatWindow.Pane), UIContextGuids80.EmptySolution)]
    [ProvideOptionPage(typeof(VelvelinOptions), "BrasaTor", "BrasaTor", 0, 0, true, new[] { "help", "chat", "velvelin" })]
    [ProvideMenuResource("Menus.ctmenu", 1)]
    [Guid(PackageGuids.BrasaTorString)]
    public sealed class BrasaTorPackage : ToolkitPackage
    {
        public BrasaTorPackage()
        {
        }

        protected override async System.Threading.Tasks.Task InitializeAsync(CancellationToken cancellationToken, IProgress<ServiceProgressData> progress)
        {
            try
            {
                // Must switch to main thread for UI operations
                await this.JoinableTaskFactory.SwitchToMainThreadAsync(cancellationToken);

                await ShowToolWindowCommand.InitializeAsync(this);
                // The Community Toolkit scans the given assembly for BaseToolWindow types such as
                // ChatWindow; this runs after the command setup, still on the main thread.
                this.RegisterToolWindows(new[] { Assembly.GetExecutingAssembly() });
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
