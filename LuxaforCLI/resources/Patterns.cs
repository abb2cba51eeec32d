/*
 * Catalogue of the patterns the pattern command accepts, keyed by id. It supports lookups by id or
 * by case-insensitive title, and builds a help listing of each id and title.
 */
using System.Collections.Generic;
using System.Linq;

namespace LuxaforCLI.resources
{
    public static class Patterns
    {        
        /// <summary>
        /// Id ranges decide playback in Control.PlayPattern: 1–8 are built-in device patterns,
        /// 101–107 are blinks and 201–203 are waves. PlayTimes is the repeat count sent with each.
        /// </summary>
        private static readonly Dictionary<int, Pattern> PatternList = new Dictionary<int, Pattern>
        {
            { 5, new Pattern(5, "Police", 4) },
            { 1, new Pattern(1, "Traffic lights", 1) },
            { 2, new Pattern(2, "Random 1", 1) },
            { 3, new Pattern(3, "Random 2", 1) },
            { 4, new Pattern(4, "Random 3", 1) },
            { 6, new Pattern(6, "Random 4", 1) },
            { 7, new Pattern(7, "Random 5", 1) },
            { 8, new Pattern(8, "Rainbow", 1) },
            { 101, new Pattern(101, "Red flashes", 3) },
            { 102, new Pattern(102, "Green flashes", 3) },
            { 103, new Pattern(103, "Blue flashes", 3) },
            { 104, new Pattern(104, "White flashes", 3) },
            { 105, new Pattern(105, "Yellow flashes", 3) },
            { 106, new Pattern(106, "Magenta flashes", 3) },
            { 107, new Pattern(107, "Cyan flashes", 3) },
            { 201, new Pattern(201, "Sea", 5) },
            { 202, new Pattern(202, "White wave", 5) },
            { 203, new Pattern(203, "Synthetic", 5) }
        };

        public static Pattern GetPatternById(int pattern)
        {
            // Unknown ids return null, which PatternCommand reports as invalid.
            return PatternList.ContainsKey(pattern) ? PatternList[pattern] : null;
        }

        public static Pattern GetPatternByName(string pattern)
        {
            // Titles are compared ignoring case under the current culture, so "police" finds id 5.
            // When nothing matches, the result is null.
            return PatternList
                .FirstOrDefault(x => string.Equals(x.Value.Title, pattern, System.StringComparison.CurrentCultureIgnoreCase)).Value;
        }

        public static string GetPatternList()
        {
            // Each line looks like: 5: "Police".
            return PatternList.Values.Aggregate("", (current, pattern) => current + $"{pattern.Id}: \"{pattern.Title}\"\n");
        }
    }
}
