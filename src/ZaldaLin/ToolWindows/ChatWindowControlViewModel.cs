/*
 * Drives the chat window: it keeps the chat list, the open chat and its messages, streams AI
 * replies into the renderer and saves everything through the repositories. InitializeAsync runs
 * when the control loads, again when the renderer raises Initialized, and after an options change
 * resets all state. Setting CurrentChat loads that chat through the OnPropertyChanged override.
 * IsBusy and the configuration check combine into IsUiEnabled, the CanExecute of every command.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrasaTor.Api;
using BrasaTor.Data.Interfaces;
using BrasaTor.Data.Models;
using BrasaTor.Options;
using BrasaTor.Services.Interfaces;
using BrasaTor.Utils;
using Microsoft.VisualStudio.Shell;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using Task = System.Threading.Tasks.Task;

namespace ZaldaLin.ToolWindows
{
    public partial class ChatWindowControlViewModel : ObservableObject, IDisposable
    {
        private readonly IChatRepository chatRepository;
        private readonly IMessageRepository messageRepository;
        private readonly IAiService aiService;
        /// <summary>
        /// Draws the message list and the configuration notice, supplies the element behind
        /// BrowserView, and raises Initialized when ready.
        /// </summary>
        private readonly IContentRenderer browser;

        private ObservableCollection<Chat> chats = new ObservableCollection<Chat>();

        private Chat currentChat;

        private ObservableCollection<Message> messages = new ObservableCollection<Message>();

        private string inputMessageText;

        private bool isBusy;

        private string errorMessage;

        private bool isAiServiceConfigured;

        /// <summary>
        /// Counts ShowError calls so that only the latest error clears the banner.
        /// </summary>
        private int errorsShown;

        public bool IsAiServiceConfigured
        {
            get => isAiServiceConfigured;
            private set
            {
                // IsUiEnabled depends on this flag, so its change is announced too.
                if (SetProperty(ref isAiServiceConfigured, value))
                {
                    OnPropertyChanged(nameof(IsUiEnabled));
                }
            }
        }

        public bool IsUiEnabled => IsAiServiceConfigured && !IsBusy;

        /// <summary>
        /// Creates a repository chat named "Chat", appends it to Chats and loads it, which makes it
        /// CurrentChat.
        /// </summary>
        [RelayCommand(CanExecute = nameof(IsUiEnabled))]
        public async Task CreateNewChat()
        {
            // A caller that is already busy, such as SendMessage, stays busy afterwards.
            var wasBusy = IsBusy;
            try
            {
                IsBusy = true;
                var newChat = await chatRepository.CreateAsync("Chat");
                Chats.Add(newChat);
                await LoadChat(newChat);
            }
            catch (Exception ex)
            {
                // ShowError is awaited, so restoring IsBusy in finally waits out its four-second
                // display.
                await ShowError($"Failed to create new chat: {ex.Message}");
            }
            finally
            {
                IsBusy = wasBusy;
            }
        }

        public bool IsNotBusy()
        {
            return !IsBusy;
        }

        public bool IsBusy
        {
            get => isBusy;
            set
            {
                // Both derived bindings are re-raised here; each command method sets IsBusy inside
                // try and clears or restores it in finally.
                if (SetProperty(ref isBusy, value))
                {
                    OnPropertyChanged(nameof(IsBusyIndicatorVisibility));
                    OnPropertyChanged(nameof(IsUiEnabled));
                }
            }
        }

        public string ErrorMessage
        {
            get => errorMessage;
            set
            {
                if (SetProperty(ref errorMessage, value))
                {
                    OnPropertyChanged(nameof(ErrorMessageVisibility));
                }
            }
        }
        /// <summary>
        /// Replacing the collection, as InitializeAsync, SendMessage and the CurrentChat handler
        /// do, raises a Chats change so list bindings rebind.
        /// </summary>
        public ObservableCollection<Chat> Chats
        {
            get => chats;
            set => SetProperty(ref chats, value);
        }

        /// <summary>
        /// A different value raises PropertyChanged, which the OnPropertyChanged override turns
        /// into a LoadChat call.
        /// </summary>
        public Chat CurrentChat
        {
            get => currentChat;
            set => SetProperty(ref currentChat, value);
        }

        public ObservableCollection<Message> Messages
        {
            get => messages;
            set => SetProperty(ref messages, value);
        }

        public string InputMessageText
        {
            get => inputMessageText;
            set => SetProperty(ref inputMessageText, value);
        }

        public Visibility IsBusyIndicatorVisibility => IsBusy ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Null or empty text collapses the banner; ShowError empties it after its delay.
        /// </summary>
        public Visibility ErrorMessageVisibility => string.IsNullOrEmpty(ErrorMessage) ? Visibility.Collapsed : Visibility.Visible;

        public UIElement BrowserView => browser.WebView;

        public ChatWindowControlViewModel(
            IChatRepository chatRepository,
            IMessageRepository messageRepository,
            IAiService aiService,
            IContentRenderer browser)
        {
            this.chatRepository = chatRepository;
            this.messageRepository = messageRepository;
            this.aiService = aiService;
            this.browser = browser;

            this.browser.Initialized += OnBrowserInitialized;

            // Initialize AI service check
            IsAiServiceConfigured = aiService.IsConfigured();

            // Subscribe to settings changes
            AdvancedOptions.SettingsChanged += OnSettingsChanged;
        }

        /// <summary>
        /// Any options change drops all chat state. A configured service then reloads chats through
        /// InitializeAsync; otherwise only the notice is rendered.
        /// </summary>
        private async void OnSettingsChanged(object sender, EventArgs e)
        {
            await ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                try
                {
                    // Clear existing state
                    Messages.Clear();
                    Chats.Clear();
                    // The override copies Chats and calls LoadChat, which returns at once on null.
                    CurrentChat = null;
                    InputMessageText = string.Empty;
                    ErrorMessage = string.Empty;

                    // Update configuration status
                    IsAiServiceConfigured = aiService.IsConfigured();

                    if (IsAiServiceConfigured)
                    {
                        await InitializeAsync();
                    }
                    else
                    {
                        // Clear chat display and show only the error message
                        await RenderErrorMessage();
                    }
                }
                catch (Exception ex)
                {
                    // Log the exception but don't crash
                    System.Diagnostics.Debug.WriteLine($"Error in OnSettingsChanged: {ex}");
                    await ShowError("Failed to update configuration");
                }
                finally
                {
                    // Force UI update
                    CreateNewChatCommand.NotifyCanExecuteChanged();
                    // The generated commands do not re-query IsUiEnabled by themselves, so each is
                    // told to re-evaluate after the flag may have changed.
                    SendMessageCommand.NotifyCanExecuteChanged();
                    DeleteChatCommand.NotifyCanExecuteChanged();
                    RenameChatCommand.NotifyCanExecuteChanged();
                }
            });
        }

        /// <summary>
        /// The static SettingsChanged event would otherwise keep this view model reachable.
        /// </summary>
        public void Dispose()
        {
            browser.Initialized -= OnBrowserInitialized;
            AdvancedOptions.SettingsChanged -= OnSettingsChanged;
        }

        /// <summary>
        /// FireAndForget leaves the task unawaited, so errors are reported inside it through
        /// ShowError.
        /// </summary>
        private void OnBrowserInitialized(object sender, EventArgs e)
        {
            ThreadHelper.JoinableTaskFactory.RunAsync(async () =>
            {
                try
                {
                    await InitializeAsync();
                }
                catch (Exception ex)
                {
                    await ShowError($"Failed to initialize chat window: {ex.Message}");
                }
            }).FireAndForget(true);
        }

        /// <summary>
        /// Without configuration it renders the notice and stops. Otherwise it fills Chats,
        /// treating a null result as empty, and opens the first chat or creates one.
        /// </summary>
        public async Task InitializeAsync()
        {
            try
            {
                IsBusy = true;
                IsAiServiceConfigured = aiService.IsConfigured();

                if (!IsAiServiceConfigured)
                {
                    await RenderErrorMessage();
                    return;
                }

                var chats = await chatRepository.GetAllAsync();
                Chats = new ObservableCollection<Chat>(chats ?? Enumerable.Empty<Chat>());
                
                if (Chats.Any())
                {
                    await LoadChat(Chats.First());
                }
                else
                {
                    // CreateNewChat finds IsBusy true and restores it to true; the finally below
                    // clears it.
                    await CreateNewChat();
                }
            }
            catch (Exception ex)
            {
                await ShowError($"Failed to initialize: {ex.Message}");
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task RenderErrorMessage()
        {
            var errorMarkdown = @"# ⚙️ Configuration Required

Welcome to BrasaTor! To get started, you need to configure your API key.

Follow these steps:

1. Go to **Tools > Options > BrasaTor**
2. Enter your API key in the designated field
3. Select your preferred model
4. Click Apply and OK

Once configured, you'll be able to start chatting with BrasaTor!

Visit [chatassistant.example](https://chatassistant.example/) to learn more.";

            await browser.RenderErrorMessages(errorMarkdown);
        }

        /// <summary>
        /// Ignores null, and shows the notice without changing CurrentChat if unconfigured. Setting
        /// a different CurrentChat re-enters here through the override with the same chat; that
        /// nested set changes nothing, raises no event, and only reloads the messages.
        /// </summary>
        private async Task LoadChat(Chat chat)
        {
            if (chat == null) return;

            // Check AI service configuration before loading chat
            if (!aiService.IsConfigured())
            {
                await RenderErrorMessage();
                return;
            }

            try
            {
                CurrentChat = chat;
                var messages = await messageRepository.GetByChatIdAsync(chat.Id);
                Messages = new ObservableCollection<Message>(messages ?? Enumerable.Empty<Message>());
                
                // Show chat history
                await browser.RenderContent(Messages);
            }
            catch (Exception ex)
            {
                await ShowError($"Failed to load chat: {ex.Message}");
            }
        }

        [RelayCommand(CanExecute = nameof(IsUiEnabled))]
        private async Task SendMessage()
        {
            if (string.IsNullOrWhiteSpace(InputMessageText)) return;
            if (!IsAiServiceConfigured)
            {
                await RenderErrorMessage();
                return;
            }

            try
            {
                IsBusy = true;
                ErrorMessage = string.Empty;

                // A chat with Id 0 counts as unsaved, so a new one is created and loaded first.
                if (CurrentChat == null || CurrentChat.Id == 0)
                {
                    await CreateNewChat();
                }

                // Create user message with the new Message model
                var userMessage = Message.CreateNew("user", InputMessageText, CurrentChat.Id);
                // The copy returned by AddAsync replaces the local one, so the delete below uses
                // its repository Id.
                userMessage = await messageRepository.AddAsync(CurrentChat.Id, userMessage);
                Messages.Add(userMessage);
                await browser.RenderContent(Messages);

                // Update chat name if this is the first message
                if (Messages.Count == 1)
                {
                    // Count 1 means the chat had no earlier messages. For example, 60 characters
                    // of input give a name of 47 characters plus "...", 50 in all, while exactly
                    // 50 are kept whole.
                    CurrentChat.Name = InputMessageText.Length > 50 
                        ? InputMessageText.Substring(0, 47) + "..."
                        : InputMessageText;
                    await chatRepository.UpdateAsync(CurrentChat);
                    // A new Chats collection shows the new name; the chat is not reloaded, which
                    // would replace Messages while the reply streams in.
                    Chats = new ObservableCollection<Chat>(Chats);
                }

                // Create and save empty assistant message first
                var assistantMessage = Message.CreateNew("assistant", string.Empty, CurrentChat.Id);
                // Saving it empty gives it an Id for the final update, and it shows as a
                // placeholder while the reply is awaited.
                assistantMessage = await messageRepository.AddAsync(CurrentChat.Id, assistantMessage);
                Messages.Add(assistantMessage);
                await browser.RenderContent(Messages);

                // Clear input text immediately after user message is sent
                InputMessageText = string.Empty;

                try
                {
                    // Get AI response through streaming
                    var responseBuilder = new System.Text.StringBuilder();
                    // The list passed as context ends with the empty assistant entry, and the full
                    // text so far is written into it on each chunk.
                    await foreach (var chunk in await aiService.GetResponseAsync(Messages))
                    {
                        responseBuilder.Append(chunk);
                        assistantMessage.Content = responseBuilder.ToString();
                        await browser.RenderContent(Messages);
                    }

                    // Save final content to database
                    await messageRepository.UpdateAsync(assistantMessage.Id, assistantMessage.Content);
                }
                catch (HttpRequestException ex) when (ex.Message.Contains("401"))
                {
                    // A 401 undoes the exchange: both saved messages leave the repository and the
                    // list, and the chat is redrawn. Other exceptions go to the outer catch.
                    await messageRepository.DeleteByIdAsync(userMessage.Id);
                    await messageRepository.DeleteByIdAsync(assistantMessage.Id);
                    Messages.Remove(assistantMessage);
                    Messages.Remove(userMessage);
                    await browser.RenderContent(Messages);
                    await ShowError("Authentication failed. Please check your API key in Tools > Options > BrasaTor.", isAuthError: true);
                }
            }
            catch (Exception ex)
            {
                // A 401 from a step before the inner try gets the same message here, with nothing
                // removed.
                if (ex is HttpRequestException httpEx && httpEx.Message.Contains("401"))
                {
                    await ShowError("Authentication failed. Please check your API key in Tools > Options > BrasaTor.", isAuthError: true);
                }
                else
                {
                    await ShowError($"Failed to send message: {ex.Message}");
                }
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Deletes the chat's messages, then the chat, and clears the shown messages even if
        /// another chat was open; a null argument does nothing.
        /// </summary>
        [RelayCommand(CanExecute = nameof(IsUiEnabled))]
        private async Task DeleteChat(Chat chat)
        {
            if (chat == null) return;

            try
            {
                IsBusy = true;
                await messageRepository.DeleteByChatIdAsync(chat.Id);
                await chatRepository.DeleteAsync(chat.Id);
                Chats.Remove(chat);
                if (chat == CurrentChat)
                    CurrentChat = null;
                Messages.Clear();
                await browser.RenderContent(Messages);
            }
            catch (Exception ex)
            {
                await ShowError($"Failed to delete chat");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Names the chat "Chat " plus local date and time to the minute, saves it, and raises
        /// CurrentChat so the override rebuilds Chats and reloads the open chat.
        /// </summary>
        [RelayCommand(CanExecute = nameof(IsUiEnabled))]
        private async Task RenameChat(Chat chat)
        {
            try
            {
                IsBusy = true;
                // Create a timestamp-based name instead of using InputText
                chat.Name = $"Chat {DateTime.Now:yyyy-MM-dd HH:mm}";
                await chatRepository.UpdateAsync(chat);
                OnPropertyChanged(nameof(CurrentChat));
            }
            catch (Exception ex)
            {
                await ShowError($"Failed to rename chat");
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// For example, error A at 0 s takes number 1 and error B at 2 s takes 2; at 4 s A sees a
        /// mismatch and leaves B showing, and B clears at 6 s.
        /// </summary>
        private async Task ShowError(string message, bool isAuthError = false)
        {
            var shown = ++errorsShown;
            ErrorMessage = message;
            if (isAuthError)
            {
                ErrorMessage += "\n\nTo configure BrasaTor:\n1. Go to Tools > Options > BrasaTor\n2. Enter your API key\n3. Select your preferred model";
            }
            // An error shown during this delay is left for its own call to clear.
            await Task.Delay(4000);
            if (shown == errorsShown)
                ErrorMessage = string.Empty;
        }

        /// <summary>
        /// Only a CurrentChat change copies Chats into a new collection and loads the chat; being
        /// async void, nothing that sets CurrentChat waits for the load.
        /// </summary>
        protected override async void OnPropertyChanged(System.ComponentModel.PropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.PropertyName == nameof(CurrentChat))
            {
                Chats = new ObservableCollection<Chat>(Chats.ToList());
                await LoadChat(CurrentChat);
            }
        }
    }
}
