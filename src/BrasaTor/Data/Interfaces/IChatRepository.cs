/*
 * Storage contract for chats: create one by name, list all, find or delete one by integer id, and
 * save a changed chat.
 */
using BrasaTor.Data.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BrasaTor.Data.Interfaces
{
    public interface IChatRepository
    {
        Task<Chat> CreateAsync(string name);
        Task<IEnumerable<Chat>> GetAllAsync();
        Task<Chat> GetByIdAsync(int id);
        Task UpdateAsync(Chat chat);
        Task DeleteAsync(int id);
    }
}
