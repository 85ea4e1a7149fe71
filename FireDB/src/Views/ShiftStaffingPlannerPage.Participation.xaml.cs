/*
 * Lets the user plan when members take part in a staffing slot, so a slot can be covered by
 * several consecutive members (relief shifts). The `desired` map holds the planned entries.
 * `Segments` groups those entries by slot, and `ShiftParticipation.Coverage` compares them with
 * the occurrence window to find gaps or overlaps. Every edit or removal writes back to `desired`,
 * sets `dirty`, calls `InvalidateVehicleAssessment` and then `RenderPositions`, in that order, so
 * the pending assessments are dropped before the slot is redrawn.
 */
using CommunityToolkit.Maui.Views;
using FireDB.Shared.ShiftPlanning;
using Microsoft.Maui.Layouts;
using System.Net.Http.Json;
using System.Text.Json;

namespace FireDB.Views;

public sealed partial class ShiftStaffingPlannerPage : ContentPage
{
    /// <summary>
    /// Returns every member entry for one slot, sorted by participation start, so coverage checks
    /// and the rendered rows read in time order.
    /// </summary>
    private IEnumerable<KeyValuePair<(Guid? VehicleId, Guid PositionId, int? SlotNumber, Guid? MemberId), ShiftStaffingSlotWrite>> Segments(Guid vid,Guid pid,int number) =>
        desired.Where(x => x.Key.VehicleId == vid && x.Key.PositionId == pid && x.Key.SlotNumber == number).OrderBy(x => ParticipationWindow(x.Value).Start);

    /// <summary>
    /// Prefills the candidate window with the first uncovered gap of the slot. If nothing is
    /// missing, it falls back to the whole shift, so a fully covered slot still gets a full-shift
    /// default.
    /// </summary>
    private void SelectParticipationWindow(Guid vid,Guid pid,int number)
    {
        var current=ShiftParticipation.Coverage(Segments(vid,pid,number).Select(x => ParticipationWindow(x.Value)),occurrence.StartsAtUtc,occurrence.EndsAtUtc).Gaps.FirstOrDefault()
            ?? new ShiftTimeSegment(occurrence.StartsAtUtc,occurrence.EndsAtUtc);
        candidateStart=current.Start;candidateEnd=current.End;
    }

    /// <summary>
    /// Returns null on cancel, on a dismissed sheet or once the page lifetime is cancelled.
    /// `current` is used only to prefill the manual-entry prompts.
    /// </summary>
    private async Task<ShiftTimeSegment> ChooseParticipationAsync(ShiftTimeSegment current)
    {
        var selection=await DisplayActionSheet($"Teilnahmezeit · {occurrence.CalendarTimeZone ?? "Europe/Berlin"}","Abbrechen",null,"Vollständige Schicht","Erste Hälfte","Zweite Hälfte","Zeiten eingeben");
        if(lifetime.IsCancellationRequested||selection is null or "Abbrechen") return null;
        // Half-way point in UTC: for a shift from 18:00 to 06:00 this is 00:00, so a night shift
        // splits at midnight.
        var middle=occurrence.StartsAtUtc+(occurrence.EndsAtUtc-occurrence.StartsAtUtc)/2;
        if(selection=="Vollständige Schicht") return new(occurrence.StartsAtUtc,occurrence.EndsAtUtc);
        if(selection=="Erste Hälfte") return new(occurrence.StartsAtUtc,middle);
        if(selection=="Zweite Hälfte") return new(middle,occurrence.EndsAtUtc);
        var startText=Local(current.Start).ToString("dd.MM.yyyy HH:mm",System.Globalization.CultureInfo.InvariantCulture);
        var endText=Local(current.End).ToString("dd.MM.yyyy HH:mm",System.Globalization.CultureInfo.InvariantCulture);
        // Repeats the prompts until a valid window is entered or the user cancels. Each retry
        // keeps the text typed last time.
        while(!lifetime.IsCancellationRequested)
        {
            startText=await DisplayPromptAsync("Teilnahmebeginn","Lokale Zeit: TT.MM.JJJJ HH:mm","OK","Cancel",null,-1,null,startText);
            if(startText is null||lifetime.IsCancellationRequested) return null;
            endText=await DisplayPromptAsync("Teilnahmeende","Lokale Zeit: TT.MM.JJJJ HH:mm · Folgetag bei Nachtschichten angeben","OK","Cancel",null,-1,null,endText);
            if(endText is null||lifetime.IsCancellationRequested) return null;
            try
            {
                // The text is read as local time in the calendar zone and converted to UTC. If the
                // occurrence has no zone, Europe/Berlin is used.
                var start=ShiftParticipation.ResolveLocal(DateTime.ParseExact(startText,"dd.MM.yyyy HH:mm",System.Globalization.CultureInfo.InvariantCulture),occurrence.CalendarTimeZone??"Europe/Berlin");
                var end=ShiftParticipation.ResolveLocal(DateTime.ParseExact(endText,"dd.MM.yyyy HH:mm",System.Globalization.CultureInfo.InvariantCulture),occurrence.CalendarTimeZone??"Europe/Berlin");
                // The window must start before it ends and lie within the shift. Equal start and
                // end are rejected.
                if(start>=end||start<occurrence.StartsAtUtc||end>occurrence.EndsAtUtc) throw new ArgumentException("Beginn und Ende müssen innerhalb der Schicht liegen; Beginn vor Ende.");
                return new(start,end);
            }
            catch(Exception ex) when(ex is ArgumentException or FormatException) { await DisplayAlert("Teilnahmezeit prüfen",ex.Message+" Bei mehrdeutiger Herbstzeit gilt der frühere Zeitpunkt.","Korrigieren"); }
        }
        return null;
    }

