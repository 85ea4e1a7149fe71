/*
 * Implements IMessageService over HTTP for inbox reading, acknowledging, deleting, sending and
 * read receipts. Every request uses a path relative to the HttpClient's BaseAddress, with the
 * user's Guid or the message id embedded as path segments. SendAsync validates and normalises the
 * message locally before posting, so invalid input throws ArgumentException before any request is
 * made. Apart from GetLastUnreadAsync, failing status codes throw HttpRequestException, either
 * from GetFromJsonAsync or from EnsureSuccessStatusCode.
 */
using System.Net.Http.Json;
using System.Net.Http;
using System.Text.Json;
using System.Collections.Generic;
using FireDB.Models;

namespace FireDB.Services
{
    public class MessageHttpService : IMessageService
    {
        private readonly HttpClient _http;
        private readonly JsonSerializerOptions _json;

        public MessageHttpService(HttpClient http, JsonSerializerOptions json)
        {
            _http = http;          // nur relative Pfade in Requests verwenden!
            _json = json;
        }

        // --- Inbox & Lesen ---
        // KEIN führender '/', damit BaseAddress sicher greift
        public async Task<IEnumerable<MessageSummaryDto>> GetInboxAsync(Guid me, CancellationToken ct = default)
        {
            // GetFromJsonAsync throws on a non-success status; a JSON "null" body becomes an empty
            // sequence.
            var list = await _http.GetFromJsonAsync<IEnumerable<MessageSummaryDto>>($"inbox/{me}", _json, ct);
            return list ?? Array.Empty<MessageSummaryDto>();
        }

        /// <summary>
        /// Returns null only when the server answers with a JSON "null". A non-success status such
        /// as 404 throws instead.
        /// </summary>
        public Task<MessageSummaryDto?> GetLastUnreadAsync(Guid me, CancellationToken ct = default)
            => _http.GetFromJsonAsync<MessageSummaryDto>($"last-unread/{me}", _json, ct);

        public async Task<MessageDetailDto> GetMessageAsync(long id, CancellationToken ct = default)
            => await _http.GetFromJsonAsync<MessageDetailDto>($"message/{id}", _json, ct)
               ?? throw new InvalidOperationException("Nachricht nicht gefunden.");

        public async Task AckAsync(long id, Guid me, CancellationToken ct = default)
        {
            // Acknowledge and delete are POSTs without a body, and both ids travel in the path.
            var resp = await _http.PostAsync($"ack/{id}/{me}", content: null, cancellationToken: ct);
            resp.EnsureSuccessStatusCode();
        }

        public async Task DeleteAsync(long id, Guid me, CancellationToken ct = default)
        {
            var resp = await _http.PostAsync($"delete/{id}/{me}", content: null, cancellationToken: ct);
            resp.EnsureSuccessStatusCode();
        }

        // --- Senden ---
        public async Task SendAsync(MessageCreateDto dto, CancellationToken ct = default)
        {
            if (dto == null)
                throw new ArgumentNullException(nameof(dto));

            // Absender
            if (dto.sender_uuid == Guid.Empty)
                throw new ArgumentException("sender_uuid fehlt.", nameof(dto));

            // mind. 1 Empfänger
            bool hasUuid = dto.recipient_uuid.GetValueOrDefault() != Guid.Empty;
            // A recipient counts only if the UUID is non-empty or the numeric id is positive. For
            // example, a null UUID with recipient_id_int 0 throws "Empfänger fehlt.".
            bool hasDbId = dto.recipient_id_int.HasValue && dto.recipient_id_int.Value > 0;

            if (!hasUuid && !hasDbId)
                throw new ArgumentException("Empfänger fehlt.", nameof(dto));

            // Inhalt prüfen
            var subject = (dto.subject ?? string.Empty).Trim();
            var body = (dto.body ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(subject))
                throw new ArgumentException("Betreff fehlt.", nameof(dto));
            if (string.IsNullOrWhiteSpace(body))
                throw new ArgumentException("Nachrichtentext fehlt.", nameof(dto));

            // Only valid recipient fields are sent, and subject and body are sent trimmed. For
            // example, recipient_uuid Guid.Empty with recipient_id_int 7 posts recipient_uuid null
            // and recipient_id_int 7.
            var payload = new
            {
                sender_uuid = dto.sender_uuid,
                recipient_uuid = hasUuid ? dto.recipient_uuid : (Guid?)null,
                recipient_id_int = hasDbId ? dto.recipient_id_int : (int?)null,
                subject = subject,
                body = body
            };

            // ✅ damit uvicorn/fastapi wirklich "send" trifft (und nicht redirectet)
            using var resp = await _http.PostAsJsonAsync("send", payload, _json, ct);
            resp.EnsureSuccessStatusCode();
        }

        public async Task<IEnumerable<ReadReceiptDto>> GetReceiptsAsync(Guid me, CancellationToken ct = default)
        {
            var list = await _http.GetFromJsonAsync<IEnumerable<ReadReceiptDto>>($"receipts/{me}", _json, ct);
            return list ?? Array.Empty<ReadReceiptDto>();
        }

        public async Task ClearReceiptsAsync(Guid sender, CancellationToken ct = default)
        {
            // Clears the receipts addressed to the given sender, and any failing status throws.
            using var resp = await _http.PostAsync($"receipts/clear/{sender}", content: null, ct);
            resp.EnsureSuccessStatusCode();
        }
    }
}
