/*
 * Wraps the server's platform administration endpoints in typed async calls over one injected
 * HttpClient. The endpoints cover settings, fullscreen themes, branding assets, secrets, license,
 * remote operations, backups, privacy retention, production readiness and device authorization.
 * Read calls use GetFromJsonAsync and turn a JSON null body into an InvalidOperationException or
 * an empty collection. Write calls send the request, pass the response through EnsureSuccessAsync,
 * and then deserialize the server's answer. EnsureSuccessAsync turns failures into exceptions,
 * taking the message from the body's detail field through ExtractDetail. The class keeps no
 * mutable state beyond one shared JsonSerializerOptions instance.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using FireDB.Shared.DTOs.Platform;

namespace FireDB.Client.Api;

/// <summary>
/// Every path is relative, so the injected HttpClient needs a BaseAddress; without one, HttpClient
/// throws InvalidOperationException on each request.
/// </summary>
public sealed class PlatformSettingsApiClient(HttpClient httpClient)
{
    /// <summary>
    /// Web defaults give camelCase property names when writing and case-insensitive matching when
    /// reading. Every serializer call in this class reuses this one instance.
    /// </summary>
    private readonly JsonSerializerOptions jsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// GetFromJsonAsync throws its own HttpRequestException on a non-success status, so read calls
    /// never reach EnsureSuccessAsync. A 401 here therefore does not become
    /// UnauthorizedAccessException. The ?? branch only fires when the body is the JSON literal
    /// null.
    /// </summary>
    public async Task<PlatformSettingsDto> GetSettingsAsync(CancellationToken cancellationToken = default)
        => await httpClient.GetFromJsonAsync<PlatformSettingsDto>(
               "api/v1/platform/settings",
               jsonOptions,
               cancellationToken)
           ?? throw new InvalidOperationException("Der Server hat keine Plattform-Einstellungen geliefert.");

    public async Task<PlatformSupportInformationDto> GetSupportInformationAsync(CancellationToken cancellationToken = default)
        => await httpClient.GetFromJsonAsync<PlatformSupportInformationDto>(
               "api/v1/platform/settings/support-info",
               jsonOptions,
               cancellationToken)
           ?? throw new InvalidOperationException("Der Server hat keine Supportinformationen geliefert.");

    /// <summary>
    /// Sends the update DTO as JSON and returns the settings as the server reports them after the
    /// change, not the values that were sent.
    /// </summary>
    public async Task<PlatformSettingsDto> UpdateSettingsAsync(
        PlatformSettingsUpdateDto settings,
        CancellationToken cancellationToken = default)
    {
        using var response = await httpClient.PutAsJsonAsync(
            "api/v1/platform/settings",
            settings,
            jsonOptions,
            cancellationToken);

        // The status must be checked before deserializing, because an error body would not match
        // PlatformSettingsDto.
        await EnsureSuccessAsync(response, cancellationToken);

        return await response.Content.ReadFromJsonAsync<PlatformSettingsDto>(
            jsonOptions,
            cancellationToken);
    }
    /// <summary>
    /// The view_key query is appended only for a non-null key; null requests the global theme. For
    /// example, viewKey "a b" yields "...fullscreen-theme?view_key=a%20b", while an empty string
    /// still appends "?view_key=" with no value.
    /// </summary>
    public async Task<FullscreenThemeDto> GetFullscreenThemeAsync(string? viewKey=null,CancellationToken cancellationToken=default)
        => await httpClient.GetFromJsonAsync<FullscreenThemeDto>("api/v1/platform/settings/fullscreen-theme"+(viewKey is null?"":"?view_key="+Uri.EscapeDataString(viewKey)),jsonOptions,cancellationToken) ?? throw new InvalidOperationException("Der Server hat kein Vollbildschema geliefert.");
    /// <summary>
    /// Uses the same query rule as GetFullscreenThemeAsync, so a null viewKey targets the global
    /// theme.
    /// </summary>
    public async Task<FullscreenThemeDto> SaveFullscreenThemeAsync(string? viewKey,bool inheritsGlobal,IReadOnlyDictionary<string,string>? tokens,long expectedRevision,CancellationToken cancellationToken=default)
    {
        // The anonymous object already uses snake_case names, which the camelCase policy leaves
        // unchanged. The body is therefore inherits_global, tokens and expected_revision. Because
        // the web defaults do not ignore nulls, a null tokens dictionary is written as "tokens":
        // null.
        using var response=await httpClient.PutAsJsonAsync("api/v1/platform/settings/fullscreen-theme"+(viewKey is null?"":"?view_key="+Uri.EscapeDataString(viewKey)),new{inherits_global=inheritsGlobal,tokens,expected_revision=expectedRevision},jsonOptions,cancellationToken);
        await EnsureSuccessAsync(response,cancellationToken);
        return await response.Content.ReadFromJsonAsync<FullscreenThemeDto>(jsonOptions,cancellationToken)!;
    }
    /// <summary>
    /// Unlike the get and save calls, this one always sends view_key, so it needs a non-null key.
    /// Uri.EscapeDataString throws ArgumentNullException on null.
    /// </summary>
    public async Task ResetFullscreenThemeAsync(string viewKey,CancellationToken cancellationToken=default) { using var response=await httpClient.DeleteAsync("api/v1/platform/settings/fullscreen-theme?view_key="+Uri.EscapeDataString(viewKey), cancellationToken); await EnsureSuccessAsync(response,cancellationToken); }

    /// <summary>
    /// Sends the file as a multipart form under the field name "file", with the caller's file name
    /// and media type. The PUT goes to the asset path for assetType.
    /// </summary>
    public async Task<PlatformAssetDto> UploadAssetAsync(
        string assetType,
        Stream content,
        string fileName,
        string contentType,
        CancellationToken cancellationToken = default)
    {
        using var multipart = new MultipartFormDataContent();
        // Disposing the StreamContent also disposes the caller's stream, so that stream cannot be
        // reused after this call.
        using var streamContent = new StreamContent(content);
        // MediaTypeHeaderValue rejects a malformed contentType with a FormatException before any
        // request is sent.
        streamContent.Headers.ContentType =
            new System.Net.Http.Headers.MediaTypeHeaderValue(contentType);
        multipart.Add(streamContent, "file", fileName);

        using var response = await httpClient.PutAsync(
            $"api/v1/platform/branding/assets/{Uri.EscapeDataString(assetType)}",
            multipart,
            cancellationToken);

        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<PlatformAssetDto>(
            jsonOptions,
            cancellationToken);
    }

    public async Task DeleteAssetAsync(
        string assetType,
        CancellationToken cancellationToken = default)
    {
        using var response = await httpClient.DeleteAsync(
            $"api/v1/platform/branding/assets/{Uri.EscapeDataString(assetType)}",
            cancellationToken);

        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Both secret setters go through PutSecretAsync, which wraps the value in SecretUpdateDto.
    /// They return the updated settings rather than echoing the secret back.
    /// </summary>
    public Task<PlatformSettingsDto> SetMailPasswordAsync(
        string value,
        CancellationToken cancellationToken = default)
        => PutSecretAsync("api/v1/platform/settings/mail/credential", value, cancellationToken);

    /// <summary>
    /// Shares DeleteAsync with the license key removal, so errors surface the same way for each
    /// delete.
    /// </summary>
    public async Task DeleteMailPasswordAsync(CancellationToken cancellationToken = default)
        => await DeleteAsync("api/v1/platform/settings/mail/credential", cancellationToken);

    public Task<PlatformSettingsDto> SetLicenseKeyAsync(
        string value,
        CancellationToken cancellationToken = default)
        => PutSecretAsync("api/v1/platform/settings/license-key", value, cancellationToken);

    public async Task DeleteLicenseKeyAsync(CancellationToken cancellationToken = default)
        => await DeleteAsync("api/v1/platform/settings/license-key", cancellationToken);

    public async Task<PlatformLicenseStatusDto> GetLicenseStatusAsync(
        CancellationToken cancellationToken = default)
        => await httpClient.GetFromJsonAsync<PlatformLicenseStatusDto>(
               "api/v1/platform/license/status",
               jsonOptions,
               cancellationToken)
           ?? throw new InvalidOperationException("Der Server hat keinen Lizenzstatus geliefert.");

    /// <summary>
    /// Wraps the raw license document in PlatformLicenseInstallRequest. The server's answer is the
    /// resulting license status, not the stored document.
    /// </summary>
    public async Task<PlatformLicenseStatusDto> InstallLicenseAsync(
        string licenseDocument,
        CancellationToken cancellationToken = default)
    {
        using var response = await httpClient.PutAsJsonAsync(
            "api/v1/platform/license",
            new PlatformLicenseInstallRequest(licenseDocument),
            jsonOptions,
            cancellationToken);

        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<PlatformLicenseStatusDto>(
            jsonOptions,
            cancellationToken);
    }

    public async Task RemoveLicenseAsync(CancellationToken cancellationToken = default)
        => await DeleteAsync("api/v1/platform/license", cancellationToken);

    /// <summary>
    /// Sends the enforcement mode together with the caller's expectedRevision in one
    /// PlatformLicenseEnforcementUpdate. It returns the license status as it stands after the
    /// change.
    /// </summary>
    public async Task<PlatformLicenseStatusDto> UpdateLicenseEnforcementAsync(
        string mode,
        long expectedRevision,
        CancellationToken cancellationToken = default)
    {
        using var response = await httpClient.PutAsJsonAsync(
            "api/v1/platform/license/enforcement",
            new PlatformLicenseEnforcementUpdate(mode, expectedRevision),
            jsonOptions,
            cancellationToken);

        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<PlatformLicenseStatusDto>(
            jsonOptions,
            cancellationToken);
    }

    /// <summary>
    /// Both connection tests are body-less POSTs through PostTestAsync, which returns the
    /// ConnectionTestResultDto. An HTTP error throws instead of producing a result.
    /// </summary>
    public Task<ConnectionTestResultDto> TestPlatformAsync(
        CancellationToken cancellationToken = default)
        => PostTestAsync("api/v1/platform/settings/platform/test", cancellationToken);

    public Task<ConnectionTestResultDto> TestMailAsync(
        CancellationToken cancellationToken = default)
        => PostTestAsync("api/v1/platform/settings/mail/test", cancellationToken);

    public async Task<RemoteOperationsDto> GetRemoteOperationsAsync(CancellationToken cancellationToken = default)
        => await httpClient.GetFromJsonAsync<RemoteOperationsDto>("api/v1/platform/operations/remote", jsonOptions, cancellationToken) ?? throw new InvalidOperationException("Der Server hat keinen Betriebsstatus geliefert.");
    /// <summary>
    /// role is placed into the path as given. For example, role "backup" targets
    /// api/v1/platform/operations/backup/config.
    /// </summary>
    public async Task<RemoteOperationsEndpointDto> SaveRemoteOperationsAsync(string role,RemoteOperationsUpdateDto value,CancellationToken cancellationToken=default)
    {using var response=await httpClient.PutAsJsonAsync($"api/v1/platform/operations/{role}/config",value,jsonOptions,cancellationToken);await EnsureSuccessAsync(response,cancellationToken);return await response.Content.ReadFromJsonAsync<RemoteOperationsEndpointDto>(jsonOptions,cancellationToken)!;}
    public async Task<RemotePreflightDto> TestRemoteOperationsAsync(string role,CancellationToken cancellationToken=default)
    {using var response=await httpClient.PostAsync($"api/v1/platform/operations/{role}/test",null,cancellationToken);await EnsureSuccessAsync(response,cancellationToken);return await response.Content.ReadFromJsonAsync<RemotePreflightDto>(jsonOptions,cancellationToken)!;}
    /// <summary>
    /// The update flag only switches the last path segment. With role "backup", false posts to
    /// .../backup/deploy and true posts to .../backup/update; both return a job DTO.
    /// </summary>
    public async Task<RemoteOperationsJobDto> DeployRemoteOperationsAsync(string role,bool update=false,CancellationToken cancellationToken=default)
    {using var response=await httpClient.PostAsync($"api/v1/platform/operations/{role}/{(update?"update":"deploy")}",null,cancellationToken);await EnsureSuccessAsync(response,cancellationToken);return await response.Content.ReadFromJsonAsync<RemoteOperationsJobDto>(jsonOptions,cancellationToken)!;}
    /// <summary>
    /// Values stay as raw JsonElement entries, so the caller decides how to read each status field.
    /// A JSON null body yields an empty dictionary instead of an exception.
    /// </summary>
    public async Task<Dictionary<string,JsonElement>> GetRemoteOperationsStatusAsync(string role,CancellationToken cancellationToken=default)
        => await httpClient.GetFromJsonAsync<Dictionary<string,JsonElement>>($"api/v1/platform/operations/{role}/status",jsonOptions,cancellationToken)??new();
    public async Task SendRemoteMonitoringTestAlertAsync(CancellationToken cancellationToken=default)
    {using var response=await httpClient.PostAsync("api/v1/platform/operations/monitoring/test-alert",null,cancellationToken);await EnsureSuccessAsync(response,cancellationToken);}
    public async Task<RemoteOperationsJobDto> RunBackupAsync(CancellationToken cancellationToken=default)
    {using var response=await httpClient.PostAsync("api/v1/platform/operations/backup/run",null,cancellationToken);await EnsureSuccessAsync(response,cancellationToken);return await response.Content.ReadFromJsonAsync<RemoteOperationsJobDto>(jsonOptions,cancellationToken)!;}
    /// <summary>
    /// A JSON null body becomes an empty list, so callers can enumerate the result without a null
    /// check.
    /// </summary>
    public async Task<IReadOnlyList<RestorePointDto>> GetRestorePointsAsync(CancellationToken cancellationToken=default)
        => await httpClient.GetFromJsonAsync<List<RestorePointDto>>("api/v1/platform/operations/backup/restore-points",jsonOptions,cancellationToken)??[];
    /// <summary>
    /// backupId is escaped as one path segment, so characters such as "/" stay inside the
    /// identifier. The answer is the job that performs the verification.
    /// </summary>
    public async Task<RemoteOperationsJobDto> VerifyBackupAsync(string backupId,CancellationToken cancellationToken=default)
    {using var response=await httpClient.PostAsync($"api/v1/platform/operations/backup/verify/{Uri.EscapeDataString(backupId)}",null,cancellationToken);await EnsureSuccessAsync(response,cancellationToken);return await response.Content.ReadFromJsonAsync<RemoteOperationsJobDto>(jsonOptions,cancellationToken)!;}
    /// <summary>
    /// Takes a job id as returned by the deploy, backup and verify calls above, which makes it
    /// suitable for polling that job's status.
    /// </summary>
    public async Task<RemoteOperationsJobDto> GetRemoteOperationsJobAsync(string jobId,CancellationToken cancellationToken=default)
        => await httpClient.GetFromJsonAsync<RemoteOperationsJobDto>($"api/v1/platform/operations/jobs/{Uri.EscapeDataString(jobId)}",jsonOptions,cancellationToken)??throw new InvalidOperationException("Der Server hat keinen Auftragsstatus geliefert.");
    /// <summary>
    /// Returns an empty list when the server sends JSON null.
    /// </summary>
    public async Task<IReadOnlyList<PrivacyRetentionPolicyDto>> GetPrivacyRetentionPoliciesAsync(CancellationToken cancellationToken = default)
        => await httpClient.GetFromJsonAsync<List<PrivacyRetentionPolicyDto>>("api/v1/platform/operations/privacy-retention", jsonOptions, cancellationToken) ?? [];
    /// <summary>
    /// Returns nothing; callers that need the saved state must read the policies again.
    /// </summary>
    public async Task SavePrivacyRetentionPolicyAsync(PrivacyRetentionPolicyUpdateDto value, CancellationToken cancellationToken = default)
    { using var response = await httpClient.PutAsJsonAsync("api/v1/platform/operations/privacy-retention/policy", value, jsonOptions, cancellationToken); await EnsureSuccessAsync(response, cancellationToken); }
    public async Task<ProductionAccessCandidateDto> GetProductionAccessCandidateAsync(CancellationToken cancellationToken = default)
        => await httpClient.GetFromJsonAsync<ProductionAccessCandidateDto>("api/v1/platform/operations/production-access-candidate", jsonOptions, cancellationToken) ?? throw new InvalidOperationException("Der Server hat keinen Zugriffskandidaten geliefert.");
    public async Task<ProductionReadinessSummaryDto> GetProductionReadinessAsync(CancellationToken cancellationToken=default)
        => await httpClient.GetFromJsonAsync<ProductionReadinessSummaryDto>("api/v1/platform/operations/production-readiness",jsonOptions,cancellationToken)??throw new InvalidOperationException("Der Server hat keine Produktionsbereitschaft geliefert.");
    /// <summary>
    /// The four production-readiness writes each return the full readiness summary. This lets the
    /// caller refresh its view from one response.
    /// </summary>
    public async Task<ProductionReadinessSummaryDto> SaveProductionReadinessAsync(ProductionReadinessConfigurationUpdateDto value,CancellationToken cancellationToken=default)
    {using var response=await httpClient.PutAsJsonAsync("api/v1/platform/operations/production-readiness/configuration",value,jsonOptions,cancellationToken);await EnsureSuccessAsync(response,cancellationToken);return (await response.Content.ReadFromJsonAsync<ProductionReadinessSummaryDto>(jsonOptions,cancellationToken))!;}
    /// <summary>
    /// key is escaped as a single path segment. The decision is then PUT to that key.
    /// </summary>
    public async Task<ProductionReadinessSummaryDto> DecideProductionReadinessAsync(string key,ProductionReadinessDecisionUpdateDto value,CancellationToken cancellationToken=default)
    {using var response=await httpClient.PutAsJsonAsync($"api/v1/platform/operations/production-readiness/decisions/{Uri.EscapeDataString(key)}",value,jsonOptions,cancellationToken);await EnsureSuccessAsync(response,cancellationToken);return (await response.Content.ReadFromJsonAsync<ProductionReadinessSummaryDto>(jsonOptions,cancellationToken))!;}
    /// <summary>
    /// Unlike DecideProductionReadinessAsync, this POSTs to the decisions collection without a key
    /// in the path.
    /// </summary>
    public async Task<ProductionReadinessSummaryDto> RecordProductionReadinessDecisionAsync(ProductionReadinessDecisionInputDto value,CancellationToken cancellationToken=default)
    {using var response=await httpClient.PostAsJsonAsync("api/v1/platform/operations/production-readiness/decisions",value,jsonOptions,cancellationToken);await EnsureSuccessAsync(response,cancellationToken);return (await response.Content.ReadFromJsonAsync<ProductionReadinessSummaryDto>(jsonOptions,cancellationToken))!;}
    public async Task<ProductionReadinessSummaryDto> SetOperationalDeferralAsync(string key,OperationalDeferralUpdateDto value,CancellationToken cancellationToken=default)
    {using var response=await httpClient.PutAsJsonAsync($"api/v1/platform/operations/production-readiness/operational-deferrals/{Uri.EscapeDataString(key)}",value,jsonOptions,cancellationToken);await EnsureSuccessAsync(response,cancellationToken);return (await response.Content.ReadFromJsonAsync<ProductionReadinessSummaryDto>(jsonOptions,cancellationToken))!;}
    /// <summary>
    /// The body is a fixed confirmation phrase sent with every export request; callers cannot
    /// change it.
    /// </summary>
    public async Task<RecoveryMaterialDto> ExportRecoveryMaterialAsync(CancellationToken cancellationToken=default)
    {using var response=await httpClient.PostAsJsonAsync("api/v1/platform/operations/backup/recovery-material/export",new{confirmation="RECOVERY-MATERIAL EXPORTIEREN"},jsonOptions,cancellationToken);await EnsureSuccessAsync(response,cancellationToken);return await response.Content.ReadFromJsonAsync<RecoveryMaterialDto>(jsonOptions,cancellationToken)!;}
    public async Task<DeviceAuthorizationStatusDto> GetDeviceAuthorizationAsync(CancellationToken cancellationToken = default)
        => await httpClient.GetFromJsonAsync<DeviceAuthorizationStatusDto>("api/v1/platform/device-authorization", jsonOptions, cancellationToken) ?? throw new InvalidOperationException("Der Server hat keinen Geräteberechtigungsstatus geliefert.");
    /// <summary>
    /// Wraps the code in DeviceCodeUpdateDto and returns the authorization status as the server
    /// reports it afterwards.
    /// </summary>
    public async Task<DeviceAuthorizationStatusDto> SetDeviceCodeAsync(string deviceCode, CancellationToken cancellationToken = default)
    { using var response = await httpClient.PutAsJsonAsync("api/v1/platform/device-authorization", new DeviceCodeUpdateDto(deviceCode), jsonOptions, cancellationToken); await EnsureSuccessAsync(response, cancellationToken); return await response.Content.ReadFromJsonAsync<DeviceAuthorizationStatusDto>(jsonOptions, cancellationToken); }

    /// <summary>
    /// Shared by the mail password and license key setters. The secret travels only in the request
    /// body, and the response is deserialized as PlatformSettingsDto.
    /// </summary>
    private async Task<PlatformSettingsDto> PutSecretAsync(
        string path,
        string value,
        CancellationToken cancellationToken)
    {
        using var response = await httpClient.PutAsJsonAsync(
            path,
            new SecretUpdateDto(value),
            jsonOptions,
            cancellationToken);

        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<PlatformSettingsDto>(
            jsonOptions,
            cancellationToken);
    }

    /// <summary>
    /// Shared by the credential, license key and license removals. It returns once
    /// EnsureSuccessAsync accepts the status and does not read the body.
    /// </summary>
    private async Task DeleteAsync(string path,CancellationToken cancellationToken)
    {
        using var response = await httpClient.DeleteAsync(path, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Posts with a null content, so no body or content type is sent; the result comes from the
    /// response body.
    /// </summary>
    private async Task<ConnectionTestResultDto> PostTestAsync(
        string path,
        CancellationToken cancellationToken)
    {
        using var response = await httpClient.PostAsync(path, null, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await response.Content.ReadFromJsonAsync<ConnectionTestResultDto>(
            jsonOptions,
            cancellationToken);
    }

    /// <summary>
    /// Skips EnsureSuccessAsync and hands the raw response back, so the caller owns it and must
    /// check the status and dispose it. With a matching etag the status may be 304 Not Modified
    /// under standard HTTP caching.
    /// </summary>
    public async Task<HttpResponseMessage> DownloadAssetAsync(
        string assetType,
        string? etag = null,
        CancellationToken cancellationToken = default)
    {
        var request = new HttpRequestMessage(
            HttpMethod.Get,
            $"api/v1/platform/branding/assets/{Uri.EscapeDataString(assetType)}");

        // The header is only added for a non-blank etag. TryAddWithoutValidation passes the value
        // through exactly as given, quoted or not.
        if (!string.IsNullOrWhiteSpace(etag))
            request.Headers.TryAddWithoutValidation("If-None-Match", etag);

        // ResponseHeadersRead returns as soon as the headers arrive, so the asset body can be
        // streamed instead of being buffered first.
        return await httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
    }

    /// <summary>
    /// Returns at once on a 2xx status. Otherwise it always throws, so every caller's next line
    /// runs only after success.
    /// </summary>
    private static async Task EnsureSuccessAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        if (response.IsSuccessStatusCode)
            return;

        // The body is read before the switch even though the 401 and 403 branches do not use it.
        var body = await response.Content.ReadAsStringAsync(cancellationToken);
        // 401 asks the user to sign in and 403 says only administrators may change the setting;
        // both map to UnauthorizedAccessException. Any other status becomes an
        // HttpRequestException that carries the status code. For example, a 409 with body
        // {"detail":"x"} throws HttpRequestException("x") with StatusCode 409.
        Exception exception = response.StatusCode switch
        {
            System.Net.HttpStatusCode.Unauthorized =>
                new UnauthorizedAccessException("Bitte zuerst anmelden."),
            System.Net.HttpStatusCode.Forbidden =>
                new UnauthorizedAccessException(
                    "Nur Administratoren dürfen diese Einstellung ändern."),
            _ => new HttpRequestException(
                ExtractDetail(body),
                null,
                response.StatusCode)
        };

        throw exception;
    }

    /// <summary>
    /// Reads the root object's "detail" string from the body. A detail that is JSON null gives
    /// "Serverfehler". An empty or non-JSON body, a missing property, a non-object root or a
    /// non-string detail all throw inside the try. Each of those falls back to the generic message.
    /// </summary>
    private static string ExtractDetail(string body)
    {
        try
        {
            var document = JsonDocument.Parse(body);
            var detail = document.RootElement.GetProperty("detail");
            return detail.GetString() ?? "Serverfehler";
        }
        catch
        {
            return "Die Plattform-Einstellung konnte nicht verarbeitet werden.";
        }
    }
}
