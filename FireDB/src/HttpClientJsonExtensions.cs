/*
 * Adds a PATCH counterpart to HttpClient's JSON helpers. The value is serialized with default
 * System.Text.Json settings and sent as a UTF-8 application/json body.
 */
using System.Text.Json;

public static class HttpClientJsonExtensions
{
    public static Task<HttpResponseMessage> PatchAsJsonAsync<T>(this HttpClient http, string requestUri, T value, CancellationToken ct = default)
    {
        var json = JsonSerializer.Serialize(value);
        var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
        var req = new HttpRequestMessage(new HttpMethod("PATCH"), requestUri) { Content = content };
        return http.SendAsync(req, ct);
    }
}
