/*
 * Checks an update in two steps: a signed release manifest, then the package file against the hash
 * that manifest names. VerifyManifest parses the manifest and requires schema 1, product
 * FireDB.Client and channel stable. It then looks up a PEM public key by signing_key_id and
 * verifies an ECDSA SHA-256 signature over the exact manifest bytes. VerifyPackageAsync trusts
 * only the hash string it receives, so it should be given PackageSha256 from a manifest that
 * VerifyManifest accepted. Every failure surfaces as CryptographicException.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace FireDB.Client.Installer;

public sealed record FireDbReleaseManifest(
    [property: System.Text.Json.Serialization.JsonPropertyName("schema")] int Schema,
    [property: System.Text.Json.Serialization.JsonPropertyName("product")] string Product,
    [property: System.Text.Json.Serialization.JsonPropertyName("channel")] string Channel,
    [property: System.Text.Json.Serialization.JsonPropertyName("version")] string Version,
    [property: System.Text.Json.Serialization.JsonPropertyName("package_sha256")] string PackageSha256,
    [property: System.Text.Json.Serialization.JsonPropertyName("published_at")] DateTimeOffset PublishedAt,
    [property: System.Text.Json.Serialization.JsonPropertyName("signing_key_id")] string SigningKeyId);

public sealed class ReleaseIntegrityVerifier
{
    /// <summary>
    /// Maps signing key ids to PEM key text; the dictionary is stored as passed.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> _publicKeys;

    public ReleaseIntegrityVerifier(IReadOnlyDictionary<string, string> publicKeys)
    {
        _publicKeys = publicKeys;
    }

    public FireDbReleaseManifest VerifyManifest(ReadOnlySpan<byte> manifestBytes, ReadOnlySpan<byte> signature)
    {
        // Parsing comes first only to learn the key id; the signature is checked against the raw
        // bytes, so any whitespace or key-order change invalidates it.
        var manifest = JsonSerializer.Deserialize<FireDbReleaseManifest>(manifestBytes)
            ?? throw new CryptographicException("Leeres Release-Manifest.");
        if (manifest.Schema != 1 || manifest.Product != "FireDB.Client" || manifest.Channel != "stable")
        {
            throw new CryptographicException("Nicht unterstütztes Release-Manifest.");
        }
        if (!_publicKeys.TryGetValue(manifest.SigningKeyId, out var pem))
        {
            throw new CryptographicException("Unbekannter Release-Signaturschlüssel.");
        }
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(pem);
        // Rfc3279DerSequence expects a DER SEQUENCE of r and s, not the fixed-length r||s
        // concatenation.
        if (!ecdsa.VerifyData(manifestBytes, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
        {
            throw new CryptographicException("Ungültige Release-Manifest-Signatur.");
        }
        return manifest;
    }

    public static async Task VerifyPackageAsync(
        string packagePath,
        string expectedSha256,
        CancellationToken cancellationToken = default)
    {
        await using var stream = File.OpenRead(packagePath);
        var actual = await SHA256.HashDataAsync(stream, cancellationToken);
        byte[] expected;
        try
        {
            // Hex digits may be upper or lower case; an odd length or a non-hex character throws
            // FormatException, which is rewrapped below.
            expected = Convert.FromHexString(expectedSha256);
        }
        catch (FormatException ex)
        {
            throw new CryptographicException("Ungültiger SHA-256-Wert im Release-Manifest.", ex);
        }
        // FixedTimeEquals returns false for unequal lengths, so a 62-character hex value (31
        // bytes) fails here as a mismatch rather than throwing.
        if (!CryptographicOperations.FixedTimeEquals(actual, expected))
        {
            throw new CryptographicException("Der SHA-256-Wert des Updatepakets stimmt nicht mit dem signierten Manifest überein.");
        }
    }
}
