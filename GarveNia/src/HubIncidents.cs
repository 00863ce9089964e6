/*
 * Keeps a small on-disk journal of user actions such as downloads, client installs, visual changes
 * and settings copies, so each can be shown later with its progress lines and linked to the
 * earlier failed attempt it retries. The constructor loads and validates the JSON file and an
 * epoch file. Any load or save failure makes the instance unusable, after which most calls return
 * null or nothing. Begin opens an entry and returns its id, Step appends phase lines until a
 * terminal step closes it, and NamedChoices lists entries with a keyed receipt that FromPreview
 * checks before accepting lines sent back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Norrimex.Updater;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarveNia
{
internal sealed class HubIncidents
{
    /// <summary>
    /// Same word lists as the alternatives in the Line pattern, joined by pipes.
    /// </summary>
    internal const string Actions = "open-download|retry-availability|install-client|apply-visuals|remove-visuals|copy-settings";
    internal const string Progress = "requested|contact|verify|download|apply|configure|refused|failed|cancelled|interrupted|completed|retry";
    internal const string Codes = "none|cancelled|access-denied|disk-full|file-busy|io|timeout|dns|tls|network|http-4xx|http-5xx|auth|invalid-data|invalid-selection|unexpected|not-ready|update-failed|launch-failed|webview|javascript";
    /// <summary>
    /// A step line is an elapsed time of 0 to 99,999,999 ms without leading zeros, then an action,
    /// a phase and a code from fixed lists, e.g. "1520 ms install-client download none".
    /// </summary>
    private static readonly Regex Line = new Regex("\\A(?:0|[1-9][0-9]{0,7}) ms (open-download|retry-availability|install-client|apply-visuals|remove-visuals|copy-settings) (requested|contact|verify|download|apply|configure|refused|failed|cancelled|interrupted|completed|retry) (none|cancelled|access-denied|disk-full|file-busy|io|timeout|dns|tls|network|http-4xx|http-5xx|auth|invalid-data|invalid-selection|unexpected|not-ready|update-failed|launch-failed|webview|javascript)\\z", RegexOptions.CultureInvariant);

    private sealed class Entry
    {
        public string Id;
        /// <summary>
        /// Rows from another epoch are dropped on load and hidden by Available.
        /// </summary>
        public string Epoch;
        public string Connection;
        public string Target;
        /// <summary>
        /// SHA-256 of the request's client id, or null when it had none; matched against hashed
        /// client ids to find a label.
        /// </summary>
        public string ClientKey;
        public string Expansion;
        public string Intent;
        /// <summary>
        /// Id of the earlier failed, refused or interrupted entry this one retries; Snapshot shows
        /// its lines first.
        /// </summary>
        public string Parent;
        /// <summary>
        /// Phase of the terminal step, or null while the action is still running.
        /// </summary>
        public string End;
        public DateTimeOffset Start;
        /// <summary>
        /// At most 12 lines, kept by Append.
        /// </summary>
        public List<string> Steps = new List<string>();
    }
    private readonly string path;
    private readonly string epochPath;
    private readonly object gate = new object();
    /// <summary>
    /// Random per-instance key, so a receipt from NamedChoices is only accepted by the same
    /// instance.
    /// </summary>
    private readonly byte[] previewKey = NewPreviewKey();
    private string epoch;
    private List<Entry> rows = new List<Entry>();
    /// <summary>
    /// Cleared after any load or save failure and never set back to true.
    /// </summary>
    private bool usable = true;

    private static byte[] NewPreviewKey()
    {
        byte[] key = new byte[32];
        using (var random = System.Security.Cryptography.RandomNumberGenerator.Create())
        {
            random.GetBytes(key);
        }
        return key;
    }

    /// <summary>
    /// Any failure, including a malformed file, leaves the instance empty and unusable instead of
    /// throwing.
    /// </summary>
    internal HubIncidents(string directory)
    {
        path = Path.Combine(directory, "Reports", "action-incidents.json");
        epochPath = Path.Combine(directory, "Reports", "action-incidents-epoch.txt");
        try
        {
            StartupTrail.Safe(path);
            StartupTrail.Safe(epochPath);
            // A missing epoch file starts a fresh epoch; an existing one must be exactly 32
            // characters forming an "N"-format GUID.
            if (HubLibrary.PathIsMissing(epochPath)) RotateEpoch();
            else
            {
                if (new FileInfo(epochPath).Length != 32) throw new InvalidDataException();
                epoch = File.ReadAllText(epochPath);
                Guid epochValue;
                if (!Guid.TryParseExact(epoch, "N", out epochValue)) throw new InvalidDataException();
            }
            if (HubLibrary.PathIsMissing(path)) return;
            if (new FileInfo(path).Length > 131072) throw new InvalidDataException();
            rows = JsonConvert.DeserializeObject<List<Entry>>(File.ReadAllText(path));
            // Rejects the whole file if it has over 32 rows or any row is null or has a malformed
            // id, hash, intent, expansion or step list.
            if (rows == null || rows.Count > 32 || rows.Any(r => r == null || !Guid.TryParseExact(r.Id, "N", out Guid idValue) || !Hashing.IsWellFormedSha256(r.Connection) || !Hashing.IsWellFormedSha256(r.Target) || !Regex.IsMatch(r.Intent ?? "", "\\A(open-download|retry-availability|install-client|apply-visuals|remove-visuals|copy-settings)\\z") || r.Expansion != "vanilla" && r.Expansion != "tbc" || !Safe(r.Steps)))
                throw new InvalidDataException();
            rows.RemoveAll(r => r.Epoch != epoch || r.Start < DateTimeOffset.UtcNow.AddDays(-7));
            // Rows without an end were cut off by a previous run, so they get a final "interrupted
            // none" line and are closed.
            foreach (Entry row in rows.Where(r => r.End == null)) { Append(row, "interrupted", "none"); row.End = "interrupted"; }
            Save();
        }
        catch { usable = false; rows = new List<Entry>(); }
    }

    internal static bool Safe(List<string> lines)
    {
        // Up to 24 lines, enough for a parent's 12 plus a child's 12, each shorter than 100
        // characters and matching Line.
        return lines != null && lines.Count <= 24 && lines.All(s => s != null && s.Length < 100 && Line.IsMatch(s));
    }

    /// <summary>
    /// A failed write clears the rows and disables the instance, so callers see no entries rather
    /// than ones that were not stored.
    /// </summary>
    private void Save()
    {
        try
        {
            StartupTrail.Safe(path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            StartupTrail.Safe(path);
            AtomicFile.Write(path, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(rows)));
        }
        catch { usable = false; rows.Clear(); }
    }

    /// <summary>
    /// The file is written before the epoch changes in memory, so if writing throws the old epoch
    /// stays.
    /// </summary>
    private void RotateEpoch()
    {
        string next = Guid.NewGuid().ToString("N");
        StartupTrail.Safe(epochPath);
        Directory.CreateDirectory(Path.GetDirectoryName(epochPath));
        StartupTrail.Safe(epochPath);
        AtomicFile.Write(epochPath, Encoding.ASCII.GetBytes(next));
        epoch = next;
    }

    /// <summary>
    /// Empties the journal and starts a new epoch, so receipts tied to old entries stop matching.
    /// Returns true when the epoch rotated or the store is still usable after saving.
    /// </summary>
    internal bool Clear()
    {
        lock (gate)
        {
            if (usable && rows.Count == 0) return true;
            rows.Clear();
            bool rotated = false;
            try { RotateEpoch(); rotated = true; }
            catch { }
            Save();
            return rotated || usable;
        }
    }

    /// <summary>
    /// Stamps the line with milliseconds since the entry started, clamped to 0..86,400,000 so it
    /// always fits Line's eight-digit limit.
    /// </summary>
    private static void Append(Entry r, string phase, string code)
    {
        string ending = " " + r.Intent + " " + phase + " " + code;
        // A repeat of the last line's action, phase and code is ignored, so repeated progress
        // reports do not fill the list.
        if (r.Steps.LastOrDefault()?.EndsWith(ending, StringComparison.Ordinal) ?? false) return;
        string text = ((long)Math.Max(0, Math.Min(86400000, (DateTimeOffset.UtcNow - r.Start).TotalMilliseconds))).ToString(CultureInfo.InvariantCulture) + " ms" + ending;
        if (!Line.IsMatch(text)) return;
        // At the 12-line cap the second line is removed, keeping the opening requested or retry
        // line plus the newest ones.
        if (r.Steps.Count >= 12) r.Steps.RemoveAt(1);
        r.Steps.Add(text);
    }

    /// <summary>
    /// Returns the new entry id, or null when the command is not tracked, the arguments are invalid
    /// or the store is unusable.
    /// </summary>
    internal string Begin(string connection, string expansion, string command, JObject args)
    {
        if (!Hashing.IsWellFormedSha256(connection) || expansion != "vanilla" && expansion != "tbc") return null;
        string clientKey = (string)args["id"];
        string intent;
        switch (command)
        {
            case "clientPackage": intent = (string)args["intent"] == "retry" ? "retry-availability" : "open-download"; break;
            case "downloadClient": intent = "install-client"; break;
            case "copySetup": intent = "copy-settings"; break;
            case "applyVisualSelection": intent = "apply-visuals"; break;
            case "contentOption":
                if ((string)args["kind"] != "graphics" && (string)args["kind"] != "restoreGraphics") return null;
                intent = ((bool?)args["install"]).GetValueOrDefault() ? "apply-visuals" : "remove-visuals";
                break;
            default: return null;
        }
        // Null fields join as empty strings; two requests share a target only when every selection
        // field agrees.
        string selected = string.Join("|", new[] { clientKey, (string)args["form"], (string)args["target"], (string)args["option"], args["targets"]?.ToString(Formatting.None), args["executable"]?.ToString(), args["patch"]?.ToString(), args["addons"]?.ToString(), args["savedPreferences"]?.ToString() });
        // Only requests for one client, an id or a form that parses as a GUID, look for an earlier
        // attempt to link.
        bool single = clientKey != null || Guid.TryParse((string)args["form"], out _);
        string target = Hashing.Sha256Bytes(Encoding.UTF8.GetBytes(selected));
        lock (gate)
        {
            if (!usable) return null;
            rows.RemoveAll(e => e.Start < DateTimeOffset.UtcNow.AddDays(-7));
            // A retry-availability request can continue an earlier open-download on the same
            // target.
            Entry previous = single ? rows.LastOrDefault(e => e.Connection == connection && e.Expansion == expansion && e.Target == target && (e.Intent == intent || intent == "retry-availability" && e.Intent == "open-download")) : null;
            // Links only to a previous attempt that ended failed, refused or interrupted;
            // otherwise a fresh chain starts.
            Entry entry = new Entry { Id = Guid.NewGuid().ToString("N"), Start = DateTimeOffset.UtcNow, Epoch = epoch, Connection = connection, Target = target, Intent = intent, Expansion = expansion, ClientKey = clientKey == null ? null : Hashing.Sha256Bytes(Encoding.UTF8.GetBytes(clientKey)), Parent = previous?.End == "failed" || previous?.End == "refused" || previous?.End == "interrupted" ? previous.Id : null };
            Append(entry, entry.Parent == null ? "requested" : "retry", "none");
            if (rows.Count >= 32) rows.RemoveAt(0);
            rows.Add(entry);
            Save();
            // Save may have failed and disabled the store, in which case no id is handed out.
            return usable ? entry.Id : null;
        }
    }

    /// <summary>
    /// Once a terminal step sets End to its phase, later steps for that entry are ignored.
    /// </summary>
    internal void Step(string id, string phase, string code = "none", bool terminal = false)
    {
        if (id == null) return;
        lock (gate)
        {
            Entry row = rows.LastOrDefault(r => r.Id == id);
            if (!usable || row == null || row.End != null) return;
            // A failure before any progress past the opening line is recorded as refused.
            if (row.Steps.Count == 1 && phase == "failed") phase = "refused";
            int before = row.Steps.Count;
            string last = row.Steps.LastOrDefault();
            Append(row, phase, code);
            if (terminal) row.End = phase;
            // At the cap one line is removed and one added, so the count stays the same and the
            // last line is compared too.
            if (before != row.Steps.Count || row.Steps.LastOrDefault() != last || terminal) Save();
        }
    }
    internal string SelectionEpoch
    {
        get { lock (gate) return usable ? epoch : null; }
    }
    internal object[] Choices(string connection, string expansion)
    {
        return NamedChoices(connection, expansion, null);
    }
    /// <summary>
    /// Labels are keyed by the same id hash Begin stores in ClientKey; for a repeated id the first
    /// client's name wins.
    /// </summary>
    internal object[] NamedChoices(string connection, string expansion, IEnumerable<HubClient> clients)
    {
        var labels = (clients ?? Enumerable.Empty<HubClient>()).Where(c => c.Id != null && c.Expansion == expansion).GroupBy(c => Hashing.Sha256Bytes(Encoding.UTF8.GetBytes(c.Id))).ToDictionary(g => g.Key, g => g.First().Name);
        // Newest first, running entries ahead of finished ones because OrderBy keeps the reversed
        // order within each group, capped at 16. Snapshot takes the same lock again, which the
        // lock statement allows on one thread.
        lock (gate)
        return rows.Where(e => Available(e, connection, expansion)).Reverse().OrderBy(e => e.End != null).Take(16).Select(e => {
            List<string> detail = Snapshot(connection, expansion, e.Id);
            return (object)new { id = e.Id, action = e.Intent, clientLabel = e.ClientKey != null && labels.TryGetValue(e.ClientKey, out string label) ? label : null, utc = e.Start.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss.fff' UTC'"), result = e.End ?? "In progress", steps = detail, receipt = PreviewReceipt(e, detail) };
        }).ToArray();
    }

    /// <summary>
    /// The entry must be in the current epoch, under seven days old, and match the connection and
    /// expansion.
    /// </summary>
    private bool Available(Entry e, string connection, string expansion)
    {
        return usable && e.Epoch == epoch && e.Start >= DateTimeOffset.UtcNow.AddDays(-7) && e.Connection == connection && e.Expansion == expansion;
    }

    private string PreviewReceipt(Entry e, List<string> steps)
    {
        using (var hmac = new System.Security.Cryptography.HMACSHA256(previewKey))
        {
            // Any change to the epoch, connection, expansion, id or a shown line, or their order,
            // gives a different receipt.
            string material = string.Join("\n", new[] { epoch, e.Connection, e.Expansion, e.Id }.Concat(steps));
            return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(material)));
        }
    }

    internal List<string> FromPreview(string connection, string expansion, string id, JToken preview, string receipt)
    {
        lock (gate)
        {
            Entry exact = rows.FirstOrDefault(e => e.Id == id && Available(e, connection, expansion));
            if (exact == null || !(preview is JArray lines) || lines.Count == 0 || lines.Count > 24 || lines.Any(line => line.Type != JTokenType.String)) return null;
            List<string> visible = lines.Values<string>().ToList();
            if (!Safe(visible)) return null;
            // With a receipt, the lines must match the one issued for them even if the entry has
            // changed since; without one, the entry must be finished and the lines must equal its
            // current snapshot exactly.
            return receipt != null ? receipt == PreviewReceipt(exact, visible) ? visible : null : exact.End != null && visible.SequenceEqual(Snapshot(connection, expansion, id)) ? visible : null;
        }
    }
    /// <summary>
    /// Returns the parent's lines followed by the entry's own, or null when the entry is not found
    /// for this connection and expansion.
    /// </summary>
    internal List<string> Snapshot(string connection, string expansion, string id)
    {
        lock (gate)
        {
            Entry active = rows.FirstOrDefault(r => usable && r.Start >= DateTimeOffset.UtcNow.AddDays(-7) && r.Id == id && r.Connection == connection && r.Expansion == expansion);
            if (active == null) return null;
            // A parent counts only in the current epoch, within seven days and on the same target;
            // otherwise only the entry's own lines are returned.
            Entry parent = rows.FirstOrDefault(r => r.Id == active.Parent && r.Start >= DateTimeOffset.UtcNow.AddDays(-7) && r.Epoch == epoch && r.Connection == connection && r.Target == active.Target && r.Expansion == expansion);
            return (parent?.Steps ?? new List<string>()).Concat(active.Steps).ToList();
        }
    }
}
}
