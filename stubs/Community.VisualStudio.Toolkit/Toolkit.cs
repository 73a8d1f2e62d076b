// Stand-in for the Community.VisualStudio.Toolkit package, which the package registry does not serve.
// It holds only the members that BrasaTor calls, written from those callers, and does their work
// through the Visual Studio SDK: the package creates the tool windows registered with it, commands
// are added to the menu command service, and option models are saved to a file in the user's
// application-data folder so that they work inside and outside Visual Studio.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Threading;
using Task = System.Threading.Tasks.Task;

namespace Community.VisualStudio.Toolkit
{
    /// <summary>
    /// A package that creates the tool windows registered with it through RegisterToolWindows.
    /// </summary>
    public abstract class ToolkitPackage : AsyncPackage
    {
        private readonly Dictionary<Type, IToolWindowProvider> _toolWindows = new Dictionary<Type, IToolWindowProvider>();
        private readonly Dictionary<Type, FrameworkElement> _contents = new Dictionary<Type, FrameworkElement>();

        internal void AddToolWindow(IToolWindowProvider toolWindow) => _toolWindows[toolWindow.PaneType] = toolWindow;

        public override IVsAsyncToolWindowFactory GetAsyncToolWindowFactory(Guid toolWindowType)
        {
            return _toolWindows.Keys.Any(t => t.GUID == toolWindowType) ? this : base.GetAsyncToolWindowFactory(toolWindowType);
        }

        protected override string GetToolWindowTitle(Type toolWindowType, int id)
        {
            return _toolWindows.TryGetValue(toolWindowType, out var toolWindow) ? toolWindow.GetTitle(id) : base.GetToolWindowTitle(toolWindowType, id);
        }

        /// <summary>
        /// The pane is made with its parameterless constructor; the content waits here until the
        /// pane takes it.
        /// </summary>
        protected override async Task<object> InitializeToolWindowAsync(Type toolWindowType, int id, CancellationToken cancellationToken)
        {
            if (!_toolWindows.TryGetValue(toolWindowType, out var toolWindow))
                return await base.InitializeToolWindowAsync(toolWindowType, id, cancellationToken);

            _contents[toolWindowType] = await toolWindow.CreateAsync(id, cancellationToken);
            return ToolWindowCreationContext.Unspecified;
        }

        internal FrameworkElement TakeContent(Type paneType)
        {
            _contents.TryGetValue(paneType, out var content);
            _contents.Remove(paneType);
            return content;
        }
    }

    internal interface IToolWindowProvider
    {
        Type PaneType { get; }
        string GetTitle(int toolWindowId);
        Task<FrameworkElement> CreateAsync(int toolWindowId, CancellationToken cancellationToken);
        void SetPackage(ToolkitPackage package);
    }

