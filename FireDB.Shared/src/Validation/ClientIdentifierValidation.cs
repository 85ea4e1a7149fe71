/*
 * Checks client-supplied identifiers: a client id needs only non-blank text of at most 64
 * characters, while event and media ids must also parse as a GUID.
 */
namespace FireDB.Shared.Validation;

public static class ClientIdentifierValidation
{
    public const int MaxClientIdLength = 64;
    public const int MaxClientEventIdLength = 64;
    public const int MaxClientMediaIdLength = 64;

    public static bool IsValidClientId(string? clientId) =>
        !string.IsNullOrWhiteSpace(clientId) && clientId.Length <= MaxClientIdLength;

    public static bool IsValidClientEventId(string? clientEventId) =>
        IsValidUuid(clientEventId, MaxClientEventIdLength);

    public static bool IsValidClientMediaId(string? clientMediaId) =>
        IsValidUuid(clientMediaId, MaxClientMediaIdLength);

    /// <summary>
    /// Length is checked first, so an over-long string never reaches Guid.TryParse.
    /// </summary>
    private static bool IsValidUuid(string? value, int maxLength) =>
        !string.IsNullOrWhiteSpace(value)
        && value.Length <= maxLength
        && Guid.TryParse(value, out _);
}
