/*
 * Defines a message to send, addressed by recipient_uuid or recipient_id_int, and a summary row
 * with id, subject, sender, names and time.
 */
using System;

namespace FireDB.Models
{
    public class MessageCreateDto
    {
        public Guid sender_uuid { get; set; }
        public Guid? recipient_uuid { get; set; }
        public int? recipient_id_int { get; set; }
        public string subject { get; set; } = "";
        public string body { get; set; } = "";
    }

    public class MessageSummaryDto
    {
        public long message_id { get; set; }
        public string subject { get; set; }
        public Guid? sender_uuid { get; set; }
        public DateTime? created_at { get; set; }
        public string sender_name { get; set; }
        public string recipient_name { get; set; }
    }
}
