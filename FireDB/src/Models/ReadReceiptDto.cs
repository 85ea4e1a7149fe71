/*
 * Positional record that pairs a message id and a recipient Guid with the subject, the recipient
 * name and an optional read time.
 */
namespace FireDB.Models
{
    public record ReadReceiptDto(
        long message_id,
        Guid recipient_uuid,
        string subject,
        string recipient_name,
        DateTime? read_at);
}
