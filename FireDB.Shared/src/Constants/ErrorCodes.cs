/*
 * Error codes shared as string values. Each value is its constant's name in upper snake case, e.g.
 * EinsatzNotFound is EINSATZ_NOT_FOUND. Renaming a constant is harmless, but changing a value
 * changes the code that is exchanged.
 */
namespace FireDB.Shared.Constants;

public static class ErrorCodes
{
    public const string UnknownError = "UNKNOWN_ERROR";
    public const string ValidationFailed = "VALIDATION_FAILED";
    public const string Unauthorized = "UNAUTHORIZED";
    public const string Forbidden = "FORBIDDEN";
    public const string DeviceNotRegistered = "DEVICE_NOT_REGISTERED";
    public const string LicenseInvalid = "LICENSE_INVALID";
    public const string EinsatzNotFound = "EINSATZ_NOT_FOUND";
    public const string MediaTooLarge = "MEDIA_TOO_LARGE";
    public const string MediaInvalidType = "MEDIA_INVALID_TYPE";
    public const string SyncConflict = "SYNC_CONFLICT";
    public const string SyncDuplicate = "SYNC_DUPLICATE";
    public const string OfflineRequiredDataMissing = "OFFLINE_REQUIRED_DATA_MISSING";
}
