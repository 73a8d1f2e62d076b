/*
 * Chat operations over stored conversations: create one with an optional name, add a message with
 * a role, read a chat's history, list, delete or rename chats, and edit a message's content.
 */
using BrasaTor.Data.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

public interface IChatService
{
    Task<Chat> CreateNewChatAsync(string name = null);
    Task<Message> AddMessageAsync(int chatId, string role, string content);
    Task<IEnumerable<Message>> GetChatHistoryAsync(int chatId);
    Task<IEnumerable<Chat>> GetAllChatsAsync();
    Task DeleteChatAsync(int chatId);
    Task RenameChatAsync(int chatId, string newName);
    Task UpdateMessageAsync(int messageId, string content);
}
