/*
 * Client for the API's laundry endpoint. It lists laundry entries, optionally filtered by member,
 * creates an entry from a create record, and deletes an entry by id or by barcode. All paths are
 * relative to the HttpClient's base address. Listing and creating throw HttpRequestException on
 * any failure status, while both deletes report a 404 as false. The create and read shapes are
 * nested records whose snake_case parameter names carry the JSON field names.
 */
using System.Net.Http.Json;

namespace FireDB.Services
{
    public class WaschmaschineStore
    {

        private readonly HttpClient _api;
        private const string BasePath = "waschmaschine";

        public WaschmaschineStore(HttpClient api)
        {
            _api = api ?? throw new ArgumentNullException(nameof(api));
        }

        /// <summary>Liste aller Wäsche-Paare; optional nach Mitglied gefiltert.</summary>
        public async Task<IEnumerable<WaescheReadDto>> GetAllAsync(string? mitglied = null)
        {
            // Bewusst relativer Pfad (OHNE führenden Slash).
            string path = BasePath; // "waschmaschine"
            // A blank or whitespace filter is dropped. Any other value is escaped before it is
            // appended, so "A B" becomes mitglied=A%20B.
            if (!string.IsNullOrWhiteSpace(mitglied))
                path += $"?mitglied={Uri.EscapeDataString(mitglied)}";

            var resp = await _api.GetAsync(path);
            resp.EnsureSuccessStatusCode();
            // A JSON null body yields an empty array instead of null.
            var list = await resp.Content.ReadFromJsonAsync<IEnumerable<WaescheReadDto>>();
            return list ?? Array.Empty<WaescheReadDto>();
        }

        /// <summary>Legt ein komplettes Wäsche-Paket an.</summary>
        public async Task<WaescheReadDto?> CreateAsync(WaescheCreateDto dto)
        {
            // POST ebenfalls auf /waschmaschine
            var resp = await _api.PostAsJsonAsync(BasePath, dto);
            resp.EnsureSuccessStatusCode();
            // Returns null if the server answers with a JSON null body.
            return await resp.Content.ReadFromJsonAsync<WaescheReadDto>();
        }
        // WICHTIG: Kein führender Slash, Pfad beginnt mit 'waschmaschine/...'
        public async Task<bool> DeleteAsync(string waescheId)
        {
            // A 404 means there was nothing to delete and returns false. Any other failure status
            // throws, and success returns true.
            var resp = await _api.DeleteAsync($"waschmaschine/{waescheId}");
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                return false;

            resp.EnsureSuccessStatusCode();
            return true;
        }

        public async Task<bool> DeleteByBarcodeAsync(string barcode)
        {
            // Blank barcodes are rejected locally, so no request is ever sent with an empty path
            // segment.
            if (string.IsNullOrWhiteSpace(barcode))
                throw new ArgumentException("Barcode darf nicht leer sein.", nameof(barcode));

            // The barcode is escaped, so characters such as "/" stay inside one segment and are
            // not read as extra path levels.
            var resp = await _api.DeleteAsync($"waschmaschine/by_barcode/{Uri.EscapeDataString(barcode)}");
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                return false;

            resp.EnsureSuccessStatusCode();
            return true;
        }

        // DTO für Erstellen
        public record WaescheCreateDto(
            string kleidung_typ,
            string barcode,
            string hersteller,
            string modell,
            string mitgliedvorname,
            string mitgliednachname,
            string mitglied_id);

        // DTO für Lesen
        public record WaescheReadDto(
            string waesche_id,
            string kleidung_typ,
            string barcode,
            string hersteller,
            string modell,
            string mitgliedvorname,
            string mitgliednachname,
            string mitglied_id,
            DateTime created_at);

    }
}
