/*
 * Describes where a PIM workspace should navigate, with optional resource details.
 */
namespace FireDB.PIM.Hosting;

public sealed record PimNavigationRequest(
    PimNavigationTarget Target,
    Guid? ResourceId = null,
    string? ResourceKind = null,
    string? Action = null);
