/*
 * Plain record of one chat message as stored in the Messages table; CreateNew returns an unsaved
 * message with Id 0, stamped with the current UTC time, and keeps Role and Content exactly as
 * passed.
 */
using System;

namespace BrasaTor.Data.Models
{
    public class Message
    {
        public int Id { get; set; }
        public int ChatId { get; set; }
        public string Role { get; set; }
        public string Content { get; set; }
        public DateTime CreatedAt { get; set; }

        public static Message CreateNew(string role, string content, int chatId)
        {
            return new Message
            {
                Role = role,
                Content = content,
                ChatId = chatId,
                CreatedAt = DateTime.UtcNow
            };
        }
    }
}
