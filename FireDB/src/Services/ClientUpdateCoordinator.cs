/*
 * Checks for a client update at startup and accepts it only when a signed release manifest agrees
 * with it. CheckAndStageAsync gets a feed and trusted keys from ResolveUpdateSource, downloads and
 * verifies the manifest, and then hands the feed to a Velopack UpdateManager subclass. An update
 * already waiting for a restart is rechecked and applied. Otherwise a newer release is looked up,
 * its version is matched against the manifest, and it is downloaded and hashed against the
 * manifest. All exceptions are caught and logged, so startup goes on without an update.
 */
using System.Security.Cryptography;
using FireDB.Client.Installer;
using Microsoft.Extensions.Logging;
using Velopack;
using Velopack.Locators;

namespace FireDB.Services;

/// <summary>
/// Prüft beim Start auf ein signiertes Update, lädt es herunter und verifiziert es.
/// Updatefehler führen nie zum Absturz; der Client läuft dann normal weiter.
/// </summary>
public sealed class ClientUpdateCoordinator
{
    /// <summary>Stabiler Updatefeed.</summary>
    private static readonly Uri ProductionFeed = new("https://updates.release-feed.example/client/windows/stable/");
    /// <summary>Vertrauenswürdige öffentliche Release-Schlüssel; leer, solange kein produktiver Schlüssel eingebettet ist.</summary>
    private static readonly IReadOnlyDictionary<string, string> TrustedReleaseKeys =
        new Dictionary<string, string>();

    private readonly Microsoft.Extensions.Logging.ILogger<ClientUpdateCoordinator> _logger;

    public ClientUpdateCoordinator(
        Microsoft.Extensions.Logging.ILogger<ClientUpdateCoordinator> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// The subclass gives access to Locator, so the on-disk path of the full package can be found
    /// and hashed.
    /// </summary>
    private sealed class VerifiedUpdateManager : UpdateManager
    {
        public VerifiedUpdateManager(string url)
            : base(url)
        {
        }

        /// <summary>
        /// Liefert den Pfad des neuesten lokalen Full-Pakets oder null, wenn keines vorhanden ist.
        /// </summary>
        public string GetLatestLocalFullPackage()
        {
            var asset = Locator.GetLatestLocalFullPackage();
            // Locator returns only the asset's file name; combining it with PackagesDir gives the
            // full path that VerifyPackageAsync reads.
            return asset == null ? null : Path.Combine(Locator.PackagesDir, asset.FileName);
        }
    }

    public async Task CheckAndStageAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var (feed, trustedKeys) = ResolveUpdateSource();
            // Without a trusted key nothing is downloaded. With the built-in empty key set, this
            // return is taken unless the loopback test override in ResolveUpdateSource applies.
            if (trustedKeys.Count == 0)
            {
                _logger.LogWarning(
                    "Clientupdates sind deaktiviert, bis ein produktiver öffentlicher Releasekey eingebettet wurde.");
                return;
            }

            // Each request is limited to 8 seconds. When that elapses, HttpClient throws
            // TaskCanceledException, which the first catch logs only as a warning.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            var manifestBytes = await http.GetByteArrayAsync(
                new Uri(feed, "firedb-release.json"),
                cancellationToken);
            var manifestSignature = await http.GetByteArrayAsync(
                new Uri(feed, "firedb-release.sig"),
                cancellationToken);
            // The manifest is verified before any UpdateManager exists, so a feed without a valid
            // signed manifest never reaches download or apply. Its Version and PackageSha256 are
            // the reference values for every check below.
            var manifest = new ReleaseIntegrityVerifier(trustedKeys)
                .VerifyManifest(manifestBytes, manifestSignature);

            var manager = new VerifiedUpdateManager(feed.AbsoluteUri);
            if (!manager.IsInstalled)
                return;

