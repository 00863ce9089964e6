using System;
using System.Collections.Generic;
using System.Linq;

namespace Norrimex.Updater
{
    public static partial class ModularGraphics
    {
        /// <summary>
        /// Splits a selection such as "water-druid-forms-scenery" into the option ids it names,
        /// in the order it names them. Ids may themselves contain "-", so the split is made
        /// against the ids in <paramref name="available"/>. Null, empty and "original" are the
        /// empty selection. Anything that does not split into distinct available ids, or picks
        /// two druid colours or two night presets, throws InvalidOperationException.
        /// </summary>
        public static string[] Components(string selection, IEnumerable<string> available)
        {
            if (string.IsNullOrEmpty(selection) || selection == "original") return Array.Empty<string>();
            if (selection.Length > MaximumSelectionLength)
                throw new InvalidOperationException("This graphics choice is too long to be a visual selection.");
            // Longest ids are tried first, so "nights-soft" is taken whole before "nights".
            string[] ids = (available ?? Enumerable.Empty<string>())
                .Where(id => !string.IsNullOrEmpty(id))
                .Distinct(StringComparer.Ordinal)
                .OrderByDescending(id => id.Length)
                .ToArray();
            var parts = new List<string>();
            if (!Split(selection, 0, ids, parts))
                throw new InvalidOperationException("This graphics choice is not available in the signed release. Choose Original visuals or another available option.");
            // The same one-at-a-time rule the content options apply when a choice is made.
            if (DruidColours.Count(parts.Contains) > 1 || NightPresets.Count(parts.Contains) > 1)
                throw new InvalidOperationException("This graphics choice combines options that cannot be used together.");
            return parts.ToArray();
        }

        /// <summary>
        /// Matches ids from <paramref name="start"/> to the end of the selection, each followed
        /// by "-" or the end. A path that leads nowhere is undone and the next id tried.
        /// </summary>
        private static bool Split(string selection, int start, string[] ids, List<string> parts)
        {
            foreach (string id in ids)
            {
                int end = start + id.Length;
                if (end > selection.Length || parts.Contains(id)
                    || string.CompareOrdinal(selection, start, id, 0, id.Length) != 0) continue;
                if (end == selection.Length)
                {
                    parts.Add(id);
                    return true;
                }
                // A trailing "-" leaves an empty part, which is not an id.
                if (selection[end] != '-' || end + 1 == selection.Length) continue;
                parts.Add(id);
                if (Split(selection, end + 1, ids, parts)) return true;
                parts.RemoveAt(parts.Count - 1);
            }
            return false;
        }
    }
}
