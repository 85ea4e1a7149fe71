/*
 * Accepts a device id only if it is non-blank and at most 128 characters long.
 */
namespace FireDB.Shared.Validation;

public static class DeviceValidation
{
    public const int MaxDeviceIdLength = 128;

    public static bool IsValidDeviceId(string? deviceId) =>
        !string.IsNullOrWhiteSpace(deviceId) && deviceId.Length <= MaxDeviceIdLength;
}
