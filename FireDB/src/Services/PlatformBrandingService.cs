/*
 * Caches each asset type as one file, "branding_" plus the type, in the app's cache directory, and
 * keeps its last ETag in memory. GetAssetPathAsync is the single download path for the logo
 * lookup, image sources and upload, and it sends a conditional request when a cached file is
 * present. An upload forces a fresh download. A removal deletes the server asset, the ETag and the
 * file. Both raise BrandingChanged, as RefreshAsync does after it reloads the settings.
 */
using System.Net;
using FireDB.Client.Api;
using FireDB.Shared.DTOs.Platform;
using Microsoft.Maui.Storage;

namespace FireDB.Services;

/// <summary>
/// The organisation's branding from the platform settings: the primary logo (and the other
/// branding assets) downloaded into the cache folder, revalidated by ETag; upload and removal of
/// the logo. Raises BrandingChanged when the settings or the logo change.
/// </summary>
public sealed class PlatformBrandingService : IPlatformBrandingService
{
    private const string LogoAssetType = "organization_logo_primary";

    private readonly PlatformSettingsApiClient _api;
    /// <summary>
    /// ETags by asset type, compared without regard to case. They live only as long as this
    /// instance, so after a restart the first request for each type downloads the file in full.
    /// </summary>
    private readonly Dictionary<string, string> _etags = new(StringComparer.OrdinalIgnoreCase);

    public PlatformBrandingService(PlatformSettingsApiClient api)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
    }

    public event EventHandler? BrandingChanged;

    public PlatformSettingsDto? CurrentSettings { get; private set; }

    public async Task<PlatformSettingsDto?> RefreshAsync(CancellationToken cancellationToken = default)
    {
        CurrentSettings = await _api.GetSettingsAsync(cancellationToken);
        BrandingChanged?.Invoke(this, EventArgs.Empty);
        return CurrentSettings;
    }

    /// <summary>
    /// Path of the cached logo file, or null when none is stored.
    /// </summary>
    public Task<string?> GetLogoPathAsync(bool forceRefresh = false, CancellationToken cancellationToken = default)
        => GetAssetPathAsync(LogoAssetType, forceRefresh, cancellationToken);

    public async Task<Microsoft.Maui.Controls.ImageSource?> CreateImageSourceAsync(string assetType, CancellationToken cancellationToken = default)
    {
        var path = await GetAssetPathAsync(assetType, false, cancellationToken);
        // The source reads the cached file by its path. It is null when the server reports no
        // asset of this type.
        return path is null ? null : Microsoft.Maui.Controls.ImageSource.FromFile(path);
    }

    public async Task<PlatformAssetDto?> UploadLogoAsync(FileResult file, CancellationToken cancellationToken = default)
    {
        await using var stream = await file.OpenReadAsync();
        var asset = await _api.UploadAssetAsync(LogoAssetType, stream, file.FileName,
            string.IsNullOrWhiteSpace(file.ContentType) ? "application/octet-stream" : file.ContentType, cancellationToken);
        // forceRefresh sends no ETag, so the freshly uploaded file replaces the cached copy rather
        // than being answered with 304.
        await GetAssetPathAsync(LogoAssetType, true, cancellationToken);
        BrandingChanged?.Invoke(this, EventArgs.Empty);
        return asset;
    }

    public async Task RemoveLogoAsync(CancellationToken cancellationToken = default)
    {
        await _api.DeleteAssetAsync(LogoAssetType, cancellationToken);
        _etags.Remove(LogoAssetType);
        var path = CachePath(LogoAssetType);
        if (File.Exists(path)) File.Delete(path);
        BrandingChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// 304 keeps the cached file; 404 drops it (no asset stored).
    /// </summary>
    private async Task<string?> GetAssetPathAsync(string assetType, bool forceRefresh, CancellationToken cancellationToken)
    {
        var path = CachePath(assetType);
        // An ETag is sent only when the cached file still exists and a tag is known. A deleted
        // cache file or forceRefresh leads to a full download.
        var etag = !forceRefresh && File.Exists(path) && _etags.TryGetValue(assetType, out var known) ? known : null;
        using var response = await _api.DownloadAssetAsync(assetType, etag, cancellationToken);
        if (response.StatusCode == HttpStatusCode.NotModified) return path;
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            _etags.Remove(assetType);
            if (File.Exists(path)) File.Delete(path);
            return null;
        }
        // Any other failure throws here, before the cached file is touched, so the old copy and
        // its ETag stay.
        response.EnsureSuccessStatusCode();
        // The file is closed before the path is returned, so callers never open a file that is
        // still being written.
        await using (var output = File.Create(path))
            await response.Content.CopyToAsync(output, cancellationToken);
        if (response.Headers.ETag is { } tag) _etags[assetType] = tag.ToString();
        return path;
    }

    private static string CachePath(string assetType)
        => Path.Combine(FileSystem.CacheDirectory, "branding_" + assetType);
}
