// Stand-in for the accounts website: what it keeps (codes, tokens, sessions) and how it answers
// each address the launcher calls. Every answer is JSON with a boolean "ok", as the launcher expects.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WebsiteStandIn
{
    internal sealed class Site
    {
        private const string ReadScope = "accounts:read";
        private const string WebsiteScope = "accounts:read website:session";
        private const int PollInterval = 5;
        private const int TokenSeconds = 30 * 24 * 3600;
        private static readonly string[] Views = { "login", "register", "accounts", "security", "activity", "devices", "donations" };

        private readonly object sync = new object();
        private readonly string accountsFile;
        private readonly bool browser;
        private readonly int codeSeconds;
        private readonly Dictionary<string, Device> devices = new Dictionary<string, Device>();
        private readonly Dictionary<string, Grant> tokens = new Dictionary<string, Grant>();
        private readonly Dictionary<string, Browser> browserAttempts = new Dictionary<string, Browser>();
        private readonly Dictionary<string, Handoff> handoffs = new Dictionary<string, Handoff>();
        private readonly Dictionary<string, string> sessions = new Dictionary<string, string>();
        private readonly Dictionary<string, string> reports = new Dictionary<string, string>();
        private readonly Dictionary<string, JObject> actionEvents = new Dictionary<string, JObject>();
        private readonly Dictionary<string, JObject> journeys = new Dictionary<string, JObject>();
        private readonly Dictionary<string, JObject> buckets = new Dictionary<string, JObject>();
        private readonly Dictionary<string, string> statuses = new Dictionary<string, string>();
        private readonly List<Device> signIns = new List<Device>();
        private readonly Dictionary<string, string> startupGrants = new Dictionary<string, string>();
        private readonly Dictionary<string, Package> packages = new Dictionary<string, Package>();
        private readonly List<JObject> served = new List<JObject>();
        private long cutAt = -1;

        internal Uri Root { get; private set; }

        internal Site(Uri root, string accountsFile, bool browser, int codeSeconds)
        {
            Root = root;
            this.accountsFile = accountsFile;
            this.browser = browser;
            this.codeSeconds = codeSeconds;
        }

        internal void Command(string line)
        {
            string[] words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            lock (sync)
            {
                if (words[0] == "approve" && words.Length == 2)
                {
                    // The code is matched as the page would read it: any case, hyphen optional.
                    string wanted = words[1].Replace("-", "").ToUpperInvariant();
                    Device device = devices.Values.FirstOrDefault(d => d.UserCode.Replace("-", "") == wanted);
                    if (device == null || device.Expires <= DateTime.UtcNow)
                    {
                        Event("refused", "user_code", words[1], "reason", "unknown or expired code");
                        return;
                    }
                    device.Approved = true;
                    Event("approved", "user_code", device.UserCode);
                }
                else if (words[0] == "approve-browser" && words.Length == 2)
                {
                    Browser attempt;
                    if (!browserAttempts.TryGetValue(words[1], out attempt) || attempt.Expires <= DateTime.UtcNow)
                    {
                        Event("refused", "state", words[1], "reason", "unknown or expired sign-in");
                        return;
                    }
                    attempt.Code = Hex(32);
                    // The website sends the browser to this link, which hands the code to the launcher.
                    Event("approved", "callback", "garvenia://authorize/?state=" + words[1] + "&code=" + attempt.Code);
                }
                else if (words[0] == "cut" && words.Length == 2 && long.TryParse(words[1], out cutAt))
                {
                    Event("cut", "offset", words[1]);
                }
                else if (words[0] == "revoke" && words.Length == 1)
                {
                    tokens.Clear();
                    sessions.Clear();
                    Event("revoked");
                }
                else Event("unknown-command", "line", line);
            }
        }

        internal void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            var record = new JObject { ["method"] = request.HttpMethod, ["path"] = request.Url.AbsolutePath };
            if (request.Url.Query.Length > 0) record["query"] = request.Url.Query.Substring(1);
            Answer answer;
            try
            {
                string body = request.HasEntityBody
                    ? new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd() : "";
                lock (sync) answer = Route(request, body, record);
            }
            catch (Exception error) when (error is JsonException || error is FormatException || error is InvalidCastException)
            {
                answer = Fail(400, "The request is malformed.");
            }
            record["status"] = answer.Status;
            Write(record);
            // Each answer of the client route is counted for the publisher's delivery view; the
            // package document is no delivery of the archive, so it counts as "other".
            if (request.Url.AbsolutePath == "/api/launcher-client/")
                lock (sync) served.Add(new JObject
                {
                    ["day"] = DateTime.UtcNow.ToString("yyyy-MM-dd"), ["expansion"] = request.QueryString["expansion"] ?? "vanilla",
                    ["kind"] = request.HttpMethod == "HEAD" ? "head" : answer.Status >= 400 || answer.Cut >= 0 ? "errors"
                        : answer.Status / 100 == 3 ? "redirects" : request.QueryString["package"] == null ? "other"
                        : answer.Status == 206 ? "partial_responses" : answer.Status == 200 ? "full" : "other"
                });
            try
            {
                HttpListenerResponse response = context.Response;
                response.StatusCode = answer.Status;
                foreach (KeyValuePair<string, string> header in answer.Headers) response.AddHeader(header.Key, header.Value);
                byte[] bytes = answer.Bytes ?? Encoding.UTF8.GetBytes(answer.Body ?? "");
                response.ContentType = answer.ContentType;
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, answer.Cut >= 0 ? answer.Cut : bytes.Length);
                // A cut answer ends with its connection dropped before the declared length.
                if (answer.Cut >= 0) response.Abort();
                else response.Close();
            }
            catch (HttpListenerException) { }
            catch (IOException) { }
        }

        private Answer Route(HttpListenerRequest request, string body, JObject record)
        {
            string path = request.Url.AbsolutePath;
            bool get = request.HttpMethod == "GET", post = request.HttpMethod == "POST";
            if (get && path == "/api/launcher-environment/")
            {
                return Json(new JObject
                {
                    ["application"] = "norrimex-website", ["version"] = 1,
                    ["environment"] = "development", ["website_url"] = Root.AbsoluteUri
                });
            }
            if (post && path == "/api/launcher/")
            {
                Dictionary<string, string> form = Form(body);
                string action = Field(form, "action");
                record["action"] = action;
                return Launcher(action, form, Bearer(request));
            }
            if (get && path == "/api/launcher/")
            {
                if (Bearer(request) == null) return Unauthorized();
                JObject directory = Accounts();
                directory["ok"] = true;
                return Json(directory);
            }
            if (post && path == "/account/launcher-session/") return Session(request, Form(body));
            if (get && path == "/account/launcher/") return Page(request);
            if (get && path == "/") return Html(200, "Website", "<p>The accounts website stand-in. Approve a launcher code with <code>approve CODE</code> on its input.</p>");
            if (get && path == "/api/launcher-client/") return Client(request, record);
            if (path == "/api/launcher-reports/") return Reports(request, post ? JObject.Parse(body) : null, record);
            if (post && path == "/api/launcher-startup/")
            {
                JObject item = JObject.Parse(body);
                record["body"] = item;
                return Startup(item);
            }
            return Fail(404, "Not found.");
        }

        private Answer Launcher(string action, Dictionary<string, string> form, Grant grant)
        {
            DateTime now = DateTime.UtcNow;
            switch (action)
            {
                case "start":
                {
                    string scope = Field(form, "scope");
                    if (scope != ReadScope && scope != WebsiteScope) return Fail(400, "Unknown scope.");
                    var device = new Device
                    {
                        Code = Hex(32), Scope = scope, Expires = now.AddSeconds(codeSeconds), Created = now
                    };
                    signIns.Add(device);
                    // 5 random bytes give the 10 hex of the code, shown as two halves of 5.
                    string letters = Hex(5).ToUpperInvariant();
                    device.UserCode = letters.Substring(0, 5) + "-" + letters.Substring(5, 5);
                    devices[device.Code] = device;
                    Event("device", "user_code", device.UserCode, "label", Field(form, "label"));
                    return Json(new JObject
                    {
                        ["device_code"] = device.Code, ["user_code"] = device.UserCode,
                        ["verification_uri_complete"] = Root.AbsoluteUri + "#account-launcher=" + letters,
                        ["expires_in"] = codeSeconds, ["interval"] = PollInterval
                    });
                }
                case "poll":
                {
                    Device device;
                    string code = Field(form, "device_code") ?? "";
                    if (!devices.TryGetValue(code, out device)) return Fail(422, "Unknown or used device code.");
                    if (device.Expires <= now)
                    {
                        devices.Remove(code);
                        return Fail(422, "The device code expired.");
                    }
                    // A poll sooner than the interval after the last one is told to slow down.
                    if (device.LastPoll.AddSeconds(PollInterval - 1) > now)
                    {
                        var slow = Fail(429, "Polling too fast.");
                        slow.Headers["Retry-After"] = PollInterval.ToString();
                        return slow;
                    }
                    device.LastPoll = now;
                    if (!device.Approved)
                        return Json(new JObject { ["status"] = "authorization_pending", ["interval"] = PollInterval });
                    devices.Remove(code);
                    device.Redeemed = true;
                    return Issue(device.Scope);
                }
                case "browser-start":
                {
                    // Without --browser this is a website from before browser sign-in, which the
                    // launcher answers by using a device code.
                    if (!browser) return Fail(404, "Browser sign-in is not available.");
                    string state = Field(form, "state") ?? "";
                    string challenge = Field(form, "code_challenge") ?? "";
                    if (!Regex.IsMatch(state, @"\A[a-f0-9]{64}\z") || !Regex.IsMatch(challenge, @"\A[A-Za-z0-9_-]{43}\z"))
                        return Fail(400, "Invalid browser sign-in request.");
                    browserAttempts[state] = new Browser { Challenge = challenge, Expires = now.AddSeconds(codeSeconds) };
                    Event("browser", "state", state);
                    return Json(new JObject
                    {
                        ["authorization_uri"] = Root.AbsoluteUri + "#account-launcher-auto=" + state,
                        ["expires_in"] = codeSeconds
                    });
                }
                case "browser-redeem":
                {
                    string code = Field(form, "code");
                    KeyValuePair<string, Browser> attempt = browserAttempts.FirstOrDefault(
                        a => a.Value.Code != null && a.Value.Code == code);
                    if (attempt.Value == null || attempt.Value.Expires <= now) return Fail(422, "Unknown or expired sign-in code.");
                    // The verifier must be the one whose hash started this sign-in.
                    if (Challenge(Field(form, "code_verifier")) != attempt.Value.Challenge) return Fail(422, "The code verifier does not match.");
                    browserAttempts.Remove(attempt.Key);
                    return Issue(WebsiteScope);
                }
                case "web-session":
                {
                    if (grant == null) return Unauthorized();
                    if (grant.Scope != WebsiteScope) return Fail(403, "This launcher connection cannot manage the website account.");
                    string challenge = Field(form, "code_challenge") ?? "";
                    if (Field(form, "code_challenge_method") != "S256" || !Regex.IsMatch(challenge, @"\A[A-Za-z0-9_-]{43}\z"))
                        return Fail(400, "Invalid session request.");
                    string handoff = Hex(32);
                    handoffs[handoff] = new Handoff { Challenge = challenge, Expires = now.AddSeconds(60) };
                    return Json(new JObject
                    {
                        ["method"] = "POST", ["handoff_code"] = handoff,
                        ["session_uri"] = Root.AbsoluteUri + "account/launcher-session/", ["expires_in"] = 60
                    });
                }
                case "disconnect":
                {
                    if (grant == null) return Unauthorized();
                    tokens.Remove(grant.Token);
                    Event("disconnected");
                    return Json(new JObject { ["status"] = "disconnected" });
                }
                case "publisher-authorize":
                {
                    if (grant == null) return Unauthorized();
                    if (Accounts()["publisher"]?.Type != JTokenType.Boolean || !(bool)Accounts()["publisher"])
                        return Fail(403, "This website account is not a publisher.");
                    return Json(new JObject { ["publisher"] = true, ["action"] = Field(form, "operation") });
                }
                default:
                    return Fail(400, "Unknown action.");
            }
        }

        private Answer Issue(string scope)
        {
            var grant = new Grant { Token = Hex(12) + "." + Hex(32), Scope = scope, Expires = DateTime.UtcNow.AddSeconds(TokenSeconds) };
            tokens[grant.Token] = grant;
            Event("token", "scope", scope);
            return Json(new JObject
            {
                ["status"] = "authorized", ["access_token"] = grant.Token, ["token_type"] = "Bearer",
                ["scope"] = scope, ["expires_in"] = TokenSeconds
            });
        }

        /// <summary>The native handoff: a one-use code, its verifier, and the website's own origin.</summary>
        private Answer Session(HttpListenerRequest request, Dictionary<string, string> form)
        {
            if (request.Headers["Origin"] != Root.GetLeftPart(UriPartial.Authority)) return Fail(403, "Foreign origin.");
            Handoff handoff;
            string code = Field(form, "handoff_code") ?? "";
            if (!handoffs.TryGetValue(code, out handoff)) return Fail(422, "Unknown or used handoff.");
            handoffs.Remove(code);
            if (handoff.Expires <= DateTime.UtcNow || Challenge(Field(form, "code_verifier")) != handoff.Challenge)
                return Fail(422, "Expired handoff or wrong verifier.");
            string view = Views.Contains(Field(form, "view")) ? Field(form, "view") : "accounts";
            string session = Hex(32);
            sessions[session] = view;
            var answer = new Answer { Status = 303, ContentType = "text/plain", Body = "" };
            answer.Headers["Set-Cookie"] = "standin_session=" + session + "; Path=/; HttpOnly";
            answer.Headers["Location"] = Root.AbsoluteUri + "account/launcher/?view=" + view;
            return answer;
        }

        private Answer Page(HttpListenerRequest request)
        {
            string view = request.QueryString["view"];
            if (!Views.Contains(view)) return Html(404, "Not found", "<p>No such account page.</p>");
            Cookie cookie = request.Cookies["standin_session"];
            bool signedIn = cookie != null && sessions.ContainsKey(cookie.Value);
            if (view == "login" || view == "register" || !signedIn)
            {
                return Html(200, view == "register" ? "Create account" : "Log in",
                    "<p>Sign in on the website, then approve the code the launcher shows. The stand-in approves a code with <code>approve CODE</code> on its input.</p>");
            }
            var list = new StringBuilder("<ul>");
            foreach (JToken account in (Accounts()["accounts"] as JArray) ?? new JArray())
                list.Append("<li>").Append(WebUtility.HtmlEncode((string)account["username"])).Append("</li>");
            return Html(200, "Account · " + view, list.Append("</ul>").ToString());
        }

        private Answer Reports(HttpListenerRequest request, JObject body, JObject record)
        {
            if (Bearer(request) == null) return Unauthorized();
            if (body == null)
            {
                if (request.QueryString["view"] != "context") return View(request.QueryString);
                // One website user owns every token here: the one whose accounts file is served.
                // It takes every report part the launcher can send, so each one is offered.
                var context = new JObject { ["owner"] = Sha256(accountsFile) };
                foreach (string part in new[] { "operation_history", "client_install_history", "report_details_v1", "incident_v1",
                    "action_onboarding_v1", "onboarding_journey_v1", "action_details_v1", "action_build_v1", "action_stats_v1", "reliability_v1" })
                    context[part] = true;
                return Json(context);
            }
            record["body"] = body;
            string action = (string)body["action"];
            switch (action)
            {
                case "submit":
                {
                    string id = (string)body["report"]?["id"];
                    string text = body["report"]?.ToString(Formatting.None);
                    string known;
                    if (id == null) return Fail(400, "The report has no id.");
                    if (reports.TryGetValue(id, out known) && known != text) return Fail(409, "Report identifier conflict.");
                    reports[id] = text;
                    return Json(new JObject { ["report_id"] = id, ["status"] = "received" });
                }
                case "action-stats":
                    actionEvents[(string)body["event"]?["id"] ?? ""] = (JObject)body["event"];
                    return Json(new JObject { ["id"] = body["event"]?["id"], ["revision"] = body["event"]?["revision"] });
                case "journey":
                    journeys[(string)body["event"]?["id"] ?? ""] = (JObject)body["event"];
                    return Json(new JObject
                    {
                        ["id"] = body["event"]?["id"], ["revision"] = body["event"]?["revision"],
                        ["proof"] = Sha256((string)body["event"]?["id"] ?? "")
                    });
                case "reliability":
                    buckets[(string)body["bucket"]?["id"] ?? ""] = (JObject)body["bucket"];
                    return Json(new JObject { ["bucket_id"] = body["bucket"]?["id"], ["revision"] = Revision(body["bucket"] as JObject) });
                case "status":
                {
                    if (!Publisher()) return Fail(403, "Reports require a publisher account.");
                    string status = (string)body["status"];
                    if (string.IsNullOrEmpty(status)) return Fail(422, "The status is missing.");
                    statuses[(string)body["group"] + "|" + (string)body["fingerprint"]] = status;
                    return Json(new JObject { ["status"] = status });
                }
                default:
                    return Fail(400, "Unknown report action.");
            }
        }

        /// <summary>
        /// The publisher's report views, each made from what the stand-in received or served.
        /// </summary>
        private Answer View(System.Collections.Specialized.NameValueCollection query)
        {
            if (!Publisher()) return Fail(403, "Reports require a publisher account.");
            // Dates stay the strings the launcher sent.
            var settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
            List<JObject> received = reports.Values.Select(text => JsonConvert.DeserializeObject<JObject>(text, settings)).ToList();
            string today = DateTime.UtcNow.ToString("yyyy-MM-dd"), first = DateTime.UtcNow.AddDays(-6).ToString("yyyy-MM-dd");
            switch (query["view"])
            {
                case "reliability":
                    return Rows(buckets.Values);
                case "action-stats":
                {
                    // Per operation: how often each stage was reached, in how many sessions, and where unfinished ones stopped.
                    var rows = actionEvents.Values.GroupBy(e => (string)e["operation"]).Select(g => new JObject
                    {
                        ["operation"] = g.Key, ["events"] = g.Count(),
                        ["stages"] = Counts(g.SelectMany(e => e["stages"].Values<string>())),
                        ["stage_sessions"] = Counts(g.SelectMany(e => e["stages"].Values<string>().Select(stage => stage + "|" + (string)e["session"])).Distinct().Select(k => k.Split('|')[0])),
                        ["stopped"] = Counts(g.Where(e => (string)e["outcome"] != "completed").Select(e => (string)e["last_stage"] ?? "started"))
                    });
                    return Rows(rows, 7);
                }
                case "shared":
                {
                    // Automatic reports that share a kind and error are one issue.
                    var issues = new JArray(received.Where(r => (string)r["kind"] != "bug")
                        .GroupBy(r => (string)r["kind"] + " " + (string)r["error"]["type"])
                        .Select(g => new JObject { ["fingerprint"] = Sha256(g.Key), ["kind"] = (string)g.First()["kind"], ["type"] = (string)g.First()["error"]["type"], ["reports"] = g.Count(), ["installations"] = g.Select(r => (string)r["installation"]).Distinct().Count() }).Take(50));
                    return Json(new JObject { ["issues"] = issues, ["partial"] = false, ["total"] = received.Count(r => (string)r["kind"] != "bug") });
                }
                case "delivery":
                {
                    // Per day and client: the answers of the client route by kind. A client package
                    // belongs to no release generation, and this one origin is the only source.
                    var rows = new JArray(served.Where(d => string.CompareOrdinal((string)d["day"], first) >= 0)
                        .GroupBy(d => (string)d["day"] + " " + (string)d["expansion"]).OrderByDescending(g => g.Key).Take(500).Select(g =>
                    {
                        var row = new JObject { ["day"] = g.First()["day"], ["expansion"] = g.First()["expansion"], ["generation"] = 0 };
                        foreach (string kind in new[] { "full", "partial_responses", "redirects", "errors", "head", "other" })
                            row[kind] = g.Count(d => (string)d["kind"] == kind);
                        return row;
                    }));
                    return Json(new JObject { ["rows"] = rows, ["partial"] = false, ["total"] = rows.Count, ["days"] = 7, ["from"] = first, ["through"] = today, ["sources"] = 1, ["expected"] = 1, ["cache_coverage"] = "origin-only" });
                }
                case "releases":
                {
                    // Per launcher version and build: how the operations it reported ended. This
                    // stand-in publishes no signed launcher release to match a build against, so a
                    // build is "test" when it says so and "unverified" otherwise.
                    var rows = new JArray(actionEvents.Values.Where(e => string.CompareOrdinal((string)e["day"], first) >= 0)
                        .GroupBy(e => (string)e["version"] + " " + (string)e["build"]?["sha256"] + " " + (bool?)e["build"]?["test"]).Take(500).Select(g => new JObject
                    {
                        ["version"] = g.First()["version"], ["build"] = g.First()["build"]?["sha256"],
                        ["kind"] = (bool?)g.First()["build"]?["test"] == true ? "test" : "unverified", ["attempts"] = g.Count(),
                        ["completed"] = g.Count(e => (string)e["outcome"] == "completed"), ["failed"] = g.Count(e => (string)e["outcome"] == "failed"),
                        ["cancelled"] = g.Count(e => (string)e["outcome"] == "cancelled"),
                        ["unfinished"] = g.Count(e => !new[] { "completed", "failed", "cancelled" }.Contains((string)e["outcome"]))
                    }));
                    return Json(new JObject { ["rows"] = rows, ["partial"] = false, ["total"] = rows.Count, ["days"] = 7, ["from"] = first, ["through"] = today });
                }
                case "signins":
                {
                    DateTime now = DateTime.UtcNow;
                    var rows = signIns.GroupBy(d => d.Created.ToString("yyyy-MM-dd")).OrderByDescending(g => g.Key).Take(7).Select(g => new JObject
                    {
                        ["method"] = "device", ["day"] = g.Key, ["created"] = g.Count(),
                        ["waiting"] = g.Count(d => !d.Redeemed && d.Expires > now && !d.Approved),
                        ["prepared"] = g.Count(d => !d.Redeemed && d.Expires > now && d.Approved),
                        ["expired_before"] = g.Count(d => !d.Redeemed && d.Expires <= now && !d.Approved),
                        ["expired_after"] = g.Count(d => !d.Redeemed && d.Expires <= now && d.Approved),
                        ["redeemed"] = g.Count(d => d.Redeemed)
                    });
                    return Rows(rows, 7);
                }
                case "journey":
                {
                    Func<string, JArray> kind = name => new JArray(journeys.Values.Where(j => (string)j["kind"] == name).Take(500));
                    return Json(new JObject { ["days"] = 7, ["partial"] = false, ["forms"] = kind("form"), ["blockers"] = new JArray(journeys.Values.Where(j => j["block_days"] != null).Take(500)),
                        ["install_cohorts"] = kind("install"), ["late_firsts"] = new JArray(), ["first_minute"] = new JArray(journeys.Values.Where(j => j["minute"] != null).Take(500)) });
                }
                case "reference":
                {
                    string reference = query["ref"] ?? "";
                    List<JObject> found = received.Where(r => ((string)r["id"]).StartsWith(reference, StringComparison.Ordinal)).ToList();
                    var answer = new JObject { ["reference"] = reference, ["state"] = found.Count == 0 ? "not-found" : found.Count == 1 ? "found" : "ambiguous" };
                    if (found.Count == 1) answer["report"] = found[0];
                    return Json(answer);
                }
                case "users":
                    // A report's group is its installation, as "g" and its 32 hex.
                    return Json(new JObject { ["users"] = new JArray(received.GroupBy(r => (string)r["installation"]).Take(200)
                        .Select(g => new JObject { ["group"] = "g" + g.Key, ["reports"] = g.Count(), ["last"] = g.Max(r => (string)r["utc"]) })) });
                case "reports":
                {
                    string group = query["group"] ?? "";
                    var issues = new JArray(received.Where(r => "g" + (string)r["installation"] == group).Take(100).Select(r =>
                    {
                        var issue = (JObject)r.DeepClone();
                        string status;
                        issue["fingerprint"] = (string)r["id"];
                        issue["status"] = statuses.TryGetValue(group + "|" + (string)r["id"], out status) ? status : "open";
                        return issue;
                    }));
                    return Json(new JObject { ["group"] = group, ["issues"] = issues });
                }
                default:
                    return Fail(404, "This report view is not offered.");
            }
        }

        private bool Publisher()
        {
            JToken publisher = Accounts()["publisher"];
            return publisher?.Type == JTokenType.Boolean && (bool)publisher;
        }

        private static Answer Rows(IEnumerable<JObject> rows, int? days = null)
        {
            var list = new JArray(rows.Take(500));
            var answer = new JObject { ["rows"] = list, ["partial"] = false, ["total"] = list.Count };
            if (days != null) answer["days"] = days;
            return Json(answer);
        }

        private static JObject Counts(IEnumerable<string> names)
        {
            var counts = new JObject();
            foreach (IGrouping<string, string> name in names.GroupBy(n => n)) counts[name.Key] = name.Count();
            return counts;
        }

        /// <summary>
        /// Offers ZIP as the client of an expansion: the package document the launcher checks, made
        /// from the zip as it is now and signed with key (SHA-256, PKCS#1 v1.5).
        /// </summary>
        internal void Publish(string expansion, string zip, RSACryptoServiceProvider key)
        {
            byte[] bytes = File.ReadAllBytes(zip);
            var document = new JObject
            {
                ["schema"] = 1, ["kind"] = "norrimex-" + expansion + "-client",
                ["version"] = expansion == "tbc" ? "2.4.3" : "1.12.1", ["format"] = "zip", ["expansion"] = expansion
            };
            using (var archive = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read))
            {
                // A TBC client names its locale by its folder under Data.
                Match locale = archive.Entries.Select(e => Regex.Match(e.FullName, @"\AData/([a-z]{2}[A-Z]{2})/"))
                    .FirstOrDefault(m => m.Success);
                if (locale != null) document["locale"] = locale.Groups[1].Value;
                document["installed_size"] = archive.Entries.Sum(e => e.Length);
                document["file_count"] = archive.Entries.Count;
            }
            using (SHA256 sha = SHA256.Create())
                document["sha256"] = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
            document["size"] = bytes.LongLength;
            byte[] manifest = Encoding.UTF8.GetBytes(document.ToString(Formatting.None));
            packages[expansion] = new Package
            {
                Zip = zip, Sha256 = (string)document["sha256"], Manifest = Convert.ToBase64String(manifest),
                Signature = Convert.ToBase64String(key.SignData(manifest, "SHA256"))
            };
            Event("client", "expansion", expansion, "sha256", packages[expansion].Sha256);
        }

        /// <summary>
        /// The package document, or with ?package= the archive in the asked range. The archive is
        /// read at each request while its document was made at start, so a changed file is served
        /// under the published hash.
        /// </summary>
        private Answer Client(HttpListenerRequest request, JObject record)
        {
            if (Bearer(request) == null) return Unauthorized();
            Package package;
            if (!packages.TryGetValue(request.QueryString["expansion"] ?? "vanilla", out package))
                return Fail(404, "This client is not offered.");
            string hash = request.QueryString["package"];
            if (hash == null) return Json(new JObject { ["manifest"] = package.Manifest, ["signature"] = package.Signature });
            string tag = "\"" + package.Sha256 + "\"";
            if (hash != package.Sha256) return Fail(404, "No such client package.");
            if (request.Headers["If-Match"] != null && request.Headers["If-Match"] != tag) return Fail(412, "The client package changed.");
            byte[] bytes = File.ReadAllBytes(package.Zip);
            if (request.Headers["Range"] != null) record["range"] = request.Headers["Range"];
            Match range = Regex.Match(request.Headers["Range"] ?? "", @"\Abytes=(\d+)-(\d+)\z");
            long from = range.Success ? long.Parse(range.Groups[1].Value) : 0;
            long to = range.Success ? Math.Min(long.Parse(range.Groups[2].Value), bytes.Length - 1) : bytes.Length - 1;
            if (from > to) return Fail(416, "The range is outside the client archive.");
            var answer = new Answer
            {
                Status = range.Success ? 206 : 200, ContentType = "application/zip",
                Bytes = bytes.Skip((int)from).Take((int)(to - from + 1)).ToArray()
            };
            answer.Headers["ETag"] = tag;
            if (range.Success) answer.Headers["Content-Range"] = "bytes " + from + "-" + to + "/" + bytes.Length;
            if (cutAt >= from && cutAt <= to)
            {
                answer.Cut = (int)(cutAt - from);
                record["cut"] = cutAt;
                cutAt = -1;
            }
            return answer;
        }

        /// <summary>A bucket's revision is the sum of its counters, as the launcher counts it.</summary>
        private static long Revision(JObject bucket)
        {
            long sum = 0;
            foreach (string name in new[] { "attempts", "completed", "failed", "cancelled" })
                if (bucket?[name]?.Type == JTokenType.Integer) sum += (long)bucket[name];
            return sum;
        }

        /// <summary>Startup reports need no sign-in: a grant bound to the payload's digest, then the payload.</summary>
        private Answer Startup(JObject item)
        {
            switch ((string)item["action"])
            {
                case "grant":
                {
                    string digest = (string)item["digest"] ?? "";
                    if (!Regex.IsMatch(digest, @"\A[a-f0-9]{64}\z")) return Fail(422, "Invalid digest.");
                    string grant = DateTimeOffset.UtcNow.AddMinutes(10).ToUnixTimeSeconds() + "." + Hex(32);
                    startupGrants[grant] = digest;
                    return Json(new JObject { ["grant"] = grant });
                }
                case "submit":
                {
                    string digest, payload = (string)item["payload"] ?? "";
                    if (!startupGrants.TryGetValue((string)item["grant"] ?? "", out digest) || digest != Sha256(payload))
                        return Fail(422, "The grant does not match this report.");
                    startupGrants.Remove((string)item["grant"]);
                    string id = (string)JObject.Parse(payload)["id"] ?? "";
                    if (id.Length < 8) return Fail(422, "The report has no id.");
                    return Json(new JObject { ["report_id"] = id, ["status"] = "received", ["reference"] = id.Substring(0, 8) });
                }
                default:
                    return Fail(400, "Unknown startup report action.");
            }
        }

        private Grant Bearer(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"] ?? "";
            if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
            Grant grant;
            if (!tokens.TryGetValue(header.Substring(7), out grant)) return null;
            if (grant.Expires > DateTime.UtcNow) return grant;
            tokens.Remove(grant.Token);
            return null;
        }

        private JObject Accounts()
        {
            return JObject.Parse(File.ReadAllText(accountsFile));
        }

        private static Dictionary<string, string> Form(string body)
        {
            var form = new Dictionary<string, string>();
            foreach (string pair in body.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int equals = pair.IndexOf('=');
                string name = Uri.UnescapeDataString((equals < 0 ? pair : pair.Substring(0, equals)).Replace('+', ' '));
                form[name] = equals < 0 ? "" : Uri.UnescapeDataString(pair.Substring(equals + 1).Replace('+', ' '));
            }
            return form;
        }

        private static string Field(Dictionary<string, string> form, string name)
        {
            string value;
            return form.TryGetValue(name, out value) ? value : null;
        }

        private static string Challenge(string verifier)
        {
            using (SHA256 sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier ?? "")))
                    .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static string Sha256(string text)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }

        private static string Hex(int bytes)
        {
            var random = new byte[bytes];
            using (RandomNumberGenerator generator = RandomNumberGenerator.Create()) generator.GetBytes(random);
            return BitConverter.ToString(random).Replace("-", "").ToLowerInvariant();
        }

        private static Answer Json(JObject value)
        {
            value["ok"] = true;
            return new Answer { Status = 200, ContentType = "application/json", Body = value.ToString(Formatting.None) };
        }

        private static Answer Fail(int status, string message)
        {
            return new Answer
            {
                Status = status, ContentType = "application/json",
                Body = new JObject { ["ok"] = false, ["message"] = message }.ToString(Formatting.None)
            };
        }

        private static Answer Unauthorized()
        {
            return Fail(401, "Website connection expired or was revoked.");
        }

        private static Answer Html(int status, string title, string content)
        {
            return new Answer
            {
                Status = status, ContentType = "text/html; charset=utf-8",
                Body = "<!DOCTYPE html><html><head><title>" + WebUtility.HtmlEncode(title) + "</title></head><body><h1>"
                    + WebUtility.HtmlEncode(title) + "</h1>" + content + "</body></html>"
            };
        }

        internal void Event(string name, params string[] fields)
        {
            var record = new JObject { ["event"] = name };
            for (int i = 0; i + 1 < fields.Length; i += 2) record[fields[i]] = fields[i + 1];
            Write(record);
        }

        private static void Write(JObject record)
        {
            lock (Console.Out)
            {
                Console.Out.WriteLine(record.ToString(Formatting.None));
                Console.Out.Flush();
            }
        }

        private sealed class Answer
        {
            internal int Status;
            internal string ContentType;
            internal string Body;
            internal byte[] Bytes;
            internal int Cut = -1;
            internal readonly Dictionary<string, string> Headers = new Dictionary<string, string>();
        }

        private sealed class Package
        {
            internal string Zip, Sha256, Manifest, Signature;
        }

        private sealed class Device
        {
            internal string Code, UserCode, Scope;
            internal DateTime Expires, LastPoll, Created;
            internal bool Approved, Redeemed;
        }

        private sealed class Grant
        {
            internal string Token, Scope;
            internal DateTime Expires;
        }

        private sealed class Browser
        {
            internal string Challenge, Code;
            internal DateTime Expires;
        }

        private sealed class Handoff
        {
            internal string Challenge;
            internal DateTime Expires;
        }
    }
}
