/*
 * Wraps the server's driver-log routes in typed async calls that share one HttpClient and one URI
 * resolver. Each public method builds a relative route, escaping any caller-supplied id with
 * Uri.EscapeDataString, and resolves it to a request URI. It then sends either a GET or a POST
 * with a JSON body and hands the response to one of three private readers. Every reader first
 * reads the body as a string, so that a non-success status can be reported as an ApiException
 * carrying that text, and then deserializes it. The readers differ only in what they do with a
 * null result: return an empty list, return null, or throw.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using FireDB.Client.Http;
using FireDB.Client.Json;
using FireDB.Shared.DTOs.Fahrtenbuch;

namespace FireDB.Client.Api;

/// <summary>
/// Typed client for controlled driver log operations.
/// </summary>
public sealed class FahrtenbuchApiClient
{
    private readonly HttpClient httpClient;
    private readonly IApiRequestUriResolver uriResolver;

    /// <summary>
    /// Uses an HttpClientBaseAddressUriResolver built over the same HttpClient as the resolver, so
    /// callers only need to supply the client.
    /// </summary>
    public FahrtenbuchApiClient(HttpClient httpClient)
        : this(httpClient, new HttpClientBaseAddressUriResolver(httpClient))
    {
    }

    public FahrtenbuchApiClient(HttpClient httpClient, IApiRequestUriResolver uriResolver)
    {
        // Both dependencies are required, so a null fails here at construction rather than on the
        // first request.
        this.httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        this.uriResolver = uriResolver ?? throw new ArgumentNullException(nameof(uriResolver));
    }

    public async Task<IReadOnlyList<FahrtenbuchReadDto>> GetByFahrzeugAsync(
        string fahrzeugId,
        bool includeStorno = true,
        CancellationToken cancellationToken = default)
    {
        // The flag is written as lowercase "true"/"false" literals, because bool.ToString() would
        // produce "True"/"False". Escaping the id stops a slash or question mark inside it from
        // changing the path. A null id throws from EscapeDataString before any request is sent.
        string route = $"fahrzeug/{Uri.EscapeDataString(fahrzeugId)}/fahrtenbuch?include_storno={(includeStorno ? "true" : "false")}";
        using HttpResponseMessage response = await httpClient
            .GetAsync(uriResolver.Resolve(route), cancellationToken)
            .ConfigureAwait(false);

        return await ReadListAsync<FahrtenbuchReadDto>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<FahrtenbuchDefaultsDto?> GetDefaultsAsync(
        string fahrzeugId,
        CancellationToken cancellationToken = default)
    {
        string route = $"fahrzeug/{Uri.EscapeDataString(fahrzeugId)}/fahrtenbuch/latest";
        using HttpResponseMessage response = await httpClient
            .GetAsync(uriResolver.Resolve(route), cancellationToken)
            .ConfigureAwait(false);

        // The optional reader is used here, so a successful response whose body deserializes to
        // null gives the caller null instead of an exception.
        return await ReadOptionalAsync<FahrtenbuchDefaultsDto>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<FahrtenbuchMaschinistDto>> GetMaschinistenAsync(
        CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await httpClient
            .GetAsync(uriResolver.Resolve("fahrtenbuch/maschinisten"), cancellationToken)
            .ConfigureAwait(false);

        return await ReadListAsync<FahrtenbuchMaschinistDto>(response, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Create, storno and correction all return the entry read back from the response body, and all
    /// of them throw if that body deserializes to null.
    /// </summary>
    public async Task<FahrtenbuchReadDto> CreateAsync(
        FahrtenbuchCreateDto request,
        CancellationToken cancellationToken = default)
    {
        using HttpResponseMessage response = await httpClient
            .PostAsync(
                uriResolver.Resolve("fahrtenbuch"),
                JsonDefaults.CreateJsonContent(request),
                cancellationToken)
            .ConfigureAwait(false);

        return await ReadSingleAsync<FahrtenbuchReadDto>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<FahrtenbuchReadDto> StornoAsync(
        string eintragId,
        FahrtenbuchStornoDto request,
        CancellationToken cancellationToken = default)
    {
        // The id is escaped in the same way as the vehicle id, so an id containing "/" still
        // targets exactly one entry segment.
        string route = $"fahrtenbuch/{Uri.EscapeDataString(eintragId)}/storno";
        using HttpResponseMessage response = await httpClient
            .PostAsync(
                uriResolver.Resolve(route),
                JsonDefaults.CreateJsonContent(request),
                cancellationToken)
            .ConfigureAwait(false);

        return await ReadSingleAsync<FahrtenbuchReadDto>(response, cancellationToken).ConfigureAwait(false);
    }

    public async Task<FahrtenbuchReadDto> KorrekturAsync(
        string eintragId,
        FahrtenbuchKorrekturDto request,
        CancellationToken cancellationToken = default)
    {
        string route = $"fahrtenbuch/{Uri.EscapeDataString(eintragId)}/korrektur";
        using HttpResponseMessage response = await httpClient
            .PostAsync(
                uriResolver.Resolve(route),
                JsonDefaults.CreateJsonContent(request),
                cancellationToken)
            .ConfigureAwait(false);

        return await ReadSingleAsync<FahrtenbuchReadDto>(response, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<IReadOnlyList<T>> ReadListAsync<T>(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        // The body is read before the status is checked so that the server's error text can travel
        // inside the exception.
        string content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new ApiException(response.StatusCode, content);
        }

        // A null deserialization result becomes an empty list, so list callers never receive null.
        return JsonDefaults.Deserialize<List<T>>(content) ?? [];
    }

    private static async Task<T?> ReadOptionalAsync<T>(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        string content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new ApiException(response.StatusCode, content);
        }

        // Unlike ReadSingleAsync, a null here is passed through to the caller as a normal result.
        return JsonDefaults.Deserialize<T>(content);
    }

    private static async Task<T> ReadSingleAsync<T>(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        string content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new ApiException(response.StatusCode, content);
        }

        T? value = JsonDefaults.Deserialize<T>(content);
        if (value is null)
        {
            // The extra message separates a successful but empty response from an HTTP failure; at
            // this point the status code is a success code.
            throw new ApiException(response.StatusCode, content, "The Fahrtenbuch response was empty.");
        }

        return value;
    }
}
