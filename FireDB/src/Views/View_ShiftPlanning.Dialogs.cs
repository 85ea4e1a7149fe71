/*
 * Opens the shift-planning dialogs and prompts: modal pages for shift exchange, time evidence,
 * internal availability and integration, the editor for single shifts, and the series actions
 * (extend, deactivate). Each modal opener checks a permission and sets its own open flag. The
 * page's Closed event clears that flag, and so does a failed push, so only one page of each kind
 * can be open at a time. Edits send the occurrence or series version so the API can detect
 * concurrent changes, and most actions reload the view afterwards through LoadAsync. The member
 * and vehicle pickers turn master data into action-sheet labels and map the chosen label back to
 * its record.
 */
using System.Globalization;
using FireDB.Client.Api;
using FireDB.Models;
using FireDB.Services;
using FireDB.Services.ShiftPlanning;
using FireDB.Shared.DTOs.Fahrzeug;
using FireDB.Shared.ShiftPlanning;
using System.Net;
using System.Net.Http;

namespace FireDB.Views;

public sealed partial class View_ShiftPlanning : ContentView, IDisposable
{
    private async Task OpenExchangeAsync(Guid? source = null, string type = "replacement", DateTimeOffset? sourceStart = null, DateTimeOffset? sourceEnd = null)
    {
        // exchangeOpen also guards against the incoming-exchange prompt, so a manually opened
        // exchange page and an automatic prompt never stack.
        if(exchangeOpen || Page is null || disposed) return;
        // Entry is allowed with the request permission alone, or with approve and manage together;
        // approve without manage is rejected.
        if(!access.CanAccess("firedb.shiftplanning.exchange.request") &&
           (!access.CanAccess("firedb.shiftplanning.exchange.approve") || !access.CanAccess("firedb.shiftplanning.manage")))
            return;
        // The flag is set before the await so a second tap during navigation returns early. It is
        // cleared only by the page's Closed event or by the catch below.
        exchangeOpen = true;
        try
        {
            var page=new ShiftExchangePage(api,access,async()=>await LoadAsync(),source,type,null,sourceStart,sourceEnd,false);
            page.Closed+=(_,_)=>exchangeOpen=false;
            await Page.Navigation.PushModalAsync(page);
        }
        catch
        {
            exchangeOpen=false;
            throw;
        }
    }

    private async Task PromptIncomingExchangeAsync(CancellationToken token)
    {
        if(exchangeOpen || disposed || Page is null || !access.CanAccess("firedb.shiftplanning.exchange.request"))return;
        // Takes the first open incoming replacement request that names a target member and has not
        // been prompted yet; requests without a TargetMemberId are never prompted here.
        var item=(await api.GetExchangesAsync("incoming","open","replacement",0,token)).Items.FirstOrDefault(item=>item.TargetMemberId.HasValue&&!promptedExchangeIds.Contains(item.RequestId));
        if(item is null) return;
        // The id is recorded before the page opens, so a request is offered at most once while
        // promptedExchangeIds lives, even if the user dismisses it or the push fails.
        promptedExchangeIds.Add(item.RequestId);
        exchangeOpen=true;
        try
        {
            // Unlike OpenExchangeAsync, this passes the request id and true as the last argument
            // instead of a source shift and interval.
            var page=new ShiftExchangePage(api,access,async()=>await LoadAsync(),null,"replacement",item.RequestId,null,null,true);
            page.Closed+=(_,_)=>exchangeOpen=false;
            await Page.Navigation.PushModalAsync(page);
        }
        catch
        {
            exchangeOpen=false;
            throw;
        }
    }

    private async Task OpenTimeEvidenceAsync(bool ownView)
    {
        if(timeEvidenceOpen || disposed || Page is null || !access.CanAccess(ownView?"firedb.shiftplanning.time.own.manage":"firedb.shiftplanning.time.read")) return;
        timeEvidenceOpen=true;
        try
        {
            // Times on the page are interpreted in the selected calendar's zone; with no calendar
            // selected, the fixed fallback zone is used.
            var zone=(calendars.SelectedItem as ShiftCalendarSummary)?.TimeZone ?? "Europe/Berlin";
            var page=new ShiftTimeEvidencePage(api,access,ownView,zone);
            // Closing reloads the view because entries may have changed, but only while the view
            // is not disposed, so a late close does not load into a torn-down view.
            page.Closed+=async(_,_)=>
            {
                timeEvidenceOpen=false;
                if(!disposed)await LoadAsync();
            };
            await Page.Navigation.PushModalAsync(page);
        }
        catch
        {
            timeEvidenceOpen=false;
            throw;
        }
    }

