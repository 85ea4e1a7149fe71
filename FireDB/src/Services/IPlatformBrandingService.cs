/*
 * Branding contract that holds the current platform settings and refreshes them. It also manages
 * the logo: uploading a picked FileResult, removing it, fetching its path or building a MAUI
 * ImageSource for an asset type. BrandingChanged notifies listeners.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using FireDB.Shared.DTOs.Platform;
using Microsoft.Maui.Storage;

namespace FireDB.Services;

public interface IPlatformBrandingService
{
    event EventHandler? BrandingChanged;

    PlatformSettingsDto? CurrentSettings { get; }

    Task<PlatformSettingsDto?> RefreshAsync(CancellationToken cancellationToken = default);

    Task<string?> GetLogoPathAsync(
        bool forceRefresh = false,
        CancellationToken cancellationToken = default);

    Task<PlatformAssetDto?> UploadLogoAsync(
        FileResult file,
        CancellationToken cancellationToken = default);

    Task RemoveLogoAsync(CancellationToken cancellationToken = default);

    Task<Microsoft.Maui.Controls.ImageSource?> CreateImageSourceAsync(string assetType, CancellationToken cancellationToken = default);
}
