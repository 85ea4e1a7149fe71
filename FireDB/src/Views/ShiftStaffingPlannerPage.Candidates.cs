/*
 * Loads and renders the candidate list for either the selected staffing slot or a general target,
 * and refreshes the qualification labels for the current draft. Each load increments a generation
 * counter and replaces a cancellation source that is linked to the page lifetime, so only the
 * newest request writes to memberList or to the labels. Results are also checked against the
 * current slot, vehicle binding and participation window before anything is rendered. Choosing a
 * general member writes straight into the desired dictionary, marks the draft dirty and re-renders
 * positions. A 409 conflict from the candidate API triggers a conflict reload, and other failures
 * show fallback text.
 */
using FireDB.Services.ShiftPlanning;
using FireDB.Services;
using FireDB.Shared.ShiftPlanning;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
namespace FireDB.Views;
public sealed partial class ShiftStaffingPlannerPage:ContentPage
{
 private async Task LoadCandidatesAsync()
 {
  // Incrementing before any await makes every earlier in-flight load stale; the checks after each
  // await compare against this value.
  var generation=++candidateGeneration;
  candidateRequest?.Cancel();candidateRequest?.Dispose();
  // Linking to the lifetime token means closing the page also cancels this request, not only a
  // newer load.
  candidateRequest=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
  var token=candidateRequest.Token;
  memberList.Clear();
  var general=generalTarget;
  // A general target takes precedence over a slot selection and is handled entirely by the
  // member-summary load.
  if(general is not null){await LoadGeneralCandidatesAsync(general.Value,generation,token);return;}
  // The slot may have been removed from the draft since it was selected, so a prompt is shown
  // instead of a request.
  if(candidateSlot is null || !SlotExists(candidateSlot.Value))
   {memberList.Add(new Label{Text="Eine Position wählen, um berechtigte Kandidaten zu laden."});return;}
  memberList.Add(new Label{Text="Kandidaten werden geladen …"});
  var slot=candidateSlot.Value;
  var conflict=false;
  try
  {
   // The binding and window are captured here so the response can be compared against them after
   // the awaits.
   var vehicle=draftVehicles[slot.vehicle];var window=CandidateWindow();
   var page=await api.GetQualificationCandidatesAsync(occurrence.OccurrenceId,slot.position,slot.vehicle,vehicle.ProfileId,vehicle.ProfileVersion,slot.slot,window.Start,window.End,candidateQuery,candidateOffset,token);
   var hints=await ShiftIntegrationHints.Load(api,page.Items.Select(x=>x.MemberId),false,token);
   token.ThrowIfCancellationRequested();
   // Discards the result if a newer load started, the selection changed, the slot disappeared or
   // the vehicle binding differs from the one the request used.
   if(generation!=candidateGeneration||candidateSlot!=slot||!SlotExists(slot))return;if(!draftVehicles.TryGetValue(slot.vehicle,out var currentBinding)||currentBinding!=vehicle)return;
   // Every key echoed by the server must match the current state. The window is recomputed to
   // catch a change made during the await, and a page without EvaluatedAt is also discarded.
   if(page.VehicleId!=slot.vehicle||page.ProfileId!=vehicle.ProfileId||
    page.ProfileVersion!=vehicle.ProfileVersion||page.SlotNumber!=slot.slot||
    page.OccurrenceId!=occurrence.OccurrenceId||page.EvaluatedAt is null||
    CandidateWindow()!=window||page.ParticipationStartUtc!=window.Start||
    page.ParticipationEndUtc!=window.End)return;
   memberList.Clear();
   // A differing occurrence version means the draft is based on an older state, so the conflict
   // flow runs instead of showing candidates.
   if(page.OccurrenceVersion!=expectedVersion){memberList.Add(new Label{Text="Schichtstand geändert; Kandidaten werden nach Prüfung des aktuellen Stands erneut geladen."});await ReloadQualificationConflictAsync();return;}
   memberList.Add(new Label{Text=$"{page.Total} aktive Kandidaten · positive Nachweise zuerst"});
   var adjust=SmallButton("Teilnahme: "+TimeText(window)+" · ändern","secondary");
   adjust.Clicked+=(_,_)=>
   {
    // The window is captured at click time so the cancel options refer to the value that was on
    // screen.
    var presentationWindow=CandidateWindow();
    _=ShowParticipationWindowCatalog(presentationWindow,value=>
    {
     // A new window resets paging to the first page, because the candidate set changes.
     candidateOffset=0;
     ApplyParticipationWindow(value);
     return Task.CompletedTask;
    },()=>TimeText(CandidateWindow()),()=>PresentParticipationCancelOptions(presentationWindow));
   };
   memberList.Add(adjust);
   foreach(var candidate in page.Items)
   {
    candidateNames[candidate.MemberId]=candidate.DisplayName;
    // Uses the first desired entry for this member. A member on this same vehicle stays
    // selectable; only an entry on another vehicle counts as assigned.
    var assignedVehicle=desired.Values.FirstOrDefault(x=>x.MemberId==candidate.MemberId)?.VehicleId;
    var assigned=assignedVehicle is not null&&assignedVehicle!=slot.vehicle;
    var where=assignedVehicle is null?"":assignedVehicle==slot.vehicle?" · bereits auf diesem Fahrzeug":" · bereits auf "+VehicleName(assignedVehicle.Value);
    var b=SmallButton(candidate.DisplayName+where,"secondary");
    b.AutomationId=$"Qualification_Candidate_{slot.position}_{candidate.MemberId}";
    StyleCandidateButton(b,candidate.Status,candidate.InternalAvailability);
    // Only internal unavailability or an assignment elsewhere disables the button; unclear
    // qualification evidence stays selectable.
    b.IsEnabled=candidate.InternalAvailability!="unavailable"&&!assigned;
    var candidateStatus=new Label{AutomationId=$"Qualification_CandidateStatus_{slot.position}_{candidate.MemberId}"};
    // QuavivelState is preferred over Status for the detail text when it is present.
    StatusLabel(candidateStatus,candidate.Status,ShiftQualificationPresentation.CombinedDetailText(candidate.QuavivelState??candidate.Status,candidate.Groups,candidate.VehicleInstructionState));
    memberList.Add(new Label{Text=assigned?"Bereits einem Fahrzeug zugeordnet":ShiftInternalAvailabilityText.Status(candidate.InternalAvailability)});
    memberList.Add(b);
    SemanticProperties.SetHint(b,assigned?"Mitglieder dürfen nur einem Fahrzeug zugeordnet werden":"Mitglied zuweisen; auch unklare Nachweise sind zulässig");
    b.Clicked+=(_,_)=>{PresentCandidatePopup(candidate.MemberId,candidate.DisplayName,slot);};
    memberList.Add(candidateStatus);
    var hint=hints.FirstOrDefault(h=>h.MemberId==candidate.MemberId);
    if(hint is not null)memberList.Add(new Label{Text=hint.Hint,AutomationId=$"Integration_Candidate_{candidate.MemberId}"});
   }
   var pager=new HorizontalStackLayout{Spacing=6};
   // Steps back by the server-reported limit and clamps at zero, e.g. offset 20 with limit 50
   // gives 0.
   var previous=SmallButton("Zurück","secondary");previous.AutomationId="Qualification_PreviousCandidates";previous.IsEnabled=page.Offset>0;previous.Clicked+=(_,_)=>{candidateOffset=Math.Max(0,candidateOffset-page.Limit);_=LoadCandidatesAsync();};pager.Add(previous);
   // Enabled while the shown items end before the total, e.g. offset 50 + 50 items = 100 < 120.
   var next=SmallButton("Weitere","secondary");next.AutomationId="Qualification_NextCandidates";next.IsEnabled=page.Offset+page.Items.Count<page.Total;next.Clicked+=(_,_)=>{candidateOffset+=page.Limit;_=LoadCandidatesAsync();};pager.Add(next);
   memberList.Add(pager);
  }
  catch(OperationCanceledException)when(token.IsCancellationRequested){}catch(ShiftPlanningApiException ex)when(ex.StatusCode==System.Net.HttpStatusCode.Conflict){conflict=true;}
  catch(Exception){if(generation==candidateGeneration&&!lifetime.IsCancellationRequested){memberList.Clear();memberList.Add(new Label{Text="Kandidaten konnten nicht geladen werden oder das erforderliche Mitgliederrecht fehlt."});}}
  // The conflict reload runs only if this load is still the newest and the page is still alive.
  if(conflict&&generation==candidateGeneration&&!lifetime.IsCancellationRequested)await ReloadQualificationConflictAsync();
 }
 /// <summary>
 /// A null vehicle means optional members without a function; otherwise the value is matched and
 /// stored as an assignment role id.
 /// </summary>
 private async Task LoadGeneralCandidatesAsync((Guid? vehicle,int? slot)target,int generation,CancellationToken token)
 {
  memberList.Add(new Label{Text=target.vehicle is null?"Optionale Mitglieder werden geladen …":"Mitglieder für die Mindestfunktion werden geladen …"});
  try
  {
   // Keeps active members of the calendar's Ortswehr that have a parseable id, matches the query
   // case-insensitively against any listed field, sorts by display name and keeps at most 100. The
   // fetch itself receives no cancellation token.
   var members=(await membersApi.GetSummariesAsync(default)).Where(x=>x.Aktiv&&x.OrtswehrId==calendarOrtswehrId&&Guid.TryParse(x.MitgliedId,out _)).Where(x=>string.IsNullOrWhiteSpace(candidateQuery)||new[]{x.DisplayName,x.Vorname,x.Nachname,x.Personalnummer,x.Dienstgrad,x.Abteilung,x.OrtswehrName}.Any(v=>v?.Contains(candidateQuery,StringComparison.CurrentCultureIgnoreCase)==true)).OrderBy(x=>x.DisplayName).Take(100).ToList();
   token.ThrowIfCancellationRequested();
   if(generation!=candidateGeneration||generalTarget!=target)return;
   memberList.Clear();
   memberList.Add(new Label{Text=target.vehicle is null?"Optional ohne Funktion":"Mindestfunktion"});
   foreach(var member in members)
   {
    var memberId=Guid.Parse(member.MitgliedId);
    // For the optional target, a member counts as assigned when they have an entry with neither
    // role nor position; otherwise they need an entry with this role.
    var assigned=target.vehicle is null?desired.Values.Any(x=>x.MemberId==memberId&&x.AssignmentRoleId is null&&x.PositionId is null):desired.Values.Any(x=>x.MemberId==memberId&&x.AssignmentRoleId==target.vehicle);
    var b=SmallButton(member.DisplayName+(assigned?" · für diese Funktion eingeplant":""),"secondary");
    b.IsEnabled=!assigned;b.AutomationId=$"Staffing_GeneralCandidate_{memberId}";
    b.Clicked+=(_,_)=>
    {
     // These guards run at click time because the button can outlive the load that created it.
     if(saving||token.IsCancellationRequested||generation!=candidateGeneration||generalTarget!=target)return;
     // Guid.Empty stands in for a missing role in the key, so repeated clicks overwrite one entry
     // instead of adding duplicates.
     desired[(null,target.vehicle??Guid.Empty,null,memberId)]=new ShiftStaffingSlotWrite(memberId,target.vehicle,null,null,null,null,null,null);
     candidateNames[memberId]=member.DisplayName;
     dirty=true;removeMode=false;
     InvalidateVehicleAssessment();
     RenderPositions();
    };
    memberList.Add(b);
   }
   if(members.Count==0)memberList.Add(new Label{Text="Keine passenden aktiven Mitglieder gefunden."});
  }
  catch(OperationCanceledException)when(token.IsCancellationRequested){}catch(Exception){if(generation==candidateGeneration&&!lifetime.IsCancellationRequested){memberList.Clear();memberList.Add(new Label{Text="Mitglieder konnten nicht geladen werden."});}}
 }
 private async Task RefreshQualificationPreviewAsync()
 {
  // Does nothing before the page has loaded or after it has been torn down.
  if(!loaded||lifetime.IsCancellationRequested)return;
  var generation=++previewGeneration;
  previewRequest?.Cancel();previewRequest?.Dispose();
  previewRequest=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
  var token=previewRequest.Token;
  try
  {
   // The whole draft (desired slots and vehicle bindings) is sent for evaluation without saving
   // it.
   var preview=await api.PreviewQualificationsAsync(occurrence.OccurrenceId,new ShiftStaffingWrite(desired.Values.ToList(),null,draftVehicles.Values.ToList(),false,null),token);
   token.ThrowIfCancellationRequested();
   if(generation!=previewGeneration)return;
   foreach(var assessment in preview.Items)
   {
    // Participation labels are keyed by the full tuple including the window, so only assessments
    // that carry a position and both times can match one.
    if(assessment.PositionId is Guid position&&assessment.ParticipationStartUtc is DateTimeOffset start&&assessment.ParticipationEndUtc is DateTimeOffset end
     &&participationLabels.TryGetValue((assessment.VehicleId,position,assessment.SlotNumber,assessment.MemberId,start,end),out var participationLabel))
     StatusLabel(participationLabel,assessment.Status,ShiftQualificationPresentation.CombinedDetailText(assessment.QuavivelState??assessment.Status,assessment.Groups,assessment.VehicleInstructionState));
    // Qualification labels are keyed by role, falling back to position when no assignment role is
    // set.
    if((assessment.AssignmentRoleId??assessment.PositionId) is Guid role
     &&qualificationLabels.TryGetValue((assessment.VehicleId,role,assessment.SlotNumber,assessment.MemberId),out var qualificationLabel))
     StatusLabel(qualificationLabel,assessment.Status,ShiftQualificationPresentation.CombinedDetailText(assessment.QuavivelState??assessment.Status,assessment.Groups,assessment.VehicleInstructionState));
   }
   // A version mismatch only sets a warning here; the labels above are still updated.
   if(preview.OccurrenceVersion!=expectedVersion)selectedLabel.Text="Schichtstand geändert; vor erneutem Speichern prüfen.";
  }
  catch(OperationCanceledException)when(token.IsCancellationRequested){}
  catch(Exception)
  {
   // Only the newest preview may mark every label as unavailable; a stale failure leaves the
   // labels untouched.
   if(generation==previewGeneration&&!lifetime.IsCancellationRequested)
   {
    foreach(var label in participationLabels.Values)StatusLabel(label,"hidden","Bewertung derzeit nicht verfügbar; vor dem Speichern wird erneut geprüft.");
    foreach(var label in qualificationLabels.Values)StatusLabel(label,"hidden","Bewertung derzeit nicht verfügbar; vor dem Speichern wird erneut geprüft.");
    return;
   }
  }
 }
}
