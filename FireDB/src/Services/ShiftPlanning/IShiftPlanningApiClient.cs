/*
 * Declares the contract services use to reach the shift planning back end, typed with request and
 * result records from FireDB.Shared.ShiftPlanning. The members for positions, vehicle profiles,
 * calendars, occurrences, assignments and series have no body, so every implementer must supply
 * them. Every later member has a default body. Most of those defaults throw NotSupportedException,
 * so an implementer can take on exchanges, qualifications, integrations, absences, notifications
 * and time tracking one at a time. The three candidate overloads chain from the most detailed down
 * to the plain one, so overriding only the plain overload answers all three and ignores the slot
 * and window values.
 */
using System.Text.Json;
using FireDB.Shared.ShiftPlanning;

namespace FireDB.Services.ShiftPlanning;

/// <summary>Gateway for the Shift Planning API.</summary>
public interface IShiftPlanningApiClient
{
    /// <summary>
    /// Positions and vehicle profiles each follow the same list, create, update and delete shape.
    /// Create and update return the stored summary, and delete returns nothing.
    /// </summary>
    Task<IReadOnlyList<ShiftPositionSummary>> GetPositionsAsync(CancellationToken ct);
    Task<ShiftPositionSummary> CreatePositionAsync(ShiftPositionWrite value, CancellationToken ct);
    /// <summary>
    /// Update and delete both take the id together with an int version, and only create works
    /// without one; this pattern holds for every write on an existing record below.
    /// </summary>
    Task<ShiftPositionSummary> UpdatePositionAsync(Guid id, ShiftPositionWrite value, int version, CancellationToken ct);
    Task DeletePositionAsync(Guid id, int version, CancellationToken ct);
    Task<IReadOnlyList<ShiftVehicleProfileSummary>> GetVehicleProfilesAsync(CancellationToken ct);
    Task<ShiftVehicleProfileSummary> CreateVehicleProfileAsync(ShiftVehicleProfileWrite value, CancellationToken ct);
    Task<ShiftVehicleProfileSummary> UpdateVehicleProfileAsync(Guid id, ShiftVehicleProfileWrite value, int version, CancellationToken ct);
    Task DeleteVehicleProfileAsync(Guid id, int version, CancellationToken ct);
    /// <summary>
    /// The bool own flag recurs across calendar, planner, year, occurrence and type reads, and
    /// later across availability, absence and time members; its effect is left entirely to the
    /// implementer.
    /// </summary>
    Task<IReadOnlyList<ShiftCalendarSummary>> GetCalendarsAsync(bool own, CancellationToken ct);
    Task<IReadOnlyList<ShiftPlanningStationSummary>> GetStationsAsync(CancellationToken ct);
    /// <summary>
    /// The window is a pair of DateTimeOffset values named as UTC. Like GetPlannerAsync, this
    /// returns occurrence summaries for one calendar, but without the planner's status, type and
    /// search filters.
    /// </summary>
    Task<IReadOnlyList<ShiftOccurrenceSummary>> GetOccurrencesAsync(Guid calendarId, DateTimeOffset startUtc, DateTimeOffset endUtc, CancellationToken ct);
    /// <summary>
    /// Here typeId is the only nullable filter; status and search are non-nullable strings.
    /// </summary>
    Task<IReadOnlyList<ShiftOccurrenceSummary>> GetPlannerAsync(Guid calendarId, DateTimeOffset startUtc, DateTimeOffset endUtc, bool own, string status, Guid? typeId, string search, CancellationToken ct);
    /// <summary>
    /// This read is keyed by calendar and a plain int year rather than by a date range.
    /// </summary>
    Task<ShiftYearSummary> GetYearSummaryAsync(Guid calendarId, int year, bool own, CancellationToken ct);
    Task<ShiftOccurrenceDetail> GetOccurrenceAsync(Guid occurrenceId, bool own, CancellationToken ct);
    /// <summary>
    /// Unlike the other range reads, this one takes no calendar id.
    /// </summary>
    Task<IReadOnlyList<MyShiftSummary>> GetMyShiftsAsync(DateTimeOffset startUtc, DateTimeOffset endUtc, CancellationToken ct);
    Task<IReadOnlyList<ShiftTypeSummary>> GetTypesAsync(Guid calendarId, bool own, CancellationToken ct);
    Task<IReadOnlyList<ShiftAssignmentRoleSummary>> GetAssignmentRolesAsync(Guid calendarId, CancellationToken ct);
    Task<ShiftCalendarSummary> CreateCalendarAsync(ShiftCalendarWrite request, CancellationToken ct);
    Task<ShiftCalendarSummary> UpdateCalendarAsync(Guid id, ShiftCalendarWrite request, int version, CancellationToken ct);
    /// <summary>
    /// Calendars are deactivated rather than deleted, and the call returns the updated summary.
    /// Types and roles under a calendar are deleted instead and return nothing.
    /// </summary>
    Task<ShiftCalendarSummary> DeactivateCalendarAsync(Guid id, int version, CancellationToken ct);
    Task<ShiftTypeSummary> CreateTypeAsync(Guid calendarId, ShiftTypeWrite request, CancellationToken ct);
    Task<ShiftTypeSummary> UpdateTypeAsync(Guid calendarId, Guid id, ShiftTypeWrite request, int version, CancellationToken ct);
    Task DeleteTypeAsync(Guid calendarId, Guid id, int version, CancellationToken ct);
    Task<ShiftAssignmentRoleSummary> CreateRoleAsync(Guid calendarId, ShiftAssignmentRoleWrite request, CancellationToken ct);
    Task<ShiftAssignmentRoleSummary> UpdateRoleAsync(Guid calendarId, Guid id, ShiftAssignmentRoleWrite request, int version, CancellationToken ct);
    Task DeleteRoleAsync(Guid calendarId, Guid id, int version, CancellationToken ct);
    /// <summary>
    /// Occurrence writes return the full detail record, and cancelling also returns it rather than
    /// nothing.
    /// </summary>
    Task<ShiftOccurrenceDetail> CreateOccurrenceAsync(ShiftOccurrenceWrite request, CancellationToken ct);
    Task<ShiftOccurrenceDetail> UpdateOccurrenceAsync(Guid id, ShiftOccurrenceWrite request, int version, CancellationToken ct);
    Task<ShiftOccurrenceDetail> CancelOccurrenceAsync(Guid id, int version, CancellationToken ct);