            var pending = manager.UpdatePendingRestart;
            if (pending != null)
            {
                // Versions are compared as strings, ignoring case: "2.1.0" matches "2.1.0", but
                // "2.1" or "v2.1.0" does not and leads to the CryptographicException.
                if (!string.Equals(pending.Version.ToString(), manifest.Version,
                        StringComparison.OrdinalIgnoreCase))
                {
                    // CryptographicException is not in the first catch filter, so a version
                    // mismatch is logged as an error, not as a warning.
                    throw new CryptographicException(
                        "Vorgemerktes Update und signiertes FireDB-Manifest nennen unterschiedliche Versionen.");
                }

                var pendingPath = manager.GetLatestLocalFullPackage();
                if (string.IsNullOrWhiteSpace(pendingPath))
                    throw new IOException("Das vorgemerkte Full-Updatepaket wurde nicht gefunden.");
                // The staged package is checked against the manifest's PackageSha256 before
                // ApplyUpdatesAndRestart is reached.
                await ReleaseIntegrityVerifier.VerifyPackageAsync(
                    pendingPath,
                    manifest.PackageSha256,
                    cancellationToken);
                manager.ApplyUpdatesAndRestart(pending);
                return;
            }

            // After 8 seconds WaitAsync stops waiting with a TimeoutException, but it does not
            // cancel the underlying check.
            var info = await manager.CheckForUpdatesAsync()
                .WaitAsync(TimeSpan.FromSeconds(8), cancellationToken);
            if (info == null)
                return;

            if (!string.Equals(info.TargetFullRelease.Version.ToString(), manifest.Version,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new CryptographicException(
                    "Updatefeed und signiertes FireDB-Manifest nennen unterschiedliche Versionen.");
            }

            // The download has no time limit of its own; only the caller's token can stop the
            // wait.
            await manager.DownloadUpdatesAsync(info).WaitAsync(cancellationToken);
            var path = manager.GetLatestLocalFullPackage();
            if (string.IsNullOrWhiteSpace(path))
                throw new IOException("Das heruntergeladene Full-Updatepaket wurde nicht gefunden.");
            // On success the package is downloaded and checked but not applied. It is applied on a
            // later run through the pending-restart branch above.
            await ReleaseIntegrityVerifier.VerifyPackageAsync(path, manifest.PackageSha256, cancellationToken);
            _logger.LogInformation("Clientupdate wurde heruntergeladen und wird beim nächsten Start angewendet.");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TimeoutException or TaskCanceledException)
        {
            // Netzwerk-, Datei- und Timeoutfehler dürfen den Start eines
            // ansonsten gültigen FireDB-Releases weder verzögern noch unterbrechen.
            _logger.LogWarning(
                "Updateprüfung nicht verfügbar; FireDB wird normal weiter ausgeführt. Fehlerart: {ErrorType}",
                ex.GetType().Name);
        }
        catch (Exception ex)
        {
            // Only the exception type name is logged, never the message or stack trace.
            _logger.LogError("Clientupdate konnte nicht vorbereitet werden. Fehlerart: {ErrorType}",
                ex.GetType().Name);
        }
    }

    /// <summary>
    /// The test override is used only when FIREDB_WCI_TEST_FEED is an absolute http or https URI to
    /// a loopback host and both key variables are non-blank; it then yields a one-entry key
    /// dictionary. A non-loopback host, another scheme or a blank key falls back to the production
    /// feed and the built-in keys.
    /// </summary>
    private static (Uri Feed, IReadOnlyDictionary<string, string> Keys) ResolveUpdateSource()
    {
        var rawFeed = Environment.GetEnvironmentVariable("FIREDB_WCI_TEST_FEED");
        var keyId = Environment.GetEnvironmentVariable("FIREDB_WCI_TEST_RELEASE_KEY_ID");
        var publicKey = Environment.GetEnvironmentVariable("FIREDB_WCI_TEST_RELEASE_PUBLIC_KEY");
        if (Uri.TryCreate(rawFeed, UriKind.Absolute, out var testFeed) &&
            testFeed.IsLoopback &&
            testFeed.Scheme is "http" or "https" &&
            !string.IsNullOrWhiteSpace(keyId) &&
            !string.IsNullOrWhiteSpace(publicKey))
        {
            return (testFeed, new Dictionary<string, string> { [keyId!] = publicKey! });
        }

        return (ProductionFeed, TrustedReleaseKeys);
    }
}
