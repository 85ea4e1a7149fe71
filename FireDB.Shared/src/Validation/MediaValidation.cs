/*
 * Checks a byte size against a caller-chosen limit: zero and negative sizes fail, and a size equal
 * to the limit passes.
 */
namespace FireDB.Shared.Validation;

public static class MediaValidation
{
    public const long MaxPhotoSizeBytes = 15L * 1024 * 1024;
    public const long MaxVideoSizeBytes = 250L * 1024 * 1024;
    public const long MaxAudioSizeBytes = 50L * 1024 * 1024;

    public static bool IsValidMediaSize(long sizeBytes, long maxSizeBytes) =>
        sizeBytes > 0 && sizeBytes <= maxSizeBytes;
}
