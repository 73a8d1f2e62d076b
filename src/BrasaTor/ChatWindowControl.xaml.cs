/*
 * Code-behind for the chat window's WPF control. Once the control loads, it builds the service
 * container and creates the view model by hand from the resolved repositories, AI service and
 * renderer. It then makes that view model the DataContext and runs its initialization, reporting
 * any failure in a message box rather than rethrowing it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using BrasaTor.Api;
using BrasaTor.Data.Interfaces;
using BrasaTor.Infrastructure;
using ZaldaLin.Infrastructure;
using ZaldaLin.ToolWindows;

namespace BrasaTor
{
    public partial class ChatWindowControl : UserControl
    {
        private ServiceContainer _container;
        private ChatWindowControlViewModel _viewModel;

        public ChatWindowControl()
        {
            try
            {
                InitializeComponent();
                this.Loaded += ChatToolWindowControl_Loaded;
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to initialize BrasaTor. Please try restarting Visual Studio.\n\nError: {ex.Message}",
                    "BrasaTor Initialization Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Being async void, this handler is the last place to catch errors. WPF can raise Loaded
        /// more than once for the same control, and each run builds a new container and view model.
        /// </summary>
        private async void ChatToolWindowControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                _container = await ServiceConfiguration.ConfigureServicesAsync();
                
                _viewModel = new ChatWindowControlViewModel(
                    _container.GetService<IChatRepository>(),
                    _container.GetService<IMessageRepository>(),
                    _container.GetService<IAiService>(),
                    _container.GetService<BrasaTor.Services.Interfaces.IContentRenderer>()
                );
                
                // The DataContext is set before InitializeAsync so bindings see busy and error
                // changes while loading runs.
                DataContext = _viewModel;
                await _viewModel.InitializeAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to initialize BrasaTor. Please try restarting Visual Studio.\n\nError: {ex.Message}",
                    "BrasaTor Initialization Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