    /// <summary>
    /// Assignments are created under an occurrence id but updated and removed by their own id.
    /// Removal returns the assignment summary.
    /// </summary>
    Task<ShiftAssignmentSummary> CreateAssignmentAsync(Guid occurrenceId, ShiftAssignmentWrite request, CancellationToken ct);
    Task<ShiftAssignmentSummary> UpdateAssignmentAsync(Guid id, ShiftAssignmentWrite request, int version, CancellationToken ct);
    Task<ShiftAssignmentSummary> RemoveAssignmentAsync(Guid id, int version, CancellationToken ct);
    /// <summary>
    /// Replaces an occurrence's staffing in one call and takes a version for the occurrence.
    /// PreviewQualificationsAsync accepts the same ShiftStaffingWrite type but takes no version.
    /// </summary>
    Task<ShiftOccurrenceDetail> ReplaceStaffingAsync(Guid occurrenceId, ShiftStaffingWrite request, int version, CancellationToken ct);

    /// <summary>
    /// Series reads return summaries, while every series write returns a ShiftSeriesMutationResult
    /// instead.
    /// </summary>
    Task<IReadOnlyList<ShiftSeriesSummary>> GetCalendarSeriesAsync(Guid calendarId, CancellationToken ct);
    Task<ShiftSeriesSummary> GetSeriesAsync(Guid seriesId, CancellationToken ct);
    Task<ShiftSeriesMutationResult> CreateSeriesAsync(Guid calendarId, ShiftSeriesWrite request, CancellationToken ct);
    Task<ShiftSeriesMutationResult> UpdateSeriesAsync(Guid seriesId, ShiftSeriesWrite request, int version, CancellationToken ct);
    /// <summary>
    /// Extending a series uses its own write type, separate from the one used for a full update.
    /// </summary>
    Task<ShiftSeriesMutationResult> ExtendSeriesAsync(Guid seriesId, ShiftSeriesExtendWrite request, int version, CancellationToken ct);
    Task<ShiftSeriesMutationResult> DeactivateSeriesAsync(Guid seriesId, int version, CancellationToken ct);