    private async Task OpenInternalAvailabilityAsync(bool ownView, ShiftOccurrenceDetail? occurrence = null)
    {
        if(internalAvailabilityOpen || disposed || Page is null || !access.CanAccess(ownView?"firedb.shiftplanning.availability.own.manage":"firedb.shiftplanning.availability.read")) return;
        internalAvailabilityOpen=true;
        try
        {
            var zone=(calendars.SelectedItem as ShiftCalendarSummary)?.TimeZone ?? "Europe/Berlin";
            // When opened from an occurrence, its id and UTC interval are handed to the page;
            // otherwise all three are null.
            var page=new ShiftInternalAvailabilityPage(api,access,ownView,zone,occurrence?.OccurrenceId,occurrence?.StartsAtUtc,occurrence?.EndsAtUtc);
            page.Closed+=async(_,_)=>
            {
                internalAvailabilityOpen=false;
                if(!disposed)await LoadAsync();
            };
            await Page.Navigation.PushModalAsync(page);
        }
        catch
        {
            internalAvailabilityOpen=false;
            throw;
        }
    }

    private async Task OpenIntegrationAsync()
    {
        if(integrationOpen || disposed || Page is null || !access.CanAccess("firedb.shiftplanning.integration.manage")) return;
        integrationOpen=true;
        try
        {
            var page=new ShiftIntegrationPage(api,access);
            page.Closed+=(_,_)=>integrationOpen=false;
            await Page.Navigation.PushModalAsync(page);
        }
        catch
        {
            integrationOpen=false;
            throw;
        }
    }

