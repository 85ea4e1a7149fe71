/*
 * A delegating handler for an HttpClient pipeline that reads textual request and response bodies
 * as strings around the actual send. The response is rebuffered: its text is read once and
 * replaced by a new StringContent with the same text and headers, so code after the handler can
 * still read response.Content. Bodies that are binary or carry no media type pass through
 * untouched.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;

namespace FireDB.Diagnostics;

public sealed class HttpWireLoggerHandler : DelegatingHandler
{
  private readonly int _maxChars;

  public HttpWireLoggerHandler(HttpMessageHandler? innerHandler = null, int maxBodyChars = 2000)
      : base(innerHandler ?? new HttpClientHandler())
  {
    _maxChars = maxBodyChars;
  }

  protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
  {
    var sw = Stopwatch.StartNew();

    // The request body is read before base.SendAsync. The helper returns an empty string for
    // absent, non-textual or unreadable content instead of throwing.
    var reqBodyPreview = await ReadTextBodyAsync(request.Content);

    // Exceptions and cancellation from the send itself are not caught and reach the caller.
    var resp = await base.SendAsync(request, ct);

    sw.Stop();

    // Response body lesen & re-buffern
    var respBodyPreview = await ReadAndRebufferTextResponseAsync(resp);

    return resp;
  }

  private static async Task<string> ReadTextBodyAsync(HttpContent? content)
  {
    if (content == null) return "";
    var mt = content.Headers.ContentType?.MediaType ?? "";
    // Only media types that IsTextual accepts are read, so binary payloads are never pulled into
    // memory here.
    if (!IsTextual(mt))
      return ""; // keine Binärinhalte konsumieren

    try
    {
      return await content.ReadAsStringAsync();
    }
    catch
    {
      // Falls Content bereits konsumiert oder nicht lesbar
      return "";
    }
  }

  /// <summary>
  /// Reads the response text and swaps in an equivalent StringContent, whose Content-Type declares
  /// charset utf-8 whatever the original charset was. If the content is absent, non-textual or
  /// fails to read, the original content stays on the response and an empty string is returned.
  /// </summary>
  private static async Task<string> ReadAndRebufferTextResponseAsync(HttpResponseMessage response)
  {
    var content = response.Content;
    if (content == null) return "";

    var mt = content.Headers.ContentType?.MediaType ?? "";
    if (!IsTextual(mt))
      return ""; // Binärinhalte nicht anfassen

    // String ziehen (verbraucht Stream)
    string body;
    try
    {
      body = await content.ReadAsStringAsync();
    }
    catch
    {
      return ""; // nichts messbar
    }

    // Inhalt neu aufbauen (damit Controls/ Auswertung nachfolgend lesen können)
    var newContent = new StringContent(body, Encoding.UTF8, content.Headers.ContentType?.MediaType ?? "text/plain");

    // Alle originalen Header (inkl. zusätzlicher) übernehmen
    foreach (var h in content.Headers)
    {
      // Content-Type doppelt setzen vermeiden
      if (h.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) continue;
      // Content-Length is not copied because the new content reports its own UTF-8 byte count,
      // which can differ from the original length.
      if (h.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) continue;

      // Every value of a header with several values is added. TryAddWithoutValidation also keeps
      // values that the typed header parser would reject.
      foreach (var v in h.Value)
        newContent.Headers.TryAddWithoutValidation(h.Key, v);
    }

    // Original-Content ersetzen
    response.Content = newContent;

    return body;
  }

  /// <summary>
  /// Matches by substring without regard to case: 'application/problem+json',
  /// 'application/x-www-form-urlencoded' and 'multipart/form-data' all count as textual, while
  /// 'image/png' and a missing type do not.
  /// </summary>
  private static bool IsTextual(string? mediaType)
  {
    if (string.IsNullOrWhiteSpace(mediaType)) return false;
    mediaType = mediaType.ToLowerInvariant();

    return mediaType.Contains("json")
        || mediaType.Contains("xml")
        || mediaType.Contains("text")
        || mediaType.Contains("form");
  }

  private static string Trim(string s, int max, string prefix = "")
  {
    if (s.Length <= max) return prefix + s;
    return prefix + s.Substring(0, max) + $"… ({s.Length - max} more chars)";
  }

  private static string ContentInfo(HttpContent? c)
  {
    if (c == null) return "no content";
    var type = c.Headers.ContentType?.MediaType ?? "unknown";
    var len = c.Headers.ContentLength.HasValue ? $"{c.Headers.ContentLength.Value} bytes" : "length unknown";
    return $"{type}, {len}";
  }
}
