using System.Net;
using System.Net.Http.Headers;
using System.Text;
using FireDB.Client.Http;
using FireDB.Client.Json;
using FireDB.Shared.Constants;
using FireDB.Shared.DTOs.Messaging;

namespace FireDB.Client.Api;

/// <summary>
/// Client for the platform messaging routes (FELIS instances, participants, messages,
/// acknowledgements and attachments). A 401 raises FireBuddyDeviceCredentialRejectedException, so
/// callers can tell a rejected credential apart from other failures, which raise ApiException.
/// </summary>
public sealed class PlatformMessagingApiClient
{
    /// <summary>
    /// Routes are built without a leading slash, so each one is a relative path handed to the URI
    /// resolver.
    /// </summary>
    private static readonly string Base = ApiRoutes.PlatformMessaging.TrimStart('/');

    private readonly HttpClient httpClient;
    private readonly IApiRequestUriResolver uriResolver;

    /// <summary>
    /// Routes are resolved through HttpClientBaseAddressUriResolver over the same client.
    /// </summary>
    public PlatformMessagingApiClient(HttpClient httpClient)
        : this(httpClient, new HttpClientBaseAddressUriResolver(httpClient))
    {
    }

    public PlatformMessagingApiClient(HttpClient httpClient, IApiRequestUriResolver uriResolver)
    {
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        this.uriResolver = uriResolver ?? throw new ArgumentNullException(nameof(uriResolver));
    }