    private async Task EditOccurrenceAsync(ShiftOccurrenceDetail? current)
    {
        // Every shift belongs to a calendar, so editing stops with an alert when none is selected.
        if(calendars.SelectedItem is not ShiftCalendarSummary calendar)
        {
            await Alert("Schicht", "Zuerst einen Kalender anlegen.");
            return;
        }
        // Without a shift type no occurrence can be written. Only users with the manage permission
        // are offered to create one, and the list is reloaded and checked again afterwards.
        if(types.Count==0)
        {
            if(!access.CanAccess("firedb.shiftplanning.manage")
               || !await Confirm("Schichttyp fehlt","Für diesen Kalender ist noch kein Schichttyp verfügbar. Jetzt einen Schichttyp anlegen?"))return;
            if(!await CreateTypeAsync())return;
            await LoadAsync();
            if(types.Count==0){await Alert("Schicht","Der Schichttyp konnte nicht geladen werden.");return;}
        }
        if(current is null)
        {
            // New shifts choose between a single shift and a series; a series goes to
            // EditSeriesAsync and never reaches the single-shift prompts below.
            var kind=await ActionSheet("Schicht anlegen","Abbrechen",["Einzelschicht","Wiederkehrende Schicht"]);
            if(kind is null)return;
            if(kind=="Wiederkehrende Schicht"){await EditSeriesAsync(calendar,null);return;}
        }
        var title=await Prompt("Schicht","Bezeichnung",current?.Title??string.Empty);
        if(string.IsNullOrWhiteSpace(title))return;
        var typeName=await ActionSheet("Schichttyp","Abbrechen",types.Select(x=>x.Name).ToArray());
        if(typeName is null)return;
        // Looks up by display name, so if two types share a name the first one in types wins.
        var selectedType=types.First(x=>x.Name==typeName);
        var status=await ActionSheet("Status","Abbrechen","draft","published","cancelled");
        if(status is null)return;
        // The default start is the existing shift's start in calendar-local time, or 08:00 on the
        // anchor day's local date for a new shift.
        var startText=await Prompt("Schicht","Start (lokal: TT.MM.JJJJ HH:mm)",(current is not null?CalendarLocal(current.StartsAtUtc):(DateTimeOffset)CalendarLocal(anchor).Date.AddHours(8)).ToString("dd.MM.yyyy HH:mm"));
        // Parsed in de-DE format, for example "05.03.2025 08:00"; any text that does not parse
        // aborts with an alert and nothing is saved.
        if(!DateTime.TryParse(startText,CultureInfo.GetCultureInfo("de-DE"),DateTimeStyles.AssumeLocal,out var start)){await Alert("Eingabe","Ungültiger Start.");return;}
        // The end is never entered by hand. A type without DefaultDurationMinutes cannot be used
        // until it is edited.
        if(selectedType.DefaultDurationMinutes is not {} duration)
        {
            await Alert("Schichttyp","Für diesen älteren Schichttyp fehlt eine Standarddauer. Bitte den Schichttyp zuerst bearbeiten.");
            return;
        }
        // End = start + duration. For example, 20:00 with 720 minutes gives 08:00 on the next day.
        var end=start.AddMinutes(duration);
        if(!await Confirm("Schichtdauer",$"Ende wird aus der Standarddauer berechnet:\n{start:dd.MM.yyyy HH:mm} bis {end:dd.MM.yyyy HH:mm} · {duration} Minuten")) return;
        // Local start and end are converted to UTC through the calendar. The existing note is
        // kept, and a new shift gets none.
        var payload=new ShiftOccurrenceWrite(calendar.CalendarId,selectedType.ShiftTypeId,title.Trim(),CalendarUtc(start),CalendarUtc(end),status,current?.Note,null);
        try
        {
            SetState("Saving","Speichern …");
            // Updates send current.Version so the server can reject the write if the shift changed
            // since it was loaded.
            if(current is null)await api.CreateOccurrenceAsync(payload,cts?.Token??default);
            else await api.UpdateOccurrenceAsync(current.OccurrenceId,payload,current.Version,cts?.Token??default);
            await LoadAsync();
        }
        catch (FireDB.Shared.ShiftPlanning.ShiftPlanningApiException ex) when (ex.StatusCode==HttpStatusCode.Conflict && current is not null)
        {
            SetState("Conflict","Konflikt: Ihre Eingabe bleibt erhalten.");
            try
            {
                var latest=await api.GetOccurrenceAsync(current.OccurrenceId,own,cts?.Token??default);
                if(await Confirm("Änderungskonflikt","Der Serverstand wurde geändert. Ihre Eingabe erneut auf den aktuellen Stand anwenden?"))
                {
                    // Reapplying sends the same payload with the fresh version, so the user's
                    // values replace whatever changed on the server. A second conflict falls to
                    // the retry handler below.
                    await api.UpdateOccurrenceAsync(current.OccurrenceId,payload,latest.Version,cts?.Token??default);await LoadAsync();
                }
                else await ShowDetailAsync(current.OccurrenceId);
            }
            catch(OperationCanceledException){}
            catch (FireDB.Shared.ShiftPlanning.ShiftPlanningApiException retry) when (retry.StatusCode==HttpStatusCode.Conflict)
            {SetState("Conflict","Erneuter Konflikt. Bitte öffnen und bearbeiten Sie den aktuellen Serverstand erneut.");}
            catch (FireDB.Shared.ShiftPlanning.ShiftPlanningApiException error){ShowError(error);}
            catch(HttpRequestException){SetState("Offline","Netzwerkfehler. Der Konfliktentwurf konnte nicht gespeichert werden.");}
        }
        catch (FireDB.Shared.ShiftPlanning.ShiftPlanningApiException error){ShowError(error);}
    }

    private async Task PublishOccurrenceAsync(ShiftOccurrenceDetail item)
    {
        if(!await Confirm("Schicht veröffentlichen",item.Title+" verbindlich veröffentlichen?"))return;
        // Every field is copied unchanged from the loaded detail, and only the status becomes
        // "published". The stored Version therefore decides whether the publish is accepted.
        var payload=new ShiftOccurrenceWrite(item.CalendarId,item.ShiftTypeId,item.Title,item.StartsAtUtc,item.EndsAtUtc,"published",item.Note,null);
        try
        {
            await api.UpdateOccurrenceAsync(item.OccurrenceId,payload,item.Version,cts?.Token??default);
            await LoadAsync();
            await ShowDetailAsync(item.OccurrenceId);
        }
        catch(OperationCanceledException){}
        catch (FireDB.Shared.ShiftPlanning.ShiftPlanningApiException ex) when (ex.StatusCode==HttpStatusCode.Conflict)
        {SetState("Conflict","Die Schicht wurde zwischenzeitlich geändert. Der aktuelle Stand wurde geladen.");await LoadAsync();await ShowDetailAsync(item.OccurrenceId);}
        catch (FireDB.Shared.ShiftPlanning.ShiftPlanningApiException error){ShowError(error);}
    }

