/*
 * Holds a dial attempt's outcome and message, plus optional number, device and adapter details.
 */
namespace FELIS.Module.Services;

public sealed record FelisTelefonDialResult(
    bool Success,
    string Message,
    string? NormalizedNumber = null,
    string? DeviceName = null,
    string? AdapterKey = null);