    /// <summary>
    /// Adds to `section` the coverage state, each gap, and edit and remove buttons plus an
    /// assessment label for each member entry of the slot. A slot whose assignment is marked hidden
    /// shows only a notice.
    /// </summary>
    private void RenderParticipation(VerticalStackLayout section,Guid vid,Guid pid,int number)
    {
        if(occurrence.Assignments.Any(a => a.VehicleId==vid && a.PositionId==pid && a.SlotNumber==number && a.ParticipationHidden))
        { section.Add(ParticipationLabel("Teilnahmezeiten nicht einsehbar",$"Participation_Hidden_{vid}_{pid}_{number}")); return; }
        var firefighter=Segments(vid,pid,number).ToList();
        var coverage=ShiftParticipation.Coverage(firefighter.Select(x => ParticipationWindow(x.Value)),occurrence.StartsAtUtc,occurrence.EndsAtUtc);
        // Maps the coverage state to its text. Any state other than complete, unfilled or partial
        // is shown as an overlap.
        section.Add(ParticipationLabel(coverage.State=="complete"?"Zeitlich vollständig besetzt":coverage.State=="unfilled"?"Vollständig unbesetzt":coverage.State=="partial"?"Teilweise besetzt":"Zeitliche Überschneidung – bitte korrigieren",$"Participation_State_{vid}_{pid}_{number}"));
        int g=0;
        // The gap counter keeps the AutomationIds unique when a slot has several gaps.
        foreach(var gap in coverage.Gaps) section.Add(ParticipationLabel("Lücke: "+TimeText(gap),$"Participation_Gap_{vid}_{pid}_{number}_{g++}"));
        foreach(var row in firefighter)
        {
            var key=row.Key;var value=row.Value;
            var button=SmallButton($"{MemberName(value.MemberId)} · {TimeText(ParticipationWindow(value))} · Zeit bearbeiten","secondary");
            button.AutomationId=$"Participation_Edit_{key.VehicleId}_{key.PositionId}_{key.SlotNumber}_{key.MemberId}";
            // The entry may have been removed while the dialog was open, so the key is checked
            // again before writing. The new window is built from `value` as it was captured when
            // the row was rendered.
            button.Clicked+=async (_,_)=>{ if(saving||lifetime.IsCancellationRequested)return; var selected=await ChooseParticipationAsync(ParticipationWindow(value)); if(selected==null||lifetime.IsCancellationRequested||!desired.ContainsKey(key))return; desired[key]=value with{ParticipationStartUtc=selected.Start,ParticipationEndUtc=selected.End}; dirty=true; InvalidateVehicleAssessment(); RenderPositions(); };
            section.Add(button);
            var removeParticipation=SmallButton("Teilnahme / Ablösung entfernen","secondary");
            removeParticipation.AutomationId=$"Participation_Remove_{key.VehicleId}_{key.PositionId}_{key.SlotNumber}_{key.MemberId}";
            removeParticipation.Clicked+=(_,_)=>{ if(saving||lifetime.IsCancellationRequested)return; desired.Remove(key); dirty=true; InvalidateVehicleAssessment(); RenderPositions(); };
            section.Add(removeParticipation);
            var qualification=ParticipationLabel("Bewertung für Teilnahme wird geladen …",$"Participation_Assessment_{key.MemberId}");
            section.Add(qualification);
            // The assessment label is keyed by slot, member and window, so one member with two
            // windows in the same slot gets two separate labels.
            participationLabels[(vid,pid,number,value.MemberId,ParticipationWindow(value).Start,ParticipationWindow(value).End)]=qualification;
        }
    }

