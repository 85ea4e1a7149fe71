/*
 * Typed HTTP client for the shift-planning REST API, covering exchanges, qualifications,
 * positions, vehicle profiles, calendars, occurrences, series, integrations, availability,
 * notifications and time entries. Each public method builds a relative path and query string, then
 * hands it to Get for reads or to Send/SendNoContent for writes. The write helpers call
 * ShiftRefreshSession.RequireWritable before sending and ShiftRefreshSession.Changed after
 * success, and carry optimistic-concurrency versions as weak If-Match headers. Every response
 * passes through Ensure, which turns failures into ShiftPlanningApiException with a reason code.
 * The planner and year-summary reads fall back to older endpoints when the server answers 404.
 */
namespace FireDB.Services.ShiftPlanning;
using System.Net.Http.Json;
using System.Text.Json;
using FireDB.Shared.ShiftPlanning;
using System.Net;

/// <summary>
/// All paths are relative, so the injected HttpClient must have a BaseAddress. The only other state
/// is the static serializer options, so the client holds no per-call data of its own.
/// </summary>
public sealed class ShiftPlanningApiClient(HttpClient http):IShiftPlanningApiClient
{
    /// <summary>
    /// The same options serialize request bodies and deserialize every response. Web defaults plus
    /// case-insensitive matching let camelCase or differently cased JSON bind to the shared models.
    /// </summary>
    private static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){PropertyNameCaseInsensitive=true,Converters={new Models.AtemschutzModels.FlexibleStringConverter()}};
    /// <summary>
    /// Exchange lists page with a fixed limit of 25; the caller advances offset, for example 0, 25,
    /// 50.
    /// </summary>
    public async Task<ShiftExchangeOptions> GetExchangeOptionsAsync(Guid source,string type,int offset,CancellationToken ct)=>await Get<ShiftExchangeOptions>($"api/v1/shiftplanning/exchanges/options?source_assignment_id={source}&request_type={Q(type)}&offset={offset}&limit=25",ct);
    /// <summary>
    /// The box parameter is always sent. Status and request_type are appended only when non-empty,
    /// so passing null or "" means no filter on that field.
    /// </summary>
    public async Task<ShiftExchangePage> GetExchangesAsync(string box,string? status,string? type,int offset,CancellationToken ct)=>await Get<ShiftExchangePage>($"api/v1/shiftplanning/exchanges?box={Q(box)}&offset={offset}&limit=25"+(string.IsNullOrEmpty(status)?"":"&status="+Q(status))+(string.IsNullOrEmpty(type)?"":"&request_type="+Q(type)),ct);
    public async Task<ShiftExchangeRequest> GetExchangeAsync(Guid id,CancellationToken ct)=>await Get<ShiftExchangeRequest>($"api/v1/shiftplanning/exchanges/{id}",ct);
    public Task<ShiftExchangeRequest> CreateExchangeAsync(ShiftExchangeCreate value,CancellationToken ct)=>Send<ShiftExchangeRequest>(HttpMethod.Post,"api/v1/shiftplanning/exchanges",value,null,ct);
    public Task<ShiftExchangeRequest> PreviewExchangeAsync(ShiftExchangeCreate value,CancellationToken ct)=>Send<ShiftExchangeRequest>(HttpMethod.Post,"api/v1/shiftplanning/exchanges/preview",value,null,ct);
    /// <summary>
    /// The expected version comes from the action body itself; when it is null, Send adds no
    /// If-Match header.
    /// </summary>
    public Task<ShiftExchangeRequest> ActOnExchangeAsync(Guid id,ShiftExchangeAction value,CancellationToken ct)=>Send<ShiftExchangeRequest>(HttpMethod.Post,$"api/v1/shiftplanning/exchanges/{id}/actions",value,value.ExpectedVersion,ct);
    public async Task<ShiftQualificationCatalog> GetQualificationCatalogAsync(CancellationToken ct)=>await Get<ShiftQualificationCatalog>("api/v1/shiftplanning/qualification-requirement-catalog",ct);
    public async Task<ShiftQualificationRequirements> GetQualificationRequirementsAsync(Guid id,CancellationToken ct)=>await Get<ShiftQualificationRequirements>($"api/v1/shiftplanning/positions/{id}/qualification-requirements",ct);
    /// <summary>
    /// The position's current version goes into If-Match, so a stale version is rejected by the
    /// server and surfaces through Ensure.
    /// </summary>
    public Task<ShiftQualificationRequirements> PutQualificationRequirementsAsync(Guid id,ShiftQualificationRequirementsWrite value,int version,CancellationToken ct)=>Send<ShiftQualificationRequirements>(HttpMethod.Put,$"api/v1/shiftplanning/positions/{id}/qualification-requirements",value,version,ct);
    /// <summary>
    /// Q escapes the search text, so query must not be null, because Uri.EscapeDataString throws on
    /// null.
    /// </summary>
    public async Task<ShiftQualificationCandidates> GetQualificationCandidatesAsync(Guid oid,Guid pid,string query,int offset,CancellationToken ct)=>await Get<ShiftQualificationCandidates>($"api/v1/shiftplanning/occurrences/{oid}/positions/{pid}/candidates?q={Q(query)}&offset={offset}&limit=25",ct);
    /// <summary>
    /// Narrows candidates to a vehicle slot; the profile pair is added only when profileId is set,
    /// and both values are then sent together.
    /// </summary>
    public async Task<ShiftQualificationCandidates> GetQualificationCandidatesAsync(Guid oid,Guid pid,Guid vehicleId,Guid? profileId,int? profileVersion,int slotNumber,string query,int offset,CancellationToken ct)
        =>await Get<ShiftQualificationCandidates>($"api/v1/shiftplanning/occurrences/{oid}/positions/{pid}/candidates?q={Q(query)}&offset={offset}&limit=25&vehicle_id={vehicleId}&slot_number={slotNumber}"+(profileId==null?"":$"&profile_id={profileId}&profile_version={profileVersion}"),ct);
    public Task<ShiftQualificationPreview> PreviewQualificationsAsync(Guid oid,ShiftStaffingWrite value,CancellationToken ct)=>Send<ShiftQualificationPreview>(HttpMethod.Post,$"api/v1/shiftplanning/occurrences/{oid}/qualification-preview",value,null,ct);
    /// <summary>
    /// Like the slot overload but also bounds the participation window; both ends are normalised to
    /// UTC by Utc before sending.
    /// </summary>
    public async Task<ShiftQualificationCandidates> GetQualificationCandidatesAsync(Guid oid,Guid pid,Guid vehicleId,Guid? profileId,int? profileVersion,int slotNumber,DateTimeOffset start,DateTimeOffset end,string query,int offset,CancellationToken ct)
        =>await Get<ShiftQualificationCandidates>($"api/v1/shiftplanning/occurrences/{oid}/positions/{pid}/candidates?q={Q(query)}&offset={offset}&limit=25&vehicle_id={vehicleId}&slot_number={slotNumber}&participation_start_utc={Utc(start)}&participation_end_utc={Utc(end)}"+(profileId==null?"":$"&profile_id={profileId}&profile_version={profileVersion}"),ct);
    /// <summary>
    /// A JSON null body deserializes to null, and ?? [] turns it into an empty list so callers
    /// never see null.
    /// </summary>
    public async Task<IReadOnlyList<ShiftPositionSummary>> GetPositionsAsync(CancellationToken ct)=>await Get<IReadOnlyList<ShiftPositionSummary>>("api/v1/shiftplanning/positions",ct)??[];
    public Task<ShiftPositionSummary> CreatePositionAsync(ShiftPositionWrite value,CancellationToken ct)=>Send<ShiftPositionSummary>(HttpMethod.Post,"api/v1/shiftplanning/positions",value,null,ct);
    public Task<ShiftPositionSummary> UpdatePositionAsync(Guid id,ShiftPositionWrite value,int version,CancellationToken ct)=>Send<ShiftPositionSummary>(HttpMethod.Put,$"api/v1/shiftplanning/positions/{id}",value,version,ct);
    public Task DeletePositionAsync(Guid id,int version,CancellationToken ct)=>SendNoContent(HttpMethod.Delete,$"api/v1/shiftplanning/positions/{id}",version,ct);
    public async Task<IReadOnlyList<ShiftVehicleProfileSummary>> GetVehicleProfilesAsync(CancellationToken ct)=>await Get<IReadOnlyList<ShiftVehicleProfileSummary>>("api/v1/shiftplanning/vehicle-profiles",ct)??[];
    public Task<ShiftVehicleProfileSummary> CreateVehicleProfileAsync(ShiftVehicleProfileWrite value,CancellationToken ct)=>Send<ShiftVehicleProfileSummary>(HttpMethod.Post,"api/v1/shiftplanning/vehicle-profiles",value,null,ct);
    public Task<ShiftVehicleProfileSummary> UpdateVehicleProfileAsync(Guid id,ShiftVehicleProfileWrite value,int version,CancellationToken ct)=>Send<ShiftVehicleProfileSummary>(HttpMethod.Put,$"api/v1/shiftplanning/vehicle-profiles/{id}",value,version,ct);
    public Task DeleteVehicleProfileAsync(Guid id,int version,CancellationToken ct)=>SendNoContent(HttpMethod.Delete,$"api/v1/shiftplanning/vehicle-profiles/{id}",version,ct);
    /// <summary>
    /// Converts to UTC, then round-trip format, then escapes it. A value at +02:00 is shifted two
    /// hours, ends in +00:00, and the '+' and ':' become %2B and %3A, so the query string stays
    /// intact.
    /// </summary>
    private static string Utc(DateTimeOffset value)=>Uri.EscapeDataString(value.ToUniversalTime().ToString("O"));
    /// <summary>
    /// Escapes a single query value so characters such as &amp;, = or spaces cannot split the query
    /// string.
    /// </summary>
    private static string Q(string value)=>Uri.EscapeDataString(value);
    public async Task<IReadOnlyList<ShiftCalendarSummary>> GetCalendarsAsync(bool own,CancellationToken ct)=>await Get<IReadOnlyList<ShiftCalendarSummary>>("api/v1/shiftplanning/calendars?own="+own.ToString().ToLowerInvariant(),ct)??[];
    /// <summary>
    /// Stations come from a path outside the api/v1/shiftplanning prefix, under the same base
    /// address.
    /// </summary>
    public async Task<IReadOnlyList<ShiftPlanningStationSummary>> GetStationsAsync(CancellationToken ct)=>await Get<IReadOnlyList<ShiftPlanningStationSummary>>("ortswehr/",ct)??[];
    /// <summary>
    /// Plain occurrence read, implemented as an unfiltered, non-own planner query.
    /// </summary>
    public Task<IReadOnlyList<ShiftOccurrenceSummary>> GetOccurrencesAsync(Guid id,DateTimeOffset start,DateTimeOffset end,CancellationToken ct)=>GetPlannerAsync(id,start,end,false,null,null,null,ct);
    public async Task<IReadOnlyList<ShiftOccurrenceSummary>> GetPlannerAsync(Guid id,DateTimeOffset start,DateTimeOffset end,bool own,string? status,Guid? typeId,string? search,CancellationToken ct)
    {
        // Requests up to 1000 rows in one call; there is no paging loop here.
        var query="start="+Utc(start)+"&end="+Utc(end)+"&own="+own.ToString().ToLowerInvariant()+"&limit=1000";
        // Optional filters are added only when set; search is trimmed before escaping.
        if(!string.IsNullOrWhiteSpace(status))query+="&status="+Q(status);if(typeId!=null)query+="&shift_type_id="+typeId;if(!string.IsNullOrWhiteSpace(search))query+="&q="+Q(search.Trim());
        IReadOnlyList<ShiftOccurrenceSummary> rows;
        // If the planner endpoint returns 404, the legacy path is used instead. That path ignores
        // the status, type and search filters, and other failures propagate.
        try{rows=await Get<IReadOnlyList<ShiftOccurrenceSummary>>($"api/v1/shiftplanning/calendars/{id}/planner?{query}",ct)??[];}
        catch(ShiftPlanningApiException e)when(e.StatusCode==HttpStatusCode.NotFound){rows=await GetLegacyPlannerAsync(id,start,end,own,ct);}
        // Reapplies the filters on the client, so results match whichever endpoint answered.
        // Status compares case-insensitively, type by exact id, and search matches Title or
        // ShiftTypeName ignoring case in the current culture.
        return rows.Where(x=>string.IsNullOrWhiteSpace(status)||string.Equals(x.Status,status,StringComparison.OrdinalIgnoreCase)).Where(x=>typeId==null||x.ShiftTypeId==typeId).Where(x=>string.IsNullOrWhiteSpace(search)||x.Title.Contains(search.Trim(),StringComparison.CurrentCultureIgnoreCase)||x.ShiftTypeName.Contains(search.Trim(),StringComparison.CurrentCultureIgnoreCase)).ToList();
    }
    /// <summary>
    /// Asks the server for a per-month summary; on 404 it rebuilds the twelve months from legacy
    /// planner reads.
    /// </summary>
    public async Task<ShiftYearSummary> GetYearSummaryAsync(Guid id,int year,bool own,CancellationToken ct)
    {
        try{return await Get<ShiftYearSummary>($"api/v1/shiftplanning/calendars/{id}/year-summary?year={year}&own={own.ToString().ToLowerInvariant()}",ct);}
        catch(ShiftPlanningApiException e)when(e.StatusCode==HttpStatusCode.NotFound)
        {
            // The fallback always computes month boundaries in the Europe/Berlin zone, whatever
            // the calendar's own zone is.
            var zone=ShiftParticipation.FindTimeZone("Europe/Berlin");
            var summaries=new List<ShiftMonthSummary>();
            for(var month=1;month<=12;month++)
            {
                // new DateTime has Unspecified kind, so ConvertTimeToUtc reads it as Berlin local
                // time. At UTC+1, local midnight on the first of the month becomes 23:00 UTC on
                // the previous day.
                var local=new DateTime(year,month,1);var startUtc=new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(local,zone),TimeSpan.Zero);
                // The end is the next month's start, exclusive of it, so month 12 reaches into the
                // first month of year+1.
                var endUtc=new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(local.AddMonths(1),zone),TimeSpan.Zero);
                // The twelve months are fetched one after another, so the fallback costs twelve
                // sequential requests (twelve more per month when own is false).
                var rows=await GetLegacyPlannerAsync(id,startUtc,endUtc,own,ct);
                // Counts total rows, rows of runtime type MyShiftSummary, and rows with status
                // "cancelled". The with copies made in GetLegacyPlannerAsync keep their runtime
                // type, so own rows are still counted as MyShiftSummary.
                summaries.Add(new(month,rows.Count,rows.OfType<MyShiftSummary>().Count(),rows.Count(x=>string.Equals(x.Status,"cancelled",StringComparison.OrdinalIgnoreCase)),null));
            }
            // The zone name returned matches the zone used to cut the months above.
            return new(id,year,"Europe/Berlin",summaries);
        }
    }
    /// <summary>
    /// Older read path used when the planner or year-summary endpoint returns 404.
    /// </summary>
    private async Task<IReadOnlyList<ShiftOccurrenceSummary>> GetLegacyPlannerAsync(Guid id,DateTimeOffset start,DateTimeOffset end,bool own,CancellationToken ct)
    {
        // For own, personal shifts in the window are kept only for this calendar. Start and end
        // are narrowed to the member's participation window when it is set, otherwise the
        // occurrence times are kept.
        if(own)return (await GetMyShiftsAsync(start,end,ct)).Where(x=>x.CalendarId==id).Select(x=>(ShiftOccurrenceSummary)x with{StartsAtUtc=x.Assignment.ParticipationStartUtc??x.StartsAtUtc,EndsAtUtc=x.Assignment.ParticipationEndUtc??x.EndsAtUtc}).ToList();
        // Otherwise all occurrences of the calendar in the window are returned, with no own,
        // status or type handling.
        return await Get<IReadOnlyList<ShiftOccurrenceSummary>>($"api/v1/shiftplanning/calendars/{id}/occurrences?start={Utc(start)}&end={Utc(end)}",ct)??[];
    }
    /// <summary>
    /// Unlike the list reads, there is no null fallback here, so a JSON null body yields null.
    /// </summary>
    public Task<ShiftOccurrenceDetail> GetOccurrenceAsync(Guid id,bool own,CancellationToken ct)=>Get<ShiftOccurrenceDetail>($"api/v1/shiftplanning/occurrences/{id}?own="+own.ToString().ToLowerInvariant(),ct);
    public async Task<IReadOnlyList<MyShiftSummary>> GetMyShiftsAsync(DateTimeOffset start,DateTimeOffset end,CancellationToken ct)=>await Get<IReadOnlyList<MyShiftSummary>>($"api/v1/shiftplanning/me/shifts?start="+Utc(start)+"&end="+Utc(end),ct)??[];
    public async Task<IReadOnlyList<ShiftTypeSummary>> GetTypesAsync(Guid id,bool own,CancellationToken ct)=>await Get<IReadOnlyList<ShiftTypeSummary>>($"api/v1/shiftplanning/calendars/{id}/types?own="+own.ToString().ToLowerInvariant(),ct)??[];
    public async Task<IReadOnlyList<ShiftAssignmentRoleSummary>> GetAssignmentRolesAsync(Guid id,CancellationToken ct)=>await Get<IReadOnlyList<ShiftAssignmentRoleSummary>>($"api/v1/shiftplanning/calendars/{id}/assignment-roles",ct)??[];
    public Task<ShiftCalendarSummary> CreateCalendarAsync(ShiftCalendarWrite value,CancellationToken ct)=>Send<ShiftCalendarSummary>(HttpMethod.Post,"api/v1/shiftplanning/calendars",value,null,ct);
    public Task<ShiftCalendarSummary> UpdateCalendarAsync(Guid id,ShiftCalendarWrite value,int version,CancellationToken ct)=>Send<ShiftCalendarSummary>(HttpMethod.Put,$"api/v1/shiftplanning/calendars/{id}",value,version,ct);
    /// <summary>
    /// Deactivation sends no body, only the version in If-Match.
    /// </summary>
    public Task<ShiftCalendarSummary> DeactivateCalendarAsync(Guid id,int version,CancellationToken ct)=>Send<ShiftCalendarSummary>(HttpMethod.Post,$"api/v1/shiftplanning/calendars/{id}/deactivate",null,version,ct);
    public Task<ShiftTypeSummary> CreateTypeAsync(Guid calendarId,ShiftTypeWrite value,CancellationToken ct)=>Send<ShiftTypeSummary>(HttpMethod.Post,$"api/v1/shiftplanning/calendars/{calendarId}/types",value,null,ct);
    public Task<ShiftTypeSummary> UpdateTypeAsync(Guid calendarId,Guid id,ShiftTypeWrite value,int version,CancellationToken ct)=>Send<ShiftTypeSummary>(HttpMethod.Put,$"api/v1/shiftplanning/calendars/{calendarId}/types/{id}",value,version,ct);
    public Task DeleteTypeAsync(Guid calendarId,Guid id,int version,CancellationToken ct)=>SendNoContent(HttpMethod.Delete,$"api/v1/shiftplanning/calendars/{calendarId}/types/{id}",version,ct);
    public Task<ShiftAssignmentRoleSummary> CreateRoleAsync(Guid calendarId,ShiftAssignmentRoleWrite value,CancellationToken ct)=>Send<ShiftAssignmentRoleSummary>(HttpMethod.Post,$"api/v1/shiftplanning/calendars/{calendarId}/assignment-roles",value,null,ct);
    public Task<ShiftAssignmentRoleSummary> UpdateRoleAsync(Guid calendarId,Guid id,ShiftAssignmentRoleWrite value,int version,CancellationToken ct)=>Send<ShiftAssignmentRoleSummary>(HttpMethod.Put,$"api/v1/shiftplanning/calendars/{calendarId}/assignment-roles/{id}",value,version,ct);
    public Task DeleteRoleAsync(Guid calendarId,Guid id,int version,CancellationToken ct)=>SendNoContent(HttpMethod.Delete,$"api/v1/shiftplanning/calendars/{calendarId}/assignment-roles/{id}",version,ct);
    public Task<ShiftOccurrenceDetail> CreateOccurrenceAsync(ShiftOccurrenceWrite value,CancellationToken ct)=>Send<ShiftOccurrenceDetail>(HttpMethod.Post,"api/v1/shiftplanning/occurrences",value,null,ct);
    public Task<ShiftOccurrenceDetail> UpdateOccurrenceAsync(Guid id,ShiftOccurrenceWrite value,int version,CancellationToken ct)=>Send<ShiftOccurrenceDetail>(HttpMethod.Put,$"api/v1/shiftplanning/occurrences/{id}",value,version,ct);
    /// <summary>
    /// Cancelling is a POST action rather than a DELETE; the updated occurrence detail comes back.
    /// </summary>
    public Task<ShiftOccurrenceDetail> CancelOccurrenceAsync(Guid id,int version,CancellationToken ct)=>Send<ShiftOccurrenceDetail>(HttpMethod.Post,$"api/v1/shiftplanning/occurrences/{id}/cancel",null,version,ct);
    public Task<ShiftAssignmentSummary> CreateAssignmentAsync(Guid occurrenceId,ShiftAssignmentWrite value,CancellationToken ct)=>Send<ShiftAssignmentSummary>(HttpMethod.Post,$"api/v1/shiftplanning/occurrences/{occurrenceId}/assignments",value,null,ct);
    public Task<ShiftAssignmentSummary> UpdateAssignmentAsync(Guid id,ShiftAssignmentWrite value,int version,CancellationToken ct)=>Send<ShiftAssignmentSummary>(HttpMethod.Put,$"api/v1/shiftplanning/assignments/{id}",value,version,ct);
    /// <summary>
    /// Removal is a POST action that returns the removed assignment rather than deleting it with a
    /// DELETE request.
    /// </summary>
    public Task<ShiftAssignmentSummary> RemoveAssignmentAsync(Guid id,int version,CancellationToken ct)=>Send<ShiftAssignmentSummary>(HttpMethod.Post,$"api/v1/shiftplanning/assignments/{id}/remove",null,version,ct);
    /// <summary>
    /// Replaces the whole staffing of an occurrence, guarded by the occurrence's version.
    /// </summary>
    public Task<ShiftOccurrenceDetail> ReplaceStaffingAsync(Guid occurrenceId,ShiftStaffingWrite value,int version,CancellationToken ct)=>Send<ShiftOccurrenceDetail>(HttpMethod.Put,$"api/v1/shiftplanning/occurrences/{occurrenceId}/staffing",value,version,ct);
    public async Task<IReadOnlyList<ShiftSeriesSummary>> GetCalendarSeriesAsync(Guid calendarId,CancellationToken ct)=>await Get<IReadOnlyList<ShiftSeriesSummary>>($"api/v1/shiftplanning/calendars/{calendarId}/series",ct)??[];
    public Task<ShiftSeriesSummary> GetSeriesAsync(Guid seriesId,CancellationToken ct)=>Get<ShiftSeriesSummary>($"api/v1/shiftplanning/series/{seriesId}",ct);
    public Task<ShiftSeriesMutationResult> CreateSeriesAsync(Guid calendarId,ShiftSeriesWrite value,CancellationToken ct)=>Send<ShiftSeriesMutationResult>(HttpMethod.Post,$"api/v1/shiftplanning/calendars/{calendarId}/series",value,null,ct);
    public Task<ShiftSeriesMutationResult> UpdateSeriesAsync(Guid seriesId,ShiftSeriesWrite value,int version,CancellationToken ct)=>Send<ShiftSeriesMutationResult>(HttpMethod.Put,$"api/v1/shiftplanning/series/{seriesId}",value,version,ct);
    /// <summary>
    /// Extension returns a mutation result like create and update, so callers handle all three the
    /// same way.
    /// </summary>
    public Task<ShiftSeriesMutationResult> ExtendSeriesAsync(Guid seriesId,ShiftSeriesExtendWrite value,int version,CancellationToken ct)=>Send<ShiftSeriesMutationResult>(HttpMethod.Post,$"api/v1/shiftplanning/series/{seriesId}/extend",value,version,ct);
    public Task<ShiftSeriesMutationResult> DeactivateSeriesAsync(Guid seriesId,int version,CancellationToken ct)=>Send<ShiftSeriesMutationResult>(HttpMethod.Post,$"api/v1/shiftplanning/series/{seriesId}/deactivate",null,version,ct);

    /// <summary>
    /// The read helper does not check writability or signal a change. The response is disposed
    /// after the body is read, and Ensure throws before any deserialization on failure.
    /// </summary>
    private async Task<T> Get<T>(string path,CancellationToken ct){using var response=await http.GetAsync(path,ct);await Ensure(response,ct);return await response.Content.ReadFromJsonAsync<T>(Json,ct);}
    private async Task<T> Send<T>(HttpMethod method,string path,object? value,int? version,CancellationToken ct)
    {
        // This runs before the request is built, so if it throws, nothing is sent.
        ShiftRefreshSession.RequireWritable();
        using var request=new HttpRequestMessage(method,path);
        // A null value sends no body; the deactivate, cancel and remove actions rely on this.
        if(value!=null)request.Content=JsonContent.Create(value,options:Json);
        // Only null skips the header; version 7 becomes W/"7", and version 0 is still sent as
        // W/"0".
        if(version!=null)request.Headers.TryAddWithoutValidation("If-Match",$"W/\"{version}\"");
        using var response=await http.SendAsync(request,ct);await Ensure(response,ct);
        // The body is read before Changed, so a failed or throwing deserialization leaves the
        // change unsignalled.
        var result=await response.Content.ReadFromJsonAsync<T>(Json,ct);
        // Called only after a success status and a parsed body; Ensure throwing skips it.
        ShiftRefreshSession.Changed();
        return result;
    }
    /// <summary>
    /// Used for deletes that return no body. It always sends If-Match and never reads the response
    /// content.
    /// </summary>
    private async Task SendNoContent(HttpMethod method,string path,int version,CancellationToken ct)
    {
        ShiftRefreshSession.RequireWritable();
        using var request=new HttpRequestMessage(method,path);request.Headers.TryAddWithoutValidation("If-Match",$"W/\"{version}\"");
        using var response=await http.SendAsync(request,ct);await Ensure(response,ct);
        ShiftRefreshSession.Changed();
    }
    /// <summary>
    /// Turns any non-success response into ShiftPlanningApiException; success returns without
    /// touching the body.
    /// </summary>
    private static async Task Ensure(HttpResponseMessage response,CancellationToken ct)
    {
        if(response.IsSuccessStatusCode)return;
        // Sets the default reason by status: 409 gives version_conflict, 403 forbidden, 404
        // not_found, 428 expected_version_required, 422 validation_failed, and anything else, such
        // as 500, gives shiftplanning_request_failed.
        var reason=response.StatusCode==HttpStatusCode.Conflict?"version_conflict":response.StatusCode==HttpStatusCode.Forbidden?"forbidden":response.StatusCode==HttpStatusCode.NotFound?"not_found":response.StatusCode==HttpStatusCode.PreconditionRequired?"expected_version_required":response.StatusCode==HttpStatusCode.UnprocessableEntity?"validation_failed":"shiftplanning_request_failed";
        // A server body like {"detail":{"reasonCode":"x"}} overrides the default with "x". A JSON
        // null keeps the default, and a non-JSON body is ignored.
        try{using var doc=JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));if(doc.RootElement.ValueKind==JsonValueKind.Object&&doc.RootElement.TryGetProperty("detail",out var d)&&d.ValueKind==JsonValueKind.Object&&d.TryGetProperty("reasonCode",out var r))reason=r.GetString()??reason;}catch(JsonException){}
        // The planner and year-summary fallbacks match on the status carried here, so it must stay
        // the original response status.
        throw new ShiftPlanningApiException(response.StatusCode,reason);
    }

    /// <summary>
    /// Merges availability for the given members; for own, the member list is ignored and one
    /// personal endpoint is queried.
    /// </summary>
    public async Task<IReadOnlyList<ShiftAvailability>> GetAvailabilityAsync(IEnumerable<Guid> members, bool own, CancellationToken ct)
    {
        if (own) return await Get<IReadOnlyList<ShiftAvailability>>("api/v1/shiftplanning/integrations/me/availability", ct) ?? Array.Empty<ShiftAvailability>();
        var result = new List<ShiftAvailability>();
        // Duplicates are removed and ids are sent 150 per request, so 320 ids make requests of
        // 150, 150 and 20. An empty list makes no request and returns an empty list.
        foreach (var chunk in members.Distinct().Chunk(150))
            result.AddRange(await Get<IReadOnlyList<ShiftAvailability>>("api/v1/shiftplanning/integrations/availability?" + string.Join("&", chunk.Select(x => "member_id=" + x)), ct) ?? Array.Empty<ShiftAvailability>());
        return result;
    }

    public Task<ShiftIntegrationPage<ShiftIntegrationSource>> GetIntegrationSourcesAsync(int offset, CancellationToken ct)
        => Get<ShiftIntegrationPage<ShiftIntegrationSource>>($"api/v1/shiftplanning/integrations?offset={offset}&limit=25", ct);
    public Task<ShiftIntegrationSource> GetIntegrationSourceAsync(Guid id, CancellationToken ct)
        => Get<ShiftIntegrationSource>($"api/v1/shiftplanning/integrations/{id}", ct);
    /// <summary>
    /// Version 0 means create, sent as a POST to the collection; any other version is a PUT to the
    /// source's own path. Both carry the version in If-Match, so a create sends W/"0".
    /// </summary>
    public Task<ShiftIntegrationSource> SaveIntegrationSourceAsync(ShiftIntegrationSourceWrite value, int version, CancellationToken ct)
        => Send<ShiftIntegrationSource>(version == 0 ? HttpMethod.Post : HttpMethod.Put, "api/v1/shiftplanning/integrations" + (version == 0 ? "" : "/" + value.SourceId), value, version, ct);
    /// <summary>
    /// Bypasses Send because the response is raw text, not JSON. It calls RequireWritable but not
    /// Changed, and passes the body and its generation to the callback.
    /// </summary>
    public async Task RotateIntegrationCredentialAsync(Guid id, int version, Func<string,int,Task> displayOnce, CancellationToken ct)
    {
        ShiftRefreshSession.RequireWritable();
        using var request=new HttpRequestMessage(HttpMethod.Post,$"api/v1/shiftplanning/integrations/{id}/credential");
        request.Headers.TryAddWithoutValidation("If-Match",$"W/\"{version}\"");
        using var response=await http.SendAsync(request,ct);await Ensure(response,ct);
        // The generation header must be present exactly once and must be numeric. Otherwise
        // GetValues, Single or int.Parse throws before the callback runs.
        var generation=int.Parse(response.Headers.GetValues("X-FireDB-Generation").Single());
        // A cancellation requested while the response was arriving stops here, so the callback is
        // not invoked.
        ct.ThrowIfCancellationRequested();
        // The body is read as plain text and handed over as is, together with the parsed
        // generation.
        await displayOnce(await response.Content.ReadAsStringAsync(ct),generation);
    }
    public Task<ShiftIntegrationHealth> GetIntegrationHealthAsync(Guid id, CancellationToken ct)
        => Get<ShiftIntegrationHealth>($"api/v1/shiftplanning/integrations/{id}/health", ct);
    public Task<ShiftIntegrationPage<ShiftIntegrationMapping>> GetIntegrationMappingsAsync(Guid id, string query, int offset, CancellationToken ct)
        => Get<ShiftIntegrationPage<ShiftIntegrationMapping>>($"api/v1/shiftplanning/integrations/{id}/mappings?q={Q(query)}&offset={offset}&limit=25", ct);
    /// <summary>
    /// The mapping id from the body selects the resource, and the PUT both creates and updates it.
    /// </summary>
    public Task<ShiftIntegrationMapping> SaveIntegrationMappingAsync(Guid source, ShiftIntegrationMappingWrite value, int version, CancellationToken ct)
        => Send<ShiftIntegrationMapping>(HttpMethod.Put, $"api/v1/shiftplanning/integrations/{source}/mappings/{value.MappingId}", value, version, ct);
    /// <summary>
    /// Unlike SendNoContent deletes, this DELETE expects the removed mapping back as JSON.
    /// </summary>
    public Task<ShiftIntegrationMapping> RemoveIntegrationMappingAsync(Guid source, Guid id, int version, CancellationToken ct)
        => Send<ShiftIntegrationMapping>(HttpMethod.Delete, $"api/v1/shiftplanning/integrations/{source}/mappings/{id}", null, version, ct);
    public Task<ShiftIntegrationPage<ShiftIntegrationUnknown>> GetIntegrationUnknownAsync(Guid id, int offset, CancellationToken ct)
        => Get<ShiftIntegrationPage<ShiftIntegrationUnknown>>($"api/v1/shiftplanning/integrations/{id}/unknown-identities?offset={offset}&limit=25", ct);
    public Task<ShiftQualificationCandidates> GetAbsenceCandidatesAsync(Guid availability,Guid assignment,int offset,CancellationToken ct)
        => Get<ShiftQualificationCandidates>($"api/v1/shiftplanning/availability/conflicts/{availability}/{assignment}/candidates?offset={offset}&limit=25",ct);
    /// <summary>
    /// Unlike Utc, this keeps the caller's offset and does not convert to UTC; a +02:00 value is
    /// sent with +02:00, escaped. Limit is always 25.
    /// </summary>
    private static string WindowQuery(DateTimeOffset start, DateTimeOffset end, int offset) => $"start={Q(start.ToString("O"))}&end={Q(end.ToString("O"))}&offset={offset}&limit=25";
    /// <summary>
    /// Shared base for all internal availability and conflict endpoints; own inserts "/me" after
    /// it.
    /// </summary>
    const string InternalAvailabilityPath="api/v1/shiftplanning/availability";
    public Task<ShiftIntegrationPage<ShiftInternalAvailability>> GetInternalAvailabilityAsync(bool own, DateTimeOffset start, DateTimeOffset end, int offset, CancellationToken ct)
        => Get<ShiftIntegrationPage<ShiftInternalAvailability>>(InternalAvailabilityPath + (own ? "/me" : "") + "?" + WindowQuery(start, end, offset), ct);
    /// <summary>
    /// Same create-or-update rule as integration sources: version 0 POSTs to the base, any other
    /// version PUTs to the availability id.
    /// </summary>
    public Task<ShiftInternalAvailability> SaveInternalAvailabilityAsync(bool own, ShiftInternalAvailabilityWrite value, int version, CancellationToken ct)
        => Send<ShiftInternalAvailability>(version == 0 ? HttpMethod.Post : HttpMethod.Put, InternalAvailabilityPath + (own ? "/me" : "") + (version == 0 ? "" : "/" + value.AvailabilityId), value, version, ct);
    public Task<ShiftInternalAvailability> RemoveInternalAvailabilityAsync(bool own, Guid id, int version, CancellationToken ct)
        => Send<ShiftInternalAvailability>(HttpMethod.Delete, InternalAvailabilityPath + (own ? "/me" : "") + "/" + id, null, version, ct);
    /// <summary>
    /// The token is not the last parameter because availability is optional. Occurrence and
    /// availability filters are appended only when given.
    /// </summary>
    public Task<ShiftIntegrationPage<ShiftAbsenceConflict>> GetAbsenceConflictsAsync(bool own,DateTimeOffset start,DateTimeOffset end,int offset,Guid? occurrence,CancellationToken ct,Guid? availability=null)
        =>Get<ShiftIntegrationPage<ShiftAbsenceConflict>>(InternalAvailabilityPath+(own?"/me":"")+"/conflicts?"+WindowQuery(start,end,offset)+(occurrence==null?"":"&occurrence_id="+occurrence)+(availability==null?"":"&availability_id="+availability),ct);
    /// <summary>
    /// Replacement requests are posted under the shared conflicts path without "/me", and the
    /// result is an exchange request.
    /// </summary>
    public Task<ShiftExchangeRequest> RequestAbsenceReplacementAsync(ShiftConflictReplacementWrite value,int version,CancellationToken ct)
        =>Send<ShiftExchangeRequest>(HttpMethod.Post,InternalAvailabilityPath+"/conflicts/replacement",value,version,ct);
    /// <summary>
    /// Cursor paging with up to 100 changes per page. A null cursor asks for the first page, and
    /// later calls pass the cursor the previous page returned.
    /// </summary>
    public async Task<ShiftChangePage> GetChangesAsync(string? cursor,CancellationToken ct)=>await Get<ShiftChangePage>("api/v1/shiftplanning/changes?limit=100"+(cursor==null?"":"&cursor="+Q(cursor)),ct);
    public async Task<ShiftIntegrationPage<ShiftNotification>> GetNotificationsAsync(bool unread,int offset,CancellationToken ct)=>await Get<ShiftIntegrationPage<ShiftNotification>>("api/v1/shiftplanning/notifications?limit=25&offset="+offset+"&unread="+unread.ToString().ToLowerInvariant(),ct);
    public async Task<ShiftUnreadCount> GetUnreadCountAsync(CancellationToken ct)=>await Get<ShiftUnreadCount>("api/v1/shiftplanning/notifications/unread-count",ct);
    public async Task<ShiftChangeHint> GetNotificationTargetAsync(Guid id,CancellationToken ct)=>await Get<ShiftChangeHint>("api/v1/shiftplanning/notifications/"+id+"/target",ct);
    /// <summary>
    /// The response is returned as a raw JsonElement with no typed model.
    /// </summary>
    public Task<JsonElement> MarkNotificationReadAsync(Guid id,int version,CancellationToken ct)=>Send<JsonElement>(HttpMethod.Post,"api/v1/shiftplanning/notifications/"+id+"/read",null,version,ct);
    /// <summary>
    /// The batch has no single version, so 0 is passed and the header reads W/"0".
    /// </summary>
    public Task<JsonElement> MarkNotificationsReadAsync(ShiftNotificationBatch value,CancellationToken ct)=>Send<JsonElement>(HttpMethod.Post,"api/v1/shiftplanning/notifications/read-batch",value,0,ct);
    /// <summary>
    /// Offset 0 comes from reusing WindowQuery, so the limit=25 parameter is sent as well.
    /// </summary>
    public async Task<ShiftInboxCounts> GetInboxCountsAsync(DateTimeOffset start,DateTimeOffset end,CancellationToken ct)=>await Get<ShiftInboxCounts>("api/v1/shiftplanning/inbox-counts?"+WindowQuery(start,end,0),ct);
    const string TimePath="api/v1/shiftplanning/time-entries";
    /// <summary>
    /// Own reads and writes target "/me" under the time-entries path; otherwise the general path is
    /// used.
    /// </summary>
    private static string TimeBase(bool own)=>TimePath+(own?"/me":"");
    /// <summary>
    /// Status and kind are added only when non-empty, member only when set, on top of the window
    /// and paging.
    /// </summary>
    public async Task<ShiftIntegrationPage<ShiftTimeEntry>> GetTimeEntriesAsync(bool own,DateTimeOffset start,DateTimeOffset end,int offset,string? status,string? kind,Guid? member,CancellationToken ct)
        =>await Get<ShiftIntegrationPage<ShiftTimeEntry>>(TimeBase(own)+"?"+WindowQuery(start,end,offset)+(string.IsNullOrEmpty(status)?"":"&status="+Q(status))+(string.IsNullOrEmpty(kind)?"":"&kind="+Q(kind))+(member==null?"":"&member_id="+member),ct);
    public async Task<ShiftTimeEntry> GetTimeEntryAsync(bool own,Guid id,CancellationToken ct)=>await Get<ShiftTimeEntry>(TimeBase(own)+"/"+id,ct);
    /// <summary>
    /// Creation passes version 0, so If-Match W/"0" is sent.
    /// </summary>
    public Task<ShiftTimeEntry> CreateTimeEntryAsync(bool own,ShiftTimeEntryWrite value,CancellationToken ct)=>Send<ShiftTimeEntry>(HttpMethod.Post,TimeBase(own),value,0,ct);
    /// <summary>
    /// Creates a time entry from plan data, with the same version-0 header as direct creation.
    /// </summary>
    public Task<ShiftTimeEntry> TimeFromPlanAsync(bool own,ShiftTimePlanWrite value,CancellationToken ct)=>Send<ShiftTimeEntry>(HttpMethod.Post,TimeBase(own)+"/from-plan",value,0,ct);
    public Task<ShiftTimeEntry> ReviseTimeAsync(bool own,Guid id,ShiftTimeRevisionWrite value,int version,CancellationToken ct)=>Send<ShiftTimeEntry>(HttpMethod.Post,TimeBase(own)+"/"+id+"/revisions",value,version,ct);
    public Task<ShiftTimeEntry> ActOnTimeAsync(bool own,Guid id,ShiftTimeAction value,int version,CancellationToken ct)=>Send<ShiftTimeEntry>(HttpMethod.Post,TimeBase(own)+"/"+id+"/actions",value,version,ct);
    /// <summary>
    /// Batch approval always uses the general path, never "/me".
    /// </summary>
    public Task<JsonElement> ApproveTimesAsync(ShiftTimeBatch value,CancellationToken ct)=>Send<JsonElement>(HttpMethod.Post,"api/v1/shiftplanning/time-entries/approve-batch",value,0,ct);
    public async Task<ShiftTimeHistory> GetTimeHistoryAsync(bool own,Guid id,int offset,CancellationToken ct)=>await Get<ShiftTimeHistory>(TimeBase(own)+"/"+id+"/history?offset="+offset+"&limit=25",ct);
    /// <summary>
    /// The report uses offset 0 and the fixed limit from WindowQuery, with optional member and kind
    /// filters.
    /// </summary>
    public async Task<ShiftTimeReport> GetTimeReportAsync(bool own,DateTimeOffset start,DateTimeOffset end,Guid? member,string? kind,CancellationToken ct)=>await Get<ShiftTimeReport>(TimeBase(own)+"/report?"+WindowQuery(start,end,0)+(member==null?"":"&member_id="+member)+(string.IsNullOrEmpty(kind)?"":"&kind="+Q(kind)),ct);
    /// <summary>
    /// Returns the export as raw bytes. It checks writability but does not call Changed, since
    /// nothing is modified.
    /// </summary>
    public async Task<byte[]> ExportTimesAsync(ShiftTimeExportWrite value,CancellationToken ct)
    {
        ShiftRefreshSession.RequireWritable();
        using var request=new HttpRequestMessage(HttpMethod.Post,"api/v1/shiftplanning/time-entries/export"){Content=JsonContent.Create(value,options:Json)};
        // Unlike the write helpers, this sends a strong "0" tag rather than W/"0".
        request.Headers.TryAddWithoutValidation("If-Match","\"0\"");
        using var response=await http.SendAsync(request,ct);await Ensure(response,ct);
        return await response.Content.ReadAsByteArrayAsync(ct);
    }
}
