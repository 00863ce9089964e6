/*
 * Gives a changelog's newest release day a stable fingerprint. DayKey normalizes each note's date
 * into a day key, and LatestDayFingerprint hashes every note that shares the first note's key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Norrimex.Updater;

namespace GarveNia
{
    /// <summary>Stable identity of the newest release day's notes, not of today's date.</summary>
    internal static class HubNoteIdentity
    {
        /// <summary>
        /// A value starting with YYYY-MM-DD, followed by its end, T or a space, is cut to those ten
        /// characters. Any other text keeps its collapsed whitespace and is lower-cased, so "
        /// Patch   Day " becomes "patch day".
        /// </summary>
        internal static string DayKey(string date)
        {
            string text = System.Text.RegularExpressions.Regex.Replace((date ?? "").Trim(), @"\s+", " ");
            return (System.Text.RegularExpressions.Regex.Match(text, @"^\d{4}-\d{2}-\d{2}(?:$|[Tt ])").Success ? text.Substring(0, 10) : text).ToLowerInvariant();
        }

        /// <summary>
        /// Returns "" for no notes. The rows are sorted ordinally, so the order of notes within a
        /// day does not change the uppercase hex result.
        /// </summary>
        internal static string LatestDayFingerprint(IList<ChangelogNote> notes)
        {
            if (notes == null || notes.Count == 0) return "";
            string day = DayKey(notes[0].Date);
            var rows = notes.Where(delegate (ChangelogNote n) { return DayKey(n.Date) == day; }).Select(delegate (ChangelogNote n) { return n.Patch + "\n" + n.Body; }).OrderBy(n => n, StringComparer.Ordinal);
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(day + "\n" + string.Join("\n\0\n", rows)))).Replace("-", "");
        }
    }

    internal sealed class HubFileIdentity
    {
        public string File { get; set; }
        public string Expected { get; set; }
        public string Observed { get; set; }
        public long Size { get; set; }
        public bool Canonical { get; set; } = true;
    }
}
