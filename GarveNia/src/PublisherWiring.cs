/*
 * Tracks the progress of a publisher job and fetches the status of game realms.
 * HubPublisherProgress filters incoming progress objects for one job, keeps a bounded log of step
 * changes, and Snapshot adds ages, a transfer rate and an ETA to the latest item.
 * HubRealmStatusService tries a JSON endpoint first and falls back to scraping an HTML page; after
 * a timeout or a listed read error it returns an all-unknown snapshot. ParseApi rejects a whole
 * document on any irregular entry, while ParseWebsite keeps whatever chips it can read. Every
 * snapshot starts from the same three realm ids set to unknown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GarveNia
{
    // Tells progress polls and newer signals apart. Monotonic `sequence` is authoritative.
    internal sealed class HubPublisherProgress
    {
        /// <summary>
        /// Accepts a UTC 'Z' suffix or an explicit offset; the FFFFFFF part allows zero to seven
        /// fractional digits.
        /// </summary>
        private static readonly string[] ServerTimeFormats =
        {
            "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'",
            "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFzzz"
        };
        private readonly string job;
        /// <summary>
        /// Last accepted sequence per source. Once 256 sources are known, items from new sources
        /// are refused, but known ones are still checked normally.
        /// </summary>
        private readonly Dictionary<string, long> sequences = new Dictionary<string, long>();
        /// <summary>
        /// Entries are added only when the step changes, and the oldest is dropped beyond 60.
        /// </summary>
        private readonly Newtonsoft.Json.Linq.JArray activity = new Newtonsoft.Json.Linq.JArray();
        private string step;
        /// <summary>
        /// initialBytes is the completed count when the current stage began, and previousBytes is
        /// the last count seen. Together they give the rate in Snapshot.
        /// </summary>
        private long initialBytes, previousBytes;
        /// <summary>
        /// movement is the last time the completed count grew, used for movementAgeSeconds and to
        /// gate the rate.
        /// </summary>
        private DateTime stepStarted, movement, received;
        private DateTime? serverEventUtc;

        public Newtonsoft.Json.Linq.JObject Current { get; private set; } = new Newtonsoft.Json.Linq.JObject();

        public HubPublisherProgress(string job) { this.job = job; }

        /// <summary>
        /// For schema 2, an item must name this job, carry a sequence higher than the last one from
        /// its source, and have a utc within 24 hours of now. A rejected item returns false and
        /// changes no state. Items with any other schema skip these checks.
        /// </summary>
        public bool Accept(Newtonsoft.Json.Linq.JObject item, DateTime now)
        {
            if (item == null) return false;
            if ((int)item["schema"] == 2)
            {
                if ((string)item["jobId"] != this.job) return false;
                string source = (string)item["source"];
                long number = (long)item["sequence"];
                long prior;
                if (sequences.TryGetValue(source, out prior) && number <= prior) return false;
                if (sequences.Count >= 256 && !sequences.ContainsKey(source)) return false;
                DateTime remoteUtc;
                if (!DateTime.TryParse((string)item["utc"], System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.RoundtripKind, out remoteUtc)
                    || Math.Abs((now - remoteUtc.ToUniversalTime()).TotalHours) > 24) return false;
                // Recorded only after the time check passes, so a rejected item cannot advance its
                // source's sequence.
                sequences[source] = number;
                if ((string)item["origin"] == "server")
                {
                    DateTimeOffset parsed;
                    // A future or unparsable server time sets serverEventUtc to null, which hides
                    // serverAgeSeconds in Snapshot.
                    serverEventUtc = DateTimeOffset.TryParseExact((string)item["utc"], ServerTimeFormats,
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AssumeUniversal
                            | System.Globalization.DateTimeStyles.AdjustToUniversal, out parsed)
                        && parsed.UtcDateTime <= now ? parsed.UtcDateTime : (DateTime?)null;
                }
            }
            // Any change in source, step, phase or file starts a new stage. So does a drop in
            // completed on the same key: for example, 500 then 200 resets initialBytes to 200 and
            // restarts the stage clock.
            string next = (string)item["source"] + ":" + (string)item["step"] + ":"
                + (string)item["phase"] + ":" + (string)item["file"];
            long completed = (long)item["completed"];
            if (step != next || completed < previousBytes)
            {
                step = next; stepStarted = movement = now; initialBytes = completed;
                activity.Add(new Newtonsoft.Json.Linq.JObject {
                    ["message"] = item["message"],
                    ["file"] = item["file"],
                    ["utc"] = now.ToString("o") });
                while (activity.Count > 60) activity.RemoveAt(0);
            }
            else if (completed > previousBytes) movement = now;
            previousBytes = completed; received = now;
            // Stored as a deep copy, so later edits to the caller's object do not reach Current.
            Current = (Newtonsoft.Json.Linq.JObject)item.DeepClone();
            return true;
        }

        /// <summary>
        /// Returns an empty object until an item has been accepted. Ages are clamped at zero in
        /// case now is earlier than the stored times.
        /// </summary>
        public Newtonsoft.Json.Linq.JObject Snapshot(DateTime now)
        {
            if (Current.Count == 0) return new Newtonsoft.Json.Linq.JObject();
            Newtonsoft.Json.Linq.JObject copy = (Newtonsoft.Json.Linq.JObject)Current.DeepClone();
            copy["activity"] = activity.DeepClone();
            copy["signalAgeSeconds"] = Math.Max(0L, (long)(now - received).TotalSeconds);
            if (serverEventUtc.HasValue && now >= serverEventUtc.Value)
                copy["serverAgeSeconds"] = (long)(now - serverEventUtc.Value).TotalSeconds;
            copy["movementAgeSeconds"] = Math.Max(0L, (long)(now - movement).TotalSeconds);
            double elapsed = (now - stepStarted).TotalSeconds;
            copy["stageElapsedSeconds"] = Math.Max(0L, (long)elapsed);
            // A rate is given only for byte units, after 3 seconds in the stage, with movement in
            // the last 10 seconds and bytes gained. For example, initialBytes 1,000, previousBytes
            // 31,000 and elapsed 10 s give 3,000 B/s; with total 61,000 the ETA is ceil(30,000 /
            // 3,000) = 10 s.
            if ((string)copy["unit"] == "bytes" && elapsed >= 3.0
                && (now - movement).TotalSeconds < 10.0 && previousBytes > initialBytes)
            {
                double rate = (previousBytes - initialBytes) / elapsed;
                copy["bytesPerSecond"] = rate;
                // A missing total compares as false, so no ETA is added.
                if ((long?)copy["total"] > previousBytes)
                    copy["etaSeconds"] = (long)Math.Ceiling(((long)copy["total"] - previousBytes) / rate);
            }
            return copy;
        }
    }

    public sealed class HubRealmStatusService : IDisposable
    {
        public static readonly Uri Endpoint = new Uri("https://realm-status.example/api/?board=realms");
        public static readonly Uri Website = new Uri("https://realm-status.example/");
        private const int BodyLimit = 1024 * 1024;
        private readonly System.Net.Http.HttpClient client;
        private readonly Func<DateTimeOffset> now;
        private readonly TimeSpan timeout;

        /// <summary>
        /// The 8-second timeout is enforced by FetchAsync's linked token, not by
        /// HttpClient.Timeout, which CreateClient sets to infinite.
        /// </summary>
        public HubRealmStatusService() : this(CreateClient(), () => DateTimeOffset.UtcNow, TimeSpan.FromSeconds(8)) { }

        internal HubRealmStatusService(System.Net.Http.HttpClient client,
                                       Func<DateTimeOffset> now,
                                       TimeSpan timeout)
        {
            this.client = client ?? throw new ArgumentNullException("client");
            this.now = now ?? throw new ArgumentNullException("now");
            this.timeout = timeout;
        }

        /// <summary>
        /// One deadline covers both requests. A missing or rejected API result falls through to the
        /// HTML page. A timeout or a listed read or parse error yields Unknown, but cancellation by
        /// the caller is rethrown.
        /// </summary>
        public async Task<HubRealmStatusSnapshot> FetchAsync(CancellationToken cancel)
        {
            cancel.ThrowIfCancellationRequested();
            using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel))
            {
                deadline.CancelAfter(timeout);
                try
                {
                    string json = await ReadAsync(Endpoint, deadline.Token).ConfigureAwait(false);
                    if (json != null)
                    {
                        HubRealmStatusSnapshot parsed = ParseApi(json, now());
                        if (parsed != null) return parsed;
                    }
                    string html = await ReadAsync(Website, deadline.Token).ConfigureAwait(false);
                    if (html != null) return ParseWebsite(html, now());
                }
                catch (OperationCanceledException) { cancel.ThrowIfCancellationRequested(); }
                catch (System.Net.Http.HttpRequestException) { }
                catch (IOException) { }
                catch (System.Text.DecoderFallbackException) { }
                catch (System.Text.RegularExpressions.RegexMatchTimeoutException) { }
                catch (ObjectDisposedException) when (deadline.IsCancellationRequested) { }
                cancel.ThrowIfCancellationRequested();
                return HubRealmStatusSnapshot.Unknown(now());
            }
        }

        /// <summary>
        /// Returns null for a non-success status, missing content, or a declared or streamed body
        /// over 1,048,576 bytes. The decoder is strict UTF-8, so invalid bytes throw
        /// DecoderFallbackException rather than becoming replacement characters.
        /// </summary>
        private async Task<string> ReadAsync(Uri uri, CancellationToken cancel)
        {
            using (var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, uri))
            using (var response = await client.SendAsync(request,
                System.Net.Http.HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode || response.Content == null
                    || (response.Content.Headers.ContentLength > BodyLimit)) return null;
                // Disposing the response when the token fires aborts a stream read that would
                // otherwise ignore cancellation.
                using (cancel.Register(response.Dispose))
                using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var output = new MemoryStream())
                {
                    var buffer = new byte[8192];
                    int read;
                    while ((read = await input.ReadAsync(buffer, 0, buffer.Length, cancel).ConfigureAwait(false)) > 0)
                    {
                        // The limit is checked before writing, so a body without a Content-Length
                        // header still cannot grow past the limit. For example, 1,046,000 stored
                        // bytes plus an 8,192-byte read returns null.
                        if (output.Length + read > BodyLimit) return null;
                        output.Write(buffer, 0, read);
                    }
                    cancel.ThrowIfCancellationRequested();
                    return new System.Text.UTF8Encoding(false, true).GetString(output.ToArray());
                }
            }
        }

        /// <summary>
        /// Null means the text is not usable and makes FetchAsync fall back to the HTML page; a
        /// returned snapshot has passed every check.
        /// </summary>
        internal static HubRealmStatusSnapshot ParseApi(string text, DateTimeOffset checkedAt)
        {
            if (text == null || text.Length > BodyLimit) return null;
            Newtonsoft.Json.Linq.JObject root;
            try
            {
                using (var stream = new System.IO.StringReader(text))
                using (var reader = new Newtonsoft.Json.JsonTextReader(stream)
                    { MaxDepth = 12, DateParseHandling = Newtonsoft.Json.DateParseHandling.None })
                {
                    root = Newtonsoft.Json.Linq.JObject.Load(reader,
                        new Newtonsoft.Json.Linq.JsonLoadSettings {
                            DuplicatePropertyNameHandling = Newtonsoft.Json.Linq.DuplicatePropertyNameHandling.Error });
                    // Any token after the root object rejects the text.
                    if (reader.Read()) return null;
                }
                // generated_at must be integer Unix seconds inside the Fresh window, whichever of
                // the two shapes follows.
                if (!Fresh(Integer(root["generated_at"], 0, long.MaxValue), checkedAt)) return null;
                if (root["version"] == null && String(root["board"]) == "realms")
                    return ParseRealmBoxes(root["data"] as Newtonsoft.Json.Linq.JArray, checkedAt);
                var realms = root["realms"] as Newtonsoft.Json.Linq.JArray;
                // The range 1..1 makes version 1 the only value accepted.
                long? version = Integer(root["version"], 1, 1);
                if (version != 1L || realms == null || realms.Count > 3) return null;
                var result = HubRealmStatusSnapshot.Unknown(checkedAt);
                var seen = new HashSet<string>(StringComparer.Ordinal);
                foreach (Newtonsoft.Json.Linq.JObject realm in realms.OfType<Newtonsoft.Json.Linq.JObject>())
                {
                    string id = String(realm["id"]); string status = String(realm["status"]);
                    // Ids must be among the three preset keys and appear at most once, and status
                    // must be one of three exact words; any violation rejects the whole document.
                    if (id == null || !result.Realms.ContainsKey(id) || !seen.Add(id)
                        || (status != "online" && status != "offline" && status != "unknown"))
                        return null;
                    long? players = Integer(realm["players"], 0, 1000000);
                    // players may be absent or a JSON null, but if present it must be an integer
                    // from 0 to 1,000,000.
                    if (realm["players"] != null && realm["players"].Type != Newtonsoft.Json.Linq.JTokenType.Null
                        && players == null) return null;
                    result.Realms[id] = new HubRealmStatus(id, status,
                        status == "offline" ? (int?)null : players.HasValue ? (int?)players.Value : null,
                        "website-api");
                }
                // OfType skips non-object entries, but they still count in realms.Count. So [ {…},
                // 5 ] gives seen 1 against Count 2, and the result is null.
                return seen.Count == realms.Count ? result : null;
            }
            catch (Newtonsoft.Json.JsonException) { return null; }
        }

        private static HubRealmStatusSnapshot ParseRealmBoxes(Newtonsoft.Json.Linq.JArray realms,
                                                              DateTimeOffset checkedAt)
        {
            if (realms == null || realms.Count > 3) return null;
            var result = HubRealmStatusSnapshot.Unknown(checkedAt);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (Newtonsoft.Json.Linq.JObject realm in
                     realms.OfType<Newtonsoft.Json.Linq.JObject>())
            {
                string id = String(realm["id"]), state = String(realm["state"]), dot = String(realm["dot"]);
                // state must be a string of at most 100 characters, live a JSON boolean, and dot
                // one of four exact words.
                if (id == null || !result.Realms.ContainsKey(id) || !seen.Add(id) || state == null
                    || state.Length > 100 || realm["live"]?.Type
                        != Newtonsoft.Json.Linq.JTokenType.Boolean
                    || (dot != "on" && dot != "off" && dot != "unknown" && dot != "plan")) return null;
                long? count = Integer(realm["count"], 0, 1000000);
                if (realm["count"] != null && realm["count"].Type
                    != Newtonsoft.Json.Linq.JTokenType.Null && count == null) return null;
                long? age = Integer(realm["at"], 0, long.MaxValue);
                // Unlike count, an explicit JSON null for at is rejected, because the token exists
                // but Integer returns null.
                if (realm["at"] != null && age == null) return null;
                // Entries that are not live stay unknown. A live entry with a positive but stale
                // at is skipped and stays unknown; an absent or zero at skips the freshness test.
                if ((bool)realm["live"]) { if (age > 0 && !Fresh(age, checkedAt)) continue;
                    if (dot == "off" && state == "Realm offline") result.Realms[id] = new HubRealmStatus(id,
                        "offline", null, "website-api");
                    else if (dot == "on")
                    {
                        // For an "on" dot, state must be exactly "Realm online" or "N player(s)
                        // online". If both count and the parsed number are present they must
                        // agree: count 42 with "41 players online" rejects the whole document.
                        // "plan" and "unknown" dots leave the realm unknown.
                        int? text = ParseCount(Matches(state,
                            "\\A(?<count>[0-9]{1,7}) players? online\\z"));
                        if (state == "Realm online" || text != null)
                        {
                            if (count != null && text != null && count != text) return null;
                            result.Realms[id] = new HubRealmStatus(id, "online",
                                (count ?? text).HasValue ? (int?)(count ?? text).Value : null,
                                "website-api");
                        }
                    }
                }
            }
            return seen.Count == realms.Count ? result : null;
        }

        /// <summary>
        /// Accepts timestamps up to 300 s ahead of checkedAt or 600 s behind it. For example, with
        /// checkedAt at 1,000,000 s, a timestamp of 999,500 (age 500) is fresh, and 999,300 (age
        /// 700) is not.
        /// </summary>
        private static bool Fresh(long? timestamp, DateTimeOffset checkedAt)
        {
            if (timestamp == null) return false;
            long age = checkedAt.ToUnixTimeSeconds() - timestamp.Value;
            return age >= -300 && age <= 600;
        }

        /// <summary>
        /// Never returns null; any realm whose chip is missing or unreadable stays unknown.
        /// </summary>
        internal static HubRealmStatusSnapshot ParseWebsite(string html, DateTimeOffset checkedAt)
        {
            var result = HubRealmStatusSnapshot.Unknown(checkedAt);
            if (html == null || html.Length > BodyLimit) return result;
            var openings = Matches(html, "<(?:span|a)\\s+class=[\"']mb-realm(?<quiet> mb-realm-quiet)?[\"']"
                + "(?:\\s+[^>]{0,1024})?\\s*>");
            for (int index = 0; index < openings.Count; index++)
            {
                var chip = openings[index];
                if (chip.Groups["quiet"].Success) continue;
                // A chip's body runs to the next chip's opening tag, capped at 4,096 characters,
                // so fields cannot be read from a neighbouring chip.
                int end = index + 1 < openings.Count ? openings[index + 1].Index : html.Length;
                string body = html.Substring(chip.Index, Math.Min(end - chip.Index, 4096));
                string name = ChipText(body, "name");
                // Only three exact display names map to ids; any other chip is ignored.
                string id = name == "Vanilla" ? "vanilla" : name == "The Burning Crusade" ? "tbc"
                    : name == "Wrath of the Lich King" ? "wrath" : null;
                if (id == null) continue;
                string state = ChipText(body, "state");
                // An exact online state may carry an optional "N in game" note for the count. Any
                // other state needs "N player(s) online" and exactly one "on" dot span to count as
                // online.
                if (state == "Realm offline") result.Realms[id] = new HubRealmStatus(
                    id, "offline", null, "website-header");
                else if (state == "Realm online")
                {
                    var count = Matches(ChipText(body, "note") ?? "", "\\A(?<count>[0-9]{1,7}) in game\\z");
                    result.Realms[id] = new HubRealmStatus(id, "online", ParseCount(count), "website-header");
                }
                else
                {
                    int? players = ParseCount(Matches(state ?? "",
                        "\\A(?<count>[0-9]{1,7}) players? online\\z"));
                    var dot = Matches(body, "<span\\s+class=[\"']mb-dot mb-dot-on[\"']\\s+"
                        + "aria-hidden=[\"']true[\"']\\s*></span>");
                    if (players != null && dot.Count == 1) result.Realms[id] = new HubRealmStatus(
                        id, "online", players, "website-header");
                }
            }
            // The fallback runs only while the first realm is still unknown. It takes the first
            // server-status pane that has a player-count line and records that count with status
            // left "unknown".
            if (result.Realms["vanilla"].Status != "unknown") return result;
            foreach (System.Text.RegularExpressions.Match pane in Matches(html, "<div\\s+class=[\"']tab-pane[^\"']*[\"']\\s+"
                         + "id=[\"']pills-serverstatus[\"'][^>]*>"))
            {
                int paneEnd = pane.Index + pane.Length;
                // Looks only at the 2,048 characters after the pane's opening tag, or fewer near
                // the end of the page.
                string after = html.Substring(paneEnd, Math.Min(2048, html.Length - paneEnd));
                var count = ParseCount(Matches(after, "<span\\s+style=['\"]font-size:\\s*12px;['\"]\\s*>"
                    + "\\s*<br\\s*/?>\\s*\\(Limited to show 49 player - Online players:\\s*"
                    + "(?<count>[0-9]{1,7})\\)\\s*</span>"));
                if (count != null) { result.Realms["vanilla"] = new HubRealmStatus(
                    "vanilla", "unknown", count, "website-player-count"); break; }
            }
            return result;
        }

        /// <summary>
        /// Returns the trimmed text of exactly one matching span of at most 100 characters with no
        /// '&lt;'. Zero or several matches give null.
        /// </summary>
        private static string ChipText(string html, string field)
        {
            var source = "<span\\s+class=[\"']mb-realm-" + field + "[\"'](?:\\s+[^>]{0,1024})?\\s*>"
                + "(?<text>[^<]{0,100})</span>";
            var matches = Matches(html, source);
            return matches.Count == 1 ? matches[0].Groups["text"].Value.Trim() : null;
        }

        /// <summary>
        /// Each match has a 100 ms timeout; RegexMatchTimeoutException is caught in FetchAsync and
        /// yields Unknown.
        /// </summary>
        private static System.Text.RegularExpressions.MatchCollection Matches(string text, string pattern)
        {
            return System.Text.RegularExpressions.Regex.Matches(text, pattern,
                System.Text.RegularExpressions.RegexOptions.CultureInvariant,
                TimeSpan.FromMilliseconds(100));
        }

        /// <summary>
        /// Requires exactly one match. NumberStyles.None allows digits only, and values above
        /// 1,000,000 give null even though the patterns allow up to 9,999,999.
        /// </summary>
        private static int? ParseCount(System.Text.RegularExpressions.MatchCollection matches)
        {
            int count;
            return matches.Count == 1 && int.TryParse(matches[0].Groups["count"].Value,
                       System.Globalization.NumberStyles.None,
                       System.Globalization.CultureInfo.InvariantCulture, out count) && count <= 1000000
                ? (int?)count : null;
        }

        /// <summary>
        /// Only JSON string tokens are returned; a number or boolean is not converted and gives
        /// null.
        /// </summary>
        private static string String(Newtonsoft.Json.Linq.JToken value)
        {
            return value == null || value.Type != Newtonsoft.Json.Linq.JTokenType.String
                ? null : (string)value;
        }

        /// <summary>
        /// Only integer tokens within [minimum, maximum] are returned. An integer too large for
        /// long fails TryParse and gives null.
        /// </summary>
        private static long? Integer(Newtonsoft.Json.Linq.JToken value, long minimum, long maximum)
        {
            long number;
            return value == null || value.Type != Newtonsoft.Json.Linq.JTokenType.Integer
                || !long.TryParse(value.ToString(), System.Globalization.NumberStyles.Integer,
                       System.Globalization.CultureInfo.InvariantCulture, out number)
                || number < minimum || number > maximum ? (long?)null : number;
        }

        /// <summary>
        /// Redirects and cookies are off, so each request goes only to the exact URI given and
        /// sends no stored cookies.
        /// </summary>
        private static System.Net.Http.HttpClient CreateClient()
        {
            var client = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler
                { AllowAutoRedirect = false, UseCookies = false }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("text/html"));
            client.DefaultRequestHeaders.UserAgent.ParseAdd("GarveNia/1.0");
            return client;
        }

        /// <summary>
        /// Also disposes a client passed to the internal constructor.
        /// </summary>
        public void Dispose() { client.Dispose(); }
    }

    public sealed class HubRealmStatusSnapshot
    {
        public Dictionary<string, HubRealmStatus> Realms { get; private set; }
        public DateTimeOffset CheckedAt { get; private set; }
        public int NextRefreshSeconds { get { return 60; } }

        public static HubRealmStatusSnapshot Unknown()
        {
            return Unknown(DateTimeOffset.UtcNow);
        }

        /// <summary>
        /// Parsers start from this and overwrite entries, so the keys stay these three; ParseApi
        /// and ParseRealmBoxes reject any other id through ContainsKey.
        /// </summary>
        public static HubRealmStatusSnapshot Unknown(DateTimeOffset checkedAt)
        {
            return new HubRealmStatusSnapshot {
                CheckedAt = checkedAt,
                Realms = new[] { "vanilla", "tbc", "wrath" }
                    .ToDictionary(id => id, id => new HubRealmStatus(id, "unknown", null, "unavailable")) };
        }
    }

    /// <summary>
    /// Setters are private and the constructor is internal, so values are fixed once a parser has
    /// built the entry.
    /// </summary>
    public sealed class HubRealmStatus
    {
        public string Id { get; private set; }
        public string Status { get; private set; }
        public int? Players { get; private set; }
        public string Source { get; private set; }

        internal HubRealmStatus(string id, string status, int? players, string source)
        {
            Id = id; Status = status; Players = players; Source = source;
        }
    }
}