    private async Task EditSeriesByIdAsync(Guid id)
    {
        try
        {
            var row=await api.GetSeriesAsync(id,cts?.Token??default);
            // The series is edited only if a calendar is still selected; otherwise the fetched row
            // is discarded silently.
            if(calendars.SelectedItem is ShiftCalendarSummary calendar)await EditSeriesAsync(calendar,row);
        }
        catch(OperationCanceledException){}
        catch (FireDB.Shared.ShiftPlanning.ShiftPlanningApiException error){ShowError(error);}
    }

    private async Task<int?> SelectRecurrenceIntervalAsync(string rule,int current)
    {
        // Daily rules offer 1 to 14 days. Every other rule is labelled in weeks and offers 1 to
        // 12.
        var unit=rule=="daily"?"Tag":"Woche";var units=rule=="daily"?"Tage":"Wochen";var max=rule=="daily"?14:12;
        var labels=Enumerable.Range(1,max).Select(x=>x==1?"Jeden "+unit:$"Alle {x} {units}").ToArray();
        var text=await ActionSheet("Intervall","Abbrechen",labels);
        var index=Array.IndexOf(labels,text);
        // The label position maps back to the interval: "Alle 3 Wochen" is at index 2 and returns
        // 3. Cancelling yields -1 and returns null.
        return index<0?null:index+1;
    }

    private async Task ExtendSeriesAsync(Guid id)
    {
        try
        {
            var row=await api.GetSeriesAsync(id,cts?.Token??default);
            // The suggested horizon is three months past GeneratedUntil, or past StartLocalDate if
            // nothing has been generated yet.
            var text=await Prompt("Serie erweitern","Neuer Horizont (TT.MM.JJJJ)",(row.GeneratedUntil??row.StartLocalDate).AddMonths(3).ToString("dd.MM.yyyy"));
            // Cancelled or unparsable input ends the action without a message.
            if(!DateOnly.TryParse(text,CultureInfo.GetCultureInfo("de-DE"),DateTimeStyles.None,out var horizon))return;
            // The version comes from the fetch just above, so a series changed in between is
            // rejected by the API.
            var result=await api.ExtendSeriesAsync(id,new(horizon,null),row.Version,cts?.Token??default);
            await Alert("Serie erweitert",$"{result.Created} neu, {result.Skipped} bereits vorhanden.");await LoadAsync();
        }
        catch(OperationCanceledException){}
        catch (FireDB.Shared.ShiftPlanning.ShiftPlanningApiException error){ShowError(error);}
    }

    private async Task DeactivateSeriesAsync(Guid id)
    {
        try
        {
            // The series is fetched before the confirmation so its version is available for the
            // deactivate call.
            var row=await api.GetSeriesAsync(id,cts?.Token??default);
            if(!await Confirm("Serie deaktivieren","Weitere Erzeugung beenden und unbesetzte zukünftige Standardtermine stornieren?"))return;
            var result=await api.DeactivateSeriesAsync(id,row.Version,cts?.Token??default);
            // Updated counts cancelled occurrences; Skipped counts those the server kept.
            await Alert("Serie deaktiviert",$"{result.Updated} storniert, {result.Skipped} geschützt.");await LoadAsync();
        }
        catch(OperationCanceledException){}
        catch (FireDB.Shared.ShiftPlanning.ShiftPlanningApiException error){ShowError(error);}
    }