    /// <summary>
    /// From here on every member has a default body. Unless an implementer overrides a throwing
    /// default, calling it fails at runtime with NotSupportedException rather than at compile time.
    /// </summary>
    Task<ShiftExchangeOptions> GetExchangeOptionsAsync(Guid source, string type, int offset, CancellationToken ct)
        => throw new NotSupportedException();
    /// <summary>
    /// Exchange lists are paged by an int offset and filtered by plain strings for box, status and
    /// type.
    /// </summary>
    Task<ShiftExchangePage> GetExchangesAsync(string box, string status, string type, int offset, CancellationToken ct)
        => throw new NotSupportedException();
    Task<ShiftExchangeRequest> GetExchangeAsync(Guid id, CancellationToken ct)
        => throw new NotSupportedException();
    Task<ShiftExchangeRequest> CreateExchangeAsync(ShiftExchangeCreate value, CancellationToken ct)
        => throw new NotSupportedException();
    /// <summary>
    /// Preview and create take the same ShiftExchangeCreate input and return the same request type.
    /// </summary>
    Task<ShiftExchangeRequest> PreviewExchangeAsync(ShiftExchangeCreate value, CancellationToken ct)
        => throw new NotSupportedException();
    Task<ShiftExchangeRequest> ActOnExchangeAsync(Guid id, ShiftExchangeAction value, CancellationToken ct)
        => throw new NotSupportedException();
    /// <summary>
    /// Qualification requirements are read and written per position, and the write takes a version
    /// like the core updates.
    /// </summary>
    Task<ShiftQualificationCatalog> GetQualificationCatalogAsync(CancellationToken ct)
        => throw new NotSupportedException();
    Task<ShiftQualificationRequirements> GetQualificationRequirementsAsync(Guid positionId, CancellationToken ct)
        => throw new NotSupportedException();
    Task<ShiftQualificationRequirements> PutQualificationRequirementsAsync(Guid positionId, ShiftQualificationRequirementsWrite value, int version, CancellationToken ct)
        => throw new NotSupportedException();

    /// <summary>Staffing candidates without vehicle-slot context.</summary>
    Task<ShiftQualificationCandidates> GetQualificationCandidatesAsync(Guid occurrenceId, Guid positionId, string query, int offset, CancellationToken ct)
        => throw new NotSupportedException();

    /// <summary>Staffing candidates for a concrete vehicle slot.</summary>
    Task<ShiftQualificationCandidates> GetQualificationCandidatesAsync(Guid occurrenceId, Guid positionId, Guid vehicleId, Guid? profileId, int? profileVersion, int slotNumber, string query, int offset, CancellationToken ct)
        => GetQualificationCandidatesAsync(occurrenceId, positionId, query, offset, ct);

    /// <summary>Staffing candidates for a vehicle slot within a time window.</summary>
    Task<ShiftQualificationCandidates> GetQualificationCandidatesAsync(Guid occurrenceId, Guid positionId, Guid vehicleId, Guid? profileId, int? profileVersion, int slotNumber, DateTimeOffset start, DateTimeOffset end, string query, int offset, CancellationToken ct)
        => GetQualificationCandidatesAsync(occurrenceId, positionId, vehicleId, profileId, profileVersion, slotNumber, query, offset, ct);

