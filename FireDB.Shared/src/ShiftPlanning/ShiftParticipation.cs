/*
 * Converts local wall-clock times to UTC for a named zone and checks how time segments cover a
 * shift window. ResolveLocal relies on FindTimeZone, while Coverage works on already-resolved
 * instants and returns a state string plus the uncovered gaps.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FireDB.Shared.ShiftPlanning
{
    public sealed record ShiftTimeSegment(DateTimeOffset Start, DateTimeOffset End);

    public static class ShiftParticipation
    {
        /// <summary>
        /// Null or blank ids use the machine's local zone. An unknown id is retried after
        /// IANA-to-Windows and then Windows-to-IANA conversion, and if neither converts, the
        /// original TimeZoneNotFoundException is rethrown.
        /// </summary>
        public static TimeZoneInfo FindTimeZone(string? zoneId)
        {
            if (string.IsNullOrWhiteSpace(zoneId))
                return TimeZoneInfo.Local;
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(zoneId);
            }
            catch (TimeZoneNotFoundException)
            {
                if (TimeZoneInfo.TryConvertIanaIdToWindowsId(zoneId, out var windows))
                    return TimeZoneInfo.FindSystemTimeZoneById(windows);
                if (TimeZoneInfo.TryConvertWindowsIdToIanaId(zoneId, out var iana))
                    return TimeZoneInfo.FindSystemTimeZoneById(iana);
                throw;
            }
        }

        public static DateTimeOffset ResolveLocal(DateTime local, string? zoneId)
        {
            var zone = FindTimeZone(zoneId);
            local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
            if (zone.IsInvalidTime(local))
                throw new ArgumentException("Diese lokale Zeit existiert wegen der Zeitumstellung nicht.");
            // In a fall-back hour the larger offset wins, which means the earlier instant: 02:30
            // in a zone going from +02:00 to +01:00 becomes 00:30 UTC.
            var offset = zone.IsAmbiguousTime(local)
                ? zone.GetAmbiguousTimeOffsets(local).Max()
                : zone.GetUtcOffset(local);
            return new DateTimeOffset(local, offset).ToUniversalTime();
        }

        public static (string State, IReadOnlyList<ShiftTimeSegment> Gaps) Coverage(
            IEnumerable<ShiftTimeSegment> values,
            DateTimeOffset start,
            DateTimeOffset end)
        {
            // The cursor marks where coverage ends so far. Any segment outside the window, or with
            // zero or negative length, makes the whole result invalid with no gaps.
            var cursor = start;
            var gaps = new List<ShiftTimeSegment>();
            var anyOverlap = false;
            var anyOverstaffing = false;
            foreach (var value in values.OrderBy(value => value.Start))
            {
                if (value.Start < start || value.End > end || value.Start >= value.End)
                    return ("invalid", Array.Empty<ShiftTimeSegment>());
                if (value.Start > cursor)
                    gaps.Add(new(cursor, value.Start));
                // A later segment that starts before the cursor overlaps covered time. In window
                // 08–16, segments 08–12 and 11–16 give overstaffed, 08–12 and 12–16 give complete,
                // and 08–12 and 13–16 give partial with gap 12–13.
                if (anyOverlap && value.Start < cursor)
                    anyOverstaffing = true;
                if (value.End > cursor)
                    cursor = value.End;
                anyOverlap = true;
            }
            if (cursor < end)
                gaps.Add(new(cursor, end));
            // Overstaffing outranks gaps. With no segments the state is unfilled and the only gap
            // is the whole window.
            var state =
                anyOverstaffing ? "overstaffed" :
                !anyOverlap ? "unfilled" :
                gaps.Count > 0 ? "partial" : "complete";
            return (state, gaps);
        }
    }
}