    private async Task<QuavivelMemberSummaryDto?> SelectMemberAsync()
    {
        // A null result means the prompt was cancelled and ends the picker. An empty string means
        // no filter and lists all members.
        var query=await Prompt("Mitglied auswählen","Name, Personalnummer, Dienstgrad, Abteilung oder Ortswehr (leer = alle)","");
        if(query is null)return null;
        try
        {
            // Only active members whose MitgliedId parses as a Guid can be chosen.
            var members=(await memberStore.GetSummariesAsync()).Where(x=>x.Aktiv && Guid.TryParse(x.MitgliedId,out _)).ToList();
            var term=query.Trim();
            if(term.Length>0)
            {
                // A case-insensitive substring match on any of seven fields; null fields never
                // match.
                members=members.Where(x=>new[]{x.DisplayName,x.Vorname,x.Nachname,x.Personalnummer,x.Dienstgrad,x.Abteilung,x.OrtswehrName}.Any(value=>value?.Contains(term,StringComparison.CurrentCultureIgnoreCase)==true)).ToList();
            }
            if(members.Count==0){await Alert("Mitglied auswählen","Keine passenden aktiven Mitglieder gefunden. Mit leerem Suchbegriff werden alle angezeigt.");return null;}
            members=members.OrderBy(x=>x.DisplayName).ToList();
            // Labels join the name with rank, fire station and personnel number, skipping blank
            // parts and separating them with " · ".
            var labels=members.Select(x=>x.DisplayName + (string.IsNullOrWhiteSpace(x.Dienstgrad)?string.Empty:" · "+x.Dienstgrad) + (string.IsNullOrWhiteSpace(x.OrtswehrName)?string.Empty:" · "+x.OrtswehrName) + (string.IsNullOrWhiteSpace(x.Personalnummer)?string.Empty:" · "+x.Personalnummer)).ToArray();
            var selected=await ActionSheet($"Mitglied auswählen ({members.Count})","Abbrechen",labels);
            // The choice is mapped back by label position in the sorted list, so two identical
            // labels both resolve to the first matching member.
            var index=Array.IndexOf(labels,selected);
            return index<0?null:members[index];
        }
        catch(HttpRequestException){await Alert("Mitglied auswählen","Mitglieder konnten nicht aus der QUAVIVEL-Datenbank geladen werden.");return null;}
    }

    /// <summary>
    /// Cancelled = true tells the caller to keep its current value; the returned id is then
    /// selectedId unchanged. Cancelled = false with a null id means "no vehicle" was chosen.
    /// </summary>
    private async Task<(bool Cancelled,Guid? VehicleId)> SelectVehicleAsync(bool allowNone,Guid? selectedId=null)
    {
        try
        {
            var vehiclesResult = await vehicleApi.GetFahrzeugeAsync(cts?.Token ?? default);
            // A vehicle with Aktiv null still counts as active; only an explicit false excludes
            // it. Ids that do not parse as a Guid are dropped so the result can be converted.
            var vehicles=vehiclesResult
                .Where(x => x.Aktiv != false && Guid.TryParse(x.FahrzeugId, out _))
                .OrderBy(x => x.Kennung)
                .ToList();
            if(vehicles.Count==0)
            {
                await Alert("Fahrzeug auswählen","Keine aktiven Fahrzeuge in den Stammdaten gefunden.");
                return(true,null);
            }
            var labels=vehicles.Select(x => x.Kennung + (string.IsNullOrWhiteSpace(x.Klarname)?string.Empty:" · "+x.Klarname) + (string.IsNullOrWhiteSpace(x.Kennzeichen)?string.Empty:" · "+x.Kennzeichen)).ToList();
            // The "Kein Fahrzeug" entry is inserted at position 0, which shifts every vehicle
            // label by one.
            if(allowNone)labels.Insert(0,"Kein Fahrzeug");
            var selected=await ActionSheet("Fahrzeug auswählen","Abbrechen",labels.ToArray());
            if(selected is null)return(true,selectedId);
            if(allowNone&&selected=="Kein Fahrzeug")return(false,null);
            // Removes that offset again: with allowNone, label index 3 maps to vehicles[2].
            var index=labels.IndexOf(selected)-(allowNone?1:0);
            return index<0||!Guid.TryParse(vehicles[index].FahrzeugId,out var vehicleId)?(true,selectedId):(false,vehicleId);
        }
        catch(HttpRequestException)
        {
            await Alert("Fahrzeug auswählen","Fahrzeuge konnten nicht aus der Datenbank geladen werden.");
            return(true,selectedId);
        }
        catch(FireDB.Client.Http.ApiException)
        {
            await Alert("Fahrzeug auswählen","Fahrzeuge konnten nicht aus der Datenbank geladen werden.");
            return(true,selectedId);
        }
    }
}