    /// <summary>
    /// Previews staffing against qualifications for an occurrence without a version, unlike
    /// ReplaceStaffingAsync.
    /// </summary>
    Task<ShiftQualificationPreview> PreviewQualificationsAsync(Guid occurrenceId, ShiftStaffingWrite value, CancellationToken ct)
        => throw new NotSupportedException();
    /// <summary>
    /// This is the one default that does not throw. It returns a completed task holding an empty
    /// array, so an implementer that does not override it reports no availability instead of
    /// failing, and the members sequence is never enumerated.
    /// </summary>
    Task<IReadOnlyList<ShiftAvailability>> GetAvailabilityAsync(
        IEnumerable<Guid> members, bool own, CancellationToken ct)
        => Task.FromResult<IReadOnlyList<ShiftAvailability>>(Array.Empty<ShiftAvailability>());
    /// <summary>
    /// Integration sources, mappings, unknowns, internal availability, absence conflicts,
    /// notifications and time entries all page through ShiftIntegrationPage with an int offset.
    /// </summary>
    Task<Shared.ShiftPlanning.ShiftIntegrationPage<Shared.ShiftPlanning.ShiftIntegrationSource>> GetIntegrationSourcesAsync(int offset, CancellationToken ct) => throw new NotSupportedException();
    Task<Shared.ShiftPlanning.ShiftIntegrationSource> GetIntegrationSourceAsync(Guid id, CancellationToken ct) => throw new NotSupportedException();
    Task<Shared.ShiftPlanning.ShiftIntegrationSource> SaveIntegrationSourceAsync(Shared.ShiftPlanning.ShiftIntegrationSourceWrite value, int version, CancellationToken ct) => throw new NotSupportedException();
    /// <summary>
    /// Returns a plain Task, so any value reaches the caller only through the displayOnce callback,
    /// which takes a string and an int and returns a Task.
    /// </summary>
    Task RotateIntegrationCredentialAsync(Guid id, int version, Func<string, int, Task> displayOnce, CancellationToken ct) => throw new NotSupportedException();
    Task<Shared.ShiftPlanning.ShiftIntegrationHealth> GetIntegrationHealthAsync(Guid id, CancellationToken ct) => throw new NotSupportedException();
    Task<Shared.ShiftPlanning.ShiftIntegrationPage<Shared.ShiftPlanning.ShiftIntegrationMapping>> GetIntegrationMappingsAsync(Guid id, string query, int offset, CancellationToken ct) => throw new NotSupportedException();
    Task<Shared.ShiftPlanning.ShiftIntegrationMapping> SaveIntegrationMappingAsync(Guid source, Shared.ShiftPlanning.ShiftIntegrationMappingWrite value, int version, CancellationToken ct) => throw new NotSupportedException();
    Task<Shared.ShiftPlanning.ShiftIntegrationMapping> RemoveIntegrationMappingAsync(Guid source, Guid id, int version, CancellationToken ct) => throw new NotSupportedException();
    Task<Shared.ShiftPlanning.ShiftIntegrationPage<Shared.ShiftPlanning.ShiftIntegrationUnknown>> GetIntegrationUnknownAsync(Guid id, int offset, CancellationToken ct) => throw new NotSupportedException();
    /// <summary>
    /// Reuses the ShiftQualificationCandidates result type, here keyed by an availability and an
    /// assignment instead of an occurrence and a position.
    /// </summary>
    Task<Shared.ShiftPlanning.ShiftQualificationCandidates> GetAbsenceCandidatesAsync(Guid availability, Guid assignment, int offset, CancellationToken ct) => throw new NotSupportedException();
    Task<Shared.ShiftPlanning.ShiftIntegrationPage<Shared.ShiftPlanning.ShiftInternalAvailability>> GetInternalAvailabilityAsync(bool own, DateTimeOffset start, DateTimeOffset end, int offset, CancellationToken ct) => throw new NotSupportedException();
    Task<Shared.ShiftPlanning.ShiftInternalAvailability> SaveInternalAvailabilityAsync(bool own, Shared.ShiftPlanning.ShiftInternalAvailabilityWrite value, int version, CancellationToken ct) => throw new NotSupportedException();
    Task<Shared.ShiftPlanning.ShiftInternalAvailability> RemoveInternalAvailabilityAsync(bool own, Guid id, int version, CancellationToken ct) => throw new NotSupportedException();
    /// <summary>
    /// The optional availability filter comes after the token with a null default, so callers may
    /// omit it. The occurrence filter has no default and must be passed, even as null.
    /// </summary>
    Task<Shared.ShiftPlanning.ShiftIntegrationPage<Shared.ShiftPlanning.ShiftAbsenceConflict>> GetAbsenceConflictsAsync(bool own, DateTimeOffset start, DateTimeOffset end, int offset, Guid? occurrence, CancellationToken ct, Guid? availability = null) => throw new NotSupportedException();
    Task<Shared.ShiftPlanning.ShiftExchangeRequest> RequestAbsenceReplacementAsync(Shared.ShiftPlanning.ShiftConflictReplacementWrite value, int version, CancellationToken ct) => throw new NotSupportedException();
    /// <summary>
    /// Changes are paged by a string cursor instead of an int offset.
    /// </summary>
    Task<Shared.ShiftPlanning.ShiftChangePage> GetChangesAsync(string cursor, CancellationToken ct) => throw new NotSupportedException();
    Task<Shared.ShiftPlanning.ShiftIntegrationPage<Shared.ShiftPlanning.ShiftNotification>> GetNotificationsAsync(bool unread, int offset, CancellationToken ct) => throw new NotSupportedException();
    Task<Shared.ShiftPlanning.ShiftUnreadCount> GetUnreadCountAsync(CancellationToken ct) => throw new NotSupportedException();
    Task<Shared.ShiftPlanning.ShiftChangeHint> GetNotificationTargetAsync(Guid id, CancellationToken ct) => throw new NotSupportedException();
    /// <summary>
    /// Both notification marking calls return a raw JsonElement rather than a typed record, which
    /// is why System.Text.Json is imported.
    /// </summary>
    Task<JsonElement> MarkNotificationReadAsync(Guid id, int version, CancellationToken ct) => throw new NotSupportedException();
    Task<JsonElement> MarkNotificationsReadAsync(Shared.ShiftPlanning.ShiftNotificationBatch value, CancellationToken ct) => throw new NotSupportedException();
    Task<Shared.ShiftPlanning.ShiftInboxCounts> GetInboxCountsAsync(DateTimeOffset start, DateTimeOffset end, CancellationToken ct) => throw new NotSupportedException();
    /// <summary>
    /// Status, kind and member are nullable filters, while own and the start and end window are
    /// required.
    /// </summary>
    Task<Shared.ShiftPlanning.ShiftIntegrationPage<Shared.ShiftPlanning.ShiftTimeEntry>> GetTimeEntriesAsync(
        bool own, DateTimeOffset start, DateTimeOffset end, int offset, string? status, string? kind, Guid? member, CancellationToken ct)
        => throw new NotSupportedException();
    Task<Shared.ShiftPlanning.ShiftTimeEntry> GetTimeEntryAsync(bool own, Guid id, CancellationToken ct)
        => throw new NotSupportedException();
    Task<Shared.ShiftPlanning.ShiftTimeEntry> CreateTimeEntryAsync(bool own, Shared.ShiftPlanning.ShiftTimeEntryWrite value, CancellationToken ct)
        => throw new NotSupportedException();
    /// <summary>
    /// Creates a time entry from a plan write rather than from free entry values as
    /// CreateTimeEntryAsync does.
    /// </summary>
    Task<Shared.ShiftPlanning.ShiftTimeEntry> TimeFromPlanAsync(bool own, Shared.ShiftPlanning.ShiftTimePlanWrite value, CancellationToken ct)
        => throw new NotSupportedException();
    Task<Shared.ShiftPlanning.ShiftTimeEntry> ReviseTimeAsync(bool own, Guid id, Shared.ShiftPlanning.ShiftTimeRevisionWrite value, int version, CancellationToken ct)
        => throw new NotSupportedException();
    Task<Shared.ShiftPlanning.ShiftTimeEntry> ActOnTimeAsync(bool own, Guid id, Shared.ShiftPlanning.ShiftTimeAction value, int version, CancellationToken ct)
        => throw new NotSupportedException();
    /// <summary>
    /// Batch approval takes no version and, like the notification marks, returns an untyped
    /// JsonElement.
    /// </summary>
    Task<JsonElement> ApproveTimesAsync(Shared.ShiftPlanning.ShiftTimeBatch value, CancellationToken ct)
        => throw new NotSupportedException();
    Task<Shared.ShiftPlanning.ShiftTimeHistory> GetTimeHistoryAsync(bool own, Guid id, int offset, CancellationToken ct)
        => throw new NotSupportedException();
    Task<Shared.ShiftPlanning.ShiftTimeReport> GetTimeReportAsync(bool own, DateTimeOffset start, DateTimeOffset end, Guid? member, string? kind, CancellationToken ct)
        => throw new NotSupportedException();
    /// <summary>
    /// The export result is a raw byte array, and nothing in the signature states its format.
    /// </summary>
    Task<byte[]> ExportTimesAsync(Shared.ShiftPlanning.ShiftTimeExportWrite value, CancellationToken ct)
        => throw new NotSupportedException();
}
