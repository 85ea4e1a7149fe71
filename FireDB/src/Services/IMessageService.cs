/*
 * Messaging contract in which the caller passes its own Guid for inbox, acknowledge, delete and
 * receipt calls, while single messages are addressed by a long id.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using FireDB.Models;

namespace FireDB.Services
{
    public interface IMessageService
    {
        /// <summary>
        /// The nullable result allows for no unread message being found.
        /// </summary>
        Task<MessageSummaryDto?> GetLastUnreadAsync(Guid me, CancellationToken ct = default);
        Task<IEnumerable<MessageSummaryDto>> GetInboxAsync(Guid me, CancellationToken ct = default);
        Task<MessageDetailDto?> GetMessageAsync(long id, CancellationToken ct = default);
        Task AckAsync(long id, Guid me, CancellationToken ct = default);
        Task DeleteAsync(long id, Guid me, CancellationToken ct = default);
        Task SendAsync(MessageCreateDto dto, CancellationToken ct = default);
        Task<IEnumerable<ReadReceiptDto>> GetReceiptsAsync(Guid me, CancellationToken ct = default);
        Task ClearReceiptsAsync(Guid sender, CancellationToken ct = default);
    }
}