    public static class ToolkitPackageExtensions
    {
        /// <summary>
        /// Creates and registers every BaseToolWindow type found in the given assemblies.
        /// </summary>
        public static void RegisterToolWindows(this ToolkitPackage package, params Assembly[] assemblies)
        {
            var types = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => !t.IsAbstract && typeof(IToolWindowProvider).IsAssignableFrom(t));
            foreach (var type in types)
            {
                var toolWindow = (IToolWindowProvider)Activator.CreateInstance(type);
                toolWindow.SetPackage(package);
                package.AddToolWindow(toolWindow);
            }
        }
    }

    public abstract class BaseToolWindow<T> : IToolWindowProvider where T : BaseToolWindow<T>, new()
    {
        private static ToolkitPackage _package;
        private static T _toolWindow;

        public abstract string GetTitle(int toolWindowId);

        public abstract Type PaneType { get; }

        public abstract Task<FrameworkElement> CreateAsync(int toolWindowId, CancellationToken cancellationToken);

        void IToolWindowProvider.SetPackage(ToolkitPackage package)
        {
            _package = package;
            _toolWindow = (T)this;
        }

        public static async Task<ToolWindowPane> ShowAsync(int id = 0, bool create = true)
        {
            await _package.JoinableTaskFactory.SwitchToMainThreadAsync();
            return await _package.ShowToolWindowAsync(_toolWindow.PaneType, id, create, _package.DisposalToken);
        }
    }

    public abstract class ToolkitToolWindowPane : ToolWindowPane
    {
        public override void OnToolWindowCreated()
        {
            base.OnToolWindowCreated();
            if (Content == null && Package is ToolkitPackage package)
                Content = package.TakeContent(GetType());
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CommandAttribute : Attribute
    {
        public CommandAttribute(int id)
        {
            Id = id;
        }

        public int Id { get; }
    }

    public abstract class BaseCommand<T> where T : BaseCommand<T>, new()
    {
        public AsyncPackage Package { get; private set; }

        /// <summary>
        /// Adds the command, under the package's own command set and the id of its Command
        /// attribute, to the package's menu command service.
        /// </summary>
        public static async Task<T> InitializeAsync(AsyncPackage package)
        {
            var command = new T { Package = package };
            var id = new CommandID(package.GetType().GUID, typeof(T).GetCustomAttribute<CommandAttribute>().Id);
            var menuCommand = new OleMenuCommand((s, e) => package.JoinableTaskFactory
                .RunAsync(() => command.ExecuteAsync((OleMenuCmdEventArgs)e)).FireAndForget(true), id);
            var commandService = (IMenuCommandService)await package.GetServiceAsync(typeof(IMenuCommandService));
            commandService.AddCommand(menuCommand);
            return command;
        }

        protected abstract Task ExecuteAsync(OleMenuCmdEventArgs e);
    }

    /// <summary>
    /// Settings kept as name=value lines in a file named after the model, in the user's
    /// application-data folder.
    /// </summary>
    public abstract class BaseOptionModel<T> where T : BaseOptionModel<T>, new()
    {
        private static T _instance;

        public static T Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new T();
                    _instance.Load();
                }
                return _instance;
            }
        }

        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), typeof(T).FullName + ".settings");

        private IEnumerable<PropertyDescriptor> Properties =>
            TypeDescriptor.GetProperties(this).Cast<PropertyDescriptor>().Where(p => !p.IsReadOnly);

        public virtual void Load()
        {
            if (!File.Exists(FilePath))
                return;

            var properties = Properties.ToList();
            foreach (var line in File.ReadAllLines(FilePath))
            {
                var separator = line.IndexOf('=');
                var property = separator > 0 ? properties.FirstOrDefault(p => p.Name == line.Substring(0, separator)) : null;
                property?.SetValue(this, property.Converter.ConvertFromInvariantString(line.Substring(separator + 1)));
            }
        }

        public virtual void Save()
        {
            File.WriteAllLines(FilePath, Properties.Select(p => p.Name + "=" + p.Converter.ConvertToInvariantString(p.GetValue(this))));
        }
    }

    /// <summary>
    /// An options page that shows the model's Instance and loads and saves through it.
    /// </summary>
    public class BaseOptionPage<T> : DialogPage where T : BaseOptionModel<T>, new()
    {
        public override object AutomationObject => BaseOptionModel<T>.Instance;

        public override void LoadSettingsFromStorage() => BaseOptionModel<T>.Instance.Load();

        public override void SaveSettingsToStorage() => BaseOptionModel<T>.Instance.Save();
    }

    public interface IRatingConfig
    {
        int RatingRequests { get; set; }
    }
}

namespace Microsoft.VisualStudio.Shell
{
    public static class JoinableTaskExtensions
    {
        /// <summary>
        /// Lets the task run on without awaiting it; a failure is observed, and written to the
        /// debug output when logOnFailure is set.
        /// </summary>
        public static void FireAndForget(this JoinableTask joinableTask, bool logOnFailure = false)
        {
            _ = joinableTask.Task.ContinueWith(t =>
            {
                if (logOnFailure)
                    Debug.WriteLine(t.Exception);
            }, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
