/*
 * Collects a recurring shift series through a chain of dialogs (name, shift type, start date and
 * time, daily or weekly rule, interval, weekdays, and an end by date or by count), then creates or
 * updates it through the API. A cancelled, blank or invalid answer at any step ends the flow
 * before anything is sent. Before writing, it shows up to five matching dates for confirmation. If
 * an update hits an HTTP conflict, it fetches the server's current version and can reapply the
 * same draft against it.
 */
using FireDB.Client;
using System.Globalization;
using System.Net;
using FireDB.Shared.ShiftPlanning;

namespace FireDB.Views;

public sealed partial class View_ShiftPlanning : ContentView, IDisposable
{
    private async Task EditSeriesAsync(ShiftCalendarSummary calendar, ShiftSeriesSummary? current = null)
    {
        string? name=await Prompt("Wiederkehrende Schicht", "Bezeichnung", current?.Name ?? string.Empty); if(string.IsNullOrWhiteSpace(name))return;
        var typeName=await ActionSheet("Schichttyp","Abbrechen",types.Select(x=>x.Name).ToArray()); if(typeName is null)return;
        // typeName is one of the names offered from types, so a match exists; if two types share a
        // name, the first one wins.
        var type=types.First(x=>x.Name==typeName);
        var startText=await Prompt("Serie","Startdatum (TT.MM.JJJJ)",current?.StartLocalDate.ToString("dd.MM.yyyy")??CalendarLocal(anchor).Date.ToString("dd.MM.yyyy"));
        if(!DateOnly.TryParse(startText,CultureInfo.GetCultureInfo("de-DE"),DateTimeStyles.None,out var startDate)){await Alert("Serie","Ungültiges Startdatum.");return;}
        var timeText=await Prompt("Serie","Startzeit (HH:mm)",current?.StartLocalTime.ToString("HH:mm")??"08:00");
        if(!TimeOnly.TryParse(timeText,out var startTime)){await Alert("Serie","Ungültige Startzeit.");return;}
        // The end time and day span below are derived from the default duration, so a type without
        // one cannot be used.
        if(type.DefaultDurationMinutes is not int duration){await Alert("Schichttyp","Für diesen älteren Schichttyp fehlt eine Standarddauer. Bitte den Schichttyp zuerst bearbeiten.");return;}
        // span is the number of days the shift crosses: a 22:00 start with 600 minutes ends at
        // 08:00 the next day, giving span 1.
        var startInstant=startDate.ToDateTime(startTime); var plainEnd=startInstant.AddMinutes(duration);var endTime=TimeOnly.FromDateTime(plainEnd);var endDate=DateOnly.FromDateTime(plainEnd);var span=endDate.DayNumber-startDate.DayNumber;

        var rule=await ActionSheet("Wiederholung","Abbrechen",["Täglich","Wöchentlich"]); if(rule is null)return;
        var selectedRule=rule=="Täglich"?"daily":"weekly";
        var interval=await SelectRecurrenceIntervalAsync(selectedRule,current?.RecurrenceInterval??1);if(interval is null)return;
        IReadOnlyList<int> weekdays=Array.Empty<int>();
        if(selectedRule=="weekly")
        {
            // Stored weekdays use 0 for Monday through 6 for Sunday, and are turned back into the
            // abbreviations as the default text.
            var weekdayText=await Prompt("Serie","Wochentage: Mo,Di,Mi,Do,Fr,Sa,So",current is null?"Mo":string.Join(',',current.Weekdays.Select(x=>new[]{"Mo","Di","Mi","Do","Fr","Sa","So"}[x])));
            var map=new Dictionary<string,int>(StringComparer.OrdinalIgnoreCase){["Mo"]=0,["Di"]=1,["Mi"]=2,["Do"]=3,["Fr"]=4,["Sa"]=5,["So"]=6};
            // Unknown tokens are dropped silently, and duplicates removed and sorted: "mo, Fr, xx,
            // Mo" gives [0, 4].
            weekdays=(weekdayText??string.Empty).Split(',',StringSplitOptions.TrimEntries|StringSplitOptions.RemoveEmptyEntries).Where(map.ContainsKey).Select(x=>map[x]).Distinct().Order().ToList();
            if(weekdays.Count==0){await Alert("Serie","Mindestens einen Wochentag wählen.");return;}
        }

        var end=await ActionSheet("Serienende","Abbrechen",["Enddatum","Nach Anzahl"]);if(end is null)return;
        DateOnly? until=null;int? count=null;
        if(end=="Enddatum")
        {
            var u=await Prompt("Serie","Enddatum (TT.MM.JJJJ)",current?.UntilLocalDate?.ToString("dd.MM.yyyy")??startDate.AddMonths(3).ToString("dd.MM.yyyy"));
            // An end date equal to the start date is accepted; only earlier dates are rejected.
            if(!DateOnly.TryParse(u,CultureInfo.GetCultureInfo("de-DE"),DateTimeStyles.None,out var parsedUntil)||parsedUntil<startDate){await Alert("Serie","Ungültiges Enddatum.");return;}
            until=parsedUntil;
        }
        else
        {
            var c=await Prompt("Serie","Anzahl Termine (1–500)",(current?.MaxOccurrences??10).ToString());
            if(!int.TryParse(c,out var parsedCount)||parsedCount is<1 or>500){await Alert("Serie","Die Anzahl muss zwischen 1 und 500 liegen.");return;}
            count=parsedCount;
        }

        // With an end date this is the inclusive day count (start 1.3., until 3.3. gives 3); with
        // a count, 731 days are scanned instead.
        var finiteEnd=(until?.DayNumber-startDate.DayNumber+1)??731;
        // Weekly matching shifts DayOfWeek so Monday is 0 and numbers Monday-based weeks from the
        // week holding startDate. Example: start Wednesday (offset 2), interval 2; the next Monday
        // is 5 days on, (5+2)/7 = 1, so it is skipped.
        var preview=Enumerable.Range(0,Math.Min(731,Math.Max(1,finiteEnd)))
            .Select(startDate.AddDays).Where(d=>selectedRule=="daily"?(d.DayNumber-startDate.DayNumber)%interval.Value==0:weekdays.Contains(((int)d.DayOfWeek+6)%7)&&(d.DayNumber-startDate.DayNumber+((int)startDate.DayOfWeek+6)%7)/7%interval.Value==0)
            .Take(Math.Min(5,count??5))
            .Select(x=>x.ToString("ddd, dd.MM."))
            .ToArray();
        // The preview can be empty, for example when no chosen weekday falls before the end date,
        // and is still offered for confirmation.
        if(!await Confirm("Serienvorschau",string.Join("\n",preview)))return;
        DateOnly? effective=null;
        // The effective date is asked only when editing and may not lie before the series start.
        if(current is not null){var e=await Prompt("Serie ändern","Änderung wirksam ab (TT.MM.JJJJ)",DateOnly.FromDateTime(DateTime.Today).ToString("dd.MM.yyyy"));if(!DateOnly.TryParse(e,CultureInfo.GetCultureInfo("de-DE"),DateTimeStyles.None,out var parsedEffective)||parsedEffective<startDate){await Alert("Serie","Ungültiges Wirksamkeitsdatum.");return;}effective=parsedEffective;}
        var write=new ShiftSeriesWrite(type.ShiftTypeId,name.Trim(),startDate,startTime,endTime,span,selectedRule,interval.Value,weekdays,until,count,effective,null);
        var conflict=false;
        try
        {
            // Without a cancellation source the default token is passed.
            if(current is null)await api.CreateSeriesAsync(calendar.CalendarId,write,cts?.Token??default);
            else await api.UpdateSeriesAsync(current.SeriesId,write,current.Version,cts?.Token??default);
            // The view is reloaded only after a successful write.
            await LoadAsync();
        }
        catch(OperationCanceledException){}
        catch(ShiftPlanningApiException ex) when(ex.StatusCode==HttpStatusCode.Conflict&&current is not null)
        {
            // Only updates are treated as conflicts; a conflict on creation goes to ShowError like
            // other API errors.
            conflict=true;
        }
        catch(ShiftPlanningApiException ex){ShowError(ex);}
        if(conflict)
        {
            SetState("Conflict","Serienkonflikt: Ihr Entwurf bleibt erhalten.");
            try
            {
                // The draft is reapplied unchanged against fresh.Version, replacing the server's
                // changes; a further failure goes to ShowError.
                var fresh=await api.GetSeriesAsync(current!.SeriesId,cts?.Token??default);
                if(await Confirm("Änderungskonflikt","Der Serverstand wurde geändert. Ihren Entwurf erneut anwenden?"))
                {
                    await api.UpdateSeriesAsync(current!.SeriesId,write,fresh.Version,cts?.Token??default);
                    await LoadAsync();
                }
            }
            catch(OperationCanceledException){}
            catch(ShiftPlanningApiException ex){ShowError(ex);}
        }
    }
}
