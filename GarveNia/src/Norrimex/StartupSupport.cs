/*
 * Keeps a small on-disk queue of startup failure reports and sends them to the hub website only
 * under the consent rules below. FreezeAt turns the current StartupTrail rows into a compact JSON
 * report. Queue validates the report through Checked and stores it in choices.json, with or
 * without a standing-consent epoch, and Flush later asks the server for a grant for each report
 * and submits it. Every load and save of choices.json goes through Change, which holds an
 * exclusive lock file for the whole load, validate, prune, work and save sequence. LibraryProof
 * ties standing consent to the current library.json or a fresh install, so if either the library
 * or the website changes, automatic sending stops.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GarveNia;
using Norrimex.Updater;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Norrimex
{
    internal sealed class StartupSupport
    {
        /// <summary>
        /// settings is the roaming settings folder and legacy the local launcher folder; root and
        /// stateFile are derived from the account data directory at construction.
        /// </summary>
        private readonly string settings, legacy, root, stateFile;
        /// <summary>
        /// Loaded once in the constructor; later checks reload the environment and compare
        /// WebsiteUri against this copy, refusing to act if the site has changed since.
        /// </summary>
        private readonly HubWebsiteEnvironment environment;
        /// <summary>
        /// Optional callback that decides from the raw library.json bytes whether standing consent
        /// still holds; when null, the stored LibraryHash must match instead.
        /// </summary>
        private readonly Func<byte[], bool> readPreference;
        /// <summary>
        /// Cap on stored pending reports, also used as the largest batch Flush sends.
        /// </summary>
        private const int MaxPending = 8;
        /// <summary>
        /// Installation id accepted by RecognizeNewQueue, letting LibraryProof treat a queue.json
        /// created in this run as a fresh install.
        /// </summary>
        private string createdQueue;
        /// <summary>
        /// Caps both the remembered refused report ids and the number of steps in one report.
        /// </summary>
        private const int MaxRefused = 32;

        /// <summary>
        /// Ids that are not canonical lowercase 32-hex strings are ignored and leave the previous
        /// value.
        /// </summary>
        internal void RecognizeNewQueue(string id)
        {
            if (Id(id)) createdQueue = id;
        }

        internal StartupSupport(string settings, string legacy, Func<byte[], bool> readPreference = null)
        {
            this.settings = settings;
            this.legacy = legacy;
            this.readPreference = readPreference;
            StartupTrail.Safe(Path.Combine(settings, "environment.json"));
            environment = HubWebsiteEnvironment.Load(settings);
            // Reports live under Reports/Startup in the account data directory; the lock file and
            // choices.json share that folder.
            root = Path.Combine(environment.GetAccountDataDirectory(settings), "Reports", "Startup");
            stateFile = Path.Combine(root, "choices.json");
        }
        internal static StartupSupport Open(Func<byte[], bool> verify = null)
        {
            // Roaming data holds the settings folder, while local data holds the legacy launcher
            // folder that LibraryProof probes for a library.json.
            string roamingAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return new StartupSupport(Path.Combine(roamingAppData, "Norrimex", "Launcher", "settings"), Path.Combine(localAppData, "Norrimex", "Launcher"), verify);
        }
        /// <summary>
        /// Accepts only the canonical lowercase "N" form: an uppercase or hyphenated GUID parses
        /// but fails the round-trip comparison.
        /// </summary>
        private static bool Id(string s)
        {
            return Guid.TryParseExact(s, "N", out Guid guid) && guid.ToString("N") == s;
        }
        /// <summary>
        /// Throws FormatException unless "utc" is exactly yyyy-MM-ddTHH:mm:ssZ, so Checked also
        /// relies on it to validate that field.
        /// </summary>
        private static DateTimeOffset Stamp(JObject j)
        {
            return DateTimeOffset.ParseExact((string)j["utc"], "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
        }
        /// <summary>
        /// A failure stage must be a known StartupTrail stage whose name ends in "-failed".
        /// </summary>
        private static bool Failure(string stage)
        {
            return StartupTrail.Stages.Contains(stage) && stage.EndsWith("-failed", StringComparison.Ordinal);
        }
        internal static string Freeze(string stage)
        {
            return FreezeAt(stage, null);
        }
        /// <summary>
        /// Returns null when stage is not a failure stage, or when step is given but is not a known
        /// stage. The final rows reuse the time of the last row: with rows "120 a" and "340 b" and
        /// a step s, the list ends "340 s", then "340 stage". A trailing row already naming the
        /// stage is removed first, so the step comes before it. Only the newest 32 rows are kept.
        /// </summary>
        internal static string FreezeAt(string stage, string step)
        {
            if (!Failure(stage)) return null;
            List<string> steps = StartupTrail.Rows().ToList();
            if (step != null && !StartupTrail.Stages.Contains(step)) return null;
            string millis = steps.Count == 0 ? "0" : steps.Last().Split(' ')[0];
            if (step != null)
            {
                if (steps.LastOrDefault()?.EndsWith(" " + stage, StringComparison.Ordinal) == true) steps.RemoveAt(steps.Count - 1);
                if (steps.LastOrDefault()?.EndsWith(" " + step, StringComparison.Ordinal) != true) steps.Add(millis + " " + step);
            }
            if (steps.LastOrDefault()?.EndsWith(" " + stage, StringComparison.Ordinal) != true) steps.Add(millis + " " + stage);
            // Keeps the newest MaxRefused rows so the result still passes the step limit in
            // Checked.
            if (steps.Count > MaxRefused) steps.RemoveRange(0, steps.Count - MaxRefused);
            Version v = Environment.OSVersion.Version;
            JObject result = new JObject
            {
                ["id"] = Guid.NewGuid().ToString("N"),
                ["utc"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                ["version"] = typeof(StartupSupport).Assembly.GetName().Version.ToString(),
                ["os"] = "Windows " + v.Major + "." + v.Minor + "." + v.Build,
                ["steps"] = new JArray(steps)
            };
            return result.ToString(Formatting.None);
        }
        /// <summary>
        /// Validates a report exactly as FreezeAt produces it. It rejects anything over 3072 UTF-8
        /// bytes, nested deeper than 6, containing duplicate keys or trailing content, or not
        /// having exactly five properties. Each step must be "millis stage" with non-decreasing
        /// millis of at most 86400000, and the last step must be a failure stage. Invalid input
        /// throws rather than returning null.
        /// </summary>
        private static JObject Checked(string raw)
        {
            if (string.IsNullOrEmpty(raw) || Encoding.UTF8.GetByteCount(raw) > 3072) throw new InvalidDataException();
            using (JsonTextReader reader = new JsonTextReader(new StringReader(raw)) { DateParseHandling = DateParseHandling.None, MaxDepth = 6 })
            {
                JObject result = JObject.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
                // After the object has loaded, any further token means trailing content, which is
                // rejected.
                if (reader.Read()) throw new InvalidDataException();
                if (result.Count != 5 || !Id((string)result["id"]) || !Regex.IsMatch((string)result["version"] ?? "", "\\A\\d{1,4}(?:\\.\\d{1,5}){3}\\z")
                    || !Regex.IsMatch((string)result["os"] ?? "", "\\AWindows \\d{1,2}\\.\\d{1,2}\\.\\d{1,6}\\z")
                    || !(result["steps"] is JArray steps) || steps.Count == 0 || steps.Count > MaxRefused) throw new InvalidDataException();
                // Called only for its validation side effect on the utc field.
                Stamp(result);
                long last = -1;
                foreach (JToken value in steps)
                {
                    string[] pair = ((string)value ?? "").Split(' ');
                    if (pair.Length != 2 || !long.TryParse(pair[0], NumberStyles.None, CultureInfo.InvariantCulture, out long millis)
                        || millis < last || millis > 86400000 || !StartupTrail.Stages.Contains(pair[1])) throw new InvalidDataException();
                    last = millis;
                }
                if (!Failure(((string)steps.Last).Split(' ')[1])) throw new InvalidDataException();
                return result;
            }
        }
        /// <summary>
        /// Returns null for a missing file or directory but throws when the file is longer than
        /// max, so callers can tell absence from oversize.
        /// </summary>
        private static byte[] Read(string path, int max)
        {
            StartupTrail.Safe(path);
            try { using (FileStream source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) { if (source.Length > max) throw new InvalidDataException(); using (BinaryReader reader = new BinaryReader(source)) return reader.ReadBytes((int)source.Length); } }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
        }
        /// <summary>
        /// The lock file is opened with FileShare.None, so a second process or caller trying to
        /// open it gets an IOException instead of waiting. State that fails validation throws.
        /// Refused ids are reduced to unique valid ids, keeping the newest 32, and items older than
        /// seven days are dropped. With save false, changes made by work are kept only if pruning
        /// also removed something.
        /// </summary>
        private T Change<T>(Func<State, T> work, bool save = true)
        {
            StartupTrail.Safe(root);
            Directory.CreateDirectory(root);
            string lock_ = Path.Combine(root, "lock");
            StartupTrail.Safe(lock_);
            using (new FileStream(lock_, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                byte[] raw = Read(stateFile, 49152);
                State s = raw == null ? new State() : JsonConvert.DeserializeObject<State>(Encoding.UTF8.GetString(raw), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None, MaxDepth = 8 });
                if (s == null || s.Schema != 1 || s.Items == null || s.Items.Count > MaxPending || (s.Epoch != null && !Id(s.Epoch))) throw new InvalidDataException();
                foreach (Pending item in s.Items) { if (item == null || (item.Epoch != null && !Id(item.Epoch))) throw new InvalidDataException(); Checked(item.Payload); }
                s.Refused = (s.Refused ?? new List<string>()).Where(Id).Distinct().ToList();
                if (s.Refused.Count > MaxRefused) s.Refused.RemoveRange(0, s.Refused.Count - MaxRefused);
                // Pruning forces a save even for read-only callers, so expired reports never
                // linger on disk.
                int pruned = s.Items.RemoveAll(x => Stamp(Checked(x.Payload)) < DateTimeOffset.UtcNow.AddDays(-7));
                T value = work(s);
                if (save || pruned > 0) { StartupTrail.Safe(stateFile); AtomicFile.Write(stateFile, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(s))); }
                return value;
            }
        }
        /// <summary>
        /// Returns the proof that standing consent depends on, or null when consent must not apply.
        /// With library.json present, the proof is its hash. Without it, any legacy, backup or
        /// profile file blocks consent. A missing queue.json yields "fresh" only when no other
        /// proof was stored. Otherwise the proof is "fresh-" plus the queue's Installation id,
        /// accepted only when this run created it or it was already stored.
        /// </summary>
        private string LibraryProof(State s)
        {
            if (!HubWebsiteEnvironment.Load(settings).WebsiteUri.Equals(environment.WebsiteUri)) return null;
            byte[] library = Read(Path.Combine(settings, "library.json"), 4 << 20);
            if (library == null)
            {
                foreach (string path in new[] { Path.Combine(legacy, "library.json"), Path.Combine(settings, "library.json.bak"), Path.Combine(settings, "library.json.lock"), Path.Combine(settings, "launch-profiles.json"), Path.Combine(settings, "tbc-launch-profiles.json"), Path.Combine(settings, "launch-profiles.json.bak"), Path.Combine(settings, "tbc-launch-profiles.json.bak") })
                    { StartupTrail.Safe(path); if (File.Exists(path)) return null; }
                byte[] queue = Read(Path.Combine(environment.GetAccountDataDirectory(settings), "Reports", "queue.json"), 1 << 20);
                if (queue == null) return s.LibraryHash == null || s.LibraryHash == "fresh" ? "fresh" : null;
                string installation = (string)JObject.Parse(Encoding.UTF8.GetString(queue))["Installation"];
                if (!Id(installation)) return null;
                string fresh = "fresh-" + installation;
                return installation == createdQueue || s.LibraryHash == fresh ? fresh : null;
            }
            string hash = Hashing.Sha256Bytes(library);
            if (readPreference == null) return s.LibraryHash == hash ? hash : null;
            return readPreference(library) ? hash : null;
        }
        /// <summary>
        /// Read-only check; any exception, including a held lock or corrupt state, reports false.
        /// </summary>
        internal bool CanEnable
        {
            get {
                try { return Change(s => LibraryProof(s) != null, false); }
                catch { return false; }
            }
        }
        internal bool Enabled
        {
            get {
                // Standing consent is active only while an epoch exists and the library proof
                // still holds.
                try { return Change(s => s.Epoch != null && LibraryProof(s) != null, false); }
                catch { return false; }
            }
        }
        internal string LastReference
        {
            get {
                try { return Change(s => s.Reference, false); }
                catch { return null; }
            }
        }
        internal bool WasRefused(string id)
        {
            try { return Change(s => s.Refused.Contains(id), false); }
            catch { return false; }
        }
        /// <summary>
        /// Skips all work when there is no callback and no state file, so a first run creates
        /// nothing on disk. When the proof fails, the epoch and every epoch-tagged report are
        /// dropped, but one-time approved reports stay.
        /// </summary>
        internal void Recheck()
        {
            if (readPreference == null && Read(stateFile, 49152) == null) return;
            Change(s => { string hash = LibraryProof(s); if (hash == null) { s.Epoch = null; s.Items.RemoveAll(i => i.Epoch != null); } s.LibraryHash = hash; return true; });
        }
        /// <summary>
        /// Does not go through Change, so even corrupt or over-limit state is replaced. Only up to
        /// 32 distinct valid refused ids survive, keeping the newest, and any read or parse error
        /// just yields an empty list.
        /// </summary>
        internal void Withdraw()
        {
            StartupTrail.Safe(root);
            Directory.CreateDirectory(root);
            string lock_ = Path.Combine(root, "lock");
            StartupTrail.Safe(lock_);
            using (new FileStream(lock_, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                State erased = new State();
                try { byte[] raw = Read(stateFile, 49152); State old = raw == null ? null : JsonConvert.DeserializeObject<State>(Encoding.UTF8.GetString(raw)); if (old?.Refused != null) erased.Refused = old.Refused.Where(Id).Distinct().Reverse().Take(MaxRefused).Reverse().ToList(); } catch { }
                StartupTrail.Safe(stateFile);
                AtomicFile.Write(stateFile, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(erased)));
            }
        }
        /// <summary>
        /// Throws for an invalid payload before taking the lock. explicitApproval with future false
        /// is a one-time send that also ends standing consent. explicitApproval with future true
        /// grants standing consent and stores the proof. Without explicitApproval, an existing
        /// epoch and a valid proof are both required. A known id with a different payload is
        /// refused.
        /// </summary>
        internal bool Queue(string raw, bool explicitApproval, bool future)
        {
            JObject item = Checked(raw);
            return Change(s =>
            {
                if (!HubWebsiteEnvironment.Load(settings).WebsiteUri.Equals(environment.WebsiteUri)) return false;
                if (s.Refused.Contains((string)item["id"])) return false;
                string proof = null;
                if ((future || !explicitApproval) && (proof = LibraryProof(s)) == null) return false;
                if (!explicitApproval && s.Epoch == null) return false;
                Pending existing = s.Items.FirstOrDefault(x => (string)Checked(x.Payload)["id"] == (string)item["id"]);
                if (existing != null && existing.Payload != raw) return false;
                if (future && existing == null && s.Items.Count >= MaxPending) return false;
                // Dropping epoch-tagged items can remove existing itself, which the Contains check
                // below detects so it is re-added.
                if (explicitApproval && !future && s.Epoch != null) { s.Epoch = null; s.Items.RemoveAll(i => i.Epoch != null); }
                if (future && explicitApproval) { if (s.Epoch == null) s.Epoch = Guid.NewGuid().ToString("N"); s.LibraryHash = proof; }
                if (existing != null && s.Items.Contains(existing)) { if (explicitApproval) existing.Epoch = future ? s.Epoch : null; return true; }
                if (s.Items.Count >= MaxPending) return false;
                // A null epoch marks a one-time approved report, which Eligible allows regardless
                // of library proof.
                s.Items.Add(new Pending { Payload = raw, Epoch = future || !explicitApproval ? s.Epoch : null });
                return true;
            });
        }
        /// <summary>
        /// Conflict and 422 mean the server rejects this report for good and become
        /// IncidentRefused. Other error statuses throw from EnsureSuccessStatusCode. Reading into
        /// 2049 bytes detects bodies over 2048 bytes, which are rejected, and the body must carry a
        /// boolean ok set to true.
        /// </summary>
        private async Task<JObject> Post(HttpClient http, JObject body, CancellationToken cancel)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, new Uri(environment.WebsiteUri, "api/launcher-startup/")))
            {
                request.Content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
                using (HttpResponseMessage response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false))
                {
                    if (response.StatusCode == HttpStatusCode.Conflict || (int)response.StatusCode == 422) throw new IncidentRefused();
                    response.EnsureSuccessStatusCode();
                    using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    {
                        byte[] raw = new byte[2049]; int count = 0, read;
                        while (count < raw.Length && (read = await source.ReadAsync(raw, count, raw.Length - count, cancel).ConfigureAwait(false)) != 0) count += read;
                        if (count == raw.Length) throw new InvalidDataException();
                        JObject result = JObject.Parse(Encoding.UTF8.GetString(raw, 0, count));
                        if (result["ok"]?.Type != JTokenType.Boolean || !(bool)result["ok"]) throw new InvalidDataException();
                        return result;
                    }
                }
            }
        }
        /// <summary>
        /// One-time items need only the same website; epoch items also need the current epoch and a
        /// valid library proof.
        /// </summary>
        private bool Eligible(State s, Pending item)
        {
            return HubWebsiteEnvironment.Load(settings).WebsiteUri.Equals(environment.WebsiteUri) && (item.Epoch == null || (item.Epoch == s.Epoch && LibraryProof(s) != null));
        }
        /// <summary>
        /// Each HTTP request is limited to 6 seconds and the whole flush to 12, linked to the
        /// caller's token. The result is the reference of the last report the server accepted, or
        /// null. A failure other than a refusal ends the whole flush with null, even after earlier
        /// successes.
        /// </summary>
        internal async Task<string> Flush(CancellationToken cancel, string wanted = null)
        {
            try {
            if (Read(stateFile, 49152) == null) return null;
            // Redirects, cookies and default credentials are disabled; the system proxy is skipped
            // only in development environments.
            using (HttpClientHandler handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseDefaultCredentials = false, UseProxy = !environment.IsDevelopment })
            using (HttpClient http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(6) })
            {
                using (CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel))
                {
                deadline.CancelAfter(TimeSpan.FromSeconds(12));
                CancellationToken token = deadline.Token;
                // The eligible payloads are read under the lock but sent outside it; wanted
                // narrows the batch to a single report id.
                List<string> batch = Change(s => s.Items.Where(i => Eligible(s, i) && (wanted == null || (string)Checked(i.Payload)["id"] == wanted)).Select(i => i.Payload).Take(MaxPending).ToList(), false);
                if (batch.Count == 0) return null;
                await environment.VerifyDevelopmentWebsiteAsync(token).ConfigureAwait(false);
                string last = null;
                foreach (string raw in batch)
                {
                    try
                    {
                        string id = (string)Checked(raw)["id"];
                        // The grant is requested for the SHA-256 digest of the exact payload bytes
                        // that are submitted next.
                        JObject grant = await Post(http, new JObject { ["action"] = "grant", ["digest"] = Hashing.Sha256Bytes(Encoding.UTF8.GetBytes(raw)) }, token).ConfigureAwait(false);
                        string key = (string)grant["grant"];
                        // A grant must be a 10-digit number not starting with zero, a dot and 64
                        // lowercase hex digits; otherwise nothing more is sent.
                        if (!Regex.IsMatch(key ?? "", "\\A[1-9][0-9]{9}\\.[a-f0-9]{64}\\z")) return last;
                        // Eligibility is checked again under the lock, so a report withdrawn or no
                        // longer eligible after the grant is skipped. The submit request starts
                        // inside the lock and is awaited after it is released.
                        Task<JObject> upload = Change(s => s.Items.Any(i => i.Payload == raw && Eligible(s, i)) ? Post(http, new JObject { ["action"] = "submit", ["grant"] = key, ["payload"] = raw }, token) : null, false);
                        if (upload == null) continue;
                        JObject result = await upload.ConfigureAwait(false);
                        // The server must echo the id, status "received" and the first eight id
                        // characters, e.g. an id beginning 0123abcd needs reference 0123abcd.
                        if ((string)result["report_id"] != id || (string)result["status"] != "received" || (string)result["reference"] != id.Substring(0, 8)) throw new InvalidDataException();
                        // Yields null if another caller already removed the item; otherwise it
                        // stores and returns the short reference.
                        last = Change(s => { return s.Items.RemoveAll(i => i.Payload == raw) == 0 ? null : s.Reference = id.Substring(0, 8); });
                    }
                    catch (IncidentRefused) { string refused = (string)Checked(raw)["id"]; Change(s => { s.Items.RemoveAll(i => i.Payload == raw); if (!s.Refused.Contains(refused)) s.Refused.Add(refused); if (s.Refused.Count > MaxRefused) s.Refused.RemoveAt(0); return true; }); }
                }
                return last;
                }
            }
            } catch { return null; }
        }
        /// <summary>
        /// Schema must stay 1 or Change rejects the file. Epoch names the current standing consent,
        /// and LibraryHash holds the proof it was granted under.
        /// </summary>
        private sealed class State { public string Epoch, LibraryHash, Reference; public int Schema = 1; public List<Pending> Items = new List<Pending>(); public List<string> Refused = new List<string>(); }
        /// <summary>
        /// Payload is the raw report text, compared by exact string equality; a null Epoch means
        /// one-time approval.
        /// </summary>
        private sealed class Pending { public string Payload, Epoch; }
        /// <summary>
        /// Marks a server refusal so Flush drops the report and remembers its id instead of
        /// aborting.
        /// </summary>
        private sealed class IncidentRefused : Exception {}
    }
}
