/*
 * Records returning a role's function-area items with two revision numbers, and sending navigation
 * IDs with an expected revision.
 */
namespace FireDB.Shared.DTOs.Platform;

public sealed record FunctionAreaMeDto(
    string Role,
    IReadOnlyList<FunctionAreaAssignmentDto> Items,
    long PolicyRevision,
    long FunctionAreaRevision);

public sealed record FunctionAreaUpdateDto(IReadOnlyList<string> NavigationIds, long ExpectedRevision);
