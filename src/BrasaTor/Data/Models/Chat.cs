/*
 * Plain record of one chat as stored in the Chats table; CreateNew returns an unsaved chat with Id
 * 0 and both timestamps set to the current UTC time.
 */
using System;

namespace BrasaTor.Data.Models
{
    public class Chat
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }

        /// <summary>
        /// The two UtcNow reads are separate, so CreatedAt and UpdatedAt can differ by a few ticks.
        /// </summary>
        public static Chat CreateNew(string name = "New Chat")
        { 
            return new Chat
            {
                Name = name,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };
        }
    }
}
