/*
 * Storage contract for messages grouped by chat id: append one to a chat, read a chat's messages,
 * delete all of them or one by message id, and edit content.
 */
using BrasaTor.Data.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BrasaTor.Data.Interfaces
{
    public interface IMessageRepository
    {
        Task<Message> AddAsync(int chatId, Message message);
        Task<IEnumerable<Message>> GetByChatIdAsync(int chatId);
        Task DeleteByChatIdAsync(int chatId);
        Task DeleteByIdAsync(int messageId);
        Task UpdateAsync(int messageId, string content);
    }
}