    private static Label ParticipationLabel(string text,string automationId)
    {
        var label=new Label{Text=text,AutomationId=automationId};
        SemanticProperties.SetDescription(label,text);
        return label;
    }

    /// <summary>
    /// Edit control for an entry that is not tied to a slot. It is added to `positionList`, and its
    /// hidden check matches the member and assignment role instead of the slot.
    /// </summary>
    private void RenderLegacyParticipation(
        (Guid? VehicleId,Guid PositionId,int? SlotNumber,Guid? MemberId) key,
        ShiftStaffingSlotWrite value)
    {
        var automationId=$"Participation_Legacy_{value.MemberId}_{value.AssignmentRoleId}";
        if(occurrence.Assignments.Any(a => a.MemberId==value.MemberId && a.AssignmentRoleId==value.AssignmentRoleId && a.ParticipationHidden))
        {
            positionList.Add(ParticipationLabel("Teilnahmezeiten nicht einsehbar",automationId));
            return;
        }
        var edit=SmallButton($"{TimeText(ParticipationWindow(value))} · Teilnahmezeit bearbeiten","secondary");
        edit.AutomationId=automationId;
        edit.Clicked+=async (_,_)=>
        {
            if(saving||lifetime.IsCancellationRequested) return;
            var selected=await ChooseParticipationAsync(ParticipationWindow(value));
            if(selected is null||lifetime.IsCancellationRequested||!desired.ContainsKey(key)) return;
            desired[key]=value with{ParticipationStartUtc=selected.Start,ParticipationEndUtc=selected.End};
            dirty=true;InvalidateVehicleAssessment();RenderPositions();
        };
        positionList.Add(edit);
    }

    /// <summary>
    /// Increments both generation counters and cancels any pending candidate and preview requests.
    /// It also clears the candidate selection and member list and sets every assessment label to a
    /// reloading notice. Call it after any change to `desired`.
    /// </summary>
    private void InvalidateVehicleAssessment()
    {
        candidateGeneration++;
        previewGeneration++;
        candidateRequest?.Cancel();
        previewRequest?.Cancel();
        candidateSlot=null;
        generalTarget=null;
        memberList.Clear();
        foreach(var label in participationLabels.Values) StatusLabel(label,"hidden","Bewertung wird neu geladen …");
        foreach(var label in qualificationLabels.Values) StatusLabel(label,"hidden","Bewertung wird für das aktuelle Fahrzeug neu geladen …");
        selectedLabel.Text="Position für die aktuelle Fahrzeugbewertung auswählen";
    }

    private void RefreshOccurrenceHeader()
    {
        occurrenceHeader.Text=$"{occurrence.Title} · Schichttyp: {occurrence.ShiftTypeName} · {Local(occurrence.StartsAtUtc):dd.MM.yyyy HH:mm}–{Local(occurrence.EndsAtUtc):dd.MM.yyyy HH:mm}";
        SemanticProperties.SetDescription(occurrenceHeader,occurrenceHeader.Text);
    }

    /// <summary>
    /// A slot exists only if it is in the draft slot list of its vehicle. A vehicle with no draft
    /// list yields false.
    /// </summary>
    private bool SlotExists((Guid VehicleId,Guid PositionId,int Number) key) =>
        draftSlots.TryGetValue(key.VehicleId,out var draftList) && draftList.Any(s => s.PositionId==key.PositionId && s.SlotNumber==key.Number);

    /// <summary>
    /// Only "satisfied" gets the primary text colour. "unknown" and every other state get the
    /// secondary colour. The text is also set as the screen-reader description.
    /// </summary>
    private static void StatusLabel(Label label,string state,string text)
    {
        label.Text=text;
        if(state=="satisfied") label.SetDynamicResource(Label.TextColorProperty,"TxtPrimary");
        else if(state=="unknown") label.SetDynamicResource(Label.TextColorProperty,"TxtSecondary");
        else label.SetDynamicResource(Label.TextColorProperty,"TxtSecondary");
        SemanticProperties.SetDescription(label,text);
    }
}
