/*
 * Immutable record holding a connection check's outcome: success flag, category, message and
 * checked URL.
 */
namespace FireDB.Shared.DTOs.Platform;

public sealed record ConnectionTestResultDto(
    bool Success,
    string Category,
    string Message,
    string CheckedUrl);