    /// <summary>
    /// Returns null when the server knows no registration for this instance (404).
    /// </summary>
    public async Task<FelisInstanceRegistrationReadDto?> GetCurrentFelisInstanceAsync(CancellationToken cancellationToken = default)
    {
        using var response = await httpClient.GetAsync(uriResolver.Resolve(Base + "/felis-instances/current"), cancellationToken).ConfigureAwait(false);
        // Checked before ReadAsync, which would otherwise turn the 404 into an ApiException.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;

        return await ReadAsync<FelisInstanceRegistrationReadDto>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<FelisInstanceRegistrationReadDto> RegisterFelisInstanceAsync(
        FelisInstanceRegistrationDto registration,
        CancellationToken cancellationToken = default)
    {
        // The response body is read through ReadAsync, so an empty or null result raises
        // ApiException even on success.
        ArgumentNullException.ThrowIfNull(registration);
        using var content = JsonDefaults.CreateJsonContent(registration);
        using var response = await httpClient.PostAsync(uriResolver.Resolve(Base + "/felis-instances"), content, cancellationToken).ConfigureAwait(false);
        return await ReadAsync<FelisInstanceRegistrationReadDto>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteFelisInstanceAsync(string instanceId, CancellationToken cancellationToken = default)
    {
        // instanceId must not be null. It is trimmed and escaped, so " a/b " becomes "a%2Fb" in
        // the path.
        using var response = await httpClient.DeleteAsync(
            uriResolver.Resolve(Base + "/felis-instances/" + Uri.EscapeDataString(instanceId.Trim())),
            cancellationToken).ConfigureAwait(false);
        // Only the status matters here; the body is read but discarded.
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<PlatformMessageParticipantDto>> GetParticipantsAsync(
        string? einsatznummer = null,
        CancellationToken cancellationToken = default)
    {
        // A null or blank einsatznummer adds no query string. " 12 " gives "?einsatznummer=12".
        var route = Base + "/participants" + Query(("einsatznummer", einsatznummer));
        using var response = await httpClient.GetAsync(uriResolver.Resolve(route), cancellationToken).ConfigureAwait(false);
        return await ReadAsync<List<PlatformMessageParticipantDto>>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<PlatformFunctionGroupDto>> GetFunctionGroupsAsync(CancellationToken cancellationToken = default)
    {
        using var response = await httpClient.GetAsync(uriResolver.Resolve(Base + "/function-groups"), cancellationToken).ConfigureAwait(false);
        return await ReadAsync<List<PlatformFunctionGroupDto>>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<PlatformFunctionGroupDto> ResolveFunctionGroupAsync(string groupId, CancellationToken cancellationToken = default)
    {
        var route = Base + "/function-groups/" + Uri.EscapeDataString(groupId.Trim()) + "/resolve";
        using var response = await httpClient.GetAsync(uriResolver.Resolve(route), cancellationToken).ConfigureAwait(false);
        return await ReadAsync<PlatformFunctionGroupDto>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<PlatformMessageDto>> GetMessagesAsync(
        string? einsatznummer = null,
        bool unreadOnly = false,
        CancellationToken cancellationToken = default)
    {
        // unread_only is sent only when true; false leaves the parameter out rather than sending
        // "false". Both set gives "?einsatznummer=E1&unread_only=true".
        var route = Base + "/messages" + Query(("einsatznummer", einsatznummer), ("unread_only", unreadOnly ? "true" : null));
        using var response = await httpClient.GetAsync(uriResolver.Resolve(route), cancellationToken).ConfigureAwait(false);
        return await ReadAsync<List<PlatformMessageDto>>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<PlatformMessageDto> GetMessageAsync(string messageId, CancellationToken cancellationToken = default)
    {
        using var response = await httpClient.GetAsync(uriResolver.Resolve(MessageRoute(messageId)), cancellationToken).ConfigureAwait(false);
        return await ReadAsync<PlatformMessageDto>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Without a file the message is posted as JSON; with one it goes as multipart form data with a
    /// "message" JSON part and a "file" part.
    /// </summary>
    public async Task<PlatformMessageDto> SendMessageAsync(
        PlatformMessageCreateDto message,
        Stream? file = null,
        string? fileName = null,
        string? contentType = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(message);
        using HttpContent content = file is null
            ? JsonDefaults.CreateJsonContent(message)
            : CreateMultipart(message, file, fileName, contentType);
        // The content is disposed when this method returns. For multipart that includes the
        // StreamContent and with it the caller's file stream.
        using var response = await httpClient.PostAsync(uriResolver.Resolve(Base + "/messages"), content, cancellationToken).ConfigureAwait(false);
        return await ReadAsync<PlatformMessageDto>(response, cancellationToken).ConfigureAwait(false);
    }

    public Task MarkDisplayedAsync(string messageId, PlatformMessageDisplayedDto displayed, CancellationToken cancellationToken = default)
        => PostAsync(MessageRoute(messageId) + "/displayed", displayed, cancellationToken);

    public Task AcknowledgeAsync(string messageId, PlatformMessageAcknowledgementDto acknowledgement, CancellationToken cancellationToken = default)
        => PostAsync(MessageRoute(messageId) + "/acknowledge", acknowledgement, cancellationToken);

    /// <summary>
    /// The attachment is buffered in memory, so the returned stream outlives the response.
    /// </summary>
    public async Task<Stream> DownloadAttachmentAsync(string messageId, string attachmentId, CancellationToken cancellationToken = default)
    {
        var route = MessageRoute(messageId) + "/attachments/" + Uri.EscapeDataString(attachmentId.Trim()) + "/download";
        using var response = await httpClient.GetAsync(uriResolver.Resolve(route), cancellationToken).ConfigureAwait(false);
        // Checked here so a successful body is not first read as text. On a failure status
        // EnsureSuccessAsync always throws.
        if (!response.IsSuccessStatusCode)
            await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        // The caller owns the returned stream and must dispose it; Position is reset so reading
        // starts at the first byte.
        var memory = new MemoryStream();
        await response.Content.CopyToAsync(memory, cancellationToken).ConfigureAwait(false);
        memory.Position = 0;
        return memory;
    }

    /// <summary>
    /// Shared by the displayed and acknowledge posts. The response body is discarded after the
    /// status check.
    /// </summary>
    private async Task PostAsync<T>(string route, T value, CancellationToken cancellationToken)
    {
        using var content = JsonDefaults.CreateJsonContent(value);
        using var response = await httpClient.PostAsync(uriResolver.Resolve(route), content, cancellationToken).ConfigureAwait(false);
        await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A blank content type falls back to application/octet-stream and a blank file name to
    /// "attachment". A malformed contentType makes MediaTypeHeaderValue throw FormatException.
    /// </summary>
    private static MultipartFormDataContent CreateMultipart(PlatformMessageCreateDto message, Stream file, string? fileName, string? contentType)
    {
        var content = new MultipartFormDataContent();
        content.Add(new StringContent(JsonDefaults.Serialize(message), Encoding.UTF8, "application/json"), "message");
        var fileContent = new StreamContent(file);
        fileContent.Headers.ContentType = new MediaTypeHeaderValue(string.IsNullOrWhiteSpace(contentType) ? "application/octet-stream" : contentType);
        content.Add(fileContent, "file", string.IsNullOrWhiteSpace(fileName) ? "attachment" : fileName);
        return content;
    }

    /// <summary>
    /// messageId must not be null; it is trimmed and escaped like the other path segments.
    /// </summary>
    private static string MessageRoute(string messageId) => Base + "/messages/" + Uri.EscapeDataString(messageId.Trim());

    private static string Query(params (string Name, string? Value)[] parameters)
    {
        // Blank values are left out; the rest are trimmed and escaped.
        var parts = parameters
            .Where(x => !string.IsNullOrWhiteSpace(x.Value))
            .Select(x => x.Name + "=" + Uri.EscapeDataString(x.Value!.Trim()))
            .ToList();
        // With no non-blank values the route gets no trailing "?".
        return parts.Count == 0 ? string.Empty : "?" + string.Join("&", parts);
    }

    /// <summary>
    /// A body that deserializes to null becomes an ApiException that carries the success status and
    /// the raw body.
    /// </summary>
    private static async Task<T> ReadAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var json = await EnsureSuccessAsync(response, cancellationToken).ConfigureAwait(false);
        return JsonDefaults.Deserialize<T>(json)
               ?? throw new ApiException(response.StatusCode, json, "The messaging response was empty.");
    }

    /// <summary>
    /// The body is read first so both exceptions carry it. 401 is tested before the general success
    /// check so it gets its own exception type.
    /// </summary>
    private static async Task<string> EnsureSuccessAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            throw new FireBuddyDeviceCredentialRejectedException(response.StatusCode, body);
        if (!response.IsSuccessStatusCode)
            throw new ApiException(response.StatusCode, body);
        return body;
    }
}
