using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Continua.Shared.Utils
{
    /// <summary>
    /// The units a time span property can be entered in, smallest first.
    /// </summary>
    public enum TimeSpanUnit
    {
        Seconds,
        Minutes,
        Hours,
        Days
    }

    public static class TimespanUtils
    {
        /// <summary>
        /// Splits a time span value ("d.hh:mm:ss") into a number and the largest of the given units that holds
        /// it whole (the smallest given unit when none does). A value that is not a time span gives the
        /// default value's number and unit.
        /// </summary>
        public static Tuple<string, string> GetTimeSpanValues(string value, List<string> units, string defaultValue)
        {
            if (!TimeSpan.TryParse(value ?? string.Empty, CultureInfo.InvariantCulture, out var timeSpan))
                timeSpan = TimeSpan.Parse(defaultValue, CultureInfo.InvariantCulture);

            var knownUnits = units
                .Select(u => Enum.TryParse(u, true, out TimeSpanUnit unit) ? (TimeSpanUnit?)unit : null)
                .Where(u => u.HasValue)
                .Select(u => u.Value)
                .OrderBy(u => u)
                .ToList();
            if (knownUnits.Count == 0)
                knownUnits.Add(TimeSpanUnit.Minutes);

            var chosen = knownUnits.LastOrDefault(u => Math.Abs(InUnit(timeSpan, u) % 1) < 1e-9);
            if (!knownUnits.Any(u => Math.Abs(InUnit(timeSpan, u) % 1) < 1e-9))
                chosen = knownUnits[0];

            return Tuple.Create(InUnit(timeSpan, chosen).ToString(CultureInfo.InvariantCulture), chosen.ToString());
        }

        private static double InUnit(TimeSpan timeSpan, TimeSpanUnit unit)
        {
            switch (unit)
            {
                case TimeSpanUnit.Seconds:
                    return timeSpan.TotalSeconds;
                case TimeSpanUnit.Minutes:
                    return timeSpan.TotalMinutes;
                case TimeSpanUnit.Hours:
                    return timeSpan.TotalHours;
                default:
                    return timeSpan.TotalDays;
            }
        }
    }
}
