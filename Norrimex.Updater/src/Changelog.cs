/*
 * Turns a JSON patch-notes payload into a read-only list of single-line notes. Fetch first checks
 * the address against the allowed changelog origins, then downloads at most MaxBytes and passes
 * the bytes to Read. Read decodes them as UTF-8 and deserializes them with lenient settings. It
 * refuses newer schemas, and it runs each entry's date, patch and body through Clean. Most
 * failures return null and put a readable explanation in reason; cancellation is the one failure
 * that escapes as an exception.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace Norrimex.Updater
{
    public static class Changelog
    {
        public const int SupportedSchema = 1;
        /// <summary>
        /// MaxBytes caps the download and MaxNotes caps how many cleaned notes are kept.
        /// </summary>
        public const int MaxBytes = 256 * 1024, MaxNotes = 500;
        /// <summary>
        /// Per-field character limits for Clean, plus the nesting limit given to the JSON reader.
        /// </summary>
        public const int MaxDate = 16, MaxPatch = 48, MaxBody = 2000, MaxJsonDepth = 6;

        /// <summary>
        /// Unknown members are ignored and "$"-metadata is not treated specially. Date-looking
        /// strings stay as text, so Clean sees them exactly as written.
        /// </summary>
        static readonly JsonSerializerSettings Lenient = new JsonSerializerSettings
        {
            MissingMemberHandling = MissingMemberHandling.Ignore,
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            TypeNameHandling = TypeNameHandling.None,
            MaxDepth = MaxJsonDepth,
            DateParseHandling = DateParseHandling.None
        };

        public static IList<ChangelogNote> Read(byte[] raw, out string reason)
        {
            reason = null;
            if (raw == null || raw.Length == 0) { reason = "the patch notes were empty"; return null; }
            ChangelogDocument doc;
            try
            {
                // With the default UTF8Encoding settings, invalid byte sequences become
                // replacement characters instead of throwing.
                string text = new UTF8Encoding(false).GetString(raw);
                doc = JsonConvert.DeserializeObject<ChangelogDocument>(text, Lenient);
            }
            catch (Exception error) { reason = "the patch notes could not be read: " + error.Message; return null; }
            // Json.NET yields null for a literal null or blank text, so these get the same message
            // as an empty payload.
            if (doc == null) { reason = "the patch notes were empty"; return null; }
            // A newer schema is not presented; the caller keeps its current state and reports why.
            if (doc.Schema > SupportedSchema)
            {
                reason = "the patch notes are schema " + doc.Schema + ", which is newer than this build reads";
                return null;
            }

            List<ChangelogNote> notes = new List<ChangelogNote>();
            if (doc.Entries != null) foreach (ChangelogItem item in doc.Entries)
            {
                // The cap counts kept notes, not entries read. Skipped null or empty entries
                // therefore do not use it up.
                if (notes.Count >= MaxNotes) break;
                if (item == null) continue;
                string date = Clean(item.Date, MaxDate), patch = Clean(item.Patch, MaxPatch), body = Clean(item.Body, MaxBody);
                // An entry with only a date is dropped, since there is nothing to show.
                if (patch.Length == 0 && body.Length == 0) continue;
                notes.Add(new ChangelogNote(date, patch, body));
            }
            reason = null;
            return new ReadOnlyCollection<ChangelogNote>(notes);
        }

        public static IList<ChangelogNote> Fetch(string url, ReleaseOrigin.Set origins, IWebProxy proxy, CancellationToken cancel, out string reason)
        {
            if (string.IsNullOrEmpty(url)) { reason = "this build has no patch notes address"; return null; }
            // Both checks run before any network access, so a null origin set never triggers a
            // request.
            if (origins == null || !origins.AllowsChangelog(url)) { reason = "the patch notes address is not on an allowed changelog origin"; return null; }
            byte[] raw;
            try { raw = HttpGet.Bytes(url, MaxBytes, proxy, cancel, false); }
            catch (OperationCanceledException) { throw; }
            catch (Exception error) { reason = "the patch notes could not be fetched: " + error.Message; return null; }
            // Read sets reason itself, clearing it on success.
            return Read(raw, out reason);
        }

        // Collapses controls and whitespace into single spaces so the text stays on one line.
        static string Clean(string text, int limit)
        {
            if (string.IsNullOrEmpty(text)) return "";
            StringBuilder clean = new StringBuilder(Math.Min(text.Length, limit + 1));
            // gap starts true, so leading whitespace or controls produce no space. For example, "
            // a\tb\n\nc " becomes "a b c".
            bool gap = true;
            int composing = 0;
            foreach (char current in text)
            {
                // The limit counts output characters and is checked before each one. For example,
                // with limit 3, "ab cd" stops at "ab " and is trimmed to "ab".
                if (clean.Length >= limit) break;
                if (char.IsControl(current) || char.IsWhiteSpace(current))
                {
                    if (!gap && clean.Length > 0) clean.Append(' ');
                    gap = true; composing = 0; continue;
                }
                // Surrogates are dropped outright; a high surrogate leaves a single space in its place.
                if (char.IsSurrogate(current)) { if (char.IsHighSurrogate(current) && !gap && clean.Length > 0) { clean.Append(' '); gap = true; } composing = 0; continue; }
                UnicodeCategory kind = CharUnicodeInfo.GetUnicodeCategory(current);
                // Formatting characters, including bidi controls, are dropped.
                if (kind == UnicodeCategory.Format) continue;
                // At most two combining marks in a row are kept.
                if (kind == UnicodeCategory.NonSpacingMark || kind == UnicodeCategory.EnclosingMark) { if (++composing > 2) continue; }
                else composing = 0;
                clean.Append(current); gap = false;
            }
            // Trim removes a trailing space left when the input ends in whitespace or the limit is
            // hit right after a gap.
            return clean.ToString().Trim();
        }
    }
}
