/*
 * Extends the message summary with body text, recipient identifiers and read-status fields, all of
 * them nullable.
 */
namespace FireDB.Models
{
    public class MessageDetailDto : MessageSummaryDto
    {
        public string? body { get; set; }
        public Guid? recipient_uuid { get; set; }
        public int? recipient_id_int { get; set; }
        public bool? is_read { get; set; }
        public DateTime? read_at { get; set; }
        public Guid? read_by { get; set; }
    }
}
